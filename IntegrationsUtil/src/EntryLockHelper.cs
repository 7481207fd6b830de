using Obnevio.RepositoryAccess;
using LfPortable.Security.Principal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace IntegrationsUtil
{
    /// <summary>
    /// Helper class for acquiring and managing locks on Obnevio Entries.
    /// </summary>
    public static class EntryLockHelper
    {
        /// <summary>
        /// Return an IDisposable which will release the acquired lock when disposed.
        /// </summary>
        /// <param name="entry">Entry on which a lock is desired.</param>
        /// <param name="timeout">Time to continue attempting lock acquisition.</param>
        /// <param name="retryInterval">Interval between retries.</param>
        /// <returns>Object which will release the lock when disposed.</returns>
        public static IDisposable GetSharedLock(EntryInfo entry, int timeout = 20000, int retryInterval = 1000)
        {
            // Without throwImmediate, a lock timeout does not throw and the returned object holds
            // no lock. Invalid arguments and checkout or persistent-lock conflicts still throw.
            return new SharedEntryLock(entry, timeout, retryInterval);
        }

        /// <summary>
        /// Return an IDisposable which will release the acquired lock when disposed.
        /// </summary>
        /// <param name="entry">Entry on which a lock is desired.</param>
        /// <param name="timeout">Time to continue attempting lock acquisition.</param>
        /// <param name="retryInterval">Interval between retries.</param>
        /// <returns>Object which will release the lock when disposed.</returns>
        public static IDisposable GetExclusiveLock(EntryInfo entry, int timeout = 20000, int retryInterval = 1000)
        {
            return new ExclusiveEntryLock(entry, timeout, retryInterval);
        }

        /// <summary>
        /// Return an IDisposable which will release all the acquired locks when disposed.
        /// </summary>
        /// <param name="entryInfos">Entries on which locks are desired.</param>
        /// <param name="timeout">Time to continue attempting lock acquisition.</param>
        /// <param name="retryInterval">Interval between retries.</param>
        /// <returns>Object which will release the locks when disposed.</returns>
        public static IDisposable GetSharedLocks(IEnumerable<EntryInfo> entryInfos, int timeout=20000, int retryInterval=1000)
        {
            // The collection asks each lock to throw on any failure, so one failure restarts the
            // whole set.
            return new EntryLockCollection(entryInfos, LockType.Shared, timeout, retryInterval);
        }

        /// <summary>
        /// Return an IDisposable which will release all the acquired locks when disposed.
        /// </summary>
        /// <param name="entryInfos">Entries on which locks are desired.</param>
        /// <param name="timeout">Time to continue attempting lock acquisition.</param>
        /// <param name="retryInterval">Interval between retries.</param>
        /// <returns>Object which will release the locks when disposed.</returns>
        public static IDisposable GetExclusiveLocks(IEnumerable<EntryInfo> entryInfos, int timeout=20000, int retryInterval=1000)
        {
            return new EntryLockCollection(entryInfos, LockType.Exclusive, timeout, retryInterval);
        }

        /// <summary>
        /// Class which manages a collection of entry locks. 
        /// </summary>
        private class EntryLockCollection : IDisposable
        {
            /// <summary>
            /// Locks in the order they were acquired. Dispose empties the list, so each retry pass
            /// starts holding nothing.
            /// </summary>
            private List<EntryLockClass> m_entryLocks;

            /// <summary>
            /// Acquire locks on all provided EntryInfos.
            /// In order to prevent deadlock, if an exception is thrown trying to acquire a lock
            /// we will release all locks, take the permission denied EntryInfo and place it at the front of the current order so we acquire it first next time around
            /// Continue trying to acquire all locks until they are all successfully acquired, or the timeout expires.
            /// 
            /// If anything fails while acquiring locks, throws an exception.
            /// </summary>
            /// <param name="entryInfos">EntryInfos for which to acquire locks</param>
            /// <param name="lockType">Shared or exclusive</param>
            /// <param name="timeout">Timeout in Milliseconds</param>
            /// <param name="retryInterval">Interval between retries in Millisenonds</param>
            public EntryLockCollection(IEnumerable<EntryInfo> entryInfos, LockType lockType, int timeout = 20000, int retryInterval=1000)
            {
                try
                {
                    DateTime startTime = DateTime.Now;
                    m_entryLocks = new List<EntryLockClass>();
                    // A copy, so reordering never touches the caller's sequence.
                    List<EntryInfo> currentEntryInfoOrder = new List<EntryInfo>(entryInfos);

                    int remainingTimeout = timeout;
                    bool failedLock;
                    Exception failTrace=null;
                    do
                    {
                        failedLock = false;
                        for (int idx = 0; idx < currentEntryInfoOrder.Count; idx++)
                        {
                            EntryInfo nextInfo = currentEntryInfoOrder[idx];
                            try
                            {
                                // remainingTimeout is recomputed only after a failed pass. Within
                                // a pass, each entry may wait up to that whole value.
                                TryAcquireEntryLock(lockType, retryInterval, remainingTimeout, nextInfo);
                            }
                            catch (Exception e)
                            {
                                failedLock = true;
                                failTrace = e;
                                // Every lock taken so far is released before waiting. No caller
                                // sits holding part of the set while blocked on another entry,
                                // which avoids deadlock with callers that lock the same entries in
                                // another order.
                                Dispose();
                                // The contended entry is locked first on the next pass; the others
                                // keep their relative order. Example: [A, B, C] failing on C
                                // becomes [C, A, B].
                                MoveFailedLockToFront(currentEntryInfoOrder, idx, nextInfo);
                                break;
                            }
                        }
                        if (failedLock)
                        {
                            // Example: timeout 20000 with 7500 ms elapsed leaves 12500 ms.
                            // Math.Max clamps an overrun to 0, which ends the retries with an
                            // exception.
                            remainingTimeout = Math.Max(0, timeout - (int)DateTime.Now.Subtract(startTime).TotalMilliseconds);
                            if (!(remainingTimeout > 0))
                            {
                                throw new IntegrationsUtilException(string.Format("Unable to acquire lock(s) within {0} ms timeout", timeout), failTrace);
                            }

                            //wait for the retry interval before restarting try loop
                            Thread.Sleep(retryInterval);
                        }
                        else
                        {
                            //we were able to acquire all locks
                            break;
                        }
                    } while (failedLock);
                }
                catch (Exception e)
                {
                    // Releases whatever was locked before the failure, then rethrows.
                    Dispose();
                    throw e;
                }
            }

            private void TryAcquireEntryLock(LockType lockType, int retryInterval, int remainingTimeout, EntryInfo entryInfo)
            {
                // For a lock type other than Shared or Exclusive, null is added; Dispose skips
                // null entries.
                EntryLockClass nextEntryLock = null;
                if (lockType == LockType.Shared)
                {
                    nextEntryLock = new SharedEntryLock(entryInfo, remainingTimeout, retryInterval, true);
                }
                else if (lockType == LockType.Exclusive)
                {
                    nextEntryLock = new ExclusiveEntryLock(entryInfo, remainingTimeout, retryInterval, true);
                }
                m_entryLocks.Add(nextEntryLock);
            }

            private static void MoveFailedLockToFront(List<EntryInfo>currentEntryInfoOrder, int i, EntryInfo entryInfo)
            {
                currentEntryInfoOrder.RemoveAt(i);
                currentEntryInfoOrder.Insert(0, entryInfo);
            }

            /// <summary>
            /// Release all acquired locks.
            /// </summary>
            public void Dispose()
            {
                foreach (var entryLock in m_entryLocks)
                {
                    if (entryLock != null)
                    {
                        entryLock.Dispose();
                    }
                }
                m_entryLocks.Clear();
            }
        }

        /// <summary>
        /// Class which manages a single entry Shared or Exclusive lock.
        /// </summary>
        private abstract class EntryLockClass : IDisposable
        {
            /// <summary>
            /// Acquires its lock in the constructor. Dispose undoes only what this instance did: a
            /// lock it placed, or a persistent lock it removed.
            /// </summary>
            protected EntryInfo m_entryInfo = null;
            protected int m_timeout = 20000;
            protected int m_retryInterval = 1000;
            protected bool m_ownsLock = false;
            /// <summary>
            /// Set when the entry was already locked with a type that compares greater than the one
            /// requested. On release, the entry is put back to a shared lock instead of being left
            /// unlocked.
            /// </summary>
            protected bool m_needsUpgradedLock = false;

            //Persistent (named) lock -> plock. This is for a more pervasive lock that effects access/changes across repository sessions.
            //These are managed explicitly in their own methods since they are not relevant to all DMI Entries -> Only docs have this feature.
            protected bool m_ownsPLock = false;
            /// <summary>
            /// Comment of the persistent lock removed during acquisition, reapplied on release.
            /// </summary>
            protected string m_pLockComment = "";
            protected bool m_throwImmediate = false;

            /// <summary>
            /// This base class constructor will throw if it encounters an error while acquiring the lock.
            /// </summary>
            /// <param name="entry">Entry on which to acquire the lock.</param>
            /// <param name="timeout">Time to3 attempt to acquire the lock (milliseconds).</param>
            /// <param name="retryInterval">Time between attempts to acquire the lock (milliseconds).</param>
            /// <param name="throwImmediate">Specifies whether to throw on any error, or quietly fail and just not lock.</param>
            public EntryLockClass(EntryInfo entry, int timeout, int retryInterval, bool throwImmediate=false)
            {
                // A timeout of 0 is allowed and gives a single attempt; retryInterval must be
                // positive.
                if (timeout < 0 || entry == null || retryInterval <= 0)
                {
                    throw new IntegrationsUtilException("Invalid input parameters to entry lock constructor");
                }
                m_entryInfo = entry;
                m_timeout = timeout;
                m_retryInterval = retryInterval;
                m_throwImmediate = throwImmediate;

                // A virtual call from the base constructor runs the derived override before any
                // derived constructor body. The fields above must therefore be assigned before
                // this call.
                try
                {
                    AcquireLock();
                }
                catch
                {
                    // No object reaches the caller, so a persistent lock removed before the failure
                    // is put back here; the failure, not an error of that restore, is rethrown.
                    m_throwImmediate = false;
                    ReleaseLock();
                    throw;
                }
            }

            /// <summary>
            /// If the lock was successfully acquired it will be released by calling release lock in dispose.
            /// </summary>
            public void Dispose()
            {
                ReleaseLock();
            }

            /// <summary>
            /// Method to acquire the EntryInfo lock.
            /// </summary>
            /// <returns>True if the lock was successfully acquired. False otherwise.</returns>
            protected virtual bool AcquireLock()
            {
                throw new NotImplementedException("This method should never be called [0x4742]");
            }

            /// <summary>
            /// Release the entry lock, restoring any shared or persistent lock that was held before.
            /// </summary>
            protected virtual void ReleaseLock()
            {
                try
                {
                    // Unlocks only if this instance placed the lock. A sufficient lock that was
                    // already on the entry is left in place.
                    if (m_ownsLock)
                    {
                        if (m_needsUpgradedLock)
                        {
                            //Case where we have shared lock that we wish to 'upgrade' to exclusive
                            m_entryInfo.Unlock();
                            // Restores the shared lock the entry held before the stronger lock was
                            // taken.
                            m_entryInfo.Lock(LockType.Shared, default(TimeSpan?), null, LockExtent.EntryGrouping);
                        }
                        else
                        {
                            m_entryInfo.Unlock();
                        }
                    }

                    //Restore the persistent lock that was removed while acquiring the lock.
                    if (m_ownsPLock)
                    {
                        DocumentInfo docInfo = m_entryInfo as DocumentInfo;
                        docInfo.LockPersistently(m_pLockComment, LockExtent.EntryGrouping);
                        docInfo.Save();
                    }
                }
                catch (Exception e)
                {
                    // Release errors are swallowed unless throwImmediate is set, so Dispose on a
                    // default lock does not throw.
                    if (m_throwImmediate)
                    {
                        throw e;
                    }
                }
            }

            /// <summary>
            /// Handle all interactions with Entry lock checkins and checkouts.
            /// 
            /// Theory:
            ///     - We are not checked-out. Lock with requested permissions.
            ///     - We are Checked-out by another user/session. Throw.
            ///     - We are Checked-out by the same user as we want the lock for. Never release the lock because we aren't the ones to check it.
            /// </summary>
            /// <param name="docInfo"> The document we are checking out. </param>
            /// <returns>True indicates that we handled the process and do no need to continue. False otherwise.</returns>
            private bool HandleCheckedOut(DocumentInfo docInfo)
            {
                // When the document is checked out by this session's own user, no lock is taken
                // and m_ownsLock stays false. Release then leaves the checkout alone.
                if (docInfo.IsCheckedOut)
                {
                    if (!String.Equals(docInfo.LFCheckedOutBy.Value, docInfo.Session.LFUserIdentity.Value))
                    {
                        throw new IntegrationsUtilException(string.Format("Unable to acquire lock on entry id={0}. Entry is checked out by another user",
                                                                      docInfo.Id));
                    }
                    else
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Handle all interactions with Entry lock while it is persistently locked.
            /// 
            /// Theory:
            ///     - The Entry is not persistently locked. Continue.
            ///     - The Entry is persistently locked
            ///         - Lock is owned by us. Unlock after the lock is acquired. Update the state so that we know to re-lock the doc after we release regular locks.
            ///         - Lock is owned by another user. Throw.
            /// </summary>
            /// <param name="docInfo"> The document we are checking out. </param>
            private void HandlePersistentLocks(DocumentInfo docInfo)
            {
                if (docInfo.IsPersistentlyLocked)
                {
                    // Reloads the entry so the persistent lock and its owner read next reflect the
                    // repository, not cached info.
                    docInfo.Refresh(true);
                    PersistentLock plock = docInfo.PersistentLock;
                    if (plock != null)
                    {
                        // If does not match the user we want the lock for, there's a hard conflict and we should throw.
                        if (String.Equals(plock.LFOwner.Value, docInfo.Session.LFUserIdentity.Value))
                        {
                            m_pLockComment = plock.Comment;
                            // Removed only when this session's user owns it. m_ownsPLock records
                            // that so ReleaseLock puts it back with the saved comment.
                            plock.Delete();
                            plock.Save();
                            m_ownsPLock = true;
                            m_entryInfo.Refresh(true); //If this isn't refreshed we get an exception.
                        }
                        else
                        {
                            throw new IntegrationsUtilException(string.Format("Unable to acquire lock on entry id={0}. Entry is plocked out by another user",
                                                                      docInfo.Id));
                        }
                    }
                }
            }

            /// <summary>
            /// Perform the actual lock acquisition. This method deals with maintaining ownership, a non-lock, upgrading locks, and retry attempts.
            /// Does error handling - throws if ThrowImmediate is set.
            /// </summary>
            /// <param name="lockType"> The type of lock we are attempting to acquire. </param>
            /// <returns>True indicates that we acquired the lock. False otherwise.</returns>
            protected bool AcquireLockEx(LockType lockType)
            {
                DateTime startTime = DateTime.Now;
                TimeSpan timeSpan = TimeSpan.FromMilliseconds(m_timeout);

                // Checkout and persistent-lock handling applies only to documents. The persistent
                // lock is handled before the checkout test.
                if (m_entryInfo.EntryType == EntryType.Document)
                {
                    // Inline cast
                    DocumentInfo docInfo = m_entryInfo as DocumentInfo;

                    HandlePersistentLocks(docInfo);
                    bool handled = HandleCheckedOut(docInfo);
                    if (handled)
                    {
                        return true;
                    }
                }

                // If already locked by you. Just do it.
                if (m_entryInfo.IsLocked)
                {
                    // Task is fulfilled by what we already have, but we were assigned to handle clean-up.
                    if (m_entryInfo.EntryLock.Type <= lockType)
                    {
                        return true;
                    }
                    else
                    {
                        // Indicate that we need to re-lock the entry as the LockType we want shortly.
                        m_needsUpgradedLock = true;
                    }
                }

                // Keep trying to lock/write to the repository until the timeout expires.
                while (true)
                {
                    try
                    {
                        // Always lock recursively. If the docInfo is persistentlylocked (plocked) it will no longer be persistently locked)
                        m_entryInfo.Lock(lockType, default(TimeSpan?), null, LockExtent.EntryGrouping);
                        // m_ownsLock is set only after the lock is confirmed, so Dispose never
                        // unlocks an entry this instance did not lock.
                        if (m_entryInfo.IsLocked)
                        {
                            m_ownsLock = true;
                            return true;
                        }
                    }
                    catch (Exception e)
                    {
                        if (m_throwImmediate)
                        {
                            // Sometimes the exception can have additional information, or achieve a higher level of detail. 
                            throw new Exception(string.Format("Unable to acquire lock on entry id={0}", m_entryInfo.Id), e);
                        }
                        //the lock could not be acquired, just continue
                    }
                    //wait for a while before trying to acquire the lock again
                    System.Threading.Thread.Sleep(m_retryInterval);
                    DateTime currTime = DateTime.Now;
                    if (!(currTime.Subtract(startTime) < timeSpan))
                    {
                        break;
                    }
                }

                // The constructor discards this result. With throwImmediate off, a timed-out lock
                // only shows up as Dispose doing nothing.
                if (m_throwImmediate)
                {
                    throw new Exception(string.Format("Unable to acquire lock on entry id={0}", m_entryInfo.Id));
                }
                return false;
            }
        }

        private class SharedEntryLock : EntryLockClass
        {
            /// <summary>
            /// If the lock cannot be acquired at construction time and throwImmediately is set, an exception will be thrown.
            /// </summary>
            /// <param name="entry">Entry to lock</param>
            /// <param name="timeout">Time to attempt to acquire the lock (milliseconds)</param>
            /// <param name="retryInterval">Time to wait between attempts (milliseconds)</param>
            public SharedEntryLock(EntryInfo entry, int timeout, int retryInterval, bool throwImmediately=false) : base(entry, timeout, retryInterval, throwImmediately) {}

            /// <summary>
            /// Acquire a shared lock on the entry. Will block untill the timeout passes - default 20 seconds. In a multi-process situation you may want to increase this.
            /// </summary>
            /// <returns>True if the lock was successfully acquired. False otherwise.</returns>
            protected override bool AcquireLock()
            {
                return AcquireLockEx(LockType.Shared);
            }
        }

        private class ExclusiveEntryLock : EntryLockClass
        {
            /// <summary>
            /// If the lock cannot be acquired at construction time and throwImmediate is set, an exception will be thrown.
            /// </summary>
            /// <param name="entry">Entry to lock</param>
            /// <param name="timeout">Time to attempt to acquire the lock (milliseconds)</param>
            /// <param name="retryInterval">Time to wait between attempts (milliseconds)</param>
            public ExclusiveEntryLock(EntryInfo entry, int timeout, int retryInterval, bool throwImmediate=false) : base(entry, timeout, retryInterval, throwImmediate) {}

            /// <summary>
            /// Acquire an exclusive lock on the entry. Will block untill the timeout passes - default 20 seconds. In a multi-process situation you may want to increase this.
            /// </summary>
            /// <returns>True if the lock was successfully acquired. False otherwise.</returns>
            protected override bool AcquireLock()
            {
                return AcquireLockEx(LockType.Exclusive);
            }
        }
    }
}
