/*
 * Creates read-only cache views over three in-memory stores for items, dictionaries and sets,
 * owned by this factory. Every MemoryStorage it returns gets the same store instances, so a value
 * cached through one view is a hit for all the others from this factory. The stores are separate
 * from those of the persistent storage factory, so nothing cached here is visible there.
 * ReplaceConnection throws for null or non-Memory connections and otherwise does nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Obnevio.StorageCenter.Memory
{
    public class MemoryReadonlyCacheFactory : IReadonlyCacheFactory
    {
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, object>> objStorage;

        private readonly ConcurrentDictionary<string, object> dictStorage;

        private readonly ConcurrentDictionary<string, ISet<string>> setStorage;

        #region "Constructors"

        public MemoryReadonlyCacheFactory()
        {
            this.objStorage = new ConcurrentDictionary<string, ConcurrentDictionary<string, object>>();
            this.dictStorage = new ConcurrentDictionary<string, object>();
            this.setStorage = new ConcurrentDictionary<string, ISet<string>>();
        }

        #endregion

        #region "IReadonlyCacheFactory Implementation"

        public StorageTech StorageTech { get { return StorageTech.Memory; } }

        public IReadonlyCache Create(IStorageContext context, IScopedCache localTempCache = null) { return new MemoryStorage(this.objStorage, this.dictStorage, this.setStorage, context); }

        #endregion

        public void ReplaceConnection(INewConnection newConnection)
        {
            if (newConnection == null) { throw new ArgumentNullException(nameof(newConnection)); }

            if (newConnection.StorageTech != StorageTech.Memory) { throw new ArgumentException("New connection is not in memory connection"); }
        }
    }
}
