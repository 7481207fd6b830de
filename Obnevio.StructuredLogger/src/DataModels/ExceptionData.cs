using Newtonsoft.Json;
using System;

namespace Obnevio.StructuredLogger.DataModels
{
    /// <summary>
    /// Represents an exception thrown.
    /// </summary>
    public class ExceptionData
    {
        /// <summary>
        /// Exception type or error code type of the error.
        /// </summary>
        [JsonProperty("type", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Type { get; set; }

        /// <summary>
        /// Human readable error reason.
        /// </summary>
        [JsonProperty("message", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Message { get; set; }

        /// <summary>
        /// Error code.
        /// </summary>
        [JsonProperty("error_code", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ErrorCode { get; set; }
    }
}
