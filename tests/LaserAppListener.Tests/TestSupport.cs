/*
 * Support code shared by the listener tests. Service's static constructor copies the project's app
 * folder and appsettings.json into a unique temp root and sends Console.Out into an in-memory log.
 * It also registers a repository with three fields and makes the root the current directory, all
 * before any test uses Service. ListenerFactory hosts the service with that root as content root.
 * WithConfig edits Config.xml and waits by serializing the live configuration until the edit shows
 * up. Post builds request bodies by string edits of the sample post. Tests run one at a time
 * because they share the console, the current directory and the config file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Obnevio.RepositoryAccess;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LaserAppListener.Tests
{
    /// <summary>
    /// Runs the service's own Program.Main on the test server, in a working folder laid out as
    /// the project ships it (app/, appsettings.json, nlog.config beside the program).
    /// </summary>
    public class ListenerFactory : WebApplicationFactory<Startup>
    {
        /// <summary>
        /// A null host builder makes WebApplicationFactory fall back to its web-host builder path.
        /// </summary>
        protected override IHostBuilder CreateHostBuilder() => null;

        /// <summary>The test server allows synchronous IO as the service sets its own servers to.</summary>
        protected override void ConfigureWebHost(IWebHostBuilder builder) =>
            builder.UseContentRoot(Service.Root).ConfigureServices(services => services.Configure<TestServerOptions>(options => options.AllowSynchronousIO = true));
    }

    public static class Service
    {
        public const string Server = "localhost", Repository = "LaserApp", CloudRepository = "cloudrepo";
        /// <summary>
        /// Climbs five folders from the test output folder to reach the service project beside the
        /// tests.
        /// </summary>
        public static readonly string Project = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../LaserAppListener"));
        /// <summary>
        /// A new GUID per run, so separate test runs never share a working folder.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "laserapp-tests-" + Guid.NewGuid().ToString("N"));
        public static string App => Path.Combine(Root, "app");
        public static string ConfigFile => Path.Combine(App, "Config", "Config.xml");

        static Service()
        {
            // Copies every file under the project's app folder and keeps its relative path.
            foreach (string file in Directory.GetFiles(Path.Combine(Project, "app"), "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(App, Path.GetRelativePath(Path.Combine(Project, "app"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            // Deletes the folder on a best-effort basis at exit; an IOException, for example a
            // file still in use, is ignored.
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
            File.Copy(Path.Combine(Project, "appsettings.json"), Path.Combine(Root, "appsettings.json"));
            // Log and ClearLog lock Console.Out, the synchronized writer that also locks itself
            // during each write, so a read never sees half of an entry.
            Console.SetOut(TextWriter.Synchronized(new StringWriter(s_log)));
            // The repository and its Client, Forms (multi-value) and Sent By fields are what the
            // service logs in to and files posts against.
            RepositoryServer.AddRepository(Server, Repository, "laserapp", "laserapp");
            RepositoryServer.DefineField(Server, Repository, "Client", FieldType.Text);
            RepositoryServer.DefineField(Server, Repository, "Forms", FieldType.Text, isMultiValue: true);
            RepositoryServer.DefineField(Server, Repository, "Sent By", FieldType.Text);
            // Relative paths then resolve inside the copied layout, as they would in a shipped
            // install.
            Directory.SetCurrentDirectory(Root);
        }

        /// <summary>
        /// Static field initializers run before the static constructor body, so this builder
        /// already exists when SetOut wraps it.
        /// </summary>
        private static readonly StringBuilder s_log = new StringBuilder();

        /// <summary>What the service logged to the console (nlog.config's console target).</summary>
        public static string Log { get { lock (Console.Out) return s_log.ToString(); } }

        public static void ClearLog() { lock (Console.Out) s_log.Clear(); }

        /// <summary>Stops the service; the next Program.Main reads Config.xml anew, as a new process would.</summary>
        public static void Stop(ListenerFactory factory)
        {
            factory.Dispose();
            Globals.LiveConfigInstance.Dispose();
            // Cleared so the next program start creates a new live configuration.
            Globals.LiveConfigInstance = null;
        }

        /// <summary>
        /// Read from disk on every access, so each caller gets its own string.
        /// </summary>
        public static string Sample => File.ReadAllText(Path.Combine(Project, "samples", "LaserAppPost.xml"));

        public static string PdfBase64 => Post.Between(Sample, "<FormData>", "</FormData>");

        public static HttpContent Xml(string xml) => new StringContent(xml, Encoding.UTF8, "application/xml");

        /// <summary>Waits until the condition holds (at most tenths / 10 s).</summary>
        public static bool Eventually(Func<bool> condition, int tenths = 200)
        {
            // Checks up to tenths times with 100 ms sleeps, then once more and returns that
            // result; the default of 200 waits about 20 s.
            for (int i = 0; i < tenths && !condition(); i++) Thread.Sleep(100);
            return condition();
        }

        /// <summary>Rewrites Config.xml with the replacements (old, new, ...), waits for the reload,
        /// runs the check, and puts the file back.</summary>
        public static void WithConfig(Action check, params string[] replacements)
        {
            // Replacements come in old/new pairs; each old text must be present, so a mistyped
            // pair fails instead of silently changing nothing.
            string original = File.ReadAllText(ConfigFile), edited = original;
            for (int i = 0; i < replacements.Length; i += 2)
            {
                Assert.Contains(replacements[i], edited);
                edited = edited.Replace(replacements[i], replacements[i + 1]);
            }
            try
            {
                File.WriteAllText(ConfigFile, edited);
                // Only the first pair is used to detect that the reload happened.
                Assert.True(Eventually(() => Loaded(replacements[1])), "Config.xml was not reloaded");
                check();
            }
            finally
            {
                // Restored in finally even when the check fails, and the reload is awaited again
                // so the next test starts from the original file.
                File.WriteAllText(ConfigFile, original);
                Assert.True(Eventually(() => Loaded(replacements[0])), "Config.xml was not reloaded");
            }
        }

        /// <summary>
        /// A null ConfigData counts as not loaded yet; otherwise the live object is serialized and
        /// searched for the text.
        /// </summary>
        private static bool Loaded(string text) => Globals.LiveConfigInstance.ConfigData != null && Serialized().Contains(text);

        private static string Serialized()
        {
            var writer = new StringWriter();
            new System.Xml.Serialization.XmlSerializer(typeof(Helper.AppConfigurationData)).Serialize(writer, Globals.LiveConfigInstance.ConfigData);
            return writer.ToString();
        }

        /// <summary>
        /// Looks up non-public instance members on the runtime type, so private members declared on
        /// a base type are not found.
        /// </summary>
        public static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);

        public static void SetField(object target, string field, object value) =>
            target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);
    }

    /// <summary>LaserApp posts built from the sample.</summary>
    public static class Post
    {
        public static string Between(string text, string start, string end)
        {
            // Index just past the first start tag; the result runs up to the first end tag after
            // it.
            int i = text.IndexOf(start) + start.Length;
            return text.Substring(i, text.IndexOf(end, i) - i);
        }

        /// <summary>
        /// Switching the format to XML_DOCUMENT makes the service treat the post as carrying no
        /// image.
        /// </summary>
        public static string NoImage(string xml) => xml.Replace("<DPostFormat>PDF_DOCUMENT</DPostFormat>", "<DPostFormat>XML_DOCUMENT</DPostFormat>");

        /// <summary>The sample's data as a LASMultiForm of two forms.</summary>
        public static string Multi(string dpostFormat = "PDF_DOCUMENT") =>
            "<LASMultiForm><FORM file='AccountApplication' name='Account Application' majv='2' minv='1' date='2025-03-14T09:30:00' />" +
            "<FORM file='Beneficiary' name='Beneficiary Form' majv='1' minv='0' date='2025-03-14T09:31:00' />" +
            Service.Sample.Substring(Service.Sample.IndexOf("<FormData>")).Replace("</FORM>", "</LASMultiForm>").Replace("PDF_DOCUMENT", dpostFormat);

        /// <summary>A LaserApp Anywhere post: one FORM, or a LASMultiForm of the given forms.</summary>
        public static string Anywhere(bool image, params string[] names)
        {
            // The index i sets the file name, minor version, date and Policy value, and the PDF
            // from the sample goes into FormData only when image is true.
            string Form(string name, int i) =>
                $"<FORM file='F{i}' name='{name}' majv='1' minv='{i}' date='2025-03-1{i}T08:00:00'><FormData>{(image ? Service.PdfBase64 : "")}</FormData>" +
                $"<FieldMappings><dfield fld='Policy' dvalue='P-{i}' /></FieldMappings></FORM>";
            // Rep, contact and broker blocks that every Anywhere post carries.
            const string common = "<RepData><rep_First>Ann</rep_First><rep_Last>Lee</rep_Last></RepData><ContactRecord><ContactName>John Smith</ContactName></ContactRecord><BrokerData><BrokerName>Acme</BrokerName></BrokerData>";
            // A single name gives one FORM with the common blocks placed before its field
            // mappings.
            if (names.Length == 1) return Form(names[0], 0).Replace("<FieldMappings>", common + "<FieldMappings>");
            // The index overload of Select numbers the forms 0, 1, and so on; the common blocks
            // follow them inside LASMultiForm.
            return "<LASMultiForm>" + string.Concat(names.Select(Form)) + common + "</LASMultiForm>";
        }
    }
}
