namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Factory that creates a designated distributed lock provider.
    /// </summary>
    public interface IDistributedLockProviderFactory
    {
        /// <summary>
        /// Create a distributed lock provider.
        /// </summary>
        /// <param name="context">Storage context to be used for the storage operations.</param>
        /// <returns>The created distributed lock provider.</returns>
        IDistributedLockProvider Create(IStorageContext context);

        /// <summary>
        /// The type of storage that the distributed lock provider must be of. Must match with the <c>StorageTech</c> enum values.
        /// </summary>
        StorageTech StorageTech { get; }

        /// <summary>
        /// Replace the connection of the local distributed lock provider.
        /// </summary>
        /// <param name="newConnection">The new connection that will replace the connection of the local distributed lock provider with the same storage tech.</param>
        void ReplaceConnection(INewConnection newConnection);
    }
}
