/*
 * Parses a posted form submission in the SyroDor schema, either a LASMultiForm root or a single
 * FORM, and exposes its contact, broker, form and control data. The constructor fills the public
 * fields that the other methods read, and it also decodes the JSON object in ControlData.User1
 * into UserCustomData, which supplies the sender name and UserCustomData tokens. Tokens are
 * resolved by dispatching on their first dotted part to one of these sections. Per-form custom
 * data is produced on first use by running Config/{file}.xsl against the posted XML. Other methods
 * fill placeholders in an HTML template with links, the form list and submission details.
 */
using IntegrationsUtil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Xsl;
using Newtonsoft.Json;

namespace LaserAppListener.Helper
{
    public class LaserAppPost
    {
        public SyroDor.FormData FormData;
        public SyroDor.ControlData ControlData;
        public SyroDor.ContactRecord ContactRecord;
        public SyroDor.BrokerData BrokerData;
        public string FormName;
        public SyroDor.FORM[] Forms;
        /// <summary>
        /// Key-value pairs decoded from ControlData.User1, keyed case-insensitively; empty when
        /// User1 is null.
        /// </summary>
        public Dictionary<string, string> UserCustomData;
        private AppConfigurationData configData;
        /// <summary>
        /// Repository name placed in link URLs; it is the constructor argument when that is
        /// non-empty, otherwise the configured one.
        /// </summary>
        private string repositoryName;

        public XmlDocument XmlDoc
        {
            get;
            set;
        }
        private SyroDor.LASMultiForm MultiForm
        {
            get;
            set;
        }

        private SyroDor.FORM SingleForm
        {
            get;
            set;
        }
        /// <summary>
        /// Cache keyed by form file id only, so CustomFormData tokens here must name the file id.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> formFieldData;
        public Dictionary<string, Dictionary<string, string>> FormFieldData
        {
            get
            {
                if (formFieldData == null)
                {
                    formFieldData = new Dictionary<string, Dictionary<string, string>> (StringComparer.InvariantCultureIgnoreCase); 
                    if (this.SingleForm != null)
                    {
                        // The single form's entry may be null when no XSL file exists;
                        // ReplaceTokenEx checks for that case.
                        this.formFieldData.Add(this.SingleForm.file, ExtractCustomData(NLogLogger.Instance, this.XmlDoc, this.SingleForm.file));
                    }
                    if (this.MultiForm != null)
                    {
                        for (int i = 0; i < this.MultiForm.FORM.Count; i++)
                        {
                            string formID = this.MultiForm.FORM[i].file;
                            var customformdata = ExtractCustomData(NLogLogger.Instance, this.XmlDoc, formID);
                            // Forms without an XSL file get no entry, and a repeated file id keeps
                            // the data of the last such form.
                            if (customformdata != null)
                                this.formFieldData[formID] = customformdata;
                        }
                    }
                }
                return formFieldData;
            }
        }

        private const string XML_ROOT_NAME = "/*";

        /// <summary>
        /// createdDocumentInfo must contain the DocumentID and FolderID keys, because both links
        /// are built before the URL check and the indexer throws KeyNotFoundException otherwise.
        /// With no web access URL, the links block is hidden with display:none; in either case the
        /// forms list is filled.
        /// </summary>
        public string AddLinks(string content, Dictionary<string, int> createdDocumentInfo)
        {
            string webAccessUrl = configData.Path.ObnevioWebAccessURL;
            string docLink = String.Format("<a style='display:inline;' target='_blank' href='{0}/ElectronicFile.aspx?db={1}&id={2}'>Download a copy of the form</a>", webAccessUrl, repositoryName, createdDocumentInfo["DocumentID"]);
            string folderLink = String.Format("<a style='display:inline;' target='_blank' href='{0}/index.aspx?db={1}#id={2};view=browse'>Open the Obnevio folder</a>", webAccessUrl, repositoryName, createdDocumentInfo["FolderID"]);
            if (String.IsNullOrEmpty(webAccessUrl))
            {
                content = content.Replace("%(ShowLinks)", "display:none;");
            }
            else
            {
                content = content.Replace("%(ShowLinks)", "");
                content = content.Replace("%(DocumentLink)", docLink);
                content = content.Replace("%(FolderLink)", folderLink);

            }
            content = UpdateFormList(content);
            return content;
        }
        public string UpdateFormList(string oldContent)
        {
            string FORM_LINE_TEMPLATE = "<li>{0} (version {1}.{2})</li>";
            string forms = "";
            foreach (SyroDor.FORM form in Forms)
            {
                forms += string.Format(FORM_LINE_TEMPLATE, WebUtility.HtmlEncode(form.name), form.majv, form.minv);
            }
            return oldContent.Replace("%(PlaceHolder for forms list)", forms);
        }

