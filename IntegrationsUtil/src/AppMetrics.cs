using App.Metrics;
using App.Metrics.Counter;
using App.Metrics.Gauge;

namespace IntegrationsUtil
{
    /// <summary>
    /// Records the service's counters and gauges through App.Metrics. The instance the host creates
    /// is published through SetAppMetrics so code outside dependency injection reaches it.
    /// </summary>
    public class AppMetrics
    {
        public const string LaserAppListenerTag = "LaserAppListener";
        public const string SuccessString = "success";
        public const string FailureString = "failure";

        private static AppMetrics s_appMetrics;
        private readonly IMetrics m_metrics;

        public AppMetrics(IMetrics metrics)
        {
            m_metrics = metrics;
        }

        public bool CloudMode { get; set; }

        public static void SetAppMetrics(AppMetrics appMetrics)
        {
            s_appMetrics = appMetrics;
        }

        public static AppMetrics GetAppMetrics()
        {
            return s_appMetrics;
        }

        public GaugeOptions CreateGaugeOptions(string name, Unit unit)
        {
            return new GaugeOptions { Name = name, MeasurementUnit = unit };
        }

        /// <summary>Sets the gauge to value.</summary>
        public void UpdateGauge(GaugeOptions options, double value)
        {
            m_metrics.Measure.Gauge.SetValue(options, value);
        }

        public CounterOptions CreateCounterOptions(string name, string unit)
        {
            return new CounterOptions { Name = name, MeasurementUnit = Unit.Custom(unit) };
        }

        /// <summary>Adds value to the counter.</summary>
        public void UpdateCounter(CounterOptions options, long value)
        {
            m_metrics.Measure.Counter.Increment(options, value);
        }
    }
}
