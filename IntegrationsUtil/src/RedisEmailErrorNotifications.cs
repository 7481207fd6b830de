using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using Web.Util.Cloud.AWS;
using static IntegrationsUtil.EmailMicroserviceMessage;

namespace IntegrationsUtil
{
    /// <summary>
    /// Keeps error messages per repository in Redis and, on a timer, emails them to the
    /// repository's recipients. A repository's errors stay in Redis until a send succeeds, so a
    /// failed send is tried again on a later tick.
    /// </summary>
    public class RedisEmailErrorNotifications : EmailErrorNotifications
    {
        private IRedisUtil RedisUtil;
        private Timer? SendTimer;
        private IntegrationConfigFormat ConfigFormat;
        private DynamoDBConfigOptions DynamoDbConfiguration;

        /// <summary>
        /// 0 or 1 based on whether sendTimerCallback is currently running
        /// Use Interlocked to retrieve.
        /// </summary>
        private int sendTimerCallbackRunning = 0;

        /// <summary>
        /// Creates an instance of the RedisEmailErrorNotifications class which is used to track error messages and send them to email recipients.
        /// Use this overload when you plan to call WriteErrorMessage yourself with repositoryId overload.
        /// </summary>
        /// <param name="redisUtil">The Redis helper used to store, read and clear the error messages of each repository.</param>
        /// <param name="logger">The file logger object for logging exceptions.</param>
        /// <param name="dynamoDbConfig">This is the DynamoDB configuration settings</param>
        /// <param name="configuration">The program configuration.</param>
        /// <param name="replyEmail">The email address to reply to on the notification email.</param>
        /// <param name="replyDisplayEmail">The display name of the email address to reply to on the notification email.</param>
        /// <param name="configFormat">The configuration format used to look up the notification recipients.</param>
        /// <param name="sendInterval">The send interval between email alerts in milliseconds.</param>
        public RedisEmailErrorNotifications(
            IRedisUtil redisUtil,
            IFileLogger logger,
            DynamoDBConfigOptions dynamoDbConfig,
            IConfiguration configuration,
            string replyEmail, string replyDisplayEmail,
            IntegrationConfigFormat configFormat,
            int sendInterval = 900000/*15min*/ ) : base(logger, configuration)
        {
            SendInterval = sendInterval;
            ReplyEmail = replyEmail;
            ReplyDisplayName = replyDisplayEmail;
            DynamoDbConfiguration = dynamoDbConfig;
            RedisUtil = redisUtil;
            ConfigFormat = configFormat;
            // The timer is created only when the setting is exactly "true" (ordinal comparison).
            // Any other value, including "True" or a missing key, leaves SendTimer null, and
            // nothing is sent on a schedule.
            if (configuration["NOTIFY_EMAILS_ENABLED"] == "true")
            {
                // The first tick comes 30000 ms after construction, then every sendInterval ms
                // (default 900000, 15 minutes). Callbacks run on thread-pool threads and can
                // overlap when a pass outlasts the interval; OnSendTimeElapsed guards against
                // that.
                SendTimer = new Timer(OnSendTimeElapsed, null, 30000, sendInterval);
            }
        }

        /// <summary>
        /// Writes the error message to Redis for the given repository while holding the repository's Redis lock.
        /// </summary>
        /// <param name="msg">Error message to write</param>
        /// <param name="msgLevel">Message level/severity of the message</param>
        /// <param name="repositoryId">Repository ID for which the error occured.</param>
        public override void WriteErrorMessage(string msg, MessageLevel msgLevel = MessageLevel.Warning, string repositoryId = null)
        {
            try
            {
                // This is the same per-repository lock NotifyImmediate holds across read, send and
                // clear. Without it, an error written between ReadErrors and ClearErrors would be
                // cleared without ever being mailed.
                using (RedisUtil.RetrieveRedisLock(repositoryId))
                {
                    RedisUtil.WriteError(new MessageClass(msg, msgLevel), repositoryId);
                }
            }
            catch (Exception ex)
            {
                // Failed to write to Redis. Most likely because Redis is not available on this VM. 
                // Log error message to local log file.
                EventLogger.LogExceptionToFile(ex, MessageLevel.Error);
            }
        }

