/*
 * Declares the e-mail side of logging: a level setting plus calls that send an exception or a
 * message.
 */
using System;

namespace IntegrationsUtil
{
    public interface IEmailLogger
    {
        NotificationLevel EmailNotificationsLevel { get; set; }

        void LogExceptionToEmail(Exception ex, MessageLevel messageLevel = MessageLevel.Error);
        void LogMessageToEmail(string message, MessageLevel messageLevel = MessageLevel.Information);
    }
}
