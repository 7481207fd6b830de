using System;
using System.Runtime.Serialization.Formatters.Binary;
using Obnevio.StorageCenter.Core;
using Obnevio.StorageCenter.Util;
using System.Threading.Tasks;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// An abstract class that represents a data cell in storage.
    /// </summary>
    /// <typeparam name="T">The type of the value of the cell</typeparam>
    public abstract class BaseStorageCell<T> : StorageLoggingBase, IStorageCell<T>
    {
        /// <summary>
        /// The primary key of the <see cref="BaseStorageCell{T}"/>. See also <seealso cref="StringUtil.SafeItemKey"/>
        /// </summary>
        protected readonly string safePK;
        /// <summary>
        /// The secondary key of the <see cref="BaseStorageCell{T}"/>. See also <seealso cref="StringUtil.SafeItemKey"/>
        /// </summary>
        protected readonly string safeSK;

        /// <summary>
        /// A boolean value indicating whether the value has been initialized, i.e. No initial read.
        /// </summary>
        protected bool valueHasInitilized;
        /// <summary>
        /// The value of the cell.
        /// </summary>
        protected T _value;
        /// <summary>
        /// The last-known remote checksum.
        /// </summary>
        protected Checksum _remoteChecksum;
        /// <summary>
        /// Raw keys, kept as given so refresh packages carry the caller's original keys; Key and
        /// log lines use the safe forms.
        /// </summary>
        protected readonly string primaryKey;
        protected readonly string secondaryKey;
        protected readonly IStorageContext context;
        /// <summary>
        /// A boolean value indicating whether the value has been remotely read from the storage. 
        /// This is used together with <see cref="_remoteChecksum"/> for consistency checks across sessions.
        /// </summary>
        protected bool _readRemoteValue;

        /// <summary>
        /// The storage backend this cell targets; each subclass supplies it.
        /// </summary>
        public abstract StorageTech StorageTech
        {
            get;
        }

        /// <summary>
        /// Read the value associated with this storage cell. 
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if the read completed successfully.
        /// </returns>
        public abstract bool Read();

        /// <summary>
        /// Read the value associated with this storage cell asynchronously. 
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if the read completed successfully.
        /// </returns>
        public abstract Task<bool> ReadAsync();

        /// <summary>
        /// Save the value associated with this storage cell. 
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if the write completed successfully.
        /// </returns>
        public abstract bool Persist(PersistentStorageOptions writeOptions);

        /// <summary>
        /// Save the value associated with this storage cell asynchronously. 
        /// </summary>
        /// <returns>
        /// <see langword="true"/> if the write completed successfully.
        /// </returns>
        public abstract Task<bool> PersistAsync(PersistentStorageOptions writeOptions);

        /// <summary>
        /// Constructs a <see cref="BaseStorageCell{T}"/>.
        /// </summary>
        public BaseStorageCell(string primaryKey, string secondaryKey, IStorageContext storageContext)
        {
            this.primaryKey = primaryKey;
            this.secondaryKey = secondaryKey;
            this.context = storageContext;
            // Sanitized once here so Key and log lines never recompute them.
            this.safePK = StringUtil.SafeItemKey(primaryKey);
            this.safeSK = StringUtil.SafeItemKey(secondaryKey);
        }

        /// <summary>
        /// The value of the cell. Calls <see cref="Read"/> the first time it is accessed, unless it has been set.
        /// </summary>
        public T Value
        {
            get
            {
                // The first get with nothing set calls Read to fill _value. The getter returns
                // _value whatever Read reports.
                if (!valueHasInitilized)
                {
                    Read();
                }
                return _value;
            }
            set
            {
                _value = value;
                // Setting marks the cell initialized, so a later get will not call Read and
                // overwrite the assigned value.
                valueHasInitilized = true;
            }
        }

        /// <summary>
        /// The safe key of this <see cref="BaseStorageCell{T}"/>, of the form $"{safePK}/{safeSK}"
        /// </summary>
        public string Key => safePK + '/' + safeSK;

        /// <summary>
        /// Reset the remote <see cref="Checksum"/> value according to the provided <see cref="CellRefreshPackage"/>.
        /// </summary>
        public void ResetCellStatus(CellRefreshPackage refreshPackage)
        {
            // Records the bytes just exchanged with storage as the remote baseline, so the next
            // CompareByChecksum can skip an unchanged value.
            _remoteChecksum = new Checksum(refreshPackage.Data);
            _readRemoteValue = true;
        }

        /// <summary>
        /// Create a <see cref="CellRefreshPackage"/> for this cell.
        /// </summary>
        public CellRefreshPackage CreatePersistPackage(PersistentStorageOptions options)
        {
            CellRefreshPackage package = new CellRefreshPackage() {PrimaryKey = primaryKey, SecondaryKey = secondaryKey, StorageOptions = options};
            // Data is filled in both branches, so the package always carries the current
            // serialized value; only HasChange differs.
            if (CompareByChecksum(out var newBinary))
            {
                package.Data = newBinary;
                package.HasChange = true;
            }
            else
            {
                package.Data = newBinary;
                package.HasChange = false;
            }
            return package;
        }

        /// <summary>
        /// Calculate the <see cref="Checksum"/> or the new value, and compare it against the remote value. <see langword="false"/> if the local value is unchanged.
        /// </summary>
        public bool CompareByChecksum(out byte[] newValBinary)
        {
            // A null _value serializes to null, which Checksum maps to length 0 and the text
            // "null".
            newValBinary = SerializingUtil.Serialize(_value);
            var newChecksum = new Checksum(newValBinary);
            // Without a remote baseline the value always counts as changed, even if it matches
            // what storage holds.
            if (_readRemoteValue && newChecksum.Equals(_remoteChecksum))
            {
                context.Logger.Debug($"No change, not saving ({_remoteChecksum.length} b, checksum {newChecksum.checksum}). Key: {safePK}/{safeSK}");
                return false;
            }

            return true;
        }
        /// <summary>
        /// One Crc32 shared by all cells of the same T, since a static field in a generic class
        /// exists once per closed type.
        /// </summary>
        private static Crc32 crc = new Crc32();
        /// <summary>
        /// A class representing the 32-bit cyclic redundancy check value of a <see cref="BaseStorageCell{T}"/>.
        /// </summary>
        protected class Checksum
        {
            /// <summary>
            /// The length of the byte array used.
            /// </summary>
            public int length;
            /// <summary>
            /// A string representation of the cylic redundancy check value of the byte array used.
            /// </summary>
            public string checksum;
            /// <summary>
            /// Constructs a <see cref="Checksum"/> instance.
            /// </summary>
            public Checksum(byte[] buffer)
            {
                // Null buffers get a fixed marker, so a null value compares equal to another null
                // value.
                if (buffer == null)
                {
                    this.length = 0;
                    this.checksum = "null";
                    return;
                }

                length = buffer.Length;
                // Eight lowercase hex digits, e.g. a CRC of 255 becomes "000000ff".
                checksum = crc.GetForBytes(buffer).ToString("x8");
            }
            /// <summary>
            /// Determine whether this <see cref="Checksum"/> instance equals another.
            /// </summary>
            public bool Equals(Checksum other)
            {
                if (other == null)
                {
                    return false;
                }

                // Both length and CRC must match, so arrays of different lengths never compare
                // equal even when their CRCs collide.
                return other.length == length && other.checksum == checksum;
            }
        }
    }
}
