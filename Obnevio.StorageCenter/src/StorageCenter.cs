/*
 * Gives one caller a set of storage objects built from a hub's registered factories, each looked
 * up by StorageTech. The constructor creates every persistent storage and readonly cache twice,
 * once with this instance's scoped cache and once with none, plus one lock provider per tech. The
 * getters then only pick from these dictionaries and throw ArgumentException for an unregistered
 * tech. Cells queued through AddCellToPersistList are grouped by their tech and written in bulk by
 * PersistAllAddedCells through the storages created with the scoped cache, after missing
 * application name and session id are filled from the context.
 */
using Obnevio.StorageCenter.Core;
using Obnevio.StorageCenter.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Obnevio.StorageCenter
{
    public class StorageCenter : IStorageCenter
    {
        /// <summary>
        /// Storages created with the scoped cache; GetPersistentStorage returns these by default
        /// and PersistAllAddedCells writes through them.
        /// </summary>
        private readonly Dictionary<StorageTech, IPersistentStorage> persistentStorageDict;
        private readonly Dictionary<StorageTech, IReadonlyCache> readonlyCacheDict;
        /// <summary>
        /// Same factories called with a null scoped cache, served when useLocalStorageCache is
        /// false.
        /// </summary>
        private readonly Dictionary<StorageTech, IPersistentStorage> persistentStorageWithoutScopedCacheDict;
        private readonly Dictionary<StorageTech, IReadonlyCache> readonlyCacheWithoutScopedCacheDict;
        private readonly Dictionary<StorageTech, IDistributedLockProvider> distributedLockProviderDict;
        private readonly IScopedCache scopedCache;
        private readonly IStorageHub storageHub;
        private readonly IStorageContext context;

        /// <summary>
        /// Pending cells per tech; a cell is held at most once per set, and a tech's set is created
        /// on the first add or remove for it.
        /// </summary>
        private readonly ConcurrentDictionary<StorageTech, ConcurrentSet<IStorageCell>> autoPersistDictionary = new ConcurrentDictionary<StorageTech, ConcurrentSet<IStorageCell>>();

        public IStorageContext Context { get => context; }

        /// <summary>
        /// A null context is replaced by a new StorageContext before any factory sees it. When the
        /// hub has no scoped cache factory, scopedCache stays null, so the scoped and unscoped
        /// dictionaries are both built with a null cache argument.
        /// </summary>
        public StorageCenter(IStorageHub storageHub, IStorageContext context)
        {
            this.storageHub = storageHub;
            this.context = context;
            if (context == null)
            {
                this.context = new StorageContext();
            }

            this.scopedCache = storageHub.ScopedCacheFactory?.Create(this.context);
            this.persistentStorageDict = storageHub.GetPersistentStorageFactories().ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Create(this.context, scopedCache));
            this.readonlyCacheDict = storageHub.GetReadonlyCacheFactories().ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Create(this.context, scopedCache));

            // without scoped cache
            this.persistentStorageWithoutScopedCacheDict = storageHub.GetPersistentStorageFactories().ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Create(this.context, null));
            this.readonlyCacheWithoutScopedCacheDict = storageHub.GetReadonlyCacheFactories().ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Create(this.context, null));

            // Lock providers take no scoped cache, so only one instance per tech is made.
            this.distributedLockProviderDict = storageHub.GetDistributedLockProviderFactories().ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Create(this.context));
        }

        public IDistributedLockProvider GetDistributedLockProvider(StorageTech storageTech)
        {
            if (this.distributedLockProviderDict.TryGetValue(storageTech, out var provider))
            {
                return provider;
            }

            // Also thrown for every tech when the hub was built with no lock provider factories,
            // since the dictionary is then empty.
            throw new ArgumentException("Tech is not supported", nameof(storageTech));
        }

        public IPersistentStorage GetPersistentStorage(StorageTech storageTech, bool useLocalStorageCache = true)
        {
            // The flag chooses which dictionary to search; a tech missing from that one is not
            // looked up in the other.
            if (useLocalStorageCache)
            {
                if (this.persistentStorageDict.TryGetValue(storageTech, out var localOps))
                {
                    return localOps;
                }
            }
            else
            {
                if (this.persistentStorageWithoutScopedCacheDict.TryGetValue(storageTech, out var globalOps))
                {
                    return globalOps;
                }
            }

            throw new ArgumentException("Tech is not supported", nameof(storageTech));
        }

        /// <summary>
        /// Mirrors GetPersistentStorage over the two readonly cache dictionaries.
        /// </summary>
        public IReadonlyCache GetReadonlyCache(StorageTech storageTech, bool useLocalStorageCache = true)
        {
            if (useLocalStorageCache)
            {
                if (readonlyCacheDict.TryGetValue(storageTech, out var localOps))
                {
                    return localOps;
                }
            }
            else
            {
                if (readonlyCacheWithoutScopedCacheDict.TryGetValue(storageTech, out var globalOps))
                {
                    return globalOps;
                }
            }

            throw new ArgumentException("Tech is not supported", nameof(storageTech));
        }

        public IScopedCache GetScopedCache()
        {
            // Null only when the hub's ScopedCacheFactory was null at construction.
            if (this.scopedCache == null)
            {
                throw new InvalidOperationException("Scoped cache factory is not registered in storageoptions, use \"LocalStorageFactory\" as the default factory for scoped cache.");
            }

            return this.scopedCache;
        }

        public void AddCellToPersistList(IStorageCell storageCell)
        {
            // TryAdd keeps a set that another thread added first, so two threads adding the first
            // cell of a tech at once both add to the same set.
            if (!autoPersistDictionary.ContainsKey(storageCell.StorageTech))
            {
                autoPersistDictionary.TryAdd(storageCell.StorageTech, new ConcurrentSet<IStorageCell>());
            }

            // A false result is only logged; no exception is raised for a cell that is already
            // queued.
            var added = autoPersistDictionary[storageCell.StorageTech].Add(storageCell);
            if (added)
            {
                this.context.Logger.Info(storageCell.Key + " added to auto persist list");
            }
            else
            {
                this.context.Logger.Info(storageCell.Key + " is already inside auto persist list");
            }
        }

        public void RemoveCellFromPersistList(IStorageCell storageCell)
        {
            // Creating an empty set for an unseen tech keeps the indexer below from throwing
            // KeyNotFoundException; the removal then just reports false.
            if (!autoPersistDictionary.ContainsKey(storageCell.StorageTech))
            {
                autoPersistDictionary.TryAdd(storageCell.StorageTech, new ConcurrentSet<IStorageCell>());
            }

            var removed = autoPersistDictionary[storageCell.StorageTech].Remove(storageCell);
            if (removed)
            {
                this.context.Logger.Info(storageCell.Key + " removed from auto persist list");
            }
            else
            {
                this.context.Logger.Info(storageCell.Key + " does not exist inside auto persist list");
            }
        }

        public void PersistAllAddedCells(PersistentStorageOptions option)
        {
            // Only null or empty values are replaced, so names set by the caller take precedence
            // over the context.
            if (string.IsNullOrEmpty(option.ApplicationName))
            {
                option.ApplicationName = context.ApplicationName;
            }
            if (string.IsNullOrEmpty(option.SessionID))
            {
                option.SessionID = context.SessionID;
            }

            // The cells queued now; cells added during the loop stay queued for the next call.
            var queued = autoPersistDictionary.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToList());
            foreach (var kvp in queued)
            {
                var tech = kvp.Key;
                var autoPersistList = kvp.Value;
                // Indexing throws KeyNotFoundException if a queued cell's tech has no registered
                // persistent storage; the exception leaves before the removal step, so every
                // queued cell stays queued.
                this.persistentStorageDict[tech].PersistItems(autoPersistList, option);
            }

            // Removed only after every tech has been saved, so a failure keeps all queued cells.
            foreach (var kvp in queued) { autoPersistDictionary[kvp.Key].ExceptWith(kvp.Value); }
        }

        /// <summary>
        /// Same steps as PersistAllAddedCells, but each tech's write is awaited before the next
        /// starts, so techs are written one after another, not in parallel.
        /// </summary>
        public async Task PersistAllAddedCellsAsync(PersistentStorageOptions option)
        {
            if (string.IsNullOrEmpty(option.ApplicationName))
            {
                option.ApplicationName = context.ApplicationName;
            }
            if (string.IsNullOrEmpty(option.SessionID))
            {
                option.SessionID = context.SessionID;
            }

            var queued = autoPersistDictionary.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToList());
            foreach (var kvp in queued)
            {
                var tech = kvp.Key;
                var autoPersistList = kvp.Value;
                await this.persistentStorageDict[tech].PersistItemsAsync(autoPersistList, option);
            }

            foreach (var kvp in queued) { autoPersistDictionary[kvp.Key].ExceptWith(kvp.Value); }
        }

        public const string PollyLoggerKey = "logger";
    }
}
