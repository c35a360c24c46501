/*
 * Holds a writer lock on a ReaderWriterLock for the life of a using block and waits without limit
 * to get it. If the thread already holds a reader lock, it upgrades instead, and Dispose
 * downgrades with the saved cookie so the reader lock is held again.
 */
namespace SolbeVex.Common.Threading {
    using System;
    using System.Threading;

    public struct WriterLock : IDisposable {
        private readonly ReaderWriterLock locker;
        private readonly bool upgraded;
        private LockCookie cookie;

        public WriterLock(ReaderWriterLock locker) {
            this.locker = locker;
            upgraded = this.locker.IsReaderLockHeld;
            cookie = new LockCookie();
            if (upgraded) {
                cookie = this.locker.UpgradeToWriterLock(-1);
            } else {
                this.locker.AcquireWriterLock(-1);
            }
        }

        #region IDisposable Members

        public void Dispose() {
            if (upgraded) {
                locker.DowngradeFromWriterLock(ref cookie);
            } else {
                locker.ReleaseWriterLock();
            }
        }
        #endregion
    }
}
