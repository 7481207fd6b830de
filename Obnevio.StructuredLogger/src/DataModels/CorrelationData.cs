using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Obnevio.StructuredLogger.DataModels
{
    /// <summary>
    /// Represents correlations data,
    /// including correlation Id and optionally type and source.
    /// </summary>
    public class CorrelationData
    {
        /// <summary>
        /// The <see cref="CorrelationData"/> Id.
        /// </summary>
        [JsonProperty("correlation_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Id { get; set; }

        /// <summary>
        /// The <see cref="CorrelationData"/> Type
        /// </summary>
        [JsonProperty("correlation_type", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Type { get; set; }

        /// <summary>
        /// The <see cref="CorrelationData"/> Source
        /// </summary>
        [JsonProperty("correlation_source", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Source { get; set; }

        /// <summary>
        /// Given an array of headers, will append an aggregated CorrelationId
        /// structure to a structured event
        /// </summary>
        /// <param name="headers">the http headers</param>
        /// <param name="structuredEvent">structured event to append to.</param>
        public static void ParseAndAnnotateCorrelationsHeader(string[] headers, StructuredEvent structuredEvent)
        {
            // A null or empty header array leaves Correlations untouched, so it may stay null.
            if (headers == null || headers.Length == 0)
            {
                return;
            }

            foreach (string header in headers)
            {
                // Each header has the form "id;type;source", with missing or empty parts left null,
                // so "a;;b" gives Id "a" and Source "b".
                string[] headerParts = header.Split(new char[] { ';' });

                // A header made only of separators still adds a correlation, with all fields null.
                CorrelationData correlation = new CorrelationData();
                if (headerParts.Length >= 1 && headerParts[0].Length > 0)
                {
                    correlation.Id = headerParts[0];
                }

                if (headerParts.Length >= 2 && headerParts[1].Length > 0)
                {
                    correlation.Type = headerParts[1];
                }

                if (headerParts.Length >= 3 && headerParts[2].Length > 0)
                {
                    correlation.Source = headerParts[2];
                }

                // The list is created lazily so that events with no correlations serialize without
                // the field.
                if (structuredEvent.Correlations == null)
                {
                    structuredEvent.Correlations = new List<CorrelationData>();
                }
                structuredEvent.Correlations.Add(correlation);
            }
        }
    }
}
