/*
 * Applies logging settings from the loaded application configuration to the shared NLogLogger
 * instance: whether application logging is on, and which NotificationLevel file notifications use.
 */
using System;
using IntegrationsUtil;

namespace LaserAppListener.Helper
{
	public class LoggerHelper
    {
        public const string EVENT_NAME_SOURCE = "Laser App Receiver Service";

        internal static void ConfigureLogger(AppConfigurationData appConfigData)
        {
            NLogLogger log = NLogLogger.Instance;

            log.EnableApplicationLogging = appConfigData.Features.EnableApplicationLogging.IsYesTrueOrOne();
            NotificationLevel level = NotificationLevel.Error;
            Enum.TryParse(appConfigData.Features.NotificationLevel, out level);
            log.FileNotificationsLevel = level;
        }
    }
}
