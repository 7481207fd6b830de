using System.Threading.Tasks;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Interface for cache recycling.
    /// </summary>
    interface ICacheRecycler
    {
        /// <summary>
        /// Start the cache recylcing.
        /// </summary>
        /// <param name="delay">Initial delay before recycling, in milliseconds.</param>
        /// <param name="period">Period between recyclings.</param>
        void Start(int delay, int period);

        /// <summary>
        /// Stop the recylcing.
        /// </summary>
        void Stop();

        /// <summary>
        /// Recycle the cache once.
        /// </summary>
        /// <returns>Number of recycled items and total items counted.</returns>
        CacheRecycleResult Recycle();

        /// <summary>
        /// Recycle the cache once.
        /// </summary>
        /// <returns>Number of recycled items and total items counted.</returns>
        Task<CacheRecycleResult> RecycleAsync();
    }
}
