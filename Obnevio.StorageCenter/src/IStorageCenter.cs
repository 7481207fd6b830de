using System.Threading.Tasks;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Represents Interface providing Storage.
    /// </summary>
    public interface IStorageCenter
    {
        /// <summary>
        /// Gets the scoped cache.
        /// </summary>
        /// <returns>The scoped cache that is scoped through out an api process and is not shared.</returns>
        IScopedCache GetScopedCache();

        /// <summary>
        /// Gets a readonly cache object.
        /// </summary>
        /// <param name="storageTech">Storage tech of the cache to get.</param>
        /// <param name="useLocalStorageCache">Flag to indicate whether to wrap the cache inside a scoped cache. Scoped cache is always given during the instantiation of <c>StorageCenter</c>.</param>
        /// <returns>Readonly cache object of the <c>storageTech</c> type.</returns>
        IReadonlyCache GetReadonlyCache(StorageTech storageTech, bool useLocalStorageCache = true);

        /// <summary>
        /// Gets a persistent storage object.
        /// </summary>
        /// <param name="storageTech">Storage tech of the storage to get.</param>
        /// <param name="useLocalStorageCache">Flag to indicate whether to wrap the storage inside a scoped cache. Scoped cache is always given during the instantiation of <c>StorageCenter</c>.</param>
        /// <returns>Persistent storage object of the <c>storageTech</c> type.</returns>
        IPersistentStorage GetPersistentStorage(StorageTech storageTech, bool useLocalStorageCache = true);

        /// <summary>
        /// Gets a distributed lock provider object.
        /// </summary>
        /// <param name="storageTech">Storage tech of the storage to get.</param>
        /// <returns>Distributed lock provider object of the <c>storageTech</c> type.</returns>
        IDistributedLockProvider GetDistributedLockProvider(StorageTech storageTech);

        /// <summary>
        /// Adds cell to be persisted together through <c>PersistAllAddedCells</c>>.
        /// </summary>
        /// <param name="storageCell">Cell to be persisted.</param>
        void AddCellToPersistList(IStorageCell storageCell);

        /// <summary>
        /// Removes cell from the list of cells to be persisted.
        /// </summary>
        /// <param name="storageCell">Cell to be removed from the list of cells to be persisted.</param>
        void RemoveCellFromPersistList(IStorageCell storageCell);

        /// <summary>
        /// Persists the list of added cells.
        /// </summary>
        /// <param name="option">Options to be applied when dealing with added cells, such as typical behavior, exception handling behavior and attribute passing behavior.</param>
        void PersistAllAddedCells(PersistentStorageOptions option);

        /// <summary>
        /// Async version of the PersistAllAddedCells method.
        /// </summary>
        /// <param name="option">Options to be applied when dealing with added cells, such as typical behavior, exception handling behavior and attribute passing behavior.</param>
        Task PersistAllAddedCellsAsync(PersistentStorageOptions option);

        /// <summary>
        /// Gets the storage context.
        /// </summary>
        IStorageContext Context { get; }
    }
}
