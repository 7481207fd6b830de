namespace SyroDor
{

    #pragma warning disable 1591

    /// <summary>
    /// A LaserApp post of one form. Root element FORM with no namespace; the form's identity is
    /// carried in attributes, the data in the child elements.
    /// </summary>
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlRootAttribute("FORM", Namespace="", IsNullable=false)]
    public class FORM {

        [global::System.Xml.Serialization.XmlAttributeAttribute()]
        public string file { get; set; }

        [global::System.Xml.Serialization.XmlAttributeAttribute()]
        public string name { get; set; }

        [global::System.Xml.Serialization.XmlAttributeAttribute()]
        public string majv { get; set; }

        [global::System.Xml.Serialization.XmlAttributeAttribute()]
        public string minv { get; set; }

        [global::System.Xml.Serialization.XmlAttributeAttribute()]
        public System.DateTime date { get; set; }

        public FormData FormData { get; set; }

        public ControlData ControlData { get; set; }

        public ContactRecord ContactRecord { get; set; }

        public BrokerData BrokerData { get; set; }

        private static global::System.Xml.Serialization.XmlSerializer serializer = new global::System.Xml.Serialization.XmlSerializer(typeof(FORM));

        /// <summary>
        /// Malformed XML or another root element throws InvalidOperationException.
        /// </summary>
        public static FORM Deserialize(string xml) {
            using (global::System.IO.StringReader stringReader = new global::System.IO.StringReader(xml)) {
                return ((FORM)(serializer.Deserialize(global::System.Xml.XmlReader.Create(stringReader))));
            }
        }
    }

    /// <summary>
    /// A LaserApp post of several forms: root element LASMultiForm with no namespace, one FORM
    /// element per form and the data of the whole post beside them.
    /// </summary>
    [global::System.SerializableAttribute()]
    [global::System.Xml.Serialization.XmlRootAttribute("LASMultiForm", Namespace="", IsNullable=false)]
    public class LASMultiForm {

        [global::System.Xml.Serialization.XmlElementAttribute("FORM")]
        public System.Collections.Generic.List<FORM> FORM { get; set; } = new System.Collections.Generic.List<FORM>();

        public FormData FormData { get; set; }

        public ControlData ControlData { get; set; }

        public ContactRecord ContactRecord { get; set; }

        public BrokerData BrokerData { get; set; }

        private static global::System.Xml.Serialization.XmlSerializer serializer = new global::System.Xml.Serialization.XmlSerializer(typeof(LASMultiForm));

        /// <summary>
        /// Malformed XML or another root element throws InvalidOperationException.
        /// </summary>
        public static LASMultiForm Deserialize(string xml) {
            using (global::System.IO.StringReader stringReader = new global::System.IO.StringReader(xml)) {
                return ((LASMultiForm)(serializer.Deserialize(global::System.Xml.XmlReader.Create(stringReader))));
            }
        }
    }

    /// <summary>
    /// The image of the post as element text; Text[0] is the PDF in base64.
    /// </summary>
    [global::System.SerializableAttribute()]
    public class FormData {

        [global::System.Xml.Serialization.XmlTextAttribute()]
        public System.Collections.Generic.List<string> Text { get; set; } = new System.Collections.Generic.List<string>();
    }

    /// <summary>
    /// How the post was sent. User1 holds the user's data from the trusted-app file as a JSON
    /// object, e.g. {"FirstName":"Ann","LastName":"Lee"}.
    /// </summary>
    [global::System.SerializableAttribute()]
    public class ControlData {

        public string User1 { get; set; }

        public DPostFormat DPostFormat { get; set; }
    }

    /// <summary>
    /// XML_DOCUMENT: the post carries the form data only, no image.
    /// </summary>
    [global::System.SerializableAttribute()]
    public enum DPostFormat {

        XML_DOCUMENT,

        PDF_DOCUMENT,
    }

    [global::System.SerializableAttribute()]
    public class ContactRecord {

        public string ClientFirstName { get; set; }

        public string ClientLastName { get; set; }
    }

    [global::System.SerializableAttribute()]
    public class BrokerData {

        public string BrokerName { get; set; }

        public string BrokerNumber { get; set; }
    }

    #pragma warning restore 1591
}
