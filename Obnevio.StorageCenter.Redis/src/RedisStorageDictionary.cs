/*
 * Exposes a Redis hash as an IDictionary of string keys to T values, with a local dictionary that
 * caches entries read or written. Until the whole hash has been pulled, lookups, key lists, counts
 * and membership tests go to Redis, and single reads are cached locally. Once FullyPulled is set,
 * those members answer from the local copy alone. Enumeration, copying and Values first load the
 * whole hash into the local copy. Writes and removals update both sides, writes renew the hash's
 * TTL, and two constructors seed Redis from a caller-supplied source when the hash is empty or an
 * overwrite is requested.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Polly;
using StackExchange.Redis;

namespace Obnevio.StorageCenter.Redis
{
    public class RedisStorageDictionary<T> : PersistentDictionaryBase<T>, IDictionary<string, T>
    {

        /// <summary>
        /// Redis key of the hash; set from primaryKey and used for every command.
        /// </summary>
        readonly string dictkey;

        /// <summary>
        /// Holds the TimeoutSpan applied as the hash's TTL in RefreshDictionary and
        /// BatchWriteUnderlyingToRemote.
        /// </summary>
        readonly StorageOptions options;

        readonly IDatabase redisDB;

        /// <summary>
        /// With EnforcePreload the whole hash is read at construction and the dictionary starts
        /// fully pulled; otherwise it starts with an empty local cache and reads entries from Redis
        /// on demand.
        /// </summary>
        public RedisStorageDictionary(string primaryKey, IDatabase redisDB, PersistentStorageOptions cacheOptions, IStorageContext storageContext): this(redisDB, primaryKey, cacheOptions, storageContext)
        {
            
            if (cacheOptions.EnforcePreload)
            {
                PullAllValues();
                return;
            }

            underlyingDict = new ConcurrentDictionary<string, T>();

            this.FullyPulled = false;
            
        }

        /// <summary>
        /// Seeds Redis from getSource when the hash is empty or overwrite is true. Example: with
        /// overwrite false and 3 fields already in Redis, Count returns 3, getSource is never
        /// called and the dictionary stays lazy; with a count of 0 the source becomes the local
        /// copy and is written to Redis.
        /// </summary>
        public RedisStorageDictionary(string primaryKey, IDatabase redisDB, ReadonlyCacheOptions cacheOptions, Func<IDictionary<string, T>> getSource, IStorageContext context, bool overwrite =  false):  this(redisDB, primaryKey, cacheOptions, context)
        {

            underlyingDict = new ConcurrentDictionary<string, T>();
            this.FullyPulled = false;

            // FullyPulled is false here, so Count asks Redis for the hash length rather than the
            // empty local cache.
            int count = this.Count;
            
            if(overwrite || count == 0)
            {
                if (overwrite && count > 0)
                {
                    Clear();
                }
                
                // The local copy is replaced by the source and treated as complete, so afterwards
                // every read is served locally without asking Redis.
                underlyingDict = getSource();
                this.FullyPulled = true;
                BatchWriteUnderlyingToRemote();
            }
        }
        public RedisStorageDictionary(string primaryKey, IDatabase redisDB, ReadonlyCacheOptions cacheOptions, Func<Task<IDictionary<string, T>>> getSource, IStorageContext context, bool overwrite = false) : this(redisDB, primaryKey, cacheOptions, context)
        {

            underlyingDict = new ConcurrentDictionary<string, T>();
            this.FullyPulled = false;

            int count = this.Count;

            if (overwrite || count == 0)
            {
                if (overwrite && count > 0)
                {
                    Clear();
                }

                // Task.Run runs the async source on the thread pool and .Result blocks the
                // constructor until it finishes; a failure surfaces as an AggregateException.
                underlyingDict = Task.Run(async () => await getSource()).Result;
                this.FullyPulled = true;
                BatchWriteUnderlyingToRemote();
            }
        }
        

        /// <summary>
        /// Shared constructor that only stores the key, handle and options; the public constructors
        /// decide how the local cache is filled.
        /// </summary>
        private RedisStorageDictionary(IDatabase redisDB, string primaryKey,  StorageOptions options, IStorageContext storageContext): base(primaryKey, storageContext)
        {

            this.dictkey = primaryKey;
            this.redisDB = redisDB;
            this.options = options;
        }

        /// <summary>
        /// A fresh Polly context per call carries the logger into the retry policy.
        /// </summary>
        private Context CreatePollyContext()
        {
            var pollyContext = new Context();
            pollyContext.Add(StorageCenter.PollyLoggerKey, context.Logger);
            return pollyContext;
        }

        public T this[string key]
        {
            // When not fully pulled, a missing or empty field throws KeyNotFoundException, and a
            // field that fails to deserialize returns default(T) without being cached. A
            // successful read is stored locally, but FullyPulled stays false, so the next read of
            // the same key still goes to Redis.
            get
            {
                string safeKey = StringUtil.SafeItemKey(key);

                if (FullyPulled)
                {
                    // In fully pulled mode a key absent from the local copy throws from the local
                    // dictionary, without consulting Redis.
                    return underlyingDict[key];
                }

                var redisValue = context.RetryBackoffPolicy.Execute(ctx => redisDB.HashGet(dictkey, key), CreatePollyContext());
                // IsNullOrEmpty also matches a field holding zero bytes, so such a field is
                // reported as missing.
                if (redisValue.IsNullOrEmpty)
                {
                    context.Logger.Info("Redis dictionary " + safeDictKey + " cannot find value with " + safeKey + ".\r\n");
                    throw new System.Collections.Generic.KeyNotFoundException();
                }

                

                T returnValue = SerializingUtil.Deserialize<T>((byte[])redisValue);

                if(returnValue == null)
                {
                    context.Logger.Warn("Redis dictionary " + safeDictKey + " found value with " + safeKey + " but with wrong object type.\r\n");
                    return default(T);
                }

                underlyingDict[key] = returnValue;



                return returnValue;
            }
            // Writes the local copy before Redis, so if the Redis write throws after retries the
            // local cache still holds the new value. HashSet returns true for a new field and
            // false for an overwritten one; either way the hash's TTL is renewed.
            set
            {

                try
                {

                    string safeKey = StringUtil.SafeItemKey(key);

                    underlyingDict[key] = value;

                    // This message and the one logged below form a single sentence split across
                    // two log entries.
                    context.Logger.Info("Redis dictionary " + safeDictKey + " has");

                    var added = context.RetryBackoffPolicy.Execute(ctx => redisDB.HashSet(dictkey, key, SerializingUtil.Serialize(value)), CreatePollyContext());

                    RefreshDictionary();

                    if (added)
                    {
                        context.Logger.Info("added a new element with key " + safeKey + ".\r\n");
                    }
                    else 
                    {
                        context.Logger.Info("been replaced with a new element with key " + safeKey + ".\r\n");
                    }

                }
                catch (Exception ex) {

                    context.Logger.Error(ex);
                    throw;
                }

            }
        }

        public ICollection<string> Keys
        {
            get
            {
                if (FullyPulled)
                {
                    return underlyingDict.Keys;
                }
                
                // Returns a snapshot list of the field names that does not follow later writes.
                return context.RetryBackoffPolicy.Execute(ctx => redisDB.HashKeys(dictkey).Select(x => x.ToString()).ToList(), CreatePollyContext());
            }
        }

        public ICollection<T> Values
        {
            get
            {
                // Reloads the whole hash on every call, even when already fully pulled, and
                // returns the local collection.
                PullAllValues();

                return underlyingDict.Values;
            }
        }

        public int Count
        {
            get
            {
                if (FullyPulled)
                {
                    return underlyingDict.Count;
                }

                // HashLength returns a long, which the cast narrows to int.
                return (int) context.RetryBackoffPolicy.Execute(ctx => redisDB.HashLength(dictkey), CreatePollyContext());
            }
        }

        public bool IsReadOnly => false;

        /// <summary>
        /// Adding an existing key overwrites it instead of throwing, because Add goes through the
        /// indexer setter.
        /// </summary>
        public void Add(string key, T value)
        {
            this[key] = value;
        }

        public void Add(KeyValuePair<string, T> item)
        {
            this[item.Key] = item.Value;
        }

        /// <summary>
        /// Empties the local copy and deletes the whole Redis key; a false result means the key did
        /// not exist and is logged as a warning. FullyPulled is left as it is.
        /// </summary>
        public void Clear()
        {
            try
            {
                underlyingDict.Clear();

                var result = context.RetryBackoffPolicy.Execute(ctx => redisDB.KeyDelete(dictkey), CreatePollyContext());

                if (result)
                {
                    context.Logger.Info("Redis dict " + safeDictKey + " has been removed.\r\n");
                }
                else
                {
                    context.Logger.Warn("Redis dict " + safeDictKey + " failed to be removed.\r\n");
                }
            }
            catch (Exception ex) { 
            
                context.Logger.Error(ex);
                throw;
            
            }
           
        }

        public bool Contains(KeyValuePair<string, T> item)
        {
            if (FullyPulled)
            {
                // Both key and value must match. A dictionary not yet pulled reads the value from
                // Redis.
                return underlyingDict.Contains(item);
            }

            // A field that fails to deserialize makes TryGetValue return true with default(T), so
            // it matches an item whose value is default(T).
            return TryGetValue(item.Key, out T value) && EqualityComparer<T>.Default.Equals(value, item.Value);
        }

        public bool ContainsKey(string key)
        {
            if (FullyPulled)
            {
                return underlyingDict.ContainsKey(key);
            }

            // Answers from Redis even when the key is already in the local cache.
            return context.RetryBackoffPolicy.Execute(ctx => redisDB.HashExists(dictkey, key), CreatePollyContext());
        }

        public void CopyTo(KeyValuePair<string, T>[] array, int arrayIndex)
        {
            
            // Loading the hash replaces the local copy, so locally cached entries are overwritten
            // by what Redis holds.
            if (!FullyPulled)
            {
                PullAllValues();
            }

            underlyingDict.CopyTo(array, arrayIndex);
        }

        public IEnumerator<KeyValuePair<string, T>> GetEnumerator()
        {
            
            if (!FullyPulled)
            {
                PullAllValues();
            }

            return underlyingDict.GetEnumerator();
        }

        /// <summary>
        /// Removes from the local copy first; the return value comes only from Redis, true when the
        /// field existed there.
        /// </summary>
        public bool Remove(string key)
        {
            try {
                string safeKey = StringUtil.SafeItemKey(key);

                underlyingDict.Remove(key);
                var result = context.RetryBackoffPolicy.Execute(ctx => redisDB.HashDelete(dictkey, key), CreatePollyContext());
                if (result) 
                {
                    context.Logger.Info("Redis key " + safeDictKey + " has removed an element " + safeKey + ".\r\n");
                }
                else
                {
                    context.Logger.Warn("Redis key " + safeDictKey + " failed to remove an element " + safeKey + ".\r\n");
                }
                return result;

            }
            catch (Exception ex) { 
            
                context.Logger.Error(ex);
                throw;
            
            }

        }

        public bool Remove(KeyValuePair<string, T> item)
        {
            try
            {
                string safeKey = StringUtil.SafeItemKey(item.Key);

                // Only an entry with this key and this value is removed.
                if (!Contains(item)) return false;
                // Contains may itself read the field from Redis when the dictionary is not fully
                // pulled, so this method can make two Redis calls.
                underlyingDict.Remove(item.Key);
                var result = context.RetryBackoffPolicy.Execute(ctx => redisDB.HashDelete(dictkey, item.Key), CreatePollyContext());
                if (result)
                {
                    context.Logger.Info("Redis key " + safeDictKey + " has removed an element " + safeKey + ".\r\n");
                }
                else
                {
                    context.Logger.Warn("Redis key " + safeDictKey + " failed to remove an element " + safeKey + ".\r\n");
                }
                return result;
            }
            catch (Exception ex)
            {

                context.Logger.Error(ex);
                throw;

            }


        }

        /// <summary>
        /// In lazy mode the lookup goes through the indexer, so a successful read is also cached
        /// locally.
        /// </summary>
        public bool TryGetValue(string key, out T value)
        {
            if (FullyPulled)
            {
                return underlyingDict.TryGetValue(key, out value);
            }
            else
            {
                try
                {
                    // A missing key is reported as false; Redis failures after retries are thrown.
                    value = this[key];
                    return true;
                }
                catch (KeyNotFoundException)
                {
                    value = default(T);
                    return false;
                }
            }
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            if (!FullyPulled)
            {
                PullAllValues();
            }

            return underlyingDict.GetEnumerator();
        }

        /// <summary>
        /// Deletes the Redis key, then writes every local entry in one HashSet call and renews the
        /// TTL. When the local copy is empty nothing is written, so the hash is left deleted and no
        /// TTL is set.
        /// </summary>
        private void BatchWriteUnderlyingToRemote()
        {
            try
            {
                context.Logger.Info("Removing redis dict " + safeDictKey + " due to dictionary overwrite.\r\n");

                var result = context.RetryBackoffPolicy.Execute(ctx => redisDB.KeyDelete(dictkey), CreatePollyContext());

                if (result)
                {
                    context.Logger.Info("Removing redis dict " + safeDictKey + " success.\r\n");
                }
                else
                {
                    context.Logger.Warn("Removing redis dict " + safeDictKey + " failed.\r\n");
                }

                if (underlyingDict.Count > 0)
                {



                    context.RetryBackoffPolicy.Execute(ctx => redisDB.HashSet(
                        dictkey,
                        underlyingDict.Select(x => new HashEntry(x.Key, SerializingUtil.Serialize(x.Value))).ToArray()), CreatePollyContext()
                        );


                    RefreshDictionary();
                    context.Logger.Info(string.Format("Initilized redis dict {0} success with timespan {1}.\r\n", safeDictKey, options.TimeoutSpan));

                }
            }
            catch (Exception ex) { 
            
                context.Logger.Error(ex);
                throw;

            } 
        }

        /// <summary>
        /// Sets the TTL of the whole hash to options.TimeoutSpan; KeyExpire returns false when the
        /// key does not exist, which is logged as a warning.
        /// </summary>
        private void RefreshDictionary()
        {
            if (context.RetryBackoffPolicy.Execute(ctx => redisDB.KeyExpire(dictkey, options.TimeoutSpan), CreatePollyContext())) {
                context.Logger.Info(string.Format("Refresh redis dict {0} success with timespan {1}.\r\n", safeDictKey, options.TimeoutSpan));
            }
            else
            {
                context.Logger.Warn("Refresh redis dict " + safeDictKey + " failed.\r\n");
            }
        }

        /// <summary>
        /// Reads all fields in one call and replaces the local copy with a new dictionary built
        /// from them, then marks the dictionary fully pulled. Fields that fail to deserialize are
        /// kept with whatever Deserialize returned.
        /// </summary>
        private void PullAllValues()
        {

            var hashEntries = context.RetryBackoffPolicy.Execute(ctx => redisDB.HashGetAll(dictkey), CreatePollyContext());

            // Field names are unique within a Redis hash, so ToDictionary cannot meet a duplicate
            // key here.
            underlyingDict = hashEntries.ToDictionary(x => x.Name.ToString(), x => SerializingUtil.Deserialize<T>((byte[])x.Value));

            FullyPulled = true;
        }
    }
}
