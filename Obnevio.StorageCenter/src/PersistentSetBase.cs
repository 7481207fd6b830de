using System.Collections.Generic;
using Obnevio.StorageCenter.Util;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// A set module that gets pulled from remote, and synchronized with the remote storage upon save.
    /// </summary>
    public abstract class PersistentSetBase : StorageLoggingBase
    {
        /// <summary>
        /// A container that helps facilitate communication with remote storage, 
        /// keeps your "preloaded" values, 
        /// and stores the "pulled" data.
        /// </summary>
        protected ISet<string> underlyingSet;
        protected readonly IStorageContext context;
        protected readonly string safeKey;
        /// <summary>
        /// Unlike the dictionary base, no cache setting gates this flag.
        /// </summary>
        protected bool fullyPulled;
        /// <summary>
        /// Constructs a <see cref="PersistentSetBase"/> instance.
        /// </summary>
        public PersistentSetBase(string primaryKey, IStorageContext context)
        {
            this.context = context;
            // Only the sanitized key is kept for building storage keys.
            this.safeKey = StringUtil.SafeItemKey(primaryKey);
        }
    }
}
