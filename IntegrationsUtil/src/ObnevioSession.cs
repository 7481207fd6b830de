/*
 * Wraps a repository Session and keeps it logged in. The private constructors store server, port,
 * TLS flag, repository and credentials, then call EnsureConnected. Every read of the Session
 * property calls it again, so a dropped session is replaced by a fresh login. Instances can only
 * be built through the static CreateInstance overloads; the ticket-based overload first obtains a
 * cloud ticket and checks its SAML roles before connecting. Disconnect logs out and clears the
 * session, and the next Session read logs in again.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using Obnevio.RepositoryAccess;
using System.Xml;
using System.Linq;

namespace IntegrationsUtil
{
    public class ObnevioSession
    {
        #region Custom Settings

        /// <summary>
        /// Application name reported to the repository server when logging in.
        /// </summary>
        public static string ApplicationName = "IntegrationsUtil Application String";

        #endregion

        #region External Dependancies
        private enum LOGON_TYPE
        {
            LOGON32_LOGON_INTERACTIVE = 2,
            LOGON32_LOGON_NETWORK = 3,
        }

        private enum LOGON_PROVIDER
        {
            LOGON32_PROVIDER_DEFAULT = 0,
            LOGON32_PROVIDER_WINNT35 = 1,
            LOGON32_PROVIDER_WINNT40 = 2,
            LOGON32_PROVIDER_WINNT50 = 3,
        }

        [DllImport(@"advapi32.dll")]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public extern static bool CloseHandle(IntPtr handle);
        #endregion

        /// <summary>
        /// The live repository session; EnsureConnected replaces it whenever the probe fails, and
        /// Disconnect sets it to null.
        /// </summary>
        private Session m_sess;

        /// <summary>
        /// Plain-credential constructor with TLS off; if the first login fails, EnsureConnected
        /// throws, so no half-built instance reaches the caller.
        /// </summary>
        private ObnevioSession(string server, int portNumber, string repository, string userName, string password)
        {
            ServerName = server;
            ServerPort = portNumber;
            UseTLS = false;
            RepositoryName = repository;
            UserName = userName;
            UserPassword = password;
            EnsureConnected();
        }

        /// <summary>
        /// The ticket is used only for this first login; later reconnects through the Session
        /// property pass no ticket and log in with UserName and UserPassword instead.
        /// </summary>
        private ObnevioSession(string server, int portNumber, bool useTLS, string repository, string userName, string password, CloudTicket ticket = null)
        {
            ServerName = server;
            UseTLS = useTLS;
            ServerPort = portNumber;
            RepositoryName = repository;
            UserName = userName;
            UserPassword = password;
            EnsureConnected(ticket);
        }

        private string ServerName { get; set; }
        private int ServerPort { get; set; }
        private bool UseTLS { get; set; }
        private string RepositoryName { get; set; }
        private string UserName { get; set; }
        private string UserPassword { get; set; }

        #region Obnevio Connection
        /// <summary>
        /// Convenience overload that connects without TLS.
        /// </summary>
        public static ObnevioSession CreateInstance(string server, int portNumber, string repository, string userName, string password)
        {
            return CreateInstance(server, portNumber, false, repository, userName, password);
        }

        /// <summary>
        /// Creates an instance of the LF session replacing Login Object in COM.
        /// </summary>
        /// <param name="server">Name of the repository server.</param>
        /// <param name="port">Port of the repository server.</param>
        /// <param name="useTLS">Whether to connect over TLS.</param>
        /// <param name="repository">Name of the repository.</param>
        /// <param name="username">User name to log in with.</param>
        /// <param name="password">Password of the user.</param>
        /// <returns>The connected session.</returns>
        public static ObnevioSession CreateInstance(string server, int port, bool useTLS, string repository, string username, string password)
        {
            // The catch only rethrows, so a failed login reaches the caller as the
            // IntegrationsUtilException raised by EnsureConnected.
            ObnevioSession session  = null;
            try
            {
                session = new ObnevioSession(server, port, useTLS, repository, username, password, null);
            }
            catch(Exception)
            {
                session = null;
                throw;
            }

            return session;
        }

        public static ObnevioSession CreateInstance(string repository, string acsaccountId, string acssharedSecret, string acsAppKey)
        {
            ObnevioSession session = null;
            AssertThatIdParamterIsValid(repository, "lfRepositoryId");
            // The server name is derived from the repository id, and the connection below goes to
            // port 80 without TLS.
            string serverName = repository + ".lfs.service.consul";
            string acsUrl = "http://acs.service.consul/ACS";
            CloudTicket cloudTicket = GetCloudTicket(repository, acsaccountId, acsUrl, acssharedSecret, acsAppKey);

            // A null ticket, or one whose roles do not grant session creation for this repository,
            // stops here before any login is attempted.
            if (cloudTicket == null)
                throw new Exception($"Unable to retrieve cloud ticket for repository {repository}");
            if (!HasAccess(cloudTicket, repository))
                throw new Exception($"Retrieved cloud ticket does not have access to the repository: {repository}");

            // The user name is a fixed session-key marker and the password is the ticket's session
            // key, so a later reconnect without the ticket sends these values as ordinary
            // credentials.
            session = new ObnevioSession(serverName, 80, false, repository, "SESSION_KEY$", cloudTicket.SessionKey, cloudTicket);

            return session;
        }

        /// <summary>
        /// Parses the ticket's SAML token and scans the role attribute values, returning true at
        /// the first value that contains both the repository name and CreateSession, and false if
        /// none does.
        /// </summary>
        private static bool HasAccess(CloudTicket ticket, string repoName)
        {
            // A null XmlResolver keeps the parser from fetching external entities or DTDs, and
            // whitespace is preserved as received.
            var samlDoc = new XmlDocument()
            {
                XmlResolver = null,
                PreserveWhitespace = true
            };
            samlDoc.LoadXml(ticket.GetSamlToken());
            var nsManager = new XmlNamespaceManager(samlDoc.NameTable);
            nsManager.AddNamespace("saml", "urn:oasis:names:tc:SAML:2.0:assertion");

            XmlNodeList roleNodes = samlDoc.SelectNodes(@"/saml:Assertion/saml:AttributeStatement/saml:Attribute[@Name='http://obnevio.com/identity/claims/catalyst/roles']/saml:AttributeValue", nsManager);
            foreach (XmlNode roleNode in roleNodes)
            {
                string roleText = roleNode.InnerText;
                // These are substring tests rather than equality checks, so any role value that
                // contains both strings anywhere passes.
                if (roleText.Contains(repoName) && roleText.Contains("CreateSession"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rejects null, empty or whitespace-only values with an ArgumentException that names the
        /// given parameter.
        /// </summary>
        private static void AssertThatIdParamterIsValid(string paramter, string parameterName)
        {
            if (string.IsNullOrWhiteSpace(paramter))
            {
                // Disregard code analysis advice. Validating values are valid must be performed in runtime code.
                throw new ArgumentException("Parameter should not be null or whitespace.", parameterName);
            }
        }

        /// <summary>
        /// Builds the ticket request credentials from the repository and application key, then
        /// requests a ticket; any failure propagates unchanged to the caller.
        /// </summary>
        public static CloudTicket GetCloudTicket(string repository, string accountId, string acsUrl, string acsSharedSecret, string applicationKey)
        {
            CloudTicket cloudTicket = null;
            try
            {
                // Disregard code analysis advice. Validating values are valid must be performed in runtime code.
                string userName = $"!{repository};{applicationKey}";

                using (SHA256 sha256 = SHA256.Create())
                {
                    // The password is the Base64 text of the SHA-256 hash of the UTF-8 bytes of
                    // repository followed by applicationKey, so it is always 44 characters long
                    // (32 hash bytes).
                    string password = Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(repository + applicationKey)));

                    var settings = new CloudTicketRequestSettings
                    {
                        AccountId = accountId,
                        CustomEndpoint = new Uri(acsUrl),
                        UserName = userName,
                        Password = password
                    };

                    cloudTicket = CloudTicket.GetTicket(settings);
                }
            }
            catch (Exception)
            {
                cloudTicket = null;
                throw;
            }
            return cloudTicket;
        }

        /// <summary>
        /// Each read costs a server round trip, because EnsureConnected probes the session before
        /// returning it.
        /// </summary>
        public Session Session
        {
            get
            {
                EnsureConnected();

                return m_sess;
            }
        }

        /// <summary>
        /// Only a connected session is logged out and cleared; otherwise m_sess is left as it is,
        /// and the next Session read replaces it.
        /// </summary>
        public void Disconnect()
        {
            if (m_sess != null && m_sess.IsConnected)
            {
                m_sess.LogOut();
                m_sess = null;
            }
        }

        /// <summary>
        /// Probes an existing session with a folder lookup; if there is no session or the lookup
        /// throws, a new Session is created and logged in.
        /// </summary>
        private void EnsureConnected(CloudTicket ticket = null)
        {
            bool isConnected = false;
            try
            {
                if (m_sess != null)
                {
                    Folder.GetFolderInfo(1, m_sess);
                    isConnected = true;
                }
            }
            catch (Exception)
            {
                isConnected = false;
            }

            if (isConnected == false)
            {
                // m_sess is replaced before login, so after a failed login it holds an unconnected
                // session that the next probe rejects, which triggers another login attempt.
                m_sess = new Session();
                try
                {
                    // A missing repository name is turned into a login failure by the catch below.
                    if (string.IsNullOrEmpty(RepositoryName))
                    {
                        throw new Exception("");
                    }

                    // Chooses the login route: an empty user name uses the current Windows
                    // identity, a name containing a backslash goes to MakeWindowsConnection, and
                    // any other name logs in with repository credentials or the ticket.
                    if (string.IsNullOrEmpty(UserName))
                    {
                        MakeWindowsConnectionFromCurrentContext();
                    }
                    else if (UserName.Contains("\\"))
                    {
                        MakeWindowsConnection();
                    }
                    else
                    {
                        MakeObnevioConnection(ticket);
                    }
                }
                catch(Exception e)
                {
                    // Every login failure, including the empty-repository case, is wrapped here
                    // with the original exception as the inner exception.
                    throw new IntegrationsUtilException("Cannot login to Obnevio Repository. This may occur if the Login credentials are incorrect / LFS is unavailable / User has reached the limit on concurrent sessions.", e);
                }
            }
        }

        /// <summary>
        /// The port goes to SecurePort when TLS is on and to Port otherwise, so the single
        /// ServerPort value serves both modes.
        /// </summary>
        private RepositoryRegistration BuildRepositoryRegistration()
        {
            RepositoryRegistration repReg = new RepositoryRegistration(ServerName, RepositoryName);
            repReg.UseTls = UseTLS;
            if (UseTLS)
            {
                repReg.SecurePort = ServerPort;
            }
            else
            {
                repReg.Port = ServerPort;
            }

            return repReg;
        }

        /// <summary>
        /// ApplicationName is set before LogIn; when a ticket is given, the stored user name and
        /// password are not sent.
        /// </summary>
        private void MakeObnevioConnection(CloudTicket ticket = null)
        {
            RepositoryRegistration repReg = BuildRepositoryRegistration();
            m_sess.ApplicationName = ApplicationName;
            if (ticket == null)
                m_sess.LogIn(UserName, UserPassword, repReg);
            else
                m_sess.LogIn(repReg, ticket);
        }

        /// <summary>
        /// Logs in with the registration alone and no credentials; the catch rethrows, and
        /// EnsureConnected wraps the error.
        /// </summary>
        private void MakeWindowsConnectionFromCurrentContext()
        {
            RepositoryRegistration repReg = BuildRepositoryRegistration();
            try
            {
                m_sess.ApplicationName = ApplicationName;
                m_sess.LogIn(repReg);
            }
            catch(Exception e)
            {
                throw e;
            }
        }

        private void MakeWindowsConnection()
        {
            throw new NotImplementedException();
        }
        #endregion
    }
}
