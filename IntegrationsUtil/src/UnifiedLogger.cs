/*
 * Presents one logger over a file logger and an optional email logger, forwarding each setting and
 * call to the matching one. It applies no filtering of its own; level checks and the
 * application-logging switch belong to the wrapped loggers.
 */
using System;

namespace IntegrationsUtil
{
    public class UnifiedLogger : ILogger
    {
        private IFileLogger m_eventLogger;
        private IEmailLogger m_emailLogger;

        /// <summary>
        /// emailLogger may be omitted; in that case LogMessageToEmail does nothing.
        /// </summary>
        public UnifiedLogger(IFileLogger eventLogger, IEmailLogger emailLogger = null)
        {
            m_eventLogger = eventLogger;
            m_emailLogger = emailLogger;
        }

        /// <summary>
        /// Reads and writes the wrapped email logger's property directly; no copy is kept here.
        /// </summary>
        public NotificationLevel EmailNotificationsLevel
        {
            get
            {
                return m_emailLogger.EmailNotificationsLevel;
            }
            set
            {
                m_emailLogger.EmailNotificationsLevel = value;
            }
        }

        public NotificationLevel FileNotificationsLevel
        {
            get
            {
                return m_eventLogger.FileNotificationsLevel;
            }
            set
            {
                m_eventLogger.FileNotificationsLevel = value;
            }
        }

        public bool EnableApplicationLogging
        {
            get
            {
                return m_eventLogger.EnableApplicationLogging;
            }
            set
            {
                m_eventLogger.EnableApplicationLogging = value;
            }
        }

        public void ForceLogMessageToFile(string message, MessageLevel messageLevel = MessageLevel.Information)
        {
            m_eventLogger.ForceLogMessageToFile(message, messageLevel);
        }

        public void LogExceptionToEmail(Exception ex, MessageLevel messageLevel = MessageLevel.Error)
        {
            m_emailLogger.LogExceptionToEmail(ex, messageLevel);
        }

        public void LogExceptionToFile(Exception ex, MessageLevel messageLevel = MessageLevel.Error)
        {
            m_eventLogger.LogExceptionToFile(ex, messageLevel);
        }

        public void LogMessageToEmail(string message, MessageLevel messageLevel = MessageLevel.Information)
        {
            if (m_emailLogger != null)
            {
                m_emailLogger.LogMessageToEmail(message, messageLevel);
            }
        }

        /// <summary>
        /// MetadataHelper logs each skipped field through both this method and LogMessageToEmail,
        /// so one warning reaches both channels.
        /// </summary>
        public void LogMessageToFile(string message, MessageLevel messageLevel = MessageLevel.Information)
        {
            m_eventLogger.LogMessageToFile(message, messageLevel);
        }
    }
}
