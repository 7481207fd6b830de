/*
 * Configures the ASP.NET Core services and request pipeline for the receiver: MVC controllers with
 * antiforgery validation, NLog logging, App Metrics, synchronous I/O and static files. All routes
 * are served under the /laserappreceiver path base. Metrics endpoints and a health gauge are set
 * up before controller routing.
 */
using System;
using System.Diagnostics;
using System.IO;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using NLog.Extensions.Logging;

using App.Metrics;
using App.Metrics.AspNetCore.Endpoints;


using LaserAppListener.Filters;
using LaserAppListener.Helper;
using IntegrationsUtil;

namespace LaserAppListener
{
    public class Startup
    {

        public Startup()
        {
            Console.WriteLine("Startup constructor");
        }

        public static IConfiguration Configuration
        {
            get; set;
        }

        // For more information on how to configure your application, visit https://go.microsoft.com/fwlink/?LinkID=398940
        public void ConfigureServices(IServiceCollection services)
        {
            // Ignoring because embedded content is needed and not at risk of xss
#pragma warning disable CA5396
            services.AddControllers();
            // Adds AutoValidateAntiforgeryToken as a global filter, so unsafe methods such as POST
            // must carry a valid antiforgery token, while GET, HEAD, OPTIONS and TRACE are exempt.
            services.AddControllersWithViews(options => options.Filters.Add(new Microsoft.AspNetCore.Mvc.AutoValidateAntiforgeryTokenAttribute()));
#pragma warning restore CA5396

            // Registered in the container so these filter attributes can be resolved per request
            // as service filters.
            services.AddScoped<LogExceptionFilterAttribute>();
            services.AddScoped<ThrottleAttribute>();
            services.AddLogging(loggingBuilder =>
            {
                // Removing the default providers leaves NLog as the only sink; a Trace minimum
                // passes every message on to NLog, whose own rules decide what is written.
                loggingBuilder.ClearProviders();
                loggingBuilder.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Trace);
                loggingBuilder.AddNLog();
            });

            // Scoped here; Main resolves one instance at startup and keeps it in
            // Program.DirectoryHelper.
            services.AddScoped<DirectoryHelper>();

            var metricsOptions = new MetricsOptions()
            {
                ReportingEnabled = true,
                Enabled = true,
                DefaultContextLabel = IntegrationsUtil.AppMetrics.LaserAppListenerTag
            };

            var builder = new MetricsBuilder()
                .Configuration.Configure(metricsOptions);


            services
                .AddMetrics(builder)
                .AddAppMetricsSystemMetricsCollector().AddSingleton<IntegrationsUtil.AppMetrics>();


            // Kestrel allows synchronous I/O in both modes; the IIS server option is set only
            // outside cloud mode.
            if (Program.Mode != Program.ApplicationMode.Cloud){
                services.Configure<Microsoft.AspNetCore.Builder.IISServerOptions>(options =>
                {
                    options.AllowSynchronousIO = true;
                });
                services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(options =>
                {
                    options.AllowSynchronousIO = true;
                });
            }
            else {
                services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(options =>
                {
                    options.AllowSynchronousIO = true;
                });
            }
                
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            // Must come before routing: a request to /laserappreceiver/ReceivePDF is matched as
            // /ReceivePDF, and generated URLs get the prefix back.
            app.UsePathBase("/laserappreceiver");

            app.UseRouting();

            app.UseMetricsAllEndpoints();

            IntegrationsUtil.AppMetrics appMetrics = app.ApplicationServices.GetService<IntegrationsUtil.AppMetrics>();

            appMetrics.CloudMode = Program.Mode == Program.ApplicationMode.Cloud;

            // Publishes a healthy gauge value of 1 once the pipeline is configured.
            appMetrics.UpdateGauge(appMetrics.CreateGaugeOptions("healthy", App.Metrics.Unit.None), 1);

            IntegrationsUtil.AppMetrics.SetAppMetrics(appMetrics);

            app.UseEndpoints(endpoints =>
            {

                // With action defaulting to ReceivePDFPost, /ReceivePDF and
                // /ReceivePDF/ReceivePDFPost reach the same action.
                endpoints.MapControllerRoute("DefaultApi", "{controller}/{action}", new { action = "ReceivePDFPost" });

                endpoints.MapControllers();

            });

            // Applies the same Unix app-subfolder rule as DirectoryHelper.
            string platformDirRoot = (Program.Configuration["Platform"] == PlatformID.Unix.ToString()) ? Path.Combine(env.ContentRootPath, "app") : env.ContentRootPath;

            // Placed after UseEndpoints, so only requests that no endpoint matched reach it. Files
            // under Static are served at /Content, and ExclusionFilters.None turns off the default
            // skipping of hidden, system and dot-prefixed files.
            app.UseStaticFiles(new StaticFileOptions
            {   
                FileProvider = new PhysicalFileProvider(Path.Combine(platformDirRoot, "Static"), ExclusionFilters.None),
                           RequestPath = new PathString("/Content")
            });
        }
    }
}
