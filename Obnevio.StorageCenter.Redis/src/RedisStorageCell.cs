/*
 * Stores one value of type T as a single field of a Redis hash, with the primary key naming the
 * hash and the secondary key naming the field. Reads fetch the field, deserialize it and keep a
 * checksum of the raw bytes along with the value. Writes ask the base class for a refresh package,
 * skip the write when nothing changed, and otherwise set the field and reset the cell's status.
 * Every write path ends by renewing the time-to-live of the whole hash. Each Redis call runs
 * through the context's retry policy with a fresh Polly context carrying the logger.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace Obnevio.StorageCenter.Redis
{
    public class RedisStorageCell<T> : BaseStorageCell<T>
    {

        /// <summary>
        /// Database handle used for every command; the hash key is primaryKey and the field is
        /// secondaryKey.
        /// </summary>
        private readonly IDatabase redisDB;


        /// <summary>
        /// Keys and storage context go to the base class; this class keeps only the database
        /// handle.
        /// </summary>
        public RedisStorageCell(string primaryKey, string secondaryKey, IDatabase redisDB, IStorageContext storageContext)

            : base(primaryKey, secondaryKey, storageContext)
        {
            this.redisDB = redisDB;
        }

        /// <summary>
        /// Builds a new Polly context for each policy call, holding the storage context's logger
        /// under the shared key so the logger travels with that call into the retry policy.
        /// </summary>
        private Polly.Context CreatePollyContext()
        {
            var pollyContext = new Polly.Context();
            pollyContext.Add(StorageCenter.PollyLoggerKey, context.Logger);
            return pollyContext;
        }

        public override StorageTech StorageTech => StorageTech.Redis;

        /// <summary>
        /// Returns the expiry result when nothing changed, otherwise the HashSet result. With
        /// When.Always, HashSet returns false when an existing field was overwritten, so false does
        /// not by itself mean the value was not written.
        /// </summary>
        public override bool Persist(PersistentStorageOptions writeOptions)
        {
            try
            {
                ///Get RefreshPackage 
                CellRefreshPackage refreshPackage = CreatePersistPackage(writeOptions);

                //If there is no change in value
                if (!refreshPackage.HasChange)
                {
                    //If there is no data change
                    context.Logger.Info("Redis key " + safePK + "/" + safeSK + " did not change value, don't need to save! \n\r");

                    // No write happens here; only the hash's TTL is renewed, and a false result
                    // (for example when the hash no longer exists in Redis) is returned to the
                    // caller.
                    var result = context.RetryBackoffPolicy.Execute(ctx => redisDB.KeyExpire(primaryKey, writeOptions.TimeoutSpan), CreatePollyContext());
                    if (result)
                    {
                        context.Logger.Info($"Redis key {safePK} refresh with TTL timespan {writeOptions.TimeoutSpan}. \n\r");

                    }
                    else
                    {
                        context.Logger.Warn($"Redis key {safePK} failed to refresh. \n\r");
                    }

                    return result;
                }

                //If data is null, set null to []
                if (refreshPackage.Data == null)
                {
                    refreshPackage.Data = new byte[0];
                }

                //Set if not exists
                When whenToSave = writeOptions.OnlySaveIfNotExists ? When.NotExists : When.Always;
                // With When.NotExists an existing field is left untouched and the call returns
                // false; with When.Always the field is written and the call returns true only if
                // the field was new.
                var setSuccess = context.RetryBackoffPolicy.Execute(ctx => redisDB.HashSet(refreshPackage.PrimaryKey, refreshPackage.SecondaryKey, refreshPackage.Data, whenToSave), CreatePollyContext());

                // The cell's status is reset from the package even when setSuccess is false, since
                // a false result can still mean the value was written.
                ResetCellStatus(refreshPackage);
                if (setSuccess)
                {
                    context.Logger.Info("Redis key " + safePK + "/" + safeSK + " set a new value. \n\r");
                }
                else
                {
                    if (whenToSave == When.Always)
                    {
                        context.Logger.Info("Redis key " + safePK + "/" + safeSK + " updated a value. \n\r");
                    }
                    else
                    {
                        context.Logger.Info("Redis key " + safePK + "/" + safeSK + " already exists. Did not save value. \n\r");
                    }
                }

                // The TTL is renewed after every write attempt, including one skipped by
                // When.NotExists; a failure here is only logged and does not change the returned
                // value.
                var refreshResult = context.RetryBackoffPolicy.Execute(ctx => redisDB.KeyExpire(primaryKey, writeOptions.TimeoutSpan), CreatePollyContext());
                if (refreshResult)
                {
                    context.Logger.Info($"Redis key {safePK} refresh with TTL timespan {writeOptions.TimeoutSpan}. \n\r");

                }
                else
                {
                    context.Logger.Warn($"Redis key {safePK} failed to refresh. \n\r");
                }

                return setSuccess;

            }
            catch (Exception ex)
            {
                // Failures that escape the retry policy are logged and rethrown with their
                // original stack.
                context.Logger.Error(ex);
                throw;
            }

        }

        /// <summary>
        /// Async form of Persist. After the write it calls ResetCellStatus, as Persist does.
        /// </summary>
        public async override Task<bool> PersistAsync(PersistentStorageOptions writeOptions)
        {
            try
            {
                ///Get RefreshPackage 
                CellRefreshPackage refreshPackage = CreatePersistPackage(writeOptions);

                //If there is no change in value
                if (!refreshPackage.HasChange)
                {
                    //If there is no data change
                    context.Logger.Info("Redis key " + safePK + "/" + safeSK + " did not change value, don't need to save! \n\r");

                    // ExecuteAsync waits for the call inside the policy, so its faults are retried.
                    var result = await context.RetryBackoffPolicy.ExecuteAsync(async ctx => await redisDB.KeyExpireAsync(primaryKey, writeOptions.TimeoutSpan), CreatePollyContext());
                    if (result)
                    {
                        context.Logger.Info($"Redis key {safePK} refresh with TTL timespan {writeOptions.TimeoutSpan}. \n\r");

                    }
                    else
                    {
                        context.Logger.Warn($"Redis key {safePK} failed to refresh. \n\r");
                    }

                    return (result);
                }

                //If data is null, set null to []
                if (refreshPackage.Data == null)
                {
                    refreshPackage.Data = new byte[0];
                }

                //Set if not exists
                When whenToSave = writeOptions.OnlySaveIfNotExists ? When.NotExists : When.Always;
                // The set, status reset and TTL renewal run in the same order and with the same
                // When choice as in Persist.
                var setSuccess = await context.RetryBackoffPolicy.ExecuteAsync(async ctx => await redisDB.HashSetAsync(refreshPackage.PrimaryKey, refreshPackage.SecondaryKey, refreshPackage.Data, whenToSave), CreatePollyContext());

                ResetCellStatus(refreshPackage);
                if (setSuccess)
                {
                    context.Logger.Info("Redis key " + safePK + "/" + safeSK + " set a new value. \n\r");
                }
                else
                {
                    if (whenToSave == When.Always)
                    {
                        context.Logger.Info("Redis key " + safePK + "/" + safeSK + " updated a value. \n\r");
                    }
                    else
                    {
                        context.Logger.Info("Redis key " + safePK + "/" + safeSK + " already exists. Did not save value. \n\r");
                    }
                }

                // As in Persist, a failed TTL renewal is only logged; the method returns the
                // HashSet result.
                var refreshResult = await context.RetryBackoffPolicy.ExecuteAsync(async ctx => await redisDB.KeyExpireAsync(primaryKey, writeOptions.TimeoutSpan), CreatePollyContext());
                if (refreshResult)
                {
                    context.Logger.Info($"Redis key {safePK} refresh with TTL timespan {writeOptions.TimeoutSpan}. \n\r");

                }
                else
                {
                    context.Logger.Warn($"Redis key {safePK} failed to refresh. \n\r");
                }

                return (setSuccess);
            }
            catch (Exception ex)
            {
                context.Logger.Error(ex);
                throw;
            }

        }

        /// <summary>
        /// Marks the value as initialized before the Redis call, so the flag is set even when the
        /// read finds nothing or throws. Returns true only when the field exists and deserializes
        /// to a non-null T.
        /// </summary>
        public override bool Read()
        {
            valueHasInitilized = true;


            var redisValue = context.RetryBackoffPolicy.Execute(ctx => redisDB.HashGet(primaryKey, secondaryKey), CreatePollyContext());

            // A missing field resets the value to default(T) and the remote checksum to one built
            // from null bytes, and still records that the remote value was read.
            if (!redisValue.HasValue)
            {
                _value = default(T);
                _remoteChecksum = new Checksum((byte[])null);
                _readRemoteValue = true;
                context.Logger.Warn("Redis failed to find key " + safePK + "/" + safeSK + ". \n\r");
                return false;
            }
            else
            {
                // A null result from the deserializer is treated as a failed read, so a value that
                // deserializes to null cannot be told apart from a type mismatch.
                T returnValue = SerializingUtil.Deserialize<T>((byte[])redisValue);

                if (returnValue == null)
                {
                    context.Logger.Warn($"Redis key {safePK}/{safeSK} failed to deserialize into {typeof(T).FullName}, object size is {redisValue.Length()}. \n\r");
                    _value = default(T);
                    _remoteChecksum = new Checksum((byte[])null);
                    _readRemoteValue = true;
                    return false;
                }
                else
                {
                    context.Logger.Info("Redis key " + safePK + "/" + safeSK + " successfully deserialized into " + typeof(T).FullName + ". \n\r");
                    _value = returnValue;
                    // The checksum is taken from the raw bytes read from Redis, not from a
                    // re-serialization of the deserialized value.
                    _remoteChecksum = new Checksum((byte[])redisValue);
                    _readRemoteValue = true;
                    return true;
                }
            }

        }

        /// <summary>
        /// Follows the same steps as Read, awaiting HashGetAsync inside the retry policy; returns
        /// false for a missing or undeserializable field and true otherwise.
        /// </summary>
        public async override Task<bool> ReadAsync()
        {

            valueHasInitilized = true;

            var redisValue = await context.RetryBackoffPolicy.ExecuteAsync(async ctx => await redisDB.HashGetAsync(primaryKey, secondaryKey), CreatePollyContext());

            if (!redisValue.HasValue)
            {
                _value = default(T);
                _remoteChecksum = new Checksum((byte[])null);
                context.Logger.Warn("Redis failed to find key " + safePK + "/" + safeSK + ". \n\r");
                return false;
            }
            else
            {
                T returnValue = SerializingUtil.Deserialize<T>((byte[])redisValue);

                if (returnValue == null)
                {
                    context.Logger.Warn($"Redis key {safePK}/{safeSK} failed to deserialize into {typeof(T).FullName}, object size is {redisValue.Length()}. \n\r");
                    _value = default(T);
                    _remoteChecksum = new Checksum((byte[])null);
                    return false;
                }
                else
                {
                    context.Logger.Info("Redis key " + safePK + "/" + safeSK + " successfully deserialized into " + typeof(T).FullName + ". \n\r");
                    _value = returnValue;
                    _remoteChecksum = new Checksum((byte[])redisValue);
                    return true;
                }
            }
        }
    }
}
