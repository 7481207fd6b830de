/*
 * Integration tests that run the listener in on-premises mode, both inside the test process
 * through a shared fixture and as separate dotnet processes. The fixture sets the body-size
 * environment variable before the factory starts the program, and it keeps the console log as it
 * stood right after start. All tests in the "On premises" collection share that one running host,
 * which is stopped once at the end. Most tests post XML to the two receive endpoints and expect
 * either a REPOST or NOIMAGE answer, or the licence refusal that the test server passes back as an
 * exception. Other tests edit Config.xml through Service.WithConfig and wait for the live reload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using IntegrationsUtil;
using Obnevio.RepositoryAccess;
using Xunit;

namespace LaserAppListener.Tests
{
    /// <summary>
    /// xUnit builds one instance before the first test of the collection and disposes it after the
    /// last, so every test here talks to the same host.
    /// </summary>
    public class OnPremisesService : IDisposable
    {
        public readonly ListenerFactory Factory;
        public readonly HttpClient Client;
        public readonly string StartLog;

        public OnPremisesService()
        {
            // Must be set before the factory starts the program, which reads the limit from the
            // environment; the start-up test expects exactly 500000.
            Environment.SetEnvironmentVariable("MaxRequestBodySize", "500000");
            // Touching Service runs its static constructor, which builds the working folder, so
            // this check also forces that layout to exist before the host starts.
            Assert.True(Directory.Exists(Service.Root));
            Factory = new ListenerFactory();
            // CreateClient starts the host, and the start-up login (refused for the licence) is
            // logged at that moment.
            Client = Factory.CreateClient();
            // Snapshot taken now because later tests clear the shared log through Thrown.
            StartLog = Service.Log;
        }

        /// <summary>
        /// Stop also drops the live configuration, so a later host start reads Config.xml again.
        /// </summary>
        public void Dispose() => Service.Stop(Factory);
    }

    [CollectionDefinition("On premises")]
    public class OnPremisesCollection : ICollectionFixture<OnPremisesService> { }

    [Collection("On premises")]
    public class OnPremisesTests
    {
        private readonly OnPremisesService service;
        private HttpClient Client => service.Client;

        /// <summary>
        /// xUnit injects the collection's shared fixture; no per-test host is started.
        /// </summary>
        public OnPremisesTests(OnPremisesService service) { this.service = service; }

        /// <summary>
        /// Blocks on .Result, so an exception in the server reaches the caller wrapped in an
        /// AggregateException.
        /// </summary>
        private HttpResponseMessage Send(string path, string xml) => Client.PostAsync(path, Service.Xml(xml)).Result;

        /// <summary>The test server hands the exception an action lets out to the caller (a server answers it with 500).</summary>
        private static T Thrown<T>(Action send) where T : Exception
        {
            // Clears the log first, so later checks on Service.Log only see what this one send
            // wrote.
            Service.ClearLog();
            // ThrowsAny accepts any exception, GetBaseException unwraps to the innermost one, and
            // IsType then requires exactly T, not a subclass.
            return Assert.IsType<T>(Assert.ThrowsAny<Exception>(send).GetBaseException());
        }

        private void AssertLicenceRefused(string path, string xml)
        {
            // The refusal must carry error code 9179, and the same code with its text must appear
            // in the log written during this send.
            Assert.Equal(9179, Thrown<ObnevioRepositoryException>(() => Send(path, xml)).ErrorCode);
            Assert.Contains("[9179] Not licensed for Laser App integration.", Service.Log);
        }

        [Fact]
        public void StartsOnPremisesWithItsSettingsAndLogsTheLicenceRefusal()
        {
            Assert.Equal(Program.ApplicationMode.OnPremises, Program.Mode);
            Assert.Equal("LaserAppConfig", Program.Configuration["CONFIG_TABLE_NAME"]); // appsettings.json
            Assert.Equal(500000, Program.MaxRequestBodySize);                          // environment
            Assert.Equal(NotificationLevel.Information, NLogLogger.Instance.FileNotificationsLevel); // Config.xml
            Assert.Contains("[9179] Not licensed for Laser App integration.", service.StartLog);        // login from Config.xml
            // The metrics-text path answers 404 in this setup.
            Assert.Equal(HttpStatusCode.NotFound, Client.GetAsync("/laserappreceiver/metrics-text").Result.StatusCode);
        }

        /// <summary>
        /// Runs the built listener dll in its own dotnet process with output redirected; the
        /// repository variable holds the same four values Service passes to
        /// RepositoryServer.AddRepository.
        /// </summary>
        private static Process Start(string workingDirectory, int port)
        {
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "LaserAppListener.dll"))
            { WorkingDirectory = workingDirectory, RedirectStandardError = true, RedirectStandardOutput = true };
            start.Environment["port"] = port.ToString();
            start.Environment["OBNEVIO_REPOSITORIES"] = "localhost|LaserApp|laserapp|laserapp";
            return Process.Start(start);
        }

        [Fact]
        public void StartedProgramLogsInServesAndAnswersAnUploadWithTheLicenceError()
        {
            // Binding to port 0 lets the OS pick a free port; the listener is stopped at once so
            // the child process can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            using (var process = Start(Service.Root, port))
            using (var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/laserappreceiver/") })
            {
                // Reading stdout starts right away so the child cannot block on a full output
                // pipe; the task completes only once the process ends.
                var output = process.StandardOutput.ReadToEndAsync();
                try
                {
                    // Polls up to 600 tenths of a second (60 s); connection errors while the
                    // process is still starting count as not ready.
                    Assert.True(Service.Eventually(() => { try { return client.GetAsync("Content/ConfirmationPage.html").Result.IsSuccessStatusCode; } catch { return false; } }, 600));
                    // Outside the test server, the licence exception reaches the client as a plain
                    // 500.
                    Assert.Equal(HttpStatusCode.InternalServerError, client.PostAsync("ReceivePDF", Service.Xml(Service.Sample)).Result.StatusCode);
                }
                finally
                {
                    // Kill runs in finally so the child never outlives the test, and WaitForExit
                    // lets output.Result finish.
                    process.Kill();
                    process.WaitForExit();
                }
                // Refused at the login of the start and at the upload.
                Assert.Equal(2, output.Result.Split("[9179] Not licensed for Laser App integration.").Length - 1);
            }
        }

        [Fact]
        public void MissingConfigXmlEndsTheProgramWithExitCodeOne()
        {
            // A fresh temp folder with app/Config but no Config.xml, so start-up cannot read its
            // configuration.
            string dir = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(dir, "app", "Config"));
            using (var process = Start(dir, 0))
            {
                var errors = process.StandardError.ReadToEndAsync();
                // Waits at most 60 s; on timeout the process is killed before the assert fails, so
                // nothing is left running.
                bool exited = process.WaitForExit(60000);
                if (!exited) process.Kill();
                Assert.True(exited);
                Assert.Equal(1, process.ExitCode);
                Assert.Contains("Error reading configuration.", errors.Result);
            }
            // Only reached when every assert passed.
            Directory.Delete(dir, true);
        }

        [Fact]
        public void StaticFilesAreServedUnderContent()
        {
            var response = Client.GetAsync("/laserappreceiver/Content/ConfirmationPage.html").Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // The placeholder is still present, so the static path serves the file as stored,
            // without filling it in.
            Assert.Contains("%(PlaceHolder for forms list)", response.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void PostWithoutImageIsAnsweredWithTheRepostAddress()
        {
            // Covers a single form whose DPostFormat is switched to XML_DOCUMENT and a two-form
            // post with that format.
            foreach (string xml in new[] { Post.NoImage(Service.Sample), Post.Multi("XML_DOCUMENT") })
            {
                var response = Send("/laserappreceiver/ReceivePDF", xml);
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                // Carriage returns are removed so the comparison holds whatever newline style the
                // response uses.
                Assert.Equal("<DPRESULT>\n  <RESULT>REPOST</RESULT>\n  <URL>http://localhost/laserappreceiver/ReceivePDF</URL>\n</DPRESULT>",
                    response.Content.ReadAsStringAsync().Result.Replace("\r", ""));
            }
        }

        [Fact]
        public void PostWithImageEndsAtTheLicenceCheck()
        {
            // A single form and a two-form post, both carrying the PDF, each get past parsing and
            // stop at the licence check.
            AssertLicenceRefused("/laserappreceiver/ReceivePDF", Service.Sample);
            AssertLicenceRefused("/laserappreceiver/ReceivePDF", Post.Multi());
        }

        [Fact]
        public void AnywherePostIsAnsweredNoImageOrEndsAtTheLicenceCheck()
        {
            // Without an image the Anywhere endpoint answers NOIMAGE; with an image and two forms
            // it reaches the licence check.
            var response = Send("/laserappreceiver/ReceivePDFLAAnywhere", Post.Anywhere(false, "Form A"));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("<RESULT>NOIMAGE</RESULT>", response.Content.ReadAsStringAsync().Result);
            AssertLicenceRefused("/laserappreceiver/ReceivePDFLAAnywhere", Post.Anywhere(true, "Form A", "Form B"));
        }

        [Fact]
        public void MalformedPostIsLoggedAndFails()
        {
            // An unclosed element fails in the XML reader, while a wrong root element fails in
            // XmlSerializer; each failure is logged with its message.
            Thrown<System.Xml.XmlException>(() => Send("/laserappreceiver/ReceivePDF", "<FORM>"));
            Assert.Contains("Message: Unexpected end of file", Service.Log);
            Thrown<InvalidOperationException>(() => Send("/laserappreceiver/ReceivePDFLAAnywhere", "<Other/>"));
            Assert.Contains("<Other xmlns=''> was not expected.", Service.Log);
        }

        [Fact]
        public void DebugWritePostDataWritesEachPostUnderReceivedPosts()
        {
            // The count is taken first, so files already in the folder do not affect the check of
            // two new ones.
            string folder = Path.Combine(Service.App, "ReceivedPosts");
            int before = Directory.GetFiles(folder).Length;
            string xml = Post.NoImage(Service.Sample);
            Service.WithConfig(() =>
            {
                Send("/laserappreceiver/ReceivePDF", xml);
                Send("/laserappreceiver/ReceivePDFLAAnywhere", Post.Anywhere(false, "Form A"));
            }, "<DebugWritePostData>false</DebugWritePostData>", "<DebugWritePostData>true</DebugWritePostData>");
            var written = Directory.GetFiles(folder).Select(File.ReadAllText).ToList();
            // One file per post, and the ReceivePDF body is stored exactly as it was sent.
            Assert.Equal(before + 2, written.Count);
            Assert.Contains(xml, written);
        }

        [Fact]
        public void EditingConfigXmlReloadsLoggingLevelAndLogin()
        {
            // Both the level and the user are swapped in one edit; the login as "nobody" must log
            // error 9010, and after the file is restored the level must return to Information.
            Service.WithConfig(() =>
            {
                Assert.True(Service.Eventually(() => NLogLogger.Instance.FileNotificationsLevel == NotificationLevel.Warning));
                Assert.True(Service.Eventually(() => Service.Log.Contains("[9010] Access denied")));
            }, "<NotificationLevel>Information</NotificationLevel>", "<NotificationLevel>Warning</NotificationLevel>",
               "<ObnevioUserName>laserapp</ObnevioUserName>", "<ObnevioUserName>nobody</ObnevioUserName>");
            Assert.True(Service.Eventually(() => NLogLogger.Instance.FileNotificationsLevel == NotificationLevel.Information));
        }

        [Fact]
        public void TrustedAppConfigurationShowsTheServerErrorWithoutLicence()
        {
            // Without a licence, the GET page shows the repository error.
            Assert.Contains("Repository unavailable", Client.GetStringAsync("/laserappreceiver/LaserAppUserConfig").Result);

            var form = new Dictionary<string, string> { { "repo", "" }, { "FirstName", "Ann" }, { "LastName", "Lee" } };
            // A post without an antiforgery token is refused with 400 before the handler runs.
            Assert.Equal(HttpStatusCode.BadRequest, Client.PostAsync("/laserappreceiver/LaserAppUserConfig", new FormUrlEncodedContent(form)).Result.StatusCode);

            // A token pair from the app's own antiforgery service: the request token goes in the
            // form and the cookie token in a cookie with the configured name, so validation passes
            // and the handler answers.
            var tokens = service.Factory.Services.GetRequiredService<IAntiforgery>().GetAndStoreTokens(new DefaultHttpContext { RequestServices = service.Factory.Services });
            form[tokens.FormFieldName] = tokens.RequestToken;
            var request = new HttpRequestMessage(HttpMethod.Post, "/laserappreceiver/LaserAppUserConfig") { Content = new FormUrlEncodedContent(form) };
            request.Headers.Add("Cookie", service.Factory.Services.GetRequiredService<IOptions<AntiforgeryOptions>>().Value.Cookie.Name + "=" + tokens.CookieToken);
            var response = Client.SendAsync(request).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("Repository unavailable", response.Content.ReadAsStringAsync().Result);
        }
    }
}
