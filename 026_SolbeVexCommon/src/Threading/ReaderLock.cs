/*
 * Holds a reader lock on a ReaderWriterLock from construction until Dispose, for use in a using
 * block, and waits without limit to acquire it.
 */
namespace SolbeVex.Common.Threading {
    using System;
    using System.Threading;

    public struct ReaderLock : IDisposable {
        private readonly ReaderWriterLock locker;

        public ReaderLock(ReaderWriterLock locker) {
            this.locker = locker;
            this.locker.AcquireReaderLock(-1);
        }

        #region IDisposable Members

        public void Dispose() {
            locker.ReleaseReaderLock();
        }
        #endregion
    }
}
