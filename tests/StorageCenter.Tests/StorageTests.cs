/*
 * Checks a storage library against an in-memory backend and a Redis server. Each test builds a
 * StorageHub that registers memory and Redis factories, then creates one or more centers from it.
 * Through those centers it checks persistent storage, readonly caches, persisted cells,
 * dictionaries and sets, counters, locks, broadcasts and scoped caches. Fresh gives a storage from
 * a second center that has no scoped cache, so reads through it show what actually reached the
 * backend rather than a value held in the first center's scope. Redis tests also use Db to reach
 * the server directly, to read TTLs or to plant conflicting values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obnevio.StorageCenter;
using Obnevio.StorageCenter.Memory;
using Obnevio.StorageCenter.Redis;
using Polly;
using StackExchange.Redis;
using Xunit;

namespace StorageCenter.Tests
{
    /// <summary>
    /// A broadcast message subtype with an extra text field, used to check that a receiver gets
    /// back the concrete type with its payload intact.
    /// </summary>
    public class TextMessage : BaseBroadcastMessage
    {
        public string Text { get; set; }
    }

    // A memory cell whose save queues another cell, as another thread may do meanwhile.
    class QueueingCell : IStorageCell
    {
        /// <summary>
        /// Runs inside Persist, so a test can act while a center is in the middle of saving its
        /// queued cells.
        /// </summary>
        readonly Action onPersist;
        public QueueingCell(Action onPersist) => this.onPersist = onPersist;
        public string Key => "queueing";
        public StorageTech StorageTech => StorageTech.Memory;
        /// <summary>
        /// Reports success after running the callback and writes nothing to any store.
        /// </summary>
        public bool Persist(PersistentStorageOptions writeOptions) { onPersist(); return true; }
        public Task<bool> PersistAsync(PersistentStorageOptions writeOptions) => Task.FromResult(Persist(writeOptions));
        public bool Read() => true;
        public Task<bool> ReadAsync() => Task.FromResult(true);
        public void ResetCellStatus(CellRefreshPackage refreshPackage) { }
        public CellRefreshPackage CreatePersistPackage(PersistentStorageOptions options) => null;
    }

    public class StorageTests
    {
        // Redis at 127.0.0.1:6379 unless STORAGE_REDIS names another server (tests/run starts one).
        static readonly Lazy<ConnectionMultiplexer> redis = new Lazy<ConnectionMultiplexer>(() =>
            ConnectionMultiplexer.Connect(Environment.GetEnvironmentVariable("STORAGE_REDIS") ?? "127.0.0.1:6379"));
        /// <summary>
        /// Each access asks the shared connection for its default database, so tests can inspect or
        /// tamper with keys without going through the library.
        /// </summary>
        static IDatabase Db => redis.Value.GetDatabase();
        /// <summary>
        /// Five minutes keeps keys alive for the length of any test, and keys a run leaves behind
        /// still expire on the server.
        /// </summary>
        static readonly TimeSpan Ttl = TimeSpan.FromMinutes(5);
        /// <summary>
        /// A new options object on each access, so a test that changes one cannot affect another.
        /// </summary>
        static PersistentStorageOptions Opts => new PersistentStorageOptions { TimeoutSpan = Ttl };
        static ReadonlyCacheOptions ROpts => new ReadonlyCacheOptions { TimeoutSpan = Ttl };

        /// <summary>
        /// Gives the prefix, the test name and a GUID in "N" format, for example sctest:item:
        /// followed by 32 hex digits, so theory cases and reruns against the same Redis never share
        /// keys.
        /// </summary>
        internal static string Key(string name) => $"sctest:{name}:{Guid.NewGuid():N}";

        /// <summary>
        /// Registers one memory factory and one Redis factory for each provider kind; with scoped
        /// false the scoped cache factory is null, so GetScopedCache throws, as the first test
        /// checks.
        /// </summary>
        internal static StorageHub Hub(bool scoped = true) => new StorageHub(new StorageCenterParameter
        {
            ScopedCacheFactory = scoped ? new LocalStorageFactory() : null,
            PersistentStorageFactoryList = new List<IPersistentStorageFactory> { new MemoryPersistentStorageFactory(), new RedisPersistentStorageFactory(redis.Value) },
            ReadonlyCacheFactoryList = new List<IReadonlyCacheFactory> { new MemoryReadonlyCacheFactory(), new RedisReadonlyCacheFactory(redis.Value) },
            DistributedLockProviderFactoryList = new List<IDistributedLockProviderFactory> { new MemoryDistributedLockProviderFactory(), new RedisDistributedLockProviderFactory(redis.Value) },
        });

        // A storage of another center without scoped cache: it sees only what was really stored.
        static IPersistentStorage Fresh(StorageHub hub, StorageTech tech) => hub.CreateStorageCenter().GetPersistentStorage(tech, false);

        [Fact]
        public void HubBuildsCentersWhoseProvidersComeFromRegisteredFactories()
        {
            var hub = Hub();
            var center = hub.CreateStorageCenter();
            // The Redis storage type serves as persistent storage, readonly cache and lock
            // provider, which is why the same RedisStorage type is expected for all three.
            Assert.IsType<MemoryStorage>(center.GetPersistentStorage(StorageTech.Memory));
            Assert.IsType<RedisStorage>(center.GetReadonlyCache(StorageTech.Redis, false));
            Assert.IsType<RedisStorage>(center.GetDistributedLockProvider(StorageTech.Redis));
            Assert.IsType<MemoryReadonlyCacheFactory>(hub.GetReadonlyCacheFactory(StorageTech.Memory));
            Assert.NotNull(center.GetScopedCache());

            // Dynamo has no registered factory. The hub's lookups throw
            // ArgumentOutOfRangeException, while the center's getters throw exactly
            // ArgumentException, because Assert.Throws does not accept derived types.
            Assert.Throws<ArgumentOutOfRangeException>(() => hub.GetPersistentStorageFactory(StorageTech.Dynamo));
            Assert.Throws<ArgumentOutOfRangeException>(() => hub.GetDistributedLockProviderFactory(StorageTech.Dynamo));
            Assert.Throws<ArgumentException>(() => center.GetPersistentStorage(StorageTech.Dynamo));
            Assert.Throws<ArgumentException>(() => center.GetReadonlyCache(StorageTech.Dynamo, false));
            Assert.Throws<ArgumentException>(() => center.GetDistributedLockProvider(StorageTech.Dynamo));
            Assert.Throws<InvalidOperationException>(() => Hub(scoped: false).CreateStorageCenter().GetScopedCache());

            // The deprecated lock factory list may be left out.
            var noLocks = new StorageHub(new StorageCenterParameter { PersistentStorageFactoryList = new List<IPersistentStorageFactory> { new MemoryPersistentStorageFactory() }, ReadonlyCacheFactoryList = new List<IReadonlyCacheFactory>() });
            // A hub built with no lock factory list still creates centers and storages.
            Assert.IsType<MemoryStorage>(noLocks.CreateStorageCenter().GetPersistentStorage(StorageTech.Memory));
        }

        [Theory, InlineData(StorageTech.Memory), InlineData(StorageTech.Redis)]
        public async Task ItemsSetGetDeleteAndRefresh(StorageTech tech)
        {
            var hub = Hub();
            var storage = hub.CreateStorageCenter().GetPersistentStorage(tech);
            var pk = Key("item");
            Assert.Null(Fresh(hub, tech).Get<string>(pk, "a"));  // a read that misses stores nothing
            // Refreshing a key that does not exist returns false.
            Assert.False(storage.Refresh(pk, Ttl));

            storage.Set(pk, "a", Ttl, "va");
            await storage.SetAsync(pk, "b", Ttl, "vb");
            // Reads go through Fresh, so they prove the sync and async writes reached the backend
            // and not only this center's scoped cache.
            Assert.Equal("va", Fresh(hub, tech).Get<string>(pk, "a"));
            Assert.Equal("vb", await Fresh(hub, tech).GetAsync<string>(pk, "b"));
            // Refreshing the whole key and a single field, both sync and async, succeeds while the
            // key exists.
            Assert.True(storage.Refresh(pk, Ttl));
            Assert.True(storage.Refresh(pk, "a", Ttl));
            Assert.True(await storage.RefreshAsync(pk, Ttl));
            Assert.True(await storage.RefreshAsync(pk, "b", Ttl));

            // Deleting one field leaves the other field in place; deleting the whole key then
            // makes Refresh return false again.
            Assert.True(storage.Delete(pk, "a"));
            // A read through the same scoped storage returns null after the delete, so the delete
            // also clears the value the scope held.
            Assert.Null(storage.Get<string>(pk, "a"));
            Assert.Equal("vb", storage.Get<string>(pk, "b"));
            Assert.True(storage.Delete(pk));
            Assert.False(storage.Refresh(pk, Ttl));
            Assert.Null(storage.Get<string>(pk, "b"));
        }

        [Fact]
        public void RedisRefreshRenewsTheTtl()
        {
            var storage = Hub().CreateStorageCenter().GetPersistentStorage(StorageTech.Redis);
            var pk = Key("ttl");
            storage.Set(pk, "a", TimeSpan.FromSeconds(30), 1);
            // The TTL is read straight from Redis and should fall between 1 and 30 seconds after
            // the 30-second write.
            Assert.InRange(Db.KeyTimeToLive(pk).Value, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(30));
            // Refreshing one field with 10 minutes shows up as the whole key's TTL rising to
            // between 9 and 10 minutes.
            Assert.True(storage.Refresh(pk, "a", TimeSpan.FromMinutes(10)));
            Assert.InRange(Db.KeyTimeToLive(pk).Value, TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(10));
        }

        [Theory, InlineData(StorageTech.Memory), InlineData(StorageTech.Redis)]
        public async Task CellsAreSavedTogetherByTheCenter(StorageTech tech)
        {
            var hub = Hub();
            var center = hub.CreateStorageCenter();
            var storage = center.GetPersistentStorage(tech);
            var pk = Key("cells");
            var a = storage.GetPersistedItem<string>(pk, "a", Opts);
            var b = await storage.GetPersistedItemAsync<string>(pk, "b", Opts);
            a.Value = "1";
            b.Value = "2";
            // Cells are queued on the center, not on the storage, and b is queued twice; the save
            // still writes each value once, giving "1" and "2".
            center.AddCellToPersistList(a);
            center.AddCellToPersistList(b);
            center.AddCellToPersistList(b);
            await center.PersistAllAddedCellsAsync(Opts);
            Assert.Equal("1", Fresh(hub, tech).Get<string>(pk, "a"));
            Assert.Equal("2", Fresh(hub, tech).Get<string>(pk, "b"));
            // A Redis save by the center gives the key an expiry.
            if (tech == StorageTech.Redis) Assert.NotNull(Db.KeyTimeToLive(pk));

            a.Value = "3";
            center.AddCellToPersistList(a);
            // After a save, a cell has to be queued again for its new value to be written.
            center.PersistAllAddedCells(Opts);
            Assert.Equal("3", Fresh(hub, tech).Get<string>(pk, "a"));

            b.Value = "4";
            center.AddCellToPersistList(b);
            // Removing b before the save drops its change, so the store still holds "2".
            center.RemoveCellFromPersistList(b);
            center.PersistAllAddedCells(Opts);
            Assert.Equal("2", Fresh(hub, tech).Get<string>(pk, "b"));

            // A cell queued while the center saves stays queued for the next save.
            var c = storage.GetPersistedItem<string>(pk, "c", Opts);
            c.Value = "5";
            // The QueueingCell adds c to the list while the center is running its save. The first
            // save need not write c, but c must still be queued, so that after the second save the
            // store holds "5".
            center.AddCellToPersistList(new QueueingCell(() => center.AddCellToPersistList(c)));
            center.PersistAllAddedCells(Opts);
            await center.PersistAllAddedCellsAsync(Opts);
            Assert.Equal("5", Fresh(hub, tech).Get<string>(pk, "c"));
        }

        [Fact]
        public void RedisBatchSaveWritesOnlyChangedCellsAndExpiresNewKeys()
        {
            var hub = Hub();
            var center = hub.CreateStorageCenter();
            // This storage has no scoped cache, so the cells read here come straight from Redis.
            var storage = center.GetPersistentStorage(StorageTech.Redis, false);
            var pk = Key("changed");
            var newPk = Key("new");
            storage.Set(pk, "a", Ttl, "A");
            storage.Set(pk, "b", Ttl, "B");
            var a = storage.GetPersistedItem<string>(pk, "a", Opts);
            var b = storage.GetPersistedItem<string>(pk, "b", Opts);
            Assert.Equal("A", a.Value);
            Assert.Equal("B", b.Value);
            // newPk does not exist yet, so saving c creates that key.
            var c = storage.GetPersistedItem<string>(newPk, "c", Opts);
            a.Value = "A2";
            c.Value = "C";
            // Another center overwrites b after b's cell was read. b's cell is unchanged, so the
            // batch must skip it and leave "B-other" in place.
            Fresh(hub, StorageTech.Redis).Set(pk, "b", Ttl, "B-other");

            foreach (var cell in new IStorageCell[] { a, b, c }) center.AddCellToPersistList(cell);
            center.PersistAllAddedCells(Opts);

            var fresh = Fresh(hub, StorageTech.Redis);
            Assert.Equal("A2", fresh.Get<string>(pk, "a"));
            Assert.Equal("B-other", fresh.Get<string>(pk, "b"));
            Assert.Equal("C", fresh.Get<string>(newPk, "c"));
            // The key created by the batch gets an expiry.
            Assert.NotNull(Db.KeyTimeToLive(newPk));
        }

        [Fact]
        public async Task RedisBatchSaveThatFailsKeepsItsChangesForTheNextSave()
        {
            var hub = Hub();
            var center = hub.CreateStorageCenter();
            var pk = Key("failed");
            // Plants a plain string where a hash is expected, so Redis rejects the hash write with
            // a server error.
            Db.StringSet(pk, "no hash");
            var a = center.GetPersistentStorage(StorageTech.Redis).GetPersistedItem<string>(pk, "a", Opts);
            a.Value = "A";
            center.AddCellToPersistList(a);
            // The sync and async saves both fail, and the cell stays queued after each failure.
            Assert.Throws<RedisServerException>(() => center.PersistAllAddedCells(Opts));
            await Assert.ThrowsAsync<RedisServerException>(() => center.PersistAllAddedCellsAsync(Opts));
            // After the conflicting key is removed, a save with no new AddCellToPersistList call
            // writes "A", which shows the failed change was kept.
            Db.KeyDelete(pk);
            await center.PersistAllAddedCellsAsync(Opts);
            Assert.Equal("A", Fresh(hub, StorageTech.Redis).Get<string>(pk, "a"));
        }

        [Fact]
        public void RedisCellSavedBackToItsReadValueIsWritten()
        {
            var hub = Hub();
            var pk = Key("aba");
            var storage = Fresh(hub, StorageTech.Redis);
            storage.Set(pk, "a", Ttl, "A");
            var cell = storage.GetPersistedItem<string>(pk, "a", Opts);
            Assert.Equal("A", cell.Value);
            cell.Value = "B";
            // The value goes to "B" and back to "A", with a save after each change; the second
            // save must still write, leaving "A" and not "B".
            cell.Persist(Opts);
            cell.Value = "A";
            cell.Persist(Opts);
            Assert.Equal("A", Fresh(hub, StorageTech.Redis).Get<string>(pk, "a"));
        }

        [Theory, InlineData(StorageTech.Memory), InlineData(StorageTech.Redis)]
        public async Task PersistedDictionaryAndSetAreBackedByTheStore(StorageTech tech)
        {
            var hub = Hub();
            var storage = hub.CreateStorageCenter().GetPersistentStorage(tech);
            var dk = Key("dict");
            var sk = Key("set");
            var dict = storage.GetPersistedDictionary<int>(dk, Opts);
            // Writes through the indexer and through Add both reach the store, as the reads from
            // other centers show.
            dict["x"] = 1;
            dict.Add("y", 2);
            var set = await storage.GetPersistedSetAsync(sk, Opts);
            set.Add("m");
            set.Add("n");

            var dict2 = await Fresh(hub, tech).GetPersistedDictionaryAsync<int>(dk, Opts);
            Assert.Equal(1, dict2["x"]);
            Assert.Equal(2, dict2.Count);
            // A removal made through one center's instance is seen by a later, separate instance.
            Assert.True(dict2.Remove("y"));
            var set2 = Fresh(hub, tech).GetPersistedSet(sk, Opts);
            Assert.True(set2.Contains("m"));
            Assert.True(set2.Remove("n"));

            var fresh = Fresh(hub, tech);
            Assert.False(fresh.GetPersistedDictionary<int>(dk, Opts).ContainsKey("y"));
            Assert.Equal(new[] { "m" }, fresh.GetPersistedSet(sk, Opts).ToArray());
        }

        [Fact]
        public void MemoryDictionaryAndSetAskedForAtOnceAreOneInstance()
        {
            // The test runs 1000 times, so that a race between the two threads has a chance to
            // appear.
            var storage = Hub().CreateStorageCenter().GetPersistentStorage(StorageTech.Memory, false);
            for (int i = 0; i < 1000; i++)
            {
                string key = Key("race");
                // The barrier releases both threads together: once before they ask for the
                // dictionary, and again before they ask for the set.
                var start = new Barrier(2);
                // Slots 0 and 1 hold each thread's dictionary, and slots 2 and 3 hold each
                // thread's set, indexed by thread number t.
                var got = new object[4];
                var threads = Enumerable.Range(0, 2).Select(t => new Thread(() =>
                {
                    start.SignalAndWait();
                    got[t] = storage.GetPersistedDictionary<int>(key, Opts);
                    start.SignalAndWait();
                    got[t + 2] = storage.GetPersistedSet(key, Opts);
                })).ToList();
                threads.ForEach(t => t.Start());
                threads.ForEach(t => t.Join());
                // Both threads must get the very same dictionary object, and the very same set
                // object.
                Assert.Same(got[0], got[1]);
                Assert.Same(got[2], got[3]);
            }
        }

        [Theory, InlineData(StorageTech.Memory), InlineData(StorageTech.Redis)]
        public async Task ReadonlyCacheCreatesOnceThenServesTheStoredValue(StorageTech tech)
        {
            var hub = Hub();
            var cache = hub.CreateStorageCenter().GetReadonlyCache(tech);
            // A second center without a scoped cache, so its answers come from the store.
            var other = hub.CreateStorageCenter().GetReadonlyCache(tech, false);
            var pk = Key("ro");
            // On a miss the factory's value is both returned and stored.
            Assert.Equal("first", cache.GetOrCreate(pk, "a", ROpts, () => "first"));
            // The other center gets the stored "first", and its factories, sync and async, are not
            // used.
            Assert.Equal("first", other.GetOrCreate(pk, "a", ROpts, () => "second"));
            Assert.Equal("first", await other.GetOrCreateAsync(pk, "a", ROpts, () => Task.FromResult("third")));

            var dk = Key("rodict");
            Assert.Equal(1, cache.GetOrCreateDictionary<int>(dk, ROpts, () => new Dictionary<string, int> { ["a"] = 1 })["a"]);
            // The dictionary created by the first center wins, so the second factory's entry "b"
            // never appears.
            var dict = other.GetOrCreateDictionary<int>(dk, ROpts, () => new Dictionary<string, int> { ["b"] = 2 });
            Assert.True(dict.ContainsKey("a"));
            Assert.False(dict.ContainsKey("b"));

            var sk = Key("roset");
            Assert.True(cache.GetOrCreateSet(sk, ROpts, () => new HashSet<string> { "a" }).Contains("a"));
            // The same rule holds for sets: "a" from the first factory is there, "b" is not.
            var set = await other.GetOrCreateSetAsync(sk, ROpts, () => new HashSet<string> { "b" });
            Assert.True(set.Contains("a"));
            Assert.False(set.Contains("b"));
        }

        [Theory, InlineData(StorageTech.Memory), InlineData(StorageTech.Redis)]
        public void EnforceLatestReachesTheNewestValue(StorageTech tech)
        {
            var hub = Hub();
            var cache = hub.CreateStorageCenter().GetReadonlyCache(tech);
            var pk = Key("latest");
            Assert.Equal("old", cache.GetOrCreate(pk, "a", ROpts, () => "old"));
            // With EnforceLatest, the call runs the factory even though a value exists and
            // replaces "old" with "new".
            var latest = new ReadonlyCacheOptions { TimeoutSpan = Ttl, EnforceLatest = true };
            Assert.Equal("new", cache.GetOrCreate(pk, "a", latest, () => "new"));
            // Later plain calls, whether in the same scope or from another center, see "new".
            Assert.Equal("new", cache.GetOrCreate(pk, "a", ROpts, () => "other"));
            Assert.Equal("new", hub.CreateStorageCenter().GetReadonlyCache(tech, false).GetOrCreate(pk, "a", ROpts, () => "other"));
        }

        /// <summary>
        /// After the counter reaches 99999, the memory backend returns 0 and then 1, while Redis
        /// returns 100000 and then 1.
        /// </summary>
        [Theory, InlineData(StorageTech.Memory, 0), InlineData(StorageTech.Redis, 100000)]
        public async Task CounterCountsUpAndWrapsPastItsCap(StorageTech tech, int afterCap)
        {
            var storage = Hub().CreateStorageCenter().GetPersistentStorage(tech);
            var pk = Key("count");
            // A missing counter field starts at 1, and the async call then gives 2.
            Assert.Equal(1, storage.GetNextInt(pk, "n", Opts));
            Assert.Equal(2, await storage.GetNextIntAsync(pk, "n", Opts));

            // For Redis the field is planted as a hash field directly; for memory it goes through
            // Set.
            if (tech == StorageTech.Redis) Db.HashSet(pk, "n", 99999);
            else storage.Set(pk, "n", Ttl, 99999);
            Assert.Equal(afterCap, storage.GetNextInt(pk, "n", Opts));
            Assert.Equal(1, storage.GetNextInt(pk, "n", Opts));
        }

        [Fact]
        public async Task RedisAsyncCallsAreRetriedByThePolicy()
        {
            var pk = Key("retry");
            // The first attempt meets a key that is no hash; the policy removes it before retrying.
            var context = new StorageContext(new EventHandlerLogger()) { RetryBackoffPolicy = Policy.Handle<RedisException>().Retry(1, (e, n) => Db.KeyDelete(pk)) };
            var storage = Hub().CreateStorageCenter(context).GetPersistentStorage(StorageTech.Redis);
            Db.StringSet(pk, "no hash");
            // Getting 1 shows the call failed on the planted string and then succeeded on the
            // retry against a clean key.
            Assert.Equal(1, await storage.GetNextIntAsync(pk, "n", Opts));
        }

        [Theory, InlineData(StorageTech.Memory), InlineData(StorageTech.Redis)]
        public async Task OnlyTheLockHolderExtendsOrUnlocksAndLocksExpire(StorageTech tech)
        {
            var hub = Hub();
            var mine = hub.CreateStorageCenter().GetDistributedLockProvider(tech);
            var theirs = hub.CreateStorageCenter().GetDistributedLockProvider(tech);
            var key = Key("lock");
            // 400 ms expires during the 600 ms sleeps below, while one minute outlasts the test.
            var shortLife = new DistributedLockOptions { LockLifeTime = TimeSpan.FromMilliseconds(400) };
            var longLife = new DistributedLockOptions { LockLifeTime = TimeSpan.FromMinutes(1) };

            // While "me" holds the lock, "them" can neither take it, extend it nor unlock it.
            Assert.True(mine.Lock(key, "me", shortLife));
            Assert.False(await theirs.LockAsync(key, "them", longLife));
            Assert.False(theirs.LockExtend(key, "them", longLife));
            Assert.False(theirs.Unlock(key, "them"));
            Assert.True(await mine.LockExtendAsync(key, "me", longLife));
            // mine was extended to one minute, so the lock still holds after the sleep and "them"
            // is refused.
            Thread.Sleep(600);
            Assert.False(theirs.Lock(key, "them", longLife));
            Assert.True(mine.Unlock(key, "me"));

            Assert.True(theirs.Lock(key, "them", shortLife));
            // theirs held only a 400 ms lock, so after the sleep it has expired. Extending it now
            // fails, and "me" can take the lock.
            Thread.Sleep(600);
            Assert.False(theirs.LockExtend(key, "them", longLife));
            Assert.True(mine.Lock(key, "me", longLife));
            Assert.True(await mine.UnlockAsync(key, "me"));
        }

        [Theory, InlineData(StorageTech.Memory), InlineData(StorageTech.Redis)]
        public async Task BroadcastReachesTheHandlerOfItsTitle(StorageTech tech)
        {
            var context = new StorageContext(new EventHandlerLogger());
            IMessageBroadcastCenter sender, receiver;
            if (tech == StorageTech.Memory)
            {
                // The memory center both sends and receives, so one instance plays both roles.
                sender = receiver = new MemoryMessageBroadCastCenter(context);
            }
            else
            {
                // A unique channel keeps other runs from hearing these messages; the two Redis
                // centers share it.
                var channel = Key("channel");
                receiver = new RedisMessageBroadCastCenter(redis.Value, channel, context);
                sender = new RedisMessageBroadCastCenter(redis.Value, channel, context);
            }
            // RunContinuationsAsynchronously keeps the test's continuation off the handler's
            // thread.
            var got = new TaskCompletionSource<BaseBroadcastMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
            var other = 0;
            // Handlers are looked up by the message Title.
            receiver.MessageProcessors["news"] = m => got.TrySetResult(m);
            receiver.MessageProcessors["other"] = m => Interlocked.Increment(ref other);

            // A message whose title has no handler still sends as true, and no handler runs for
            // it.
            Assert.True(sender.SendMessage(new TextMessage { Guid = Guid.NewGuid(), Title = "unhandled" }));
            Assert.True(await sender.SendMessageAsync(new TextMessage { Guid = Guid.NewGuid(), Title = "news", Text = "hello" }));
            // WaitAsync bounds the wait at 5 seconds, so a lost message fails the test instead of
            // hanging it.
            var message = Assert.IsType<TextMessage>(await got.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            Assert.Equal("hello", message.Text);
            // Neither message reached the "other" handler.
            Assert.Equal(0, other);

            if (tech == StorageTech.Redis)
            {
                // A publish on a lost connection is reported as failed.
                var lostRedis = ConnectionMultiplexer.Connect(Environment.GetEnvironmentVariable("STORAGE_REDIS") ?? "127.0.0.1:6379");
                var lost = new RedisMessageBroadCastCenter(lostRedis, Key("channel"), context);
                lostRedis.Close();
                Assert.False(lost.SendMessage(new TextMessage { Guid = Guid.NewGuid(), Title = "news" }));
                Assert.False(await lost.SendMessageAsync(new TextMessage { Guid = Guid.NewGuid(), Title = "news" }));
            }
        }

        [Fact]
        public void ScopedCacheKeepsValuesByKeyAndType()
        {
            var cache = Hub().CreateStorageCenter().GetScopedCache();
            cache.Set("k", 5);
            // Values are kept by key and type: the int is found under "k", but asking for a string
            // under the same key fails.
            Assert.True(cache.TryGet("k", out int value));
            Assert.Equal(5, value);
            Assert.False(cache.TryGet("k", out string _));
            cache.Delete("k");
            // After Delete the key is gone for every type.
            Assert.False(cache.TryGet("k", out int _));
        }

        [Fact]
        public void RedisScopedCacheKeepsPrimaryKeysApartAndForgetsDeletedOnes()
        {
            var center = Hub().CreateStorageCenter();
            var cache = center.GetReadonlyCache(StorageTech.Redis);
            var storage = center.GetPersistentStorage(StorageTech.Redis);
            string pk1 = Key("iso1"), pk2 = Key("iso2");
            Assert.Equal("one", cache.GetOrCreate(pk1, "x", ROpts, () => "one"));
            Assert.Equal("two", cache.GetOrCreate(pk2, "x", ROpts, () => "two"));
            // Items for different primary keys are distinct objects, even when the field name is
            // the same.
            Assert.NotSame(storage.GetPersistedItem<string>(pk1, "y", Opts), storage.GetPersistedItem<string>(pk2, "y", Opts));

            // Deleting pk1 also drops it from the scope, so the factory runs again and returns
            // "again".
            Assert.True(storage.Delete(pk1));
            Assert.Equal("again", cache.GetOrCreate(pk1, "x", ROpts, () => "again"));
            // A field delete has the same effect on a single field.
            Assert.True(storage.Delete(pk2, "x"));
            Assert.Equal("again2", cache.GetOrCreate(pk2, "x", ROpts, () => "again2"));
            // ByPassScopedCache reads the store, and getting "again2" shows the recreated value
            // was written there.
            Assert.Equal("again2", cache.GetOrCreate(pk2, "x", new ReadonlyCacheOptions { ByPassScopedCache = true }, () => "no"));
        }

        [Theory, InlineData(StorageTech.Memory), InlineData(StorageTech.Redis)]
        public void StorageCallsRaisePerformanceEvents(StorageTech tech)
        {
            var context = new StorageContext(new EventHandlerLogger());
            var events = new List<PerformanceEvent>();
            context.OnPerformanceLoggerMessage += (sender, e) => events.Add(e);
            // Monitoring is on for a context built with EventHandlerLogger.
            Assert.True(context.IsPerformanceMonitoringEnabled);
            Hub().CreateStorageCenter(context).GetPersistentStorage(tech).GetNextInt(Key("perf"), "n", Opts);
            // One GetNextInt call raises exactly one event, whose type is the tech name and whose
            // name ends with "Storage.GetNextInt".
            var evt = Assert.Single(events);
            Assert.Equal(tech.ToString(), evt.operationType);
            Assert.EndsWith("Storage.GetNextInt", evt.operationName);
        }
    }
}
