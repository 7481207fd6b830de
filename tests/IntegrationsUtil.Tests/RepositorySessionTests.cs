/*
 * Tests how ObnevioSession logs in and keeps a live Session, both with server, user and password
 * and with a cloud account, shared secret and app key. Each test makes its own repository with a
 * fresh GUID-based name, so no two tests here share one. TestRepository registers that name for
 * two users with one password, then logs in over plain HTTP on port 80. The reconnect tests check
 * that, after LogOut or Disconnect, the next read of Session returns a new, connected session
 * instead of the old one.
 */
using System;
using IntegrationsUtil;
using Obnevio.RepositoryAccess;
using Xunit;

namespace IntegrationsUtil.Tests
{
    /// <summary>A new repository on the stand-in server with the users "admin" and "other".</summary>
    internal static class TestRepository
    {
        public const string Server = "repository.test";

        public static string Create()
        {
            // A GUID in "N" format is 32 hex digits with no dashes, so with the "R" prefix each
            // name is 33 characters and differs on every call.
            string name = "R" + Guid.NewGuid().ToString("N");
            // Registering the same name once per user lets a test log in as either "admin" or
            // "other", both with the password LogIn sends.
            RepositoryServer.AddRepository(Server, name, "admin", "secret");
            RepositoryServer.AddRepository(Server, name, "other", "secret");
            return name;
        }

        /// <summary>
        /// The user defaults to "admin", and the password is always "secret", which matches what
        /// Create registers.
        /// </summary>
        public static ObnevioSession LogIn(string repository, string user = "admin") =>
            ObnevioSession.CreateInstance(server: Server, port: 80, useTLS: false, repository: repository, username: user, password: "secret");
    }

    public class RepositorySessionTests
    {
        [Fact]
        public void LogsInWithServerUserAndPassword()
        {
            string repo = TestRepository.Create();

            Session session = TestRepository.LogIn(repo).Session;

            Assert.True(session.IsConnected);
            // For a password login, the identity value is the user name that was given.
            Assert.Equal("admin", session.LFUserIdentity.Value);
            Assert.Equal(repo, session.Repository.RepositoryName);
            Assert.Equal(ObnevioSession.ApplicationName, session.ApplicationName);
        }

        [Fact]
        public void BadCredentialsFailTheLogin()
        {
            // This positional overload takes server, port, repository, user and password. A wrong
            // password comes back as IntegrationsUtilException, and the next assert checks that it
            // wraps the repository library's own exception.
            var ex = Assert.Throws<IntegrationsUtilException>(() => ObnevioSession.CreateInstance(TestRepository.Server, 80, TestRepository.Create(), "admin", "wrong"));

            Assert.IsType<ObnevioRepositoryException>(ex.InnerException);
        }

        [Fact]
        public void LogsInWithACloudTicketAndReconnectsWithItsSessionKey()
        {
            string repo = "C" + Guid.NewGuid().ToString("N");
            string account = Guid.NewGuid().ToString("N");
            // The cloud repository is registered under its name plus the fixed host suffix, with
            // no user or password, and bound to the account id given last.
            RepositoryServer.AddRepository(repo + ".lfs.service.consul", repo, null, null, account);

            ObnevioSession obnevioSession = ObnevioSession.CreateInstance(repository: repo, acsaccountId: account, acssharedSecret: "shared", acsAppKey: "appkey");
            Session first = obnevioSession.Session;
            first.LogOut();
            Session second = obnevioSession.Session;

            // A ticket login's identity is "!" plus the repository name, then ";" plus the app
            // key. For example, repository "Cabc" with app key "appkey" gives "!Cabc;appkey".
            Assert.Equal($"!{repo};appkey", first.LFUserIdentity.Value);
            Assert.NotSame(first, second);
            Assert.True(second.IsConnected);
            // The new session logs in as the same identity as the one that was logged out.
            Assert.Equal(first.LFUserIdentity.Value, second.LFUserIdentity.Value);
        }

        [Fact]
        public void CloudLoginIsRefusedWhenTheTicketGrantsNoSessionOnTheRepository()
        {
            string mine = "C" + Guid.NewGuid().ToString("N"), theirs = "C" + Guid.NewGuid().ToString("N");
            string account = Guid.NewGuid().ToString("N");
            RepositoryServer.AddRepository(mine + ".lfs.service.consul", mine, null, null, account);
            // theirs is bound to a different fresh account, so a ticket for account grants no
            // session on it.
            RepositoryServer.AddRepository(theirs + ".lfs.service.consul", theirs, null, null, Guid.NewGuid().ToString("N"));

            // Assert.Throws needs the exact type, so the role refusal is a plain Exception, and
            // only its message is checked.
            var noRole = Assert.Throws<Exception>(() => ObnevioSession.CreateInstance(theirs, account, "shared", "appkey"));
            Assert.Contains("does not have access", noRole.Message);
            // An account the ticket service does not know is refused before any role check.
            Assert.Throws<ObnevioRepositoryException>(() => ObnevioSession.CreateInstance(mine, "unknown", "shared", "appkey"));
            // A name that is only whitespace is rejected as an argument error.
            Assert.Throws<ArgumentException>(() => ObnevioSession.CreateInstance(" ", account, "shared", "appkey"));
        }

        [Fact]
        public void ReadingSessionReconnectsWhenTheConnectionWasLost()
        {
            ObnevioSession obnevioSession = TestRepository.LogIn(TestRepository.Create());
            Session first = obnevioSession.Session;
            // While the connection holds, reading Session again returns the same object.
            Assert.Same(first, obnevioSession.Session);

            first.LogOut();
            Session second = obnevioSession.Session;

            Assert.NotSame(first, second);
            Assert.True(second.IsConnected);
        }

        [Fact]
        public void DisconnectLogsOutAndTheNextReadLogsInAgain()
        {
            ObnevioSession obnevioSession = TestRepository.LogIn(TestRepository.Create());
            Session first = obnevioSession.Session;

            // Disconnect logs out the session it holds, so the old object reports not connected,
            // and the next read of Session logs in again.
            obnevioSession.Disconnect();

            Assert.False(first.IsConnected);
            Assert.True(obnevioSession.Session.IsConnected);
        }
    }
}
