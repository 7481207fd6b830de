using System.Threading.Tasks;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Represents interface provding distributed lock in datastore.
    /// </summary>
    public interface IDistributedLockProvider
    {
        /// <summary>
        /// Acquires a distributed lock with the given key and value. The lock is released either by the duration in the options object expiring or by calling Unlock.
        /// </summary>
        /// <param name="key">Lock identifier.</param>
        /// <param name="value">Value to be locked with.</param>
        /// <param name="options">Options to be used to lock with.</param>
        /// <returns>True if lock was acquired successfully, otherwise false.</returns>
        bool Lock(string key, string value, DistributedLockOptions options);

        /// <summary>
        /// Releases a distributed lock with the given key and value if value matches.
        /// </summary>
        /// <param name="key">Lock identifier.</param>
        /// <param name="value">Value to be locked with.</param>
        /// <returns>True if lock was released successfully, otherwise false.</returns>
        bool Unlock(string key, string value);

        /// <summary>
        /// Extends the duration of a previously acquired lock.
        /// </summary>
        /// <param name="key">Lock identifier.</param>
        /// <param name="value">Value to be locked with.</param>
        /// <param name="options">Options to be used to lock with. The <c>DistributedLockOptions.ExpirationDurationSeconds</c> would extend the duration with the seconds counting from the current time.</param>
        /// <returns>True if lock extension was successful, otherwise false.</returns>
        bool LockExtend(string key, string value, DistributedLockOptions options);

        /// <summary>
        /// Async version of the lock method.
        /// </summary>
        /// <param name="key">Lock identifier.</param>
        /// <param name="value">Value to be locked with.</param>
        /// <param name="options">Options to be used to lock with.</param>
        /// <returns>Task with the result being true if lock was acquired successfully, otherwise false.</returns>
        Task<bool> LockAsync(string key, string value, DistributedLockOptions options);

        /// <summary>
        /// Async version of the unlock method.
        /// </summary>
        /// <param name="key">Lock identifier.</param>
        /// <param name="value">Value to be locked with.</param>
        /// <returns>Task with the result being true if lock was released successfully, otherwise false.</returns>
        Task<bool> UnlockAsync(string key, string value);

        /// <summary>
        /// Async version of the lock extend method.
        /// </summary>
        /// <param name="key">Lock identifier.</param>
        /// <param name="value">Value to be locked with.</param>
        /// <param name="options">Options to be used to lock with. The <c>DistributedLockOptions.ExpirationDurationSeconds</c> would extend the duration with the seconds counting from the current time.</param>
        /// <returns>Task with the result being true if lock extension was successful, otherwise false.</returns>
        Task<bool> LockExtendAsync(string key, string value, DistributedLockOptions options);
    }
}
