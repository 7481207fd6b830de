using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Obnevio.StorageCenter.Memory
{
    public partial class MemoryStorage
    {
        /// <summary>
        /// Memory storage has no expiry, so refreshing only answers whether an item, dictionary or
        /// set is held under the primary key.
        /// </summary>
        public bool Refresh(string primaryKey, ReadonlyCacheOptions options) { return this.Refresh(primaryKey); }

        public bool Refresh(string primaryKey, PersistentStorageOptions readOptions) { return this.Refresh(primaryKey); }

        /// <summary>
        /// As in Redis, the secondary key is ignored and the whole primary key is refreshed.
        /// </summary>
        public bool Refresh(string primaryKey, string secondaryKey, ReadonlyCacheOptions options) { return this.Refresh(primaryKey, options); }

        public bool Refresh(string primaryKey, string secondaryKey, PersistentStorageOptions readOptions) { return this.Refresh(primaryKey, readOptions); }

        public Task<bool> RefreshAsync(string primaryKey, ReadonlyCacheOptions options) { return Task.FromResult(this.Refresh(primaryKey, options)); }

        public Task<bool> RefreshAsync(string primaryKey, PersistentStorageOptions readOptions) { return Task.FromResult(this.Refresh(primaryKey, readOptions)); }

        public Task<bool> RefreshAsync(string primaryKey, string secondaryKey, ReadonlyCacheOptions options) { return Task.FromResult(this.Refresh(primaryKey, secondaryKey, options)); }

        public Task<bool> RefreshAsync(string primaryKey, string secondaryKey, PersistentStorageOptions readOptions) { return Task.FromResult(this.Refresh(primaryKey, secondaryKey, readOptions)); }

        private bool Refresh(string primaryKey)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                try
                {
                    string processedPrimaryKey = StringUtil.SafeItemKey(primaryKey);

                    // A read that misses leaves an empty table behind, so only a table that holds
                    // an item counts.
                    bool refreshFlag = (objectStorage.TryGetValue(primaryKey, out ConcurrentDictionary<string, object> table) && !table.IsEmpty)
                        || dictStorage.ContainsKey(primaryKey)
                        || setStorage.ContainsKey(primaryKey);

                    if (refreshFlag) { context.Logger.Info($"Memory storage refreshed {processedPrimaryKey}.\r\n"); }
                    else { context.Logger.Warn($"Memory storage failed to refresh {processedPrimaryKey}.\r\n"); }

                    return refreshFlag;
                }
                catch (Exception exc)
                {
                    context.Logger.Error(exc);
                    throw;
                }
            }
        }
    }
}
