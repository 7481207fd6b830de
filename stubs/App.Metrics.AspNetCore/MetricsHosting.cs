// Stands in for App.Metrics.AspNetCore (not served for App.Metrics 3.2.0): registers an
// App.Metrics 3.2.0 metrics root with the host, counts the web requests by status code, and serves
// the metrics snapshot at /metrics and /metrics-text through the configured output formatters.
using System;
using System.Linq;
using App.Metrics;
using App.Metrics.AspNetCore;
using App.Metrics.AspNetCore.Endpoints;
using App.Metrics.Counter;
using App.Metrics.Formatters;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace App.Metrics.AspNetCore.Endpoints
{
    public class MetricsEndpointsOptions
    {
        /// <summary>Formatter of /metrics; null takes the metrics root's default formatter.</summary>
        public IMetricsOutputFormatter MetricsEndpointOutputFormatter { get; set; }

        /// <summary>Formatter of /metrics-text; null takes the metrics root's default formatter.</summary>
        public IMetricsOutputFormatter MetricsTextEndpointOutputFormatter { get; set; }

        public bool MetricsEndpointEnabled { get; set; } = true;

        public bool MetricsTextEndpointEnabled { get; set; } = true;
    }
}

namespace App.Metrics.AspNetCore
{
    public class MetricsWebHostOptions
    {
        public Action<MetricsEndpointsOptions> EndpointOptions { get; set; } = options => { };
    }

    public static class MetricsHostBuilderExtensions
    {
        /// <summary>Makes the given root the IMetrics and IMetricsRoot of the host's services.</summary>
        public static IHostBuilder ConfigureMetrics(this IHostBuilder hostBuilder, IMetricsRoot metrics)
        {
            return hostBuilder.ConfigureServices(services => services.AddSingleton(metrics).AddSingleton<IMetrics>(metrics));
        }

        /// <summary>Counts every request in the counter http_requests, tagged with the response status code.</summary>
        public static IHostBuilder UseMetricsWebTracking(this IHostBuilder hostBuilder)
        {
            return hostBuilder.ConfigureServices(services => services.AddTransient<IStartupFilter, WebTrackingStartupFilter>());
        }

        public static IHostBuilder UseMetrics(this IHostBuilder hostBuilder, Action<MetricsWebHostOptions> setupAction)
        {
            var options = new MetricsWebHostOptions();
            setupAction(options);
            return hostBuilder.ConfigureServices(services => services.Configure(options.EndpointOptions));
        }

        /// <summary>Endpoint formatters left unset fall back to the metrics root's default formatter.</summary>
        public static IHostBuilder UseMetricsEndpoints(this IHostBuilder hostBuilder)
        {
            return hostBuilder.ConfigureServices(services => services.AddSingleton<IPostConfigureOptions<MetricsEndpointsOptions>>(provider =>
                new PostConfigureOptions<MetricsEndpointsOptions>(Options.DefaultName, options =>
                {
                    var root = provider.GetRequiredService<IMetricsRoot>();
                    options.MetricsEndpointOutputFormatter ??= root.DefaultOutputMetricsFormatter;
                    options.MetricsTextEndpointOutputFormatter ??= root.DefaultOutputMetricsFormatter;
                })));
        }

        private class WebTrackingStartupFilter : IStartupFilter
        {
            private static readonly CounterOptions RequestCounter = new CounterOptions { Context = "Application.HttpRequests", Name = "http_requests", MeasurementUnit = Unit.Requests };

            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
            {
                return app =>
                {
                    app.Use(async (context, nextMiddleware) =>
                    {
                        // A request whose exception passes through is answered 500 by the server.
                        string status = "500";
                        try
                        {
                            await nextMiddleware();
                            status = context.Response.StatusCode.ToString();
                        }
                        finally
                        {
                            var metrics = context.RequestServices.GetRequiredService<IMetrics>();
                            metrics.Measure.Counter.Increment(RequestCounter, new MetricTags("status", status));
                        }
                    });
                    next(app);
                };
            }
        }
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class MetricsServiceCollectionExtensions
    {
        /// <summary>Builds the metrics root and makes it the IMetrics and IMetricsRoot of the services.</summary>
        public static IServiceCollection AddMetrics(this IServiceCollection services, IMetricsBuilder builder)
        {
            IMetricsRoot metrics = builder.Build();
            return services.AddSingleton(metrics).AddSingleton<IMetrics>(metrics);
        }
    }
}

namespace Microsoft.AspNetCore.Builder
{
    public static class MetricsEndpointsApplicationBuilderExtensions
    {
        /// <summary>
        /// Serves the current snapshot of the services' metrics root at /metrics and /metrics-text,
        /// each only when enabled in MetricsEndpointsOptions.
        /// </summary>
        public static IApplicationBuilder UseMetricsAllEndpoints(this IApplicationBuilder app)
        {
            var options = app.ApplicationServices.GetRequiredService<IOptions<MetricsEndpointsOptions>>().Value;
            if (options.MetricsEndpointEnabled) Map(app, "/metrics", options.MetricsEndpointOutputFormatter);
            if (options.MetricsTextEndpointEnabled) Map(app, "/metrics-text", options.MetricsTextEndpointOutputFormatter);
            return app;
        }

        private static void Map(IApplicationBuilder app, string path, IMetricsOutputFormatter formatter)
        {
            app.Map(path, branch => branch.Run(async context =>
            {
                var metrics = context.RequestServices.GetRequiredService<IMetricsRoot>();
                context.Response.ContentType = formatter.MediaType.ContentType;
                await formatter.WriteAsync(context.Response.Body, metrics.Snapshot.Get(), context.RequestAborted);
            }));
        }
    }
}
