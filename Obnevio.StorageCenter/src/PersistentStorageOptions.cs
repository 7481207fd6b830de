namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Storage options used when persisting a cell.
    /// </summary>
    public class PersistentStorageOptions : StorageOptions
    {
        /// <summary>
        /// Similar to <see cref="ReadonlyCacheOptions.ByPassScopedCache"/>.
        /// </summary>
        public bool ByPassScopedCache { get; set; }

        /// <summary>
        /// When enforced, forcefully pull and update the container before writing per sessionID
        /// </summary>
        public bool EnforcePreload { get; set; }

        /// <summary>
        /// Value here is for legacy reasons only, do not use unless you know what you are doing. <br />
        /// <see langword="true"/>=write only if not Exists <br />
        /// <see langword="false"/>=always write
        /// </summary>
        public bool OnlySaveIfNotExists { get; set; } = false;

        /// <summary>
        /// Keep this <see langword="true"/> to preserve value consistency and preserve checksum calculations. 
        /// Only read pk in cases where you're certain that this function does not need to decrypt and read the cell, 
        /// like in <see cref="DBIndex.SetIndex"/>
        /// </summary>
        public bool EnforceConsistentRead { get; set; } = true;
    }
}
