/*
 * Parses a posted form submission, either a LASMultiForm root holding several FORM entries or a
 * single FORM, and exposes its contact, rep, broker and field-mapping sections. The constructor
 * picks the shape and fills the public fields that the other methods read; after construction
 * Forms has at least one entry, since the multi-form branch reads FORM[0]. ReplaceTokens and
 * ReplaceTokenGetObject resolve tokens by dispatching on the first dotted part of each token to
 * one of these sections. Per-form custom data comes from running an XSL file named after the form
 * against the posted XML, built on first use of FormFieldData. Other methods fill placeholders in
 * an HTML template with the form list, optional web links and submitter details.
 */
using IntegrationsUtil;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Xml.Xsl;
using static LaserAppAnywhereData;

namespace LaserAppListener.Helper
{
    public class LaserAppAnywherePost
    {
        public FormData FormData;
        public RepData RepData;
        public ContactRecord ContactRecord;
        public BrokerData BrokerData;
        /// <summary>
        /// Name of the single form, or of the first form in a multi-form post.
        /// </summary>
        public string FormName;
        /// <summary>
        /// Forms in post order; the list builders, the link builder and Forms tokens all index into
        /// this array.
        /// </summary>
        public FORM[] Forms;
        /// <summary>
        /// Set only for a single-form post; in a multi-form post it stays null, so two-part
        /// FieldMappings tokens resolve to an empty string.
        /// </summary>
        public FieldMappings FieldMappings;
        private AppConfigurationData configData;
        /// <summary>
        /// Repository name put in the db parameter of generated links; it is the constructor
        /// argument when that is non-empty, otherwise the configured repository.
        /// </summary>
        private string repositoryName;

        public XmlDocument XmlDoc
        {
            get;
            set;
        }
        private LASMultiForm MultiForm
        {
            get;
            set;
        }

        private FORM SingleForm
        {
            get;
            set;
        }
        /// <summary>
        /// Cache of custom data per form, keyed case-insensitively and built on first read.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> formFieldData;
        public Dictionary<string, Dictionary<string, string>> FormFieldData
        {
            get
            {
                // Built once on first read; later reads return the same dictionary even if XmlDoc
                // is replaced.
                if (formFieldData == null)
                {
                    formFieldData = new Dictionary<string, Dictionary<string, string>> (StringComparer.InvariantCultureIgnoreCase); 
                    if (this.SingleForm != null)
                    {
                        // A single form can be reached both by its file id and by index "0", which
                        // matches the CustomFormData convention that index 0 means the default
                        // form. The XSL transform runs once for each key, and either value may be
                        // null when no XSL file exists.
                        this.formFieldData.Add(this.SingleForm.file, ExtractCustomData(this.XmlDoc, this.SingleForm.file));
                        this.formFieldData.Add("0", ExtractCustomData(this.XmlDoc, this.SingleForm.file));
                    }
                    if (this.MultiForm != null)
                    {
                        // Each form that has an XSL file is stored under its file id and under its
                        // position; forms without one are skipped, so the position keys can have
                        // gaps, and a repeated file id keeps the last form's data.
                        for (int i = 0; i < this.MultiForm.FORM.Count; i++)
                        {
                            string formID = this.MultiForm.FORM[i].file;
                            var customformdata = ExtractCustomData(this.XmlDoc, formID);
                            if (customformdata != null)
                            {
                                this.formFieldData[formID] = customformdata;
                                this.formFieldData.Add(i.ToString(), customformdata);
                            }
                        }
                    }
                }
                return formFieldData;
            }
        }

        /// <summary>
        /// XPath that selects the root element of the transformed output; the children of that
        /// element become the custom data.
        /// </summary>
        private const string XML_ROOT_NAME = "/*";

        /// <summary>
        /// Fills the forms list placeholder. Links are added only when a web access URL is
        /// configured and at least one document was created; otherwise a plain list is used.
        /// </summary>
        public string AddLinks(string content, List<DocumentIDInfo> createdDocumentInfo)
        {
            string webAccessUrl = configData.Path.ObnevioWebAccessURL;   
            if (string.IsNullOrEmpty(webAccessUrl) || createdDocumentInfo.Count < 1)
            {
                content = UpdateFormList(content);
                return content;
            }

            content = UpdateFormListWithLink(content, webAccessUrl, repositoryName, createdDocumentInfo);
            return content;
        }
        public string UpdateFormList(string oldContent)
        {
            // Example: a form named A&B with majv 2 and minv 1 yields <li>A&amp;B (version
            // 2.1)</li>; entries are concatenated in Forms order.
            string FORM_LINE_TEMPLATE = "<li>{0} (version {1}.{2})</li>";
            string forms = "";
            foreach (FORM form in Forms)
            {
                forms += string.Format(FORM_LINE_TEMPLATE, WebUtility.HtmlEncode(form.name), form.majv, form.minv);
            }
            // Every occurrence of the placeholder is replaced; content that lacks it comes back
            // unchanged.
            return oldContent.Replace("%(PlaceHolder for forms list)", forms);
        }

