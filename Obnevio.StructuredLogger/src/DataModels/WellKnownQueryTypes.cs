using System.Diagnostics.CodeAnalysis;

namespace Obnevio.StructuredLogger.DataModels
{
    /// <summary>
    /// The well known query types for Database Events
    /// </summary>
    public static class WellKnownQueryTypes
    {
        /// <summary>
        /// Represents a select query
        /// </summary>
        public const string Select = "select";

        /// <summary>
        /// Represents an update query
        /// </summary>
        public const string Update = "update";

        /// <summary>
        /// Represents an insert query
        /// </summary>
        public const string Insert = "insert";

        /// <summary>
        /// Represents a delete query
        /// </summary>
        public const string Delete = "delete";
    }
}
