using System;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Represents Interface for cache.
    /// </summary>
    public interface IScopedCache
    {
        /// <summary>
        /// Tries to get value at the key.
        /// </summary>
        /// <typeparam name="T">Type of the value.</typeparam>
        /// <param name="key">Key of the value to retrieve from the cache.</param>
        /// <param name="value">Value with type <c>T</c> to be overwritten if found.</param>
        /// <returns>True if the value is obtained successfully, otherwise false.</returns>
        bool TryGet<T>(string key, out T value);

        /// <summary>
        /// Sets cache at the key with the specified value.
        /// </summary>
        /// <typeparam name="T">Type of the value.</typeparam>
        /// <param name="key">Key of the value to set in the cache.</param>
        /// <param name="value">Value to set in the cache.</param>
        void Set<T>(string key, T value);

        /// <summary>
        /// Deletes the value at the key.
        /// </summary>
        /// <param name="key">Key of the value to delete.</param>
        void Delete(string key);
    }
}
