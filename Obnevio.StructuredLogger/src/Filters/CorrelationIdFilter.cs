using Obnevio.StructuredLogger.DataModels;
using System.Collections.Generic;

namespace Obnevio.StructuredLogger.Filters
{
    /// <summary>
    /// Log filter used to limit the # of correlations that will be logged.
    /// </summary>
    public class CorrelationIdFilter : ILogFilter
    {
        /// <summary>
        /// Maximum # of correlations that will be logged.
        /// </summary>
        public int MaxCorrelations { get; set; } = 5;

        /// <inheritdoc />
        public bool FilterEvent(StructuredEvent structuredEvent)
        {
            // Keeps only the newest MaxCorrelations entries. For example, with 7 entries and a
            // maximum of 5, indices 2 to 6 are kept. A list at or under the limit is left as the
            // same instance.
            if (structuredEvent.Correlations != null && structuredEvent.Correlations.Count > MaxCorrelations)
            {
                List<CorrelationData> last = new List<CorrelationData>();
                for (int i = structuredEvent.Correlations.Count - MaxCorrelations; i < structuredEvent.Correlations.Count; i++)
                {
                    last.Add(structuredEvent.Correlations[i]);
                }
                structuredEvent.Correlations = last;
            }
            // Returns false, so the filter only trims the list and does not report a rejection.
            return false;
        }

    }
}
