namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Options to use when reading a <see cref="IReadonlyCachedDictionary{T}"/> or a <see cref="IReadonlyCachedSet"/>.
    /// </summary>
    public class ReadonlyCacheOptions : StorageOptions
    {
        private bool byPassScopedCache;

        /// <summary>
        /// Indicate whether or not to force a full pull from the readonly storage.
        /// This prevents premature fullpull and only makes sense for a full pull (not Contains or GetByKey(s)), otherwise it's a non-op.
        /// </summary>
        public bool ByPassScopedCache
        {
            // EnforceLatest implies bypass. Example: with EnforceLatest=true, assigning
            // ByPassScopedCache=false still reads back true.
            get => byPassScopedCache || this.EnforceLatest; 
            set => byPassScopedCache = value;
        }

        /// <summary>
        /// A flag that indicates whether this operation should be done against the most recent value from the 
        /// readonly storage. This should be used sparingly, as enforcing it would essentially degrade 
        /// the usefulness of the readonly cache. This defaults to <see langword="false"/>.
        /// </summary>
        public bool EnforceLatest { get; set; }

    }
}
