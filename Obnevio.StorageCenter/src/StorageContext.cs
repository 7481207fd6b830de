/*
 * Holds per-session settings for storage operations (logger, session id, application name, minimum
 * log level and retry policy) and raises performance events to subscribers.
 */
using Obnevio.StorageCenter.Util;
using Polly;
using System;

namespace Obnevio.StorageCenter
{
    public class StorageContext : IStorageContext
    {
        private LogLevel minLogLevel;

        public ILoggerContext Logger
        {
            get;
            private set;
        }

        public string SessionID
        {
            get; set;
        }

        public string ApplicationName
        {
            get; set;
        }

        public LogLevel MinLogLevel
        {
            get
            {
                return minLogLevel;
            }

            // Setting the level also pushes it to the current logger, so Logger must be non-null
            // here.
            set
            {
                minLogLevel = value;
                Logger.SetMinLoglevel(minLogLevel);
            }
        }



        /// <summary>
        /// Starts as the no-op retry backoff policy until a caller assigns another.
        /// </summary>
        public Policy RetryBackoffPolicy { get; set; } = NoopRetryBackoffPolicy.Policy;

        public StorageContext(ILoggerContext logger)
        {
            this.Logger = logger;
        }

        /// <summary>
        /// Used by StorageHub and StorageCenter when no context is given; logs through an
        /// EventHandlerLogger.
        /// </summary>
        internal StorageContext()
        {
            this.Logger = new EventHandlerLogger();
        }

        public void SwitchLogger(ILoggerContext logger)
        {
            this.Logger = logger;
        }

        public event EventHandler<PerformanceEvent> OnPerformanceLoggerMessage;

        public bool IsPerformanceMonitoringEnabled => OnPerformanceLoggerMessage != null;

        public void PerformanceEventOccurred(PerformanceEvent evt)
        {
            // Does nothing for a null event or when no handler is subscribed.
            if (OnPerformanceLoggerMessage != null && evt != null)
            {
                OnPerformanceLoggerMessage(this, evt);
            }
        }
    }
}
