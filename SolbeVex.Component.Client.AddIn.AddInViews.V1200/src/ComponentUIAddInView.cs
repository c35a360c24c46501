using System;
using System.AddIn.Pipeline;
using System.Collections.Generic;
using System.Windows;

namespace SolbeVex.Component.Client.AddIn.AddInViews.V1200
{
    /// <summary>
    /// Base view of the V1200 plug-in UI components: the V1100 view with WPF controls in place of
    /// native handle contracts, and a preferred tab index.
    /// </summary>
    [AddInBase]
    public abstract class ComponentUIAddInView
    {
        public abstract void Initialize(AddInContext addInContext);
        public abstract Guid InstanceId { get; }
        public abstract string Name { get; }

        /// <summary>
        /// Taken from the first AddInAttribute on the concrete type; null without one or without
        /// its version.
        /// </summary>
        public virtual Version Version
        {
            get
            {
                object[] customAttributes = GetType().GetCustomAttributes(typeof(System.AddIn.AddInAttribute), true);
                if (customAttributes.Length > 0 && ((System.AddIn.AddInAttribute)customAttributes[0]).Version != null)
                {
                    return new Version(((System.AddIn.AddInAttribute)customAttributes[0]).Version);
                }
                return null;
            }
        }

        public virtual string DisplayName
        {
            get { return Name + " " + Version; }
        }

        /// <summary>
        /// Build and revision of the assembly version read as days since 1 Jan 2000 and two-second
        /// steps since midnight (an hour later while daylight saving time is in effect now).
        /// </summary>
        public virtual DateTime BuildDate
        {
            get
            {
                Version version = GetType().Assembly.GetName().Version;
                DateTime result = new DateTime(2000, 1, 1).AddDays(version.Build).AddSeconds(version.Revision * 2);
                if (TimeZone.IsDaylightSavingTime(DateTime.Now, TimeZone.CurrentTimeZone.GetDaylightChanges(DateTime.Now.Year)))
                {
                    result = result.AddHours(1);
                }
                return result;
            }
        }

        public virtual Version HostMinimumRequiredVersion
        {
            get { return new Version(3, 1, 1); }
        }

        public virtual bool IsLegacy
        {
            get { return false; }
        }

        /// <summary>
        /// The place the component asks for among the host's tabs; -1: none.
        /// </summary>
        public virtual int PreferredTabIndex
        {
            get { return -1; }
        }

        public abstract FrameworkElement ComponentControl { get; }
        public abstract IEnumerable<MenuItem> MenuItems { get; }
        public abstract IEnumerable<MenuItem> ContextMenuItems { get; }
        public abstract void Dispose();
        public abstract bool CloseDialog();
        public abstract void CloseModelessControl(FrameworkElement modelessControl);
        public abstract void ClickMenuItem(Guid menuItemId);
        public abstract void CheckMenuItem(Guid menuItemId, bool isChecked);
        public abstract void LostFocus();
    }
}