        public string UpdateFormListWithLink(string oldContent, string webAccessUrl, string dbName, List<DocumentIDInfo> createdDocumentInfo)
        {
            // Placeholders: 0 web URL, 1 repository, 2 document id, 3 encoded form name, 4 and 5
            // version, 6 parent folder id.
            string FORM_LINE_TEMPLATE = "<li style='margin-bottom:3px;'>{3} (version {4}.{5})</br>" +
                @"<div>- Open:
                                &nbsp;<a style='display:inline;' target='_blank' href='{0}/ElectronicFile.aspx?db={1}&id={2}'>Form</a>
                                &nbsp;<a style='display:inline;' target='_blank' href='{0}/index.aspx?db={1}#id={6};view=browse'>Parent folder</a>
                                </div></li>";
            string forms = "";
            int index = 0;
            // With exactly one created document, only the first form is listed and linked.
            // Otherwise forms are paired with created documents by position, so
            // createdDocumentInfo needs at least as many entries as Forms.
            if (createdDocumentInfo.Count == 1)
            {
                forms += string.Format(FORM_LINE_TEMPLATE, webAccessUrl, dbName, createdDocumentInfo[index].DocID, WebUtility.HtmlEncode(Forms[index].name), Forms[index].majv, Forms[index].minv, createdDocumentInfo[index].ParentfolderID);

            }
            else
            {
                foreach (FORM form in Forms)
                {
                    forms += string.Format(FORM_LINE_TEMPLATE, webAccessUrl, dbName, createdDocumentInfo[index].DocID, WebUtility.HtmlEncode(form.name), form.majv, form.minv, createdDocumentInfo[index].ParentfolderID);
                    index++;
                }

            }
            return oldContent.Replace("%(PlaceHolder for forms list)", forms);
        }

        /// <summary>
        /// Replaces the client, sender and date placeholders. The sender is "First Last" only when
        /// both rep names are non-empty; otherwise it is the literal Unknown.
        /// </summary>
        public string UpdateSubmissionInfo(string oldContent)
        {
            var newContent = oldContent.Replace("%(Client)", WebUtility.HtmlEncode(this.ContactRecord.ContactName));
            string FirstName = this.RepData.rep_First;
            string LastName = this.RepData.rep_Last;
            if (!String.IsNullOrEmpty(FirstName) && !String.IsNullOrEmpty(LastName))
            {
                newContent = newContent.Replace("%(SendBy)", WebUtility.HtmlEncode(string.Format("{0} {1}", FirstName, LastName)));
            }
            else
            {
                newContent = newContent.Replace("%(SendBy)", "Unknown");
            }
            // The date comes from the first form and is formatted with the current culture's short
            // date pattern.
            newContent = newContent.Replace("%(SubmittedDate)", Forms[0].date.ToShortDateString());

            return newContent;
        }
        public string HideLockIcon(string oldContent)
        {
            // Substitutes a CSS declaration so that the template's lock icon is hidden.
            return oldContent.Replace("%(ShowLockIcon)", "display: none");
        }
        /// <summary>
        /// LoadXml throws XmlException when xmlString is not well-formed, before any
        /// deserialization happens.
        /// </summary>
        public LaserAppAnywherePost(string xmlString, AppConfigurationData config, string repo = null)
        {
            configData = config;
            repositoryName = !string.IsNullOrEmpty(repo) ? repo : configData.LoginInfo.ObnevioRepository;

            XmlDoc = new XmlDocument();
            XmlDoc.LoadXml(xmlString);
            // A relative XPath from the document node matches only a root element named
            // LASMultiForm, so any other root is deserialized as one FORM.
            var nodes = XmlDoc.SelectNodes("LASMultiForm");
            if (nodes.Count > 0)
            {
                MultiForm = LASMultiForm.Deserialize(xmlString);
                this.RepData = MultiForm.RepData;
                ContactRecord = MultiForm.ContactRecord;
                BrokerData = MultiForm.BrokerData;
                FormName = MultiForm.FORM[0].name;
                Forms = MultiForm.FORM.ToArray();   
            }
            else
            {
                SingleForm = FORM.Deserialize(xmlString);
                FormData = SingleForm.FormData;
                this.RepData = SingleForm.RepData;
                ContactRecord = SingleForm.ContactRecord;
                BrokerData = SingleForm.BrokerData;
                FormName = SingleForm.name;
                Forms = new FORM[1];
                Forms[0] = SingleForm;
                this.FieldMappings = SingleForm.FieldMappings;
            }

        }

