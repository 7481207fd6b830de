using System.Collections.Generic;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Contains both readonly (local, typically inheriting MemoryCache) and persistent (distribued) cache implementations.
    /// </summary>
    public interface IStorageHub
    {
        /// <summary>
        /// Gets the scoped cache factory.
        /// </summary>
        IScopedCacheFactory ScopedCacheFactory { get; }

        /// <summary>
        /// Gets a persistent storage factory.
        /// </summary>
        /// <param name="tech">Storage tech of the persistent storage factory to get.</param>
        /// <returns>Persistent storage factory of the <c>tech</c> type.</returns>
        IPersistentStorageFactory GetPersistentStorageFactory(StorageTech tech);

        /// <summary>
        /// Gets all persistent storage factories that were registered in the hub.
        /// </summary>
        /// <returns>Dictionary with the storage tech as its key and the associated persistent storage factory as its value.</returns>
        Dictionary<StorageTech, IPersistentStorageFactory> GetPersistentStorageFactories();

        /// <summary>
        /// Gets a readonly cache factory.
        /// </summary>
        /// <param name="tech">Storage tech of the readonly cache factory to get.</param>
        /// <returns>Readonly cache factory of the <c>tech</c> type.</returns>
        IReadonlyCacheFactory GetReadonlyCacheFactory(StorageTech tech);

        /// <summary>
        /// Gets all readonly cache factories that were registered in the hub.
        /// </summary>
        /// <returns>Dictionary with the storage tech as its key and the associated readonly cache factory as its value.</returns>
        Dictionary<StorageTech, IReadonlyCacheFactory> GetReadonlyCacheFactories();

        /// <summary>
        /// Gets a distributed lock provider factory.
        /// </summary>
        /// <param name="tech">Storage tech of the distributed lock provider factory to get.</param>
        /// <returns>Distributed lock provider factory of the <c>tech</c> type.</returns>
        IDistributedLockProviderFactory GetDistributedLockProviderFactory(StorageTech tech);

        /// <summary>
        /// Gets all distributed lock provider factories that were registered in the hub.
        /// </summary>
        /// <returns>Dictionary with the storage tech as its key and the associated distributed lock provider factory as its value.</returns>
        Dictionary<StorageTech, IDistributedLockProviderFactory> GetDistributedLockProviderFactories();

        /// <summary>
        /// Creates a new instance of the StorageCenter.
        /// </summary>
        /// <param name="context">Context to be used in the newly created StorageCenter.</param>
        /// <returns>Created storage center.</returns>
        IStorageCenter CreateStorageCenter(IStorageContext context = null);
    }
}
