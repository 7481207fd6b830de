/*
 * Runs the same sequence once for each backend, on a new key each time, so the two passes never
 * touch each other's keys. Each pass writes two items with a ten-minute lifetime, fills a price
 * dictionary, has two workers contest a lock, and then deletes both data keys. Reads and the
 * second lock attempt go through further storage centers created from the one hub, not through the
 * center that wrote.
 */
using System;
using System.Collections.Generic;
using Obnevio.StorageCenter;
using Obnevio.StorageCenter.Memory;
using Obnevio.StorageCenter.Redis;
using StackExchange.Redis;

// Stores and reads items, a dictionary and a lock with the memory backend and with Redis.
// Redis: first argument, else STORAGE_REDIS, else 127.0.0.1:6379.
static class Program
{
    static void Main(string[] args)
    {
        string redisAddress = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("STORAGE_REDIS") ?? "127.0.0.1:6379";
        // The connection opens before either pass, so the memory pass also needs a reachable
        // Redis.
        using var redis = ConnectionMultiplexer.Connect(redisAddress);

        var hub = new StorageHub(new StorageCenterParameter
        {
            ScopedCacheFactory = new LocalStorageFactory(),
            PersistentStorageFactoryList = new List<IPersistentStorageFactory> { new MemoryPersistentStorageFactory(), new RedisPersistentStorageFactory(redis) },
            ReadonlyCacheFactoryList = new List<IReadonlyCacheFactory> { new MemoryReadonlyCacheFactory(), new RedisReadonlyCacheFactory(redis) },
            DistributedLockProviderFactoryList = new List<IDistributedLockProviderFactory> { new MemoryDistributedLockProviderFactory(), new RedisDistributedLockProviderFactory(redis) },
        });

        foreach (var tech in new[] { StorageTech.Memory, StorageTech.Redis })
        {
            var center = hub.CreateStorageCenter();
            var storage = center.GetPersistentStorage(tech);
            var ttl = TimeSpan.FromMinutes(10);
            string pk = "example:customer:" + Guid.NewGuid().ToString("N");

            storage.Set(pk, "name", ttl, "Ada");
            storage.Set(pk, "visits", ttl, 3);
            var reader = hub.CreateStorageCenter().GetPersistentStorage(tech, false);
            Console.WriteLine($"{tech}: name={reader.Get<string>(pk, "name")} visits={reader.Get<int>(pk, "visits")} refreshed={storage.Refresh(pk, ttl)}");

            // Only the writer gives the dictionary a timeout; the reader opens it with default
            // options.
            var prices = storage.GetPersistedDictionary<decimal>(pk + ":prices", new PersistentStorageOptions { TimeoutSpan = ttl });
            prices["apple"] = 1.25m;
            prices["pear"] = 0.80m;
            var pricesRead = reader.GetPersistedDictionary<decimal>(pk + ":prices", new PersistentStorageOptions());
            Console.WriteLine($"{tech}: {pricesRead.Count} prices, apple={pricesRead["apple"]}");

            var locks = center.GetDistributedLockProvider(tech);
            var lockOptions = new DistributedLockOptions { LockLifeTime = TimeSpan.FromSeconds(30) };
            bool first = locks.Lock(pk + ":lock", "worker-1", lockOptions);
            bool second = hub.CreateStorageCenter().GetDistributedLockProvider(tech).Lock(pk + ":lock", "worker-2", lockOptions);
            // Interpolation evaluates its holes left to right, so Unlock runs only after
            // worker-2's attempt on the same key.
            Console.WriteLine($"{tech}: worker-1 locked={first}, worker-2 locked={second}, worker-1 unlocked={locks.Unlock(pk + ":lock", "worker-1")}");

            storage.Delete(pk);
            storage.Delete(pk + ":prices");
        }
    }
}
