using IntegrationsUtil;
using LaserAppListener.Helper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Obnevio.RepositoryAccess;
using Unit = App.Metrics.Unit;

namespace LaserAppListener.Controllers
{
    [ApiController]
    [Route("[controller]")]
    [IgnoreAntiforgeryToken]
    public class ReceivePDFLAAnywhereController : ControllerBase
    {
        private IGlobals m_global;
        private string m_repository = null;

        public ReceivePDFLAAnywhereController()
        {

        }

        [HttpPost]
        public async Task<FileContentResult> ReceivePDFPost(string repo)
        {
            m_repository = repo;
            m_global = Globals.GetGlobals(repo);
            HttpContext.Response.RegisterForDispose(m_global);
            AppMetrics appMetrics = AppMetrics.GetAppMetrics();
            string endpointName = "ReceivePDFLAAnywhere";

            string xmlDataFromPost;
            using (var stream = new LimitedInputStream(Request.Body, Program.MaxRequestBodySize))
            using (var reader = new StreamReader(stream))
            {
                xmlDataFromPost = await reader.ReadToEndAsync();
            }

            string scheme = Helpers.CloudUriWorkaroundScheme(ReceivePDFController.GetAbsoluteUri(Request));
            if (MyStringExtensions.IsYesTrueOrOne(m_global.AppConfigData.Features.DebugWritePostData))
            {
                WritePostData(xmlDataFromPost);
            }

            try
            {
                var laserAppPost = new LaserAppAnywherePost(xmlDataFromPost, m_global.AppConfigData, m_repository);


                //Immediately return if no image exists
                if (!laserAppPost.HasImageData())
                {
                    appMetrics.UpdateCounter(appMetrics.CreateCounterOptions($"{endpointName}-{AppMetrics.SuccessString}", Unit.Calls.ToString()), 1);
                    return ResponseMessageBuilder.BuildNoImageResponse();
                }
                ObnevioSession lfSession = m_global.ObnevioSessionInstance;
                Session session = lfSession.Session;
                var createdDocumentInfo = ImportLaserAppAnywherePostToLF(laserAppPost, session);

                bool isSSLCall = scheme == Uri.UriSchemeHttps;
                appMetrics.UpdateCounter(appMetrics.CreateCounterOptions($"{endpointName}-{AppMetrics.SuccessString}", Unit.Calls.ToString()), 1);
                return ResponseMessageBuilder.BuildConfirmationPageHTMLResponse(laserAppPost, createdDocumentInfo, isSSLCall);
            }
            catch (Exception ex)
            {
                appMetrics.UpdateCounter(appMetrics.CreateCounterOptions($"{endpointName}-{AppMetrics.FailureString}", Unit.Calls.ToString()), 1);
                m_global.Logger.LogExceptionToFile(ex, MessageLevel.Error);
                throw;
            }

        }

        /// <summary>
        /// Imports Forms from a LaserApp Anywhere Api Post into obnevio
        /// </summary>
        /// <param name="laserAppPost"></param>
        /// <returns>A list of the ids of the created obnevio documents</returns>
        private List<DocumentIDInfo> ImportLaserAppAnywherePostToLF(LaserAppAnywherePost laserAppPost, Session session)
        {
            var createdDocumentInfo = new List<DocumentIDInfo>();
            PathClass pathConfig = m_global.AppConfigData.Path;

            for (int i = 0; i < laserAppPost.Forms.Length; i++)
            {
                var currentForm = laserAppPost.Forms[i].FormData;

                DocumentIDInfo idInfo = GeneratedDocumentInfo(laserAppPost, currentForm, i, pathConfig.TargetFolder, pathConfig.TargetDocumentName, session, m_global.Logger);
                createdDocumentInfo.Add(idInfo);
            }
            return createdDocumentInfo;
        }

        /// <summary>
        /// Generates a document in obnevio
        /// </summary>
        /// <param name="laserAppPost">laserappanywhere post</param>
        /// <param name="formData">the data to use in the created doc</param>
        /// <param name="index">the index of the input used to get the form data from the post data</param>
        /// <param name="targetFolder">the path building string</param>
        /// <param name="targetDocumentName">the path document naming string</param>
        /// <returns></returns>
        private DocumentIDInfo GeneratedDocumentInfo(LaserAppAnywherePost laserAppPost, LaserAppAnywhereData.FormData formData, int index, string targetFolder, string targetDocumentName, Session session, ILogger logger)
        {
            string evalTargetFolderString = GetCreatedTargetFolderPath(laserAppPost, targetFolder, index, logger);
            using (DocumentInfo docInfo = new DocumentInfo(session))
            using (FolderInfo userFolderInfo = EntryHelper.GetOrBuildFolderPath(evalTargetFolderString, session))
            {
                string evalTargetDocumentName = GetDocumentName(laserAppPost, targetDocumentName, index, logger);

                CreateTargetDocument(evalTargetDocumentName, userFolderInfo, docInfo);

                //import the pdf contents into the doc
                byte[] imageData = Convert.FromBase64String(formData.Text[0]);
                WriteEdocAndMetadataToDoc(laserAppPost, userFolderInfo, docInfo, imageData, index);

                return new DocumentIDInfo(docInfo.Id, userFolderInfo.Id);
            }
        }

