using Obnevio.StructuredLogger.DataModels;

namespace Obnevio.StructuredLogger.Filters
{
    /// <summary>
    /// Log filter that marks certain log records as originating with a special label
    /// that may be used for queries and analysis. This originating label can also be
    /// assigned specifically on the log.
    /// </summary>
    public class MarkAllForwardedRequestsAsOriginating : ILogFilter
    {
        /// <inheritdoc />
        public bool FilterEvent(StructuredEvent structuredEvent)
        {
            // Only events with a non-empty ForwardedFor value are marked; others keep any
            // originating label they already have.
            if (!string.IsNullOrEmpty(structuredEvent.NonEventData.ForwardedFor))
            {
                structuredEvent.AsOriginating();
            }

            // Returns false, so the filter marks events but does not report a rejection.
            return false;
        }

    }
}
