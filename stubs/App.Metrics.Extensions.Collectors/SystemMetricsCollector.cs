// Stands in for App.Metrics.Extensions.Collectors (not served for App.Metrics 3.2.0): a hosted
// service that records the process's memory, threads and garbage collections as App.Metrics gauges.
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using App.Metrics;
using App.Metrics.Gauge;
using Microsoft.Extensions.Hosting;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class SystemMetricsCollectorServiceCollectionExtensions
    {
        public static IServiceCollection AddAppMetricsSystemMetricsCollector(this IServiceCollection services)
        {
            return services.AddHostedService<SystemMetricsCollector>();
        }
    }

    /// <summary>Updates the gauges of context "System" at start and every ten seconds.</summary>
    internal class SystemMetricsCollector : IHostedService, IDisposable
    {
        private readonly IMetrics metrics;
        private Timer timer;

        public SystemMetricsCollector(IMetrics metrics)
        {
            this.metrics = metrics;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            timer = new Timer(_ => Collect(), null, TimeSpan.Zero, TimeSpan.FromSeconds(10));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            timer?.Change(Timeout.Infinite, Timeout.Infinite);
            return Task.CompletedTask;
        }

        public void Dispose() => timer?.Dispose();

        private void Set(string name, Unit unit, double value)
        {
            metrics.Measure.Gauge.SetValue(new GaugeOptions { Context = "System", Name = name, MeasurementUnit = unit }, value);
        }

        private void Collect()
        {
            using (var process = Process.GetCurrentProcess())
            {
                Set("process_working_set", Unit.Bytes, process.WorkingSet64);
                Set("process_threads", Unit.Threads, process.Threads.Count);
            }
            Set("gc_heap_size", Unit.Bytes, GC.GetTotalMemory(false));
            Set("gc_gen0_collections", Unit.Items, GC.CollectionCount(0));
        }
    }
}
