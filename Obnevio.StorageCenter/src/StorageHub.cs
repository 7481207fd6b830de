/*
 * Holds the factories registered in a StorageCenterParameter, indexed by StorageTech, and builds
 * StorageCenter instances from them. Each StorageCenter reads the full factory dictionaries at
 * construction and calls every factory in them. Single-tech lookups throw
 * ArgumentOutOfRangeException for an unregistered tech.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.StorageCenter
{
    public class StorageHub : IStorageHub
    {
        private readonly Dictionary<StorageTech, IPersistentStorageFactory> persistentStorageFactoryDict;
        private readonly Dictionary<StorageTech, IReadonlyCacheFactory> readonlyCacheFactoryDict;
        private readonly Dictionary<StorageTech, IDistributedLockProviderFactory> distributedLockFactoryDict;

        /// <summary>
        /// ToDictionary throws ArgumentException if two factories in one list share a StorageTech.
        /// Only the lock factory list may be null and is then treated as empty; a null persistent
        /// or readonly list makes ToDictionary throw.
        /// </summary>
        public StorageHub(StorageCenterParameter parameter)
        {
            // May be null; StorageCenter then has no scoped cache and its GetScopedCache throws.
            this.ScopedCacheFactory = parameter.ScopedCacheFactory;
            this.persistentStorageFactoryDict = parameter.PersistentStorageFactoryList.ToDictionary(x => x.StorageTech, x => x);
            this.readonlyCacheFactoryDict = parameter.ReadonlyCacheFactoryList.ToDictionary(x => x.StorageTech, x => x);
            this.distributedLockFactoryDict = (parameter.DistributedLockProviderFactoryList ?? new List<IDistributedLockProviderFactory>()).ToDictionary(x => x.StorageTech, x => x);
        }

        public IPersistentStorageFactory GetPersistentStorageFactory(StorageTech tech)
        {
            if (persistentStorageFactoryDict.TryGetValue(tech, out var persistentStorage))
            {
                return persistentStorage;
            }

            throw new ArgumentOutOfRangeException("Request tech not registered for storage hub.");
        }

        /// <summary>
        /// Returns the hub's own dictionary, not a copy, so changes made through it affect every
        /// StorageCenter created afterwards.
        /// </summary>
        public Dictionary<StorageTech, IPersistentStorageFactory> GetPersistentStorageFactories()
        {
            return persistentStorageFactoryDict;
        }

        public IReadonlyCacheFactory GetReadonlyCacheFactory(StorageTech tech)
        {
            if (readonlyCacheFactoryDict.TryGetValue(tech, out var localCache))
            {
                return localCache;
            }

            throw new ArgumentOutOfRangeException("Request tech not registered for storage hub.");
        }

        public Dictionary<StorageTech, IReadonlyCacheFactory> GetReadonlyCacheFactories()
        {
            return readonlyCacheFactoryDict;
        }

        public IDistributedLockProviderFactory GetDistributedLockProviderFactory(StorageTech tech)
        {
            if (distributedLockFactoryDict.TryGetValue(tech, out var lockProvider))
            {
                return lockProvider;
            }

            throw new ArgumentOutOfRangeException("Request tech not registered for storage hub.");
        }

        public Dictionary<StorageTech, IDistributedLockProviderFactory> GetDistributedLockProviderFactories()
        {
            return distributedLockFactoryDict;
        }

        public IStorageCenter CreateStorageCenter(IStorageContext context = null)
        {
            // A null context is replaced here, so StorageCenter's own null check is not reached
            // through this path.
            return new StorageCenter(this, context ?? new StorageContext());
        }

        public IScopedCacheFactory ScopedCacheFactory { get; }
    }
}
