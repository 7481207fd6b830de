/*
 * A single shared file logger that writes through an NLog-backed Microsoft.Extensions.Logging
 * logger, with a level filter and an on/off switch in front of it. LogMessageToFile and
 * LogExceptionToFile apply both checks, while ForceLogMessageToFile skips them. All of them end in
 * WriteToFile, which maps each MessageLevel to a logging call.
 */
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using System;

namespace IntegrationsUtil
{
    public class NLogLogger : IFileLogger
    {
        public class LogMessageDetails
        {
            public MessageLevel LogLevel;
            public string SystemEventLogMessage;
            public string TextEventLogMessage;
            public DateTime EventTime;
        }

        /// <summary>
        /// Static and set by the private constructor, so every caller shares it through Instance;
        /// while it is null, WriteToFile falls back to the console.
        /// </summary>
        private static Microsoft.Extensions.Logging.ILogger s_logger;
        private static NLogLogger s_instance;
        private static Object s_locker = new Object();

        public NotificationLevel FileNotificationsLevel { get; set; } = NotificationLevel.Error;
        /// <summary>
        /// Off by default, so LogMessageToFile and LogExceptionToFile write nothing until a caller
        /// enables it.
        /// </summary>
        public bool EnableApplicationLogging { get; set; } = false;

        private NLogLogger(Microsoft.Extensions.Logging.ILogger logger)
        {
            s_logger = logger;
        }

        public static NLogLogger Instance
        {
            get
            {
                // Created once under s_locker, so every caller gets and configures the same
                // instance.
                lock (s_locker)
                {
                    if (s_instance == null)
                    {
                        var loggerProvider = new NLogLoggerProvider();
                        var logger = loggerProvider.CreateLogger(typeof(NLogLogger).FullName);
                        s_instance = new NLogLogger(logger);
                    }
                }
                return s_instance;
            }
        }

        public void ForceLogMessageToFile(string message, MessageLevel messageLevel = MessageLevel.Information)
        {
            WriteToFile(message, messageLevel);
        }

        /// <summary>
        /// The report from MessageUtils goes through the same switch and level filter as any other
        /// message.
        /// </summary>
        public void LogExceptionToFile(Exception ex, MessageLevel messageLevel = MessageLevel.Error)
        {
            var exceptionMessage = MessageUtils.ExceptionToString(ex);
            LogMessageToFile(exceptionMessage, messageLevel);
        }

        public void LogMessageToFile(string message, MessageLevel messageLevel = MessageLevel.Information)
        {
            if (EnableApplicationLogging == false)
            {
                return;
            }

            // Uses the same integer comparison as the email logger: a message is dropped when its
            // level number is above the number of FileNotificationsLevel.
            if ((int)FileNotificationsLevel < (int)messageLevel)
            {
                return;
            }

            WriteToFile(message, messageLevel);
        }

        public void WriteToFile(string message, MessageLevel messageLevel)
        {
            if (s_logger == null)
            {
                Console.WriteLine($"[{messageLevel}] {message}");
            }
            else
            {
                switch (messageLevel)
                {
                    case MessageLevel.Information:
                        s_logger.LogInformation(message);
                        break;

                    case MessageLevel.Warning:
                        s_logger.LogWarning(message);
                        break;

                    // Error is written at Critical, and any level not listed here goes to Debug.
                    case MessageLevel.Error:
                        s_logger.LogCritical(message);
                        break;

                    default:
                        s_logger.LogDebug(message);
                        break;
                }
            }
        }
    }
}
