using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Mail;
using System.Text;

namespace IntegrationsUtil
{
    /// <summary>
    /// Collects error messages and mails them to the people in charge. The instance last created is
    /// reachable through Instance, so EmailLogger can hand messages to it.
    /// </summary>
    public abstract class EmailErrorNotifications : IDisposable
    {
        public static EmailErrorNotifications Instance { get; private set; }

        public IFileLogger EventLogger { get; }
        public IConfiguration ProgramConfiguration { get; }
        public int SendInterval { get; set; }
        public string ReplyEmail { get; set; }
        public string ReplyDisplayName { get; set; }
        public bool Enabled { get; set; } = true;
        public string Subject { get; set; } = "Error notification";

        /// <summary>
        /// {0}: text put before the list, {1}: the repository id.
        /// </summary>
        public string BodyHeader { get; set; } = "<html><body>{0}<p>The following errors occurred for repository {1}:</p><ul>";
        public string BodyFooter { get; set; } = "</ul></body></html>";

        protected EmailErrorNotifications(IFileLogger logger, IConfiguration configuration)
        {
            EventLogger = logger;
            ProgramConfiguration = configuration;
            Instance = this;
        }

        /// <summary>
        /// One HTML list item per message, e.g. "&lt;li&gt;Error: text&lt;/li&gt;".
        /// </summary>
        public string BuildMessageInnerBody(List<MessageClass> messages)
        {
            var body = new StringBuilder();
            foreach (var message in messages)
            {
                body.AppendFormat("<li>{0}: {1}</li>", message.Level, WebUtility.HtmlEncode(message.Message).Replace("\n", "<br/>"));
            }
            return body.ToString();
        }

        public abstract void WriteErrorMessage(string msg, MessageLevel msgLevel = MessageLevel.Warning, string repositoryId = null);

        protected abstract void Send(MailMessage message);

        public virtual void Dispose()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
