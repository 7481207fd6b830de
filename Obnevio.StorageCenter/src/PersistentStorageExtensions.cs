using System;
using System.Linq;
using System.Threading.Tasks;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Utility methods for use with the persistent storage service. 
    /// </summary>
    public static class PersistentStorageExtensions
    {
        /// <summary>
        /// Gets the value of a persisted item from the persistence store. 
        /// </summary>
        /// <typeparam name="T">Cell type</typeparam>
        /// <param name="storage">PersistentStorage instance to retrieve the persisted item from. </param>
        /// <param name="primaryKey">The item's primary key. </param>
        /// <param name="sortKey">The item's sort key. </param>
        /// <returns>The value of the persisted item held in its <see cref="IStorageCell{T}"/>.</returns>
        public static T Get<T>(this IPersistentStorage storage, string primaryKey, string sortKey)
        {
            // Only the cell's Value is returned, so the caller cannot tell an item holding the
            // default of T from one read with that value.
            return storage.GetPersistedItem<T>(primaryKey, sortKey, new PersistentStorageOptions()).Value;
        }

        /// <summary>
        /// Gets the value of a persisted item from the persistence store. 
        /// </summary>
        /// <typeparam name="T">Cell type</typeparam>
        /// <param name="storage">PersistentStorage instance to retrieve the persisted item from. </param>
        /// <param name="primaryKey">The item's primary key. </param>
        /// <param name="sortKey">The item's sort key. </param>
        /// <returns>A task representing the asynchronous operation that results in the value of the persisted item held in its <see cref="IStorageCell{T}"/>.</returns>
        public static async Task<T> GetAsync<T>(this IPersistentStorage storage, string primaryKey, string sortKey)
        {
            // The parentheses make Value apply to the awaited cell rather than to the task.
            return (await storage.GetPersistedItemAsync<T>(primaryKey, sortKey, new PersistentStorageOptions())).Value;
        }

        // time to live
        /// <summary>
        /// Persists a cell at the specified key with a TTL. 
        /// </summary>
        /// <typeparam name="T">Cell type</typeparam>
        /// <param name="storage">PersistentStorage instance to persist the item to. </param>
        /// <param name="primaryKey">The item's primary key. </param>
        /// <param name="sortKey">The item's sort key. </param>
        /// <param name="ttl">Time to live</param>
        /// <param name="value">The cell value</param>
        public static void Set<T>(this IPersistentStorage storage, string primaryKey, string sortKey, TimeSpan ttl, T value)
        {
            // The cell is read first so that the write goes through the item's own Persist method;
            // the read uses default options, and the TTL is applied only on the write below.
            var cell = storage.GetPersistedItem<T>(primaryKey, sortKey, new PersistentStorageOptions());
            cell.Value = value;
            var options = new PersistentStorageOptions()
            {
                TimeoutSpan = ttl
            };
            // The TTL takes effect only through these options; a cell that is fetched and changed
            // but never persisted keeps its old value and expiry in the store.
            cell.Persist(options);
        }

        /// <summary>
        /// Persists a cell at the specified key with a TTL. 
        /// </summary>
        /// <typeparam name="T">Cell type</typeparam>
        /// <param name="storage">PersistentStorage instance to persist the item to. </param>
        /// <param name="primaryKey">The item's primary key. </param>
        /// <param name="sortKey">The item's sort key. </param>
        /// <param name="ttl">Time to live</param>
        /// <param name="value">The cell value</param>
        public static async Task SetAsync<T>(this IPersistentStorage storage, string primaryKey, string sortKey, TimeSpan ttl, T value)
        {
            // The cell is read asynchronously first so that the write goes through the item's own
            // Persist method; the TTL is applied only on the write below.
            var cell = await storage.GetPersistedItemAsync<T>(primaryKey, sortKey, new PersistentStorageOptions());
            cell.Value = value;
            var options = new PersistentStorageOptions()
            {
                TimeoutSpan = ttl
            };
            // SetAsync awaits only the read; this Persist call runs synchronously, so the write
            // happens before the returned task completes.
            cell.Persist(options);
        }

        /// <summary>
        /// Update the TTL of all of the items who share the specified primary key.
        /// </summary>
        /// <param name="storage">PersistentStorage instance to retrieve the persisted item from. </param>
        /// <param name="primaryKey">The item's primary key. </param>
        /// <param name="ttl">Time to live. </param>
        /// <returns>True if successful. </returns>
        public static bool Refresh(this IPersistentStorage storage, string primaryKey, TimeSpan ttl)
        {
            // This overload takes no sort key, so it resolves to the storage's own primary-key
            // Refresh rather than recursing into this extension, and renews every item under the
            // key.
            return storage.Refresh(primaryKey, new PersistentStorageOptions()
            {
                TimeoutSpan = ttl
            });
        }

        /// <summary>
        /// Update the TTL of all of the items who share the specified primary key.
        /// </summary>
        /// <param name="storage">PersistentStorage instance to retrieve the persisted item from. </param>
        /// <param name="primaryKey">The item's primary key. </param>
        /// <param name="ttl">Time to live. </param>
        /// <returns>True if successful. </returns>
        public static Task<bool> RefreshAsync(this IPersistentStorage storage, string primaryKey, TimeSpan ttl)
        {
            // The task is returned without awaiting, so it completes exactly when the storage's
            // own RefreshAsync does.
            return storage.RefreshAsync(primaryKey, new PersistentStorageOptions()
            {
                TimeoutSpan = ttl
            });
        }

        /// <summary>
        /// Update the TTL of the item with the specified primary key and sort key.
        /// </summary>
        /// <param name="storage">PersistentStorage instance to retrieve the persisted item from. </param>
        /// <param name="primaryKey">The item's primary key. </param>
        /// <param name="sortKey">The item's sort key. </param>
        /// <param name="ttl">Time to live. </param>
        /// <returns>True if successful. </returns>
        public static bool Refresh(this IPersistentStorage storage, string primaryKey, string sortKey, TimeSpan ttl)
        {
            // The options argument makes this resolve to the storage's own Refresh rather than to
            // this extension.
            return storage.Refresh(primaryKey, sortKey, new PersistentStorageOptions()
            {
                TimeoutSpan = ttl
            });
        }

        /// <summary>
        /// Update the TTL of the item with the specified primary key and sort key.
        /// </summary>
        /// <param name="storage">PersistentStorage instance to retrieve the persisted item from. </param>
        /// <param name="primaryKey">The item's primary key. </param>
        /// <param name="sortKey">The item's sort key. </param>
        /// <param name="ttl">Time to live. </param>
        /// <returns>True if successful. </returns>
        public static Task<bool> RefreshAsync(this IPersistentStorage storage, string primaryKey, string sortKey, TimeSpan ttl)
        {
            // The options argument makes this resolve to the storage's own RefreshAsync; the task
            // is returned without awaiting.
            return storage.RefreshAsync(primaryKey, sortKey, new PersistentStorageOptions()
            {
                TimeoutSpan = ttl
            });
        }
    }
}
