using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Obnevio.StructuredLogger.Internal
{
    /// <summary>
    /// This data is outside the scope of the event schema, and is used for internal
    /// analysis of what, how, and when DIAL log events get emitted.
    /// This is exposed for the sake of testing and should not be used in code. This data is ignored for
    /// serialization/deserialization.
    /// </summary>
    public class StructuredEventNonEventData
    {
        /// <summary>
        /// Log category for the ilogger instance
        /// </summary>
        [JsonIgnore]
        public string LoggingCategory { get; set; } = "StructuredLogging.Event";

        /// <summary>
        /// The originating class
        /// </summary>
        [JsonIgnore]
        public WeakReference OriginatingClass { get; set; }

        /// <summary>
        /// The logger created from this event
        /// </summary>
        [JsonIgnore]
        public IStructuredLogger Logger { get; set; }

        /// <summary>
        /// A list of callbacks to be called before an emit happens.
        /// </summary>
        [JsonIgnore]
        public List<Func<IStructuredLogger, StructuredEvent, bool>> BeforeEmitCallbacks { get; } =
            new List<Func<IStructuredLogger, StructuredEvent, bool>>();

        /// <summary>
        /// Whether or not the event gets emitted as a metric in addition to the regular
        /// event emit.
        /// </summary>
        [JsonIgnore]
        public bool EmitAsMetric { get; set; }

        /// <summary>
        /// Whether or not the event gets emitted as a metric in addition to the regular
        /// event emit.
        /// </summary>
        [JsonIgnore]
        public bool? EmitAsApdex { get; set; }

        /// <summary>
        /// Whether or not the event gets emitted as a metric in addition to the regular
        /// event emit. Adds frontend overall apdex tag to the metric if set.
        /// </summary>
        [JsonIgnore]
        public bool? EmitAsOverallApdex { get; set; }

        /// <summary>
        /// Whether or not the event gets emitted as a metric in addition to the regular
        /// event emit.
        /// </summary>
        [JsonIgnore]
        public bool? EmitAsTimer { get; set; }

        /// <summary>
        /// was this request originating from a servlet?
        /// </summary>
        [JsonIgnore]
        public string ForwardedFor { get; set; }
    }
}