        /// <summary>
        /// replaces tokens with LaserApp generated data and truncates each folder
        /// if they are too long
        /// </summary>
        /// <param name="laserAppPost">the associated laserapp post object</param>
        /// <param name="folderPathFormatter">the path building string</param>
        /// <param name="index">the current index that the post data is on</param>
        /// <returns>the created path</returns>
        private static string GetCreatedTargetFolderPath(LaserAppAnywherePost laserAppPost, string folderPathFormatter, int index, ILogger logger)
        {
            string evalTargetFolderString = laserAppPost.ReplaceTokens(logger, folderPathFormatter, index);
            string[] folderParts = evalTargetFolderString.Split('\\'); //split path and truncate each part to 255 since database limitation
            for (int i = 0; i < folderParts.Length; i++)
            {
                folderParts[i] = MyStringExtensions.TruncateIfTooLong(logger, folderParts[i], 255);
            }
            evalTargetFolderString = string.Join("\\", folderParts);
            return evalTargetFolderString;
        }

        /// <summary>
        /// writes the edoc and update metadata associated with a created document
        /// </summary>
        /// <param name="laserAppPost">the laserappanywhere object</param>
        /// <param name="userFolderInfo">the folder in which the document should be created</param>
        /// <param name="docInfo">the created obnevio document</param>
        /// <param name="imageData">the edoc to write to the obnevio document</param>
        /// <param name="index">the index of the data to update the document with from the post</param>
        private void WriteEdocAndMetadataToDoc(LaserAppAnywherePost laserAppPost, FolderInfo userFolderInfo, DocumentInfo docInfo, byte[] imageData, int index)
        {
            UpdateDocumentContent(docInfo, imageData);
            UpdateDocumentMetadata(docInfo, laserAppPost, index);
            SaveDocument(docInfo);

        }

        /// <summary>
        /// Save and checkin the created documen
        /// </summary>
        /// <param name="docInfo">the created document</param>
        private static void SaveDocument(DocumentInfo docInfo)
        {
            docInfo.Save();

            if (docInfo.IsCheckedOut) { docInfo.CheckIn(); }
        }

        /// <summary>
        /// Updates the document content of the creaed document
        /// </summary>
        /// <param name="docInfo">the created document</param>
        /// <param name="imageData">the data that will be used to replace the documents content</param>
        private static void UpdateDocumentContent(DocumentInfo docInfo, byte[] imageData)
        {
            using (var edocStream = docInfo.WriteEdoc("application/pdf", imageData.Length))
            {
                edocStream.Write(imageData, 0, imageData.Length);
                edocStream.Close();
            }
        }

        /// <summary>
        /// Create the document the edoc will be written to
        /// </summary>
        /// <param name="documentName">the name of the document</param>
        /// <param name="userFolderInfo">the folder in which the doc will be created in</param>
        /// <param name="docInfo">the created doc object</param>
        private static void CreateTargetDocument(string documentName, FolderInfo userFolderInfo, DocumentInfo docInfo)
        {
            docInfo.Create(userFolderInfo, documentName, EntryNameOption.AutoRename);

            if (docInfo.IsUnderVersionControl && !docInfo.IsCheckedOut) { docInfo.CheckOut(); }

            docInfo.Extension = "pdf"; //Set the extension for the content being uploaded
        }

        /// <summary>
        /// replaces tokens in the document name string with LaserApp generated data
        /// </summary>
        /// <param name="laserAppPost">the laserapp anywhere post object</param>
        /// <param name="documentNameFormatter">the document naming string</param>
        /// <param name="index">the current index in the data</param>
        /// <param name="logger">the logger to use</param>
        /// <returns>the created document name</returns>
        private static string GetDocumentName(LaserAppAnywherePost laserAppPost, string documentNameFormatter, int index, ILogger logger)
        {
            String evalTargetDocumentName = laserAppPost.ReplaceTokens(logger, documentNameFormatter, index);
            evalTargetDocumentName = MyStringExtensions.TruncateIfTooLong(logger, evalTargetDocumentName, 255);
            return evalTargetDocumentName;
        }

        /// <summary>
        /// Set the metadata of the created document using LaserApp generated data
        /// </summary>
        /// <param name="docInfo">the created document OM object</param>
        /// <param name="laserAppPost">the laserappanywhere post object</param>
        /// <param name="index">the current index in the data</param>
        private void UpdateDocumentMetadata(DocumentInfo docInfo, LaserAppAnywherePost laserAppPost, int index)
        {
            MetadataMappingClass metadata = m_global.AppConfigData.Metadata;
            var valuePairs = new Dictionary<string, object>();
            foreach (FieldValueClass item in metadata.FieldValues)
            {
                if (item.FieldText == null) { item.FieldText = string.Empty; }

                if (!TokenHelper.isPureToken(item.FieldText))
                    valuePairs[item.FieldName] = laserAppPost.ReplaceTokens(m_global.Logger, item.FieldText, index);
                else
                    valuePairs[item.FieldName] = laserAppPost.ReplaceTokenGetObject(m_global.Logger, item.FieldText, index);
            }

            //set the values
            MetadataHelper.SetMetadata(docInfo, valuePairs, docInfo.Session, m_global.Logger);

        }

        private void WritePostData(string dataToWrite)
        {
            try
            {
                string debugPath = Path.Combine(Program.GetContentRootPath(), "ReceivedPosts", Path.ChangeExtension(Guid.NewGuid().ToString(), "xml"));
                System.IO.File.WriteAllText(debugPath, dataToWrite);
            }
            catch (Exception ex)
            {
                m_global.Logger.LogMessageToFile("Unable to write post to disk: " + ex.Message, MessageLevel.Information);
            }
        }
    }
}
