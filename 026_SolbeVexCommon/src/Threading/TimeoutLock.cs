/*
 * A Monitor-based lock whose Lock returns the instance, so it can be released by a using block. It
 * records the owning thread id so that a timeout can report which thread holds the lock.
 */
namespace SolbeVex.Common.Threading {
    using System;
    using System.Threading;

    public class TimeoutLock : IDisposable {
        private readonly object syncRoot = new object();
        private int lockedThreadId;

        public int LockedThreadId {
            get { return lockedThreadId; }
        }

        public TimeoutLock Lock(TimeSpan timeout) {
            if (!Monitor.TryEnter(syncRoot, timeout)) {
                throw new LockTimeoutException(timeout, lockedThreadId);
            }

            lockedThreadId = Thread.CurrentThread.ManagedThreadId;
            return this;
        }

        public TimeoutLock Lock() {
            Monitor.Enter(syncRoot);
            lockedThreadId = Thread.CurrentThread.ManagedThreadId;
            return this;
        }

        public void Dispose() {
            // The id is reset to -1 before the Monitor is exited, so it no longer names a thread
            // once the lock is released.
            lockedThreadId = -1;
            Monitor.Exit(syncRoot);
        }
    }
}
