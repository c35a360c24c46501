using System;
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

            dispatcher.Invoke(DispatcherPriority.Normal, action);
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
