using System.Collections.Generic;
using System.Threading.Tasks;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Represents Interface providing Persistent Storage.
    /// </summary>
    public interface IPersistentStorage
    {
        /// <summary>
        /// Retrieve a persisted item from the data store.
        /// </summary>
        /// <typeparam name="T">Type of the item.</typeparam>
        /// <param name="primaryKey">Primary hash key to get.</param>
        /// <param name="secondaryKey">Range key to get.</param>
        /// <param name="readOptions">Storage option for the Read operation. Setting <c>ApplicationName</c> and <c>SessionID</c> for this option is required.</param>
        /// <returns>Storage cell of type <c>T</c> with the retrieved item. The storage cell is considered empty if the item is not found in the data store.</returns>
        IStorageCell<T> GetPersistedItem<T>(string primaryKey, string secondaryKey, PersistentStorageOptions readOptions);

        /// <summary>
        /// Retrieve a hashset from the data store in which the hashset key is to be loaded into the <c>primaryKey</c> parameter of <c>GetPersistedItem</c> method.
        /// </summary>
        /// <param name="key">Key to get the hashset with.</param>
        /// <param name="readOptions">Storage option for the Read operation.. Setting <c>ApplicationName</c> and <c>SessionID</c> for this option is required.</param>
        /// <returns>Hashset storage cell with the retrieved item. The storage cell is considered empty if the item is not found in the data store.</returns>
        ISet<string> GetPersistedSet(string key, PersistentStorageOptions readOptions);

        /// <summary>
        /// Retrieve a dictionary of <c>string</c> key value with <c>T</c> data type from the data store in which the key and the hashset key is to be loaded into the <c>primaryKey</c> and <c>secondaryKey</c> parameters of <c>GetPersistedItem</c> method.
        /// </summary>
        /// <typeparam name="T">Type of the value in the dictionary.</typeparam>
        /// <param name="key">Key to get the hashset with.</param>
        /// <param name="readOptions">Storage option for the Read operation.. Setting <c>ApplicationName</c> and <c>SessionID</c> for this option is required.</param>
        /// <returns>Dictionary with the retrieved items from the data store.</returns>
        IDictionary<string, T> GetPersistedDictionary<T>(string key, PersistentStorageOptions readOptions);

        /// <summary>
        /// Refreshes the expiration of an item.
        /// </summary>
        /// <param name="primaryKey">Primary key of the item to refresh.</param>
        /// <param name="readOptions">Storage option for the refresh operation.. Setting <c>ApplicationName</c> and <c>SessionID</c> for this option is required.</param>
        /// <returns>True if the item exists in the data store, otherwise false.</returns>
        bool Refresh(string primaryKey, PersistentStorageOptions readOptions);

        /// <summary>
        /// Refreshes the expiration of an item.
        /// </summary>
        /// <param name="primaryKey">Primary key of the item to refresh.</param>
        /// <param name="secondaryKey">Secondary key of the item to refresh.</param>
        /// <param name="readOptions">Storage option for the refresh operation.. Setting <c>ApplicationName</c> and <c>SessionID</c> for this option is required.</param>
        /// <returns>True if the item exists in the data store, otherwise false.</returns>
        bool Refresh(string primaryKey, string secondaryKey, PersistentStorageOptions readOptions);

        /// <summary>
        /// Deletes an item from the data store.
        /// </summary>
        /// <param name="primaryKey">Primary key of the item to delete.</param>
        /// <returns>True if the delete is successful, otherwise false.</returns>
        bool Delete(string primaryKey);

        /// <summary>
        /// Deletes an item from the data store.
        /// </summary>
        /// <param name="primaryKey">Primary key of the item to delete.</param>
        /// <param name="secondaryKey">Secondary key of the item to delete.</param>
        /// <returns>True if the delete is successful, otherwise false.</returns>
        bool Delete(string primaryKey, string secondaryKey);

        /// <summary>
        /// Persists items into the data store.
        /// </summary>
        /// <param name="cells">List of cells with value of type IStorageCell<T>.</param>
        /// <param name="options">Storage option for the persist operation. Setting <c>ApplicationName</c> and <c>SessionID</c> for this option is required.</param>
        /// <returns>
        /// The number of successful items persisted in the data store.
        /// <para>Note that the distributed transaction implementation is dependent on the underlying data store; for instance, Dynamo DB would consider only fail/success and non transient errors while in memory implementation would consider more, such as operation timed out and node unavailable.</para>
        /// </returns>
        int PersistItems(ICollection<IStorageCell> cells, PersistentStorageOptions options);

        /// <summary>
        /// Gets next consecutive int using atomic increment in a transaction that starts with a specified increment number.
        /// </summary>
        /// <param name="primaryKey">Primary key of the item to retrieve.</param>
        /// <param name="secondaryKey">Secondary key of the item to retrieve.</param>
        /// <param name="options">Storage option for the persist operation. Setting <c>ApplicationName</c> and <c>SessionID</c> for this option is required.</param>
        /// <returns>The increment obtained atomically, or -1 if such operation failed.</returns>
        int GetNextInt(string primaryKey, string secondaryKey, PersistentStorageOptions options);

        /// <summary>
        /// Async version of the GetPersistedItem method.
        /// </summary>
        /// <typeparam name="T">Type of the item.</typeparam>
        /// <param name="primaryKey">Primary hash key to get.</param>
        /// <param name="secondaryKey">Range key to get.</param>
        /// <param name="readOptions">Storage option for the Read operation. Setting <c>ApplicationName</c> and <c>SessionID</c> for this option is required.</param>
        /// <returns>Task of Storage cell of type <c>T</c> with the retrieved item. The storage cell is considered empty if the item is not found in the data store.</returns>
        Task<IStorageCell<T>> GetPersistedItemAsync<T>(string primaryKey, string secondaryKey, PersistentStorageOptions readOptions);

        /// <summary>
        /// Async version of the GetPersistedSet method.
        /// </summary>
        /// <param name="key">Key to get the hashset with.</param>
        /// <param name="readOptions">Storage option for the Read operation.. Setting <c>ApplicationName</c> and <c>SessionID</c> for this option is required.</param>
        /// <returns>Task of Hashset storage cell with the retrieved item. The storage cell is considered empty if the item is not found in the data store.</returns>
        Task<ISet<string>> GetPersistedSetAsync(string key, PersistentStorageOptions readOptions);

        /// <summary>
        /// Async version of the GetPersistedDictionary method.
        /// </summary>
        /// <typeparam name="T">Type of the value in the dictionary.</typeparam>
        /// <param name="key">Key to get the hashset with.</param>
        /// <param name="readOptions">Storage option for the Read operation.. Setting <c>ApplicationName</c> and <c>SessionID</c> for this option is required.</param>
        /// <returns>Task of Dictionary with the retrieved items from the data store.</returns>
        Task<IDictionary<string, T>> GetPersistedDictionaryAsync<T>(string key, PersistentStorageOptions readOptions);

        /// <summary>
        /// Async version of the Refresh method.
        /// </summary>
        /// <param name="primaryKey">Primary key of the item to refresh.</param>
        /// <param name="readOptions">Storage option for the refresh operation.. Setting <c>ApplicationName</c> and <c>SessionID</c> for this option is required.</param>
        /// <returns>Task of True if the item exists in the data store, otherwise false.</returns>
        Task<bool> RefreshAsync(string primaryKey, PersistentStorageOptions readOptions);

        /// <summary>
        /// Async version of the Refresh method.
        /// </summary>
        /// <param name="primaryKey">Primary key of the item to refresh.</param>
        /// <param name="secondaryKey">Secondary key of the item to refresh.</param>
        /// <param name="readOptions">Storage option for the refresh operation.. Setting <c>ApplicationName</c> and <c>SessionID</c> for this option is required.</param>
        /// <returns>Task of True if the item exists in the data store, otherwise false.</returns>
        Task<bool> RefreshAsync(string primaryKey, string secondaryKey, PersistentStorageOptions readOptions);

        /// <summary>
        /// Async version of the Delete method.
        /// </summary>
        /// <param name="primaryKey">Primary key of the item to delete.</param>
        /// <returns>Task of True if the delete is successful, otherwise false.</returns>
        Task<bool> DeleteAsync(string primaryKey);

        /// <summary>
        /// Async version of the Delete method.
        /// </summary>
        /// <param name="primaryKey">Primary key of the item to delete.</param>
        /// <param name="secondaryKey">Secondary key of the item to delete.</param>
        /// <returns>Task of True if the delete is successful, otherwise false.</returns>
        Task<bool> DeleteAsync(string primaryKey, string secondaryKey);

        /// <summary>
        /// Async version of the PersistItems method.
        /// </summary>
        /// <param name="cells">List of cells with value of type IStorageCell<T>.</param>
        /// <param name="options">Storage option for the persist operation. Setting <c>ApplicationName</c> and <c>SessionID</c> for this option is required.</param>
        /// <returns>
        /// The number of successful items persisted in the data store.
        /// <para>Note that the distributed transaction implementation is dependent on the underlying data store; for instance, Dynamo DB would consider only fail/success and non transient errors while in memory implementation would consider more, such as operation timed out and node unavailable.</para>
        /// </returns>
        Task<int> PersistItemsAsync(ICollection<IStorageCell> cells, PersistentStorageOptions options);

        /// <summary>
        /// Async version of the GetNextInt method.
        /// </summary>
        /// <param name="primaryKey">Primary key of the item to retrieve.</param>
        /// <param name="secondaryKey">Secondary key of the item to retrieve.</param>
        /// <param name="options">Storage option for the store operation.. Setting <c>ApplicationName</c> and <c>SessionID</c> for this option is required.</param>
        /// <returns>The increment obtained atomically, or -1 if such operation failed.</returns>
        Task<int> GetNextIntAsync(string primaryKey, string secondaryKey, PersistentStorageOptions options);
    }
}
