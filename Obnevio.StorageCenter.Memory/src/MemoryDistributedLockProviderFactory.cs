/*
 * Hands out lock providers that all share one lock table owned by this factory, so a lock taken
 * through one provider blocks the same key in every other provider from the same factory.
 * ReplaceConnection only validates its argument, throwing for null or a non-Memory technology.
 */
using System;
using System.Collections.Concurrent;

namespace Obnevio.StorageCenter.Memory
{
    public class MemoryDistributedLockProviderFactory : IDistributedLockProviderFactory
    {
        private readonly ConcurrentDictionary<string, MemoryLock> lockDict;

        public MemoryDistributedLockProviderFactory() { this.lockDict = new ConcurrentDictionary<string, MemoryLock>(); }

        public StorageTech StorageTech { get { return StorageTech.Memory; } }

        public IDistributedLockProvider Create(IStorageContext context) { return new MemoryStorage(this.lockDict, context); }

        public void ReplaceConnection(INewConnection newConnection)
        {
            if (newConnection == null) { throw new ArgumentNullException(nameof(newConnection)); }

            if (newConnection.StorageTech != StorageTech.Memory) { throw new ArgumentException("New connection is not in memory connection"); }
        }
    }
}
