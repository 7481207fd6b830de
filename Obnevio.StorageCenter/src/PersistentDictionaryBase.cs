using Obnevio.StorageCenter.Util;
using System.Collections.Generic;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// A dictionary module that gets pulled from remote, and synchronized with the remote storage upon save.
    /// 
    /// </summary>
    /// <typeparam name="T">The type of value of the dictionary</typeparam>
    public abstract class PersistentDictionaryBase<T> : StorageLoggingBase
    {
        /// <summary>
        /// A container that helps facilitate communication with remote storage, 
        /// keeps your "preloaded" values, 
        /// and stores the "pulled" data.
        /// If <see cref="useUnderlyingDictAsCache"/> is <see langword="false"/>,
        /// it will keep a copy of the newly-pulled data outside of the <see cref="underlyingDict"/>.
        /// </summary>
        protected IDictionary<string, T> underlyingDict;
        protected readonly IStorageContext context;
        protected readonly string safeDictKey;
        /// <summary>
        /// Raw flag; read it through FullyPulled so the cache setting is respected.
        /// </summary>
        private bool fullyPulled;

        /// <summary>
        /// Default <see langword="false"/>, this keeps the value in <see cref="underlyingDict"/> if the value
        /// on storage changed.
        /// </summary>
        public bool useUnderlyingDictAsCache { get; set; }
        /// <summary>
        /// Whether or not have we preloaded.
        /// </summary>
        protected bool FullyPulled
        {
            // Reads false whenever useUnderlyingDictAsCache is off, even after a full pull, so
            // callers keep going to storage. Turning the cache on later exposes the stored flag.
            get => this.fullyPulled && useUnderlyingDictAsCache;
            set => this.fullyPulled = value;
        }
        /// <summary>
        /// Constructs a <see cref="PersistentDictionaryBase{T}"/> instance.
        /// </summary>
        public PersistentDictionaryBase(string primaryKey, IStorageContext storageContext)
        {
            // Only the sanitized key is kept; the raw primary key is not stored.
            this.safeDictKey = StringUtil.SafeItemKey(primaryKey);
            this.context = storageContext;
        }
    }
}
