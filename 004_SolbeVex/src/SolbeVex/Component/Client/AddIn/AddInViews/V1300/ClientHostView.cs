using System;
using SolbeVex.Component.Client.AddIn.AddInViews.V1300.Data;
using System.Windows;

namespace SolbeVex.Component.Client.AddIn.AddInViews.V1300
{
    /// <summary>
    /// A virtual port that describes the shape of the host's surface that is exposed to an add-in.
    /// 
    /// If there are any data objects that need to pass to the hosting side, they need to be primitive only, or implement a derived class of data object.
    /// Why?
    /// The data must go through the Host. By association, it is subject to Host calling the data contract.
    /// This means that both the Host and AddIn must know ANY nested data property by name, type and version. If not known
    /// then an exception is throw by the ADDIN aggregator. Something like, "Cannot find data view of type of System.Version."
    ///  
    /// </summary>
    public abstract class ClientHostView
    {

        /// <summary>
        /// Shows the window as a dialog.
        /// </summary>
        /// <param name="control">The framework control to display as a dialog.</param>
        /// <param name="title">The title of the dialog.</param>
        /// <returns>Bool indicating whether 'OK' was clicked (true) or 'Cancel' clicked (false)</returns>
        public abstract bool? ShowDialog(FrameworkElement control, string title);

        /// <summary>
        /// Closes the window as a dialog.
        /// </summary>
        /// <param name="result">The dialog result.</param>
        public abstract void CloseDialog(bool? result);


        /// <summary>
        /// Shows a control within a modeless window.
        /// </summary>
        /// <param name="control">The control to display.</param>
        /// <param name="title">The title for the modeless window.</param>
        /// <param name="resizeable">Is the modeless frame resizable.</param>
        /// <param name="defaultWidth">The default width.</param>
        /// <param name="defaultHeight">The default height.</param>
        public abstract void ShowModelessControl(FrameworkElement control, string title, bool resizeable, int defaultWidth, int defaultHeight);

        /// <summary>
        /// Closes modeless controls from the AddIn.
        /// </summary>
        /// <param name="control">The UI control to close.</param>
        public abstract void CloseModelessControl(FrameworkElement control);


        /// <summary>
        /// Notifies the host that the menu items have changed.
        /// </summary>
        public abstract void NotifyMenuItemsChanged();
        

        /// <summary>
        /// Notifies the host that the context menu items have changed.
        /// </summary>
        public abstract void NotifyContextMenuItemsChanged();


        /// <summary>
        /// Indicates that the component gained focus.
        /// </summary>
        public abstract void GotFocus();

        /// <summary>
        /// Opens the context menu within the Client.
        /// </summary>
        public abstract void ShowContextMenu();


        /// <summary>
        /// Opens the standard wpf message box.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="title">The window title.</param>
        /// <param name="options">The options.</param>
        /// <param name="image">The image.</param>
        /// <param name="defaultResult">The default result.</param>
        /// <returns>The message box result.</returns>
        public abstract MessageBoxResult ShowMessageBox(string message, string title, MessageBoxButton options, MessageBoxImage image, MessageBoxResult defaultResult);

        /// <summary>
        /// Loads a property from application settings.
        /// </summary>
        /// <param name="property">The property to load.</param>
        /// <returns>Value of the property loaded from application settings.</returns>
        public abstract string LoadProperty(string property);

        /// <summary>
        /// Saves a property to application settings.
        /// </summary>
        /// <param name="property">The property to save.</param>
        /// <param name="value">The value of the property to save.</param>
        public abstract void SaveProperty(string property, string value);

        /// <summary>
        /// Fires a log message through the client message router.
        /// </summary>
        /// <param name="eventArgs">The LogMessageEventArgs to take.</param>
        public abstract void FireLogMessage(LogMessageEventArgs eventArgs);
    }

}
