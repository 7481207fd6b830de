/*
 * Models an XML document, through XmlSerializer attributes, that lists the user's field
 * definitions under FieldValues and the permitted form ids under AllowedForms.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace LaserAppListener.Helper
{
    [System.Serializable]
    public class LaserAppLS
    {
        public LaserAppUserInfoClass LaserAppUserInfo { get; set; }

        [XmlArray("AllowedForms")]
        [XmlArrayItem("AllowedForm", typeof(AllowedFormClass))]
        public List<AllowedFormClass> AllowedForm { get; set; }
    }


    [System.Serializable]
    public class AllowedFormClass
    {
        private string id;
        [XmlAttribute("id")]
        public string Id { get { return id; } set { id = value; } }

    }


    [System.Serializable]
    public class LaserAppUserInfoClass
    {
        [XmlArray("FieldValues")]
        [XmlArrayItem("FieldValue", typeof(lsGeneratorInfo))]
        public List<lsGeneratorInfo> FieldValues { get; set; }

        /// <summary>
        /// Keeps only the first entry for each CustomFieldName, compared case-sensitively. After a
        /// removal, j is decremented so that the entry that slid into slot j is also checked; for
        /// example names a, b, a, a become a, b.
        /// </summary>
        public void RemoveDuplicateFields()
        {
            for (int i = 0; i < FieldValues.Count - 1; i++)
            {
                for (int j = i + 1; j < FieldValues.Count; j++)
                {
                    if (FieldValues[i].CustomFieldName == FieldValues[j].CustomFieldName)
                    {
                        FieldValues.Remove(FieldValues[j]);
                        j--;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Holds one field definition; each value keeps the raw attribute string, so required is text,
    /// not a bool.
    /// </summary>
    [System.Serializable]
    public class lsGeneratorInfo
    {
        private string displayName;
        [XmlAttribute("displayName")]
        public string DisplayName { get { return displayName; } set { displayName = value; } }

        private string customFieldName;
        [XmlAttribute("customFieldName")]
        public string CustomFieldName { get { return customFieldName; } set { customFieldName = value; } }

        private string required;
        [XmlAttribute("required")]
        public string Required { get { return required; } set { required = value; } }

    }

}
