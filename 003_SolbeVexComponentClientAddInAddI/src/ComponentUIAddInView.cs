/*
 * Defines the add-in side of a component UI contract for the System.AddIn pipeline, and AddInBase
 * marks it as the base that add-ins derive from. The host passes an AddInContext to Initialize,
 * and that context's FrameworkHost is the add-in's way back to the host. The host then works with
 * the add-in through its native control handle, its menu item lists and the Guid-based menu
 * callbacks. Version, DisplayName and BuildDate are computed by reflection on the concrete
 * subclass and its assembly.
 */
using System;
using System.Collections;
using System.AddIn.Pipeline;
using System.Collections.Generic;
using System.AddIn.Contract;

namespace SolbeVex.Component.Client.AddIn.AddInViews.V1100
{
    [AddInBase]
    public abstract class ComponentUIAddInView
    {
        public abstract void Initialize(AddInContext addInContext);
        public abstract System.Guid InstanceId { get; }
        public abstract string Name { get; }
        /// <summary>
        /// Taken from the first AddInAttribute on the concrete type. Returns null when that
        /// attribute is absent or sets no version, and new Version throws when its text is not a
        /// valid version.
        /// </summary>
        public virtual System.Version Version
        {
            get
            {
                object[] customAttributes = this.GetType().GetCustomAttributes(typeof(System.AddIn.AddInAttribute), true);
                if (customAttributes.Length > 0 && ((System.AddIn.AddInAttribute)customAttributes[0]).Version != null)
                {
                    System.AddIn.AddInAttribute aia = (System.AddIn.AddInAttribute)customAttributes[0];
                    return new System.Version(aia.Version);
                }
                return null;
            }
        }
        public virtual String DisplayName
        {
            get
            {
                // When Version is null the concatenation still succeeds and gives the name
                // followed by one trailing space.
                return Name + " " + Version;
            }
        }
        public virtual DateTime BuildDate
        {
            get
            {
                // Uses the assembly version, not the AddInAttribute version that Version reads.
                Version version = this.GetType().Assembly.GetName().Version;

                return GetBuildDate(version);
            }
        }
        public virtual Version HostMinimumRequiredVersion
        {
            get
            {
                return new Version(3, 1, 1);
            }
        }
        public virtual bool IsLegacy { get { return false; } }
        /// <summary>
        /// Treats Build as a count of days and Revision as a count of two-second units from a fixed
        /// base date. Build 10 with Revision 1800 gives ten days plus 3600 seconds after the base.
        /// </summary>
        private DateTime GetBuildDate(Version version)
        {
            DateTime result = new DateTime(2000, 1, 1);
            result = result.AddDays(version.Build);
            result = result.AddSeconds(version.Revision * 2);
            // The extra hour depends on whether the current moment, not the build moment, falls in
            // daylight saving time.
            if (TimeZone.IsDaylightSavingTime(DateTime.Now, TimeZone.CurrentTimeZone.GetDaylightChanges(DateTime.Now.Year)))
            {
                result = result.AddHours(1);
            }
            return result;
        }
        /// <summary>
        /// INativeHandleContract carries a native window handle across the add-in boundary, and the
        /// same type is passed to the host's ShowDialog and ShowModelessControl.
        /// </summary>
        public abstract INativeHandleContract ComponentControl { get; }

        public abstract System.Collections.Generic.IEnumerable<MenuItem> MenuItems { get; }
        public abstract System.Collections.Generic.IEnumerable<MenuItem> ContextMenuItems { get; }
        public abstract void Dispose();
        public abstract bool CloseDialog();
        public abstract void CloseModelessControl(INativeHandleContract modelessControl);
        public abstract void ClickMenuItem(Guid menuItemId);
        public abstract void CheckMenuItem(Guid menuItemId, bool isChecked);
        public abstract void LostFocus();
    }
}
