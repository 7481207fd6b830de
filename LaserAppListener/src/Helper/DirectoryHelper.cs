/*
 * Computes, once at construction, the application's root, config and failed-request folders from
 * the host's content root. On Unix, detected through the Platform value Main writes into
 * configuration, everything moves under an app subfolder. Startup registers it as a scoped
 * service, and Main keeps one resolved instance in Program.DirectoryHelper.
 */
using System;
using System.IO;
using Microsoft.AspNetCore.Hosting;

namespace LaserAppListener.Helper
{
    /// <summary>
    /// Used so we can centralize and easily move where directories live.
    /// </summary>
    public class DirectoryHelper
    {
        
        private string failedUploadsPath;
        private string retryTimeoutPath;
        private string configPath;
        private string contentRootPath;
        public DirectoryHelper(IWebHostEnvironment env)
        {
            var rootPath = env.ContentRootPath;
            // Example: content root /srv on Unix gives /srv/app/Config, /srv/app/FailedRequests
            // and /srv/app/FailedRequests/RetryTimeout; on Windows the app segment is left out.
            if(Program.Configuration["Platform"] == PlatformID.Unix.ToString())
                rootPath = Path.Combine(rootPath, "app");

            contentRootPath = rootPath;

            failedUploadsPath = Path.Combine(rootPath, "FailedRequests");
            retryTimeoutPath = Path.Combine(rootPath, "FailedRequests", "RetryTimeout");
            configPath = Path.Combine(rootPath, "Config");
        }

        public string FailedUploadsPath
        {
            get { return failedUploadsPath; }
        }

        public string RetryTimeoutPath
        {
            get { return retryTimeoutPath; }
        }

        public string ConfigPath
        {
            get { return configPath; }
        }

        public string ContentRootPath
        {
            get { return contentRootPath; }
        }
    }
}