        /// <summary>
        /// "Send" email by sending an HTTP request to email microservice
        /// </summary>
        /// <param name="message">Message to send via email</param>
        protected override void Send(System.Net.Mail.MailMessage message)
        {
            // The mail goes out as the whole MIME message, base64-encoded, together with the
            // sender and the recipient list, serialized as JSON.
            RawEmail request = new()
            {
                fromAddress = message.From.ToString(),
                toAddress = message.To.Select(a => a.ToString()).ToList(),
            };
            using (MemoryStream memoryStream = MailConverter.RawMessage(message))
            {
                string rawEmail = Convert.ToBase64String(memoryStream.ToArray());
                request.rawContent = rawEmail;
                using (var httpClient = new HttpClient())
                {
                    using (var httpRequestMessage = new HttpRequestMessage(new HttpMethod("POST"), "http://email.service.consul:1818/api/email/raw/send"))
                    {
                        EventLogger.ForceLogMessageToFile(string.Format("SendMicroserviceEmail. Email size: {0}", rawEmail.Length), MessageLevel.Information);

                        string EmailMicroserviceKey = GetEmailMicroserviceKey();
                        // Basic authentication header: base64 of "user:key", with the key read
                        // from EMAIL_MICROSERVICE_KEY on every send.
                        string authorization = Convert.ToBase64String(Encoding.ASCII.GetBytes("WebImportServices:" + EmailMicroserviceKey));
                        httpRequestMessage.Headers.TryAddWithoutValidation("Authorization", "Basic " + authorization);

                        httpRequestMessage.Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");

                        // Blocks on the async call because Send is synchronous. It runs on the
                        // timer's thread-pool thread.
                        var response = httpClient.SendAsync(httpRequestMessage).GetAwaiter().GetResult();
                        EventLogger.ForceLogMessageToFile(string.Format("request sent to microservice, response status code = {0}", response.StatusCode), MessageLevel.Information);
                        // Failures while reading or logging the response body are swallowed, so
                        // the exception below is always thrown. NotifyImmediate relies on that
                        // exception to keep the errors in Redis.
                        if (!response.IsSuccessStatusCode)
                        {
                            try
                            {
                                string responseBodyContent = "<unknown>";
                                try
                                {
                                    responseBodyContent = response.Content!.ReadAsStringAsync().GetAwaiter().GetResult();
                                }
                                catch (Exception ex)
                                {
                                    EventLogger.LogExceptionToFile(ex, MessageLevel.Error);
                                }

                                EventLogger.ForceLogMessageToFile(string.Format("Error sending email. Response code: {0}, Response body: {1}", response.StatusCode, responseBodyContent), MessageLevel.Information);

                            }
                            catch (Exception ex)
                            {
                                EventLogger.LogExceptionToFile(ex, MessageLevel.Error);
                            }

                            throw new Exception("Error sending email");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handler for the SendInterval elapsed event
        /// </summary>
        protected void OnSendTimeElapsed(Object? unused)
        {
            // Enabled is checked here and before each repository, so turning it off stops the pass
            // before the next email.
            if (Enabled == false)
            {
                return;
            }

            // Exchange returns the previous value, so only the caller that changes 0 to 1 runs the
            // pass. An overlapping tick returns at once; its work is skipped, not queued.
            if (Interlocked.Exchange(ref sendTimerCallbackRunning, 1) == 0)
            {
                try
                {
                    // Get repository ids with errors from Redis
                    try
                    {
                        // An exception from any repository other than a failed send (recipient
                        // lookup, reading errors) ends the whole pass. The remaining repositories
                        // wait for the next tick.
                        var reposWithError = RedisUtil.GetAllReposWithError();

                        foreach (var repoName in reposWithError)
                        {
                            if (Enabled == false)
                            {
                                break;
                            }
                            NotifyImmediate(repoName, ProgramConfiguration);
                        }
                    }
                    catch (Exception ex)
                    {
                        EventLogger.LogExceptionToFile(ex, MessageLevel.Error);
                    }
                }
                finally
                {
                    // Reset in finally; a flag left at 1 would make every later tick return
                    // without sending.
                    Interlocked.Exchange(ref sendTimerCallbackRunning, 0);
                }
            }
        }

        /// <summary>
        /// Mails the stored errors of one repository now. Returns false when disabled, when
        /// repositoryId is null, when no recipient list is found, or when nothing is stored.
        /// Returns true once a send was attempted, even if it failed.
        /// </summary>
        public bool NotifyImmediate(string repositoryId, IConfiguration configuration)
        {
            if (Enabled == false || repositoryId == null)
            {
                return false;
            }

            using (RedisUtil.RetrieveRedisLock(repositoryId))
            {
                // The cast requires a List<string>; any other IEnumerable throws
                // InvalidCastException. A null result passes through the cast.
                var recipients = (List<string>)GetNotificationRecipients(repositoryId, configuration);
                if (recipients == null)
                {
                    return false;
                }

                //Read errors from Redis
                List<MessageClass>? errors = RedisUtil.ReadErrors(repositoryId);
                // if there are no errors then return false
                if (errors == null || errors.Count == 0)
                {
                    return false;
                }

                // convert list of errors to string
                StringBuilder msgBody = new();
                // compose message body starting with the header
                msgBody.Append(string.Format(BodyHeader, string.Empty, repositoryId));
                // add the error body
                msgBody.Append(BuildMessageInnerBody(errors!));
                // append the footer
                msgBody.Append(BodyFooter);

                //Send email
                using (var message = new System.Net.Mail.MailMessage())
                {
                    message.From = new System.Net.Mail.MailAddress(ReplyEmail, ReplyDisplayName);
                    
                    foreach (var recipient in recipients)
                    {
                        if (string.IsNullOrEmpty(recipient))
                        {
                            continue;
                        }
                        message.To.Add(new System.Net.Mail.MailAddress(recipient));
                    }
                    message.IsBodyHtml = true; ;
                    message.Subject = Subject;
                    message.SubjectEncoding = System.Text.Encoding.UTF8;
                    message.Body = msgBody.ToString();
                    try
                    {
                        Send(message);
                        // Clear errors in Redis only if email is successfully sent
                        // Otherwise, attempt to sent email after next  SendInterval
                        RedisUtil.ClearErrors(repositoryId);
                    }
                    catch (Exception ex)
                    {
                        // A failed send is logged and swallowed: errors stay in Redis for the next
                        // interval, and the caller still gets true.
                        EventLogger.LogExceptionToFile(ex, MessageLevel.Error);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Only the DocuSign format has a recipient lookup. For any other format this returns null,
        /// nothing is mailed, and that repository's errors keep accumulating in Redis.
        /// </summary>
        private IEnumerable<string> GetNotificationRecipients(string repositoryId, IConfiguration configuration)
        {
            if (ConfigFormat == IntegrationConfigFormat.DocuSign)
            {
                string configTableName = configuration["CONFIG_TABLE_NAME"];
                // Recipients come from the repository's configuration in the DynamoDB table named
                // by CONFIG_TABLE_NAME.
                var dynamoXml = new DynamoXmlConfig<Web.Util.Cloud.DocuSignConfig>(EventLogger, new Web.Util.Cloud.DocuSignDynamo(configTableName), repositoryId, TimeSpan.FromMinutes(5), "~/Config/", "Config.xml", configuration, false);
                // A repository with no configuration row, or one without ErrorNotifications, has
                // no recipients.
                return dynamoXml.ConfigData?.ErrorNotifications?.Recipients;
            }
            else
            {
                return null;
            }
        }

        private string GetEmailMicroserviceKey()
        {
            return ProgramConfiguration["EMAIL_MICROSERVICE_KEY"];
        }

        /// <summary>
        /// Timer.Dispose does not wait for a callback already running, so a pass in progress may
        /// still finish after this returns.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            SendTimer?.Dispose();
            SendTimer = null;
        }
    }
}
