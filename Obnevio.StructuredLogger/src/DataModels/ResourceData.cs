using Newtonsoft.Json;

namespace Obnevio.StructuredLogger.DataModels
{
    /// <summary>
    /// Represents a resource being acted upon in an entry.
    /// </summary>
    public class ResourceData
    {
        /// <summary>
        /// Resource being acted upon
        /// </summary>
        [JsonProperty("resource_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ResourceId { get; set; }


        /// <summary>
        /// Resource type
        /// </summary>
        [JsonProperty("resource_type", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ResourceType { get; set; }

        /// <summary>
        /// Resource sub-type
        /// </summary>
        [JsonProperty("resource_sub_type", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ResourceSubType { get; set; }
    }
}
