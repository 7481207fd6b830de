using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Newtonsoft.Json;

namespace LaserAppListener.Helper
{
    public static class WebAppControlDataGenerator
    {
        /// <summary>
        /// The trusted-app file (.lasxml) LaserApp is set up with: the address it posts forms to,
        /// the ids of the forms it may post there, and the user's data as one JSON object, which
        /// LaserApp sends back in every post as ControlData.User1.
        /// </summary>
        public static string GetWebAppControlDataText(Dictionary<string, string> postData, List<string> formIds, string requestUrl)
        {
            var document = new XDocument(new XDeclaration("1.0", "utf-8", null),
                new XElement("LASTrustedApp",
                    new XElement("PostURL", requestUrl),
                    new XElement("AllowedForms", formIds.Select(id => new XElement("AllowedForm", new XAttribute("id", id)))),
                    new XElement("ControlData", new XElement("User1", JsonConvert.SerializeObject(postData)))));
            return document.Declaration + "\n" + document;
        }
    }
}
