using System;
using System.Threading;

namespace IntegrationsUtil
{
    /// <summary>
    /// Makes sure only one thread runs the costly write while the others wait and then read its
    /// result.
    /// </summary>
    public class SingleComputationLock
    {
        private const int FLAG_IDLE = 0;
        private const int FLAG_UPDATING = 1;

        public void Synchronize(Func<bool> read, Action write)
        {
            //Speed Up if data is already fetched
            while (true)
            {
                // The fast path is a shared read lock, so readers don't block one another when the
                // data is already there.
                using (Lock.GetReaderLock(m_lock))
                {
                    if (read()) return;
                }

                //if not exist in Local, try to fetch latest
                if (Interlocked.Exchange(ref m_readWriteFlag, FLAG_UPDATING) == FLAG_IDLE)
                {
                    try
                    {
                        using (Lock.GetWriterLock(m_lock))
                        {
                            // Reads again first, since another thread may have written after the
                            // read above; returns right after write without checking read again, so
                            // callers must make write produce the data itself.
                            if (!read()) write();
                            return;
                        }
                    }
                    finally
                    {
                        Interlocked.Exchange(ref m_readWriteFlag, FLAG_IDLE);
                    }
                }
                // Gives up the rest of the time slice so the writer can progress while the others
                // keep polling.
                Thread.Sleep(0);
            }
        }

        private int m_readWriteFlag = FLAG_IDLE;
        private ReaderWriterLockSlim m_lock = new ReaderWriterLockSlim();
    }
}
