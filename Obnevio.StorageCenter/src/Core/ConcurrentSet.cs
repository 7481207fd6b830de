/*
 * The HashSet is private, so every read and write has to go through the sync lock. Bulk operations
 * copy their argument into a list before taking the lock, so no caller code runs while it is held.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Obnevio.StorageCenter.Core
{
    /// <summary>
    /// A thread-safe set: every operation takes one lock, and enumeration walks a snapshot.
    /// </summary>
    public class ConcurrentSet<T> : ISet<T>
    {
        /// <summary>
        /// This uses T's default equality comparer, and a null item is accepted as HashSet accepts
        /// it.
        /// </summary>
        private readonly HashSet<T> set = new HashSet<T>();
        private readonly object sync = new object();

        public int Count { get { lock (sync) return set.Count; } }

        public bool IsReadOnly => false;

        public bool Add(T item) { lock (sync) return set.Add(item); }

        /// <summary>
        /// The interface's Add returns void, so whether the item was new is discarded.
        /// </summary>
        void ICollection<T>.Add(T item) => Add(item);

        public void Clear() { lock (sync) set.Clear(); }

        public bool Contains(T item) { lock (sync) return set.Contains(item); }

        public void CopyTo(T[] array, int arrayIndex) { lock (sync) set.CopyTo(array, arrayIndex); }

        public bool Remove(T item) { lock (sync) return set.Remove(item); }

        /// <summary>
        /// A null other throws ArgumentNullException from ToList before the lock is taken.
        /// </summary>
        public void ExceptWith(IEnumerable<T> other) { var items = other.ToList(); lock (sync) set.ExceptWith(items); }

        public void IntersectWith(IEnumerable<T> other) { var items = other.ToList(); lock (sync) set.IntersectWith(items); }

        public void SymmetricExceptWith(IEnumerable<T> other) { var items = other.ToList(); lock (sync) set.SymmetricExceptWith(items); }

        public void UnionWith(IEnumerable<T> other) { var items = other.ToList(); lock (sync) set.UnionWith(items); }

        /// <summary>
        /// Each comparison reflects the set at one moment, so the answer can be stale by the time
        /// the caller uses it.
        /// </summary>
        public bool IsProperSubsetOf(IEnumerable<T> other) { var items = other.ToList(); lock (sync) return set.IsProperSubsetOf(items); }

        public bool IsProperSupersetOf(IEnumerable<T> other) { var items = other.ToList(); lock (sync) return set.IsProperSupersetOf(items); }

        public bool IsSubsetOf(IEnumerable<T> other) { var items = other.ToList(); lock (sync) return set.IsSubsetOf(items); }

        public bool IsSupersetOf(IEnumerable<T> other) { var items = other.ToList(); lock (sync) return set.IsSupersetOf(items); }

        public bool Overlaps(IEnumerable<T> other) { var items = other.ToList(); lock (sync) return set.Overlaps(items); }

        public bool SetEquals(IEnumerable<T> other) { var items = other.ToList(); lock (sync) return set.SetEquals(items); }

        /// <summary>
        /// Later adds or removes do not touch the copy, so callers may change the set while
        /// enumerating without the InvalidOperationException a HashSet enumerator would throw.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            List<T> snapshot;
            lock (sync) snapshot = set.ToList();
            return snapshot.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
