namespace Obnevio.StorageCenter
{
    /// <summary>
    /// A factory class for creating a <see cref="IScopedCache"/>.
    /// </summary>
    public class LocalStorageFactory : IScopedCacheFactory
    {
        /// <inheritdoc />
        public IScopedCache Create(IStorageContext context)
        {
            // The context is ignored; every call returns a new, independent DictionaryScopedCache.
            return new DictionaryScopedCache();
        }
    }
}
