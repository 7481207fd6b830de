/*
 * Declares file logging with a level and an on/off switch; the forced write skips both settings.
 */
using System;

namespace IntegrationsUtil
{
    public interface IFileLogger
    {
        /// <summary>
        /// The value e_None lets no message through.
        /// </summary>
        NotificationLevel FileNotificationsLevel { get; set; }
        bool EnableApplicationLogging { get; set; }

        /// <summary>Writes the message whatever the level and enable settings.</summary>
        void ForceLogMessageToFile(string message, MessageLevel messageLevel = MessageLevel.Information);
        void LogExceptionToFile(Exception ex, MessageLevel messageLevel = MessageLevel.Error);
        void LogMessageToFile(string message, MessageLevel messageLevel = MessageLevel.Information);
    }
}
