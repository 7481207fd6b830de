using System;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Example: with a maximum backoff time of 8 seconds, the documented bound keeps the lock
    /// lifetime under 2 seconds.
    /// </summary>
    public class DistributedLockOptions
    {
        /// <summary>
        /// To optimize for fast mutual exclusion (overlap without correction), it may be a good idea to set 
        /// this TimeSpan as low as possible while still enabling the lock to work properly,
        /// which is <br /> <seealso cref="TimeSpan.Zero"/> lock life time 
        /// <br /> &lt; 0.25 * <see cref="IStorageContext.MaxBackoffTime"/> 
        /// <br /> &lt;= <seealso cref="TimeSpan.MaxValue"/><br />
        /// 
        /// A non-null <see langword="nullable"/> "max-ticks" indicates no expiry time. Saving or retrieving the lock 
        /// that was constructed with no expiry time takes marginally more time.
        /// </summary>
        public TimeSpan? LockLifeTime { get; set; }
    }
}
