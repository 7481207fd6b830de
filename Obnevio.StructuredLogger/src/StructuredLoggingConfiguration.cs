using Obnevio.StructuredLogger.Filters;
using System;
using System.Collections.Generic;

namespace Obnevio.StructuredLogger
{
    /// <summary>
    /// Configures filters, initialization and notifications of a structured logger
    /// </summary>
    public class StructuredLoggingConfiguration
    {
        /// <summary>
        /// Filters applied to events written by the logger
        /// </summary>
        public List<ILogFilter> LogFilters { get; } = new List<ILogFilter>();

        /// <summary>
        /// Event raised when an event is written
        /// </summary>
        public event EventHandler<EventWrittenEventArgs>? EventWritten;

        /// <summary>
        /// Event raised when writing an event fails
        /// </summary>
        public event EventHandler<EventErrorEventArgs>? EventError;

        /// <summary>
        ///  Filter on system information
        /// </summary>
        public bool IncludeSystemLogFilter { get; set; } = false;

        /// <summary>
        /// Emits a Startup event on initialization.
        /// </summary>
        public bool EmitSystemEventOnInitialize { get; set; } = true;

        /// <summary>
        /// Freely mutable key/value store. The logger itself never reads it.
        /// </summary>
        public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();

        /// <summary>
        /// Whether the configuration has been initialized. Prevents initializing more than once
        /// </summary>
        public bool IsInitialized { get; set; } = false;


        /// <summary>
        /// Every configuration starts with the event id, correlation id and resources filters, in
        /// that order, ahead of any filter added later.
        /// </summary>
        public StructuredLoggingConfiguration()
        {
            LogFilters.Add(new EventIdFilter());
            LogFilters.Add(new CorrelationIdFilter());
            LogFilters.Add(new ResourcesFilter());
        }

        /// <summary>
        /// Fire an event and callback its success
        /// </summary>
        /// <param name="structuredEvent"></param>
        public void FireEvent(StructuredEvent structuredEvent, IStructuredLogger logger, Exception? exception=null)
        {
            // Only one of the two handlers runs for a call. A non-null exception routes the event
            // to EventError alone.
            if (exception != null)
            {
                EventError?.Invoke(this, new EventErrorEventArgs { Event = structuredEvent, Logger = logger, Error = exception });
            }
            else
            {
                EventWritten?.Invoke(this, new EventWrittenEventArgs { Event = structuredEvent, Logger = logger });
            }
        }

        /// <summary>
        /// IsInitialized is set before the Startup event is emitted. If that emission calls Init
        /// again, the check stops a second initialization and a second Startup event. There is no
        /// locking, so concurrent first calls can both initialize.
        /// </summary>
        public void Init()
        {
            if (!IsInitialized)
            {
                Initialize();
                IsInitialized = true;
                if (EmitSystemEventOnInitialize)
                {
                    EmitSystemEvent();
                }
            }
        }

        public virtual StructuredEvent EmitSystemEvent()
        {
            // The Startup event goes to the default logger that BeginEvent assigns, not
            // necessarily to the logger that owns this configuration.
            StructuredEvent structuredEvent = this.BeginEvent("Startup", StructuredEventLevel.Info, StructuredEventActionType.Event);
            structuredEvent.System = StructuredLogging.SystemData;
            structuredEvent.EmitEvent();
            return structuredEvent;
        }

        /// <summary>
        /// Filters added here come after the three default filters. Overrides should call the base
        /// method to keep the system filter option.
        /// </summary>
        protected virtual void Initialize()
        {
            if (IncludeSystemLogFilter)
            {
                LogFilters.Add(new SystemLogFilter());
            }
        }

        public class EventWrittenEventArgs : EventArgs
        {
            public StructuredEvent? Event { get; set; }

            public IStructuredLogger? Logger { get; set; }
        }

        /// <summary>
        /// Derives from EventWrittenEventArgs, so handlers written for the base type also receive
        /// the event and the logger.
        /// </summary>
        public class EventErrorEventArgs : EventWrittenEventArgs
        {
            public Exception? Error { get; set; }
        }
    }
}
