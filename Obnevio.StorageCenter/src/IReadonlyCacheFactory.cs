namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Factory that creates a designated readonly cache.
    /// </summary>
    public interface IReadonlyCacheFactory
    {
        /// <summary>
        /// Create a readonly cache.
        /// </summary>
        /// <param name="context">Storage context to be used for the storage operations.</param>
        /// <param name="localTempCache">Scoped cache of local temp storage type.</param>
        /// <returns>The created readonly cache.</returns>
        IReadonlyCache Create(IStorageContext context, IScopedCache localTempCache = null);

        /// <summary>
        /// The type of storage that the readonly cache must be of. Must match with the <c>StorageTech</c> enum values.
        /// </summary>
        StorageTech StorageTech { get; }

        /// <summary>
        /// Replace the connection of the local readonly cache. Applies only to distributed cache.
        /// </summary>
        /// <param name="newConnection">The new connection that will replace the connection of the local readonly cache with the same storage tech.</param>
        void ReplaceConnection(INewConnection newConnection);
    }
}
