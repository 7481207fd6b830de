/*
 * Wraps entering a ReaderWriterLockSlim in read, write or upgradeable-read mode as an IDisposable.
 * A using block then releases the lock on exit, including when an exception is thrown. Each
 * wrapper enters in its constructor and exits in Dispose.
 */
using System;
using System.Threading;

namespace IntegrationsUtil
{
    public static class Lock
    {
        /// <summary>
        /// The lock is entered before the wrapper is returned, so this call blocks until the lock
        /// is granted.
        /// </summary>
        public static IDisposable GetReaderLock(ReaderWriterLockSlim _lock)
        {
            return new ReaderLock(_lock);
        }

        public static IDisposable GetWriterLock(ReaderWriterLockSlim _lock)
        {
            return new WriterLock(_lock);
        }

        public static IDisposable GetUpgradeableReaderLock(ReaderWriterLockSlim _lock)
        {
            return new UpgradeableReaderLock(_lock);
        }

        private class ReaderLock : IDisposable
        {
            private ReaderWriterLockSlim _lock;
            internal ReaderLock(ReaderWriterLockSlim _lock)
            {
                this._lock = _lock;
                _lock.EnterReadLock();
            }

            /// <summary>
            /// Dispose must run exactly once and on the thread that entered, because
            /// ReaderWriterLockSlim tracks ownership per thread and throws when a thread exits a
            /// mode it does not hold.
            /// </summary>
            public void Dispose()
            {
                _lock.ExitReadLock();
            }
        }

        private class WriterLock : IDisposable
        {
            private ReaderWriterLockSlim _lock;
            internal WriterLock(ReaderWriterLockSlim _lock)
            {
                this._lock = _lock;
                _lock.EnterWriteLock();
            }

            public void Dispose()
            {
                _lock.ExitWriteLock();
            }
        }

        private class UpgradeableReaderLock : IDisposable
        {
            private ReaderWriterLockSlim _lock;
            internal UpgradeableReaderLock(ReaderWriterLockSlim _lock)
            {
                this._lock = _lock;
                _lock.EnterUpgradeableReadLock();
            }

            public void Dispose()
            {
                _lock.ExitUpgradeableReadLock();
            }
        }
    }
}
