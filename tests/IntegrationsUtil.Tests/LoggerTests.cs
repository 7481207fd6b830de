/*
 * Tests NLogLogger against an in-memory NLog target and UnifiedLogger, which passes file calls to
 * one logger and email calls to another. The NLog test replaces the global LogManager
 * configuration and uses the shared NLogLogger.Instance. That is why the class belongs to the
 * "Shared state" collection, which xUnit runs apart from other classes in that collection.
 */
using System;
using System.Linq;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace IntegrationsUtil.Tests
{
    [Collection("Shared state")]
    public class LoggerTests
    {
        private static MemoryTarget UseMemoryTarget()
        {
            // Only level and message are rendered, so each line is compared as one short string.
            var target = new MemoryTarget { Layout = "${level}|${message}" };
            var config = new LoggingConfiguration();
            config.AddRuleForAllLevels(target);
            LogManager.Configuration = config;
            return target;
        }

        [Fact]
        public void NLogLogger_PassesOrDropsByLevelAndEnableFlag()
        {
            var target = UseMemoryTarget();
            var logger = NLogLogger.Instance;
            logger.EnableApplicationLogging = false;
            logger.FileNotificationsLevel = NotificationLevel.COMPLETE;
            // Dropped, because application logging is off.
            logger.LogMessageToFile("off", MessageLevel.Error);
            // A forced message passes despite the switch, so it is the first line recorded.
            logger.ForceLogMessageToFile("forced", MessageLevel.Warning);

            logger.EnableApplicationLogging = true;
            // At a Warning threshold, Error and Warning pass while Information and COMPLETE are
            // dropped.
            logger.FileNotificationsLevel = NotificationLevel.Warning;
            logger.LogMessageToFile("err", MessageLevel.Error);
            logger.LogMessageToFile("warn", MessageLevel.Warning);
            logger.LogMessageToFile("info", MessageLevel.Information);
            logger.LogMessageToFile("complete", MessageLevel.COMPLETE);
            logger.LogExceptionToFile(new Exception("boom"));

            logger.FileNotificationsLevel = NotificationLevel.e_None;
            logger.LogMessageToFile("none", MessageLevel.Error);

            var logs = target.Logs.ToList();
            // An Error message is written at NLog's Fatal level and a Warning at Warn.
            Assert.Equal(new[] { "Warn|forced", "Fatal|err", "Warn|warn" }, logs.Take(3));
            // The exception makes the fourth and last line; the e_None call adds nothing.
            Assert.Equal(4, logs.Count);
            Assert.StartsWith("Fatal|Exception encountered", logs[3]);
            Assert.Contains("Message: boom", logs[3]);
        }

        [Fact]
        public void UnifiedLogger_HandsOnToBothLoggers_AndWithoutEmailLoggerDropsMail()
        {
            var file = new ListLogger { FileNotificationsLevel = NotificationLevel.Warning };
            var email = new ListLogger();
            var unified = new UnifiedLogger(file, email);
            unified.LogMessageToFile("f");
            unified.ForceLogMessageToFile("forced", MessageLevel.Error);
            unified.LogMessageToEmail("m", MessageLevel.Warning);
            unified.EmailNotificationsLevel = NotificationLevel.Error;
            // The unified logger reports the file logger's level.
            Assert.Equal(NotificationLevel.Warning, unified.FileNotificationsLevel);
            Assert.Equal(new[] { "file|Information|f", "force|Error|forced" }, file.Lines);
            Assert.Equal(new[] { "email|Warning|m" }, email.Lines);
            // Setting the email level on the unified logger sets it on the email logger.
            Assert.Equal(NotificationLevel.Error, email.EmailNotificationsLevel);

            var fileOnly = new UnifiedLogger(file);
            // Without an email logger, a mail message is dropped without an error and file logging
            // keeps working.
            fileOnly.LogMessageToEmail("dropped");
            fileOnly.LogMessageToFile("kept");
            Assert.Equal("file|Information|kept", file.Lines.Last());
        }
    }
}
