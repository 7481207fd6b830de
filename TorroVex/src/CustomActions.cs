/*
 * Windows Installer custom actions that read and change the local IIS configuration through
 * ServerManager. EnableASPNETExtension takes an extension name from CustomActionData and marks
 * each matching ISAPI/CGI restriction entry as allowed. SetWebSiteDescProp picks one website name
 * and stores it in the WEBSITEDESCRIPTION installer property. It prefers site Id 1, then the first
 * site whose first binding uses port 80, then the first site, and finally "Default Web Site".
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using Microsoft.Web.Administration;

namespace TorroVex
{
    public class CustomActions
    {
        [CustomAction]
        public static ActionResult EnableASPNETExtension(Session session)
        {
            session.Log("Enter EnableASPNETExtension");
            string ASPNETExtensionName = session["CustomActionData"];  // The name of Extension should be an argument that passed to custom action
            session.Log(String.Format("{0}:{1}", "ASPNET Extension Name", ASPNETExtensionName));
                        
            // Exceptions from this call are not caught here, so they escape the custom action.
            // Otherwise the result is Success even when no entry matched.
            EnableASPNETExtensionEx(ASPNETExtensionName, session);

            session.Log("Finished EnableASPNETExtension");
            return ActionResult.Success;
        }

        /// <summary>
        /// Sets allowed on every entry whose groupId or description equals the name, ignoring case.
        /// For example, "ASP.NET v4.0" matches a description of "asp.net v4.0".
        /// </summary>
        protected static void EnableASPNETExtensionEx(string aspnetExtName, Session session)
        {
            // Obtain an instance of the ServerManager and retrieve its configuration.
            using (ServerManager serverManager = new ServerManager())
            {
                Configuration config = serverManager.GetApplicationHostConfiguration();
                ConfigurationSection section = config.GetSection("system.webServer/security/isapiCgiRestriction");
                ConfigurationElementCollection col = section.GetCollection();

                bool foundExt = false;
                foreach (ConfigurationElement elem in col)
                {
                    if (String.Equals((String)elem["groupId"], aspnetExtName, StringComparison.OrdinalIgnoreCase) || String.Equals((String)elem["description"], aspnetExtName, StringComparison.OrdinalIgnoreCase))
                    {
                        elem["allowed"] = true;
                        foundExt = true;
                    }
                }

                // Changes are written to applicationHost.config only when at least one entry
                // matched, so a name with no match leaves the file untouched.
                if (foundExt)
                {
                    serverManager.CommitChanges();
                }
            }
        }

        [CustomAction]
        public static ActionResult SetWebSiteDescProp(Session session)
        {
            session.Log("Enter SetWebSiteDescProp");
            // The chosen name is stored as a property so later installer steps can read it.
            session["WEBSITEDESCRIPTION"] = GetWebSiteDescription();
            session.Log(session["WEBSITEDESCRIPTION"]);
            return ActionResult.Success;
        }

        /// <summary>
        /// PortNumber stays null when a site has no bindings or its first binding has fewer than
        /// three colon-separated parts.
        /// </summary>
        internal class IisWebSite
        {
            public string Id;
            public string Name;
            public string PortNumber;            
        }
        private static List<IisWebSite> getIISWebSiteList()
        {
            List<IisWebSite> webSiteList = new List<IisWebSite>();
            // Obtain an instance of the ServerManager.
            using (ServerManager serverManager = new ServerManager())
            {
                foreach (Site site in serverManager.Sites)
                {
                    IisWebSite webSite = new IisWebSite();
                    webSite.Id = site.Id.ToString();
                    webSite.Name = site.Name;
                    if (site.Bindings.Count > 0)
                    {
                        Microsoft.Web.Administration.Binding binding = site.Bindings[0];
                        // BindingInformation has the form address:port:host. For example, "*:80:"
                        // splits into "*", "80" and "", which gives port "80".
                        string[] addrParts = binding.BindingInformation.Split(":".ToCharArray());

                        if (addrParts.Length >= 3)
                        {
                            webSite.PortNumber = addrParts[1];
                        }
                    }

                    webSiteList.Add(webSite);
                }
            }

            return webSiteList;
        }

        private static string GetWebSiteDescription()
        {
            // Any failure while reading IIS is swallowed here, which falls through to the default
            // name.
            try
            {
                List<IisWebSite> webSiteList = getIISWebSiteList();
                foreach (IisWebSite webSite in webSiteList)
                {
                    // Ids are compared as text after ToString, so site 1 becomes "1".
                    if (webSite.Id.Trim() == "1")
                    {                        
                        return webSite.Name;
                    }
                }

                foreach (IisWebSite webSite in webSiteList)
                {
                    if (webSite.PortNumber != null && webSite.PortNumber.Trim() == "80")
                    {                        
                        return webSite.Name;
                    }
                }

                if (webSiteList.Count >= 1)
                {                    
                    return webSiteList[0].Name;
                }
            }
            catch (Exception)
            {
            }
            // This is reached when IIS lists no sites or the lookup threw.
            return "Default Web Site";
        }
    }
}
