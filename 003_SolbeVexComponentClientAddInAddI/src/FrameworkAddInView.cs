/*
 * Declares the calls a component add-in can make into its host, reached through
 * AddInContext.FrameworkHost. They cover modal dialogs and modeless controls passed as native
 * handle contracts, notices that menu or context menu items changed, focus and context menu
 * requests, message boxes, saving and loading named string properties, and forwarding
 * LogMessageEventArgs entries.
 */
using System.Windows;
using System.AddIn.Contract;

namespace SolbeVex.Component.Client.AddIn.AddInViews.V1100
{
    public abstract class FrameworkAddInView
    {
        #region Methods
        public abstract bool? ShowDialog(INativeHandleContract control, string title);
        public abstract void CloseDialog(bool? result);
        public abstract void ShowModelessControl(INativeHandleContract control, string title, bool resizeable, int defaultWidth, int defaultHeight);
        public abstract void CloseModelessControl(INativeHandleContract control);
        public abstract void NotifyMenuItemsChanged();
        public abstract void NotifyContextMenuItemsChanged();
        public abstract void GotFocus();
        public abstract void ShowContextMenu();
        public abstract MessageBoxResult ShowMessageBox(string message, string title, MessageBoxButton options, MessageBoxImage image, MessageBoxResult defaultResult);
        public abstract string  LoadProperty(string property);
        public abstract void SaveProperty(string property, string value);
        public abstract void FireLogMessage(LogMessageEventArgs eventArgs);
        #endregion
    }
}
