// Stands in for Microsoft.Web.Administration's Configuration, ConfigurationSection,
// ConfigurationElementCollection and ConfigurationElement: views of the applicationHost.config
// XML that ServerManager loaded; attributes set here are written by ServerManager.CommitChanges.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class Configuration
    {
        private readonly XElement root;

        internal Configuration(XElement root)
        {
            this.root = root;
        }

        /// <summary>A section path such as "system.webServer/security/isapiCgiRestriction";
        /// a section the file lacks has no entries.</summary>
        public ConfigurationSection GetSection(string sectionPath)
        {
            XElement element = root;
            foreach (string name in sectionPath.Split('/'))
                element = element?.Element(name);
            return new ConfigurationSection(element);
        }
    }

    public class ConfigurationSection
    {
        private readonly XElement element;

        internal ConfigurationSection(XElement element)
        {
            this.element = element;
        }

        public ConfigurationElementCollection GetCollection()
        {
            return new ConfigurationElementCollection(element?.Elements("add") ?? Enumerable.Empty<XElement>());
        }
    }

    public class ConfigurationElementCollection : IEnumerable
    {
        private readonly List<ConfigurationElement> items;

        internal ConfigurationElementCollection(IEnumerable<XElement> entries)
        {
            items = entries.Select(e => new ConfigurationElement(e)).ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    public class ConfigurationElement
    {
        private readonly XElement element;

        internal ConfigurationElement(XElement element)
        {
            this.element = element;
        }

        /// <summary>An attribute's text, null when absent; a bool is written as "true"/"false".</summary>
        public object this[string attributeName]
        {
            get { return (string)element.Attribute(attributeName); }
            set
            {
                element.SetAttributeValue(attributeName,
                    value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }
    }
}
