/*
 * Accepts XML posted by the LaserApp client for a repository, stores the embedded PDF as a new
 * repository document with mapped metadata, and answers with a response page. ReceivePDFPost reads
 * the body under a size limit and optionally saves the raw post to disk before parsing it. If
 * there is no image, it returns an immediate repost response; otherwise ImportDocumentToObnevio
 * resolves folder and name tokens, creates the document, writes the PDF and applies metadata
 * through UpdateDocumentMetadata. A success or failure counter is updated for each post, and
 * failures are logged and rethrown. GetAbsoluteUri is public and static because the user config
 * controller also calls it.
 */
using IntegrationsUtil;
using LaserAppListener.Helper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Obnevio.RepositoryAccess;
using Unit = App.Metrics.Unit;


namespace LaserAppListener.Controllers
{
    [ApiController]
    [Route("[controller]")]
    [IgnoreAntiforgeryToken]
    public class ReceivePDFController : ControllerBase
    {
        #region Private Fields

        /// <summary>
        /// Both fields are set at the start of ReceivePDFPost. The private helpers read m_global,
        /// so they are only valid after that point.
        /// </summary>
        private IGlobals m_global;
        private string m_repository;

        #endregion Private Fields

        #region Public Constructors

        public ReceivePDFController()
        {
        }

        #endregion Public Constructors

        #region Public Methods
    
        [HttpPost]
        [RequestSizeLimit(209715200)]
        public async Task<FileContentResult> ReceivePDFPost(string repo)
        {
            m_repository = repo;
            m_global = Globals.GetGlobals(repo);
            HttpContext.Response.RegisterForDispose(m_global);

            AppMetrics appMetrics = AppMetrics.GetAppMetrics();
            string endpointName = "ReceivePDF";

            //Read in received XML and parse
            string xmlDataFromPost;
            using (var stream = new LimitedInputStream(Request.Body, Program.MaxRequestBodySize))
            using (var reader = new StreamReader(stream))
            {
                xmlDataFromPost = await reader.ReadToEndAsync();
            }

            // Computed before the try block, so a failure here is neither counted nor logged by
            // the catch.
            String postURL = Helpers.CloudUriWorkaround(GetAbsoluteUri(Request), Request, Url, repo);

            if (MyStringExtensions.IsYesTrueOrOne(m_global.AppConfigData.Features.DebugWritePostData)) WritePostData(xmlDataFromPost);

            try
            {
                var laserAppPost = new LaserAppPost(xmlDataFromPost, m_global.AppConfigData, m_repository);

                //Immediately return if no image exists
                if (!laserAppPost.HasImageData())
                {
                    // A post without image data still counts as a success and creates no document.
                    appMetrics.UpdateCounter(appMetrics.CreateCounterOptions($"{endpointName}-{AppMetrics.SuccessString}", Unit.Calls.ToString()), 1);
                    return ResponseMessageBuilder.BuildImmediateRepostResponse(postURL);
                }
                ObnevioSession lfSession = m_global.ObnevioSessionInstance;
                Session session = lfSession.Session;
                var createdDocumentInfo = ImportDocumentToObnevio(laserAppPost, session, m_global.Logger);
                appMetrics.UpdateCounter(appMetrics.CreateCounterOptions($"{endpointName}-{AppMetrics.SuccessString}", Unit.Calls.ToString()), 1);

                string scheme = Helpers.CloudUriWorkaroundScheme(GetAbsoluteUri(Request));
                // Decides from the possibly adjusted scheme whether the confirmation page is built
                // for an HTTPS call.
                bool isSSLCall = scheme == Uri.UriSchemeHttps;

                return ResponseMessageBuilder.BuildConfirmationPageHTMLResponse(laserAppPost, createdDocumentInfo, isSSLCall);
            }
            catch (Exception ex)
            {
                appMetrics.UpdateCounter(appMetrics.CreateCounterOptions($"{endpointName}-{AppMetrics.FailureString}", Unit.Calls.ToString()), 1);
                m_global.Logger.LogExceptionToFile(ex, MessageLevel.Error);
                // A bare throw rethrows the exception with its original stack trace once it has
                // been counted and logged.
                throw;
            }

        }

