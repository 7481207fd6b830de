using System.Threading.Tasks;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Represents cell containing cached storage of type TContent.
    /// </summary>
    public interface IStorageCell
    {
        /// <summary>
        /// Resets the cell status to new state to be persisted.
        /// </summary>
        /// <param name="refreshPackage">Cell refresh package to reset the cell to.</param>
        void ResetCellStatus(CellRefreshPackage refreshPackage);

        /// <summary>
        /// Creates the cell refresh package with the cell's current status.
        /// </summary>
        /// <param name="options">Read option used to create the cell.</param>
        /// <returns>Created <c>CellRefreshPackage</c>.</returns>
        CellRefreshPackage CreatePersistPackage(PersistentStorageOptions options);

        /// <summary>
        /// Gets the key of this cell.
        /// </summary>
        string Key { get; }

        /// <summary>
        /// Gets the storage tech type of this cell.
        /// </summary>
        StorageTech StorageTech { get; }

        /// <summary>
        /// Reads from local/distributed cache or datastore.
        /// </summary>
        /// <returns>True if evaluation ran, false if it state would prevent the evaluation from being performed.</returns>
        bool Read();

        /// <summary>
        /// Async version of the Read method.
        /// </summary>
        /// <returns>Task with the result of True if evaluation ran, false if it state would prevent the evaluation from being performed.</returns>
        Task<bool> ReadAsync();

        /// <summary>
        /// Persists cell to local/distributed cache or datastore.
        /// </summary>
        /// <param name="writeOptions">Write options to execute the persist with including expiration of the item to be persisted with.</param>
        /// <returns>True if evaluation ran, false if it state would prevent the evaluation from being performed.</returns>
        bool Persist(PersistentStorageOptions writeOptions);

        /// <summary>
        /// Async version of the Persist method.
        /// </summary>
        /// <param name="writeOptions">Write options to execute the persist with including expiration of the item to be persisted with.</param>
        /// <returns>Task with the result of True if evaluation ran, false if it state would prevent the evaluation from being performed.</returns>
        Task<bool> PersistAsync(PersistentStorageOptions writeOptions);
    }

    /// <summary>
    /// Extends the cell interface to have the value accessor.
    /// </summary>
    /// <typeparam name="T">Type of the content to be stored in the cell.</typeparam>
    public interface IStorageCell<T> : IStorageCell
    {
        /// <summary>
        /// Gets and sets the value to this cell.
        /// </summary>
        T Value { get; set; }
    }
}
