// Stands in for App.Metrics.Formatters.Prometheus (whose served version fits only App.Metrics 1.x):
// output formatters that write the counters and gauges of an App.Metrics 3.2.0 snapshot in
// Prometheus' text format and in its delimited protobuf format, and the builder calls that add them.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Metrics.Formatters;
using ProtoBuf;

namespace App.Metrics.Formatters.Prometheus
{
    public static class PrometheusFormattersBuilderExtensions
    {
        public static IMetricsBuilder AsPrometheusPlainText(this IMetricsOutputFormattingBuilder builder) => builder.Using(new MetricsPrometheusTextOutputFormatter());

        public static IMetricsBuilder AsPrometheusProtobuf(this IMetricsOutputFormattingBuilder builder) => builder.Using(new MetricsPrometheusProtobufOutputFormatter());
    }

    /// <summary>One sample of a metric family: labels and value.</summary>
    internal class Sample
    {
        public Dictionary<string, string> Labels;
        public double Value;
    }

    /// <summary>The counters and gauges of a snapshot grouped by Prometheus name.</summary>
    internal static class PrometheusFamilies
    {
        public static string Name(string context, string name)
        {
            var sb = new StringBuilder();
            foreach (char c in (context + "_" + name).ToLowerInvariant())
                sb.Append(char.IsAsciiLetterOrDigit(c) || c == '_' || c == ':' ? c : '_');
            return sb.ToString();
        }

        private static Dictionary<string, string> Labels(MetricTags tags)
        {
            var labels = new Dictionary<string, string>();
            for (int i = 0; tags.Keys != null && i < tags.Keys.Length; i++)
                labels[Name("", tags.Keys[i]).TrimStart('_')] = tags.Values[i];
            return labels;
        }

        /// <summary>Name, help (the App.Metrics name), type (counter or gauge) and samples of each family, in snapshot order.</summary>
        public static List<(string name, string help, bool counter, List<Sample> samples)> Of(MetricsDataValueSource data)
        {
            var families = new List<(string name, string help, bool counter, List<Sample> samples)>();
            void Add(string context, string metric, bool counter, MetricTags tags, double value)
            {
                string name = Name(context, metric);
                var family = families.FirstOrDefault(f => f.name == name);
                if (family.name == null) families.Add(family = (name, context + "." + metric, counter, new List<Sample>()));
                family.samples.Add(new Sample { Labels = Labels(tags), Value = value });
            }
            // Only counters and gauges are read here, so the snapshot's meters, histograms, timers
            // and apdex scores never reach either formatter of this stub, whereas the App.Metrics
            // Prometheus formatters write those kinds of metric as well.
            foreach (var context in data.Contexts)
            {
                foreach (var counter in context.Counters)
                    Add(context.Context, counter.IsMultidimensional ? counter.MultidimensionalName : counter.Name, true, counter.Tags, counter.Value.Count);
                foreach (var gauge in context.Gauges)
                    Add(context.Context, gauge.IsMultidimensional ? gauge.MultidimensionalName : gauge.Name, false, gauge.Tags, gauge.Value);
            }
            return families;
        }
    }

    /// <summary>Prometheus text exposition format 0.0.4.</summary>
    public class MetricsPrometheusTextOutputFormatter : IMetricsOutputFormatter
    {
        public MetricsMediaTypeValue MediaType => new MetricsMediaTypeValue("text", "vnd.appmetrics.metrics.prometheus", "v1", "plain; version=0.0.4");

        public MetricFields MetricFields { get; set; }

        public async Task WriteAsync(Stream output, MetricsDataValueSource metricsData, CancellationToken cancellationToken = default)
        {
            var text = new StringBuilder();
            foreach (var (name, help, counter, samples) in PrometheusFamilies.Of(metricsData))
            {
                text.Append("# HELP ").Append(name).Append(' ').Append(help).Append('\n');
                text.Append("# TYPE ").Append(name).Append(counter ? " counter\n" : " gauge\n");
                foreach (var sample in samples)
                {
                    text.Append(name);
                    if (sample.Labels.Count > 0)
                        text.Append('{').Append(string.Join(",", sample.Labels.Select(l => l.Key + "=\"" + l.Value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\""))).Append('}');
                    text.Append(' ').Append(sample.Value.ToString("R", CultureInfo.InvariantCulture)).Append('\n');
                }
            }
            var bytes = Encoding.UTF8.GetBytes(text.ToString());
            await output.WriteAsync(bytes, 0, bytes.Length, cancellationToken);
        }
    }

    /// <summary>
    /// Prometheus protobuf format: io.prometheus.client.MetricFamily messages, each preceded by
    /// its length as a varint.
    /// </summary>
    public class MetricsPrometheusProtobufOutputFormatter : IMetricsOutputFormatter
    {
        public MetricsMediaTypeValue MediaType => new MetricsMediaTypeValue("application", "vnd.appmetrics.metrics.prometheus", "v1", "vnd.google.protobuf; proto=io.prometheus.client.MetricFamily; encoding=delimited");

        public MetricFields MetricFields { get; set; }

        public Task WriteAsync(Stream output, MetricsDataValueSource metricsData, CancellationToken cancellationToken = default)
        {
            var buffer = new MemoryStream();
            foreach (var (name, help, counter, samples) in PrometheusFamilies.Of(metricsData))
            {
                var family = new MetricFamily { Name = name, Help = help, Type = counter ? 0 : 1 };
                foreach (var sample in samples)
                {
                    var metric = new Metric { Label = sample.Labels.Select(l => new LabelPair { Name = l.Key, Value = l.Value }).ToList() };
                    if (counter) metric.Counter = new ValueMessage { Value = sample.Value };
                    else metric.Gauge = new ValueMessage { Value = sample.Value };
                    family.Metric.Add(metric);
                }
                Serializer.SerializeWithLengthPrefix(buffer, family, PrefixStyle.Base128, 0);
            }
            buffer.Position = 0;
            return buffer.CopyToAsync(output, cancellationToken);
        }
    }

    [ProtoContract]
    public class MetricFamily
    {
        [ProtoMember(1)] public string Name { get; set; }
        [ProtoMember(2)] public string Help { get; set; }
        /// <summary>MetricType: 0 COUNTER, 1 GAUGE.</summary>
        [ProtoMember(3)] public int Type { get; set; }
        [ProtoMember(4)] public List<Metric> Metric { get; set; } = new List<Metric>();
    }

    [ProtoContract]
    public class Metric
    {
        [ProtoMember(1)] public List<LabelPair> Label { get; set; } = new List<LabelPair>();
        [ProtoMember(2)] public ValueMessage Gauge { get; set; }
        [ProtoMember(3)] public ValueMessage Counter { get; set; }
    }

    [ProtoContract]
    public class LabelPair
    {
        [ProtoMember(1)] public string Name { get; set; }
        [ProtoMember(2)] public string Value { get; set; }
    }

    /// <summary>The Gauge and Counter messages: one double value.</summary>
    [ProtoContract]
    public class ValueMessage
    {
        [ProtoMember(1)] public double Value { get; set; }
    }
}
