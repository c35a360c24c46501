using System;
using System.AddIn.Contract;
using System.AddIn.Pipeline;
using System.Windows.Threading;
using System.Windows;

namespace SolbeVex.Component.Client.AddIn.AddInViews
{
	/// <summary>
    /// Base class of all add-in side views of the framework. Contains abstract methods which needs to be overridden
    /// when derived from this class adding the actual framework dependant functions.
    /// </summary>
    public abstract class FrameworkAddInView
    {
        /// <summary>
        /// Displays the dialog window.
        /// </summary>
        /// <param name="instanceID">Identifier of the component instance which showed the dialog.</param>
        /// <param name="control">Native handle contract of the UserControl displayed in the dialog.</param>
        /// <param name="title">The title of the dialog given by the component.</param>
        /// <returns></returns>
        public abstract bool? ShowDialog(Guid instanceID, INativeHandleContract control, string title);


        /// <summary>
        /// Closes the dialog.
        /// </summary>
        /// <param name="instanceID">Identifier of the component instance which wants to close the dialog.</param>
        /// <param name="result">Value for the dialog window's DialogResult property.</param>
        public abstract void CloseDialog(Guid instanceID, bool? result);


        /// <summary>
        /// Displays a System.Windows.MessageBox.
        /// </summary>
        /// <param name="instanceID">Identifier of the component instance which wants to show the MessageBox.</param>
        /// <param name="message">The message to display in the message box.</param>
        /// <param name="title">The title the component wants to show for the message box.</param>
        /// <param name="options">The System.Windows.MessageBoxButton values options to display.</param>
        /// <param name="image">The System.Windows.MessageBoxImage value image to display.</param>
        /// <param name="defaultResult">The default result value of the message box.</param>
        /// <returns>One of the System.Windows.MessageBoxResult values indicating the result the user chose from the message box.</returns>
        public abstract MessageBoxResult ShowMessageBox(Guid instanceID, string message, string title, MessageBoxButton options, MessageBoxImage image, MessageBoxResult defaultResult);


        /// <summary>
        /// Adds an item to the Component menu of the host application.
        /// </summary>
        /// <param name="instanceID">The Id of the component instance adding the menu item.</param>
        /// <param name="category">The categroy in the menu in which contect the menu item should be added.</param>
        /// <param name="tag">An identifier to be able to save this menu item in forthcoming sessions.</param>
        /// <param name="menuItem">Display name of the menu item.</param>
        /// <param name="separator">Flag whether a menu separator should be added before this menu item.</param>
        /// <param name="enabled">The value for the system menu item's IsEnabled property.</param>
        /// <param name="contextual">If true the menu item is a context menu item, if false it is a system menu item.</param>
        /// <param name="isCheckable">Value indicating whether the add-in wants to use a Checkbox for this menu item.</param>
        /// <param name="isChecked">Initial check flag of the menu item.</param>
        public abstract void AddMenuItem(Guid instanceID, string category, string tag, string menuItem, bool separator, bool enabled, bool contextual, bool isCheckable, bool isChecked);


        /// <summary>
        /// Removes the given menu item.
        /// </summary>
        /// <param name="instanceID">The Id of the component instance removing the menu item.</param>
        /// <param name="menuItem">Display name of the menu item to remove.</param>
        /// <param name="contextual">IsContextual value of the menu item to remove.</param>
        public abstract void RemoveMenuItem(Guid instanceID, string menuItem, bool contextual);


        /// <summary>
        /// Updates the menu item when the state of the add-in has changed.
        /// </summary>
        /// <param name="instanceID">The Id of the component instance updating its menu item.</param>
        public abstract void UpdateMenu(Guid instanceID);


        /// <summary>
        /// Shows the context menu of the component instance.
        /// </summary>
        /// <param name="instanceID">The Id of the component instance showing its context menu.</param>
        public abstract void ShowContextMenu(Guid instanceID);


        /// <summary>
        /// Informs the framework that the component instance got the focus.
        /// </summary>
        /// <param name="instanceID">The Id of the component instance which got the focus.</param>
        public abstract void GotFocus(Guid instanceID);


        /// <summary>
        /// This method should display a modeless window containing the control given in the control parameter.
        /// </summary>
        /// <param name="instanceID">The Id of the component instance to show the control for.</param>
        /// <param name="control">The INativeHandleContract of the control to display.</param>
        /// <param name="title">The title of the dialog.</param>
        /// <param name="resizeable">Flag whether the dialog window should be resizable by the user.</param>
        /// <param name="defaultWidth">Default width of the window.</param>
        /// <param name="defaultHeight">Default height of the window.</param>
        public abstract void ShowModelessControl(Guid instanceID, System.AddIn.Contract.INativeHandleContract control, string title, bool resizeable, int defaultWidth, int defaultHeight);


        /// <summary>
        /// This method should give the possibility to close modeless dialogs from the add-in side.
        /// </summary>
        /// <param name="instanceId">The Id of the component instance to show the control for.</param>
        /// <param name="control">The INativeHandleContract of the control to close.</param>
        public abstract void CloseModelessControl(Guid instanceId, INativeHandleContract control);


        /// <summary>
        /// Loads the property value for the given identifying name.
        /// </summary>
        /// <param name="instanceId">The instance for which the property is loaded.</param>
        /// <param name="property">The property identifier.</param>
        /// <returns>The loaded value.</returns>
        public abstract string LoadProperty(Guid instanceId, string property);


        /// <summary>
        /// Saves the property with the given name and value.
        /// </summary>
        /// <param name="instanceId">The instance for which the property is saved.</param>
        /// <param name="property">The property identifier.</param>
        /// <param name="value">The value to save.</param>
        public abstract void SaveProperty(Guid instanceId, string property, string value);


        /// <summary>
        /// Fires the LogMessage event of the framework.
        /// </summary>
        public abstract void FireLogMessage(Guid instanceID, LogMessageEventArgs e);
	}
}
