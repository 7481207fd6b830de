/*
 * Runs the installer custom actions of the MireVex and TorroVex libraries against a temporary
 * applicationHost.config and checks what they write and log. Each test writes the file, calls Run
 * to invoke an action by reflection with a session built from a property dictionary, then checks
 * the file, a session property or the log lines. Every theory runs once per library in Libraries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace CustomActions.Tests
{
    // The IIS stand-in reads the file named by a process-wide environment variable, so all tests
    // stay in this one class, which xunit runs one test at a time.
    public class CustomActionsTests : IDisposable
    {
        /// <summary>
        /// Each type needs public static methods named after the actions that take a Session and
        /// return ActionResult, because Run finds them by name. An entry added here joins every
        /// theory.
        /// </summary>
        private static readonly Dictionary<string, Type> Libraries = new Dictionary<string, Type>
        {
            ["MireVex"] = typeof(MireVex.CustomActions),
            ["TorroVex"] = typeof(TorroVex.CustomActions),
        };

        public static IEnumerable<object[]> Libs => Libraries.Keys.Select(k => new object[] { k });

        /// <summary>
        /// xunit builds a new instance for each test, so each test gets its own folder and its own
        /// config file.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("customactions").FullName;
        private readonly string config;

        public CustomActionsTests()
        {
            config = Path.Combine(dir, "applicationHost.config");
            Environment.SetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG", config);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// The sites markup goes under system.applicationHost and the restriction entries under
        /// system.webServer/security/isapiCgiRestriction; either may be empty.
        /// </summary>
        private void WriteConfig(string sites, string restrictions = "")
        {
            File.WriteAllText(config, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<configuration>\n"
                + "  <system.applicationHost>" + sites + "</system.applicationHost>\n"
                + "  <system.webServer><security><isapiCgiRestriction>" + restrictions
                + "</isapiCgiRestriction></security></system.webServer>\n</configuration>\n");
        }

        /// <summary>
        /// CustomActionData is set only when one is given, so SetWebSiteDescProp runs without it.
        /// Any result other than Success fails the test before the caller's own assertions.
        /// </summary>
        private static Session Run(string lib, string action, string customActionData = null)
        {
            var properties = new Dictionary<string, string>();
            if (customActionData != null)
                properties["CustomActionData"] = customActionData;
            var session = new Session(properties);
            var result = (ActionResult)Libraries[lib].GetMethod(action).Invoke(null, new object[] { session });
            Assert.Equal(ActionResult.Success, result);
            return session;
        }

        [Theory]
        [MemberData(nameof(Libs))]
        public void EnableASPNETExtension_AllowsEveryEntryMatchingGroupIdOrDescription(string lib)
        {
            // a.dll matches by groupId and b.dll only by description, each in different letter
            // case from the name passed, so both must become allowed. c.dll is another version and
            // d.dll has neither attribute, so both stay false.
            WriteConfig("", "<add path='a.dll' allowed='false' groupId='ASP.NET v4.0.30319' description='ASP.NET 4' />"
                + "<add path='b.dll' allowed='false' groupId='Other' description='asp.net V4.0.30319' />"
                + "<add path='c.dll' allowed='false' groupId='ASP.NET v2.0.50727' description='ASP.NET v2.0.50727' />"
                + "<add path='d.dll' allowed='false' />");

            Session session = Run(lib, "EnableASPNETExtension", "asp.net v4.0.30319");

            var allowed = XDocument.Load(config).Descendants("add").ToDictionary(e => (string)e.Attribute("path"), e => (string)e.Attribute("allowed"));
            Assert.Equal(new[] { "true", "true", "false", "false" }, new[] { "a.dll", "b.dll", "c.dll", "d.dll" }.Select(p => allowed[p]));
            Assert.Equal(new[] { "Enter EnableASPNETExtension", "ASPNET Extension Name:asp.net v4.0.30319", "Finished EnableASPNETExtension" }, session.LogLines);
        }

        [Theory]
        [MemberData(nameof(Libs))]
        public void EnableASPNETExtension_NameMatchingNothing_LeavesFileUntouched(string lib)
        {
            WriteConfig("", "<add path='a.dll' allowed='false' groupId='ASP.NET v4.0.30319' description='ASP.NET v4.0.30319' />");
            string before = File.ReadAllText(config);
            // The write time is set to an old value first, so any rewrite of the file shows up in
            // the time check, even one with identical text.
            var written = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(config, written);

            Run(lib, "EnableASPNETExtension", "ASP.NET v2.0.50727");

            Assert.Equal(written, File.GetLastWriteTimeUtc(config));
            Assert.Equal(before, File.ReadAllText(config));
        }

        private static string Site(int id, string name, params string[] bindings)
        {
            return "<site name='" + name + "' id='" + id + "'><bindings>"
                + string.Concat(bindings.Select(b => "<binding protocol='http' bindingInformation='" + b + "' />"))
                + "</bindings></site>";
        }

        private static readonly Dictionary<string, (string Sites, string Expected)> SiteCases = new Dictionary<string, (string, string)>
        {
            // Each case gives the sites markup and the expected WEBSITEDESCRIPTION. Null markup
            // stands for a truncated file that fails to parse. The first case shows that id 1
            // beats an earlier site on port 80. The second shows that the first site on port 80
            // wins even with spaces around a binding's parts.
            ["id 1 before port 80"] = ("<sites>" + Site(2, "Intranet", "*:80:") + Site(1, "Main", "*:8080:") + "</sites>", "Main"),
            ["first site on port 80"] = ("<sites>" + Site(2, "Intranet", "*:8080:") + Site(3, "Shop", " *: 80 :shop") + Site(4, "Blog", "*:80:") + "</sites>", "Shop"),
            // only the first binding counts, and one without three parts gives no port
            ["else the first site"] = ("<sites>" + Site(2, "Intranet", "*:8080:") + Site(3, "Shop", "*:443:", "*:80:") + Site(4, "Blog", "*:80") + Site(5, "Empty") + "</sites>", "Intranet"),
            ["no sites"] = ("<sites />", "Default Web Site"),
            ["unreadable file"] = (null, "Default Web Site"),
        };

        /// <summary>
        /// Each row pairs a library with a case key, and the test looks up the markup and expected
        /// name in SiteCases.
        /// </summary>
        public static IEnumerable<object[]> SiteData => Libraries.Keys.SelectMany(lib => SiteCases.Keys.Select(c => new object[] { lib, c }));

        [Theory]
        [MemberData(nameof(SiteData))]
        public void SetWebSiteDescProp_SetsWebSiteDescription(string lib, string siteCase)
        {
            (string sites, string expected) = SiteCases[siteCase];
            if (sites == null)
                File.WriteAllText(config, "<configuration><system.applicationHost>");
            else
                WriteConfig(sites);

            Session session = Run(lib, "SetWebSiteDescProp");

            // The chosen name is stored in the session and logged right after the entry line.
            // Unlike EnableASPNETExtension, no finish line follows.
            Assert.Equal(expected, session["WEBSITEDESCRIPTION"]);
            Assert.Equal(new[] { "Enter SetWebSiteDescProp", expected }, session.LogLines);
        }
    }
}
