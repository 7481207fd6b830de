using System;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// The lowest-hierarchy options class, params used by many storage function calls.
    /// </summary>
    public class StorageOptions
    {
        /// <summary>
        /// The timeout for this operation. When we see a timeout, we retry several times, and at last, we wait, and retry whatever is left for a longer duration.
        /// </summary>
        public TimeSpan? TimeoutSpan { get; set; }
        /// <summary>
        /// Identifier of your appliction.
        /// </summary>
        public string ApplicationName { get; set; }
        /// <summary>
        /// An identifier of a session, a securityToken etc. Useful in the <see cref="PerformanceEvent"/>.
        /// </summary>
        public string SessionID { get; set; }
        /// <summary>
        /// A list of partition_keys on which we ignore the <see cref="PerformanceEvent"/>.
        /// </summary>
        public string[] SkipedPkForSessionId { get; set; }
    }
}
