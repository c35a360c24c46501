namespace SolbeVex.Component.Client.AddIn.HostViews
{
    using System.Windows;
    using SolbeVex.Component.Client.AddIn.HostViews.Data;

    /// <summary>
    /// Describes implemented behavior expected from ALREDOR Client to be available to
    /// ALREDOR Malleable Client AddIns and User Controls
    /// </summary>
    public abstract class ClientHostBase
    {
        /// <summary>
        /// Called when members of MenuItems have changed.
        /// </summary>
        public abstract void NotifyMenuItemsChanged();

        /// <summary>
        /// Called when members of ContextMenuItems have changed.
        /// </summary>
        public abstract void NotifyContextMenuItemsChanged();

        /// <summary>
        /// Called when Add-In Control has focus.
        /// </summary>
        public abstract void GotFocus();

        /// <summary>
        /// Loads AddIn property from Host. Host handles how the property is saved.
        /// </summary>
        /// <param name="property">property name</param>
        /// <returns>saved value of property</returns>
        public abstract string LoadProperty(string property);

        /// <summary>
        /// Saves AddIn property. Host handles how the property is saved.
        /// </summary>
        /// <param name="property">property name</param>
        /// <param name="value">value to save in client</param>
        public abstract void SaveProperty(string property, string value);

        /// <summary>
        /// Log message
        /// </summary>
        /// <param name="eventArgs">log event arguments</param>
        public abstract void FireLogMessage(LogMessageEventArgs eventArgs);

        /// <summary>
        /// Notification that client context menu should be shown
        /// </summary>
        public abstract void ShowContextMenu();

        /// <summary>
        /// Displays control passed in a modal window (a "dialog window").
        /// </summary>
        /// <param name="control">control that will be displayed in the dialog</param>
        /// <param name="title">title of the dialog</param>
        /// <returns>true if the dialog was closed with the 'Ok' button.</returns>
        public abstract bool? ShowDialog(FrameworkElement control, string title);

        /// <summary>
        /// Closes the control displayed by a call to ShowDialog.
        /// </summary>
        /// <param name="result">the returned value from ShowDialog</param>
        public abstract void CloseDialog(bool? result);

        /// <summary>
        /// Displays a modal window containing a message similar to MessageBox.
        /// </summary>
        /// <param name="message">a message</param>
        /// <param name="title">title of message box</param>
        /// <param name="options">caption buttons</param>
        /// <param name="image">alert image</param>
        /// <param name="defaultResult">default return value</param>
        /// <returns>the button on which the user clicked or pressed enter</returns>
        public abstract MessageBoxResult ShowMessageBox(
                string message,
                string title,
                MessageBoxButton options,
                MessageBoxImage image,
                MessageBoxResult defaultResult);

        /// <summary>
        /// add a control in a new resizable or not window
        /// </summary>
        /// <param name="control">Control that host the modeless window</param>
        /// <param name="title"> Window title, null to use map View Header</param>
        /// <param name="resizeable"> Resizeable window or not</param>
        /// <param name="defaultWidth"> Width of the window</param>
        /// <param name="defaultHeight"> Height of the window</param>
        public abstract void ShowModelessControl(
                FrameworkElement control,
                string title,
                bool resizeable,
                int defaultWidth,
                int defaultHeight);

        /// <summary>
        /// This method must be called by the Add-In client code when closing a modeless control
        /// to remove the control from the collection of active modeless controls and to release resources.
        /// </summary>
        /// <param name="control">control that is currently being closed</param>
        public abstract void CloseModelessControl(FrameworkElement control);
    }
}
