using System;
using System.Collections.Generic;
using System.Threading;

namespace SolbeVex.Common.Threading {
    /// <summary>
    /// Synchronization context that runs posted and sent work items, in order, on a fixed set of
    /// named worker threads.
    /// </summary>
    public class ThreadPoolSynchronizer : SynchronizationContext, IDisposable {
        private readonly Queue<WorkItem> workItems = new Queue<WorkItem>();
        private readonly Thread[] workerThreads;
        private bool closed;

        public ThreadPoolSynchronizer(int poolSize, string poolName) {
            if (poolSize <= 0) {
                throw new ArgumentOutOfRangeException("poolSize", "Pool size must be greater than zero");
            }

            workerThreads = new Thread[poolSize];
            for (var i = 0; i < poolSize; i++) {
                workerThreads[i] = new Thread(Run) {
                    Name = poolSize == 1 ? poolName : poolName + " " + (i + 1),
                    IsBackground = true
                };
                workerThreads[i].Start();
            }
        }

        public override void Post(SendOrPostCallback d, object state) {
            QueueWorkItem(new WorkItem(d, state));
        }

        /// <summary>
        /// Blocks until a worker thread has run the callback; called from a worker thread itself it
        /// runs the callback directly, since waiting there could never end.
        /// </summary>
        public override void Send(SendOrPostCallback d, object state) {
            if (Array.IndexOf(workerThreads, Thread.CurrentThread) >= 0) {
                d(state);
                return;
            }

            var workItem = new WorkItem(d, state);
            QueueWorkItem(workItem);
            workItem.AsyncWaitHandle.WaitOne();
        }

        /// <summary>
        /// Stops taking work and waits for the workers to finish what is already queued.
        /// </summary>
        public void Close() {
            lock (workItems) {
                if (closed) {
                    return;
                }
                closed = true;
                Monitor.PulseAll(workItems);
            }

            foreach (var thread in workerThreads) {
                if (thread != Thread.CurrentThread) {
                    thread.Join();
                }
            }
        }

        public void Dispose() {
            Close();
        }

        private void QueueWorkItem(WorkItem workItem) {
            lock (workItems) {
                if (closed) {
                    throw new ObjectDisposedException(GetType().Name);
                }
                workItems.Enqueue(workItem);
                Monitor.Pulse(workItems);
            }
        }

        private void Run() {
            SetSynchronizationContext(this);
            while (true) {
                WorkItem workItem;
                lock (workItems) {
                    while (workItems.Count == 0) {
                        if (closed) {
                            return;
                        }
                        Monitor.Wait(workItems);
                    }
                    workItem = workItems.Dequeue();
                }
                workItem.CallBack();
            }
        }
    }
}