        public string UpdateSubmissionInfo(string oldContent)
        {
            // The client name is the first and last names joined by a space, then HTML-encoded.
            var newContent = oldContent.Replace("%(Client)", WebUtility.HtmlEncode(string.Format("{0} {1}", this.ContactRecord.ClientFirstName, this.ContactRecord.ClientLastName))); // ContactRecord->{ClientFirstName} %26 ContactRecord->{ClientLastName}

            string userFirstName = "";
            string userLastName = "";
            // Both the FirstName and LastName keys must exist in the user data, in any case.
            // Example: User1 {"FirstName":"Ann","LastName":"Lee"} gives the sender Ann Lee.
            if (UserCustomData.TryGetValue("FirstName", out userFirstName) && UserCustomData.TryGetValue("LastName", out userLastName))
            {
                newContent = newContent.Replace("%(SendBy)", WebUtility.HtmlEncode(string.Format("{0} {1}", userFirstName, userLastName)));
            }
            else
            {
                newContent = newContent.Replace("%(SendBy)", "Unknown");
            }
            // The date comes from the first form, in the current culture's short date format.
            newContent = newContent.Replace("%(SubmittedDate)", Forms[0].date.ToShortDateString());

            return newContent;
        }
        public string HideLockIcon(string oldContent)
        {
            return oldContent.Replace("%(ShowLockIcon)", "display: none");
        }
        public LaserAppPost(string xmlString, AppConfigurationData config, string repo = null)
        {
            configData = config;
            repositoryName = !string.IsNullOrEmpty(repo) ? repo : configData.LoginInfo.ObnevioRepository;

            XmlDoc = new XmlDocument();
            XmlDoc.LoadXml(xmlString);
            // Matches only a root element named LASMultiForm; any other root is read as one FORM.
            var nodes = XmlDoc.SelectNodes("LASMultiForm");
            if (nodes.Count > 0)
            {
                MultiForm = SyroDor.LASMultiForm.Deserialize(xmlString);
                // In a multi-form post, the form data and control data come from the wrapper, not
                // from the individual forms.
                FormData = MultiForm.FormData;
                ControlData = MultiForm.ControlData;
                ContactRecord = MultiForm.ContactRecord;
                BrokerData = MultiForm.BrokerData;
                FormName = MultiForm.FORM[0].name;
                Forms = MultiForm.FORM.ToArray();   
            }
            else
            {
                SingleForm = SyroDor.FORM.Deserialize(xmlString);
                FormData = SingleForm.FormData;
                ControlData = SingleForm.ControlData;
                ContactRecord = SingleForm.ContactRecord;
                BrokerData = SingleForm.BrokerData;
                FormName = SingleForm.name;
                Forms = new SyroDor.FORM[1];
                Forms[0] = SingleForm;
            }

            // A null User1 is passed as an empty string, for which Json.NET returns null, so the
            // fallback yields an empty dictionary. Text that is not a valid JSON object makes
            // deserialization throw.
            Dictionary<string, string> pairs = JsonConvert.DeserializeObject<Dictionary<string, string>>(ControlData.User1 ?? "") ?? new Dictionary<string, string>();

            // Copies the pairs into a case-insensitive dictionary so that a lookup such as
            // firstname finds FirstName; keys that differ only by case collapse to the last one
            // copied.
            UserCustomData = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var key in pairs.Keys)
            {
                UserCustomData[key] = pairs[key];
            }
        }

