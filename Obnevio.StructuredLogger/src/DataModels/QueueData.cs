using Newtonsoft.Json;
using System;

namespace Obnevio.StructuredLogger.DataModels
{
    /// <summary>
    /// Represents information regarding enqueuing events.
    /// </summary>
    [Serializable]
    public class QueueData
    {
        /// <summary>
        /// Name of the queue.
        /// </summary>
        [JsonProperty(PropertyName = "queue_name")]
        public string QueueName { get; set; }


        /// <summary>
        /// Type of queue.
        /// </summary>
        [JsonProperty(PropertyName = "queue_type")]
        public string QueueType { get; set; }

        /// <summary>
        /// ID of message in the queue.
        /// </summary>
        [JsonProperty(PropertyName = "message_id")]
        public string MessageId { get; set; }

        /// <summary>
        /// HTTP status code.
        /// </summary>
        [JsonProperty(PropertyName = "response_code")]
        public string ResponseCode { get; set; }
    }
}
