using System;
using System.AddIn.Pipeline;
using System.Windows;
using System.Collections.Generic;
using SolbeVex.Component.Client.AddIn.AddInViews.V1300.Data;

namespace SolbeVex.Component.Client.AddIn.AddInViews.V1300
{
    /// <summary>
    /// This is the new AddIn framework base class. 
    /// 
    /// In order to fit within new MSFT Pipeline API we cannot store DateTime, Version nor it's inheritance in PropertyInfo objects. This requires some special 
    /// behavior on the derived classes and hosting process, such as serializing/deserializing as string to retain the data.
    /// Why?
    /// The data must go through the Host. By association, it is subject to Host calling the data contract.
    /// This means that both the Host and AddIn must know ANY nested data property by name, type and version. If not known
    /// then an exception is throw by the ADDIN aggregator. Something like, "Cannot find data view of type of System.Version."
    ///  
    /// </summary>
    [AddInBase]
    public abstract class ClientAddInBase
    {
        /// <summary>
        /// Initializes the AddIn.
        /// </summary>
        /// <param name="addInSettings">The AddInSettings for this AddIn.</param>
        /// <param name="clientHostView">An object that will allow hosted add-ins to cause specific features in the host.</param>
        public abstract void Initialize(AddInSettings addInSettings, ClientHostView clientHostView);

        /// <summary>
        /// Disposes of the resources.
        /// </summary>
        public abstract void Dispose();

        /// <summary>
        /// Gets the GUID representing the unique instance of the AddIn within the Host.
        /// </summary>
        public abstract Guid InstanceId { get; }

        /// <summary>
        /// Gets the frameWork element that the client will display.
        /// </summary>
        public abstract FrameworkElement ComponentControl { get; }

        #region Properties

        ////
        ///   These are properties that are required to have the same name for UI consumption.
        ////

        /// <summary>
        /// Gets or sets the Name of the component.
        /// </summary>
        public abstract string Name { get; protected set; }

        /// <summary>
        /// Gets or sets the DisplayName of the component.
        /// </summary>
        public abstract string DisplayName { get; protected set; }

        /// <summary>
        /// Gets or sets the minimum required host version.
        /// </summary>
        public abstract Version HostMinimumRequiredVersion { get; protected set; }

        /// <summary>
        /// Gets or sets a boolean that indicates whether or not this is a legacy add-in.
        /// </summary>
        public abstract bool IsLegacy { get; protected set; }

        /// <summary>
        /// Gets or sets the preferred order of the AddIn on the component tab 
        /// </summary>
        public abstract int PreferredTabIndex { get; protected set; }

        /// <summary>
        /// Gets or sets the Version.
        /// </summary>
        public abstract Version Version { get; protected set; }

        /// <summary>
        /// Gets or sets the BuildDate.
        /// </summary>
        public abstract DateTime BuildDate { get; protected set; }

        #endregion

        /// <summary>
        /// Closes modeless controls from this AddIn.
        /// </summary>
        /// <param name="modelessControl">The UI control to close.</param>
        public abstract void CloseModelessControl(FrameworkElement modelessControl);

        /// <summary>
        /// Indicates that the component has lost focus within the application.
        /// </summary>
        [Obsolete]
        public abstract void LostFocus();

        #region Menu Item Methods

        /// <summary>
        /// Gets the item that contains the list of MenuItems that belong in the AddIn's menu.
        /// </summary>
        [Obsolete]
        public abstract IList<MenuItem> MenuItems { get; protected set; }

        /// <summary>
        /// Gets the item that contains the list of MenuItems that belong in the AddIn's menu.
        /// </summary>
        [Obsolete]
        public abstract IList<MenuItem> ContextMenuItems { get; protected set; }
        

        /// <summary>
        /// Clicks the menu item.
        /// </summary>
        /// <param name="menuItemId">The menu item identifier.</param>
        [Obsolete]
        public abstract void ClickMenuItem(Guid menuItemId);


        /// <summary>
        /// Changes the check mark of the menu item.
        /// </summary>
        /// <param name="menuItemId">The menu item identifier.</param>
        /// <param name="isChecked">The is checked property.</param>
        [Obsolete]
        public abstract void CheckMenuItem(Guid menuItemId, bool isChecked);

        #endregion
    }
}