        /// <summary>
        /// An image is assumed unless the control data marks the post format as XML_DOCUMENT; a
        /// multi-form post reads the wrapper's control data.
        /// </summary>
        public bool HasImageData()
        {
            if (SingleForm != null)
            {
                return SingleForm.ControlData.DPostFormat != SyroDor.DPostFormat.XML_DOCUMENT;
            }
            else if (MultiForm != null)
            {
                return MultiForm.ControlData.DPostFormat != SyroDor.DPostFormat.XML_DOCUMENT;
            }

            return false;
        }

        /// <summary>
        /// Resolves one token, and passes non-tokens through unchanged. The extracted text is split
        /// on dots, and its first part, compared case-insensitively, selects ContactRecord, Forms,
        /// BrokerData, ControlData, UserCustomData, CustomFormData or LF; any other prefix yields
        /// an empty string. With returnString false, Forms.All.{Property} returns a multi-value
        /// object rather than a string.
        /// </summary>
        private object ReplaceTokenEx(ILogger logger, string inputToken, bool returnString)
        {
            string replacedString = inputToken;

            if (inputToken.IsToken())
            {
                replacedString = inputToken.ExtractToken();
            }
            else
            {
                return inputToken;
            }

            string[] ComponentTypes = { "ContactRecord", "Forms", "BrokerData", "ControlData", "UserCustomData", "CustomFormData", "LF" };

            string[] tokens = replacedString.Split('.');

            switch (tokens[0].ToLowerInvariant())
            {
                case "contactrecord":  // [ContactRecord, {PropertyName}]
                    replacedString = TokenHelper.GetObjectProperty(logger, tokens[1], typeof(SyroDor.ContactRecord), this.ContactRecord).ToString();
                    break;
                case "forms":  // [Forms, {formIndex} / All, {PropertyName}]
                    if (returnString)
                    {
                        var objvalue = TokenHelper.GetArrayPropertyAsSingleValue(logger, tokens[1], tokens[2], this.Forms);
                        replacedString = objvalue == null ? "" : objvalue.ToString();
                    }
                    else
                    {
                        if (tokens[1].Equals("All", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return TokenHelper.GetArrayPropertyAsMultiValue(logger, tokens[2], this.Forms);
                        }
                        else
                        {
                            var objvalue = TokenHelper.GetArrayPropertyAsSingleValue(logger, tokens[1], tokens[2], this.Forms);
                            replacedString = objvalue == null ? "" : objvalue.ToString();
                        }
                    }

                    break;
                case "brokerdata":
                    replacedString = TokenHelper.GetObjectProperty(logger, tokens[1], typeof(SyroDor.BrokerData), this.BrokerData).ToString();
                    break;
                case "controldata":
                    replacedString = TokenHelper.GetObjectProperty(logger, tokens[1], typeof(SyroDor.ControlData), this.ControlData).ToString();
                    break;
                case "usercustomdata":
                    // An unknown key or a null value yields an empty string.
                    if (!UserCustomData.ContainsKey(tokens[1]))
                    {
                        return "";
                    }
                    replacedString = UserCustomData[tokens[1]]??"";
                    break;
                case "customformdata": // ["CustomFormData", {formID}, {PropertyName} For default form, use index 0
                    // Looked up by form file id; a missing id, a null entry or a missing property
                    // gives an empty string.
                    string formID = tokens[1];
                    string propname = tokens[2];
                    if(FormFieldData.ContainsKey(formID) && FormFieldData[formID] != null && FormFieldData[formID].ContainsKey(propname))
                    {
                        replacedString = FormFieldData[formID][propname]??"";
                    }
                    else
                    {
                        replacedString = "";
                    }
                    break;
				// Example: LF.A.B becomes %(A.B).
				case "lf":
					// use %(X.Y.Z) for substitution in DPRESULT string
					replacedString = string.Format("%({0})", string.Join(".", tokens.Skip(1)));
					break;
                default:
                    replacedString = "";
                    break;
            }

            return replacedString;
        }

