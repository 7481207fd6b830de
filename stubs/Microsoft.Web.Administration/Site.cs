// Stands in for Microsoft.Web.Administration's Site and Binding: a <site> of the
// applicationHost.config file with its id, name and <binding> entries.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class Site
    {
        internal Site(XElement site)
        {
            Id = (long)site.Attribute("id");
            Name = (string)site.Attribute("name");
            Bindings = (site.Element("bindings")?.Elements("binding") ?? Enumerable.Empty<XElement>())
                .Select(b => new Binding((string)b.Attribute("bindingInformation"))).ToList();
        }

        public long Id { get; }

        public string Name { get; }

        public List<Binding> Bindings { get; }
    }

    public class Binding
    {
        internal Binding(string bindingInformation)
        {
            BindingInformation = bindingInformation;
        }

        /// <summary>"address:port:host", e.g. "*:80:".</summary>
        public string BindingInformation { get; }
    }
}
