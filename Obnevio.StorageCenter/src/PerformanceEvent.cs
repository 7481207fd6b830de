using System;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Built and raised by PerformanceLogger.Dispose when tracing is on.
    /// </summary>
    public class PerformanceEvent
    {
        /// <summary>
        /// Local time at which the measured operation started.
        /// </summary>
        public DateTime timestamp;
        /// <summary>
        /// The storage operation type: persist, read, etc.
        /// </summary>
        public string operationType = "";
        /// <summary>
        /// a specific function or method name within the operation that just finished
        /// </summary>
        public string operationName = "";
        /// <summary>
        /// Whole milliseconds, truncated.
        /// </summary>
        public int elapsedTime;
        public int threadId;
        /// <summary>
        /// extract message you want to log 
        /// </summary>
        public string message = "";
        /// <summary>
        /// security token or other session identifier
        /// </summary>
        public string sessionID = "";
    }
}
