using System.Collections.Generic;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// A data structure to facilitate the construction of a <see cref="IStorageContext"/>.
    /// </summary>
    public class StorageCenterParameter
    {
        /// <summary>
        /// Creates the scoped cache; LocalStorageFactory supplies an in-memory
        /// DictionaryScopedCache.
        /// </summary>
        public IScopedCacheFactory ScopedCacheFactory { get; set; }

        public List<IReadonlyCacheFactory> ReadonlyCacheFactoryList { get; set; }

        public List<IPersistentStorageFactory> PersistentStorageFactoryList { get; set; }

        /// <summary>
        /// May be left null: the hub then has no distributed lock factory. <br />
        /// Distributed locking has been removed, but this parameter is here for  backwards compatability. 
        /// </summary>
        public List<IDistributedLockProviderFactory> DistributedLockProviderFactoryList { get; set; }
    }
}
