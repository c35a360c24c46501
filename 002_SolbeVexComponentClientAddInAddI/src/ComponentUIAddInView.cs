using System;
using System.AddIn.Contract;
using System.AddIn.Pipeline;

namespace SolbeVex.Component.Client.AddIn.AddInViews
{
    /// <summary>
    ///  Base class of all add-in side views of the components. Contains abstract methods which needs to be overridden
    ///  when derived from this class adding the actual abilities of the component.
    /// </summary>
    [AddInBase]
    public abstract class ComponentUIAddInView
    {
		/// <summary>
        /// Initializes the instance
        /// </summary>
        /// <param name="instanceId">The unique identifier of the component instance.</param>
        /// <param name="host">Name of the host, which is also where the SolbeVex.Component.Client.RemoteServer instance is running.</param>
        /// <param name="userName">User name for authentication.</param>
        /// <param name="password">Password for authentication.</param>
        /// <param name="domain">Domain for authentication.</param>
        /// <param name="isAdmin">Flag whether administrative rights should be used.</param>
        public abstract void Initialize(Guid instanceId, string host, string userName, string password, string domain, bool isAdmin);


        /// <summary>
        /// Returns the identifier of the component instance
        /// </summary>
        /// <returns></returns>
        public abstract Guid GetInstanceId();


        /// <summary>
        /// Returns the Control of the component.
        /// </summary>
        /// <param name="frameworkHost">An instance through which the component can communicate with framework side parts of the host application.</param>
        /// <returns>The native handle contract of the control.</returns>
        public abstract INativeHandleContract GetControl(FrameworkAddInView frameworkHost);


        /// <summary>
        /// The mechanism to close a dialog which is opened by the component. When dialog is displayed from a
        /// framework call of the add-in side native handle contract the framework tries to close the dialog
        /// by calling this method.
        /// </summary>
        /// <returns>False if the call wasn't successful</returns>
        public abstract bool CloseDialog();


        /// <summary>
        /// Returns the name of the component displayed in menus, dialogs etc.
        /// </summary>
        /// <returns>The components name on success.</returns>
        public abstract string GetName();


		/// <summary>
        /// If a handler for this special event is defined by the component the framework calls
        /// this function when one of it's Component menu items is selected by the user.
        /// </summary>
        /// <param name="menuItem">The name of the menu item clicked by the user.</param>
        /// <returns>True if the event was sucessfully handled be the component.</returns>
        public abstract bool ClickMenuItem(string menuItem);


        /// <summary>
        /// If a handler for this special event is defined by the component the framework calls
        /// this function when one of Component menu items is selected or unselected by the user.
        /// </summary>
        /// <param name="menuItem">The name of the menu item.</param>
        /// <param name="isChecked">True if the item is checked, false if it's unchecked.</param>
        /// <returns></returns>
        public abstract bool CheckMenuItem(string menuItem, bool isChecked);


        /// <summary>
        /// Called by the framework to dispose the component control.
        /// </summary>
        public abstract void DisposeControl();


        /// <summary>
        /// The framework calls this method to inform the component that it looses it's focus.
        /// </summary>
        public abstract void LostFocus();


        /// <summary>
        /// The framework calls this method to close a modeless dialog which was shown earlier by 
        /// the component through the framework.
        /// </summary>
        /// <param name="modelessControl">Native handle contract of the control to close.</param>
        public abstract void CloseModelessControl(INativeHandleContract modelessControl);
    }
}
