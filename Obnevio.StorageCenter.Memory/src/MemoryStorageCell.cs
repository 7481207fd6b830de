using Obnevio.StorageCenter.Core;
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace Obnevio.StorageCenter.Memory
{
    /// <summary>
    /// Represents a memory storage cell that operates with a concurrent dictionary of concurrent dictionaries.
    /// This cell provides a scalable way to manage and manipulate values in memory, 
    /// which is useful for scenarios where rapid data access is crucial without disk I/O.
    /// </summary>
    public class MemoryStorageCell<T> : BaseStorageCell<T>
    {
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, object>> sourceDict;

        /// <summary>
        /// Initializes a new instance of the MemoryStorageCell class with specific storage keys and a source dictionary.
        /// </summary>
        /// <param name="primaryKey">The primary key identifier for the storage cell within its database.</param>
        /// <param name="secondaryKey">The secondary key identifier for the storage cell within its database.</param>
        /// <param name="sourceDict">Dictionary containing the value keys and values.</param>
        /// <param name="context">The storage context used for operations.</param>
        public MemoryStorageCell(string primaryKey, string secondaryKey, ConcurrentDictionary<string, ConcurrentDictionary<string, object>> sourceDict, IStorageContext context) : base(primaryKey, secondaryKey, context)
        {
            this.sourceDict = sourceDict;
        }

        /// <inheritdoc />
        public override StorageTech StorageTech => StorageTech.Memory;

        /// <summary>
        /// Persists the current value of the storage cell to memory.
        /// The table for the primary key is created when it does not exist yet.
        /// </summary>
        /// <param name="writeOptions">Options for persisting the data.</param>
        /// <returns>A boolean indicating whether the data was successfully persisted to memory.</returns>
        public override bool Persist(PersistentStorageOptions writeOptions)
        {
            try
            {
                if (!sourceDict.TryGetValue(primaryKey, out var table))
                {
                    // GetOrAdd returns the table another thread added first, which is the one
                    // that must receive the write.
                    table = sourceDict.GetOrAdd(primaryKey, new ConcurrentDictionary<string, object>());
                }
                // The indexer adds the value or overwrites it, so a repeated Persist replaces the
                // earlier value under the secondary key.
                table[secondaryKey] = Value;
            }
            catch (Exception)
            {
                // Any failure, such as a null key, is reported as false instead of being thrown to
                // the caller.
                return false;
            }
            return true;
        }

        /// <inheritdoc />
        public override Task<bool> PersistAsync(PersistentStorageOptions writeOptions)
        {
            // The work is synchronous and finishes before the task is returned.
            return Task.FromResult(Persist(writeOptions));
        }

        /// <summary>
        /// Reads and updates the storage cell's value from memory.
        /// If the record exists in memory, the value is retrieved.
        /// </summary>
        public override bool Read()
        {
            object result = null;
            if (sourceDict.TryGetValue(primaryKey, out var table))
            {
                context.Logger.Info($"Memory storage retrieved table by {safePK}.\r\n");
                // A stored value of a different type fails the pattern match but is still left in
                // result, which the warning below reports.
                if (table.TryGetValue(secondaryKey, out result) && result is T typedResult)
                {
                    context.Logger.Info($"Memory storage retrieved storage cell by {safePK}/{safeSK}.\r\n");
                    _value = typedResult;
                    return true;
                }
            }
            if (result != null)
            {
                context.Logger.Warn($"Memory storage retrieved item {safePK}/{safeSK} but with Type {result.GetType()} failed to match Type {typeof(T)}.\r\n");
            }
            // A read that misses creates an empty table for the primary key, so later lookups find
            // the table even when nothing was ever written.
            if (table == null)
            {
                sourceDict.TryAdd(primaryKey, new ConcurrentDictionary<string, object>());
                context.Logger.Info($"Memory storage created a table by {safePK}.\r\n");
            }
            // The cached value is reset on every miss, so a stale value from an earlier Read never
            // remains.
            _value = default(T);
            return false;
        }

        /// <inheritdoc />
        public override Task<bool> ReadAsync()
        {
            return Task.FromResult(Read());
        }
    }
}
