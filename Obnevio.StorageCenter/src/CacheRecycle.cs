/*
 * Plain data holders reporting a cache recycle: counts of successes and failures, and a list of
 * failure reasons.
 */
using System.Collections.Generic;

namespace Obnevio.StorageCenter
{
    public class CacheRecycleFailReason
    {
        public string Message { get; set; }
    }


    public class CacheRecycleResult
    {
        public int SuccessNumber { get; set; }
        public int FailedNumber { get; set; }
        public List<CacheRecycleFailReason> FailedMessages { get; set; }
    }
}
