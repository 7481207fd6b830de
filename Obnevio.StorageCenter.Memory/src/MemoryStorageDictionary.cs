using System.Collections.Generic;

namespace Obnevio.StorageCenter.Memory
{
    /// <summary>
    /// Represents a memory storage dictionary that operates as a <see cref="Dictionary{TKey, TValue}"/> keyed by strings.
    /// </summary>
    public class MemoryStorageDictionary<T> : Dictionary<string, T>
    {
        /// <summary>
        /// Initializes a new instance of the MemoryStorageDictionary class that operates as a <see cref="Dictionary{TKey, TValue}"/> keyed by strings.
        /// </summary>
        public MemoryStorageDictionary() : base() { }
    }
}
