using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Mvc;

namespace LaserAppListener.Helper
{
    /// <summary>
    /// The answers to LaserApp posts: a DPRESULT XML message, or the confirmation page built from
    /// the template Static/ConfirmationPage.html.
    /// </summary>
    public static class ResponseMessageBuilder
    {
        /// <summary>A LaserApp Anywhere post without image data: nothing is imported.</summary>
        public static FileContentResult BuildNoImageResponse()
        {
            return Xml(new XElement("DPRESULT", new XElement("RESULT", "NOIMAGE"), new XElement("MESSAGE", "The post holds no image data; nothing was imported.")));
        }

        /// <summary>A post without image data: asks LaserApp to post the form again, with its image, to postURL.</summary>
        public static FileContentResult BuildImmediateRepostResponse(string postURL)
        {
            return Xml(new XElement("DPRESULT", new XElement("RESULT", "REPOST"), new XElement("URL", postURL)));
        }

        public static FileContentResult BuildConfirmationPageHTMLResponse(LaserAppPost laserAppPost, Dictionary<string, int> createdDocumentInfo, bool isSSLCall)
        {
            string content = laserAppPost.UpdateSubmissionInfo(laserAppPost.AddLinks(ReadConfirmationPage(), createdDocumentInfo));
            return Html(isSSLCall ? content.Replace("%(ShowLockIcon)", "") : laserAppPost.HideLockIcon(content));
        }

        /// <summary>The links of an Anywhere post are in its forms list, so the page's own link block stays hidden.</summary>
        public static FileContentResult BuildConfirmationPageHTMLResponse(LaserAppAnywherePost laserAppPost, List<DocumentIDInfo> createdDocumentInfo, bool isSSLCall)
        {
            string content = laserAppPost.UpdateSubmissionInfo(laserAppPost.AddLinks(ReadConfirmationPage(), createdDocumentInfo)).Replace("%(ShowLinks)", "display:none;");
            return Html(isSSLCall ? content.Replace("%(ShowLockIcon)", "") : laserAppPost.HideLockIcon(content));
        }

        private static string ReadConfirmationPage()
        {
            return File.ReadAllText(Path.Combine(Program.GetContentRootPath(), "Static", "ConfirmationPage.html"));
        }

        private static FileContentResult Html(string content)
        {
            return new FileContentResult(Encoding.UTF8.GetBytes(content), "text/html; charset=utf-8");
        }

        private static FileContentResult Xml(XElement message)
        {
            return new FileContentResult(Encoding.UTF8.GetBytes(message.ToString()), "text/xml; charset=utf-8");
        }
    }
}
