using System.Diagnostics.CodeAnalysis;

namespace Obnevio.StructuredLogger.DataModels
{
    /// <summary>
    /// The queue response code received when queue after the queue operation is complete
    /// </summary>
    public static class WellKnownQueueResponseCode
    {
        /// <summary>
        /// The Success queue response code
        /// </summary>
        public const string Success = "Success";

        /// <summary>
        /// The fail queue response code
        /// </summary>
        public const string Fail = "Fail";
 
        /// <summary>
        /// The dead letter queue response code
        /// </summary>
        public const string DeadLetter = "Deadletter";

        /// <summary>
        /// The retry queue response code
        /// </summary>
        public const string Retry = "Retry";
    }
}
