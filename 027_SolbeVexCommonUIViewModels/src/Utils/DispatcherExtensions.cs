using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Threading;

namespace SolbeVex.Common.UI.Utils
{
    /// <summary>
    /// Runs actions on a dispatcher's thread. The (priority, delegate) overloads are used because
    /// they are the ones every WindowsBase has (Mono's lacks the Action ones).
    /// </summary>
    public static class DispatcherExtensions
    {
        /// <summary>
        /// Runs the action on the dispatcher's thread and returns when it has run (at once when
        /// called on that thread); its exception reaches the caller.
        /// </summary>
        public static void Dispatch(this Dispatcher dispatcher, Action action)
        {
            if (dispatcher.CheckAccess())
            {
                action();
                return;
            }

            // BeginInvoke and a wait rather than Invoke: Mono's cross-thread Invoke never returns.
            Exception error = null;
            using (var done = new ManualResetEvent(false))
            {
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                }));
                done.WaitOne();
            }

            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Queues the action on the dispatcher's thread and returns at once.
        /// </summary>
        public static void BeginDispatch(this Dispatcher dispatcher, Action action)
        {
            dispatcher.BeginInvoke(DispatcherPriority.Normal, action);
        }
    }
}
