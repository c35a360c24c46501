using System;
using System.Windows;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.Common.AppFramework
{
    /// <summary>
    /// Last stop of the exceptions a UI catches: each is logged and shown to the user through
    /// ShowMessageBox, which the application hooks to its message box.
    /// </summary>
    public class ExceptionHandler
    {
        private readonly ILogger logger;

        public ExceptionHandler(ILogger logger)
        {
            this.logger = logger;
        }

        public event MessageBoxEventHandler ShowMessageBox = delegate { };

        public void HandleException(Exception exception)
        {
            logger.LogMessage("Unhandled exception: {0}", LogMessageType.Error, exception, Utilities.GetExceptionMessage(exception));
            ShowMessageBox(this, new MessageBoxEventArgs(Utilities.GetExceptionMessage(exception), "Error",
                                                         MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK));
        }
    }
}
