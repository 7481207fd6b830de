using Obnevio.StructuredLogger.DataModels;
using System.Collections.Generic;

namespace Obnevio.StructuredLogger.Filters
{
    /// <summary>
    /// Log filter used to limit the # of resources that will be logged.
    /// </summary>
    public class ResourcesFilter : ILogFilter
    {
        /// <summary>
        /// Maximum # of resources that will be logged.
        /// </summary>
        public int MaxResources { get; set; } = 5;

        /// <inheritdoc />
        public bool FilterEvent(StructuredEvent structuredEvent)
        {
            // Keeps only the newest MaxResources entries. For example, with 8 entries and a
            // maximum of 5, indices 3 to 7 are kept.
            if (structuredEvent.Resources != null && structuredEvent.Resources.Count > MaxResources)
            {
                List<ResourceData> last = new List<ResourceData>();
                for (int i = structuredEvent.Resources.Count - MaxResources; i < structuredEvent.Resources.Count; i++)
                {
                    last.Add(structuredEvent.Resources[i]);
                }
                structuredEvent.Resources = last;
            }

            // Returns false, so the filter only trims the list and does not report a rejection.
            return false;
        }

    }
}
