namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Factory that creates a designated persistent storage.
    /// </summary>
    public interface IPersistentStorageFactory
    {
        /// <summary>
        /// Create a persistent storage.
        /// </summary>
        /// <param name="context">Storage context to be used for the storage operations.</param>
        /// <param name="localTempCache">Scoped cache of local temp storage type.</param>
        /// <returns>The created persisten storage.</returns>
        IPersistentStorage Create(IStorageContext context, IScopedCache localTempCache = null);

        /// <summary>
        /// The type of storage that the persistent storage must be of. Must match with the <c>StorageTech</c> enum values.
        /// </summary>
        StorageTech StorageTech { get; }

        /// <summary>
        /// Replace the connection of the local persistent storage.
        /// </summary>
        /// <param name="newConnection">The new connection that will replace the connection of the local persistent storage with the same storage tech.</param>
        void ReplaceConnection(INewConnection newConnection);
    }
}
