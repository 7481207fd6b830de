using Obnevio.StructuredLogger.DataModels;
using Obnevio.StructuredLogger.Filters;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Obnevio.StructuredLogger
{
    /// <summary>
    /// Extensions to help create StructuredEvents in a factory style.
    /// For performance, use behavior structure in process code
    /// </summary>
    public static class StructuredLoggingFluentExtensions
    {
        /// <summary>
        /// Key used to store and read a StructuredEvent in a property dictionary. The "$" prefix
        /// sets it apart from ordinary property names.
        /// </summary>
        public const string StructuredEventPropertyName = "$structuredEvent";

        /// <summary>
        /// Add the mark as originating log filter
        /// </summary>
        public static IStructuredLogger MarkAllForwardedRequestsAsOriginating(this IStructuredLogger logger)
        {
            logger.Configuration.LogFilters.Add(new MarkAllForwardedRequestsAsOriginating());
            return logger;
        }

        /// <summary>
        /// A null resourceId is stored as given. Repeated calls add duplicate entries, because the
        /// list does no deduplication.
        /// </summary>
        public static StructuredEvent AddResource(this StructuredEvent structuredEvent, string? resourceId, string resourceType, string? resourceSubType = null)
        {
            if (structuredEvent.Resources == null)
            {
                structuredEvent.Resources = new List<ResourceData>();
            }

            structuredEvent.Resources.Add(new ResourceData()
            {
                ResourceId = resourceId,
                ResourceType = resourceType,
                ResourceSubType = resourceSubType
            });
            return structuredEvent;
        }

        public static StructuredEvent SetResponseSize(this StructuredEvent structuredEvent, long responseSize)
        {
            structuredEvent.Diagnostics = structuredEvent.Diagnostics ?? new DiagnosticsData();
            structuredEvent.Diagnostics.ResponseSize = responseSize;
            return structuredEvent;
        }

        /// <summary>
        /// A null dictionary is ignored. An existing entry under the same key is replaced.
        /// </summary>
        public static void AddToProperties(this IDictionary<string, object> properties, StructuredEvent structuredEvent)
        {
            if (properties != null)
            {
                properties[StructuredEventPropertyName] = structuredEvent;
            }
        }

        public static StructuredEvent? GetStructuredEvent(this IDictionary<string, object> properties)
        {
            if (properties == null)
            {
                return null;
            }

            // Returns null when the key is missing or when the stored value is not a
            // StructuredEvent.
            return properties.TryGetValue(StructuredEventPropertyName, out object? structuredEvent) ? structuredEvent as StructuredEvent : null;
        }

        /// <summary>
        /// Begins an event. You can callback fluent operations in this class. You should
        /// define a event name that describes what the event consistently for reporting purposes. Example BeginEvent("RetrieveEntry", StructuredEventLevel.Debug).WithMessage("Retrieving entry").EmitEvent();
        /// </summary>
        /// <param name="eventName">Name of the structured event. Many metric sinks rely on a consistent event naming practice</param>
        /// <param name="eventLevel"></param>
        /// <returns></returns>
        public static StructuredEvent BeginEvent(this object caller, string eventName, StructuredEventLevel eventLevel = StructuredEventLevel.Info, StructuredEventActionType eventActionType = StructuredEventActionType.Event)
        {
            // The logger is captured from DefaultLogger at this moment, so changing DefaultLogger
            // later does not redirect this event. The caller is held by a WeakReference so the
            // event does not keep it alive; WithCaller reads its type only if it is still alive.
            return new StructuredEvent
            {
                Action = eventActionType,
                EventName = eventName,
                Level = eventLevel,
                ThreadId = Thread.CurrentThread.ManagedThreadId,
                NonEventData = { LoggingCategory = $"{eventName}.{eventActionType}", Logger = StructuredLogging.DefaultLogger, OriginatingClass = new WeakReference(caller) },
            };
        }

        public static StructuredEvent BeginHttpEvent(this object caller, Uri uri, string verb = "GET", StructuredEventLevel eventLevel = StructuredEventLevel.Debug, StructuredEventActionType eventActionType = StructuredEventActionType.Begin)
        {
            return caller.BeginEvent(WellKnownEventNames.Http, eventLevel, eventActionType).WithHttpUrl(uri, verb);
        }

        /// <summary>
        /// If this event was forwarded from a call with an known operation id, you can mark that operation id as yours. This should be applicable
        /// to call chains in different systems that all share a common operation id
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <returns></returns>
        public static StructuredEvent AsOriginating(this StructuredEvent structuredEvent)
        {
            structuredEvent.Originating = true;
            return structuredEvent;
        }

        /// <summary>
        /// You can add custom data that alters your log schema. While not recommended for high speed logging,
        /// adding custom structured values can enable additional high value information. Smaller object is faster
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <returns></returns>
        public static StructuredEvent WithAppData(this StructuredEvent structuredEvent, string name, object? data)
        {
            // Replaces any earlier value under the same name. A null value is stored too and is
            // serialized as a JSON null.
            structuredEvent.Data[name] = data;
            return structuredEvent;
        }

        /// <summary>
        /// Gets and sets the dependency event operation id
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <returns></returns>
        public static StructuredEvent WithParentEvent(this StructuredEvent structuredEvent, StructuredEvent? parentEvent)
        {
            if (parentEvent != null)
            {
                // Runs before the operation section is touched, and replaces this event's customer
                // section with a copy of the parent's, when the parent has one.
                structuredEvent.WithCustomerData(parentEvent);
                structuredEvent.Operation = structuredEvent.Operation ?? new OperationData();
                structuredEvent.Operation.ParentId = parentEvent.Id;

                // Root id is taken first from the parent's root, then the parent's parent, then
                // the parent's own id. For example, a parent with id "B", no root and parent "A"
                // gives root "A".
                string rootId = string.Empty;
                if (parentEvent.Operation != null)
                {
                    // This copies the parent's start time even when that value is unset,
                    // overwriting any start time this event already had.
                    structuredEvent.Operation.StartTime = parentEvent.Operation.StartTime;
                    rootId = parentEvent.Operation.RootId;
                    if (string.IsNullOrEmpty(rootId))
                    {
                        rootId = parentEvent.Operation.ParentId;
                    }
                }

                if (string.IsNullOrEmpty(rootId))
                {
                    rootId = parentEvent.Id;
                }

                structuredEvent.Operation.RootId = rootId;
            }

            return structuredEvent;
        }

        /// <summary>
        /// Copies customer data from source to dest. Creates struct if does not exist
        /// </summary>
        /// <param name="sourceEvent"></param>
        /// <returns></returns>
        public static StructuredEvent WithCustomerData(this StructuredEvent targetEvent, StructuredEvent? sourceEvent)
        {
            if (sourceEvent != null && sourceEvent.Customer != null)
            {
                // Always a new CustomerData rather than a shared reference, so later edits to
                // either event's customer data do not affect the other.
                targetEvent.Customer = new CustomerData();
                sourceEvent.Customer.CopyTo(targetEvent.Customer);
            }
            return targetEvent;
        }

        /// <summary>
        /// Sets the standard http url and verb
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <returns></returns>
        public static StructuredEvent WithHttpUrl(this StructuredEvent structuredEvent, Uri uri, string verb = "GET")
        {
            structuredEvent.Http = structuredEvent.Http ?? new HttpData();
            structuredEvent.Http.Verb = verb;

            // Only absolute URIs expose Authority and Scheme. A relative URI keeps its original
            // text as the path and leaves any existing host and scheme untouched.
            if (uri.IsAbsoluteUri)
            {
                structuredEvent.Http.Path = uri.PathAndQuery;
                
                structuredEvent.Http.Host = uri.Authority;
                structuredEvent.Http.Scheme = uri.Scheme;
            }
            else
            {
                structuredEvent.Http.Path = uri.OriginalString;
            }

            return structuredEvent;
        }

        /// <summary>
        /// Sets the base uri on an event if the uri is valid
        /// </summary>
        public static StructuredEvent WithBaseUri(this StructuredEvent structuredEvent, Uri? baseUri)
        {
            if (baseUri != null && baseUri.IsAbsoluteUri)
            {
                structuredEvent.Http = structuredEvent.Http ?? new HttpData();
                structuredEvent.Http.Host = baseUri.Authority;
                structuredEvent.Http.Scheme = baseUri.Scheme;
            }
            return structuredEvent;
        }

        public static StructuredEvent WithResponse(this StructuredEvent structuredEvent, System.Net.HttpStatusCode statusCode)
        {
            structuredEvent.Http = structuredEvent.Http ?? new HttpData();
            structuredEvent.Http.ResponseCode = (int)statusCode;
            return structuredEvent;
        }

        public static StructuredEvent WithResponse(this StructuredEvent structuredEvent, int statusCode)
        {
            structuredEvent.Http = structuredEvent.Http ?? new HttpData();
            structuredEvent.Http.ResponseCode =  statusCode;
            return structuredEvent;
        }

        public static StructuredEvent WithMessage(this StructuredEvent structuredEvent, string message)
        {
            structuredEvent.Message = message;
            return structuredEvent;
        }

        /// <summary>
        /// Calls a callback supplying the event.
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <param name="eventCallback"></param>
        /// <returns></returns>
        public static StructuredEvent With(this StructuredEvent structuredEvent, Action<StructuredEvent>? eventCallback)
        {
            if (eventCallback != null)
            {
                eventCallback(structuredEvent);
            }
            return structuredEvent;
        }

        /// <summary>
        /// Called before emission to do last minute things like polish or finishing operations. Called before filters
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <param name="beforeEmit"></param>
        /// <returns></returns>
        public static StructuredEvent BeforeEmit(this StructuredEvent structuredEvent, Func<IStructuredLogger, StructuredEvent, bool> beforeEmit)
        {
            // Callbacks are only collected here. They are run elsewhere, before the filters.
            structuredEvent.NonEventData.BeforeEmitCallbacks.Add(beforeEmit);
            return structuredEvent;
        }

        /// <summary>
        /// Sets the exception to the first string line
        /// </summary>
        public static StructuredEvent WithError(this StructuredEvent structuredEvent, string error, StructuredEventLevel? changeLogLevelTo = null, string? type = null)
        {
            if (!string.IsNullOrEmpty(error))
            {
                // Splitting on both "\n" and "\r" with empty entries removed gives the first
                // non-blank line. For "\r\nBoom\r\nat X" the message is "Boom".
                string[] parsedError = error.Split(new string[] { "\n", "\r", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                structuredEvent.Exception = new ExceptionData()
                {
                    Message = parsedError.Length > 0 ? parsedError[0] : error,
                    Type = type
                };

                // The level is lowered only: a requested level that compares greater or equal is
                // ignored. The exception itself is recorded either way.
                if (changeLogLevelTo != null && changeLogLevelTo < structuredEvent.Level)
                {
                    structuredEvent.Level = changeLogLevelTo.Value;
                }
            }
            return structuredEvent;
        }

        /// <summary>
        /// Sets the exception message and type
        /// </summary>
        public static StructuredEvent WithException(this StructuredEvent structuredEvent, Exception? error, bool useBaseException=true, StructuredEventLevel? changeLogLevelTo=null)
        {
            if (error != null)
            {
                // note: error message may not be visible in logging backends
                if (useBaseException)
                {
                    // GetBaseException unwraps to the innermost exception, so the type and message
                    // of wrapper exceptions are not recorded.
                    error = error.GetBaseException();
                }

                structuredEvent.Exception = new ExceptionData()
                {
                    Message = error.Message,
                    Type = error.GetType().FullName
                };

                if (changeLogLevelTo != null && changeLogLevelTo < structuredEvent.Level)
                {
                    structuredEvent.Level = changeLogLevelTo.Value;
                }
            }
            return structuredEvent;
        }

        /// <summary>
        /// Adds caller information to the structured event
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <param name="force"></param>
        /// <param name="callerMethod"></param>
        /// <param name="callerLine"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static StructuredEvent WithCaller(this StructuredEvent structuredEvent, bool force = false,
            [CallerMemberName] string? callerMethod = null, [CallerLineNumber] int? callerLine = null, [CallerFilePath] string? filePath = null)
        {
            // Existing caller data is kept unless force is true.
            if (structuredEvent.Caller == null || force)
            {
                structuredEvent.Caller = new CallerData()
                {
                    FilePath = filePath,
                    Line = callerLine,
                    Method = callerMethod
                };

                // Target is read once, so a caller collected meanwhile gives null and no type.
                object target = structuredEvent.NonEventData.OriginatingClass?.Target;
                if (target != null)
                {
                    structuredEvent.Caller.Type = target.GetType().AssemblyQualifiedName;
                }
            }

            return structuredEvent;
        }

        /// <summary>
        /// Emits the event to the event's logger, or to the default logger if it has none
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <returns></returns>
        public static StructuredEvent EmitEvent(this StructuredEvent structuredEvent)
        {
            (structuredEvent.NonEventData.Logger ?? StructuredLogging.DefaultLogger).WriteStructuredEvent(structuredEvent);
            return structuredEvent;
        }

        /// <summary>
        /// Sets the duration and properly initializes the diagnostic data object
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <param name="elapsed"></param>
        /// <returns></returns>
        public static StructuredEvent SetDuration(this StructuredEvent structuredEvent, TimeSpan elapsed)
        {
            structuredEvent.Diagnostics = structuredEvent.Diagnostics ?? new DiagnosticsData();
            // TotalMilliseconds keeps the fractional part, so 1.5 ms is stored as 1.5.
            structuredEvent.Diagnostics.DurationMs = elapsed.TotalMilliseconds;
            return structuredEvent;
        }

        /// <summary>
        /// Sets the duration to now
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <returns></returns>
        public static StructuredEvent SetDuration(this StructuredEvent structuredEvent) => structuredEvent.SetDuration(DateTime.UtcNow);

        /// <summary>
        /// Sets the duration relative to structuredEvent.Timestamp until the supplied time
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <param name="time"></param>
        /// <returns></returns>
        public static StructuredEvent SetDuration(this StructuredEvent structuredEvent, DateTime time) => structuredEvent.SetDuration(time - structuredEvent.Timestamp);

        /// <summary>
        /// Overrides current settings for metrics emission in this event
        /// </summary>
        /// <param name="emitMetric">emit metrics for this event. If not specified, will emit if the event is an end operation</param>
        /// <param name="reportLocalApdex">if emit metrics true, should include local apdex. If not specified, will emit if the event is an end operation</param>
        /// <param name="reportOverallApdex">if emit metrics true, should include overall apdex. If not specified, will emit if the event is an end operation</param>
        /// <param name="reportTimer">if emit metrics true, should report timer this execution. If not specified, will emit if duration is not null/ has data</param>
        /// <returns></returns>
        public static StructuredEvent EmitAsMetric(this StructuredEvent structuredEvent, bool emitMetric = true, bool? reportTimer=null, bool? reportLocalApdex=null, bool? reportOverallApdex=null)
        {
            // Null options are stored as null, leaving the decision to whatever reads them. The
            // parameter order differs from the assignment order, so pass arguments by name.
            var nonEventData = structuredEvent.NonEventData;
            nonEventData.EmitAsMetric = emitMetric;
            nonEventData.EmitAsApdex = reportLocalApdex;
            nonEventData.EmitAsOverallApdex = reportOverallApdex;
            nonEventData.EmitAsTimer = reportTimer;
            return structuredEvent;
        }

        /// <summary>
        /// Creates a new http event as an End event
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <returns></returns>
        public static StructuredEvent ConvertToHttpResponse(this StructuredEvent structuredEvent, StructuredEventLevel eventLevel = StructuredEventLevel.Info)
        {
            // Returns a new End event with the source's EventName that shares the Http, Operation
            // and Diagnostics objects with the source, so changes to either event show on both.
            // Customer data and the other sections are not carried over.
            return new StructuredEvent()
            {
                Level = eventLevel,
                Action = StructuredEventActionType.End,
                EventName = structuredEvent.EventName,
                Timestamp = DateTime.UtcNow,
                Http = structuredEvent.Http,
                Operation = structuredEvent.Operation,
                Diagnostics = structuredEvent.Diagnostics,
                NonEventData = { Logger = structuredEvent.NonEventData.Logger },
            };
        }

        /// <summary>
        /// Calls OperationData.ParseAndAnnotateOperationIdData
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <param name="header"></param>
        /// <returns></returns>
        public static StructuredEvent WithOperationIdHeader(this StructuredEvent structuredEvent, string? header)
        {
            var opData = structuredEvent.Operation;
            // The parser may create the operation section, which is why it is taken by ref and
            // written back only when parsing succeeds.
            if(OperationData.ParseAndAnnotateOperationIdData(header, ref opData))
            {
                structuredEvent.Operation = opData;
            }

            return structuredEvent;
        }

        /// <summary>
        /// Calls OperationData.ParseAndAnnotateStartTimeHeader
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <param name="header"></param>
        /// <returns></returns>
        public static StructuredEvent WithStartTimeHeader(this StructuredEvent structuredEvent, string? header)
        {
            var opData = structuredEvent.Operation;
            if (OperationData.ParseAndAnnotateStartTimeHeader(header, ref opData))
            {
                structuredEvent.Operation = opData;
            }
            return structuredEvent;
        }

        /// <summary>
        /// Calls OperationData.ParseAndAnnotateOperationTypeHeader
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <param name="header"></param>
        /// <returns></returns>
        public static StructuredEvent WithOperationTypeHeader(this StructuredEvent structuredEvent, string? header)
        {
            var opData = structuredEvent.Operation;
            if (OperationData.ParseAndAnnotateOperationTypeHeader(header, ref opData))
            {
                structuredEvent.Operation = opData;
            }
            return structuredEvent;
        }

        /// <summary>
        /// Records the forwarded-for header data
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <param name="header"></param>
        /// <returns></returns>
        public static StructuredEvent WithForwardForHeader(this StructuredEvent structuredEvent, string? header)
        {
            if (!string.IsNullOrEmpty(header))
            {
                // An empty or null header leaves any earlier value in place rather than clearing
                // it.
                structuredEvent.NonEventData.ForwardedFor = header;
            }
            return structuredEvent;
        }

        /// <summary>
        /// Calls and annotates the captured customer via header data
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <param name="header"></param>
        /// <returns></returns>
        public static StructuredEvent WithCustomerIdHeader(this StructuredEvent structuredEvent, string? header)
        {
            var customer = structuredEvent.Customer;
            // The customer section is assigned only when parsing reports success, so a bad header
            // leaves the event's customer as it was, including null.
            if (CustomerData.ParseAndAnnotateCustomerId(header, ref customer))
            {
                structuredEvent.Customer = customer;
            }
            return structuredEvent;
        }

        /// <summary>
        /// Calls and annotates the captured customer via header data
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <param name="header"></param>
        /// <returns></returns>
        public static StructuredEvent WithTenantIdHeader(this StructuredEvent structuredEvent, string? header)
        {
            var customer = structuredEvent.Customer;
            if (CustomerData.ParseAndAnnotateTenantId(header, ref customer))
            {
                structuredEvent.Customer = customer;
            }
            return structuredEvent;
        }

        /// <summary>
        /// Calls and annotates the captured customer via header data
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <param name="header"></param>
        /// <returns></returns>
        public static StructuredEvent WithUserIdHeader(this StructuredEvent structuredEvent, string? header)
        {
            var customer = structuredEvent.Customer;
            if (CustomerData.ParseAndAnnotateUserId(header, ref customer))
            {
                structuredEvent.Customer = customer;
            }
            return structuredEvent;
        }

        /// <summary>
        /// Calls and annotates the captured customer via header data
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <param name="header"></param>
        /// <returns></returns>
        public static StructuredEvent WithUserIdGlobalHeader(this StructuredEvent structuredEvent, string? header)
        {
            var customer = structuredEvent.Customer;
            if (CustomerData.ParseAndAnnotateGlobalUserId(header, ref customer))
            {
                structuredEvent.Customer = customer;
            }
            return structuredEvent;
        }

        /// <summary>
        /// Calls and annotates the captured customer via header data
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <param name="header"></param>
        /// <returns></returns>
        public static StructuredEvent WithSessionKeyHeader(this StructuredEvent structuredEvent, string? header)
        {
            var customer = structuredEvent.Customer;
            if (CustomerData.ParseAndAnnotateSessionKey(header, ref customer))
            {
                structuredEvent.Customer = customer;
            }
            return structuredEvent;
        }

        /// <summary>
        /// Calls and annotates the correlations via header data
        /// </summary>
        /// <param name="structuredEvent"></param>
        /// <param name="headers"></param>
        /// <returns></returns>
        public static StructuredEvent WithCorrelationIdHeader(this StructuredEvent structuredEvent, string[] headers)
        {
            // The parser writes into the event directly, so unlike the single-header methods
            // nothing is assigned back here.
            CorrelationData.ParseAndAnnotateCorrelationsHeader(headers, structuredEvent);
            return structuredEvent;
        }
    }
}
