using IntegrationsUtil;
using LaserAppListener.Helper;
using System;

namespace LaserAppListener
{
    /// <summary>
    /// Used to manage global connection to data
    /// </summary>
    internal interface IGlobals : IDisposable
    {
        /// <summary>
        /// True when a session is held, so callers can skip creating a new connection.
        /// </summary>
        bool HasSessionInstance { get; }
        ObnevioSession ObnevioSessionInstance { get; set; }
        AppConfigurationData AppConfigData { get; }
        ILogger Logger { get; }
        /// <summary>
        /// Drops the held session so the next request must connect again.
        /// </summary>
        void ClearSessionInstance();
    }
}
