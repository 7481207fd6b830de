using Newtonsoft.Json;

namespace Obnevio.StructuredLogger.DataModels
{
    /// <summary>
    /// Represents data that directly references repository data.
    /// </summary>
    public class RepositoryData
    {
        /// <summary>
        /// Repository ID targeted by the size.
        /// </summary>
        [JsonProperty("repository_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Id { get; set; }

        /// <summary>
        /// Users identity type (i.e. username) for implied user hops.
        /// </summary>
        [JsonProperty("user_type", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string UserId { get; set; }

        /// <summary>
        /// Users profile id associated with repository session.
        /// </summary>
        [JsonProperty("profile_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ProfileId { get; set; }
    }
}
