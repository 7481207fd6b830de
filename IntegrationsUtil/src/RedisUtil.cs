/*
 * Keeps per-repository lists of error messages in a Redis-backed persisted dictionary obtained
 * from the storage hub. It also hands out Redis distributed locks keyed by repository name.
 * DistributedLock acquires its lock in the constructor with a short exponential backoff and
 * releases it in Dispose, so it suits a using block.
 */
using System.Collections.Generic;
using System.Linq;
using Obnevio.StorageCenter;
using System.Threading;
using System;

namespace IntegrationsUtil
{
    public class RedisUtil : IRedisUtil
    {
        private readonly IDictionary<string, List<MessageClass>> redisDict;
        private IStorageCenter storageCenter;

        public RedisUtil(IStorageHub storageHub)
        {
            storageCenter = storageHub.CreateStorageCenter(new StorageContext(new SingleUseStructuredEventLoggerContext("WebImportServices")));
            var persistentStorage = storageCenter.GetPersistentStorage(StorageTech.Redis, false);
            redisDict = persistentStorage.GetPersistedDictionary<List<MessageClass>>("redisDict", new PersistentStorageOptions());
        }

        public List<MessageClass> ReadErrors(string repoName)
        {
            // Returns null, not an empty list, when the repository has no entry.
            List<MessageClass> errors = null;
            if (redisDict.ContainsKey(repoName))
            {
                errors = redisDict[repoName];
            }
            return errors;
        }

        public void WriteError(MessageClass message, string repoName)
        {
            // Read, append and write back are three separate dictionary calls; RetrieveRedisLock
            // gives a per-repository lock that callers can hold around them.
            if (redisDict.ContainsKey(repoName))
            {
                var messages = redisDict[repoName];
                messages.Add(message);
                redisDict[repoName] = messages;
            }
            else
            {
                var messages = new List<MessageClass> { message };
                redisDict.Add(repoName, messages);
            }
        }

        public void ClearErrors(string repoName)
        {
            if (redisDict.ContainsKey(repoName))
                redisDict.Remove(repoName);
        }

        public List<string> GetAllReposWithError()
        {
            return redisDict.Keys.ToList();
        }

        public DistributedLock RetrieveRedisLock(string repoName)
        {
            if (repoName == null) throw new System.ArgumentNullException("repoName can't be null for RetrieveRedisLock");
            // The lock key pairs the repository name with repoName plus _ReadWriteError. The lock
            // lives 10 seconds unless extended and allows three retries after the first try.
            return new DistributedLock(
                storageCenter.GetDistributedLockProvider(StorageTech.Redis), 
                repoName, 
                repoName + "_ReadWriteError",
                new DistributedLockOptions { LockLifeTime = TimeSpan.FromSeconds(10) },
                maxAttempt: 3);
        }
    }

    public class DistributedLock: IDisposable
    {
        private readonly IDistributedLockProvider distributedLockProvider;
        private readonly string pk;
        private readonly string sk;
        private readonly bool acquired = false;

        /// <summary>
        /// Calls Lock once, then retries up to maxAttempt times, doubling the pause each time. With
        /// maxAttempt 3 that is four calls and pauses of 50, 100 and 200 ms, 350 ms in all, before
        /// throwing. A throw leaves no object to dispose, so acquired is true on every instance
        /// callers receive.
        /// </summary>
        public DistributedLock(IDistributedLockProvider distributedLockProvider, string pk, string sk, DistributedLockOptions options, int maxAttempt = 3)
        {
            this.distributedLockProvider = distributedLockProvider;
            this.pk = pk;
            this.sk = sk;
            var timeOut = 50; //init time out = 50 milliseconds
            var currentAttempt = 0;
            var locked = false;
            while(!(locked = distributedLockProvider.Lock(pk, sk, options)) && (currentAttempt < maxAttempt))
            {
                System.Threading.Thread.Sleep(timeOut);
                timeOut *= 2;
                currentAttempt += 1;
            }

            if (!locked)
            {
                acquired = false;
                throw new System.Exception("Lock acquire failed");
            }
            acquired = true;
        }

        public bool Extend(DistributedLockOptions options)
        {
            return distributedLockProvider.LockExtend(this.pk, this.sk, options);
        }

        public System.Threading.Tasks.Task<bool> ExtendAsync(DistributedLockOptions options)
        {
            return distributedLockProvider.LockExtendAsync(this.pk, this.sk, options);
        }

        /// <summary>
        /// Unlocks with the same two keys the constructor locked.
        /// </summary>
        public void Dispose()
        {
            if (this.acquired)
            {
                distributedLockProvider.Unlock(this.pk, this.sk);
            }
        }
    }
}
