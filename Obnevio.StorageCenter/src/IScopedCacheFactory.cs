namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Factory with Create function that creates a scoped cache.
    /// </summary>
    public interface IScopedCacheFactory
    {
        /// <summary>
        /// Create a cache that has a defined value through out the scope (i.e. an api request).
        /// </summary>
        /// <param name="context">Storage context to be used for the storage operations.</param>
        /// <returns>The created scoped cache.</returns>
        IScopedCache Create(IStorageContext context);
    }
}
