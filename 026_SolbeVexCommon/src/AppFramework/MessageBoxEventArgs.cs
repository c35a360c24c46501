using System;
using System.Windows;

namespace SolbeVex.Common.AppFramework
{
    /// <summary>
    /// Asks the handler to show a message box; the handler puts the user's answer in Result,
    /// which starts as DefaultResult.
    /// </summary>
    public class MessageBoxEventArgs : EventArgs
    {
        public MessageBoxEventArgs(string message, string caption, MessageBoxButton button, MessageBoxImage image, MessageBoxResult defaultResult)
        {
            Message = message;
            Caption = caption;
            Button = button;
            Image = image;
            DefaultResult = defaultResult;
            Result = defaultResult;
        }

        public string Message { get; private set; }
        public string Caption { get; private set; }
        public MessageBoxButton Button { get; private set; }
        public MessageBoxImage Image { get; private set; }
        public MessageBoxResult DefaultResult { get; private set; }
        public MessageBoxResult Result { get; set; }
    }
}
