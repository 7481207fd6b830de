using Newtonsoft.Json;
using System;
using System.Diagnostics.Tracing;

namespace Obnevio.StructuredLogger.DataModels
{
    /// <summary>
    /// Represents data about time spent in various part of the app on the
    /// server or client side.
    /// </summary>
    [Serializable]
    public class DiagnosticsData
    {
        /// <summary>
        /// Optional. Duration of time from entry to exit, in milliseconds on one system.
        /// </summary>
        [JsonProperty(PropertyName = "duration_ms", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public double? DurationMs { get; set; }

        /// <summary>
        /// Optional. Milliseconds that request or operation spent being processed on a remote
        /// system. Remote_ms can be calculated on one system if the remote system includes
        /// duration_ms in the response and the duration_ms is subtracted from the outgoing
        /// request’s duration_ms.
        /// </summary>
        [JsonProperty(PropertyName = "remote_ms", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public double? RemoteMs { get; set; }

        /// <summary>
        /// The size of the request in bytes. For http requests, this corresponds with the
        /// size of the body of the request.
        /// </summary>
        [JsonProperty(PropertyName = "request_size", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long? RequestSize { get; set; }

        /// <summary>
        /// The size of the response in bytes. For http requests, this corresponds with the
        /// size of the body of the response.
        /// </summary>
        [JsonProperty(PropertyName = "response_size", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long? ResponseSize { get; set; }

        /// <summary>
        /// Optional. Measurement of the total request count within a window of time within a
        /// service, operation, or node. Usage for metrics aggregation and visualization.
        /// </summary>
        [JsonProperty(PropertyName = "request_count", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long? RequestCount { get; set; }

        /// <summary>
        /// Optional. Measurement of the total response count within a window of time within a
        /// service, operation, or node. Usage for metrics aggregation and visualization.
        /// </summary>
        [JsonProperty(PropertyName = "response_count", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long? ResponseCount { get; set; }
    }
}
