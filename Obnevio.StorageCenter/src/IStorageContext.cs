using Obnevio.StorageCenter.Util;
using Polly;
using System;

namespace Obnevio.StorageCenter
{
    /// <summary>
    /// Represents Interface for context needed for storage.
    /// </summary>
    public interface IStorageContext
    {
        /// <summary>
        /// Gets and sets the minimum log level to write to log.
        /// </summary>
        LogLevel MinLogLevel { get; set; }

        /// <summary>
        /// Gets the logger.
        /// </summary>
        ILoggerContext Logger { get; }

        /// <summary>
        /// Gets and sets current session id.
        /// </summary>
        string SessionID { get; set; }

        /// <summary>
        /// Gets and sets current application name.
        /// </summary>
        string ApplicationName { get; set; }

        /// <summary>
        /// Adds handler to subscribe to performance logged events.
        /// </summary>
        event EventHandler<PerformanceEvent> OnPerformanceLoggerMessage;

        /// <summary>
        /// Returns true if there are any subscribers listening to performance logger messages, otherwise false. Can be used to event args that are more expensive to create.
        /// </summary>
        bool IsPerformanceMonitoringEnabled { get; }

        /// <summary>
        /// Emits an event to all subscribers to the performance logger.
        /// </summary>
        /// <param name="evt">The performance event to broadcast.</param>
        void PerformanceEventOccurred(PerformanceEvent evt);

        /// <summary>
        /// Switch to another logger in the middle of a session.
        /// </summary>
        /// <param name="logger">New logger to log message to.</param>
        void SwitchLogger(ILoggerContext logger);

        /// <summary>
        /// Gets or Sets the Policy in which retries should follow. Defaults to a no-op retry backoff policy
        /// </summary>
        Policy RetryBackoffPolicy { get; set; }
    }
}
