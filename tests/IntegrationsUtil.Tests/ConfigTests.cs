/*
 * Exercises two configuration readers against real storage. LiveConfig loads an XML file from a
 * folder and re-reads it when the file changes. DynamoXmlConfig reads the XML row for a tag from a
 * local DynamoDB table, keeps it for an expiry and may fall back to a local file. Every test makes
 * its own temporary folder and, for DynamoDB, its own table, so tests share no data. A reload
 * happens on another thread, so the tests wait for the reader's event before they read.
 */
using System;
using System.IO;
using System.Threading;
using Web.Util.Cloud;
using Xunit;

namespace IntegrationsUtil.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Builds the smallest document that deserializes into TestConfig; the tests compare only
        /// the name.
        /// </summary>
        private static string Xml(string name) => $"<TestConfig><Name>{name}</Name></TestConfig>";

        /// <summary>
        /// A unique folder under the temp path keeps each test's file writes apart; with null
        /// content the folder stays empty and holds no c.xml.
        /// </summary>
        private static string NewFolder(string fileContent = null)
        {
            string dir = Path.Combine(Path.GetTempPath(), "iu-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            if (fileContent != null) File.WriteAllText(Path.Combine(dir, "c.xml"), fileContent);
            return dir;
        }

        [Fact]
        public void LiveConfig_LoadsFile_ReloadsOnChange_AndReportsNewAndOld()
        {
            string dir = NewFolder(Xml("A"));
            var logger = new ListLogger();
            using (var config = new LiveConfig<TestConfig>(dir, "c.xml", logger))
            {
                Assert.Equal("A", config.ConfigData.Name);
                object newValue = null, oldValue = null;
                // The handler runs on the watcher's thread, so the test blocks on this event for
                // up to 15 seconds rather than racing the reload.
                var changed = new ManualResetEventSlim();
                config.DeserializeFromXMLEvent += (n, o) => { newValue = n; oldValue = o; changed.Set(); };

                File.WriteAllText(Path.Combine(dir, "c.xml"), Xml("B"));
                Assert.True(changed.Wait(TimeSpan.FromSeconds(15)));
                Assert.Equal("B", ((TestConfig)newValue).Name);
                Assert.Equal("A", ((TestConfig)oldValue).Name);
                Assert.Equal("B", config.ConfigData.Name);

                // A file that no longer parses gives the handlers no new value and is logged even
                // with application logging off.
                changed.Reset();
                logger.EnableApplicationLogging = false;
                // Truncated XML that cannot be deserialized.
                File.WriteAllText(Path.Combine(dir, "c.xml"), "<TestConfig><Name>");
                Assert.True(changed.Wait(TimeSpan.FromSeconds(15)));
                Assert.Null(newValue);
                Assert.Equal("B", ((TestConfig)oldValue).Name);
                // The "force" prefix shows the error went through the forced path, which is why it
                // is written although application logging was just turned off.
                Assert.Contains("force|Error|An error occurred reading/parsing in the configuration file", logger.All);
            }
        }

        [Fact]
        public void DynamoXmlConfig_ReadsTheTagsRow_AndKeepsItForTheExpiry()
        {
            string table = LocalDynamo.NewTable();
            LocalDynamo.Put(table, "repo1", Xml("A"));
            LocalDynamo.Put(table, "repo2", Xml("Other"));
            // The local folder holds "Local" and a second row holds "Other", so reading "A" shows
            // that only the row for tag repo1 is used. The 700 ms expiry lets the cached value go
            // stale within a second.
            var config = new DynamoXmlConfig<TestConfig>(new ListLogger(), new LaserAppDynamo(table), "repo1",
                TimeSpan.FromMilliseconds(700), NewFolder(Xml("Local")), "c.xml", null);
            Assert.Equal("A", config.ConfigData.Name);

            LocalDynamo.Put(table, "repo1", Xml("B"));
            // Inside the expiry the changed row is not seen: the cached "A" stays.
            Assert.Equal("A", config.ConfigData.Name);
            // 900 ms is past the 700 ms expiry, so the next read goes back to the table.
            Thread.Sleep(900);
            Assert.Equal("B", config.ConfigData.Name);
        }

        [Fact]
        public void DynamoXmlConfig_FallsBackToTheLocalFile_OnlyWhereAllowed()
        {
            string table = LocalDynamo.NewTable();
            string dir = NewFolder(Xml("Local"));
            var expiry = TimeSpan.FromMinutes(5);
            // The fresh table has no row for "none", so the value comes from c.xml in the folder.
            Assert.Equal("Local", new DynamoXmlConfig<TestConfig>(new ListLogger(), new LaserAppUserConfigDynamo(table), "none", expiry, dir, "c.xml", null).ConfigData.Name);

            var logger = new ListLogger();
            // With this table wrapper and false as the last argument, the missing row gives null
            // instead, plus a warning naming the tag and the table.
            Assert.Null(new DynamoXmlConfig<TestConfig>(logger, new DocuSignDynamo(table), "none", expiry, dir, "c.xml", null, false).ConfigData);
            Assert.Contains("file|Warning|No configuration for none in table " + table, logger.All);

            // A row that does not parse is logged and gives no configuration.
            LocalDynamo.Put(table, "bad", "<TestConfig>");
            logger = new ListLogger();
            // The row exists but ends after its opening tag, so deserialization fails. The error
            // is logged with the tag and ConfigData is null; the local file is not used.
            Assert.Null(new DynamoXmlConfig<TestConfig>(logger, new LaserAppDynamo(table), "bad", expiry, dir, "c.xml", null).ConfigData);
            Assert.Contains("file|Error|System.Exception: An error occurred reading the configuration of bad", logger.All);
        }
    }
}
