namespace Obnevio.StorageCenter
{
    /// <summary>
    /// A data structure used when pulling a batch of cells from remote storage.
    /// </summary>
    public class CellRefreshPackage
    {
        /// <summary>
        /// Raw keys copied from the cell, not the sanitized forms.
        /// </summary>
        public string PrimaryKey { get; set; }
        public string SecondaryKey { get; set; }
        public StorageOptions StorageOptions { get; set; }

        /// <summary>
        /// This signifies whether there's a meaningful change in local data.
        /// </summary>
        public bool HasChange { get; set; }
        /// <summary>
        /// Serialized cell value as built by CreatePersistPackage; null when the cell value is
        /// null.
        /// </summary>
        public byte[] Data { get; set; }
    }
}
