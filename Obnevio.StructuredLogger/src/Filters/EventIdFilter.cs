using Obnevio.StructuredLogger.DataModels;
using System;
using System.Threading;

namespace Obnevio.StructuredLogger.Filters
{
    /// <summary>
    /// Log filter used to assign uniquely generated "localEventOrder" and assign timestamp-based "id" to a log record.
    /// </summary>
    public class EventIdFilter : ILogFilter
    {
        /// <summary>
        /// Shared by every event passing through this filter instance; Interlocked keeps the
        /// numbers unique across threads.
        /// </summary>
        private long eventId = 0;
        /// <inheritdoc />
        public bool FilterEvent(StructuredEvent structuredEvent)
        {
            // A number is taken even when the event already has an id, so LocalEventOrder stays
            // strictly increasing.
            long newId = Interlocked.Increment(ref eventId);
            if (string.IsNullOrEmpty(structuredEvent.Id))
            {
                // use ISO string instead of ticks so that the data is human readable.
                structuredEvent.Id = $"{DateTime.UtcNow.ToString("o")}_{newId}";
            }
            structuredEvent.LocalEventOrder = newId;


            return false;
        }

    }
}
