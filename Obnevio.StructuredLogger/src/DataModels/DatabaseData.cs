using Newtonsoft.Json;
using System;

namespace Obnevio.StructuredLogger.DataModels
{
    /// <summary>
    /// Represents information regarding a database event.
    /// </summary>
    public class DatabaseData
    {
        /// <summary>
        /// Name of host being connected to.
        /// </summary>
        [JsonProperty("database_host", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Host { get; set; }

        /// <summary>
        /// Name of database to which a connection is requested.
        /// </summary>
        [JsonProperty("database_name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string DatabaseName { get; set; }

        /// <summary>
        /// Username attempts to connect to the database with.
        /// </summary>
        [JsonProperty("database_user", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string DatabaseUser { get; set; }

        /// <summary>
        /// ID of connection.
        /// </summary>
        [JsonProperty("connection_id", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string ConnectionId { get; set; }

        /// <summary>
        /// Type of query in question.
        /// </summary>
        [JsonProperty("query_type", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string QueryType { get; set; }

        /// <summary>
        /// Name of query.
        /// </summary>
        [JsonProperty("query_name", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string QueryName { get; set; }
    }
}
