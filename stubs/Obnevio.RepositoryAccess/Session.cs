// Stand-in for the repository client's connection classes (Session, RepositoryRegistration,
// Server) and for the ACS ticket service (CloudTicket): a plain sign-in stand-in working against
// the in-memory RepositoryServer. Server also stands in for the licence server.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using LfPortable.Security.Principal;

namespace Obnevio.RepositoryAccess
{
    /// <summary>
    /// Each LogIn overload finds the repository through RepositoryServer.Find, which throws
    /// NotFound for an unknown server and repository pair, then settles on an identity: a matching
    /// password, a ticket found by its session key, a ticket that grants the repository, or the
    /// process user's name. Connect turns a null identity into LoginFailed and otherwise binds the
    /// session to the repository. LogOut drops this session's locks on every entry. GetTicket
    /// accepts only a user of the form "!x;y" whose password is the Base64 SHA-256 of x followed by
    /// y, and only for an account that owns at least one repository. It stores the ticket under a
    /// random session key for "SESSION_KEY$" logins. Features stays empty until Refresh, then gives
    /// two fixed names.
    /// </summary>
    public class RepositoryRegistration
    {
        public RepositoryRegistration(string serverName, string repositoryName)
        {
            ServerName = serverName;
            RepositoryName = repositoryName;
        }

        public string ServerName { get; }
        public string RepositoryName { get; }
        public bool UseTls { get; set; }
        public int Port { get; set; } = 80;
        public int SecurePort { get; set; } = 443;

        public Server GetServer() => new Server(ServerName);
    }

    public class Server
    {
        private bool m_refreshed;

        public Server(Session session) : this(session.Repository.ServerName) { }

        internal Server(string name) { Name = name; }

        internal string Name { get; }

        /// <summary>Licensed features, read from the licence by Refresh. This licence never holds
        /// "LaserApp": the list is built anew on each read and nothing can add to it.</summary>
        public ReadOnlyCollection<string> Features => Array.AsReadOnly(m_refreshed ? new[] { "Repository", "Import" } : new string[0]);

        public void Refresh()
        {
            m_refreshed = true;
        }
    }

    public class Session
    {
        internal RepositoryServer.Repo Repo;

        public string ApplicationName { get; set; }
        public RepositoryRegistration Repository { get; private set; }
        public LFUserIdentity LFUserIdentity { get; private set; }
        public bool IsConnected { get; private set; }

        /// <summary>Logs in with a repository user name and password; "SESSION_KEY$" with a
        /// ticket's session key logs in again as that ticket's user.</summary>
        public void LogIn(string userName, string password, RepositoryRegistration registration)
        {
            RepositoryServer.Repo repo = RepositoryServer.Find(registration.ServerName, registration.RepositoryName);
            string identity = userName;
            if (userName == "SESSION_KEY$")
            {
                lock (RepositoryServer.Tickets)
                    identity = RepositoryServer.Tickets.TryGetValue(password ?? "", out CloudTicket t) && t.Grants(registration.RepositoryName) ? t.UserName : null;
            }
            else
            {
                lock (repo)
                    if (!repo.Users.TryGetValue(userName, out string pwd) || pwd != password) identity = null;
            }
            Connect(repo, registration, identity);
        }

        /// <summary>Logs in with a ticket that grants CreateSession on the repository.</summary>
        public void LogIn(RepositoryRegistration registration, CloudTicket ticket)
        {
            RepositoryServer.Repo repo = RepositoryServer.Find(registration.ServerName, registration.RepositoryName);
            Connect(repo, registration, ticket.Grants(registration.RepositoryName) ? ticket.UserName : null);
        }

        /// <summary>Logs in as the user this process runs as (a registered user of the repository).</summary>
        public void LogIn(RepositoryRegistration registration)
        {
            RepositoryServer.Repo repo = RepositoryServer.Find(registration.ServerName, registration.RepositoryName);
            lock (repo) Connect(repo, registration, repo.Users.ContainsKey(Environment.UserName) ? Environment.UserName : null);
        }

        private void Connect(RepositoryServer.Repo repo, RepositoryRegistration registration, string identity)
        {
            if (identity == null)
                throw new ObnevioRepositoryException(RepositoryServer.LoginFailed, "Access denied: invalid user name, password or ticket.");
            Repo = repo;
            Repository = registration;
            LFUserIdentity = new LFUserIdentity(identity);
            IsConnected = true;
        }

        /// <summary>Ends the session; the server releases its locks.</summary>
        public void LogOut()
        {
            if (!IsConnected) return;
            lock (Repo)
            {
                foreach (var entry in Repo.Entries.Values) entry.Locks.Remove(this);
                IsConnected = false;
            }
        }

        internal RepositoryServer.Repo Connected()
        {
            if (!IsConnected) throw new ObnevioRepositoryException(RepositoryServer.NotConnected, "The session is not connected.");
            return Repo;
        }
    }

    public class CloudTicketRequestSettings
    {
        public string AccountId { get; set; }
        public Uri CustomEndpoint { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class CloudTicket
    {
        private readonly List<string> m_repositories;
        private readonly string m_samlToken;

        private CloudTicket(string userName, List<string> repositories, Uri issuer)
        {
            UserName = userName;
            m_repositories = repositories;
            SessionKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            XNamespace saml = "urn:oasis:names:tc:SAML:2.0:assertion";
            m_samlToken = new XElement(saml + "Assertion", new XAttribute(XNamespace.Xmlns + "saml", saml),
                new XElement(saml + "Issuer", issuer?.ToString()),
                new XElement(saml + "Subject", new XElement(saml + "NameID", userName)),
                new XElement(saml + "AttributeStatement", new XElement(saml + "Attribute",
                    new XAttribute("Name", "http://obnevio.com/identity/claims/catalyst/roles"),
                    repositories.Select(r => new XElement(saml + "AttributeValue", r + ":CreateSession"))))).ToString(SaveOptions.DisableFormatting);
        }

        internal string UserName { get; }
        public string SessionKey { get; }

        public string GetSamlToken() => m_samlToken;

        internal bool Grants(string repository) => m_repositories.Contains(repository, StringComparer.OrdinalIgnoreCase);

        /// <summary>Signs the application user "!{repository};{applicationKey}" in to the account;
        /// the ticket grants CreateSession on the account's repositories.</summary>
        public static CloudTicket GetTicket(CloudTicketRequestSettings settings)
        {
            string user = settings.UserName ?? "";
            int sep = user.IndexOf(';');
            List<string> repositories = RepositoryServer.RepositoriesOfAccount(settings.AccountId);
            if (!user.StartsWith("!") || sep < 0 || repositories.Count == 0
                || settings.Password != Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(user.Substring(1, sep - 1) + user.Substring(sep + 1)))))
                throw new ObnevioRepositoryException(RepositoryServer.LoginFailed, "Access denied: invalid account, user name or password.");
            var ticket = new CloudTicket(user, repositories, settings.CustomEndpoint);
            lock (RepositoryServer.Tickets) RepositoryServer.Tickets[ticket.SessionKey] = ticket;
            return ticket;
        }
    }
}
