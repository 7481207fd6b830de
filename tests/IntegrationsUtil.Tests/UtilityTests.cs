/*
 * Tests IntegrationsUtil helpers: SingleComputationLock, the Lock wrappers over
 * ReaderWriterLockSlim, LimitedInputStream and AppMetrics over App.Metrics. The lock test makes
 * its second attempt through OnOtherThread. ReaderWriterLockSlim counts holders per thread, and
 * without recursion allowed, a second entry on the same thread throws instead of waiting or
 * failing.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App.Metrics;
using Xunit;

namespace IntegrationsUtil.Tests
{
    public class UtilityTests
    {
        [Fact]
        public void SingleComputationLock_RunsTheWriteOnce_WhileOthersWaitForIt()
        {
            var computation = new SingleComputationLock();
            string value = null;
            int writes = 0;
            // Eight parallel callers pass a check that is true once value is set, plus a write
            // that sleeps 100 ms. Exactly one write must run, and the other callers must come back
            // after it with the value set.
            Parallel.For(0, 8, _ => computation.Synchronize(
                () => value != null,
                () => { Interlocked.Increment(ref writes); Thread.Sleep(100); value = "done"; }));
            Assert.Equal(1, writes);
            Assert.Equal("done", value);
        }

        private static T OnOtherThread<T>(Func<T> work)
        {
            T result = default;
            // result is written on the new thread and read after Join, which orders the write
            // before the read.
            var thread = new Thread(() => result = work());
            thread.Start();
            thread.Join();
            return result;
        }

        [Fact]
        public void Lock_HoldsUntilDisposed_ReadersShareAndWritersExclude()
        {
            var rw = new ReaderWriterLockSlim();
            using (Lock.GetReaderLock(rw))
            {
                // The test thread and the other thread each hold a read lock, so CurrentReadCount
                // is 2 while both are held.
                Assert.Equal(2, OnOtherThread(() => { using (Lock.GetReaderLock(rw)) return rw.CurrentReadCount; }));
                // TryEnterWriteLock(0) fails at once while any reader holds the lock.
                Assert.False(OnOtherThread(() => rw.TryEnterWriteLock(0)));
            }
            using (Lock.GetUpgradeableReaderLock(rw))
            {
                Assert.True(rw.IsUpgradeableReadLockHeld);
            }
            using (Lock.GetWriterLock(rw))
            {
                Assert.True(rw.IsWriteLockHeld);
                // While the writer holds the lock, another thread can't even take a read lock.
                Assert.False(OnOtherThread(() => rw.TryEnterReadLock(0)));
            }
            // No mode is still held once the using blocks end, so disposing each wrapper released
            // its lock.
            Assert.False(rw.IsWriteLockHeld || rw.IsReadLockHeld || rw.IsUpgradeableReadLockHeld);
        }

        [Fact]
        public void LimitedInputStream_EndsAfterMaxBytes_AndDisposesTheInnerStream()
        {
            var inner = new MemoryStream(Enumerable.Range(0, 100).Select(i => (byte)i).ToArray());
            var copy = new MemoryStream();
            using (var limited = new LimitedInputStream(inner, 30))
            {
                // With 7-byte chunks the copy takes 7 + 7 + 7 + 7 = 28 bytes and then only 2 more.
                // It must stop at exactly 30, though 7 doesn't divide 30.
                limited.CopyTo(copy, 7);
                Assert.Equal(30, limited.Position);
            }
            Assert.Equal(Enumerable.Range(0, 30).Select(i => (byte)i), copy.ToArray());
            // Disposing the limited stream closed the inner MemoryStream, whose CanRead is then
            // false.
            Assert.False(inner.CanRead);
            // A limit of 0 gives end of stream on the first Read, although 5 bytes are there.
            Assert.Equal(0, new LimitedInputStream(new MemoryStream(new byte[5]), 0).Read(new byte[5], 0, 5));
        }

        [Fact]
        public void AppMetrics_RecordsCountersAndGauges()
        {
            var metrics = new MetricsBuilder().Build();
            var appMetrics = new AppMetrics(metrics);
            // The name is built from SuccessString, and the assert below expects that constant to
            // be "success".
            var calls = appMetrics.CreateCounterOptions($"ReceivePDF-{AppMetrics.SuccessString}", Unit.Calls.ToString());
            appMetrics.UpdateCounter(calls, 1);
            // Counter updates add up: 1 + 2 = 3.
            appMetrics.UpdateCounter(calls, 2);
            appMetrics.UpdateGauge(appMetrics.CreateGaugeOptions("healthy", Unit.None), 1);
            // Both gauge options use the name "healthy", so they update one gauge, and the later
            // 0.5 replaces 1.
            appMetrics.UpdateGauge(appMetrics.CreateGaugeOptions("healthy", Unit.None), 0.5);

            // Single() holds because one counter and one gauge were made, all in the default
            // context.
            var context = metrics.Snapshot.Get().Contexts.Single();
            var counter = context.Counters.Single();
            Assert.StartsWith("ReceivePDF-success", counter.Name);
            Assert.Equal(3, counter.Value.Count);
            Assert.Equal(Unit.Calls.ToString(), counter.Unit.ToString());
            Assert.Equal(0.5, context.Gauges.Single().Value);
        }
    }
}
