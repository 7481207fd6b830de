/*
 * Defines the object tree that XmlSerializer reads from and writes to Config.xml: login settings,
 * feature switches, metadata field mappings and target paths. LoginInfoClass also decrypts the
 * stored password and shared secret on request. LoginInfoAdapter carries UseTLS through a string
 * element so it accepts both .NET and XML boolean spellings.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LaserAppListener.Helper
{
    /// <summary>
    /// Configuration class for the app. Will be the class serialized to the xml configuration file.
    /// </summary>
    [System.Serializable]
    public class AppConfigurationData
    {
        /// <summary>
        /// Declared as LoginInfoAdapter, not LoginInfoClass, so UseTLS is read and written through
        /// UseTLSString.
        /// </summary>
        public LoginInfoAdapter LoginInfo { get; set; }

        public FeaturesClass Features { get; set; }

        public MetadataMappingClass Metadata { get; set; }

        public PathClass Path { get; set; }

    }

    [System.Serializable]
    public class LoginInfoClass{

        public string AuthenticationMode { get; set; }
        public string ObnevioServer { get; set; }

        // It gets serialized using the LoginInfoAdapter class
        [XmlIgnore()]
        public bool UseTLS { get; set; }
        public int ObnevioPortNumber { get; set; }
        public string ObnevioRepository { get; set; }
        public string ObnevioUserName { get; set; }
        public string ObnevioPassword { get; set; }
        /// <summary>
        /// When true, ObnevioPassword holds encrypted text and GetUnencryptedObnevioPassword
        /// decrypts it.
        /// </summary>
        public bool ObnevioPasswordEncrypted { get; set; }
        public string ACSAccountId { get; set; }
        public string ACSUrl { get; set; }
        public string ACSSharedSecret { get; set; }
        /// <summary>
        /// Nullable: only an explicit true triggers decryption in GetUnencryptedSharedSecret; null
        /// and false both return the stored value unchanged.
        /// </summary>
        public bool? ACSSharedSecretEncrypted { get; set; }
        /// <summary>
        /// A decryption failure returns an empty string instead of throwing, so callers get no
        /// exception and pass that value on to the session login.
        /// </summary>
        public string GetUnencryptedObnevioPassword()
        {
            if (ObnevioPasswordEncrypted)
            {
                try
                {
                    return EncryptionUtils.EncryptionHelper.DecryptPassword(ObnevioPassword);
                }
                catch (System.Exception)
                {
                    return "";
                }
            }
            else
            {
                return ObnevioPassword;
            }
        } 

        public string GetUnencryptedSharedSecret()
        {
            if (ACSSharedSecretEncrypted == true)
            {
                try
                {
                    return EncryptionUtils.EncryptionHelper.DecryptPassword(ACSSharedSecret);
                }
                catch (System.Exception)
                {
                    return "";
                }
            }
            else
            {
                return ACSSharedSecret;
            }
        } 
    }

    [System.Serializable]
    public class LoginInfoAdapter : LoginInfoClass {

        /// <summary>
        /// Written as the element named UseTLS, taking the place of the XmlIgnore'd bool property.
        /// </summary>
        [XmlElement(ElementName="UseTLS")]
        public string UseTLSString {
            // XmlConvert writes lowercase "true" or "false".
            get { return System.Xml.XmlConvert.ToString(UseTLS); }
            set {
                bool tls;
                
                // bool.TryParse accepts "true" or "false" in any letter case; if it fails,
                // XmlConvert.ToBoolean also accepts "1" and "0" and throws FormatException for
                // anything else, such as "yes", which fails the deserialization.
                if(!bool.TryParse(value, out tls)) {
                    tls = System.Xml.XmlConvert.ToBoolean(value);
                }

                UseTLS = tls;
            }
        }
    }

    [System.Serializable]
    public class FolderInfoClass
    {
        public string Tag { get; set; }
        public string DefaultVolume { get; set; }
        public string DefaultPath { get; set; }
        public string Tempdirectory { get; set; }
    }

    [System.Serializable]
    public class MetadataMappingClass
    {
        /// <summary>
        /// Serialized as a FieldValues element wrapping one FieldValue child per entry.
        /// </summary>
        [XmlArray("FieldValues")]
        [XmlArrayItem("FieldValue", typeof(FieldValueClass))]
        public List<FieldValueClass> FieldValues { get; set; }
    }

    [System.Serializable]
    public class FeaturesClass
    {
        /// <summary>
        /// Kept as text; Program treats logging as enabled when IsYesTrueOrOne returns true for it.
        /// </summary>
        public string EnableApplicationLogging { get; set; }
        /// <summary>
        /// Program parses this by name into the NotificationLevel enum.
        /// </summary>
        public string NotificationLevel { get; set; }
        public string DebugWritePostData { get; set; }
    }

    [System.Serializable]
    public class PathClass
    {
        public string TargetFolder { get; set; }
        public string TargetDocumentName { get; set; }
        public string ObnevioWebAccessURL { get; set; }
    }

    [System.Serializable]
    public class FieldValueClass
    {
        private string fieldName;
        /// <summary>
        /// Maps to the name attribute and the element text, so an entry reads as &lt;FieldValue
        /// name="X"&gt;text&lt;/FieldValue&gt;.
        /// </summary>
        [XmlAttribute("name")]
        public string FieldName
        {
            get { return fieldName; }
            set { fieldName = value; }
        }

        private string fieldValue;
        [XmlText()]
        public string FieldText
        {
            get { return fieldValue; }
            set { fieldValue = value; }
        }
    }  
}