        public static Uri GetAbsoluteUri(HttpRequest request)
        {
            UriBuilder uriBuilder = new UriBuilder();
            
            uriBuilder.Scheme = request.Scheme;
            uriBuilder.Host = request.Host.Host;
            // With no explicit port, -1 makes UriBuilder use the scheme's default port and leave
            // it out of the URI.
            uriBuilder.Port = request.Host.Port ?? -1;
            uriBuilder.Path = request.Path.ToString();
            uriBuilder.Query = request.QueryString.ToString();


            return uriBuilder.Uri;
        }
        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// attempts to import document to Obnevio and return any errors
        /// </summary>
        /// <param name="laserAppPost">the received LaserApp post</param>
        /// <param name="session">the repository session to use</param>
        /// <param name="logger">the logger to use</param>
        private Dictionary<string, int> ImportDocumentToObnevio(LaserAppPost laserAppPost, Session session, ILogger logger)
        {
            PathClass pathConfig = m_global.AppConfigData.Path;

            var idDictionary = new Dictionary<string, int>();

            string targetFolder = pathConfig.TargetFolder;
            string evalTargetFolderString = laserAppPost.ReplaceTokens(m_global.Logger, targetFolder);
            // Each backslash-separated folder segment is cut to 255 characters; for example, a
            // 300-character segment keeps its first 255. Empty segments are kept as they are.
            string[] folderParts = evalTargetFolderString.Split('\\'); //split path and truncate each part to 255 since database limitation
            for (int i = 0; i < folderParts.Length; i++)
            {
                if (folderParts[i].Length > 255)
                {
                    folderParts[i] = folderParts[i].Substring(0, 255);
                }
            }
            evalTargetFolderString = string.Join("\\", folderParts);

            string targetDocumentName = pathConfig.TargetDocumentName;
            string evalTargetDocumentName = laserAppPost.ReplaceTokens(m_global.Logger, targetDocumentName);
            // The document name is limited to 255 characters, the same limit the folder segments
            // use.
            if (evalTargetDocumentName.Length > 255)
            {
                evalTargetDocumentName = evalTargetDocumentName.Substring(0, 255);
            }
            evalTargetDocumentName = MyStringExtensions.TruncateIfTooLong(logger, evalTargetDocumentName, 255);

            using FolderInfo userFolderInfo = EntryHelper.GetOrBuildFolderPath(evalTargetFolderString, session );
            using var docInfo = new DocumentInfo(session);
            // AutoRename lets creation succeed when the name already exists in the folder.
            docInfo.Create(userFolderInfo, evalTargetDocumentName, EntryNameOption.AutoRename);

            //update the doc with the pdf
            if (docInfo.IsUnderVersionControl && !docInfo.IsCheckedOut) { docInfo.CheckOut(); }
         
            docInfo.Extension = "pdf"; //Set the extension for the content being uploaded

            //import the pdf contents into the doc
            byte[] imageData = Convert.FromBase64String(laserAppPost.FormData.Text[0]);
            // The edoc stream is opened with the exact byte length of the decoded PDF, and the
            // bytes are then written in a single call.
            var edocStream = docInfo.WriteEdoc("application/pdf", imageData.Length);
            edocStream.Write(imageData, 0, imageData.Length);
            edocStream.Close();

            // Metadata is set before Save and CheckIn, so the document is saved once with both its
            // content and its fields.
            UpdateDocumentMetadata(logger, docInfo, laserAppPost);

            docInfo.Save();

            if (docInfo.IsCheckedOut) { docInfo.CheckIn(); }

            // These two ids are what the confirmation page receives as createdDocumentInfo.
            idDictionary.Add("FolderID", userFolderInfo.Id);
            idDictionary.Add("DocumentID", docInfo.Id);

            return idDictionary;
        }


        /// <summary>
        /// Sets the fields according to the mapped components using the LaserApp generated data
        /// </summary>
        private void UpdateDocumentMetadata(ILogger logger, DocumentInfo docInfo, LaserAppPost laserAppPost)
        {
            MetadataMappingClass metadata = m_global.AppConfigData.Metadata;
            var valuePairs = new Dictionary<string, object>();
            foreach (FieldValueClass item in metadata.FieldValues)
            {
                // A null FieldText is stored back into the config as an empty string before token
                // handling.
                if (item.FieldText == null) { item.FieldText = string.Empty; }

                // A field that is a single token takes the token's object value as it is; any
                // other text gets string token substitution.
                if (!TokenHelper.isPureToken(item.FieldText))
                    valuePairs[item.FieldName] = laserAppPost.ReplaceTokens(m_global.Logger, item.FieldText);
                else
                    valuePairs[item.FieldName] = laserAppPost.ReplaceTokenGetObject(m_global.Logger, item.FieldText);
            }

            //set the values
            MetadataHelper.SetMetadata(docInfo, valuePairs, docInfo.Session, logger);
        }

        private void WritePostData(string dataToWrite)
        {
            try
            {
                // Each post goes to a new GUID-named .xml file under ReceivedPosts. If the write
                // fails, it is logged at Information level and the request carries on.
                string debugPath = Path.Combine(Program.GetContentRootPath(), "ReceivedPosts", Path.ChangeExtension(Guid.NewGuid().ToString(), "xml"));
                System.IO.File.WriteAllText(debugPath, dataToWrite);
            }
            catch (Exception ex)
            {
                m_global.Logger.LogMessageToFile("Unable to write post to disk: " + ex.Message, MessageLevel.Information);
            }
        }
        #endregion Private Methods
    }
}