        /// <summary>
        /// Reports whether the only form, or the first form in a multi-form post, has any Text
        /// entries in its FormData; a multi-form post with no forms returns false.
        /// </summary>
        public bool HasImageData()
        {
            if (SingleForm != null)
            {
                return SingleForm.FormData.Text.Count != 0;
            }
            else if (MultiForm != null)
            {
                return MultiForm.FORM.Count != 0 && MultiForm.FORM[0].FormData.Text.Count != 0;
            }

            return false;
        }

        /// <summary>
        /// Resolves one token to a value, and returns strings that are not tokens unchanged. The
        /// token text is split on dots and its first part, compared case-insensitively, picks the
        /// source; for example RepData.rep_First reads that property from RepData. With
        /// returnString false, Forms.All.{Property} returns the multi-value object for all forms
        /// instead of a string. Unknown sources give an empty string.
        /// </summary>
        private object ReplaceTokenEx(ILogger logger, string inputToken, bool returnString)
        {
            string replacedString = inputToken;

			if (inputToken.IsToken())
			{
				replacedString = IntegrationsUtil.MyStringExtensions.ExtractToken(inputToken);
			}
			else
			{
				return inputToken;
			}

			string[] ComponentTypes = { "ContactRecord", "Forms", "BrokerData", "RepData", "CustomFormData", "FieldMappings", "LF" };

            string[] tokens = replacedString.Split('.');

            switch (tokens[0].ToLowerInvariant())
            {
                case "contactrecord":  // [ContactRecord, {PropertyName}]
                    replacedString = IntegrationsUtil.TokenHelper.GetObjectProperty(logger, tokens[1], typeof(ContactRecord), this.ContactRecord).ToString();
                    break;
                case "forms":  // [Forms, {formIndex} / All, {PropertyName}]
                    if (returnString)
                    {
                        var objvalue = IntegrationsUtil.TokenHelper.GetArrayPropertyAsSingleValue(logger, tokens[1], tokens[2], this.Forms);
                        replacedString = objvalue == null ? "" : objvalue.ToString();
                    }
                    else
                    {
                        if (tokens[1].Equals("All", StringComparison.InvariantCultureIgnoreCase))
                        {
                            return IntegrationsUtil.TokenHelper.GetArrayPropertyAsMultiValue(logger, tokens[2], this.Forms);
                        }
                        else
                        {
                            var objvalue = IntegrationsUtil.TokenHelper.GetArrayPropertyAsSingleValue(logger, tokens[1], tokens[2], this.Forms);
                            replacedString = objvalue == null ? "" : objvalue.ToString();
                        }
                    }
                    break;
                case "brokerdata":
                    replacedString = IntegrationsUtil.TokenHelper.GetObjectProperty(logger, tokens[1], typeof(BrokerData), this.BrokerData).ToString();
                    break;
                case "repdata": // [RepData, {PropertyName}]
                    replacedString = IntegrationsUtil.TokenHelper.GetObjectProperty(logger, tokens[1], typeof(RepData), this.RepData).ToString();
                    break;
                case "fieldmappings":
                    // FieldMappings.{fld} reads the single form's mappings, and
                    // FieldMappings.{n}.{fld} reads those of Forms[n]; a non-numeric n makes
                    // int.Parse throw.
                    if (tokens.Length == 2)
                    { 
                        replacedString = GetFieldMappingsvalue(tokens[1], this.FieldMappings);
                    }
                    else if (tokens.Length == 3)
                    {
                        replacedString = GetFieldMappingsvalue(tokens[2], this.Forms[int.Parse(tokens[1])].FieldMappings);
                    }
                    break;
                case "customformdata": // ["CustomFormData", {formID}, {PropertyName} For default form, use index 0
                    // Missing form ids, forms without an XSL file, missing properties and null
                    // values all resolve to an empty string.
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
				// The LF prefix is dropped and the rest is kept for later substitution; for
				// example LF.A.B becomes %(A.B).
				case "lf":
					// use %(X.Y.Z) for substitution
					replacedString = string.Format("%({0})", string.Join(".", tokens.Skip(1)));
					break;
                default:
                    replacedString = "";
                    break;
            }

