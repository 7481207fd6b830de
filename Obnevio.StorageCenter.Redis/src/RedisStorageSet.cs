/*
 * Mirrors a string set into a Redis hash stored under the primary key, where each member is a hash
 * field and the field value does not affect membership. A local ConcurrentSet in underlyingSet is
 * updated first on every write, and the change is then sent to Redis through
 * context.RetryBackoffPolicy. The fullyPulled flag decides where reads go: once the whole hash has
 * been loaded into the local set, Count and Contains answer locally; until then they query Redis.
 * Writes that add fields call RefreshSet afterwards, which resets the key's expiry to
 * options.TimeoutSpan.
 */
using Obnevio.StorageCenter.Core;
using Polly;
using StackExchange.Redis;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Obnevio.StorageCenter.Redis
{
    public class RedisStorageSet : PersistentSetBase, ISet<string>, ICollection<string>, IEnumerable<string>, IEnumerable
    {
        /// <summary>
        /// The Redis key of the hash, always equal to the primary key passed to the base class.
        /// </summary>
        readonly string setName;
        readonly IDatabase redisDB;
        readonly StorageOptions options;

        /// <summary>
        /// Only stores the dependencies. Each public constructor then initialises underlyingSet and
        /// fullyPulled, since every member reads them.
        /// </summary>
        private RedisStorageSet(IDatabase redisDB, string primaryKey, StorageOptions options, IStorageContext context) : base(primaryKey, context)
        {
            setName = primaryKey;
            this.redisDB = redisDB;
            this.options = options;
        }

        /// <summary>
        /// With EnforcePreload the whole hash is loaded now and later reads stay local. Otherwise
        /// the local set starts empty and fullyPulled stays false, so Count and Contains go to
        /// Redis until something calls PullAllValues.
        /// </summary>
        public RedisStorageSet(string primaryKey, IDatabase redisDB, PersistentStorageOptions cacheOptions, IStorageContext context) : this(redisDB, primaryKey, cacheOptions, context)
        {
            if (cacheOptions.EnforcePreload)
            {
                PullAllValues();
            }
            else
            {
                underlyingSet = new ConcurrentSet<string>();
                fullyPulled = false;
            }
        }

        /// <summary>
        /// Seeds the Redis hash from getSource when the remote key is empty or overwrite is set.
        /// Otherwise it keeps the remote data and loads nothing, leaving the set in lazy mode.
        /// </summary>
        public RedisStorageSet(string primaryKey, IDatabase redisDB, ReadonlyCacheOptions cacheOptions, Func<ISet<string>> getSource, IStorageContext context, bool overwrite = false) : this(redisDB, primaryKey, cacheOptions, context)
        {
            underlyingSet = new ConcurrentSet<string>();
            fullyPulled = false;
            // Count is read while fullyPulled is false, so this asks Redis for HashLength rather
            // than counting the empty local set.
            if (overwrite || Count == 0)
            {
                if (overwrite)
                {
                    Clear();
                }
                underlyingSet = getSource();
                fullyPulled = true;
                // The source becomes the local copy and is marked fully pulled before it is
                // written, so all later reads are served from it.
                BatchWriteUnderlyingToRemote();
            }
        }

        /// <summary>
        /// Same as the synchronous overload, except that the source is produced by an asynchronous
        /// delegate.
        /// </summary>
        public RedisStorageSet(string primaryKey, IDatabase redisDB, ReadonlyCacheOptions cacheOptions, Func<Task<ISet<string>>> getSource, IStorageContext context, bool overwrite = false) : this(redisDB, primaryKey, cacheOptions, context)
        {
            underlyingSet = new ConcurrentSet<string>();
            fullyPulled = false;
            if (overwrite || Count == 0)
            {
                if (overwrite)
                {
                    Clear();
                }
                // Blocks the constructor until the source task finishes. A failure in getSource
                // surfaces here wrapped in an AggregateException.
                underlyingSet = Task.Run(async () => await getSource()).Result;
                fullyPulled = true;
                BatchWriteUnderlyingToRemote();
            }
        }

        /// <summary>
        /// A fresh Polly context is built for each call, carrying context.Logger under
        /// StorageCenter.PollyLoggerKey for the retry policy to use.
        /// </summary>
        private Context CreatePollyContext()
        {
            Context pollyContext = new Context();
            pollyContext.Add(StorageCenter.PollyLoggerKey, context.Logger);
            return pollyContext;
        }

        public int Count
        {
            get
            {
                if (fullyPulled) return underlyingSet.Count;
                // HashLength returns a long, which is cast to int. Each access costs a Redis round
                // trip until the set is fully pulled.
                return (int)context.RetryBackoffPolicy.Execute((ctx) => redisDB.HashLength(setName), CreatePollyContext());
            }
        }

        public bool IsReadOnly => false;

        /// <summary>
        /// If the item is already in the local set, nothing is sent to Redis and the method returns
        /// false. If it is new locally, the result is whatever Redis reports, and the expiry is
        /// refreshed in both cases.
        /// </summary>
        public bool Add(string item)
        {
            try
            {
                bool added = underlyingSet.Add(item);
                if (added)
                {
                    // HashSet returns false when the field already existed remotely, meaning the
                    // item was absent locally but present in Redis; the result then reports no add.
                    bool success = context.RetryBackoffPolicy.Execute((ctx) => redisDB.HashSet(setName, item, "_"), CreatePollyContext());
                    added = success;
                    RefreshSet();
                    if (success) context.Logger.Info($"Redis set {safeKey} added a new element with key {StringUtil.SafeItemKey(item)}.\r\n");
                    else context.Logger.Warn($"Redis set {safeKey} added a dulplicate with a new element with key {StringUtil.SafeItemKey(item)}.\r\n");
                }
                return added;
            }
            catch (Exception e)
            {
                context.Logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Empties the local set and deletes the whole key. KeyDelete returns false when the key
        /// did not exist, which is logged as a warning rather than thrown.
        /// </summary>
        public void Clear()
        {
            try
            {
                underlyingSet.Clear();
                bool success = context.RetryBackoffPolicy.Execute((ctx) => redisDB.KeyDelete(setName), CreatePollyContext());
                if (success) context.Logger.Info($"Redis set {safeKey} has been removed.\r\n");
                else context.Logger.Warn($"Redis set {safeKey} failed to be removed.\r\n");
            }
            catch (Exception e)
            {
                context.Logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Before a full pull this is a HashExists call, so it reflects remote state even for items
        /// that were never loaded locally.
        /// </summary>
        public bool Contains(string item)
        {
            if (fullyPulled) return underlyingSet.Contains(item);
            return context.RetryBackoffPolicy.Execute((ctx) => redisDB.HashExists(setName, item), CreatePollyContext());
        }

        public void CopyTo(string[] array, int arrayIndex)
        {
            PullAllValues();
            underlyingSet.CopyTo(array, arrayIndex);
        }

        /// <summary>
        /// Applies the difference locally, then fetches every remote field and deletes those found
        /// in other. A count of deleted fields below the number of matches is only logged.
        /// </summary>
        public void ExceptWith(IEnumerable<string> other)
        {
            try
            {
                underlyingSet.ExceptWith(other);
                var keys = context.RetryBackoffPolicy.Execute((ctx) => redisDB.HashKeys(setName), CreatePollyContext());
                // A deferred query over the already fetched keys array. The later ToArray and
                // Count calls re-run the filter but make no further Redis calls.
                var toBeRemoved = keys.Where(x => other.Contains((string)x));
                var removed = context.RetryBackoffPolicy.Execute((ctx) => redisDB.HashDelete(setName, toBeRemoved.ToArray()), CreatePollyContext());
                if (removed < toBeRemoved.Count())
                {
                    context.Logger.Warn($"Redis set {safeKey} has partially removed with {toBeRemoved.Count() - removed}/{toBeRemoved.Count()} failed.\r\n");
                }
                else
                {
                    context.Logger.Info($"Redis set {safeKey} has successfully performed ExceptWith.\r\n");
                }
            }
            catch (Exception e)
            {
                context.Logger.Error(e);
                throw;
            }
        }

        public IEnumerator<string> GetEnumerator()
        {
            PullAllValues();
            return underlyingSet.GetEnumerator();
        }

        /// <summary>
        /// Mirrors ExceptWith with the filter reversed. Remote fields that are not in other are
        /// deleted, so other must be enumerable again after the local IntersectWith has used it.
        /// </summary>
        public void IntersectWith(IEnumerable<string> other)
        {
            try
            {
                underlyingSet.IntersectWith(other);
                var keys = context.RetryBackoffPolicy.Execute((ctx) => redisDB.HashKeys(setName), CreatePollyContext());
                var toBeRemoved = keys.Where(x => !other.Contains((string)x));
                var removed = context.RetryBackoffPolicy.Execute((ctx) => redisDB.HashDelete(setName, toBeRemoved.ToArray()), CreatePollyContext());
                if (removed < toBeRemoved.Count())
                {
                    context.Logger.Warn($"Redis set {safeKey} has partially removed with {toBeRemoved.Count() - removed}/{toBeRemoved.Count()} failed.\r\n");
                }
                else
                {
                    context.Logger.Info($"Redis set {safeKey} has successfully performed IntersectWith.\r\n");
                }
            }
            catch (Exception e)
            {
                context.Logger.Error(e);
                throw;
            }
        }

        public bool IsProperSubsetOf(IEnumerable<string> other)
        {
            // Each comparison method first loads the full hash, so the answer covers remote
            // members too and later reads stay local.
            PullAllValues();
            return underlyingSet.IsProperSubsetOf(other);
        }

        public bool IsProperSupersetOf(IEnumerable<string> other)
        {
            PullAllValues();
            return underlyingSet.IsProperSupersetOf(other);
        }

        public bool IsSubsetOf(IEnumerable<string> other)
        {
            PullAllValues();
            return underlyingSet.IsSubsetOf(other);
        }

        public bool IsSupersetOf(IEnumerable<string> other)
        {
            PullAllValues();
            return underlyingSet.IsSupersetOf(other);
        }

        public bool Overlaps(IEnumerable<string> other)
        {
            PullAllValues();
            return underlyingSet.Overlaps(other);
        }

        /// <summary>
        /// The local removal result is ignored and the return value comes from Redis. For example,
        /// an item present locally but missing remotely returns false and logs a warning.
        /// </summary>
        public bool Remove(string item)
        {
            try
            {
                underlyingSet.Remove(item);
                bool success = context.RetryBackoffPolicy.Execute((ctx) => redisDB.HashDelete(setName, item), CreatePollyContext());
                if (success) context.Logger.Info($"Redis set {safeKey} deleted an item {StringUtil.SafeItemKey(item)}.\r\n");
                else context.Logger.Warn($"Redis set {safeKey} failed to delete an item {StringUtil.SafeItemKey(item)}.\r\n");
                return success;
            }
            catch (Exception e)
            {
                context.Logger.Error(e);
                throw;
            }

        }

        public bool SetEquals(IEnumerable<string> other)
        {
            PullAllValues();
            return underlyingSet.SetEquals(other);
        }

        /// <summary>
        /// Applies the symmetric difference locally, then mirrors it remotely. Items of other that
        /// are already remote fields are deleted, and the rest are added with an empty value.
        /// </summary>
        public void SymmetricExceptWith(IEnumerable<string> other)
        {
            try
            {
                underlyingSet.SymmetricExceptWith(other);
                List<string> toBeAdded = new List<string>();
                List<string> toBeDeleted = new List<string>();
                // The remote keys are read before any remote change, so each item of other is
                // classified against the state as it was before this call.
                var underlyingKeys = context.RetryBackoffPolicy.Execute((ctx) => redisDB.HashKeys(setName), CreatePollyContext());
                foreach (var item in other)
                {
                    if (underlyingKeys.Contains(item))
                    {
                        toBeDeleted.Add(item);
                    }
                    else
                    {
                        toBeAdded.Add(item);
                    }
                }
                // Additions are written and the expiry refreshed before the deletions. Only the
                // deletion count is checked against the expected number.
                context.RetryBackoffPolicy.Execute((ctx) => redisDB.HashSet(setName, toBeAdded.Select(x => new HashEntry(x, "")).ToArray()), CreatePollyContext());
                RefreshSet();
                long deleted = context.RetryBackoffPolicy.Execute((ctx) => redisDB.HashDelete(setName, toBeDeleted.Select(x => new RedisValue(x)).ToArray()), CreatePollyContext());
                if (deleted == toBeDeleted.Count)
                {
                    context.Logger.Info($"Redis set {safeKey} deleted {toBeDeleted.Count} items.\r\n");
                }
                else
                {
                    context.Logger.Warn($"Redis set {safeKey} failed to delete {toBeDeleted.Count} items, actually deleted {deleted}.\r\n");
                }
            }
            catch (Exception e)
            {
                context.Logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Takes a snapshot of the remote keys, writes only the items of other missing from it,
        /// then compares the new HashLength with the expected size to detect fields that were not
        /// added.
        /// </summary>
        public void UnionWith(IEnumerable<string> other)
        {
            try
            {
                underlyingSet.UnionWith(other);
                RedisValue[] keys = context.RetryBackoffPolicy.Execute((ctx) => redisDB.HashKeys(setName), CreatePollyContext());
                IEnumerable<HashEntry> toBeAdded = other.Where(x => !keys.Contains(x)).Select(x => new HashEntry(x, ""));
                context.RetryBackoffPolicy.Execute((ctx) => redisDB.HashSet(setName, toBeAdded.ToArray()), CreatePollyContext());
                RefreshSet();
                long cardinality = context.RetryBackoffPolicy.Execute((ctx) => redisDB.HashLength(setName), CreatePollyContext());
                // For example, with 3 remote keys and 2 new items the expected length is 5. A
                // length of 4 logs a warning reporting 1/2 added.
                if (cardinality != keys.Length + toBeAdded.Count())
                {
                    context.Logger.Warn($"Redis set {safeKey} has partially added with {cardinality - keys.Length}/{toBeAdded.Count()} successed.\r\n");
                }
                else
                {
                    context.Logger.Info($"Redis set {safeKey} has successfully performed UnionWith.\r\n");
                }
            }
            catch (Exception e)
            {
                context.Logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// The ICollection form discards the boolean that Add returns.
        /// </summary>
        void ICollection<string>.Add(string item)
        {
            Add(item);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Replaces the remote hash with the local set: the key is deleted first, so stale fields
        /// cannot survive. Every member is then written in one HashSet call with the value "_".
        /// </summary>
        private void BatchWriteUnderlyingToRemote()
        {
            try
            {
                context.Logger.Info($"Removing redis set {safeKey} due to set overwrite.\r\n");
                bool removed = context.RetryBackoffPolicy.Execute((ctx) => redisDB.KeyDelete(setName), CreatePollyContext());
                if (removed)
                {
                    context.Logger.Info($"Removing redis dict {safeKey} success.\r\n");
                }
                else
                {
                    context.Logger.Warn($"Removing redis dict {safeKey} failed.\r\n");
                }
                // When the local set is empty, the key stays absent and no expiry is set.
                if (underlyingSet.Count > 0)
                {
                    context.RetryBackoffPolicy.Execute((ctx) => redisDB.HashSet(setName, underlyingSet.Select(x => new HashEntry(x, "_")).ToArray()), CreatePollyContext());
                    RefreshSet();
                    context.Logger.Info($"Initilized redis set {safeKey} success with timespan {options.TimeoutSpan}.\r\n");
                }
            }
            catch (Exception e)
            {
                context.Logger.Error(e);
                throw;
            }
        }

        /// <summary>
        /// Resets the key's time to live to options.TimeoutSpan. Redis reports failure when the key
        /// does not exist, which is logged as a warning and not thrown.
        /// </summary>
        private void RefreshSet()
        {
            bool success = context.RetryBackoffPolicy.Execute((ctx) => redisDB.KeyExpire(setName, options.TimeoutSpan), CreatePollyContext());
            if (success)
            {
                context.Logger.Info($"Refresh redis set {safeKey} success with timespan {options.TimeoutSpan}.\r\n");
            }
            else
            {
                context.Logger.Warn($"Refresh redis set {safeKey} failed.\r\n");
            }
        }

        /// <summary>
        /// Runs at most once per load. It copies every field name from HashGetAll into a new local
        /// set, and from then on Count, Contains and enumeration use that copy instead of querying
        /// Redis.
        /// </summary>
        private void PullAllValues()
        {
            if (!fullyPulled)
            {
                var keys = context.RetryBackoffPolicy.Execute((ctx) => redisDB.HashGetAll(setName), CreatePollyContext()).Select(x => x.Name.ToString());
                underlyingSet = new ConcurrentSet<string>();
                foreach (var item in keys)
                {
                    underlyingSet.Add(item);
                }
                fullyPulled = true;
            }
        }
    }
}
