// Stand-in for Web.Util.Cloud.DocuSignConfig, the DocuSign integration's per-repository XML
// configuration; only the part read here (the error notification recipients).
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Web.Util.Cloud
{
    public class DocuSignConfig
    {
        public ErrorNotificationsClass ErrorNotifications { get; set; }

        public class ErrorNotificationsClass
        {
            [XmlArrayItem("Recipient")]
            public List<string> Recipients { get; set; }
        }
    }
}