            return replacedString;
        }

        /// <summary>
        /// Returns the dvalue of the first mapping whose fld matches exactly, compared
        /// case-sensitively. Returns an empty string when nothing matches or there are no mappings.
        /// </summary>
        private string GetFieldMappingsvalue(string fld, FieldMappings fieldMappings)
        {
            if (fieldMappings != null)
            {
                foreach (var dField in fieldMappings.dfield)
                {
                    if (fld == dField.fld)
                        return dField.dvalue;
                }
            }
            
            return string.Empty;
        }
        /// <summary>
        /// String form of ReplaceTokenEx; a null result becomes an empty string.
        /// </summary>
        private string ReplaceToken(ILogger logger, string inputToken)
        {
            var replaced = ReplaceTokenEx(logger, inputToken, true);
            return replaced == null ? "" : replaced.ToString();
        }

        public string ReplaceTokens(ILogger logger, string inputString)
        {
            // TokenHelper finds each token in the input, and the callback supplies that token's
            // replacement text.
            return TokenHelper.ReplaceTokens(inputString, (m) => ReplaceToken(logger, m.Value));
        }

        /// <summary>
        /// Binds .Index. to a concrete form index before resolving; with index 2, Forms.Index.name
        /// becomes Forms.2.name.
        /// </summary>
        public string ReplaceTokens(ILogger logger, string inputString, int index)
        {
            inputString = ReplaceIndexInToken(inputString, index);
            return ReplaceTokens(logger, inputString);
        }

        private string ReplaceIndexInToken(string inputString, int index)
        {
            // Only the dotted form .Index. is rewritten; an Index segment at the start or end of a
            // token is left as it is.
            if (inputString.Contains(".Index."))
            {
                inputString = inputString.Replace(".Index.", "." + index.ToString() + ".");
            }
            return inputString;
        }

        /// <summary>
        /// Works like ReplaceTokens for one token but may return a non-string, such as the
        /// multi-value result of a Forms.All token.
        /// </summary>
        public object ReplaceTokenGetObject(ILogger logger, string inputString)
        {
            return ReplaceTokenEx(logger, inputString, false);
        }
        public object ReplaceTokenGetObject(ILogger logger, string inputString, int index)
        {
            inputString = ReplaceIndexInToken(inputString, index);
            return ReplaceTokenGetObject(logger, inputString);
        }

        /// <summary>
        /// Looks for Config/{formID}.xsl under the content root. After logging, it returns null
        /// when the resolved path lies outside Config (for example an id containing ..) or when the
        /// file does not exist.
        /// </summary>
        private Dictionary<string, string> ExtractCustomData(XmlDocument rawFormData, string formID)
        {
						string configFolder = Path.GetFullPath(Path.Combine(Program.GetContentRootPath(), "Config"));
						string file = Path.GetFullPath(Path.Combine(configFolder, formID + ".xsl"));

						if (!file.StartsWith(configFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            {
                NLogLogger.Instance.LogMessageToFile(String.Format("Form file {0} is outside the Config folder and is not used for token extraction.", formID),
                                                     MessageLevel.COMPLETE);
                return null;
            }

						if (!File.Exists(file))
            {
                NLogLogger.Instance.LogMessageToFile(String.Format("Could not find file {0} for token extraction.", file),
                                                     MessageLevel.COMPLETE);
                return null;
            }

            string xslRawString = File.ReadAllText(file);

            return ExtractCustomDataEx(rawFormData, xslRawString);

        }

        /// <summary>
        /// Applies the XSL to the posted XML and turns each child of the output's root into a name
        /// and inner-text entry; for example &lt;r&gt;&lt;Amount&gt;5&lt;/Amount&gt;&lt;/r&gt;
        /// gives Amount = 5. Keys are case-insensitive, and a repeated child name makes Add throw
        /// ArgumentException.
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
                // Rewinds the stream so that Load reads the transform output from its start.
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

    /// <summary>
    /// Pairs a created document id with the id of its parent folder, as used in the link template.
    /// </summary>
    public class DocumentIDInfo
    {
        int m_docID;
        int m_parentfolderID;
        public int DocID
        {
            get
            {
                return m_docID;
            }
            set
            {
                m_docID = value;
            }
        }
        public int ParentfolderID
        {
            get
            {
                return m_parentfolderID;
            }
            set
            {
                m_parentfolderID = value;
            }
        }
        public DocumentIDInfo(int docId, int parId)
        {
            m_docID = docId;
            m_parentfolderID = parId;
        }
    }

}
