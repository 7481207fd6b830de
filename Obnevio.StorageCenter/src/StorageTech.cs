namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Supported storage technology types for distributed cache and persistent storage.
    /// </summary>
    public enum StorageTech
    {
        /// <summary>
        /// Memory storage. Implemented using InMemory caching.
        /// </summary>
        Memory,

        /// <summary>
        /// Redis storage.
        /// </summary>
        Redis,

        /// <summary>
        /// Dynamo storage.
        /// </summary>
        Dynamo
    }
}
