/*
 * Tests the logger contexts used by the storage center. The event-handler logger raises info
 * messages, warnings and critical exceptions as events, and the context's MinLogLevel filters what
 * gets through. The pass-through context writes trimmed messages at or above its level into a
 * builder and collects exceptions in a list. The structured contexts write to
 * StructuredLogging.DefaultLogger, which is swapped for a capturing logger and restored
 * afterwards. The single-use context writes one event per call, while the multi-use one buffers
 * until EmitEvent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Obnevio.StorageCenter;
using Obnevio.StructuredLogger;
using Xunit;

namespace StorageCenter.Tests
{
    public class LoggerContextTests
    {
        /// <summary>
        /// Keeps every event in memory so the tests can inspect what was emitted.
        /// </summary>
        class CapturingLogger : IStructuredLogger
        {
            public readonly List<StructuredEvent> Events = new List<StructuredEvent>();
            public StructuredLoggingConfiguration Configuration { get; } = new StructuredLoggingConfiguration();
            public void WriteStructuredEvent(StructuredEvent structuredEvent) => Events.Add(structuredEvent);
            public void Dispose() { }
        }

        [Fact]
        public void EventHandlerLoggerRaisesTheStorageLogsAboveItsLevel()
        {
            var logger = new EventHandlerLogger();
            var infos = new List<string>();
            var warnings = new List<string>();
            Exception critical = null;
            logger.OnMessage += (s, m) => infos.Add(m);
            logger.OnErrorMessage += (s, m) => warnings.Add(m);
            logger.OnCriticalException += (s, e) => critical = e;
            var context = new StorageContext(logger);
            var center = StorageTests.Hub().CreateStorageCenter(context);
            var storage = center.GetPersistentStorage(StorageTech.Memory);

            // Creating a set logs at info level, and deleting a key that does not exist logs a
            // warning.
            storage.GetPersistedSet(StorageTests.Key("log"), new PersistentStorageOptions());
            storage.Delete(StorageTests.Key("missing"));
            Assert.Contains(infos, m => m.StartsWith("Created a new set"));
            Assert.Contains(warnings, m => m.StartsWith("Memory storage failed to remove"));

            var boom = new InvalidOperationException("boom");
            // The value factory throws; the same exception instance both reaches the caller and is
            // raised through OnCriticalException.
            Assert.Throws<InvalidOperationException>(() => center.GetReadonlyCache(StorageTech.Memory).GetOrCreate<string>("k", "a", new ReadonlyCacheOptions(), () => throw boom));
            Assert.Same(boom, critical);

            infos.Clear();
            // With the level raised to Warn, the same set creation raises no info event.
            context.MinLogLevel = LogLevel.Warn;
            storage.GetPersistedSet(StorageTests.Key("log"), new PersistentStorageOptions());
            Assert.Empty(infos);
        }

        [Fact]
        public void PassThroughContextCollectsMessagesAndExceptions()
        {
            var builder = new StringBuilder();
            var exceptions = new List<Exception>();
            var level = LogLevel.Info;
            var logger = new PassThroughLoggerContext(builder, exceptions, ref level);
            var ex = new Exception("e");

            logger.Debug("debug");
            logger.Info(" info ");
            logger.Warn(ex, "warn");
            logger.Error(ex);
            logger.Info("after");
            // Debug is below Info and is dropped, " info " is trimmed, and Error(ex) adds no line,
            // so three lines remain while ex is collected twice.
            Assert.Equal("info" + Environment.NewLine + "warn" + Environment.NewLine + "after" + Environment.NewLine, builder.ToString());
            Assert.Equal(new[] { ex, ex }, exceptions);
        }

        [Fact]
        public void StructuredContextsEmitToTheDefaultLogger()
        {
            var captured = new CapturingLogger();
            var previous = StructuredLogging.DefaultLogger;
            // The default logger is static; it is restored in finally so other tests keep the
            // previous one.
            StructuredLogging.DefaultLogger = captured;
            try
            {
                var single = new SingleUseStructuredEventLoggerContext("storage");
                single.Info("hello");
                single.Warn("careful");
                // After the level is raised to Error, the next Info is dropped, which leaves two
                // events.
                single.SetMinLoglevel(LogLevel.Error);
                single.Info("dropped");
                Assert.Equal(2, captured.Events.Count);
                Assert.Equal("storage", captured.Events[0].EventName);
                Assert.Equal("hello", captured.Events[0].Message);
                // The text passed to Warn ends up as the message of the event's exception.
                Assert.Equal("careful", captured.Events[1].Exception.Message);

                captured.Events.Clear();
                var multi = new MultiUseStructuredEventLoggerContext("batch");
                multi.Info("a");
                multi.Warn("b");
                Assert.Empty(captured.Events);
                // The two buffered messages go out as one event, "a" + "b" = "ab", at the highest
                // level seen (Warning); the buffer is then empty, so the next event has an empty
                // message, Error level and the "bad" exception.
                multi.EmitEvent();
                multi.Error(new Exception("bad"));
                multi.EmitEvent();
                Assert.Equal(2, captured.Events.Count);
                Assert.Equal("ab", captured.Events[0].Message);
                Assert.Equal(StructuredEventLevel.Warning, captured.Events[0].Level);
                Assert.Equal("", captured.Events[1].Message);
                Assert.Equal(StructuredEventLevel.Error, captured.Events[1].Level);
                Assert.Equal("bad", captured.Events[1].Exception.Message);
            }
            finally
            {
                StructuredLogging.DefaultLogger = previous;
            }
        }
    }
}
