using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Obnevio.StructuredLogger
{
    /// <summary>
    /// Encapsulates a structured logging call and times it from construction.
    /// Use EmitEndEvent() to emit the end event with its duration and finish the wrapper.
    /// If not finished by disposal, will emit the end event automatically.
    /// Provides similar capabilties to a C++ scoped class
    /// </summary>
    public sealed class StructuredLoggingCallWrapper : IDisposable
    {
        /// <summary>
        /// Guards EmitEndEvent so a call followed by Dispose writes the end event once.
        /// </summary>
        private bool emittedEvent = false;

        private readonly Stopwatch sw = new Stopwatch();

        public StructuredLoggingCallWrapper(StructuredEvent beginEvent, StructuredEvent endEvent)
        {
            BeginEvent = beginEvent;
            EndEvent = endEvent;
            // Timing starts at construction, so work done before the wrapper is built is not part
            // of the duration.
            sw.Start();
        }

        public StructuredEvent BeginEvent { get; }

        public StructuredEvent EndEvent { get; }

        public IDictionary<string, object>? Properties { get; set; }

        public void EmitEndEvent()
        {
            if (!emittedEvent)
            {
                emittedEvent = true;
                sw.Stop();
                // The stopwatch duration replaces any duration already set on the end event.
                EndEvent.SetDuration(sw.Elapsed);
                // The end event goes to its own logger, or to the default logger if it has none.
                EndEvent.EmitEvent();
            }
        }

        public void Dispose()
        {
            EmitEndEvent();
            GC.SuppressFinalize(this);
        }
    }
}
