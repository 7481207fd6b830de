/*
 * Tests the on-premises listener: its import into a repository, the single-form and multi-form
 * post classes with their %(...) tokens, and the confirmation pages. It also covers password
 * decryption, the trusted-app file and the user-config view. Import sets the controller's m_global
 * field by reflection and invokes a non-public import method, so a test can read back the stored
 * folder, document, PDF and fields after logging in as "laserapp". Token tests build posts from
 * sample XML and check the text that ReplaceTokens and ReplaceTokenGetObject return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using IntegrationsUtil;
using LaserAppListener.Controllers;
using LaserAppListener.Helper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Obnevio.RepositoryAccess;
using Xunit;

namespace LaserAppListener.Tests
{
    /// <summary>The import behind the licence check, the post classes and their tokens, and the pages.</summary>
    [Collection("On premises")]
    public class ImportAndPostTests
    {
        /// <summary>
        /// One logger, wrapping the shared NLog instance, serves every ReplaceTokens call.
        /// </summary>
        private static readonly ILogger Logger = new UnifiedLogger(NLogLogger.Instance);
        private readonly OnPremisesService service;

        public ImportAndPostTests(OnPremisesService service) { this.service = service; }

        /// <summary>
        /// The getter reads the live config on every use instead of keeping a copy.
        /// </summary>
        private static AppConfigurationData Config => Globals.LiveConfigInstance.ConfigData;

        private static Session LogIn() => ObnevioSession.CreateInstance(server: Service.Server, port: 80, useTLS: false,
            repository: Service.Repository, username: "laserapp", password: "laserapp").Session;

        private static object Import(ControllerBase controller, string method, params object[] args)
        {
            // m_global must be set before the call, because the method is invoked directly without
            // the controller's request pipeline. Null is passed as the repository id here.
            Service.SetField(controller, "m_global", Globals.GetGlobals(null));
            return Service.Call(controller, method, args);
        }

        private static void AssertPdf(DocumentInfo document)
        {
            // ReadEdoc returns the stored bytes and gives back their MIME type. They must equal
            // the post's Base64 PDF, decoded.
            Assert.Equal(Convert.FromBase64String(Service.PdfBase64), document.ReadEdoc(out string mimeType));
            Assert.Equal("application/pdf", mimeType);
        }

        [Fact]
        public void ReceivePDFImportStoresTheFolderDocumentAndFieldsOfThePost()
        {
            Session session = LogIn();
            // The result maps "FolderID" and "DocumentID" to the ids of the folder and document
            // the import made.
            var ids = (Dictionary<string, int>)Import(new ReceivePDFController(), "ImportDocumentToObnevio", new LaserAppPost(Service.Sample, Config), session, Program.Logger);

            Assert.Equal(ids["FolderID"], Entry.GetEntryInfo(@"\LaserApp\Smith, John", session).Id);
            // The document under the folder is named by form name and version, the same "name
            // major.minor" text the token test expects.
            var document = (DocumentInfo)Entry.GetEntryInfo(@"\LaserApp\Smith, John\Account Application 2.1", session);
            Assert.Equal(ids["DocumentID"], document.Id);
            AssertPdf(document);
            var fields = document.GetFieldValues();
            Assert.Equal("John Smith", fields["Client"]);
            // Forms holds several values, so it is compared as a sequence of objects.
            Assert.Equal(new[] { "Account Application" }, ((System.Collections.IEnumerable)fields["Forms"]).Cast<object>());
            Assert.Equal("Ann Lee", fields["Sent By"]);
        }

        [Fact]
        public void AnywhereImportStoresOneDocumentPerFormNamedByIndexTokens()
        {
            Session session = LogIn();
            Service.WithConfig(() =>
            {
                // A two-form post yields two DocumentIDInfo entries, in form order.
                var ids = (List<DocumentIDInfo>)Import(new ReceivePDFLAAnywhereController(), "ImportLaserAppAnywherePostToLF", new LaserAppAnywherePost(Post.Anywhere(true, "Form A", "Form B"), Config), session);
                int folder = Entry.GetEntryInfo(@"\Anywhere\John Smith", session).Id;
                // Each document is named by its form name and the Policy mapping with the same
                // index. For example, index 1 gives "Form B P-1".
                foreach (var (name, id) in new[] { ("Form A P-0", ids[0]), ("Form B P-1", ids[1]) })
                {
                    var document = (DocumentInfo)Entry.GetEntryInfo(@"\Anywhere\John Smith\" + name, session);
                    Assert.Equal((document.Id, folder), (id.DocID, id.ParentfolderID));
                    AssertPdf(document);
                    // Every document gets all the post's form names in Forms, not only its own.
                    Assert.Equal(new[] { "Form A", "Form B" }, ((System.Collections.IEnumerable)document.GetFieldValues()["Forms"]).Cast<object>());
                }
            }, @"<TargetFolder>\LaserApp\%(ContactRecord.ClientLastName), %(ContactRecord.ClientFirstName)</TargetFolder>", @"<TargetFolder>\Anywhere\%(ContactRecord.ContactName)</TargetFolder>",
               "<TargetDocumentName>%(Forms.0.name) %(Forms.0.majv).%(Forms.0.minv)</TargetDocumentName>", "<TargetDocumentName>%(Forms.Index.name) %(FieldMappings.Index.Policy)</TargetDocumentName>");
        }

        [Fact]
        public void OneFormMultiFormImportGivesThePageWithItsLinks()
        {
            Session session = LogIn();
            // The lazy ".*?" removes only the FORM element with file F1, up to its own closing
            // tag, which leaves a one-form post.
            string xml = System.Text.RegularExpressions.Regex.Replace(Post.Anywhere(true, "Form C", "Form D"), "<FORM file='F1'.*?</FORM>", "");
            Service.WithConfig(() =>
            {
                var post = new LaserAppAnywherePost(xml, Config);
                var ids = (List<DocumentIDInfo>)Import(new ReceivePDFLAAnywhereController(), "ImportLaserAppAnywherePostToLF", post, session);
                // The page is built from the same post and the ids the import returned.
                string page = Encoding.UTF8.GetString(ResponseMessageBuilder.BuildConfirmationPageHTMLResponse(post, ids, false).FileContents);
                Assert.Contains("Form C (version 1.0)</br>", page);
                // Links combine the WebAccess URL, the repository name and the ids. The document
                // link uses "id=", and the folder link uses "#id=" with "view=browse".
                Assert.Contains($"href='https://localhost/WebAccess/ElectronicFile.aspx?db=LaserApp&id={ids[0].DocID}'>Form</a>", page);
                Assert.Contains($"href='https://localhost/WebAccess/index.aspx?db=LaserApp#id={ids[0].ParentfolderID};view=browse'>Parent folder</a>", page);
            }, @"<TargetFolder>\LaserApp\%(ContactRecord.ClientLastName), %(ContactRecord.ClientFirstName)</TargetFolder>", @"<TargetFolder>\Anywhere\%(ContactRecord.ContactName)</TargetFolder>",
               "<ObnevioWebAccessURL></ObnevioWebAccessURL>", "<ObnevioWebAccessURL>https://localhost/WebAccess</ObnevioWebAccessURL>");
        }

        [Fact]
        public void TokensReadEachPartOfASingleFormPost()
        {
            var post = new LaserAppPost(Service.Sample, Config);
            Assert.Equal("Account Application", post.FormName);
            Assert.True(post.HasImageData());
            Assert.False(new LaserAppPost(Post.NoImage(Service.Sample), Config).HasImageData());
            string Replace(string text) => post.ReplaceTokens(Logger, text);
            // Group and field names in tokens are matched without regard to case.
            Assert.Equal("Smith, John", Replace("%(ContactRecord.ClientLastName), %(contactrecord.clientfirstname)"));
            Assert.Equal("Account Application 2.1", Replace("%(Forms.0.name) %(Forms.0.majv).%(Forms.0.minv)"));
            Assert.Equal("Acme Brokers 42", Replace("%(BrokerData.BrokerName) %(BrokerData.BrokerNumber)"));
            Assert.Equal("PDF_DOCUMENT", Replace("%(ControlData.DPostFormat)"));
            // A user-data key the post doesn't have gives empty text.
            Assert.Equal("Ann|", Replace("%(UserCustomData.firstname)|%(UserCustomData.Phone)"));
            // A token with the "LF." prefix loses only that prefix and is otherwise left as a
            // token.
            Assert.Equal("%(Entry.Id)", Replace("%(LF.Entry.Id)"));
            // An unknown group, an out-of-range form index and an unknown field all become empty
            // text, while the text around them is kept.
            Assert.Equal("[||]", Replace("[%(Unknown.X)|%(Forms.5.name)|%(ContactRecord.Nothing)]"));
            Assert.Equal("Plain text", Replace("Plain text"));
        }

        [Fact]
        public void MultiFormPostListsEveryFormAndItsIndexTokensMeanAll()
        {
            var post = new LaserAppPost(Post.Multi(), Config);
            Assert.Equal(new[] { "Account Application", "Beneficiary Form" }, post.Forms.Select(f => f.name));
            Assert.Equal(("John", "Ann"), (post.ContactRecord.ClientFirstName, post.UserCustomData["FirstName"]));
            Assert.True(post.HasImageData());
            Assert.False(new LaserAppPost(Post.Multi("XML_DOCUMENT"), Config).HasImageData());
            Assert.Equal("Beneficiary Form", post.ReplaceTokens(Logger, "%(Forms.1.name)"));
            // Index stands for every form. ReplaceTokens joins the values with ", ", while
            // ReplaceTokenGetObject returns them as a list, and a numeric index gives a single
            // string.
            Assert.Equal("Account Application, Beneficiary Form", post.ReplaceTokens(Logger, "%(Forms.Index.name)"));
            Assert.Equal(new List<string> { "Account Application", "Beneficiary Form" }, post.ReplaceTokenGetObject(Logger, "%(Forms.Index.name)"));
            Assert.Equal("Account Application", post.ReplaceTokenGetObject(Logger, "%(Forms.0.name)"));
        }

        [Fact]
        public void CustomFormDataComesFromTheXslOfTheFormInConfig()
        {
            const string xsl = "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'><xsl:template match='/'>" +
                "<Data><Broker><xsl:value-of select='//BrokerData/BrokerName' /></Broker></Data></xsl:template></xsl:stylesheet>";
            // The form's XSL is looked up by its file attribute in the Config folder. Outside.xsl
            // is written one level up to check that a "../Outside" file attribute doesn't reach
            // it.
            File.WriteAllText(Path.Combine(Service.App, "Config", "AccountApplication.xsl"), xsl);
            File.WriteAllText(Path.Combine(Service.App, "Outside.xsl"), xsl);
            var post = new LaserAppPost(Post.Multi(), Config);
            // Beneficiary has no XSL file, so its token is empty, while AccountApplication reads
            // the broker name through its stylesheet.
            Assert.Equal("Acme Brokers|", post.ReplaceTokens(Logger, "%(CustomFormData.AccountApplication.Broker)|%(CustomFormData.Beneficiary.Broker)"));
            Assert.False(post.FormFieldData.ContainsKey("Beneficiary"));  // no .xsl for it
            var outside = new LaserAppPost(Service.Sample.Replace("file=\"AccountApplication\"", "file=\"../Outside\""), Config);
            // The key is still added for this form, but its value is null although the file
            // exists.
            Assert.Null(outside.FormFieldData["../Outside"]);
            // the same form twice
            var twice = new LaserAppPost(Post.Multi().Replace("file='Beneficiary'", "file='AccountApplication'"), Config);
            // A form posted twice still gives one entry under its key.
            Assert.Equal("Acme Brokers", twice.ReplaceTokens(Logger, "%(CustomFormData.AccountApplication.Broker)"));
            File.WriteAllText(Path.Combine(Service.App, "Config", "F0.xsl"), xsl);
            var anywhere = new LaserAppAnywherePost(Post.Anywhere(true, "Form A", "Form B").Replace("file='F1'", "file='F0'"), Config);
            // Anywhere posts reach custom data by file name and also by form index. F0 replaced
            // F1, the second form, so "F0" and "1" read the same data.
            Assert.Equal("Acme|Acme", anywhere.ReplaceTokens(Logger, "%(CustomFormData.F0.Broker)|%(CustomFormData.1.Broker)"));
        }

        [Fact]
        public void AnywhereTokensTakeTheFormIndexAndFieldMappings()
        {
            var post = new LaserAppAnywherePost(Post.Anywhere(true, "Form A", "Form B"), Config);
            Assert.True(post.HasImageData());
            Assert.False(new LaserAppAnywherePost(Post.Anywhere(false, "Form A"), Config).HasImageData());
            // The last argument picks the form index that Index tokens use: 1 gives the second
            // form and its policy "P-1".
            Assert.Equal("Form B P-1", post.ReplaceTokens(Logger, "%(Forms.Index.name) %(FieldMappings.Index.Policy)", 1));
            Assert.Equal("Ann Lee / John Smith / Acme", post.ReplaceTokens(Logger, "%(RepData.rep_First) %(RepData.rep_Last) / %(ContactRecord.ContactName) / %(BrokerData.BrokerName)"));
            // All stands for every form and returns the list, whatever index is passed.
            Assert.Equal(new List<string> { "Form A", "Form B" }, post.ReplaceTokenGetObject(Logger, "%(Forms.All.name)", 0));
            // With one form, FieldMappings without an index reads that form's mapping.
            Assert.Equal("P-0", new LaserAppAnywherePost(Post.Anywhere(true, "Form A"), Config).ReplaceTokens(Logger, "%(FieldMappings.Policy)"));
        }

        [Fact]
        public void ConfirmationPagesListFormsClientSenderDateAndLinks()
        {
            string Page(FileContentResult result) => Encoding.UTF8.GetString(result.FileContents);
            // Only the repository name and the WebAccess URL are set, and the page needs nothing
            // else from the config.
            var config = new AppConfigurationData { LoginInfo = new LoginInfoAdapter { ObnevioRepository = "LaserApp" }, Path = new PathClass { ObnevioWebAccessURL = "https://localhost/WebAccess" } };
            var ids = new Dictionary<string, int> { { "FolderID", 7 }, { "DocumentID", 9 } };

            string page = Page(ResponseMessageBuilder.BuildConfirmationPageHTMLResponse(new LaserAppPost(Post.Multi(), config), ids, true));
            // Each form is listed with its name and major.minor version.
            Assert.Contains("<ul><li>Account Application (version 2.1)</li><li>Beneficiary Form (version 1.0)</li></ul>", page);
            Assert.Contains("Client: John Smith</p>", page);
            Assert.Contains("Sent by: Ann Lee</p>", page);
            // The date is compared through ToShortDateString, so it follows the current culture.
            Assert.Contains("Submitted: " + new DateTime(2025, 3, 14).ToShortDateString() + "</p>", page);
            Assert.Contains("href='https://localhost/WebAccess/ElectronicFile.aspx?db=LaserApp&id=9'", page);
            Assert.Contains("href='https://localhost/WebAccess/index.aspx?db=LaserApp#id=7;view=browse'", page);
            // No "%(" token is left unreplaced on the page.
            Assert.DoesNotContain("%(", page);

            page = Page(ResponseMessageBuilder.BuildConfirmationPageHTMLResponse(new LaserAppAnywherePost(Post.Anywhere(true, "Form A", "Form B"), config), new List<DocumentIDInfo> { new DocumentIDInfo(11, 7), new DocumentIDInfo(12, 7) }, false));
            Assert.Contains("ElectronicFile.aspx?db=LaserApp&id=12'>Form</a>", page);
            Assert.Contains("Sent by: Ann Lee</p>", page);
            Assert.Contains("<span style=\"display: none\"", page);  // no lock icon over http

            // With an empty WebAccess URL, the paragraph with the links is hidden.
            config.Path.ObnevioWebAccessURL = "";
            // Renaming the LastName key takes the sender's name away, so the sender shows as
            // Unknown.
            page = Page(ResponseMessageBuilder.BuildConfirmationPageHTMLResponse(new LaserAppPost(Service.Sample.Replace("\"LastName\":\"Lee\"", "\"Last\":\"Lee\""), config), ids, true));
            Assert.Contains("<p style=\"display:none;\">", page);
            Assert.Contains("Sent by: Unknown</p>", page);

            // markup in the posted names is shown as text; a post without user data is sent by Unknown
            page = Page(ResponseMessageBuilder.BuildConfirmationPageHTMLResponse(new LaserAppPost(Service.Sample.Replace(">John<", ">&lt;b&gt;John<")
                .Replace("<User1>{\"FirstName\":\"Ann\",\"LastName\":\"Lee\"}</User1>", ""), config), ids, true));
            Assert.Contains("Client: &lt;b&gt;John Smith</p>", page);
            Assert.Contains("Sent by: Unknown</p>", page);
            // The same encoding applies to a form name on the Anywhere page.
            page = Page(ResponseMessageBuilder.BuildConfirmationPageHTMLResponse(new LaserAppAnywherePost(Post.Anywhere(true, "&lt;i&gt;Form").Replace(">John Smith<", ">&lt;b&gt;John<"), config), new List<DocumentIDInfo> { new DocumentIDInfo(11, 7) }, false));
            Assert.Contains("Client: &lt;b&gt;John</p>", page);
            Assert.Contains("&lt;i&gt;Form (version 1.0)", page);
        }

        [Fact]
        public void EncryptedPasswordIsDecryptedAndOneThatFailsGivesAnEmptyPassword()
        {
            // The expected format: the key text is hashed with SHA-256 into a 32-byte AES key, and
            // the stored value is the Base64 of the 16-byte IV followed by the CBC ciphertext. For
            // "s3cret" (6 bytes), padding gives one 16-byte block, so 32 bytes in all.
            Environment.SetEnvironmentVariable("PASSWORD_ENCRYPTION_KEY", "test-key");
            byte[] encrypted;
            using (var aes = System.Security.Cryptography.Aes.Create())
            {
                aes.Key = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("test-key"));
                encrypted = aes.IV.Concat(aes.EncryptCbc(Encoding.UTF8.GetBytes("s3cret"), aes.IV)).ToArray();
            }
            var login = new LoginInfoClass { ObnevioPassword = Convert.ToBase64String(encrypted), ObnevioPasswordEncrypted = true };
            Assert.Equal("s3cret", login.GetUnencryptedObnevioPassword());
            login.ObnevioPassword = "s3cret";
            // Plain text in a field marked encrypted doesn't decrypt, and the call returns ""
            // instead of throwing.
            Assert.Equal("", login.GetUnencryptedObnevioPassword());
            login.ObnevioPasswordEncrypted = false;
            // With the flag off, the stored value is returned unchanged.
            Assert.Equal("s3cret", login.GetUnencryptedObnevioPassword());
        }

        [Fact]
        public void TrustedAppFileCarriesAddressFormsAndUserDataThatComeBackAsUser1()
        {
            var controller = new LaserAppUserConfigController();
            // Required flags and display names come from the trusted-app configuration: FirstName
            // is required and Email is not.
            Assert.Equal((true, false), ((bool)Service.Call(controller, "GetIsRequired", "FirstName"), (bool)Service.Call(controller, "GetIsRequired", "Email")));
            Assert.Equal("Last name", Service.Call(controller, "GetDisplayName", "LastName"));

            // The file carries the post URL, the allowed forms by id and the user data.
            var file = XDocument.Parse(WebAppControlDataGenerator.GetWebAppControlDataText(new Dictionary<string, string> { { "FirstName", "Bea" }, { "LastName", "Kim" } },
                new List<string> { "{3F2504E0-4F89-11D3-9A0C-0305E82C3301}" }, "http://localhost/laserappreceiver/ReceivePDF")).Root;
            Assert.Equal("http://localhost/laserappreceiver/ReceivePDF", file.Element("PostURL").Value);
            Assert.Equal("{3F2504E0-4F89-11D3-9A0C-0305E82C3301}", file.Element("AllowedForms").Element("AllowedForm").Attribute("id").Value);
            string user1 = file.Element("ControlData").Element("User1").Value;
            // The generated User1 text replaces the sample's own, so the round trip shows the post
            // reads back what the file carries.
            var post = new LaserAppPost(Service.Sample.Replace(Post.Between(Service.Sample, "<User1>", "</User1>"), user1), Config);
            Assert.Equal("Bea Kim", post.ReplaceTokens(Logger, "%(UserCustomData.FirstName) %(UserCustomData.LastName)"));
        }

        [Fact]
        public void IndexViewPostsTheRepositoryTheTokenAndOneInputPerField()
        {
            // The view is rendered with the app's own services. The trusted-app config is loaded
            // from the config path and disposed afterwards.
            using (var scope = service.Factory.Services.CreateScope())
            using (var trustedApp = new LiveConfig<LaserAppLS>(Program.GetConfigPath(), "LaserAppTrustedApplicationConfig.xml", NLogLogger.Instance))
            {
                var http = new DefaultHttpContext { RequestServices = scope.ServiceProvider };
                var route = new RouteData();
                route.Values["controller"] = "LaserAppUserConfig";
                var actionContext = new ActionContext(http, route, new ActionDescriptor());
                // With isMainPage false, FindView looks up "Index" under the folder named by the
                // route's controller value.
                var view = scope.ServiceProvider.GetRequiredService<IRazorViewEngine>().FindView(actionContext, "Index", false).View;
                var viewData = new ViewDataDictionary(new EmptyModelMetadataProvider(), new ModelStateDictionary());
                viewData["ConfigData"] = trustedApp.ConfigData;
                viewData["RepositoryId"] = "repo1";
                viewData["LastName"] = "Lee";
                // The model error set on FirstName must show up on the page.
                viewData.ModelState.AddModelError("FirstName", "First name is required.");
                var writer = new StringWriter();
                view.RenderAsync(new ViewContext(actionContext, view, viewData, new TempDataDictionary(http, scope.ServiceProvider.GetRequiredService<ITempDataProvider>()), writer, new HtmlHelperOptions())).Wait();
                string html = writer.ToString();
                Assert.Contains("<form method=\"post\" action=\"/LaserAppUserConfig\">", html);
                Assert.Contains("name=\"__RequestVerificationToken\"", html);
                Assert.Contains("<input type=\"hidden\" name=\"repo\" value=\"repo1\" />", html);
                // Splitting on "<label>" and subtracting one counts its occurrences: three labels,
                // one per field in the file's configuration.
                Assert.Equal(3, html.Split("<label>").Length - 1);
                Assert.Contains("<input name=\"LastName\" value=\"Lee\" />", html);
                Assert.Contains("First name is required.", html);
            }
        }
    }
}
