/*
 * Keeps running counts of WPF dispatcher operations by subscribing to the dispatcher's hook
 * events. Each posted operation raises the pending and posted counts, and each completed or
 * aborted operation lowers pending and raises its own total. Initialize must run before Dispose,
 * because Dispose unhooks from the dispatcher that Initialize stored.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace SolbeVex.StationManagerClient.Core
{
    public class DispatcherMonitor : IDisposable
    {
        private Dispatcher dispatcher;
        /// <summary>
        /// Number of operations posted but not yet completed or aborted. An operation posted before
        /// Initialize still decrements this when it finishes, so the value can drop below zero.
        /// </summary>
        private int operationsPending;
        private int operationsPosted;
        private int operationsCompleted;
        private int operationsAborted;

        public void Initialize(Dispatcher dispatcher)
        {
            this.dispatcher = dispatcher;
            // From here on, every posted, completed or aborted operation on this dispatcher
            // reaches the handlers below.
            dispatcher.Hooks.OperationPosted += OperationPosted;
            dispatcher.Hooks.OperationCompleted += OperationCompleted;
            dispatcher.Hooks.OperationAborted += OperationAborted;
        }

        public void Dispose()
        {
            dispatcher.Hooks.OperationPosted -= OperationPosted;
            dispatcher.Hooks.OperationCompleted -= OperationCompleted;
            dispatcher.Hooks.OperationAborted -= OperationAborted;
        }

        public int OperationsPosted { get { return operationsPosted; } }
        public int OperationsCompleted { get { return operationsCompleted; } }
        public int OperationsAborted { get { return operationsAborted; } }
        public int OperationsPending { get { return operationsPending; } }

        /// <summary>
        /// Clears the three totals but leaves operationsPending alone, since that count tracks
        /// operations still queued whose completions will still decrement it.
        /// </summary>
        public void ResetCount()
        {
            operationsPosted = 0;
            operationsCompleted = 0;
            operationsAborted = 0;
        }

        private void OperationPosted(object sender, DispatcherHookEventArgs e)
        {
            // Interlocked keeps each update atomic in case hooks are raised from more than one
            // thread.
            Interlocked.Increment(ref operationsPending);
            Interlocked.Increment(ref operationsPosted);
        }

        private void OperationCompleted(object sender, DispatcherHookEventArgs e)
        {
            Interlocked.Decrement(ref operationsPending);
            Interlocked.Increment(ref operationsCompleted);
        }

        private void OperationAborted(object sender, DispatcherHookEventArgs e)
        {
            Interlocked.Decrement(ref operationsPending);
            Interlocked.Increment(ref operationsAborted);
        }
    }
}
