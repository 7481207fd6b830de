using System.Collections.Generic;
using Newtonsoft.Json;

namespace Obnevio.StructuredLogger.DataModels
{
    /// <summary>
    /// Represents information regarding an http event.
    /// </summary>
    public class HttpData
    {
        /// <summary>
        /// HTTP Request Method type
        /// </summary>
        [JsonProperty("verb", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Verb { get; set; }

        /// <summary>
        /// Server domain or Hostname requested or received. This is specifically derived from the primary VirtualHost or Application Name.
        /// </summary>
        [JsonProperty("host", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Host { get; set; }

        /// <summary>
        /// Http url path of requested/received resource relative to the hostname.
        /// </summary>
        [JsonProperty("path", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Path { get; set; }

        /// <summary>
        /// Http numeric response. Also termed as Http response status.
        /// </summary>
        [JsonProperty("response", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? ResponseCode { get; set; }

        /// <summary>
        /// Http Headers. For compatibility and automatic processing, each key token and value token shall be lower-cased.
        /// </summary>
        [JsonProperty("headers", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Dictionary<string, string> Headers { get; set; }

        /// <summary>
        /// Https protocol (http|https)
        /// </summary>
        [JsonProperty("scheme", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Scheme { get; set; }

        /// <summary>
        /// Server hostname or ASP.NET Core assigned name.
        /// </summary>
        [JsonProperty("route_name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string RouteName { get; set; }

    }
}
