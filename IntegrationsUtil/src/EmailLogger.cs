/*
 * Formats messages and exception chains and passes on those that clear EmailNotificationsLevel to
 * the shared EmailErrorNotifications instance. Each message is tagged with the repository id given
 * at construction.
 */
using System;

namespace IntegrationsUtil
{
    public class EmailLogger : IEmailLogger
    {
        private readonly string m_repositoryId;

        public NotificationLevel EmailNotificationsLevel { get; set; }

        public EmailLogger(string repositoryId)
        {
            m_repositoryId = repositoryId;
        }

        public void LogExceptionToEmail(Exception ex, MessageLevel messageLevel = MessageLevel.Error)
        {
            string messageBody = GetExceptionMessage(ex, true);
            LogMessageToEmail(messageBody, messageLevel);
        }

        /// <summary>
        /// Joins the message of ex and of each inner exception with newline characters, outermost
        /// first; for example, an outer message A wrapping B gives A, a newline, then B. A null
        /// exception gives an empty string.
        /// </summary>
        private static string GetExceptionMessage(Exception ex, bool recursive = true)
        {
            if (ex == null)
            {
                return "";
            }
            else if (!recursive || ex.InnerException == null)
            {
                return ex.Message;
            }
            else
            {
                return string.Format("{0}\n{1}", ex.Message, GetExceptionMessage(ex.InnerException, true));
            }
        }

        public void LogMessageToEmail(string message, MessageLevel messageLevel = MessageLevel.Information)
        {
            // Drops the message when its level, compared as an integer, is above the configured
            // level.
            if ((int)EmailNotificationsLevel < (int)messageLevel)
            {
                return;
            }

            // When no EmailErrorNotifications instance exists, the message is silently dropped.
            EmailErrorNotifications.Instance?.WriteErrorMessage(message, messageLevel, m_repositoryId);
        }
    }
}
