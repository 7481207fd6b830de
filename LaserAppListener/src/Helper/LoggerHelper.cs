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
            var nLevel = appConfigData.Features.NotificationLevel;
            NotificationLevel level = NotificationLevel.Error;
            Enum.TryParse(nLevel, out level);
            log.FileNotificationsLevel = level;
        }
    }
}
