using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

/// <summary>
/// The XML of a LaserApp Anywhere post: root FORM (one form) or LASMultiForm (several), with no
/// namespace. Each form carries its own image (FormData.Text[0], a base64 PDF) and field mappings.
/// </summary>
public static class LaserAppAnywhereData
{
    [Serializable]
    [XmlRoot("FORM", Namespace = "", IsNullable = false)]
    public class FORM
    {
        [XmlAttribute] public string file { get; set; }
        [XmlAttribute] public string name { get; set; }
        [XmlAttribute] public string majv { get; set; }
        [XmlAttribute] public string minv { get; set; }
        [XmlAttribute] public DateTime date { get; set; }
        public FormData FormData { get; set; }
        public RepData RepData { get; set; }
        public ContactRecord ContactRecord { get; set; }
        public BrokerData BrokerData { get; set; }
        public FieldMappings FieldMappings { get; set; }

        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(FORM));

        /// <summary>Malformed XML or another root element throws InvalidOperationException.</summary>
        public static FORM Deserialize(string xml)
        {
            using (var reader = new StringReader(xml)) { return (FORM)serializer.Deserialize(XmlReader.Create(reader)); }
        }
    }

    [Serializable]
    [XmlRoot("LASMultiForm", Namespace = "", IsNullable = false)]
    public class LASMultiForm
    {
        [XmlElement("FORM")] public List<FORM> FORM { get; set; } = new List<FORM>();
        public RepData RepData { get; set; }
        public ContactRecord ContactRecord { get; set; }
        public BrokerData BrokerData { get; set; }

        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(LASMultiForm));

        /// <summary>Malformed XML or another root element throws InvalidOperationException.</summary>
        public static LASMultiForm Deserialize(string xml)
        {
            using (var reader = new StringReader(xml)) { return (LASMultiForm)serializer.Deserialize(XmlReader.Create(reader)); }
        }
    }

    [Serializable]
    public class FormData
    {
        [XmlText] public List<string> Text { get; set; } = new List<string>();
    }

    /// <summary>The representative who sent the post.</summary>
    [Serializable]
    public class RepData
    {
        public string rep_First { get; set; }
        public string rep_Last { get; set; }
    }

    [Serializable]
    public class ContactRecord
    {
        public string ContactName { get; set; }
    }

    [Serializable]
    public class BrokerData
    {
        public string BrokerName { get; set; }
        public string BrokerNumber { get; set; }
    }

    /// <summary>Values of the form's fields: dfield elements with attributes fld (field) and dvalue (value).</summary>
    [Serializable]
    public class FieldMappings
    {
        [XmlElement("dfield")] public List<DField> dfield { get; set; } = new List<DField>();
    }

    [Serializable]
    public class DField
    {
        [XmlAttribute] public string fld { get; set; }
        [XmlAttribute] public string dvalue { get; set; }
    }
}
