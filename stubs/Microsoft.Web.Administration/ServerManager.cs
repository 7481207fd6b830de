// Stands in for Microsoft.Web.Administration.ServerManager (IIS's configuration API), which needs IIS.
// It works on a real applicationHost.config file whose path the environment variable
// IIS_APPLICATIONHOST_CONFIG gives: every site and entry comes from that file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public class ServerManager : IDisposable
    {
        private readonly string path;
        private readonly XDocument document;

        public ServerManager()
        {
            path = Environment.GetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG")
                ?? throw new InvalidOperationException("IIS_APPLICATIONHOST_CONFIG names no applicationHost.config");
            document = XDocument.Load(path, LoadOptions.PreserveWhitespace);
        }

        public List<Site> Sites
        {
            get
            {
                XElement sites = document.Root.Element("system.applicationHost")?.Element("sites");
                return sites == null ? new List<Site>() : sites.Elements("site").Select(s => new Site(s)).ToList();
            }
        }

        public Configuration GetApplicationHostConfiguration()
        {
            return new Configuration(document.Root);
        }

        public void CommitChanges()
        {
            document.Save(path, SaveOptions.DisableFormatting);
        }

        public void Dispose()
        {
        }
    }
}
