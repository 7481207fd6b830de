/*
 * Chooses and implements the access point to the repository session, configuration and logger.
 * GetGlobals returns OnPremisesGlobals when running on premises or when ConfigStorage is Local;
 * otherwise it returns a new CloudGlobals bound to one repository name. OnPremisesGlobals keeps
 * its session in static fields, so every instance shares one lazily created session built from the
 * Config.xml live config. Each CloudGlobals owns its own session and its own DynamoXmlConfig cache
 * tagged with the repository. Both kinds check the LaserApp license feature before a session is
 * stored, and ClearSessionInstance makes the next getter access log in again.
 */
using System;
using System.Linq;
using IntegrationsUtil;
using LaserAppListener.Helper;
using Web.Util.Cloud;


namespace LaserAppListener
{
    class Globals
    {
        /// <summary>
        /// Feature name the repository server's Features list must contain; both
        /// CheckLicenseFeature methods throw ObnevioRepositoryException when it is missing.
        /// </summary>
        public const string requiredLicenseFeature = "LaserApp";

        /// <summary>
        /// The on-premises test matches the one in Program.SetupLiveConfig, so the config reload
        /// handler and request code end up with the same static session. The repository argument is
        /// used only in the cloud branch, where CloudGlobals trims it and so needs it non-null.
        /// </summary>
        public static IGlobals GetGlobals(string repository)
        {
            if(Program.Mode == Program.ApplicationMode.OnPremises || Program.Configuration["ConfigStorage"] == "Local"){
                return new OnPremisesGlobals();
            }
            else{
                return new CloudGlobals(repository);
            }
        }

        private static LiveConfig<AppConfigurationData> m_liveConfigInstance;
        /// <summary>
        /// Created lazily on the first get from Config.xml under Program.GetConfigPath, which reads
        /// Program.DirectoryHelper; that first get must therefore come after Main has resolved
        /// DirectoryHelper. The setter replaces the instance outright.
        /// </summary>
        public static LiveConfig<AppConfigurationData> LiveConfigInstance
        {
            set { m_liveConfigInstance = value; }
            get
            {
                if (m_liveConfigInstance == null)
                {
                    m_liveConfigInstance = new LiveConfig<AppConfigurationData>(Program.GetConfigPath(), "Config.xml", NLogLogger.Instance);
                }
                return m_liveConfigInstance;
            }// end get
        }// end prop
    }

    class OnPremisesGlobals : IGlobals, IDisposable
    {
        /// <summary>
        /// Static so every OnPremisesGlobals returned by GetGlobals shares one login; s_sessionLock
        /// serializes the lazy login in the getter.
        /// </summary>
        private static ObnevioSession s_sessionInstance = null;
        private static readonly object s_sessionLock = new object();

        /// Throws if not licensed.
        private static void CheckLicenseFeature(Obnevio.RepositoryAccess.Session sess)
        {
            var server = sess.Repository.GetServer();
            // Refresh is called before Features is read so the check uses freshly loaded server
            // data.
            server.Refresh();
            if (!server.Features.Contains(Globals.requiredLicenseFeature))
            {
                throw new Obnevio.RepositoryAccess.ObnevioRepositoryException(9179, "Not licensed for Laser App integration.");
            }
        }

        public bool HasSessionInstance
        {
            get { return s_sessionInstance != null; }
        }

        public ObnevioSession ObnevioSessionInstance
        {
            get
            {
                // Logs in lazily on first use, one request at a time. The new session is checked
                // for the license before it is stored, so no other request ever sees an unlicensed
                // session; if login or the check throws, nothing is stored and the next call
                // retries.
                lock (s_sessionLock)
                {
                    ObnevioSession sessionInstance = s_sessionInstance;
                    if (sessionInstance == null)
                    {
                        // Always logs in with server, port, TLS, user name and password from
                        // LoginInfo; AuthenticationMode is not consulted here, unlike the reload
                        // handler in Program.SetupLiveConfig.
                        AppConfigurationData appData = AppConfigData;
                        LoginInfoClass login = appData.LoginInfo;
                        sessionInstance = ObnevioSession.CreateInstance(
                           server: login.ObnevioServer,
                           port: login.ObnevioPortNumber,
                           useTLS: login.UseTLS,
                           repository: login.ObnevioRepository,
                           username: login.ObnevioUserName,
                           password: login.GetUnencryptedObnevioPassword());

                        CheckLicenseFeature(sessionInstance.Session);
                        s_sessionInstance = sessionInstance;
                    }// if null
                    return sessionInstance;
                }
            }
            set
            {
                // Throws if not licensed.
                CheckLicenseFeature(value.Session);
                if (s_sessionInstance != value && s_sessionInstance != null)
                {
                    s_sessionInstance.Disconnect();
                }
                s_sessionInstance = value;
            }
        }

        public AppConfigurationData AppConfigData
        {
            get { return Globals.LiveConfigInstance.ConfigData; }
        }

        public ILogger Logger
        {
            get { return Program.Logger; }
        }

        /// <summary>
        /// Disconnect failures are swallowed so the field is always nulled, letting the next getter
        /// call create a fresh session.
        /// </summary>
        public void ClearSessionInstance()
        {
            if (s_sessionInstance != null)
            {
                try { s_sessionInstance.Disconnect(); } catch (Exception) { }
                s_sessionInstance = null;
            }
        }

