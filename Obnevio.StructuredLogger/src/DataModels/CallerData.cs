using Newtonsoft.Json;
using System;

namespace Obnevio.StructuredLogger.DataModels
{
    /// <summary>
    /// Represents data related to method and originating method.
    /// </summary>
    public class CallerData
    {
        /// <summary>
        /// A calling or callback method that was the origination or starting point of an operation or
        /// request.
        /// </summary>
        [JsonProperty("method", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Method { get; set; }

        /// <summary>
        /// The specific line in the file that was the point of the origin of an operation or request.
        /// This is an extension of the 'method' where the 'method' should still contain the class and
        /// namespace information for the origin.
        /// </summary>
        [JsonProperty("line", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? Line { get; set; }

        /// <summary>
        /// A file path for the file, normally used for cross-referencing by an orchestrator or log analyzer system.
        /// </summary>
        [JsonProperty("file_path", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string FilePath { get; set; }

        /// <summary>
        /// Type of the class where the consured exception occured.  This will be the reflection type for the class.
        /// </summary>
        [JsonProperty("type", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Type { get; set; }
    }
}
