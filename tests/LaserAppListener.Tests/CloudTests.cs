/*
 * Runs the listener service in cloud mode for a collection of tests and checks posts, the licence
 * refusal, the trusted-app configuration and the Prometheus metrics endpoints. CloudService writes
 * a metadata file and registers the cloud repository under account "ACC-1". It puts Config.xml and
 * the trusted-app XML each into a new local DynamoDB table, and sets the four environment
 * variables before it builds the ListenerFactory. All requests carry "?repo=" with the cloud
 * repository name, and Dispose stops the service and removes the variables.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using App.Metrics.Formatters.Prometheus;
using IntegrationsUtil.Tests;
using LaserAppListener.Controllers;
using LaserAppListener.Helper;
using Obnevio.RepositoryAccess;
using ProtoBuf;
using Xunit;

namespace LaserAppListener.Tests
{
    /// <summary>
    /// The service in cloud mode: each repository's Config.xml and trusted-app configuration in the
    /// local DynamoDB, its login from the metadata-service file and the ticket stand-in.
    /// </summary>
    public class CloudService : IDisposable
    {
        private static readonly string[] Settings = { "RUNNING_IN_CLOUD", "CONFIG_TABLE_NAME", "USER_CONFIG_TABLE_NAME", "METADATA_SERVICE_FILE" };
        public readonly ListenerFactory Factory;
        public readonly HttpClient Client;

        public CloudService()
        {
            // The copy in the table differs from the file on disk in DebugWritePostData, so a
            // saved post shows which copy the app read.
            string config = File.ReadAllText(Path.Combine(Service.Project, "app", "Config", "Config.xml")).Replace("<DebugWritePostData>false", "<DebugWritePostData>true");
            // An optional Office field goes first in FieldValues. It exists only in the table's
            // copy, so the trusted-app test can tell which source was used.
            string trustedApp = File.ReadAllText(Path.Combine(Service.Project, "app", "Config", "LaserAppTrustedApplicationConfig.xml"))
                .Replace("<FieldValues>", "<FieldValues><FieldValue displayName='Office' customFieldName='Office' required='false' />");
            string metadata = Path.Combine(Service.Root, "metadata.json");
            // The file maps the repository name to its customer id and shared secret. The customer
            // id is the same account the repository is registered under on the next line.
            File.WriteAllText(metadata, "{ \"" + Service.CloudRepository + "\": { \"CustomerId\": \"ACC-1\", \"AcsSharedSecret\": \"secret\" } }");
            RepositoryServer.AddRepository(Service.CloudRepository + ".lfs.service.consul", Service.CloudRepository, null, null, "ACC-1");
            // Each call makes a new table holding one item, keyed by the repository name.
            string Table(string xml) { string table = LocalDynamo.NewTable(); LocalDynamo.Put(table, Service.CloudRepository, xml); return table; }
            // values lines up with Settings by position: the cloud flag, the Config.xml table, the
            // trusted-app table and the metadata file path.
            string[] values = { "true", Table(config), Table(trustedApp), metadata };
            // The variables are all set before ListenerFactory is created.
            for (int i = 0; i < Settings.Length; i++) Environment.SetEnvironmentVariable(Settings[i], values[i]);
            Factory = new ListenerFactory();
            Client = Factory.CreateClient();
        }

        public void Dispose()
        {
            Service.Stop(Factory);
            // Setting a variable to null removes it, so later collections don't start in cloud
            // mode.
            foreach (string setting in Settings) Environment.SetEnvironmentVariable(setting, null);
        }
    }

    /// <summary>
    /// xUnit builds one CloudService for every class in this collection and disposes it after them.
    /// </summary>
    [CollectionDefinition("Cloud")]
    public class CloudCollection : ICollectionFixture<CloudService> { }

    [Collection("Cloud")]
    public class CloudTests
    {
        private const string Query = "?repo=" + Service.CloudRepository;
        private readonly CloudService service;

        public CloudTests(CloudService service) { this.service = service; }

        private HttpResponseMessage Send(string path, string xml) => service.Client.PostAsync(path + Query, Service.Xml(xml)).Result;

        private void AssertLicenceRefused(string path, string xml)
        {
            // The log is cleared first, so the message found afterwards comes from this request.
            Service.ClearLog();
            // The refusal surfaces from the HTTP call as an exception. GetBaseException walks to
            // the innermost one, which must be the repository exception with code 9179.
            var refusal = Assert.IsType<ObnevioRepositoryException>(Assert.ThrowsAny<Exception>(() => Send(path, xml)).GetBaseException());
            Assert.Equal(9179, refusal.ErrorCode);
            Assert.Contains("[9179] Not licensed for Laser App integration.", Service.Log);
        }

        [Fact]
        public void PostWithoutImageTakesTheRepositoryConfigFromItsTableAndAnswersTheCloudAddress()
        {
            string folder = Path.Combine(Service.App, "ReceivedPosts");
            int before = Directory.GetFiles(folder).Length;
            var response = Send("/laserappreceiver/ReceivePDF", Post.NoImage(Service.Sample));
            // The answer gives the receive address with the repository query appended.
            Assert.Contains("<URL>https://localhost:5007/laserappreceiver/ReceivePDF?repo=cloudrepo</URL>", response.Content.ReadAsStringAsync().Result);
            Assert.Equal(before + 1, Directory.GetFiles(folder).Length); // DebugWritePostData is on in the table's Config.xml only
        }

        [Fact]
        public void CloudLoginThroughMetadataServiceAndTicketEndsAtTheLicenceCheck()
        {
            AssertLicenceRefused("/laserappreceiver/ReceivePDF", Service.Sample);
            // After the same refused login, the user-config page for the repository answers with
            // "Repository unavailable".
            Assert.Contains("Repository unavailable", service.Client.GetStringAsync("/laserappreceiver/LaserAppUserConfig" + Query).Result);
        }

        [Fact]
        public void TrustedAppConfigurationOfTheRepositoryComesFromItsTable()
        {
            var controller = new LaserAppUserConfigController();
            // Both fields are set by reflection, and GetConfigData is then called directly without
            // a request.
            Service.SetField(controller, "repositoryId", Service.CloudRepository);
            Service.SetField(controller, "global", Globals.GetGlobals(Service.CloudRepository));
            var config = (LaserAppLS)Service.Call(controller, "GetConfigData");
            // Office comes first, from the table's copy, ahead of the three fields the file
            // already has.
            Assert.Equal(new[] { "Office", "FirstName", "LastName", "Email" }, config.LaserAppUserInfo.FieldValues.Select(f => f.CustomFieldName));
        }

        [Fact]
        public void MetricsEndpointsShowTheReceiveCountersAndTheHealthyGauge()
        {
            Send("/laserappreceiver/ReceivePDF", Post.NoImage(Service.Sample));
            // A bare "<FORM>" post fails, so the failure counter has at least one count.
            Assert.ThrowsAny<Exception>(() => Send("/laserappreceiver/ReceivePDF", "<FORM>"));

            var textResponse = service.Client.GetAsync("/laserappreceiver/metrics-text").Result;
            // version=0.0.4 marks the Prometheus text exposition format.
            Assert.Equal("text/plain; version=0.0.4", textResponse.Content.Headers.ContentType.ToString());
            string text = textResponse.Content.ReadAsStringAsync().Result;
            Assert.Contains("# TYPE laserapplistener_healthy gauge\nlaserapplistener_healthy 1\n", text);
            // [1-9] needs a non-zero first digit, so the counter is at least 1 whatever other
            // tests in the collection posted.
            Assert.Matches(@"# TYPE laserapplistener_receivepdf_success counter\nlaserapplistener_receivepdf_success [1-9]", text);
            Assert.Matches(@"laserapplistener_receivepdf_failure [1-9]", text);

            var response = service.Client.GetAsync("/laserappreceiver/metrics").Result;
            Assert.Equal("application/vnd.google.protobuf; proto=io.prometheus.client.MetricFamily; encoding=delimited", response.Content.Headers.ContentType.ToString());
            // The protobuf endpoint writes MetricFamily messages, each preceded only by its length
            // as a base-128 varint. Field number 0 means no field header is expected before it.
            var families = Serializer.DeserializeItems<MetricFamily>(response.Content.ReadAsStreamAsync().Result, PrefixStyle.Base128, 0).ToList();
            Assert.Equal(1, families.Single(f => f.Name == "laserapplistener_healthy").Metric.Single().Gauge.Value);
            // At least 1, since the fixture is shared and other tests may post too.
            Assert.True(families.Single(f => f.Name == "laserapplistener_receivepdf_success").Metric.Single().Counter.Value >= 1);
        }
    }
}