        /// <summary>
        /// Holds nothing per instance, because the session is static and shared; it ends only
        /// through ClearSessionInstance.
        /// </summary>
        public void Dispose()
        {
        }
    }

    class CloudGlobals : IGlobals, IDisposable
    {
        /// <summary>
        /// Trimmed repository name, used for the login lookup, the session, the config cache tag
        /// and error messages.
        /// </summary>
        private string m_repository;
        private ObnevioSession m_sessionInstance = null;
        private DynamoXmlConfig<AppConfigurationData> m_dynamoConfigInstance = null;

        public CloudGlobals(string repository)
        {
            // Trim means a null repository throws NullReferenceException here.
            m_repository = repository.Trim();
        }

        /// Throws if not licensed.
        private void CheckLicenseFeature(Obnevio.RepositoryAccess.Session sess)
        {
            // Unlike OnPremisesGlobals, the Server object is constructed from the session instead
            // of being taken from sess.Repository; the feature test itself is the same.
            var server = new Obnevio.RepositoryAccess.Server(sess);
            server.Refresh();
            if (!server.Features.Contains(Globals.requiredLicenseFeature))
            {
                throw new Obnevio.RepositoryAccess.ObnevioRepositoryException(9179, "Not licensed for Laser App integration.");
            }
        }

        public bool HasSessionInstance
        {
            get { return m_sessionInstance != null; }
        }

        public ObnevioSession ObnevioSessionInstance
        {
            get
            {
                // The null check makes login happen once per instance; later gets return the
                // stored session until it is cleared.
                if (m_sessionInstance == null)
                {
                    try
                    {
                        // Loading AppConfigData first makes a missing repository config fail with
                        // a message naming the repository before any login is attempted.
                        AppConfigurationData appData = AppConfigData;
                        if (appData == null) throw new Exception(string.Format("Failed to load application data for repository {0}", m_repository));
                        LoginInfoClass login = appData.LoginInfo;
                        // The session uses the customer id and shared secret from this cached
                        // infrastructure lookup, not the LoginInfo in the config; the service name
                        // and METADATA_SERVICE_PASSWORD from process configuration are passed to
                        // the lookup.
                        RepositoryInfo repoInfo = InfrastructureHelper.GetRepositoryLogin(repository: m_repository, service: "WebImportServices", password: Program.Configuration["METADATA_SERVICE_PASSWORD"], useCache: true);
                        if (repoInfo == null) throw new Exception(string.Format("Failed to retrieve repository login information for repository {0}", m_repository));
                        m_sessionInstance = ObnevioSession.CreateInstance(
                            repository: m_repository,
                            acsaccountId: repoInfo.CustomerId,
                            acssharedSecret: repoInfo.AcsSharedSecret,
                            acsAppKey: Program.ACSApplicationKey);
                        if (m_sessionInstance == null) throw new Exception(string.Format("Failed to log in to repository {0}", m_repository));
                        // Runs after the session is already stored in m_sessionInstance, which is
                        // why the catch below must clear it when the license check throws.
                        CheckLicenseFeature(m_sessionInstance.Session);
                    }
                    catch (Exception)
                    {
                        // Logs out and clears the partial session so the next access retries the
                        // full login.
                        ClearSessionInstance();
                        throw;
                    }
                }// if null
                return m_sessionInstance;
            }
            set
            {
                // Throws if not licensed.
                CheckLicenseFeature(value.Session);

                if (m_sessionInstance != value && m_sessionInstance != null)
                {
                    m_sessionInstance.Disconnect();
                }
                m_sessionInstance = value;
            }
        }

        public AppConfigurationData AppConfigData
        {
            get
            {
                if (m_dynamoConfigInstance == null)
                {
                    // CachedConfigExpiration is read in whole minutes: "30" gives 30 minutes,
                    // while a missing or non-numeric value such as "abc" falls back to 10.
                    string expiration = Program.Configuration["CachedConfigExpiration"];
                    int expirationMinutes;
                    if (!int.TryParse(expiration, out expirationMinutes))
                    {
                        expirationMinutes = 10;
                    }
                    TimeSpan cacheExpiration = TimeSpan.FromMinutes(expirationMinutes);
                    // Built once per CloudGlobals and reused; the local Config.xml path and the
                    // process configuration are passed as localPath and configDefaults.
                    m_dynamoConfigInstance = new DynamoXmlConfig<AppConfigurationData>(logger: Logger, db: new LaserAppDynamo(Program.Configuration["CONFIG_TABLE_NAME"]), tag: m_repository,
                        configCacheExpiration: cacheExpiration, localPath: Program.GetConfigPath(), fileName: "Config.xml", configDefaults: Program.Configuration);
                }
                return m_dynamoConfigInstance.ConfigData;
            }// end get
        }// end prop

        public ILogger Logger
        {
            get { return Program.Logger; }
        }

        public void ClearSessionInstance()
        {
            if (m_sessionInstance != null)
            {
                // Disconnect errors are ignored so the session field is always nulled and the next
                // getter access starts a new login.
                try { m_sessionInstance.Disconnect(); }
                catch (Exception) { }
                m_sessionInstance = null;
            }
        }

        #region IDisposable Support
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }


        protected virtual void Dispose(bool disposing)
        {
            // Only the disposing path releases the session; the class has no finalizer, so false
            // arrives only from a subclass call.
            if (disposing)
            {
                if (HasSessionInstance)
                {
                    ClearSessionInstance();
                }

            }
        }
        #endregion
    }
}
