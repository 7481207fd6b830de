/*
 * Entry point that builds configuration, picks cloud or on-premises mode, then builds and runs the
 * ASP.NET Core host with Prometheus metrics and prepares the shared logger and live configuration.
 * Main must set Configuration and Mode before CreateHostBuilder, which reads both. It must also
 * resolve DirectoryHelper before ApplicationStart, because Globals.LiveConfigInstance and the path
 * getters at the bottom read it. In on-premises or local-config mode, SetupLiveConfig subscribes
 * to Config.xml reloads and rebuilds the shared repository session when login settings change.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using NLog;
using NLog.Web;

using App.Metrics;
using App.Metrics.AspNetCore;
using App.Metrics.Formatters.Prometheus;

using Obnevio.RepositoryAccess;
using Web.Util.Cloud;
using IntegrationsUtil;
using LaserAppListener.Helper;

namespace LaserAppListener
{
    public static class Program
    {
        private static CancellationTokenSource cts;
        private enum ExitCode : int
        {
            Success = 0,
            Error = 1,
        }

        public enum ApplicationMode
        {
            Cloud,
            OnPremises
        }

        /// <summary>
        /// Null until ApplicationStart assigns it; both Globals classes return this value as their
        /// Logger.
        /// </summary>
        public static IntegrationsUtil.ILogger Logger { get; private set; }
        public static IMetricsRoot Metrics { get; set; }
        public static IConfiguration Configuration { get; set; }
        public static DirectoryHelper DirectoryHelper { get; set; }

        /// <summary>
        /// Reads MaxRequestBodySize on every access: a missing or non-numeric value keeps the
        /// default 104857600 bytes (100 × 1024 × 1024), while "5000000" gives 5000000.
        /// </summary>
        public static int MaxRequestBodySize
        {
            get
            {
                string size = Configuration["MaxRequestBodySize"];
                int maxRequestBodySize = 104857600; // 100 megabytes
                if (!string.IsNullOrEmpty(size))
                {
                    if (int.TryParse(size, out int parsed))
                        maxRequestBodySize = parsed;
                }

                return maxRequestBodySize;
            }
        }

        private static ApplicationMode m_applicationMode;
        public static ApplicationMode Mode
        {
            get { return m_applicationMode; }
            set { m_applicationMode = value; }
        }

        internal static string AppNamePrefix
        { get { return "YOUR_APP_NAME_PREFIX"; } }

        internal static string ACSApplicationKey
        { get { return "YOUR_ACS_APPLICATION_KEY"; } }

        public const string LogPathLinux = @"/var/log";
        public const string LogPathWindows = @"c:\ProgramData\Obnevio\WebImportServices\LaserAppReceiver\";
        public const string LaserAppConsulEndpoint = "receiver.service.example";
        public static string connectionString = "";

        public static int Main(string[] args)
        {
            try
            {
                // Registers the os_path layout renderer before nlog.config is loaded, so the
                // config can use it to pick the Linux or Windows log folder.
                NLog.LogManager.Setup().SetupExtensions(s => s.RegisterLayoutRenderer("os_path", (logevent) =>
                Environment.OSVersion.Platform == PlatformID.Unix ? LogPathLinux : LogPathWindows
                ));
                NLogBuilder.ConfigureNLog("nlog.config");

                // Later sources override earlier ones: appsettings.json, then all environment
                // variables, then those starting with LASERAPP_RECEIVER, whose prefix is removed
                // from the key, so LASERAPP_RECEIVERport overrides port.
                var builder = new ConfigurationBuilder()
                     .SetBasePath(Directory.GetCurrentDirectory())
                     .AddJsonFile("appsettings.json", optional: true)
                     .AddEnvironmentVariables()
                     .AddEnvironmentVariables(prefix: "LASERAPP_RECEIVER");

                Configuration = builder.Build();

                // Written into configuration so DirectoryHelper and Startup can compare it with
                // PlatformID.Unix.ToString().
                Configuration["Platform"] = Environment.OSVersion.Platform.ToString();

                // Only the exact string "true" selects cloud mode; any other value, or no value,
                // means on premises.
                m_applicationMode = Configuration["RUNNING_IN_CLOUD"] == "true" ? ApplicationMode.Cloud : ApplicationMode.OnPremises;

                var host = CreateHostBuilder(args).Build();

                // DirectoryHelper is registered as scoped, so it is resolved inside a scope; the
                // instance stays usable after the scope ends because it holds only path strings.
                using (var scope = host.Services.CreateScope())
                {
                    DirectoryHelper = scope.ServiceProvider.GetRequiredService<DirectoryHelper>();
                }

                // Runs before host.Run so logging and the live config are ready before the first
                // request.
                ApplicationStart();

                host.Run();

            }
            catch (Exception e)
            {
                // Any exception from setup or from host.Run ends up here and is reported under
                // this message with exit code 1.
                Console.Error.WriteLine("Error reading configuration.");
                Console.Error.WriteLine(e);
                return (int)ExitCode.Error;
            }

            return (int)ExitCode.Success;
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            // Used when configuration has no port key.
            const int defaultPortNumber = 5007;

            bool isCloud = Mode == ApplicationMode.Cloud;
            Metrics = App.Metrics.AppMetrics.CreateDefaultBuilder()
                .OutputMetrics.AsPrometheusPlainText()
                .OutputMetrics.AsPrometheusProtobuf()                
                .Build();

            return Host.CreateDefaultBuilder()
                        .ConfigureMetrics(Metrics)
                .UseMetricsWebTracking()
                .UseMetrics(options =>
                {
                    options.EndpointOptions = endpointsOptions =>
                    {
                        endpointsOptions.MetricsTextEndpointOutputFormatter = Metrics.OutputMetricsFormatters.OfType<MetricsPrometheusTextOutputFormatter>().First();
                        endpointsOptions.MetricsEndpointOutputFormatter = Metrics.OutputMetricsFormatters.OfType<MetricsPrometheusProtobufOutputFormatter>().First();
                        // The Prometheus metrics endpoints are enabled only in cloud mode; the
                        // First calls above rely on both formatters added to Metrics just before.
                        endpointsOptions.MetricsEndpointEnabled = isCloud;
                        endpointsOptions.MetricsTextEndpointEnabled = isCloud;
                    };
                }).UseMetricsEndpoints()
                        .ConfigureWebHostDefaults(webBuilder =>
                        {
                            webBuilder.UseIISIntegration();
                            webBuilder.UseStartup<Startup>();
                            var port = Configuration["port"] ?? defaultPortNumber.ToString();
                            // Listens on plain HTTP on all interfaces.
                            webBuilder.UseUrls($"http://*:{port}");
                        });
        }

        private static void ApplicationStart()
        {
            var logger = NLogLogger.Instance;
            const string initialApplicationName = "Laser App Receiver Service";

            // The result is "$", the prefix, "NL$" and the fixed service name joined in that
            // order.
            ObnevioSession.ApplicationName = string.Format("${0}NL${1}", AppNamePrefix, initialApplicationName);

            SetupLiveConfig();
            
            var configData = Globals.LiveConfigInstance.ConfigData;
            // Reads the logging switches once at startup; the reload handler in SetupLiveConfig
            // repeats this for later edits of Config.xml.
            logger.EnableApplicationLogging = configData.Features.EnableApplicationLogging.IsYesTrueOrOne();
            NotificationLevel notificationLevel = NotificationLevel.e_None;
            Enum.TryParse<NotificationLevel>(configData.Features.NotificationLevel, out notificationLevel);
            logger.FileNotificationsLevel = notificationLevel;

            // Assigned last, so Program.Logger stays null during the earlier startup steps.
            Logger = new UnifiedLogger(logger);
        }

        private static void SetupLiveConfig()
        {
            //If we are on-prem or if we are configured to be on-prem.
            if (Mode == Program.ApplicationMode.OnPremises || Program.Configuration["ConfigStorage"] == "Local")
            {
                // The condition above matches GetGlobals, so this returns OnPremisesGlobals and
                // the null repository is never trimmed; because its session is static, the handler
                // manages the same session that every request uses.
                var globals = Globals.GetGlobals(null);
                // Fires when Config.xml is deserialized, passing the new and the previous config
                // objects.
                Globals.LiveConfigInstance.DeserializeFromXMLEvent += delegate (object newObject, object oldObject)
                {
                    var newConfigData = newObject as AppConfigurationData;
                    var oldConfigData = oldObject as AppConfigurationData;

                    // A reload that yields no config drops the shared session; the next getter
                    // access then tries to log in again from whatever ConfigData holds.
                    if (newConfigData == null)
                    {
                        NLogLogger.Instance.LogMessageToFile("DeserializeFromConfigFile appConfigData is empty", MessageLevel.Warning);
                        globals.ClearSessionInstance();
                        return;
                    }
                    else if (newConfigData != oldConfigData)
                    {
                        // We found a new AppConfig, so redetermine enable application logging and notification level.
                        NLogLogger.Instance.EnableApplicationLogging = newConfigData.Features.EnableApplicationLogging.IsYesTrueOrOne();
                        NotificationLevel notifLevel = NotificationLevel.e_None;
                        Enum.TryParse<NotificationLevel>(newConfigData.Features.NotificationLevel, out notifLevel);
                        NLogLogger.Instance.FileNotificationsLevel = notifLevel;
                        //only change the session if the login info is different.
                        if (oldConfigData == null || !newConfigData.LoginInfo.Equals(oldConfigData.LoginInfo))
                        {
                            try
                            {
                                LoginInfoClass login = newConfigData.LoginInfo;
                                if (globals.HasSessionInstance)
                                {
                                    globals.ClearSessionInstance();
                                }
                                // Any AuthenticationMode other than "Cloud" uses server
                                // credentials; "Cloud" logs in with the ACS account id, the
                                // decrypted shared secret and the fixed application key.
                                if (login.AuthenticationMode != "Cloud"){
                                    // The setter checks the license before storing, so an
                                    // unlicensed login throws into the catch below.
                                    globals.ObnevioSessionInstance =  ObnevioSession.CreateInstance(
                                        server: login.ObnevioServer,
                                        port: login.ObnevioPortNumber,
                                        useTLS: login.UseTLS,
                                        repository: login.ObnevioRepository,
                                        username: login.ObnevioUserName,
                                        password: login.GetUnencryptedObnevioPassword());
                                }
                                else{
                                    globals.ObnevioSessionInstance =  ObnevioSession.CreateInstance(
                                        repository: login.ObnevioRepository,
                                        acsaccountId: login.ACSAccountId,
                                        acssharedSecret: login.GetUnencryptedSharedSecret(),
                                        acsAppKey: ACSApplicationKey);
                                }
                            }
                            // catch all exceptions
                            catch (Exception e)
                            {
                                // Failures are only logged; the session was already cleared above,
                                // so the next access starts a fresh lazy login from the current
                                // config.
                                NLogLogger.Instance.LogExceptionToFile(e, MessageLevel.Error);
                            }
                        }
                    }
                };
            }
        }

        /// <summary>
        /// Get the path to where failed requests should store data.
        /// </summary>
        public static string GetFailedRequestsDirectory()
        {
            return DirectoryHelper.FailedUploadsPath;
        }
       
       /// <summary>
        /// Get the path to where requests that timed out on retry should store data.
        /// </summary>
        public static string GetRetryTimeoutDirectory()
        {
            return DirectoryHelper.RetryTimeoutPath;
        }
        
        /// <summary>
        /// Get the path where the config lives.
        /// </summary>
        public static string GetConfigPath()
        {
            return DirectoryHelper.ConfigPath;
        }

        /// <summary>
        /// Get the root content path for the application.
        /// </summary>
        public static string GetContentRootPath()
        {
            return DirectoryHelper.ContentRootPath;
        }
    }
}
