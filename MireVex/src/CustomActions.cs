/*
 * Windows Installer custom actions that read and change the local IIS configuration through
 * ServerManager. One action takes an extension name from CustomActionData and marks matching
 * isapiCgiRestriction entries as allowed, committing only when something changed. The other lists
 * the sites, picks a description by priority (site id 1, then a first binding on port 80, then the
 * first site) and stores it in the WEBSITEDESCRIPTION session property.
 */
using System;
using System.Collections.Generic;
using Microsoft.Deployment.WindowsInstaller;

using Microsoft.Web.Administration;

namespace MireVex
{
    public class CustomActions
    {
        [CustomAction]
        public static ActionResult EnableASPNETExtension(Session session)
        {
            session.Log("Enter EnableASPNETExtension");
            // The whole CustomActionData string is used as the extension name, with no splitting
            // or trimming.
            string aspnetExtName = session["CustomActionData"];
            session.Log(string.Format("{0}:{1}", "ASPNET Extension Name", aspnetExtName));
            EnableASPNETExtensionEx(aspnetExtName, session);
            session.Log("Finished EnableASPNETExtension");
            return ActionResult.Success;
        }

        /// <summary>
        /// An entry matches when either its groupId or its description equals the name, ignoring
        /// case; every matching entry is set to allowed, not just the first.
        /// </summary>
        protected static void EnableASPNETExtensionEx(string aspnetExtName, Session session)
        {
            using (ServerManager iisManager = new ServerManager())
            {
                Configuration config = iisManager.GetApplicationHostConfiguration();

                ConfigurationSection isapiCgiRestrictionSection = config.GetSection("system.webServer/security/isapiCgiRestriction");

                ConfigurationElementCollection isapiCgiRestrictionCollection = isapiCgiRestrictionSection.GetCollection();

                bool modified = false;
                foreach (ConfigurationElement elem in isapiCgiRestrictionCollection)
                {
                    if (String.Equals((string)elem["groupId"], aspnetExtName, StringComparison.OrdinalIgnoreCase)
                        || String.Equals((string)elem["description"], aspnetExtName, StringComparison.OrdinalIgnoreCase))
                    {
                        elem["allowed"] = true;
                        modified = true;
                    }
                }


                // When no entry matched, nothing is committed, so the configuration is left as it
                // was.
                if (modified)
                {
                    iisManager.CommitChanges();
                }
            }
        }

        [CustomAction]
        public static ActionResult SetWebSiteDescProp(Session session)
        {
            session.Log("Enter SetWebSiteDescProp");

            // GetWebSiteDescription catches its own exceptions, so this action returns Success
            // even when IIS cannot be read.
            session["WEBSITEDESCRIPTION"] = GetWebSiteDescription();

            session.Log(session["WEBSITEDESCRIPTION"]);

            return ActionResult.Success;
        }

        internal class IisWebSite
        {
            public string Id;
            public string Name;
            public string PortNumber;
        }

        private static List<IisWebSite> getIISWebSiteList()
        {
            var siteList = new List<IisWebSite>();

            using (ServerManager iisManager = new ServerManager())
            {
                foreach (var site in iisManager.Sites)
                {
                    var webSite = new IisWebSite();
                    webSite.Id = site.Id.ToString();
                    webSite.Name = site.Name;
                    if (site.Bindings.Count > 0)
                    {
                        // note site.Bindings has 1:n relation pattern

                        var bindingParts = site.Bindings[0].BindingInformation.Split(":".ToCharArray());
                        // BindingInformation has the form ip:port:host, so "*:80:" splits into
                        // "*", "80" and "", and index 1 is the port. Only the first binding is
                        // read; a site with no bindings or fewer than three parts keeps a null
                        // PortNumber.
                        if (bindingParts.Length >= 3)
                        {
                            webSite.PortNumber = bindingParts[1];
                        }
                    }
                    siteList.Add(webSite);
                }
            }
            return siteList;
        }

        private static string GetWebSiteDescription()
        {
            string defaultWebSiteDescription = "Default Web Site";
            try
            {
                var iisSiteList = getIISWebSiteList();
                // use "Default Web Site" as priority
                foreach (var webSite in iisSiteList)
                {
                    if (webSite.Id.Trim() == "1")
                    {
                        return webSite.Name;
                    }
                }
                // use port number 80 as next priority
                foreach (var webSite in iisSiteList)
                {
                    // The null check covers sites whose port was never set by getIISWebSiteList.
                    if (webSite.PortNumber != null && webSite.PortNumber.Trim() == "80")
                    {
                        return webSite.Name;
                    }
                }
                // Reached only when no site has id 1 and none binds port 80; with no sites at all,
                // or after any exception, "Default Web Site" is returned.
                if (iisSiteList.Count >= 1)
                {
                    defaultWebSiteDescription = iisSiteList[0].Name;
                }
            }
            catch (Exception)
            {
            }

            return defaultWebSiteDescription;
        }

    }
}
