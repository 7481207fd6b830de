/*
 * Tests EntryLockHelper, which takes shared or exclusive locks on repository entries and returns a
 * disposable that gives them back. Two sessions of different users on one repository make the
 * contention real: one session locks and the other sees the effect. The first numeric argument is
 * a wait in milliseconds, as the timing assertions show. Single-entry calls that run out of time
 * return without a lock. The set calls throw and hold nothing. Checked-out and persistently locked
 * documents are handled by owner.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using IntegrationsUtil;
using Obnevio.RepositoryAccess;
using Xunit;

namespace IntegrationsUtil.Tests
{
    public class EntryLockHelperTests
    {
        /// <summary>
        /// m_mine and m_other are logged in as different users, so a lock held by one blocks the
        /// other.
        /// </summary>
        private readonly Session m_mine, m_other;

        public EntryLockHelperTests()
        {
            string repo = TestRepository.Create();
            m_mine = TestRepository.LogIn(repo).Session;
            m_other = TestRepository.LogIn(repo, "other").Session;
        }

        // Creates documents in the root folder; returns them as this session and the other one see them.
        private (DocumentInfo Mine, DocumentInfo Other)[] Documents(int count) =>
            Enumerable.Range(0, count).Select(i =>
            {
                var doc = new DocumentInfo(m_mine);
                doc.Create(Folder.GetRootFolder(m_mine), "Doc", EntryNameOption.AutoRename);
                // AutoRename names the second document "Doc (2)" and so on, so the other session
                // finds each one by that name; for example, i = 2 gives "\Doc (3)".
                return (doc, (DocumentInfo)Entry.GetEntryInfo(i == 0 ? "\\Doc" : $"\\Doc ({i + 1})", m_other));
            }).ToArray();

        [Fact]
        public void SharedLockIsHeldUntilDisposedAndAllowsOtherSharedLocks()
        {
            var (mine, other) = Documents(1)[0];

            using (EntryLockHelper.GetSharedLock(mine))
            {
                Assert.Equal(LockType.Shared, mine.EntryLock.Type);
                // With a shared lock already held, a second shared lock is granted even with a
                // zero wait.
                using (EntryLockHelper.GetSharedLock(other, 0, 10)) Assert.True(other.IsLocked);
                // An exclusive lock cannot be granted over the shared one; with a zero wait the
                // helper returns without throwing and holds nothing.
                using (EntryLockHelper.GetExclusiveLock(other, 0, 10)) Assert.False(other.IsLocked);
            }

            // Disposing the helper's result released the lock.
            Assert.False(mine.IsLocked);
        }

        [Fact]
        public void ExclusiveLockKeepsOthersOutUntilTheTimeout()
        {
            var (mine, other) = Documents(1)[0];

            using (EntryLockHelper.GetExclusiveLock(mine))
            {
                DateTime start = DateTime.Now;
                // The first session's exclusive lock blocks the request. It retries for the 200 ms
                // wait, then returns holding nothing, without an exception.
                using (EntryLockHelper.GetSharedLock(other, 200, 20)) Assert.False(other.IsLocked);
                Assert.True(DateTime.Now - start >= TimeSpan.FromMilliseconds(200));
            }

            // Once the exclusive lock is released, the other session gets its lock at once.
            using (EntryLockHelper.GetSharedLock(other, 0, 10)) Assert.True(other.IsLocked);
        }

        [Fact]
        public void AHeldLockIsUpgradedAndRestoredOrKeptWhenSufficient()
        {
            var (mine, _) = Documents(1)[0];
            mine.Lock(LockType.Shared, null, null, LockExtent.EntryGrouping);
            using (EntryLockHelper.GetExclusiveLock(mine)) Assert.Equal(LockType.Exclusive, mine.EntryLock.Type);
            // On disposal the earlier shared lock comes back; it is not released.
            Assert.Equal(LockType.Shared, mine.EntryLock.Type);

            mine.Lock(LockType.Exclusive, null, null, LockExtent.EntryGrouping);
            // An exclusive lock already covers a shared request, so the helper leaves it alone and
            // disposing does not drop it.
            using (EntryLockHelper.GetSharedLock(mine)) Assert.Equal(LockType.Exclusive, mine.EntryLock.Type);
            Assert.Equal(LockType.Exclusive, mine.EntryLock.Type);
        }

        [Fact]
        public void LocksOnASetAreAllTakenAndAllReleased()
        {
            var docs = Documents(3);

            using (EntryLockHelper.GetExclusiveLocks(docs.Select(d => (EntryInfo)d.Mine)))
            {
                Assert.All(docs, d => Assert.Equal(LockType.Exclusive, d.Mine.EntryLock.Type));
            }

            Assert.All(docs, d => Assert.False(d.Mine.IsLocked));
        }

        [Fact]
        public void ASetFailsAfterTheTimeoutHoldingNothing()
        {
            var docs = Documents(3);
            // The other session's shared lock on the third document blocks an exclusive lock on
            // it.
            docs[2].Other.Lock(LockType.Shared, null, null, LockExtent.EntryGrouping);

            // Unlike the single-entry calls, a set throws once the 200 ms wait runs out, and the
            // message states the wait.
            var ex = Assert.Throws<IntegrationsUtilException>(() => EntryLockHelper.GetExclusiveLocks(docs.Select(d => (EntryInfo)d.Mine), 200, 20));

            Assert.Contains("200 ms", ex.Message);
            // Locks already taken on the first two documents were given back on failure.
            Assert.All(docs, d => Assert.False(d.Mine.IsLocked));
            // A shared set still succeeds, because shared locks coexist with the other session's
            // shared lock.
            using (EntryLockHelper.GetSharedLocks(docs.Select(d => (EntryInfo)d.Mine), 0, 10))
                Assert.All(docs, d => Assert.True(d.Mine.IsLocked));
        }

        [Fact]
        public void ASetRetriesUntilTheContendedEntryIsReleased()
        {
            var docs = Documents(3);
            docs[1].Other.Lock(LockType.Exclusive, null, null, LockExtent.EntryGrouping);
            // Releases the blocking lock after about 200 ms, well inside the 5000 ms wait, so the
            // set succeeds only by retrying.
            Task release = Task.Delay(200).ContinueWith(_ => docs[1].Other.Unlock());

            using (EntryLockHelper.GetSharedLocks(docs.Select(d => (EntryInfo)d.Mine), 5000, 20))
                Assert.All(docs, d => Assert.True(d.Mine.IsLocked));
            // Waiting for the background release keeps its Unlock from outliving the test.
            release.Wait();
        }

        [Fact]
        public void CheckedOutDocumentsAreLeftToTheirOwnerAndRefusedToOthers()
        {
            var (mine, other) = Documents(1)[0];
            mine.CheckOut();
            other.Refresh(true);

            // For the session that checked the document out, the helper takes no lock and returns
            // normally, and the checkout stays.
            using (EntryLockHelper.GetExclusiveLock(mine)) Assert.False(mine.IsLocked);
            Assert.True(mine.IsCheckedOut);
            // Any other session is refused with an exception, not handed an empty lock.
            Assert.Contains("checked out by another user", Assert.Throws<IntegrationsUtilException>(() => EntryLockHelper.GetSharedLock(other)).Message);
        }

        [Fact]
        public void OwnPersistentLockIsLiftedWhileLockedAndPutBackAndOthersAreRefused()
        {
            var (mine, other) = Documents(1)[0];
            // The persistent lock is saved before the other session refreshes, so both sessions
            // see it.
            mine.LockPersistently("in review", LockExtent.EntryGrouping);
            mine.Save();
            other.Refresh(true);

            using (EntryLockHelper.GetExclusiveLock(mine))
            {
                // While held, the helper has lifted the owner's persistent lock and holds an
                // ordinary lock in its place.
                Assert.True(mine.IsLocked);
                Assert.False(mine.IsPersistentlyLocked);
            }

            mine.Refresh(true);
            // After disposal the persistent lock is back with its comment and owner.
            Assert.Equal("in review", mine.PersistentLock.Comment);
            Assert.Equal("admin", mine.PersistentLock.LFOwner.Value);
            Assert.Contains("plocked out by another user", Assert.Throws<IntegrationsUtilException>(() => EntryLockHelper.GetExclusiveLock(other)).Message);
        }

        [Fact]
        public void InvalidArgumentsAreRefused()
        {
            // A negative wait is refused with the helper's own exception type.
            Assert.Throws<IntegrationsUtilException>(() => EntryLockHelper.GetSharedLock(Documents(1)[0].Mine, -1, 10));
        }
    }
}
