/*
 * Runs a caller-supplied action on its own named background worker each time Notify is called, so
 * the caller never waits for the action to finish. The constructor starts the worker, which blocks
 * on an AutoResetEvent shared with Notify and Dispose. Each signal releases one run of the action,
 * and exceptions from the action are logged without ending the loop. Dispose sets a flag and
 * signals the event so the worker wakes, sees the flag and stops.
 */
using System;
using System.Threading;
using SolbeVex.Common.Logging;
using SolbeVex.Common.Logging.Logger;

namespace SolbeVex.MediaProxy.Core
{
    public class NotifierThread : IDisposable
    {
        private readonly Thread workingThread;
        private readonly AutoResetEvent autoEvent;
        private readonly ILogger logger;

        private bool isDisposed;

        public NotifierThread(Action notifyAction, string threadName, ILogger logger)
        {
            this.logger = logger;
            autoEvent = new AutoResetEvent(false);

            workingThread = new Thread(OnThreadStart) {Name = threadName};
            logger.LogMessage("Starting notifier thread [{0}]", workingThread.ManagedThreadId);
            // The action is handed over as the thread argument, and OnThreadStart casts it back to
            // Action.
            workingThread.Start(notifyAction);
        }

        private void OnThreadStart(object arg)
        {
            logger.LogMessage(string.Format("Notifier thread [{0}] started.", workingThread.ManagedThreadId));
            var action = (Action) arg;
            while (!isDisposed)
            {
                // AutoResetEvent resets itself when it releases the wait, so several Notify calls
                // made while the action is running collapse into one further run.
                autoEvent.WaitOne();
                // Dispose also signals the event, so this check stops that wake-up from running
                // the action one more time.
                if (isDisposed)
                {
                    break;
                }

                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    logger.LogMessage("Exception in notifier thread", LogMessageType.Error, ex);
                }
            }
            logger.LogMessage("Notifier thread stopped.");
        }

        public void Notify()
        {
            autoEvent.Set();
        }

        public void Dispose()
        {
            isDisposed = true;
            // This only wakes the worker and does not wait for it to exit.
            autoEvent.Set();
        }
    }
}
