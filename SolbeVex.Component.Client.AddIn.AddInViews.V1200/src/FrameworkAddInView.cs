using System.Windows;

namespace SolbeVex.Component.Client.AddIn.AddInViews.V1200
{
    /// <summary>
    /// What a V1200 plug-in may ask the desktop client to do: dialogs, floating windows, menus,
    /// message boxes, stored settings and logging.
    /// </summary>
    public abstract class FrameworkAddInView
    {
        public abstract bool? ShowDialog(FrameworkElement control, string title);
        public abstract void CloseDialog(bool? result);
        public abstract void ShowModelessControl(FrameworkElement control, string title, bool resizeable, int defaultWidth, int defaultHeight);
        public abstract void CloseModelessControl(FrameworkElement control);
        public abstract void NotifyMenuItemsChanged();
        public abstract void NotifyContextMenuItemsChanged();
        public abstract void GotFocus();
        public abstract void ShowContextMenu();
        public abstract MessageBoxResult ShowMessageBox(string message, string title, MessageBoxButton options, MessageBoxImage image, MessageBoxResult defaultResult);
        public abstract string LoadProperty(string property);
        public abstract void SaveProperty(string property, string value);
        public abstract void FireLogMessage(LogMessageEventArgs eventArgs);
    }
}
