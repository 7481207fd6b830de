using Obnevio.StorageCenter.Util;
using Polly;
using System.Collections.Concurrent;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// A scoped caching mechanism backed by local storage, for example - a simple in-memory dictionary.
    /// <br />
    /// As of version *.*.18 of Obnevio.StorageCenter.Core, this is limited to a cache backed by a regular C# dictionary.
    /// </summary>
    public class DictionaryScopedCache : IScopedCache
    {
        /// <summary>
        /// The underlying dictionary.
        /// </summary>
        private ConcurrentDictionary<string, object> underlyingDict;

        /// <summary>
        /// Constructs a <see cref="DictionaryScopedCache"/> instance.
        /// </summary>
        public DictionaryScopedCache()
        {
            underlyingDict = new ConcurrentDictionary<string, object>();
        }

        /// <inheritdoc/>
        public void Delete(string key)
        {
            underlyingDict.TryRemove(key, out _);
        }

        /// <inheritdoc/>
        public bool TryGet<T>(string key, out T value)
        {
            if (!underlyingDict.TryGetValue(key, out var outVal))
            {
                value = default(T);
                return false;
            }

            if (outVal is T outValT)
            {
                value = outValT;
                return true;
            }
            value = default;
            return false;
        }

        /// <inheritdoc/>
        public void Set<T>(string key, T value)
        {
            underlyingDict[key] = value;
        }
    }
}
