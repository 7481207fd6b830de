namespace Obnevio.StructuredLogger
{
    /// <summary>
    /// Represents the action performed by the current structured event.
    /// </summary>
    public enum StructuredEventActionType
    {
        /// <summary>
        /// A request to perform an action
        /// </summary>
        Begin,

        /// <summary>
        /// A completion event indicating the end of the action
        /// </summary>
        End,

        /// <summary>
        /// A structured event that does not have a start or end action
        /// </summary>
        Event,

        /// <summary>
        /// An event that signifies a point of interest the code has arrived at during the course of an action
        /// </summary>
        Checkpoint,

        /// <summary>
        /// Unknown event type
        /// </summary>
        Unknown
    }

    /// <summary>
    /// Represents the verbosity level of the current structured event.
    /// </summary>
    public enum StructuredEventLevel
    {
        /// <summary>
        /// Represents a critical failure that requires immediate attention
        /// </summary>
        Critical,

        /// <summary>
        /// Represents a failure that typically is due to a user error
        /// </summary>
        Error,

        /// <summary>
        /// Represents a potential issue that requires monitoring
        /// </summary>
        Warning,

        /// <summary>
        /// Represents diagnostic information that describes the high-level progress of the application during normal, healthy operation
        /// </summary>
        Info,

        /// <summary>
        /// Represents diagnostic information that is more detailed than <see cref="StructuredEventLevel.Info"/>, and may be helpful when attempting to reproduce a problem
        /// </summary>
        Debug,

        /// <summary>
        /// Represents diagnostic information that is designed to follow every step and decision point on the code path. These messages may generate a very high volume of log events
        /// </summary>
        Trace,

        /// <summary>
        /// Represents the noisiest level, rarely (or never) enabled for a production application
        /// </summary>
        Verbose
    }

    /// <summary>
    /// The well known event Names used by Structured Logger
    /// </summary>
    public static class WellKnownEventNames
    {

        /// <summary>
        /// Represents a http call
        /// </summary>
        public const string Http = "http";

        /// <summary>
        /// Represents a database operation
        /// </summary>
        public const string Database = "database";

        /// <summary>
        /// Represents a queue operation
        /// </summary>
        public const string Queue = "queue";

        /// <summary>
        /// Represents a generic request to start a unit of work. This can also represent an incoming request to a service.
        /// </summary>
        public const string Request = "request";

        /// <summary>
        /// Represents a generic unit of work, for example a database call
        /// </summary>
        public const string Operation = "operation";
    }
}