        private string ReplaceToken(ILogger logger, string inputToken)
        {
            var replaced = ReplaceTokenEx(logger, inputToken, true);
            return replaced == null ? "" : replaced.ToString();
        }

        public string ReplaceTokens(ILogger logger, string inputString)
        {
            // .Index. is rewritten to .All. first, so indexed tokens address all forms.
            inputString = ReplaceIndexToken(logger, inputString);

            return TokenHelper.ReplaceTokens(inputString, (m) => ReplaceToken(logger, m.Value));
        }

        /// <summary>
        /// Single-token variant that can return a non-string, such as the multi-value result of
        /// Forms.All.
        /// </summary>
        public object ReplaceTokenGetObject(ILogger logger, string inputString)
        {
            inputString = ReplaceIndexToken(logger, inputString);
            return ReplaceTokenEx(logger, inputString, false);
        }

        /// <summary>
        /// Logs a warning when .Index. appears and replaces every occurrence with .All.; for
        /// example Forms.Index.name becomes Forms.All.name.
        /// </summary>
        private string ReplaceIndexToken(ILogger logger, string inputString)
        {
            if (inputString.Contains(".Index."))
            {
                logger.LogMessageToFile("Warning: the \"Index\" token is not supported, it is replaced with \"All\" for your convinent.", MessageLevel.COMPLETE);
            }
            return inputString.Replace(".Index.", ".All.");
        }
        /// <summary>
        /// Resolves Config/{formID}.xsl under the content root. It logs and returns null when the
        /// path leaves the Config folder or the file is missing; otherwise it runs the transform.
        /// </summary>
        private Dictionary<string, string> ExtractCustomData(NLogLogger logger, XmlDocument rawFormData, string formID)
        {
            string configFolder = Path.GetFullPath(Path.Combine(Program.GetContentRootPath(), "Config"));
            string file = Path.GetFullPath(Path.Combine(configFolder, formID + ".xsl"));

            if (!file.StartsWith(configFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                logger.LogMessageToFile(String.Format("Form file {0} is outside the Config folder and is not used for token extraction.", formID),
                                                     MessageLevel.COMPLETE);
                return null;
            }

            if (!File.Exists(file))
            {
                logger.LogMessageToFile(String.Format("Could not find file {0} for token extraction.", file),
                                                     MessageLevel.COMPLETE);
                return null;
            }

            string xslRawString = File.ReadAllText(file);

            return ExtractCustomDataEx(rawFormData, xslRawString);
        }

        /// <summary>
        /// Transforms the posted XML with the XSL text and maps each child of the result's root
        /// element to its inner text; for example &lt;r&gt;&lt;Fee&gt;10&lt;/Fee&gt;&lt;/r&gt;
        /// gives Fee = 10. Keys are case-insensitive, and a repeated name throws ArgumentException
        /// from Add.
        /// </summary>
        internal Dictionary<string, string> ExtractCustomDataEx(XmlDocument rawFormData, string xslRawString)
        {
            var customData = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            using (MemoryStream memoryStream = new MemoryStream())
            using (XmlWriter writerTransform = XmlWriter.Create(memoryStream))
            {
                XslCompiledTransform xslTransform = new XslCompiledTransform();
                XmlReader reader = new XmlTextReader(new StringReader(xslRawString));
                xslTransform.Load(reader);
                xslTransform.Transform(rawFormData, null, writerTransform);

                XmlDocument transformedXml = new XmlDocument();
                // Rewinds the stream so that the output is read from its start.
                memoryStream.Position = 0;
                transformedXml.Load(memoryStream);

                var root = transformedXml.SelectSingleNode(XML_ROOT_NAME);

                foreach (XmlNode node in root.ChildNodes)
                {
                    customData.Add(node.Name, node.InnerText);
                }
            }


            return customData;
        }
    }

}
