namespace SolbeVex.Component.Client.AddIn.HostViews
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using SolbeVex.Component.Client.AddIn.HostViews.Data;

    /// <summary>
    /// Definition of ALREDOR Client viewer control.
    /// </summary>
    public abstract class ClientAddInView
    {
        /// <summary>
        /// Gets unique instance Id of ALREDOR Client sub-form control
        /// </summary>
        public abstract Guid InstanceId { get; }

        /// <summary>
        /// Gets AddIn control ordering in ALREDOR Client UI
        /// </summary>
        public abstract int PreferredTabIndex { get; }

        /// <summary>
        /// Gets the client addIn name
        /// </summary>
        public abstract string Name { get; }

        /// <summary>
        /// Gets the version of client AddIn
        /// </summary>
        public abstract Version Version { get; }

        /// <summary>
        /// Gets the client AddIn build date-time
        /// <remarks>
        /// In AddIn assemblyInfo.cs set "AssemblyBuildDate" where "yyyyMMddHHMMss" is the pattern
        /// <example> [assembly: AssemblyBuildDate("20100521112000")]</example>
        /// </remarks>
        /// </summary>
        public abstract DateTime BuildDate { get; }

        /// <summary>
        /// Gets user friendly name used to identify an Add-In in ALREDOR Client UI
        /// </summary>
        public abstract string DisplayName { get; }

        /// <summary>
        /// Gets the flag if Add-In is a legacy module
        /// </summary>
        public abstract bool IsLegacy { get; }

        /// <summary>
        /// Gets the wpf user control attached to ALREDOR sub-form
        /// </summary>
        public abstract FrameworkElement ComponentControl { get; }

        /// <summary>
        /// Gets menu items Add-In wants to show in ALREDOR Client toolstrip form
        /// </summary>
        public abstract IList<MenuItem> MenuItems { get; }

        /// <summary>
        /// Gets menu items Add-In wants to show in ALREDOR Client side context menu
        /// </summary>
        public abstract IList<MenuItem> ContextMenuItems { get; }

        /// <summary>
        /// Must be called at ALREDOR Client start-up to initialize Add-In data
        /// </summary>
        /// <param name="addInSettings">instance settings for each Add-In</param>
        /// <param name="hostBase">ALREDOR Host (Client) which handles the Add-In</param>
        public abstract void Initialize(AddInSettings addInSettings, ClientHostBase hostBase);

        /// <summary>
        /// This should be called by Add-In client when a control is closed.
        /// This is the only way to remove the control from the stack of modeless controls in Client.
        /// Failure to do so will keep all inactive controls loaded in memory until Host is closed.
        /// </summary>
        /// <param name="modelessControl"> modeless control to remove</param>
        public abstract void CloseModelessControl(FrameworkElement modelessControl);

        /// <summary>
        /// A message has been sent from menu item on the client. Add-in should act accordingly to the message.
        /// It is important to not return from this method as the Add-In is supposed to take action.
        /// </summary>
        /// <param name="menuItemId"> menu item id</param>
        public abstract void ClickMenuItem(Guid menuItemId);

        /// <summary>
        /// A message has been sent from a Checbox menu item on the client. Add-in should act accordingly
        /// to the message. It is important to not return from this method as the Add-In is supposed to
        /// take action.
        /// </summary>
        /// <param name="menuItemId">menu item id</param>
        /// <param name="isChecked">the value of menu item</param>
        public abstract void CheckMenuItem(Guid menuItemId, bool isChecked);

        /// <summary>
        /// Notification client form has lost focus
        /// </summary>
        public abstract void LostFocus();

        /// <summary>
        /// Close malleable add-in resources.
        /// </summary>
        public abstract void Dispose();
    }
}
