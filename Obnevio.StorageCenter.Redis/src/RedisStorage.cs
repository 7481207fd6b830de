using Obnevio.StorageCenter.Util;
using Polly;
using Polly.Retry;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Obnevio.StorageCenter.Redis
{
    /// <summary>
    /// Backs caching, persisted items, dictionaries, sets, counters and distributed locks with one
    /// Redis database. Each remote call goes through context.RetryBackoffPolicy. When
    /// tempScopedCache is set, it sits in front of the reads and keeps deserialized objects in
    /// process.
    /// </summary>
    public class RedisStorage: StorageLoggingBase, IReadonlyCache, IPersistentStorage, IDistributedLockProvider
    {
        IDatabase redisDB;
        IStorageContext context;
        IScopedCache tempScopedCache;

        /// <summary>
        /// Upper bound for the counters kept by GetNextInt and GetNextIntAsync. Once a counter goes
        /// past it, the field is removed and counting starts again.
        /// </summary>
        private static readonly int maxIntValue = 99999;

        /// <summary>
        /// Redis storage implementation.
        /// </summary>
        /// <param name="cm">Redis connection multiplexer.</param>
        /// <param name="context">Storage context, including logger, serializer, policies and encoder.</param>
        /// <param name="database">Redis database id.</param>
        /// <param name="tempScopedCache">A runtime scoped cache to cache deserialized obejcts.</param>
        public RedisStorage(IConnectionMultiplexer cm, IStorageContext context, int database = -1, IScopedCache tempScopedCache = null)
        {
            // GetDatabase with -1 selects the connection's default database.
            this.redisDB = cm.GetDatabase(db: database);
            this.context = context;
            this.tempScopedCache = tempScopedCache;
        }

        /// <summary>
        /// Create a context for polly calls.
        /// </summary>
        /// <returns></returns>
        private Context CreatePollyContext()
        {
            var ctx = new Polly.Context();
            // The key "logger" is the name a policy uses to reach the storage logger from inside a
            // retry.
            ctx.Add(StorageCenter.PollyLoggerKey, this.context.Logger);
            return ctx;
        }

        #region IPersistentStorage
        /// <summary>
        /// Delete a redis key.
        /// </summary>
        /// <param name="primaryKey">Primary key.</param>
        /// <returns>True if key removed.</returns>
        public bool Delete(string primaryKey)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    // Logs only use the sanitized key. The raw key is still what Redis receives.
                    string safePK = StringUtil.SafeItemKey(primaryKey);
                    // Fields of a hash are cached under primaryKey/secondaryKey, so each is evicted too.
                    if (tempScopedCache != null && context.RetryBackoffPolicy.Execute(ctx => this.redisDB.KeyType(primaryKey), CreatePollyContext()) == RedisType.Hash)
                    {
                        foreach (var field in context.RetryBackoffPolicy.Execute(ctx => this.redisDB.HashKeys(primaryKey), CreatePollyContext())) tempScopedCache.Delete(primaryKey + "/" + field);
                    }
                    var result = context.RetryBackoffPolicy.Execute(ctx => this.redisDB.KeyDelete(primaryKey), CreatePollyContext());
                    // The local copy is removed after the remote delete. This stops later reads in
                    // the same scope from returning a value that no longer exists remotely.
                    tempScopedCache?.Delete(primaryKey);
                    this.context.Logger.Info($"Redis key {safePK} deleted successfully. \n\r");
                    return result;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Delete a redis key.
        /// </summary>
        /// <param name="primaryKey">Primary key.</param>
        /// <param name="secondaryKey">Secondary key.</param>
        /// <returns>True if key removed.</returns>
        public bool Delete(string primaryKey, string secondaryKey)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safePK = StringUtil.SafeItemKey(primaryKey);
                    string safeSK = StringUtil.SafeItemKey(secondaryKey);
                    // Only the field secondaryKey is removed from the hash. The other fields and
                    // the hash's TTL stay as they are.
                    var result = context.RetryBackoffPolicy.Execute(ctx => this.redisDB.HashDelete(primaryKey, secondaryKey), CreatePollyContext());
                    // The scoped cache stores hash fields under primaryKey/secondaryKey, matching
                    // how GetOrCreate sets it.
                    tempScopedCache?.Delete(primaryKey + "/" + secondaryKey);
                    this.context.Logger.Info($"Redis key {safePK}/{safeSK} deleted successfully. \n\r");
                    return result;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Delete a redis key.
        /// </summary>
        /// <param name="primaryKey">Primary key.</param>
        /// <returns>True if key removed.</returns>
        public async Task<bool> DeleteAsync(string primaryKey)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safePK = StringUtil.SafeItemKey(primaryKey);
                    // The policy retries each awaited call, and the deleted flag comes from its
                    // result.
                    if (tempScopedCache != null && await context.RetryBackoffPolicy.ExecuteAsync(async ctx => await redisDB.KeyTypeAsync(primaryKey), CreatePollyContext()) == RedisType.Hash)
                    {
                        foreach (var field in await context.RetryBackoffPolicy.ExecuteAsync(async ctx => await redisDB.HashKeysAsync(primaryKey), CreatePollyContext())) tempScopedCache.Delete(primaryKey + "/" + field);
                    }
                    var result = await context.RetryBackoffPolicy.ExecuteAsync(async ctx => await redisDB.KeyDeleteAsync(primaryKey), CreatePollyContext());
                    // The local copy is removed after the remote delete. This stops later reads in
                    // the same scope from returning a value that no longer exists remotely.
                    tempScopedCache?.Delete(primaryKey);
                    this.context.Logger.Info($"Redis key {safePK} deleted successfully. \n\r");
                    return result;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Delete a redis key.
        /// </summary>
        /// <param name="primaryKey">Primary key.</param>
        /// <param name="secondaryKey">Secondary key.</param>
        /// <returns>True if key removed.</returns>
        public async Task<bool> DeleteAsync(string primaryKey, string secondaryKey)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safePK = StringUtil.SafeItemKey(primaryKey);
                    string safeSK = StringUtil.SafeItemKey(secondaryKey);
                    var result = await context.RetryBackoffPolicy.ExecuteAsync(async ctx => await redisDB.HashDeleteAsync(primaryKey, secondaryKey), CreatePollyContext());
                    // The scoped cache stores hash fields under primaryKey/secondaryKey.
                    tempScopedCache?.Delete(primaryKey + "/" + secondaryKey);
                    this.context.Logger.Info($"Redis key {safePK}/{safeSK} deleted successfully. \n\r");
                    return result;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets atomic integer values stored in Redis.
        /// </summary>
        /// <param name="primaryKey">Primary key for the value.</param>
        /// <param name="secondaryKey">Secondary key for the value.</param>
        /// <param name="options">Read options.</param>
        /// <returns>Next range Int.</returns>
        public int GetNextInt(string primaryKey, string secondaryKey, PersistentStorageOptions options)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safePK = StringUtil.SafeItemKey(primaryKey);
                    // HashIncrement creates the field at 0 before adding, so the first call on a
                    // new or expired field returns 1.
                    var result = this.context.RetryBackoffPolicy.Execute(ctx => this.redisDB.HashIncrement(primaryKey, secondaryKey), CreatePollyContext());
                    // The TTL applies to the whole hash under primaryKey. Each increment therefore
                    // extends the lifetime of every counter that shares this primary key.
                    if (this.context.RetryBackoffPolicy.Execute(ctx => this.redisDB.KeyExpire(primaryKey, options.TimeoutSpan), CreatePollyContext()))
                    {
                        this.context.Logger.Info($"Redis key {safePK} refresh with TTL timespan {options.TimeoutSpan}. \n\r");
                    }
                    else
                    {
                        this.context.Logger.Warn($"Redis key {safePK} failed to refresh. \n\r");
                    }

                    // A counter that passes maxIntValue has its field deleted, so the next
                    // increment starts again from 1. The value above the cap is still returned
                    // once: with the field at 99999, this call returns 100000 and the call after
                    // it returns 1.
                    if (result > maxIntValue)
                    {
                        this.context.RetryBackoffPolicy.Execute(ctx => this.redisDB.HashDelete(primaryKey, secondaryKey), CreatePollyContext());
                    }

                    // The cast cannot overflow in practice, because any value above maxIntValue is
                    // returned once and then reset.
                    return (int)result;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets atomic integer values stored in Redis.
        /// </summary>
        /// <param name="primaryKey">Primary key for the value.</param>
        /// <param name="secondaryKey">Secondary key for the value.</param>
        /// <param name="options">Read options.</param>
        /// <returns>Next range Int.</returns>
        public async Task<int> GetNextIntAsync(string primaryKey, string secondaryKey, PersistentStorageOptions options)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safePK = StringUtil.SafeItemKey(primaryKey);
                    var result = await this.context.RetryBackoffPolicy.ExecuteAsync(async ctx => await this.redisDB.HashIncrementAsync(primaryKey, secondaryKey), CreatePollyContext());
                    if (await this.context.RetryBackoffPolicy.ExecuteAsync(async ctx => await this.redisDB.KeyExpireAsync(primaryKey, options.TimeoutSpan), CreatePollyContext()))
                    {
                        this.context.Logger.Info($"Redis key {safePK} refresh with TTL timespan {options.TimeoutSpan}. \n\r");
                    }
                    else
                    {
                        this.context.Logger.Warn($"Redis key {safePK} failed to refresh. \n\r");
                    }

                    // A counter that passes maxIntValue has its field deleted, so the next
                    // increment starts again from 1. The value above the cap is still returned
                    // once: 99999 is followed by 100000, and then by 1.
                    if (result > maxIntValue)
                    {
                        await this.context.RetryBackoffPolicy.ExecuteAsync(async ctx => await this.redisDB.HashDeleteAsync(primaryKey, secondaryKey), CreatePollyContext());
                    }

                    return (int)result;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        #endregion

        #region IReadonlyCache

        /// <summary>
        /// Get a redis object. If not existed or expired, update with the get function.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="primaryKey">Primary key.</param>
        /// <param name="secondaryKey">Secondary key.</param>
        /// <param name="options">Read options.</param>
        /// <param name="getFunc">Object creation function.</param>
        /// <returns></returns>
        public T GetOrCreate<T>(string primaryKey, string secondaryKey, ReadonlyCacheOptions options, Func<T> getFunc)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safePK = StringUtil.SafeItemKey(primaryKey);
                    string safeSK = StringUtil.SafeItemKey(secondaryKey);

                    //Check in memory cache
                    if (!options.ByPassScopedCache && tempScopedCache != null && tempScopedCache.TryGet(primaryKey + "/" + secondaryKey, out T temp))
                    {
                        this.context.Logger.Info($"Redis key {safePK}/{safeSK} retrived from local cache successfully. \n\r");
                        return temp;
                    }

                    // EnforceLatest skips the remote read, so getFunc always runs and its result
                    // overwrites the stored field.
                    if (!options.EnforceLatest)
                    {
                        var storageGet = this.context.RetryBackoffPolicy.Execute(ctx => this.redisDB.HashGet(primaryKey, secondaryKey), CreatePollyContext());
                        // A missing field or an expired hash gives no value. Control then falls
                        // through to getFunc.
                        if (storageGet.HasValue)
                        {
                            T deserialized = SerializingUtil.Deserialize<T>(storageGet);
                            // A stored value that deserializes to null counts as a miss. It is
                            // logged and then replaced by a fresh value from getFunc.
                            if (deserialized != null)
                            {
                                tempScopedCache?.Set(primaryKey + "/" + secondaryKey, deserialized);
                                this.context.Logger.Info($"Redis key {safePK}/{safeSK} successfully deserialized into {typeof(T).FullName}. \n\r");
                                return deserialized;
                            }
                            else
                            {
                                this.context.Logger.Warn($"Redis key {safePK}/{safeSK} failed to deserialize into {typeof(T).FullName}, object size is {storageGet.Length()}. \n\r");
                            }


                        }
                    }
                    else
                    {
                        context.Logger.Info($"Enforcing a latest object with redis key {safePK}/{safeSK}, will not go through any cache. \n\r");
                    }


                    // getFunc runs without any lock, so concurrent callers that miss at the same
                    // time can each run it and each write the field.
                    var freshResult = getFunc.Invoke();
                    // A null result is neither stored remotely nor cached locally, so the next
                    // call runs getFunc again.
                    if (freshResult != null)
                    {
                        byte[] binData = SerializingUtil.Serialize(freshResult);

                        // The field is written before the expiry is set. At that point the hash
                        // exists, so KeyExpire has a key to act on.
                        var cacheSetSuccess = this.context.RetryBackoffPolicy.Execute(ctx => this.redisDB.HashSet(primaryKey, secondaryKey, binData), CreatePollyContext());
                        // Expiry is per hash key, not per field. Writing one field resets the TTL
                        // for all fields under primaryKey.
                        if (this.context.RetryBackoffPolicy.Execute(ctx => this.redisDB.KeyExpire(primaryKey, options.TimeoutSpan), CreatePollyContext()))
                        {
                            this.context.Logger.Info($"Redis key {safePK} refresh with TTL timespan {options.TimeoutSpan}. \n\r");
                        }
                        else
                        {
                            this.context.Logger.Warn($"Redis key {safePK} failed to refresh. \n\r");
                        }

                        // A failed write or expiry is only logged. The fresh value is still
                        // returned and cached locally.
                        if (cacheSetSuccess)
                        {
                            this.context.Logger.Info($"Redis key {safePK}/{safeSK} set value with TTL timespan {options.TimeoutSpan}. \n\r");
                        }
                        else
                        {
                            this.context.Logger.Warn($"Redis key {safePK}/{safeSK} failed to set value. \n\r");
                        }

                        // The scoped cache is filled even when the remote write reported failure.
                        tempScopedCache?.Set(primaryKey + "/" + secondaryKey, freshResult);
                        return freshResult;
                    }
                    else
                    {
                        context.Logger.Warn($"Null object returned from getFunc() for Redis key {safePK}/{safeSK}, will not save to remote. \n\r");
                        return default(T);
                    }

                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }

            }
        }

        /// <summary>
        /// Get a redis object async. If not existed or expired, update with the get function then return async.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="primaryKey">Primary key.</param>
        /// <param name="secondaryKey">Secondary key.</param>
        /// <param name="options">Read options.</param>
        /// <param name="getFunc">Object creation function.</param>
        /// <returns></returns>
        public async Task<T> GetOrCreateAsync<T>(string primaryKey, string secondaryKey, ReadonlyCacheOptions options, Func<Task<T>> getFunc)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safePK = StringUtil.SafeItemKey(primaryKey);
                    string safeSK = StringUtil.SafeItemKey(secondaryKey);

                    //Check in memory cache
                    if (!options.ByPassScopedCache && tempScopedCache != null && tempScopedCache.TryGet(primaryKey + "/" + secondaryKey, out T temp))
                    {
                        this.context.Logger.Info($"Redis key {safePK}/{safeSK} retrived from local cache successfully. \n\r");
                        return temp;
                    }

                    if (!options.EnforceLatest)
                    {
                        // The policy retries the awaited call. The RedisValue comes from its
                        // result.
                        var storageGet = await this.context.RetryBackoffPolicy.ExecuteAsync(async ctx => await this.redisDB.HashGetAsync(primaryKey, secondaryKey), CreatePollyContext());
                        if (storageGet.HasValue)
                        {
                            // A stored value that deserializes to null is treated as a miss, and
                            // the code falls through to getFunc.
                            T deserialized = SerializingUtil.Deserialize<T>(storageGet);
                            if (deserialized != null)
                            {
                                tempScopedCache?.Set(primaryKey + "/" + secondaryKey, deserialized);
                                this.context.Logger.Info($"Redis key {safePK}/{safeSK} successfully deserialized into {typeof(T).FullName}. \n\r");
                                return deserialized;
                            }
                            else
                            {
                                this.context.Logger.Warn($"Redis key {safePK}/{safeSK} failed to deserialize into {typeof(T).FullName}, object size is {storageGet.Length()}. \n\r");
                            }
                        }
                    }
                    else
                    {
                        context.Logger.Info($"Enforcing a latest object with redis key {safePK}/{safeSK}, will not go through any cache. \n\r");
                    }

                    // getFunc runs without any lock, so concurrent misses may each produce and
                    // store a value.
                    var freshResult = await getFunc.Invoke();
                    // A null result is neither stored nor cached, so the next call runs getFunc
                    // again.
                    if (freshResult != null)
                    {
                        byte[] binData = SerializingUtil.Serialize(freshResult);

                        // The field is written before KeyExpire, so the hash exists when its TTL
                        // is set.
                        var cacheSetSuccess = await this.context.RetryBackoffPolicy.ExecuteAsync(async ctx => await this.redisDB.HashSetAsync(primaryKey, secondaryKey, binData), CreatePollyContext());
                        // The TTL covers the whole hash under primaryKey and is reset on every
                        // write.
                        if (await this.context.RetryBackoffPolicy.ExecuteAsync(async ctx => await this.redisDB.KeyExpireAsync(primaryKey, options.TimeoutSpan), CreatePollyContext()))
                        {
                            this.context.Logger.Info($"Redis key {safePK} refresh with TTL timespan {options.TimeoutSpan}. \n\r");
                        }
                        else
                        {
                            this.context.Logger.Warn($"Redis key {safePK} failed to refresh. \n\r");
                        }
                        if (cacheSetSuccess)
                        {
                            this.context.Logger.Info($"Redis key {safePK}/{safeSK} set value with TTL timespan {options.TimeoutSpan}. \n\r");
                        }
                        else
                        {
                            this.context.Logger.Warn($"Redis key {safePK}/{safeSK} failed to set value. \n\r");
                        }
                        // The scoped cache is filled even if the remote write reported failure.
                        tempScopedCache?.Set(primaryKey + "/" + secondaryKey, freshResult);
                        return freshResult;
                    }
                    else
                    {
                        context.Logger.Warn($"Null object returned from getFunc() for Redis key {safePK}/{safeSK}, will not save to remote. \n\r");
                        return default(T);
                    }

                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }

            }
        }

        /// <summary>
        /// Get a redis object async with sync getFunc. If not existed or expired, update with the get function then return async.
        /// </summary>
        /// <typeparam name="T">The type of the object.</typeparam>
        /// <param name="primaryKey">Primary key.</param>
        /// <param name="secondaryKey">Secondary key.</param>
        /// <param name="options">Read options.</param>
        /// <param name="getFunc">Object creation function.</param>
        /// <returns></returns>
        public async Task<T> GetOrCreateAsync<T>(string primaryKey, string secondaryKey, ReadonlyCacheOptions options, Func<T> getFunc)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safePK = StringUtil.SafeItemKey(primaryKey);
                    string safeSK = StringUtil.SafeItemKey(secondaryKey);

                    //Check in memory cache
                    if (!options.ByPassScopedCache && tempScopedCache != null && tempScopedCache.TryGet(primaryKey + "/" + secondaryKey, out T temp))
                    {
                        this.context.Logger.Info($"Redis key {safePK}/{safeSK} retrived from local cache successfully. \n\r");
                        return temp;
                    }

                    if (!options.EnforceLatest)
                    {
                        var storageGet = await this.context.RetryBackoffPolicy.ExecuteAsync(async ctx => await this.redisDB.HashGetAsync(primaryKey, secondaryKey), CreatePollyContext());
                        if (storageGet.HasValue)
                        {
                            // A stored value that deserializes to null is treated as a miss, and
                            // the code falls through to getFunc.
                            T deserialized = SerializingUtil.Deserialize<T>(storageGet);
                            if (deserialized != null)
                            {
                                tempScopedCache?.Set(primaryKey + "/" + secondaryKey, deserialized);
                                this.context.Logger.Info($"Redis key {safePK}/{safeSK} successfully deserialized into {typeof(T).FullName}. \n\r");
                                return deserialized;
                            }
                            else
                            {
                                this.context.Logger.Warn($"Redis key {safePK}/{safeSK} failed to deserialize into {typeof(T).FullName}, object size is {storageGet.Length()}. \n\r");
                            }
                        }
                    }
                    else
                    {
                        context.Logger.Info($"Enforcing a latest object with redis key {safePK}/{safeSK}, will not go through any cache. \n\r");
                    }

                    // getFunc is called directly, without awaiting. Any blocking work it does
                    // holds up this async call.
                    var freshResult = getFunc();
                    if (freshResult != null)
                    {
                        byte[] binData = SerializingUtil.Serialize(freshResult);

                        // The field is written before KeyExpire, so the hash exists when its TTL
                        // is set.
                        var cacheSetSuccess = await this.context.RetryBackoffPolicy.ExecuteAsync(async ctx => await this.redisDB.HashSetAsync(primaryKey, secondaryKey, binData), CreatePollyContext());
                        if (await this.context.RetryBackoffPolicy.ExecuteAsync(async ctx => await this.redisDB.KeyExpireAsync(primaryKey, options.TimeoutSpan), CreatePollyContext()))
                        {
                            this.context.Logger.Info($"Redis key {safePK} refresh with TTL timespan {options.TimeoutSpan}. \n\r");
                        }
                        else
                        {
                            this.context.Logger.Warn($"Redis key {safePK} failed to refresh. \n\r");
                        }
                        if (cacheSetSuccess)
                        {
                            this.context.Logger.Info($"Redis key {safePK}/{safeSK} set value with TTL timespan {options.TimeoutSpan}. \n\r");
                        }
                        else
                        {
                            this.context.Logger.Warn($"Redis key {safePK}/{safeSK} failed to set value. \n\r");
                        }
                        // The scoped cache is filled even if the remote write reported failure.
                        tempScopedCache?.Set(primaryKey + "/" + secondaryKey, freshResult);
                        return freshResult;
                    }
                    else
                    {
                        context.Logger.Warn($"Null object returned from getFunc() for Redis key {safePK}/{safeSK}, will not save to remote. \n\r");
                        return default(T);
                    }

                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }

            }
        }

        /// <summary>
        /// Get a redis dictionary backed by a hash. If not existed or expired, update with the get function. Each individual primary key stored in the dictionary is the hash set key 
        /// with expiration. This means if key does not exist in the dictionary, an attempt is made from backend, and the data is rehydrated with an assigned TTL.
        /// </summary>
        /// <typeparam name="T">The type of values stored in the dictionary.</typeparam>
        /// <param name="key">Hash key.</param>
        /// <param name="options">Read options.</param>
        /// <param name="getFunc">Object creation function.</param>
        /// <returns></returns>
        public IDictionary<string, T> GetOrCreateDictionary<T>(string key, ReadonlyCacheOptions options, Func<IDictionary<string, T>> getFunc)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);

                    //Check in memory cache
                    if (!options.ByPassScopedCache && tempScopedCache != null && tempScopedCache.TryGet(key, out IDictionary<string, T> temp))
                    {
                        this.context.Logger.Info($"Redis key {safeKey} retrived from local cache successfully. \n\r");
                        return temp;
                    }

                    if (!options.EnforceLatest)
                    {
                        // false is passed because EnforceLatest was not requested. The same
                        // instance is then kept in the scoped cache.
                        var rsd = new RedisStorageDictionary<T>(key, redisDB, options, getFunc, this.context, false);
                        tempScopedCache?.Set(key, rsd);
                        // This log line is written once the wrapper is built. Nothing has been
                        // read from Redis at this point.
                        this.context.Logger.Info($"Redis key {safeKey} successfully deserialized into IDictionary<string, {typeof(T).FullName}>. \n\r");
                        return rsd;

                    }
                    else
                    {
                        // true is passed because EnforceLatest was requested.
                        var freshResult = new RedisStorageDictionary<T>(key, redisDB, options, getFunc, this.context, true);
                        // The constructor either returns an instance or throws, so this branch
                        // always returns freshResult.
                        if (freshResult != null)
                        {
                            tempScopedCache?.Set(key, freshResult);
                            return freshResult;
                        }
                    }
                    // Reached only if neither branch returns. The branches above cover both values
                    // of EnforceLatest.
                    return null;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }



        /// <summary>
        /// Get a redis dictionary backed by a hash async. If not existed or expired, update with the get function then return async.
        /// </summary>
        /// <typeparam name="T">The type of values stored in the dictionary.</typeparam>
        /// <param name="key">Hash key.</param>
        /// <param name="options">Read options.</param>
        /// <param name="getFunc">Object creation function.</param>
        /// <returns></returns>
        public async Task<IDictionary<string, T>> GetOrCreateDictionaryAsync<T>(string key, ReadonlyCacheOptions options, Func<Task<IDictionary<string, T>>> getFunc)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);

                    //Check in memory cache
                    if (!options.ByPassScopedCache && tempScopedCache != null && tempScopedCache.TryGet(key, out IDictionary<string, T> temp))
                    {
                        this.context.Logger.Info($"Redis key {safeKey} retrived from local cache successfully. \n\r");
                        return temp;
                    }

                    // Same flow as GetOrCreateDictionary. The async getFunc is handed to the
                    // dictionary and is not awaited here.
                    if (!options.EnforceLatest)
                    {
                        var rsd = new RedisStorageDictionary<T>(key, redisDB, options, getFunc, this.context, false);
                        tempScopedCache?.Set(key, rsd);
                        this.context.Logger.Info($"Redis key {safeKey} successfully deserialized into IDictionary<string, {typeof(T).FullName}>. \n\r");
                        return rsd;

                    }
                    else
                    {
                        // true is passed because EnforceLatest was requested.
                        var freshResult = new RedisStorageDictionary<T>(key, redisDB, options, getFunc, this.context, true);
                        if (freshResult != null)
                        {
                            tempScopedCache?.Set(key, freshResult);
                            return freshResult;
                        }
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Get a redis dictionary backed by a hash async. If not existed or expired, update with the get function then return async.
        /// </summary>
        /// <typeparam name="T">The type of values stored in the dictionary.</typeparam>
        /// <param name="key">Hash key.</param>
        /// <param name="options">Read options.</param>
        /// <param name="getFunc">Object creation function.</param>
        /// <returns></returns>
        public async Task<IDictionary<string, T>> GetOrCreateDictionaryAsync<T>(string key, ReadonlyCacheOptions options, Func<IDictionary<string, T>> getFunc)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);

                    //Check in memory cache
                    if (!options.ByPassScopedCache && tempScopedCache != null && tempScopedCache.TryGet(key, out IDictionary<string, T> temp))
                    {
                        this.context.Logger.Info($"Redis key {safeKey} retrived from local cache successfully. \n\r");
                        return temp;
                    }

                    // Same flow as GetOrCreateDictionary, with a synchronous getFunc handed to the
                    // dictionary.
                    if (!options.EnforceLatest)
                    {
                        var rsd = new RedisStorageDictionary<T>(key, redisDB, options, getFunc, this.context, false);
                        tempScopedCache?.Set(key, rsd);
                        this.context.Logger.Info($"Redis key {safeKey} successfully deserialized into IDictionary<string, {typeof(T).FullName}>. \n\r");
                        return rsd;

                    }
                    else
                    {
                        var freshResult = new RedisStorageDictionary<T>(key, redisDB, options, getFunc, this.context, true);
                        if (freshResult != null)
                        {
                            tempScopedCache?.Set(key, freshResult);
                            return freshResult;
                        }
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Get a redis set backed by a hash. If not existed or expired, update with the get function.
        /// </summary>
        /// <param name="key">Hash key.</param>
        /// <param name="options">Read options.</param>
        /// <param name="getFunc">Object creation function.</param>
        /// <returns></returns>
        public ISet<string> GetOrCreateSet(string key, ReadonlyCacheOptions options, Func<ISet<string>> getFunc)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);

                    //Check in memory cache
                    if (!options.ByPassScopedCache && tempScopedCache != null && tempScopedCache.TryGet(key, out ISet<string> temp))
                    {
                        this.context.Logger.Info($"Redis key {safeKey} retrived from local cache successfully. \n\r");
                        return temp;
                    }

                    if (!options.EnforceLatest)
                    {
                        // false is passed because EnforceLatest was not requested.
                        var rsd = new RedisStorageSet(key, redisDB, options, getFunc, this.context, false);
                        tempScopedCache?.Set(key, rsd);
                        this.context.Logger.Info($"Redis key {safeKey} successfully deserialized into ISet<string>. \n\r");
                        return rsd;

                    }
                    else
                    {
                        // true is passed because EnforceLatest was requested.
                        var freshResult = new RedisStorageSet(key, redisDB, options, getFunc, this.context, true);
                        if (freshResult != null)
                        {
                            tempScopedCache?.Set(key, freshResult);
                            return freshResult;
                        }
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Get a redis set backed by a hash async. If not existed or expired, update with the get function then return async.
        /// </summary>
        /// <param name="key">Hash key.</param>
        /// <param name="options">Read options.</param>
        /// <param name="getFunc">Object creation function.</param>
        /// <returns></returns>
        public async Task<ISet<string>> GetOrCreateSetAsync(string key, ReadonlyCacheOptions options, Func<Task<ISet<string>>> getFunc)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);

                    //Check in memory cache
                    if (!options.ByPassScopedCache && tempScopedCache != null && tempScopedCache.TryGet(key, out ISet<string> temp))
                    {
                        this.context.Logger.Info($"Redis key {safeKey} retrived from local cache successfully. \n\r");
                        return temp;
                    }

                    // When EnforceLatest is false, the inner branch always returns. The code after
                    // it is only reached when EnforceLatest is true.
                    if (!options.EnforceLatest)
                    {
                        var rsd = new RedisStorageSet(key, redisDB, options, getFunc, this.context, false);
                        if (rsd != null)
                        {
                            tempScopedCache?.Set(key, rsd);
                            this.context.Logger.Info($"Redis key {safeKey} successfully deserialized into ISet<string>. \n\r");
                            return rsd;

                        }
                    }

                    // Reached only when EnforceLatest is true, because the branch above always
                    // returns.
                    var freshResult = new RedisStorageSet(key, redisDB, options, getFunc, this.context, true);
                    if (freshResult != null)
                    {
                        tempScopedCache?.Set(key, freshResult);
                        return freshResult;
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Get a redis set backed by a hash async. If not existed or expired, update with the get function then return async.
        /// </summary>
        /// <param name="key">Hash key.</param>
        /// <param name="options">Read options.</param>
        /// <param name="getFunc">Object creation function.</param>
        /// <returns></returns>
        public async Task<ISet<string>> GetOrCreateSetAsync(string key, ReadonlyCacheOptions options, Func<ISet<string>> getFunc)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);

                    //Check in memory cache
                    if (!options.ByPassScopedCache && tempScopedCache != null && tempScopedCache.TryGet(key, out ISet<string> temp))
                    {
                        this.context.Logger.Info($"Redis key {safeKey} retrived from local cache successfully. \n\r");
                        return temp;
                    }

                    // When EnforceLatest is false, the inner branch always returns. The code after
                    // it is only reached when EnforceLatest is true.
                    if (!options.EnforceLatest)
                    {
                        var rsd = new RedisStorageSet(key, redisDB, options, getFunc, this.context, false);
                        if (rsd != null)
                        {
                            tempScopedCache?.Set(key, rsd);
                            this.context.Logger.Info($"Redis key {safeKey} successfully deserialized into ISet<string>. \n\r");
                            return rsd;
                        }
                    }

                    // Reached only when EnforceLatest is true.
                    var freshResult = new RedisStorageSet(key, redisDB, options, getFunc, this.context, true);
                    if (freshResult != null)
                    {
                        tempScopedCache?.Set(key, freshResult);
                        return freshResult;
                    }

                    return null;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }
        #endregion

        #region IReadOption

        /// <summary>
        /// Gets a persisted dictionary stored in Redis.
        /// </summary>
        /// <param name="key">Hash key.</param>
        /// <param name="readOptions">Read options.</param>
        /// <returns>IDictionary<string, T> where each elements contains a key and a value with expiration.</returns>
        public IDictionary<string, T> GetPersistedDictionary<T>(string key, PersistentStorageOptions readOptions)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);

                    // The scoped cache uses the bare key, so this lookup is shared with
                    // GetOrCreateDictionary for the same key and value type.
                    if (!readOptions.ByPassScopedCache && tempScopedCache != null && tempScopedCache.TryGet(key, out IDictionary<string, T> temp))
                    {
                        this.context.Logger.Info($"Redis key {safeKey} retrived from local cache successfully. \n\r");
                        return temp;
                    }
                    // This constructor takes no getFunc, so there is nothing to fall back on. The
                    // dictionary only reflects what is already stored under the key.
                    var rsd = new RedisStorageDictionary<T>(key, redisDB, readOptions, this.context);
                    tempScopedCache?.Set(key, rsd);
                    this.context.Logger.Info($"Redis key {safeKey} successfully deserialized into IDictionary<string, {typeof(T).FullName}>. \n\r");
                    return rsd;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Gets a persisted dictionary stored in Redis asynchronously.
        /// </summary>
        /// <param name="key">Hash key.</param>
        /// <param name="readOptions">Read options.</param>
        /// <returns>IDictionary<string, T> where each elements contains a key and a value with expiration.</returns>
        public async Task<IDictionary<string, T>> GetPersistedDictionaryAsync<T>(string key, PersistentStorageOptions readOptions)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);

                    if (!readOptions.ByPassScopedCache && tempScopedCache != null && tempScopedCache.TryGet(key, out IDictionary<string, T> temp))
                    {
                        this.context.Logger.Info($"Redis key {safeKey} retrived from local cache successfully. \n\r");
                        return temp;
                    }
                    // Nothing here is awaited. The dictionary is built synchronously and wrapped
                    // in the returned Task.
                    var rsd = new RedisStorageDictionary<T>(key, redisDB, readOptions, this.context);
                    tempScopedCache?.Set(key, rsd);
                    this.context.Logger.Info($"Redis key {safeKey} successfully deserialized into IDictionary<string, {typeof(T).FullName}>. \n\r");
                    return rsd;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Get a storage cell. This function does not make a call to storage, it creates an object that binds
        /// to the primary and secondary key. All data read/write to this storage cell is bound to the keys 
        /// that the cell was created with. Note if you are persisting an object instance created in local memory,
        /// the local data is not pushed to the storage at creation or before persist is called due to data integrity and ordering concerns.
        /// </summary>
        /// <typeparam name="T">Target object type.</typeparam>
        /// <param name="primaryKey">Hash key.</param>
        /// <param name="secondaryKey">Hash set key.</param>
        /// <param name="readOptions">Read options.</param>
        /// <returns></returns>
        public IStorageCell<T> GetPersistedItem<T>(string primaryKey, string secondaryKey, PersistentStorageOptions readOptions)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safePK = StringUtil.SafeItemKey(primaryKey);
                    string safeSK = StringUtil.SafeItemKey(secondaryKey);

                    // A hit returns the same cell instance, including any local changes not yet
                    // persisted.
                    if (!readOptions.ByPassScopedCache && tempScopedCache != null && tempScopedCache.TryGet(primaryKey + "/" + secondaryKey, out IStorageCell<T> temp))
                    {
                        this.context.Logger.Info($"Redis key {safePK}/{safeSK} retrived from local cache as IStorageCell<{typeof(T)}> successfully. \n\r");
                        return temp;
                    }

                    // The cell writes nothing when it is created. Data reaches Redis only through
                    // PersistItems.
                    var cell = new RedisStorageCell<T>(primaryKey, secondaryKey, redisDB, this.context);
                    // The cell is cached under primaryKey/secondaryKey, which is the same key
                    // GetOrCreate uses for plain values.
                    tempScopedCache?.Set(primaryKey + "/" + secondaryKey, cell);
                    return cell;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Get a storage cell asynchronously. See <see cref="GetPersistedItem{T}"/>.
        /// </summary>
        /// <typeparam name="T">Target object type.</typeparam>
        /// <param name="primaryKey">Hash key.</param>
        /// <param name="secondaryKey">Hash set key.</param>
        /// <param name="readOptions">Read options.</param>
        /// <returns></returns>
        public Task<IStorageCell<T>> GetPersistedItemAsync<T>(string primaryKey, string secondaryKey, PersistentStorageOptions readOptions)
        {
            // The work is synchronous, so the result is returned as an already completed Task.
            return Task.FromResult(GetPersistedItem<T>(primaryKey, secondaryKey, readOptions));
        }

        /// <summary>
        /// Get a persisted set stored in Redis
        /// </summary>
        /// <param name="key">Hash key.</param>
        /// <param name="readOptions">Read options.</param>
        /// <returns>ISet<string>.</returns>
        public ISet<string> GetPersistedSet(string key, PersistentStorageOptions readOptions)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);

                    // The scoped cache uses the bare key, so this lookup is shared with
                    // GetOrCreateSet for the same key.
                    if (!readOptions.ByPassScopedCache && tempScopedCache != null && tempScopedCache.TryGet(key, out ISet<string> temp))
                    {
                        this.context.Logger.Info($"Redis key {safeKey} retrived from local cache successfully. \n\r");
                        return temp;
                    }
                    // No getFunc is given, so the set only reflects what is already stored under
                    // the key.
                    var rsd = new RedisStorageSet(key, redisDB, readOptions, this.context);
                    tempScopedCache?.Set(key, rsd);
                    this.context.Logger.Info($"Redis key {safeKey} successfully deserialized into ISet<string>. \n\r");
                    return rsd;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Get a persisted set stored in Redis asynchronously.
        /// </summary>
        /// <param name="key">Hash key.</param>
        /// <param name="readOptions">Read options.</param>
        /// <returns>ISet<string>.</returns>
        public async Task<ISet<string>> GetPersistedSetAsync(string key, PersistentStorageOptions readOptions)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);

                    if (!readOptions.ByPassScopedCache && tempScopedCache != null && tempScopedCache.TryGet(key, out ISet<string> temp))
                    {
                        this.context.Logger.Info($"Redis key {safeKey} retrived from local cache successfully. \n\r");
                        return temp;
                    }
                    var rsd = new RedisStorageSet(key, redisDB, readOptions, this.context);
                    tempScopedCache?.Set(key, rsd);
                    this.context.Logger.Info($"Redis key {safeKey} successfully deserialized into ISet<string>. \n\r");
                    return rsd;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }
        #endregion

        #region IDistributedLockProvider
        /// <summary>
        /// Take a lock for a process that can only be executed by a single actor at a time, the first to successfully obtain the lock will immediately return success to the caller.
        /// </summary>
        /// <param name="key">Lock key.</param>
        /// <param name="value">Lock value, can be used to identify the source of the taken lock.</param>
        /// <param name="options">Lock options including lifetime.</param>
        /// <returns>True if lock was taken succesfully.</returns>
        public bool Lock(string key, string value, DistributedLockOptions options)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);
                    // With no LockLifeTime, TimeSpan.MaxValue is passed as the lifetime.
                    if (options.LockLifeTime.HasValue)
                    {
                        this.context.Logger.Info($"Redis taking { safeKey} with value { StringUtil.SafeItemKey(value)} with timespan {options.LockLifeTime.Value}...");
                        // The lock is taken only if the key is free. value identifies the holder,
                        // and the same value is needed to extend or release the lock.
                        var result = this.context.RetryBackoffPolicy.Execute(ctx => this.redisDB.LockTake(key, value, options.LockLifeTime.Value), CreatePollyContext());
                        this.context.Logger.Info(result ? "Success\r\n" : "Failed\r\n");
                        return result;
                    }
                    else
                    {
                        this.context.Logger.Info($"Redis taking { safeKey} with value { StringUtil.SafeItemKey(value)} with infinite timespan...");
                        var result = this.context.RetryBackoffPolicy.Execute(ctx => this.redisDB.LockTake(key, value, TimeSpan.MaxValue), CreatePollyContext());
                        this.context.Logger.Info(result ? "Success\r\n" : "Failed\r\n");
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Take a lock for a process that can only be executed by a single actor at a time, the first to successfully obtain the lock will immediately return success to the caller.
        /// </summary>
        /// <param name="key">Lock key.</param>
        /// <param name="value">Lock value, can be used to identify the source of the taken lock.</param>
        /// <param name="options">Lock options including lifetime.</param>
        /// <returns>True if lock was taken succesfully.</returns>

        public async Task<bool> LockAsync(string key, string value, DistributedLockOptions options)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);
                    if (options.LockLifeTime.HasValue)
                    {
                        this.context.Logger.Info($"Redis taking { safeKey} with value { StringUtil.SafeItemKey(value)} with timespan {options.LockLifeTime.Value}...");
                        // value identifies the holder, and the same value is needed to extend or
                        // release the lock.
                        var result = await this.context.RetryBackoffPolicy.ExecuteAsync(async ctx => await this.redisDB.LockTakeAsync(key, value, options.LockLifeTime.Value), CreatePollyContext());
                        this.context.Logger.Info(result ? "Success\r\n" : "Failed\r\n");
                        return result;
                    }
                    else
                    {
                        this.context.Logger.Info($"Redis taking { safeKey} with value { StringUtil.SafeItemKey(value)} with infinite timespan...");
                        var result = await this.context.RetryBackoffPolicy.ExecuteAsync(async ctx => await this.redisDB.LockTakeAsync(key, value, TimeSpan.MaxValue), CreatePollyContext());
                        this.context.Logger.Info(result ? "Success\r\n" : "Failed\r\n");
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Extend the lifetime of the distributed lock.
        /// </summary>
        /// <param name="key">Lock key.</param>
        /// <param name="value">Lock value, can be used to identify the source of the taken lock.</param>
        /// <param name="options">Lock options including lifetime.</param>
        /// <returns></returns>
        public bool LockExtend(string key, string value, DistributedLockOptions options)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);
                    if (options.LockLifeTime.HasValue)
                    {
                        this.context.Logger.Info($"Redis extending { safeKey} with value { StringUtil.SafeItemKey(value)} with timespan {options.LockLifeTime.Value}...");
                        // The new lifetime replaces the remaining one; it is not added to it.
                        var result = this.context.RetryBackoffPolicy.Execute(ctx => this.redisDB.LockExtend(key, value, options.LockLifeTime.Value), CreatePollyContext());
                        this.context.Logger.Info(result ? "Success\r\n" : "Failed\r\n");
                        return result;
                    }
                    else
                    {
                        this.context.Logger.Info($"Redis extending { safeKey} with value { StringUtil.SafeItemKey(value)} with infinite timespan...");
                        // With no LockLifeTime, TimeSpan.MaxValue is passed, just as in Lock.
                        var result = this.context.RetryBackoffPolicy.Execute(ctx => this.redisDB.LockExtend(key, value, TimeSpan.MaxValue), CreatePollyContext());
                        this.context.Logger.Info(result ? "Success\r\n" : "Failed\r\n");
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Extend the lifetime of the distributed lock.
        /// </summary>
        /// <param name="key">Lock key.</param>
        /// <param name="value">Lock value, can be used to identify the source of the taken lock.</param>
        /// <param name="options">Lock options including lifetime.</param>
        /// <returns></returns>
        public async Task<bool> LockExtendAsync(string key, string value, DistributedLockOptions options)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);
                    if (options.LockLifeTime.HasValue)
                    {
                        this.context.Logger.Info($"Redis extending { safeKey} with value { StringUtil.SafeItemKey(value)} with timespan {options.LockLifeTime.Value}...");
                        // Extending succeeds only if value matches the current holder.
                        var result = await this.context.RetryBackoffPolicy.ExecuteAsync(async ctx => await this.redisDB.LockExtendAsync(key, value, options.LockLifeTime.Value), CreatePollyContext());
                        this.context.Logger.Info(result ? "Success\r\n" : "Failed\r\n");
                        return result;
                    }
                    else
                    {
                        this.context.Logger.Info($"Redis extending { safeKey} with value { StringUtil.SafeItemKey(value)} with infinite timespan...");
                        var result = await this.context.RetryBackoffPolicy.ExecuteAsync(async ctx => await this.redisDB.LockExtendAsync(key, value, TimeSpan.MaxValue), CreatePollyContext());
                        this.context.Logger.Info(result ? "Success\r\n" : "Failed\r\n");
                        return result;
                    }
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Persist a collection of storage cells. This function will combine storage cell objects with the same primary key to make
        /// only one backend storage call.
        /// </summary>
        /// <param name="cells">A collection of storage cell objects. Cell objects must be of the same cell type.</param>
        /// <param name="options">Storage options for TTL.</param>
        /// <returns></returns>
        public int PersistItems(ICollection<IStorageCell> cells, PersistentStorageOptions options)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                int result = 0;

                //A cache by primary keys to store all changed cells belonging to this primary key.
                Dictionary<string, List<CellRefreshPackage>> cells2Persist = new Dictionary<string, List<CellRefreshPackage>>();
                // The cell of each package, whose status is reset once its hash is written.
                Dictionary<CellRefreshPackage, IStorageCell> packagedCells = new Dictionary<CellRefreshPackage, IStorageCell>();

                foreach (var cell in cells)
                {
                    // Cells without changes are skipped entirely, and writing them sends nothing
                    // to Redis.
                    CellRefreshPackage refreshPackage = cell.CreatePersistPackage(options);
                    if (refreshPackage.HasChange)
                    {
                        result++;
                        packagedCells[refreshPackage] = cell;

                        // A null payload is stored as an empty byte array, so the field is still
                        // written and is not left out of the batch.
                        if(refreshPackage.Data == null)
                        {
                            refreshPackage.Data = new byte[0];
                        }

                        // The first changed cell for a primary key creates its list, and later
                        // cells with the same key are added to it.
                        if (!cells2Persist.ContainsKey(refreshPackage.PrimaryKey))
                        {
                            cells2Persist[refreshPackage.PrimaryKey] = new List<CellRefreshPackage>();
                        }

                        cells2Persist[refreshPackage.PrimaryKey].Add(refreshPackage);
                    }
                }

                // One pass per distinct primary key. Each pass writes the fields and then sets the
                // TTL for the whole hash.
                foreach (var kvp in cells2Persist)
                {
                    String primaryKey = kvp.Key;
                    string safePK = StringUtil.SafeItemKey(primaryKey);
                    // All fields for this primary key go in one HashSet. A duplicate secondary key
                    // in the batch is written in list order, so the last entry wins.
                    this.context.RetryBackoffPolicy.Execute(ctx => this.redisDB.HashSet(primaryKey, kvp.Value.Select(x => new HashEntry(x.SecondaryKey, x.Data)).ToArray()), CreatePollyContext());
                    // The cells count as saved only after the write, so a failed write keeps
                    // their changes for a later save.
                    foreach (var package in kvp.Value) packagedCells[package].ResetCellStatus(package);
                    this.context.Logger.Info($"Redis key {safePK} set or updated {kvp.Value.Count} entries. \n\r");
                    // KeyExpire returns false when the key does not exist. The fields are written first,
                    // so a new hash gets its TTL; a failed refresh is only logged.
                    if (this.context.RetryBackoffPolicy.Execute(ctx => this.redisDB.KeyExpire(primaryKey, options.TimeoutSpan), CreatePollyContext()))
                    {
                        this.context.Logger.Info($"Redis key {safePK} refresh with TTL timespan {options.TimeoutSpan}. \n\r");
                    }
                    else
                    {
                        this.context.Logger.Warn($"Redis key {safePK} failed to refresh. \n\r");
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Persist a collection of storage cells. This function will combine storage cell objects with the same primary key to make
        /// only one backend storage call.
        /// </summary>
        /// <param name="cells">A collection of storage cell objects. Cell objects must be of the same cell type.</param>
        /// <param name="options">Storage options for TTL.</param>
        /// <returns></returns>
        public async Task<int> PersistItemsAsync(ICollection<IStorageCell> cells, PersistentStorageOptions options)
        {
            // Async twin of PersistItems, with the same grouping, counting and order of steps.
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                int count = 0;

                //A cache by primary keys to store all changed cells belonging to this primary key.
                Dictionary<string, List<CellRefreshPackage>> cells2Persist = new Dictionary<string, List<CellRefreshPackage>>();
                Dictionary<CellRefreshPackage, IStorageCell> packagedCells = new Dictionary<CellRefreshPackage, IStorageCell>();

                foreach (var cell in cells)
                {
                    CellRefreshPackage refreshPackage = cell.CreatePersistPackage(options);
                    if (refreshPackage.HasChange)
                    {
                        count++;
                        packagedCells[refreshPackage] = cell;

                        // A null payload is stored as an empty byte array, so the field is still
                        // written.
                        if (refreshPackage.Data == null)
                        {
                            refreshPackage.Data = new byte[0];
                        }

                        if (!cells2Persist.ContainsKey(refreshPackage.PrimaryKey))
                        {
                            cells2Persist[refreshPackage.PrimaryKey] = new List<CellRefreshPackage>();
                        }

                        cells2Persist[refreshPackage.PrimaryKey].Add(refreshPackage);
                    }
                }

                foreach (var kvp in cells2Persist)
                {
                    String primaryKey = kvp.Key;
                    string safePK = StringUtil.SafeItemKey(primaryKey);
                    // All fields for this primary key are written in one HashSet call.
                    await this.context.RetryBackoffPolicy.ExecuteAsync(async ctx => await this.redisDB.HashSetAsync(primaryKey, kvp.Value.Select(x => new HashEntry(x.SecondaryKey, x.Data)).ToArray()), CreatePollyContext());
                    // The cells count as saved only after the write.
                    foreach (var package in kvp.Value) packagedCells[package].ResetCellStatus(package);
                    this.context.Logger.Info($"Redis key {safePK} set or updated {kvp.Value.Count} entries. \n\r");
                    // Expired after the write, so a new hash gets its TTL; a failure is only logged.
                    if (await this.context.RetryBackoffPolicy.ExecuteAsync(async ctx => await this.redisDB.KeyExpireAsync(primaryKey, options.TimeoutSpan), CreatePollyContext()))
                    {
                        this.context.Logger.Info($"Redis key {safePK} refresh with TTL timespan {options.TimeoutSpan}. \n\r");
                    }
                    else
                    {
                        this.context.Logger.Warn($"Redis key {safePK} failed to refresh. \n\r");
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Renew a redis key's expiration.
        /// </summary>
        /// <param name="key">Redis key.</param>
        /// <param name="options"></param>
        /// <returns></returns>
        public bool Refresh(string key, ReadonlyCacheOptions options)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);
                    this.context.Logger.Info($"Redis refreshing {safeKey} with timespan {options.TimeoutSpan}...");
                    // The whole hash gets the new TTL, not just a single field.
                    var result = this.context.RetryBackoffPolicy.Execute(ctx => this.redisDB.KeyExpire(key, options.TimeoutSpan), CreatePollyContext());
                    this.context.Logger.Info(result ? "Success\r\n" : "Failed\r\n");
                    return result;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Renew a redis key's expiration.
        /// </summary>
        /// <param name="key">Redis key.</param>
        /// <param name="readOptions"></param>
        /// <returns></returns>
        public bool Refresh(string key, PersistentStorageOptions readOptions)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);
                    this.context.Logger.Info($"Redis refreshing {safeKey} with timespan {readOptions.TimeoutSpan}...");
                    var result = this.context.RetryBackoffPolicy.Execute(ctx => this.redisDB.KeyExpire(key, readOptions.TimeoutSpan), CreatePollyContext());
                    this.context.Logger.Info(result ? "Success\r\n" : "Failed\r\n");
                    return result;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Redis expiry applies to the whole hash, so secondaryKey is ignored and the primary key
        /// is refreshed.
        /// </summary>
        public bool Refresh(string primaryKey, string secondaryKey, ReadonlyCacheOptions options)
        {
            return Refresh(primaryKey, options);
        }

        /// <summary>
        /// secondaryKey is ignored, and the whole hash under primaryKey is refreshed.
        /// </summary>
        public bool Refresh(string primaryKey, string secondaryKey, PersistentStorageOptions readOptions)
        {
            return Refresh(primaryKey, readOptions);
        }

        /// <summary>
        /// Renew a redis key's expiration.
        /// </summary>
        /// <param name="key">Redis key.</param>
        /// <param name="options"></param>
        /// <returns></returns>
        public async Task<bool> RefreshAsync(string key, ReadonlyCacheOptions options)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);
                    this.context.Logger.Info($"Redis refreshing {safeKey} with timespan {options.TimeoutSpan}...");
                    var result = await this.context.RetryBackoffPolicy.ExecuteAsync(async ctx => await this.redisDB.KeyExpireAsync(key, options.TimeoutSpan), CreatePollyContext());
                    this.context.Logger.Info(result ? "Success\r\n" : "Failed\r\n");
                    return result;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Renew a redis key's expiration.
        /// </summary>
        /// <param name="key">Redis key.</param>
        /// <param name="readOptions"></param>
        /// <returns></returns>
        public async Task<bool> RefreshAsync(string key, PersistentStorageOptions readOptions)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);
                    this.context.Logger.Info($"Redis refreshing {safeKey} with timespan {readOptions.TimeoutSpan}...");
                    var result = await this.context.RetryBackoffPolicy.ExecuteAsync(async ctx => await this.redisDB.KeyExpireAsync(key, readOptions.TimeoutSpan), CreatePollyContext());
                    this.context.Logger.Info(result ? "Success\r\n" : "Failed\r\n");
                    return result;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// secondaryKey is ignored, and the whole hash under primaryKey is refreshed.
        /// </summary>
        public Task<bool> RefreshAsync(string primaryKey, string secondaryKey, ReadonlyCacheOptions options)
        {
            return RefreshAsync(primaryKey, options);
        }

        /// <summary>
        /// secondaryKey is ignored, and the whole hash under primaryKey is refreshed.
        /// </summary>
        public Task<bool> RefreshAsync(string primaryKey, string secondaryKey, PersistentStorageOptions readOptions)
        {
            return RefreshAsync(primaryKey, readOptions);
        }

        /// <summary>
        /// Release a distributed lock.
        /// </summary>
        /// <param name="key">Lock key.</param>
        /// <param name="value">Lock value.</param>
        /// <returns></returns>
        public bool Unlock(string key, string value)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);
                    this.context.Logger.Info($"Redis releasing {safeKey} with value {StringUtil.SafeItemKey(value)}...");
                    // value must equal the one used in Lock. A different value leaves another
                    // holder's lock untouched.
                    var result = this.context.RetryBackoffPolicy.Execute(ctx => this.redisDB.LockRelease(key, value), CreatePollyContext());
                    this.context.Logger.Info(result ? "Success\r\n" : "Failed\r\n");
                    return result;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Release a distributed lock.
        /// </summary>
        /// <param name="key">Lock key.</param>
        /// <param name="value">Lock value.</param>
        /// <returns></returns>
        public async Task<bool> UnlockAsync(string key, string value)
        {
            using (var logger = new PerformanceLogger(true, GetCurrentMethodName(), this.context, StorageTech.Redis))
            {
                try
                {
                    string safeKey = StringUtil.SafeItemKey(key);
                    this.context.Logger.Info($"Redis releasing {safeKey} with value {StringUtil.SafeItemKey(value)}...");
                    // value must equal the one used in LockAsync, or the release returns false.
                    var result = await this.context.RetryBackoffPolicy.ExecuteAsync(async ctx => await this.redisDB.LockReleaseAsync(key, value), CreatePollyContext());
                    this.context.Logger.Info(result ? "Success\r\n" : "Failed\r\n");
                    return result;
                }
                catch (Exception ex)
                {
                    this.context.Logger.Error(ex);
                    throw;
                }
            }
        }
        #endregion
    }
}
