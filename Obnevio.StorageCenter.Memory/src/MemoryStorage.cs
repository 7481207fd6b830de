/*
 * Serves as an in-process read-through cache, persistent store and lock provider built on
 * concurrent dictionaries handed in by a factory. Items are keyed by a primary then a secondary
 * key, dictionaries and sets by one key, and locks live in a separate table. Instances from one
 * factory share those dictionaries, so they see each other's data. Each operation runs inside a
 * PerformanceLogger scope, and where a key is logged it appears in its SafeItemKey form while the
 * lookup uses the raw key. Lock methods serialize on a monitor over the lock table. Most async
 * methods finish synchronously and return completed tasks.
 */
using Obnevio.StorageCenter.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Obnevio.StorageCenter.Memory
{
    public partial class MemoryStorage : StorageLoggingBase, IReadonlyCache, IPersistentStorage, IDistributedLockProvider
    {
        #region "IReadonlyCache Implementation"

        /// <summary>
        /// Storage constructor used by the persistent and read-only factories. The lock table stays
        /// null on instances built this way, so only the cache and storage methods have a store to
        /// work on.
        /// </summary>
        public MemoryStorage(ConcurrentDictionary<string, ConcurrentDictionary<string, object>> sourceDict, ConcurrentDictionary<string, object> dictDict, ConcurrentDictionary<string, ISet<string>> setDict, IStorageContext context)
        {
            this.objectStorage = sourceDict;
            this.dictStorage = dictDict;
            this.setStorage = setDict;
            this.context = context;
        }

        /// <summary>
        /// Lock constructor used by the lock provider factory. The item, dictionary and set stores
        /// stay null here, so only the lock methods have a store in such an instance.
        /// </summary>
        public MemoryStorage(ConcurrentDictionary<string, MemoryLock> lockDict, IStorageContext context)
        {
            this.lockDict = lockDict;
            this.context = context;
        }

        /// <summary>
        /// Removes the whole table under primaryKey, dropping every secondary-key item in it at
        /// once. It returns false and logs a warning when no such table exists. The removed table
        /// is discarded.
        /// </summary>
        public bool Delete(string primaryKey)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                try
                {
                    string processedPrimaryKey = StringUtil.SafeItemKey(primaryKey);
                    bool deleteFlag = objectStorage.TryRemove(primaryKey, out ConcurrentDictionary<string, object> value);

                    if (deleteFlag) { context.Logger.Info($"Memory storage removed {processedPrimaryKey}.\r\n"); }
                    else { context.Logger.Warn($"Memory storage failed to remove {processedPrimaryKey}.\r\n"); }


                    return deleteFlag;
                }
                catch (Exception exc)
                {
                    // The exception is logged and then rethrown with its original stack, a pattern
                    // most methods below repeat.
                    context.Logger.Error(exc);
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes one item from a table. A missing table and a missing secondary key both give
        /// false, each with its own warning. The table itself stays in place even when it becomes
        /// empty.
        /// </summary>
        public bool Delete(string primaryKey, string secondaryKey)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                try
                {
                    string processedPrimaryKey = StringUtil.SafeItemKey(primaryKey);
                    string processedSecondaryKey = StringUtil.SafeItemKey(secondaryKey);

                    if (objectStorage.TryGetValue(primaryKey, out ConcurrentDictionary<string, object> table)) { context.Logger.Info($"Memory storage get table by {processedPrimaryKey}.\r\n"); }
                    else
                    {
                        context.Logger.Warn($"Memory storage failed to get table by {processedPrimaryKey}.\r\n");
                        return false;
                    }

                    bool deleteFlag = table.TryRemove(secondaryKey, out object value);

                    if (deleteFlag) { context.Logger.Info($"Memory storage removed {processedPrimaryKey}/{processedSecondaryKey}.\r\n"); }
                    else { context.Logger.Warn($"Memory storage failed to remove {processedPrimaryKey}/{processedSecondaryKey}.\r\n"); }

                    return deleteFlag;
                }
                catch (Exception exc)
                {
                    context.Logger.Error(exc);
                    throw;
                }
            }
        }

        /// <summary>
        /// Both async deletes run the synchronous delete on the caller's thread and wrap its result
        /// in an already completed task.
        /// </summary>
        public Task<bool> DeleteAsync(string primaryKey) { return Task.FromResult(this.Delete(primaryKey)); }

        public Task<bool> DeleteAsync(string primaryKey, string secondaryKey) { return Task.FromResult(this.Delete(primaryKey, secondaryKey)); }

        /// <summary>
        /// Returns the cached item under primaryKey/secondaryKey, or calls getFunc, stores its
        /// result and returns it. With options.EnforceLatest the cache is not read at all, so
        /// getFunc always runs and its result overwrites any stored item. A stored null counts as a
        /// miss and is regenerated.
        /// </summary>
        public T GetOrCreate<T>(string primaryKey, string secondaryKey, ReadonlyCacheOptions options, Func<T> getFunc)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                try
                {
                    string safePK = StringUtil.SafeItemKey(primaryKey);
                    string safeSK = StringUtil.SafeItemKey(secondaryKey);

                    object cachedEntry = null;
                    ConcurrentDictionary<string, object> table = null;

                    // Short-circuit order matters: when EnforceLatest is set, TryGetValue never
                    // runs. The table therefore stays null and is fetched below through GetOrAdd,
                    // which returns an existing table rather than replacing it.
                    if (!options.EnforceLatest && objectStorage.TryGetValue(primaryKey, out table))
                    {
                        context.Logger.Info($"Memory storage retrieved table by {safePK}.\r\n");

                        // A hit returns the stored object itself, so a caller that mutates a
                        // reference-type item changes what later callers get.
                        if (table.TryGetValue(secondaryKey, out cachedEntry) && (T)cachedEntry != null)
                        {
                            context.Logger.Info($"Memory storage retrieved item by {safePK}/{safeSK}.\r\n");
                            return (T)cachedEntry;
                        }
                    }

                    if (cachedEntry != null) { context.Logger.Warn($"Memory storage retrieved item {safePK}/{safeSK} but with Type {cachedEntry.GetType()} failed to match Type {typeof(T)}.\r\n"); }

                    if (table == null)
                    {
                        // GetOrAdd returns whichever table won a concurrent race, so both callers
                        // write into the same table.
                        table = objectStorage.GetOrAdd(primaryKey, new ConcurrentDictionary<string, object>());
                        context.Logger.Info($"Memory storage created a table by {safePK}.\r\n");
                    }

                    // getFunc runs with no lock held, so two callers missing the same key at once
                    // both run it, and the later write to the table wins. The table is created
                    // before this call, so if getFunc throws, a newly created empty table is left
                    // behind.
                    T newEntry = getFunc.Invoke();
                    // The indexer inserts or overwrites, which is what lets EnforceLatest refresh
                    // an existing item.
                    table[secondaryKey] = newEntry;
                    context.Logger.Info($"Save item with key {safePK}/{safeSK} into memory storage.\r\n");

                    return newEntry;
                }
                catch (Exception exc)
                {
                    context.Logger.Error(exc);
                    throw;
                }
            }
        }

        /// <summary>
        /// Same flow as GetOrCreate, but awaits the task-returning getFunc. The PerformanceLogger
        /// scope and the exception handler both cover the awaited time.
        /// </summary>
        public async Task<T> GetOrCreateAsync<T>(string primaryKey, string secondaryKey, ReadonlyCacheOptions options, Func<Task<T>> getFunc)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                try
                {
                    string safePK = StringUtil.SafeItemKey(primaryKey);
                    string safeSK = StringUtil.SafeItemKey(secondaryKey);

                    object cachedEntry = null;
                    ConcurrentDictionary<string, object> table = null;

                    if (!options.EnforceLatest && objectStorage.TryGetValue(primaryKey, out table))
                    {
                        context.Logger.Info($"Memory storage retrieved table by {safePK}.\r\n");

                        if (table.TryGetValue(secondaryKey, out cachedEntry) && (T)cachedEntry != null)
                        {
                            context.Logger.Info($"Memory storage retrieved item by {safePK}/{safeSK}.\r\n");
                            return (T)cachedEntry;
                        }
                    }

                    if (cachedEntry != null) { context.Logger.Warn($"Memory storage retrieved item {safePK}/{safeSK} but with Type {cachedEntry.GetType()} failed to match Type {typeof(T)}.\r\n"); }

                    if (table == null)
                    {
                        table = objectStorage.GetOrAdd(primaryKey, new ConcurrentDictionary<string, object>());
                        context.Logger.Info($"Memory storage created a table by {safePK}.\r\n");
                    }

                    // If the task faults, the exception is logged and rethrown like a synchronous
                    // failure, and nothing is stored under secondaryKey.
                    T newEntry = await getFunc.Invoke();
                    table[secondaryKey] = newEntry;
                    context.Logger.Info($"Save item with key {safePK}/{safeSK} into memory storage.\r\n");

                    return newEntry;
                }
                catch (Exception exc)
                {
                    context.Logger.Error(exc);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the dictionary stored under key, or stores and returns getFunc's result. This
        /// store is shared with GetPersistedDictionary, so both methods see the same object under
        /// one key, and EnforceLatest replaces that object for both.
        /// </summary>
        public IDictionary<string, T> GetOrCreateDictionary<T>(string key, ReadonlyCacheOptions options, Func<IDictionary<string, T>> getFunc)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);
                    object value = null;

                    // A key mapped to null is a miss. With EnforceLatest no lookup runs and value
                    // stays null.
                    if (!options.EnforceLatest && dictStorage.TryGetValue(key, out value) && (IDictionary<string, T>)value != null)
                    {
                        context.Logger.Info($"Memory storage retrieved Dictionary {safeKey}.\r\n");
                        return (IDictionary<string, T>)value;
                    }

                    if (value != null) { context.Logger.Warn($"Memory storage retrieved item {safeKey} but with Type {value.GetType()} failed to match Type {typeof(IDictionary<string, T>)}.\r\n"); }

                    // The whole dictionary is replaced, not merged. A null from getFunc is stored
                    // and treated as a miss on the next call.
                    IDictionary<string, T> newDictionary = getFunc.Invoke();
                    dictStorage[key] = newDictionary;
                    context.Logger.Info($"Save dictionary with key {safeKey} into memory storage.\r\n");

                    return newDictionary;
                }
                catch (Exception exc)
                {
                    context.Logger.Error(exc);
                    throw;
                }
            }
        }

        /// <summary>
        /// Async form of GetOrCreateDictionary that awaits getFunc inside the same logging and
        /// exception scope. The lookup and store steps match the synchronous version.
        /// </summary>
        public async Task<IDictionary<string, T>> GetOrCreateDictionaryAsync<T>(string key, ReadonlyCacheOptions options, Func<Task<IDictionary<string, T>>> getFunc)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);
                    object value = null;

                    if (!options.EnforceLatest && dictStorage.TryGetValue(key, out value) && (IDictionary<string, T>)value != null)
                    {
                        context.Logger.Info($"Memory storage retrieved Dictionary {safeKey}.\r\n");
                        return (IDictionary<string, T>)value;
                    }

                    if (value != null) { context.Logger.Warn($"Memory storage retrieved item {safeKey} but with Type {value.GetType()} failed to match Type {typeof(IDictionary<string, T>)}.\r\n"); }

                    // A faulted getFunc task leaves the stored dictionary untouched, as with the
                    // async item method.
                    IDictionary<string, T> newDictionary = await getFunc.Invoke();
                    dictStorage[key] = newDictionary;
                    context.Logger.Info($"Save dictionary with key {safeKey} into memory storage.\r\n");

                    return newDictionary;
                }
                catch (Exception exc)
                {
                    context.Logger.Error(exc);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns the set under key, or stores and returns getFunc's result. Unlike the dictionary
        /// methods, a stored null is a hit: TryGetValue succeeds and the null set is returned. A
        /// null from getFunc therefore sticks until EnforceLatest replaces it.
        /// </summary>
        public ISet<string> GetOrCreateSet(string key, ReadonlyCacheOptions options, Func<ISet<string>> getFunc)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);

                    if (!options.EnforceLatest && setStorage.TryGetValue(key, out ISet<string> result))
                    {
                        context.Logger.Info($"Memory storage retrieved Set {safeKey}.\r\n");
                        return result;
                    }

                    // The set reference is stored as returned and is shared with GetPersistedSet
                    // under the same key.
                    ISet<string> newSet = getFunc.Invoke();
                    setStorage[key] = newSet;
                    context.Logger.Info($"Save Set with key {safeKey} into memory storage.\r\n");

                    return newSet;
                }
                catch (Exception exc)
                {
                    context.Logger.Error(exc);
                    throw;
                }
            }
        }

        /// <summary>
        /// Awaiting version of GetOrCreateSet with the same hit, miss and overwrite rules.
        /// </summary>
        public async Task<ISet<string>> GetOrCreateSetAsync(string key, ReadonlyCacheOptions options, Func<Task<ISet<string>>> getFunc)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);

                    if (!options.EnforceLatest && setStorage.TryGetValue(key, out ISet<string> result))
                    {
                        context.Logger.Info($"Memory storage retrieved Set {safeKey}.\r\n");
                        return result;
                    }

                    ISet<string> newSet = await getFunc.Invoke();
                    setStorage[key] = newSet;
                    context.Logger.Info($"Save Set with key {safeKey} into memory storage.\r\n");

                    return newSet;
                }
                catch (Exception exc)
                {
                    context.Logger.Error(exc);
                    throw;
                }
            }
        }

        #endregion

        #region "IPersistentStorage Implementation"

        /// <summary>
        /// Returns the dictionary under key, creating an empty MemoryStorageDictionary&lt;T&gt;
        /// when the key is missing or mapped to null. Unlike GetOrCreateDictionary there is no
        /// EnforceLatest bypass. The returned object is the one held in the store.
        /// </summary>
        public IDictionary<string, T> GetPersistedDictionary<T>(string key, PersistentStorageOptions readOptions)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);
                    object value = null;

                    if (dictStorage.TryGetValue(key, out value) && (IDictionary<string, T>)value != null)
                    {
                        context.Logger.Info($"Memory storage retrieved Dictionary {safeKey}.\r\n");
                        return (IDictionary<string, T>)value;
                    }

                    if (value != null) { context.Logger.Warn($"Memory storage retrieved item {safeKey} but with Type {value.GetType()} failed to match Type {typeof(IDictionary<string, T>)}.\r\n"); }

                    // Two concurrent first calls get the same dictionary; only a missing or null
                    // entry is replaced.
                    var cachedResult = (IDictionary<string, T>)dictStorage.AddOrUpdate(key, new MemoryStorageDictionary<T>(), (k, stored) => stored ?? new MemoryStorageDictionary<T>());
                    context.Logger.Info($"Created a new dictionary with key {safeKey} and save into memory storage.\r\n");

                    return cachedResult;
                }
                catch (Exception exc)
                {
                    context.Logger.Error(exc);
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs the synchronous lookup and returns a completed task; the item and set variants
        /// below do the same.
        /// </summary>
        public Task<IDictionary<string, T>> GetPersistedDictionaryAsync<T>(string key, PersistentStorageOptions readOptions) { return Task.FromResult(GetPersistedDictionary<T>(key, readOptions)); }

        /// <summary>
        /// Builds a cell from the raw keys, the shared item store and the context. No lookup or
        /// store happens in this method itself.
        /// </summary>
        public IStorageCell<T> GetPersistedItem<T>(string primaryKey, string secondaryKey, PersistentStorageOptions readOptions)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                try
                {
                    return new MemoryStorageCell<T>(primaryKey, secondaryKey, objectStorage, context);
                }
                catch (Exception exc)
                {
                    context.Logger.Error(exc);
                    throw;
                }
            }
        }

        public Task<IStorageCell<T>> GetPersistedItemAsync<T>(string primaryKey, string secondaryKey, PersistentStorageOptions readOptions) { return Task.FromResult(GetPersistedItem<T>(primaryKey, secondaryKey, readOptions)); }

        /// <summary>
        /// Returns the set under key, creating and storing an empty MemoryStorageSet when the key
        /// is absent. A key mapped to null is returned as null, since TryGetValue reports it as
        /// present.
        /// </summary>
        public ISet<string> GetPersistedSet(string key, PersistentStorageOptions readOptions)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);

                    if (setStorage.TryGetValue(key, out ISet<string> result))
                    {
                        context.Logger.Info($"Memory storage retrieved Set {safeKey}.\r\n");
                        return result;
                    }

                    // A set that a concurrent first call stored is kept and returned.
                    var cachedResult = setStorage.GetOrAdd(key, new MemoryStorageSet());
                    context.Logger.Info($"Created a new set with {safeKey} into memory storage.\r\n");

                    return cachedResult;
                }
                catch (Exception exc)
                {
                    context.Logger.Error(exc);
                    throw;
                }
            }
        }

        public Task<ISet<string>> GetPersistedSetAsync(string key, PersistentStorageOptions readOptions) { return Task.FromResult(GetPersistedSet(key, readOptions)); }

        /// <summary>
        /// Takes the lock on key for the owner token value. It fails while an entry exists whose
        /// expiry is unset or not yet past, and an expired entry is overwritten. Example: an entry
        /// set to lapse 5 seconds after it was taken, checked 6 seconds after, is past, so the new
        /// owner replaces it and gets true.
        /// </summary>
        public bool Lock(string key, string value, DistributedLockOptions options)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                try
                {
                    // The monitor on the shared lock table makes the check and the write a single
                    // step across every instance from the same factory, so two callers cannot both
                    // see the key free.
                    lock (this.lockDict)
                    {
                        string safeKey = StringUtil.SafeItemKey(key);
                        DateTime? expireTime = null;
                        // Expiry is measured from DateTime.Now, which is local time. With no
                        // LockLifeTime the lock never lapses and must be removed with Unlock.
                        if (options.LockLifeTime.HasValue) { expireTime = DateTime.Now + options.LockLifeTime.Value; }

                        // The lifted comparison is false when ExpireTime is null, so a lock with
                        // no expiry always counts as held.
                        if (this.lockDict.TryGetValue(key, out MemoryLock memoryLock) && !(memoryLock.ExpireTime < DateTime.Now))
                        {
                            context.Logger.Warn($"Memory storage failed to optain the lock with key {safeKey}.\r\n");
                            return false;
                        }

                        // A new entry replaces any expired one, so the previous owner's token no
                        // longer matches for extend or unlock.
                        this.lockDict[key] = new MemoryLock() { ExpireTime = expireTime, LockValue = value };
                        context.Logger.Info($"Memory storage optained the lock with key {safeKey}.\r\n");
                        return true;
                    }
                }
                catch (Exception exc)
                {
                    context.Logger.Error(exc);
                    throw;
                }
            }
        }

        /// <summary>
        /// Same steps as Lock under the same monitor; the result comes back as an already completed
        /// task.
        /// </summary>
        public Task<bool> LockAsync(string key, string value, DistributedLockOptions options)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                try
                {
                    lock (this.lockDict)
                    {
                        string safeKey = StringUtil.SafeItemKey(key);
                        DateTime? expireTime = null;
                        if (options.LockLifeTime.HasValue) { expireTime = DateTime.Now + options.LockLifeTime.Value; }

                        if (this.lockDict.TryGetValue(key, out MemoryLock memoryLock) && !(memoryLock.ExpireTime < DateTime.Now))
                        {
                            context.Logger.Warn($"Memory storage failed to optain the lock with key {safeKey}.\r\n");
                            return Task.FromResult(false);
                        }

                        this.lockDict[key] = new MemoryLock() { ExpireTime = expireTime, LockValue = value };
                        context.Logger.Info($"Memory storage optained the lock with key {safeKey}.\r\n");
                        return Task.FromResult(true);
                    }
                }
                catch (Exception exc)
                {
                    context.Logger.Error(exc);
                    throw;
                }
            }
        }

        /// <summary>
        /// Renews a live lock held by value. The new expiry counts from now, not from the old
        /// expiry, and a missing LockLifeTime makes the lock permanent. Example: with a 30 second
        /// lifetime, a lock extended 20 seconds after being taken now lapses 50 seconds after it
        /// was taken. An expired, missing or differently owned lock gives false.
        /// </summary>
        public bool LockExtend(string key, string value, DistributedLockOptions options)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                try
                {
                    lock (this.lockDict)
                    {
                        string safeKey = StringUtil.SafeItemKey(key);
                        DateTime? expireTime = null;
                        if (options.LockLifeTime.HasValue) { expireTime = DateTime.Now + options.LockLifeTime.Value; }

                        if (this.lockDict.TryGetValue(key, out MemoryLock memoryLock) && memoryLock.LockValue == value && !(memoryLock.ExpireTime < DateTime.Now))
                        {
                            // The entry is changed in place, so its owner token stays the same.
                            memoryLock.ExpireTime = expireTime;
                            context.Logger.Info($"Memory storage exteneded the lock with key {safeKey}.\r\n");

                            return true;
                        }

                        context.Logger.Warn($"Memory storage failed to extend the lock with key {safeKey}.\r\n");
                        return false;
                    }
                }
                catch (Exception exc)
                {
                    context.Logger.Error(exc);
                    throw;
                }
            }
        }

        /// <summary>
        /// Async form of LockExtend with the same owner and expiry checks, returning a completed
        /// task.
        /// </summary>
        public Task<bool> LockExtendAsync(string key, string value, DistributedLockOptions options)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                try
                {
                    lock (this.lockDict)
                    {
                        string safeKey = StringUtil.SafeItemKey(key);
                        DateTime? expireTime = null;
                        if (options.LockLifeTime.HasValue) { expireTime = DateTime.Now + options.LockLifeTime.Value; }

                        if (this.lockDict.TryGetValue(key, out MemoryLock memoryLock) && memoryLock.LockValue == value && !(memoryLock.ExpireTime < DateTime.Now))
                        {
                            memoryLock.ExpireTime = expireTime;
                            context.Logger.Info($"Memory storage exteneded the lock with key {safeKey}.\r\n");

                            return Task.FromResult(true);
                        }

                        context.Logger.Warn($"Memory storage failed to extend the lock with key {safeKey}.\r\n");
                        return Task.FromResult(false);
                    }
                }
                catch (Exception exc)
                {
                    context.Logger.Error(exc);
                    throw;
                }
            }
        }

        /// <summary>
        /// Releases the lock when the stored token equals value. Expiry is not checked here, so the
        /// owner can still remove an entry that has already lapsed. A wrong token or a missing key
        /// gives false without logging.
        /// </summary>
        public bool Unlock(string key, string value)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                try
                {
                    lock (this.lockDict)
                    {
                        string safeKey = StringUtil.SafeItemKey(key);

                        if (this.lockDict.TryGetValue(key, out MemoryLock memoryLock) && memoryLock.LockValue == value)
                        {
                            // True is returned even if TryRemove reports failure; that case is
                            // only logged.
                            if (!this.lockDict.TryRemove(key, out MemoryLock removedLock)) { context.Logger.Info($"Memory storage unlock returned false for the lock with key {safeKey}.\r\n"); }
                            context.Logger.Info($"Memory storage unlocked the lock with key {safeKey}.\r\n");
                            return true;
                        }

                        return false;
                    }
                }
                catch (Exception exc)
                {
                    context.Logger.Error(exc);
                    throw;
                }
            }
        }

        /// <summary>
        /// Same check and removal as Unlock, returning a completed task, but without the unlock log
        /// lines.
        /// </summary>
        public Task<bool> UnlockAsync(string key, string value)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                try
                {
                    lock (this.lockDict)
                    {
                        string safeKey = StringUtil.SafeItemKey(key);

                        if (this.lockDict.TryGetValue(key, out MemoryLock memoryLock) && memoryLock.LockValue == value)
                        {
                            this.lockDict.TryRemove(key, out MemoryLock removedLock);
                            return Task.FromResult(true);
                        }

                        return Task.FromResult(false);
                    }
                }
                catch (Exception exc)
                {
                    context.Logger.Error(exc);
                    throw;
                }
            }
        }

        #endregion

        #region "Memory Cache helpers"

        /// <summary>
        /// These overloads take a synchronous getFunc. They run the synchronous method on the
        /// caller's thread and wrap its result in an already completed task.
        /// </summary>
        public Task<T> GetOrCreateAsync<T>(string primaryKey, string secondaryKey, ReadonlyCacheOptions options, Func<T> getFunc) { return Task.FromResult(this.GetOrCreate(primaryKey, secondaryKey, options, getFunc)); }

        public Task<ISet<string>> GetOrCreateSetAsync(string key, ReadonlyCacheOptions options, Func<ISet<string>> getFunc) { return Task.FromResult(GetOrCreateSet(key, options, getFunc)); }

        public Task<IDictionary<string, T>> GetOrCreateDictionaryAsync<T>(string key, ReadonlyCacheOptions options, Func<IDictionary<string, T>> getFunc) { return Task.FromResult(this.GetOrCreateDictionary(key, options, getFunc)); }

        /// <summary>
        /// Persists each cell in turn with the same options and returns how many reported success;
        /// for example, three cells returning true, false, true give 2. There is no catch here, so
        /// a throwing cell stops the loop and the exception reaches the caller.
        /// </summary>
        public int PersistItems(ICollection<IStorageCell> cells, PersistentStorageOptions options)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                int cnt = 0;
                foreach (IStorageCell cell in cells)
                {
                    if (cell.Persist(options)) { cnt++; }
                }
                return cnt;
            }
        }

        /// <summary>
        /// Runs PersistItems synchronously and returns its count as a completed task.
        /// </summary>
        public Task<int> PersistItemsAsync(ICollection<IStorageCell> cells, PersistentStorageOptions options) { return Task.FromResult(PersistItems(cells, options)); }

        #endregion

        /// <summary>
        /// Hands out sequential numbers per primaryKey/secondaryKey. The first call stores and
        /// returns 1, each later call adds one, and 99999 wraps to 0. Example: a stored 99998
        /// becomes 99999, the next call gives 0 and the one after gives 1. AddOrUpdate retries on
        /// contention without the lock table's monitor, so concurrent callers each get the value
        /// they stored.
        /// </summary>
        public int GetNextInt(string primaryKey, string secondaryKey, PersistentStorageOptions options)
        {
            using (new PerformanceLogger(true, base.GetCurrentMethodName(), context, StorageTech.Memory))
            {
                // Creates the table if needed; GetOrAdd leaves an existing table untouched.
                // The counter lives in the item storage, so any non-int value already under this
                // key makes the cast throw.
                return (int)this.objectStorage.GetOrAdd(primaryKey, new ConcurrentDictionary<string, object>()).AddOrUpdate(secondaryKey, 1, (key, oldInt) => (int)oldInt < 99999 ? (int)oldInt + 1 : 0);
            }
        }
        /// <summary>
        /// Computes the next number synchronously and returns it as a completed task.
        /// </summary>
        public Task<int> GetNextIntAsync(string primaryKey, string secondaryKey, PersistentStorageOptions options) { return Task.FromResult(this.GetNextInt(primaryKey, secondaryKey, options)); }

        #region "Private Helpers"

        /// <summary>
        /// Items by primary key, each a table keyed by secondary key. Shared with every instance
        /// from the same factory, this store also holds the GetNextInt counters.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, object>> objectStorage;

        /// <summary>
        /// Whole dictionaries by key, stored as object so different element types can sit side by
        /// side. Read and written by both the GetOrCreateDictionary and GetPersistedDictionary
        /// methods.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> dictStorage;

        /// <summary>
        /// Sets by key, shared by the GetOrCreateSet and GetPersistedSet methods.
        /// </summary>
        private readonly ConcurrentDictionary<string, ISet<string>> setStorage;

        /// <summary>
        /// Supplies the logger used for every log line and is passed to each PerformanceLogger and
        /// MemoryStorageCell.
        /// </summary>
        private readonly IStorageContext context;

        /// <summary>
        /// Lock entries by key; this dictionary is also the monitor object for all lock methods.
        /// </summary>
        private readonly ConcurrentDictionary<string, MemoryLock> lockDict;
        #endregion
    }
}
