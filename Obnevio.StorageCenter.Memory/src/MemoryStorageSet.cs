using System.Collections.Generic;

namespace Obnevio.StorageCenter.Memory
{
    /// <summary>
    /// Represents a memory storage set that operates as a <see cref="HashSet{T}"/> of strings.
    /// This set provides a unique and unordered collection of items.
    /// </summary>
    public class MemoryStorageSet : HashSet<string>
    {
        /// <summary>
        /// Initializes a new instance of the MemoryStorageSet class that operates as a <see cref="HashSet{T}"/> of strings.
        /// </summary>
        public MemoryStorageSet() : base() { }
    }
}
