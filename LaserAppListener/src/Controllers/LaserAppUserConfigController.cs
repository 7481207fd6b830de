/*
 * Serves a form page and a form post that together produce a downloadable trusted-app
 * configuration file for one repository. Index records the repository id and calls BuildAction.
 * BuildAction checks that a repository session can be opened, loads the field configuration from a
 * local XML file or the cloud-backed store, and renders the Index view with any values held in
 * TempData. Build copies the posted fields into a dictionary and into TempData, then checks
 * required fields. If any are missing, it re-renders through BuildAction; otherwise it normalizes
 * the allowed form ids and returns generated XML as a file. Every action must set repositoryId
 * first, because the session check and config loading both read it.
 */
using IntegrationsUtil;
using LaserAppListener.Helper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Web.Util.Cloud;

namespace LaserAppListener.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class LaserAppUserConfigController : Controller
    {
        #region Private Properties

        /// <summary>
        /// Set at the start of every action. checkObnevioServerLicense uses it to look up globals,
        /// and the cloud config store is built with whatever value it holds at that moment.
        /// </summary>
        private string repositoryId;

        /// <summary>
        /// Only one of these two is ever created, chosen by the mode check in GetConfigData. It is
        /// created lazily on the first call and then reused for the rest of this controller
        /// instance.
        /// </summary>
        private LiveConfig<LaserAppLS> liveConfig;
        private DynamoXmlConfig<LaserAppLS> dynamoConfig;

        /// <summary>
        /// Assigned by checkObnevioServerLicense. The cloud branch of GetConfigData reads
        /// global.Logger, so the session check must run before config is loaded.
        /// </summary>
        private IGlobals global = null;
        #endregion Private Properties

        #region Public Constructors

        public LaserAppUserConfigController()
        {
        }

        #endregion Public Constructors

        #region Private Methods

        /// <summary>
        /// Get the config data from the appropriate storage location which is confirgured
        /// </summary>
        /// <returns>the LaserAppLS Object</returns>
        private LaserAppLS GetConfigData()
        {
            LaserAppLS retVal;
            // The local XML file is used either on-premises or when ConfigStorage is exactly
            // "Local". Every other combination falls through to the cloud store.
            if (Program.Mode == Program.ApplicationMode.OnPremises || Program.Configuration["ConfigStorage"] == "Local")
            {
                if (liveConfig == null)
                {
                    liveConfig = new LiveConfig<LaserAppLS>(Program.GetConfigPath(), "LaserAppTrustedApplicationConfig.xml", NLogLogger.Instance);
                }
                retVal = liveConfig.ConfigData;
            }
            else // assume server mode and cloud storage
            {
                if (dynamoConfig == null)
                {
                    dynamoConfig = new DynamoXmlConfig<LaserAppLS>(
                        global.Logger,
                        new LaserAppUserConfigDynamo(Program.Configuration["USER_CONFIG_TABLE_NAME"]),
                        repositoryId,
                        TimeSpan.FromMinutes(10),
                        Program.GetConfigPath(),
                        "LaserAppTrustedApplicationConfig.xml",
                        Program.Configuration, false);
                }
                retVal = dynamoConfig.ConfigData;
            }
            // GetConfigData may return null. Callers that dereference LaserAppUserInfo then throw,
            // and the action's catch turns that into the Error view. Duplicate fields are removed
            // on every call, before any caller iterates FieldValues.
            if (retVal != null && retVal.LaserAppUserInfo != null)
            {
                retVal.LaserAppUserInfo.RemoveDuplicateFields();
            }
            return retVal;
        }

        #endregion Private Methods

        #region Public Methods

        [HttpGet]
        [HttpGet("index")]
        public ActionResult Index(string repo)
        {
            repositoryId = repo;
            return BuildAction();
        }

        private ActionResult BuildAction()
        {
            try
            {
                // If no session can be opened, the user gets the ObnevioServerError view instead
                // of the form.
                if (checkObnevioServerLicense())
                {
                    if (!string.IsNullOrEmpty(repositoryId))
                    {
                        ViewBag.RepositoryId = repositoryId;
                    }
                    LaserAppLS configData = GetConfigData();
                    ViewBag.ConfigData = configData;

                    // Values that Build put in TempData after a failed validation are copied into
                    // ViewData under the same field name, so the re-rendered form keeps the user's
                    // input. Blank field names are skipped.
                    foreach (lsGeneratorInfo item in configData.LaserAppUserInfo.FieldValues)
                    {
                        string fieldName = item.CustomFieldName;
                        if (!string.IsNullOrWhiteSpace(fieldName) && TempData.ContainsKey(fieldName))
                        {
                            ViewData[fieldName] = TempData[fieldName];
                        }
                    }

                    return View("Index");
                }
                else
                {
                    return ObnevioServerError(repositoryId);
                }

            }
            catch (Exception)
            {
                // Any exception, including a null config, ends in the Error view rather than
                // propagating.
                return Error(repositoryId);
            }

        }

        [HttpGet("error")]
        public ActionResult Error(String repo)
        {
            repositoryId = repo;
            return View("Error");
        }

        [HttpGet("ObnevioServerError")]
        public ActionResult ObnevioServerError(String repo)
        {
            repositoryId = repo;
            return View("ObnevioServerError");
        }

        private bool checkObnevioServerLicense()
        {
            try
            {
                // global is obtained once per controller instance and registered to be disposed
                // along with the response.
                if (global == null)
                {
                    global = Globals.GetGlobals(repositoryId);
                    HttpContext.Response.RegisterForDispose(global);
                }

                // Reading the session is the whole check; its value is discarded. Any exception
                // along the way means false.
                ObnevioSession lfSession = global.ObnevioSessionInstance;
                Obnevio.RepositoryAccess.Session session = lfSession.Session;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        [HttpPost]
        [Consumes("application/x-www-form-urlencoded")]
        public ActionResult Build([FromForm] IFormCollection formValues)
        {
            try
            {

                repositoryId = (string)formValues["repo"];
                if (checkObnevioServerLicense())
                {
                    Dictionary<string, string> PostData = new Dictionary<string, string>();

                    foreach (var key in formValues.Keys)
                    {
                        // The repository id and the antiforgery token are kept out of PostData, so
                        // they never appear in the generated file or in TempData.
                        if (key == "repo" || key == "__RequestVerificationToken") { continue; }

                        PostData[key] = (string)formValues[key];
                        TempData[key] = formValues[key].ToString();

                        // A key counts as required unless its matching field's Required is exactly
                        // "false". A key with no matching field yields null, which is also
                        // required. For example, Required "true" with value "   " trims to length
                        // 0 and adds an error.
                        if (GetIsRequired(key) && (String.IsNullOrEmpty(formValues[key]) ||
                                                   formValues[key].ToString().Trim().Length == 0))
                        {
                            string displayName = GetDisplayName(key);
                            this.ModelState.AddModelError(key, displayName + " is required.");
                        }
                    }

                    if (!this.ModelState.IsValid)
                    {
                        ViewBag.Message = "Please fill out this form to generate your trusted app configuration.";
                        // BuildAction re-runs the session check and refills the form from the
                        // TempData just written.
                        return BuildAction();
                    }

                    List<string> FormIdsConfig = new List<string>();
                    foreach (AllowedFormClass item in this.GetConfigData().AllowedForm)
                    {
                        // Each id is wrapped in braces only where they are missing: "abc" becomes
                        // "{abc}", and "{abc}" is left unchanged. The change is made on the config
                        // objects themselves, so later reads of the same config see the braced
                        // ids.
                        if (!item.Id.StartsWith("{"))
                        {
                            item.Id = "{" + item.Id;
                        }

                        if (!item.Id.EndsWith("}"))
                        {
                            item.Id += "}";
                        }
                        FormIdsConfig.Add(item.Id);
                    }

                    String RequestUrl = Helpers.CloudUriWorkaround(ReceivePDFController.GetAbsoluteUri(this.Request), this.Request, this.Url, repositoryId);
                    string content = WebAppControlDataGenerator.GetWebAppControlDataText(PostData, FormIdsConfig, RequestUrl);

                    var file = System.Text.Encoding.UTF8.GetBytes(content);
                    // The generated text is sent as UTF-8 bytes in a download named
                    // LFTrustedApp.lasxml.
                    return File(file, "application/.vnd.las.las+xml", "LFTrustedApp.lasxml");
                }
                else
                {
                    return ObnevioServerError(repositoryId);
                }
            }
            catch (Exception)
            {
                return Error(repositoryId);
            }

        }

        #endregion Public Methods
        /// <summary>
        /// Each call runs GetConfigData again, including its duplicate removal, and is made once
        /// per posted key.
        /// </summary>
        private bool GetIsRequired(string propName)
        {
            return GetConfigData().LaserAppUserInfo.FieldValues.Where(x => string.Equals(x.CustomFieldName, propName)).Select(x => x.Required).FirstOrDefault() != "false";
        }

        /// <summary>
        /// Returns null when no field matches, in which case the error text becomes " is
        /// required.".
        /// </summary>
        private string GetDisplayName(string propName)
        {
            return GetConfigData().LaserAppUserInfo.FieldValues.Where(x => string.Equals(x.CustomFieldName, propName)).Select(x => x.DisplayName).FirstOrDefault();
        }
    }
}
