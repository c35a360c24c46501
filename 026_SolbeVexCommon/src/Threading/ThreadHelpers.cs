/*
 * Helpers that run work on the thread pool. AsyncInvoke fires each handler of a delegate
 * separately, Parallel.ForEach runs an action per item and waits for all of them, and CountedEvent
 * is the countdown it waits on.
 */
namespace SolbeVex.Common.Threading {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    public static class DelegateExtensions {
        public static void AsyncInvoke(this Delegate del, params object[] args) {
            if (del == null) {
                return;
            }

            // Each entry in the invocation list becomes its own work item, so handlers may run
            // concurrently and in any order.
            foreach (var invocationDelegate in del.GetInvocationList()) {
                ThreadPool.QueueUserWorkItem(o => ((Delegate)o).DynamicInvoke(args), invocationDelegate);
            }
        }
    }

    public class Parallel {
        public static void ForEach<T>(IEnumerable<T> enumerable, Action<T> action) {
            var exceptions = new SynchronizedCollection<Exception>();
            var items = enumerable.ToList();
            // This returns before a CountedEvent is built, because one with a count of zero would
            // never be signalled and Wait would block forever.
            if (items.Count <= 0) {
                return;
            }
            var counted = new CountedEvent(items.Count);
            foreach (var item in items) {
                // The loop variable is copied so that each queued lambda keeps its own item.
                var localValue = item;
                ThreadPool.QueueUserWorkItem(o => {
                    try {
                        action(localValue);
                    } catch (Exception e) {
                        exceptions.Add(e);
                    } finally {
                        counted.Signal();
                    }
                });
            }
            // Signal runs in finally, so this waits for every item whether it failed or not. Any
            // collected exceptions are then thrown together.
            counted.Wait();
            if (exceptions.Count > 0) {
                throw new AggregateException(exceptions.ToArray());
            }
        }
    }

    public class CountedEvent {
        private readonly int total;
        private readonly object syncRoot = new Object();
        private readonly ManualResetEvent doneEvent = new ManualResetEvent(false);
        private volatile int current;

        public CountedEvent(int count) {
            total = count;
            current = count;
        }

        public void Reset() {
            current = total;
            doneEvent.Reset();
        }

        public void Signal() {
            lock (syncRoot) {
                // With a count of 3, the third Signal takes current to 0 and sets the event.
                // Further Signals leave it set until Reset.
                if (--current <= 0) {
                    doneEvent.Set();
                }
            }
        }

        public bool Wait() {
            return doneEvent.WaitOne();
        }

        public bool Wait(int millisecondTimeout) {
            return doneEvent.WaitOne(millisecondTimeout);
        }

        public bool Wait(int millisecondTimeout, bool exitContext) {
            return doneEvent.WaitOne(millisecondTimeout, exitContext);
        }

        public bool Wait(TimeSpan timeout) {
            return doneEvent.WaitOne(timeout);
        }

        public bool Wait(TimeSpan timeout, bool exitContext) {
            return doneEvent.WaitOne(timeout, exitContext);
        }
    }
}
