using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Represents Interface providing Readonly cache.
    /// </summary>
    public interface IReadonlyCache
    {
        /// <summary>
        /// Gets an item from the readonly cache and caches it if the item is not cached. The item is additionally cached if retrieved from the data store in a synchronized blocking fashion.
        /// </summary>
        /// <typeparam name="T">Type of the item.</typeparam>
        /// <param name="primaryKey">Primary key of the item to get.</param>
        /// <param name="secondaryKey">Secondary key of the item to get.</param>
        /// <param name="options">Readonly cache option for the operations.</param>
        /// <param name="getFunc">Function to get the item from the data store.</param>
        /// <returns>The item of type <c>T</c>. The type <c>T</c> would be the default value if the item is not cached or if the retrieved value from the data store is of the default value for the type <c>T</c>.</returns>
        T GetOrCreate<T>(string primaryKey, string secondaryKey, ReadonlyCacheOptions options, Func<T> getFunc);

        /// <summary>
        /// Gets a hashset from the readonly cache and caches it if the item is not deleted. The item is additionally cached if retrieved from the data store.
        /// <para>Note that it is not guarunteed to be atomic. This is dependent on the data store. It is only atomic in dynamo, with increased cost.</para>
        /// </summary>
        /// <param name="key">Key to get the hashset with.</param>
        /// <param name="options">Readonly cache option for the operations.</param>
        /// <param name="getFunc">Function to get the hashset from the data store.</param>
        /// <returns>Hashset of <c>string</c>. The hashset would be empty if the item is not cached or if the retrieved value from the data store is empty.</returns>
        ISet<string> GetOrCreateSet(string key, ReadonlyCacheOptions options, Func<ISet<string>> getFunc);

        /// <summary>
        /// Gets a dictionary from the readonly cache and caches it if the item is not deleted. The item is additionally cached if retrieved from the data store.
        /// <para>Note that it is not guarunteed to be atomic. This is dependent on the data store. It is only atomic in dynamo, with increased cost.</para>
        /// </summary>
        /// <typeparam name="T">Type of the value in the dictionary.</typeparam>
        /// <param name="key">Key to get the hashset with.</param>
        /// <param name="options">Readonly cache option for the operations.</param>
        /// <param name="getFunc">Function to get the dictionary from the data store.</param>
        /// <returns>Dictionary with the key being of type <c>string</c> and value of type <c>T</c>. The dictionary would be empty if the item is not cached or if the retrieved value from the data store is empty.</returns>
        IDictionary<string, T> GetOrCreateDictionary<T>(string key, ReadonlyCacheOptions options, Func<IDictionary<string, T>> getFunc);

        /// <summary>
        /// Refreshes the expiration of an item in the datastore.
        /// </summary>
        /// <param name="primaryKey">Primary key of the item to refresh.</param>
        /// <param name="options">Readonly cache option for the operations.</param>
        /// <returns>True if the item exists in the data store, otherwise false.</returns>
        bool Refresh(string primaryKey, ReadonlyCacheOptions options);

        /// <summary>
        /// Refreshes the expiration of an item in the datastore.
        /// </summary>
        /// <param name="primaryKey">Primary key of the item to refresh.</param>
        /// <param name="secondaryKey">Secondary key of the item to refresh.</param>
        /// <param name="options">Readonly cache option for the operations.</param>
        /// <returns>True if the item exists in the data store, otherwise false.</returns>
        bool Refresh(string primaryKey, string secondaryKey, ReadonlyCacheOptions options);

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
        /// Async version of the GetOrCreate method.
        /// </summary>
        /// <typeparam name="T">Type of the item.</typeparam>
        /// <param name="primaryKey">Primary key of the item to get.</param>
        /// <param name="secondaryKey">Secondary key of the item to get.</param>
        /// <param name="options">Readonly cache option for the operations.</param>
        /// <param name="getFunc">Function to get the item from the data store.</param>
        /// <returns>Task of the item of type <c>T</c>. The type <c>T</c> would be the default value if the item is not cached or if the retrieved value from the data store is of the default value for the type <c>T</c>.</returns>
        Task<T> GetOrCreateAsync<T>(string primaryKey, string secondaryKey, ReadonlyCacheOptions options, Func<Task<T>> getFunc);

        /// <summary>
        /// Async version of the GetOrCreateSet method.
        /// </summary>
        /// <param name="key">Key to get the hashset with.</param>
        /// <param name="options">Readonly cache option for the operations.</param>
        /// <param name="getFunc">Function to get the hashset from the data store.</param>
        /// <returns>Task with Hashset of <c>string</c>. The hashset would be empty if the item is not cached or if the retrieved value from the data store is empty.</returns>
        Task<ISet<string>> GetOrCreateSetAsync(string key, ReadonlyCacheOptions options, Func<Task<ISet<string>>> getFunc);

        /// <summary>
        /// Async version of the GetOrCreateDictionary method.
        /// </summary>
        /// <typeparam name="T">Type of the value in the dictionary.</typeparam>
        /// <param name="key">Key to get the hashset with.</param>
        /// <param name="options">Readonly cache option for the operations.</param>
        /// <param name="getFunc">Task with Function to get the dictionary from the data store.</param>
        /// <returns>Task of Dictionary with the key being of type <c>string</c> and value of type <c>T</c>. The dictionary would be empty if the item is not cached or if the retrieved value from the data store is empty.</returns>
        Task<IDictionary<string, T>> GetOrCreateDictionaryAsync<T>(string key, ReadonlyCacheOptions options, Func<Task<IDictionary<string, T>>> getFunc);

        /// <summary>
        /// Async version of the GetOrCreate method.
        /// </summary>
        /// <typeparam name="T">Type of the item.</typeparam>
        /// <param name="primaryKey">Primary key of the item to get.</param>
        /// <param name="secondaryKey">Secondary key of the item to get.</param>
        /// <param name="options">Readonly cache option for the operations.</param>
        /// <param name="getFunc">Function to get the item from the data store.</param>
        /// <returns>Task of the item of type <c>T</c>. The type <c>T</c> would be the default value if the item is not cached or if the retrieved value from the data store is of the default value for the type <c>T</c>.</returns>
        Task<T> GetOrCreateAsync<T>(string primaryKey, string secondaryKey, ReadonlyCacheOptions options, Func<T> getFunc);

        /// <summary>
        /// Async version of the GetOrCreateSet method.
        /// </summary>
        /// <param name="key">Key to get the hashset with.</param>
        /// <param name="options">Readonly cache option for the operations.</param>
        /// <param name="getFunc">Function to get the hashset from the data store.</param>
        /// <returns>Task of Hashset of <c>string</c>. The hashset would be empty if the item is not cached or if the retrieved value from the data store is empty.</returns>
        Task<ISet<string>> GetOrCreateSetAsync(string key, ReadonlyCacheOptions options, Func<ISet<string>> getFunc);

        /// <summary>
        /// Async version of the GetOrCreateDictionary method.
        /// </summary>
        /// <typeparam name="T">Type of the value in the dictionary.</typeparam>
        /// <param name="key">Key to get the hashset with.</param>
        /// <param name="options">Readonly cache option for the operations.</param>
        /// <param name="getFunc">Function to get the dictionary from the data store.</param>
        /// <returns>Task of Dictionary with the key being of type <c>string</c> and value of type <c>T</c>. The dictionary would be empty if the item is not cached or if the retrieved value from the data store is empty.</returns>
        Task<IDictionary<string, T>> GetOrCreateDictionaryAsync<T>(string key, ReadonlyCacheOptions options, Func<IDictionary<string, T>> getFunc);

        /// <summary>
        /// Async version of the Refresh method.
        /// </summary>
        /// <param name="primaryKey">Primary key of the item to refresh.</param>
        /// <param name="options">Readonly cache option for the operations.</param>
        /// <returns>Task of True if the item exists in the data store, otherwise false.</returns>
        Task<bool> RefreshAsync(string primaryKey, ReadonlyCacheOptions options);

        /// <summary>
        /// Async version of the Refresh method.
        /// </summary>
        /// <param name="primaryKey">Primary key of the item to refresh.</param>
        /// <param name="secondaryKey">Secondary key of the item to refresh.</param>
        /// <param name="options">Readonly cache option for the operations.</param>
        /// <returns>Task of True if the item exists in the data store, otherwise false.</returns>
        Task<bool> RefreshAsync(string primaryKey, string secondaryKey, ReadonlyCacheOptions options);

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
    }
}
