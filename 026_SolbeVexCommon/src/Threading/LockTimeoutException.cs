/*
 * TimeoutLock.Lock raises this when the lock is not taken in time. It keeps the timeout and the
 * thread id the lock had recorded at that moment.
 */
namespace SolbeVex.Common.Threading {
    using System;

    [Serializable]
    public class LockTimeoutException : Exception {
        public int LockedThreadId { get; private set; }
        public TimeSpan Timeout { get; private set; }

        public LockTimeoutException(TimeSpan timeout, int lockedThreadId) :
            base(string.Format("Failed acquiring lock in {0} - Thread {1} still retains the lock", timeout, lockedThreadId)) {
            LockedThreadId = lockedThreadId;
            Timeout = timeout;
        }
    }
}
