/*
 * Tests the Redis-backed error store and the email notifications built on it. RedisUtil keeps a
 * list of errors per repository, a set of repositories that have errors, and a distributed lock
 * per repository. RedisEmailErrorNotifications reads each repository's recipients from a
 * configuration row in a local DynamoDB table, builds an HTML mail from the stored errors and
 * posts it to an email service over HTTP. It clears the errors only after a successful send.
 * HttpClient.DefaultProxy sends that traffic to a recording listener, so requests can be inspected
 * and failures simulated. That proxy and the static notifications instance are why the class is in
 * the "Shared state" collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Microsoft.Extensions.Configuration;
using MimeKit;
using Newtonsoft.Json.Linq;
using Web.Util.Cloud.AWS;
using Xunit;

namespace IntegrationsUtil.Tests
{
    [Collection("Shared state")]
    public class RedisTests
    {
        /// <summary>
        /// Each test gets its own RedisUtil, and new repository names keep tests from seeing each
        /// other's errors.
        /// </summary>
        private readonly RedisUtil m_redis = new RedisUtil(RedisHub.Create());
        private static string NewRepo() => "iu-repo-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// Exposes the protected timer callback so a test can run one pass directly instead of
        /// waiting for the timer.
        /// </summary>
        private class TimedNotifications : RedisEmailErrorNotifications
        {
            /// <summary>
            /// Fixed sender and display name, and the configuration format matching the XML that
            /// DocuSignXml builds.
            /// </summary>
            public TimedNotifications(IRedisUtil redis, IFileLogger logger, IConfiguration configuration)
                : base(redis, logger, new DynamoDBConfigOptions(), configuration, "reply@example.com", "Integration Service", IntegrationConfigFormat.DocuSign) { }
            public void TimerPass() => OnSendTimeElapsed(null);
        }

        /// <summary>
        /// Builds a configuration row with one Recipient element per address under
        /// ErrorNotifications.
        /// </summary>
        private static string DocuSignXml(params string[] recipients) =>
            "<DocuSignConfig><ErrorNotifications><Recipients>" + string.Concat(recipients.Select(r => $"<Recipient>{r}</Recipient>")) +
            "</Recipients></ErrorNotifications></DocuSignConfig>";

        /// <summary>
        /// In-memory settings: the table to read recipients from, and the key that the
        /// Authorization assertion below finds in the basic-auth header.
        /// </summary>
        private static IConfiguration Configuration(string table) => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            { "CONFIG_TABLE_NAME", table }, { "EMAIL_MICROSERVICE_KEY", "secret-key" }
        }).Build();

        [Fact]
        public void RedisUtil_WritesReadsListsAndClearsErrorsPerRepository()
        {
            string repo = NewRepo(), other = NewRepo();
            m_redis.WriteError(new MessageClass("first", MessageLevel.Error), repo);
            m_redis.WriteError(new MessageClass("second", MessageLevel.Warning), repo);
            m_redis.WriteError(new MessageClass("elsewhere", MessageLevel.Error), other);

            // A second RedisUtil on a new hub reads the same list, so the errors live in Redis and
            // not in the writer. They come back in write order with their levels.
            var errors = new RedisUtil(RedisHub.Create()).ReadErrors(repo);
            Assert.Equal(new[] { "first", "second" }, errors.Select(e => e.Message));
            Assert.Equal(MessageLevel.Warning, errors[1].Level);
            Assert.Contains(repo, m_redis.GetAllReposWithError());

            m_redis.ClearErrors(repo);
            // Clearing removes the list entirely: ReadErrors then gives null, not an empty list.
            Assert.Null(m_redis.ReadErrors(repo));
            Assert.DoesNotContain(repo, m_redis.GetAllReposWithError());
            // The other repository's errors are untouched; they are cleared next so Redis keeps no
            // leftovers.
            Assert.Single(m_redis.ReadErrors(other));
            m_redis.ClearErrors(other);
        }

        [Fact]
        public void DistributedLock_IsRefusedToASecondHolder_UntilReleased()
        {
            string repo = NewRepo();
            using (m_redis.RetrieveRedisLock(repo))
            {
                // A second holder is refused at once with a plain Exception.
                var ex = Assert.Throws<Exception>(() => new RedisUtil(RedisHub.Create()).RetrieveRedisLock(repo));
                Assert.Equal("Lock acquire failed", ex.Message);
            }
            // After disposal the lock can be taken again and extended.
            using (var again = new RedisUtil(RedisHub.Create()).RetrieveRedisLock(repo))
            {
                Assert.True(again.Extend(new Obnevio.StorageCenter.DistributedLockOptions { LockLifeTime = TimeSpan.FromSeconds(5) }));
            }
            Assert.Throws<ArgumentNullException>(() => m_redis.RetrieveRedisLock(null));

            // A lock freed while the retries run is taken, also on the last try (about 350 ms in).
            var provider = RedisHub.Create().CreateStorageCenter().GetDistributedLockProvider(Obnevio.StorageCenter.StorageTech.Redis);
            // The key is taken directly with a 250 ms life, so the DistributedLock created next
            // gets it only after that lease ends.
            Assert.True(provider.Lock(repo, "held", new Obnevio.StorageCenter.DistributedLockOptions { LockLifeTime = TimeSpan.FromMilliseconds(250) }));
            using (new DistributedLock(provider, repo, "held", new Obnevio.StorageCenter.DistributedLockOptions { LockLifeTime = TimeSpan.FromSeconds(5) }))
            {
                // While the DistributedLock holds the key, a direct Lock on it fails; the using
                // releases it at the end.
                Assert.False(provider.Lock(repo, "held", new Obnevio.StorageCenter.DistributedLockOptions { LockLifeTime = TimeSpan.FromSeconds(5) }));
            }
        }

        [Fact]
        public void NotifyImmediate_MailsStoredErrorsToTheRecipients_AndClearsOnlyAfterASuccessfulSend()
        {
            string table = LocalDynamo.NewTable(), repo = NewRepo();
            LocalDynamo.Put(table, repo, DocuSignXml("ops@example.com", "dev@example.com"));
            var logger = new ListLogger();
            var savedProxy = HttpClient.DefaultProxy;
            using (var listener = new RecordingHttpListener())
            using (var notifications = new TimedNotifications(m_redis, logger, Configuration(table)))
            {
                // All HttpClient traffic, including the email service's fixed host, goes to the
                // listener. The old proxy is restored in finally because the setting is
                // process-wide.
                HttpClient.DefaultProxy = new WebProxy(listener.Address, true);
                try
                {
                    // The angle brackets check that the mail body HTML-escapes error text.
                    notifications.WriteErrorMessage("Import <failed>", MessageLevel.Error, repo);
                    notifications.WriteErrorMessage("Field X missing", MessageLevel.Warning, repo);

                    listener.Status = 500;
                    // A 500 reply still gives true, but the send failure is logged and both errors
                    // stay for the next attempt.
                    Assert.True(notifications.NotifyImmediate(repo, Configuration(table)));
                    Assert.Equal(2, m_redis.ReadErrors(repo).Count);
                    Assert.Contains("Error sending email", logger.All);

                    listener.Status = 200;
                    Assert.True(notifications.NotifyImmediate(repo, Configuration(table)));
                    Assert.Null(m_redis.ReadErrors(repo));
                    // With the errors cleared there is nothing to send, so the call gives false.
                    Assert.False(notifications.NotifyImmediate(repo, Configuration(table)));
                }
                finally
                {
                    HttpClient.DefaultProxy = savedProxy;
                }

                // Two posts were made, the failed one and the successful one; the third call sent
                // nothing.
                Assert.Equal(2, listener.Requests.Count);
                var (requestLine, headers, body) = listener.Requests[1];
                Assert.Equal("POST http://email.service.consul:1818/api/email/raw/send HTTP/1.1", requestLine);
                // The basic-auth user name is fixed and the password comes from the configuration
                // key.
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("WebImportServices:secret-key")), headers["Authorization"]);
                var json = JObject.Parse(body);
                Assert.Equal(new[] { "ops@example.com", "dev@example.com" }, json["toAddress"].Select(t => (string)t));
                Assert.Contains("reply@example.com", (string)json["fromAddress"]);
                // rawContent is the whole MIME message in base64; loading it lets the subject,
                // recipients and body be checked.
                var mail = MimeMessage.Load(new MemoryStream(Convert.FromBase64String((string)json["rawContent"])));
                Assert.Equal(notifications.Subject, mail.Subject);
                Assert.Equal(2, mail.To.Count);
                Assert.Contains(repo, mail.HtmlBody);
                // Errors are listed in write order with their levels, and the message text is
                // HTML-escaped.
                Assert.Contains("<li>Error: Import &lt;failed&gt;</li><li>Warning: Field X missing</li>", mail.HtmlBody);
            }
        }

        [Fact]
        public void TimerPass_MailsEveryRepositoryWithErrors_AndEmailLoggerFeedsIt()
        {
            // Clears errors left by other tests, because a timer pass mails every repository that
            // has errors.
            foreach (var stale in m_redis.GetAllReposWithError()) m_redis.ClearErrors(stale);
            string table = LocalDynamo.NewTable(), repo1 = NewRepo(), repo2 = NewRepo();
            LocalDynamo.Put(table, repo1, DocuSignXml("one@example.com"));
            LocalDynamo.Put(table, repo2, DocuSignXml("two@example.com"));
            var savedProxy = HttpClient.DefaultProxy;
            using (var listener = new RecordingHttpListener())
            using (var notifications = new TimedNotifications(m_redis, new ListLogger(), Configuration(table)))
            {
                // Creating the notifications registers it as the static Instance that EmailLogger
                // writes through; disposing clears it, as the last assertion checks.
                Assert.Same(notifications, EmailErrorNotifications.Instance);
                // EmailLogger hands messages at or above its level to the notifications instance.
                var emailLogger1 = new EmailLogger(repo1) { EmailNotificationsLevel = NotificationLevel.Warning };
                // Information is below the Warning threshold, so it is dropped.
                emailLogger1.LogMessageToEmail("just info");
                emailLogger1.LogMessageToEmail("a warning", MessageLevel.Warning);
                // An exception is stored as its message and its inner exception's message joined
                // by a newline.
                emailLogger1.LogExceptionToEmail(new Exception("outer", new Exception("inner")));
                // At e_None even an error is dropped.
                new EmailLogger(repo2) { EmailNotificationsLevel = NotificationLevel.e_None }.LogMessageToEmail("never", MessageLevel.Error);
                // An EmailLogger at its default level takes this Error when it arrives through
                // UnifiedLogger.
                new UnifiedLogger(new ListLogger(), new EmailLogger(repo2)).LogMessageToEmail("repo2 error", MessageLevel.Error);
                Assert.Equal(new[] { "a warning", "outer\ninner" }, m_redis.ReadErrors(repo1).Select(e => e.Message));
                Assert.Equal(new[] { "repo2 error" }, m_redis.ReadErrors(repo2).Select(e => e.Message));

                HttpClient.DefaultProxy = new WebProxy(listener.Address, true);
                try
                {
                    // One pass mails each repository that has errors and clears them after the
                    // send.
                    notifications.TimerPass();
                }
                finally
                {
                    HttpClient.DefaultProxy = savedProxy;
                }
                Assert.Empty(m_redis.GetAllReposWithError());
                // Takes each request's first recipient and sorts them, so the check does not
                // depend on the order in which the pass mails repositories.
                var recipients = listener.Requests.Select(r => (string)JObject.Parse(r.Body)["toAddress"][0]).OrderBy(r => r);
                Assert.Equal(new[] { "one@example.com", "two@example.com" }, recipients);
            }
            Assert.Null(EmailErrorNotifications.Instance);
        }

        [Fact]
        public void NotifyImmediate_WithoutAConfigurationRowOrRepository_GivesFalseAndKeepsTheErrors()
        {
            string table = LocalDynamo.NewTable(), repo = NewRepo();
            using (var notifications = new TimedNotifications(m_redis, new ListLogger(), Configuration(table)))
            {
                notifications.WriteErrorMessage("Import failed", MessageLevel.Error, repo);
                // The fresh table has no row for this repository, so the call gives false and
                // keeps the error; a null repository also gives false.
                Assert.False(notifications.NotifyImmediate(repo, Configuration(table)));
                Assert.False(notifications.NotifyImmediate(null, Configuration(table)));
                Assert.Single(m_redis.ReadErrors(repo));
            }
            // Removes the error the test left in Redis.
            m_redis.ClearErrors(repo);
        }
    }
}
