/*
 * Exposes Polly's no-op policy under a retry backoff name; Create ignores both arguments, so
 * Policy and every Create result run the action once without retrying.
 */
using Obnevio.StorageCenter.Util;
using Polly;
using System.Collections.Concurrent;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// A noop wrapper for Polly's implementation
    /// </summary>
    public class NoopRetryBackoffPolicy
    {
        public static Polly.Policy Policy { get; private set; }
        static NoopRetryBackoffPolicy()
        {
            Policy = Create(0, 0);
        }
        public static Polly.Policy Create(int maxAttempt, int powBase)
        {
            return Polly.Policy.NoOp();
        }
    }
}
