using Obnevio.StructuredLogger.DataModels;
using Obnevio.StructuredLogger.Internal;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;
using System.Collections.Generic;

namespace Obnevio.StructuredLogger
{
    /// <summary>
    /// Structure logs around an event. Specifically, Obnevio writes logs as jsonNET serialized properties of this class
    /// </summary>
    public class StructuredEvent
    {
        /// <summary>
        /// Defaults to the creation time in UTC, so the timestamp marks when the event object was
        /// built rather than when it is emitted. The parameterless SetDuration measures from this
        /// value.
        /// </summary>
        [JsonProperty("timestamp")]
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Serialized as the enum member name rather than its number, so renaming a
        /// StructuredEventActionType member changes the JSON that consumers read.
        /// </summary>
        [JsonProperty("action")]
        [JsonConverter(typeof(StringEnumConverter))]
        public StructuredEventActionType Action { get; set; } = StructuredEventActionType.Event;

        /// <summary>
        /// Gets and sets the event name.
        /// </summary>
        [JsonProperty("event_name")]
        public string? EventName { get; set; }

        /// <summary>
        /// Gets and sets an indicator whether the event is originating or forwarded. Forwarded events
        /// are omitted from certain reports. While indicating Originating may increase reporting speed,
        /// setting this field too liberally may impact report accuracy.
        /// </summary>
        [JsonProperty("originating")]
        public bool Originating { get; set; } = false;

        /// <summary>
        /// DefaultValueHandling.Include keeps the property in the JSON even at its default, so a
        /// null section is written as null rather than omitted, unless serializer settings drop
        /// nulls.
        /// </summary>
        [JsonProperty("operation", DefaultValueHandling = DefaultValueHandling.Include)]
        public OperationData? Operation { get; set; }

        /// <summary>
        /// Used as the parent id when another event calls WithParentEvent with this one, and as the
        /// root id when this event carries no root or parent of its own.
        /// </summary>
        [JsonProperty("event_id")]
        public string? Id { get; set; }

        /// <summary>
        /// Set by BeginEvent to the managed thread id of the creating thread, which need not be the
        /// thread that emits the event.
        /// </summary>
        [JsonProperty("thread_id", DefaultValueHandling = DefaultValueHandling.Include)]
        public int? ThreadId { get; set; }

        [JsonProperty("event_code", DefaultValueHandling = DefaultValueHandling.Include)]
        public string? Code { get; set; }

        [JsonProperty("message", DefaultValueHandling = DefaultValueHandling.Include)]
        public string? Message { get; set; }

        [JsonProperty("exception", DefaultValueHandling = DefaultValueHandling.Include)]
        public ExceptionData? Exception { get; set; }

        [JsonProperty("caller", DefaultValueHandling = DefaultValueHandling.Include)]
        public CallerData? Caller { get; set; }

        [JsonProperty("system", DefaultValueHandling = DefaultValueHandling.Include)]
        public SystemData? System { get; set; }

        [JsonProperty("repository", DefaultValueHandling = DefaultValueHandling.Include)]
        public RepositoryData? Repository { get; set; }

        [JsonProperty("customer", DefaultValueHandling = DefaultValueHandling.Include)]
        public CustomerData? Customer { get; set; }

        /// <summary>
        /// Stays null until the correlation header parser or another caller creates it, so readers
        /// must allow for a missing list.
        /// </summary>
        [JsonProperty("correlations", DefaultValueHandling = DefaultValueHandling.Include)]
        public List<CorrelationData>? Correlations { get; set; }

        [JsonProperty("resources", DefaultValueHandling = DefaultValueHandling.Include)]
        public List<ResourceData>? Resources { get; set; }

        [JsonProperty("http", DefaultValueHandling = DefaultValueHandling.Include)]
        public HttpData? Http { get; set; }

        [JsonProperty("queue", DefaultValueHandling = DefaultValueHandling.Include)]
        public QueueData? Queue { get; set; }

        [JsonProperty("database", DefaultValueHandling = DefaultValueHandling.Include)]
        public DatabaseData? Database { get; set; }

        /// <summary>
        /// Serialized as the enum name. WithError and WithException only ever lower this value,
        /// because they change it only when the requested level compares lower.
        /// </summary>
        [JsonProperty("level")]
        [JsonConverter(typeof(StringEnumConverter))]
        public StructuredEventLevel Level { get; set; } = StructuredEventLevel.Verbose;

        /// <summary>
        /// Used for event correlation only. Only inspected when running from a log file. The value
        /// acts similarly to a row id on a table
        /// </summary>
        [JsonProperty("event_order", DefaultValueHandling = DefaultValueHandling.Include)]
        public long? LocalEventOrder { get; set; }

        /// <summary>
        /// If specific strings are found in the Tags field, StructuredLogger will add metrics
        /// </summary>
        [JsonProperty("tags", DefaultValueHandling = DefaultValueHandling.Include)]
        public HashSet<string>? Tags { get; set; }

        /// <summary>
        /// Created lazily by SetDuration and SetResponseSize, so a null value means neither was
        /// called.
        /// </summary>
        [JsonProperty("diagnostics", DefaultValueHandling = DefaultValueHandling.Include)]
        public DiagnosticsData? Diagnostics { get; set; }

        
        /// <summary>
        /// Additional tags collected as strongly typed object. Will be spilled to top level json
        /// </summary>
        [JsonExtensionData(WriteData = true)]
        public Dictionary<string, object> Data { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Non-event levl data that goes to the IStructuredLogger and whether to send metrics on this event
        /// </summary>
        [JsonIgnore]
        public StructuredEventNonEventData NonEventData { get; } = new StructuredEventNonEventData();
    }
}
