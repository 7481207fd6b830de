/*
 * Rewrites URIs and builds callback URLs for cloud deployment. Each method acts only when
 * RUNNING_IN_CLOUD is the exact string "true" and the incoming scheme is http, and then switches
 * the scheme to https; otherwise inputs pass through unchanged.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace LaserAppListener.Helper
{
    public class Helpers
    {
        internal static Uri CloudUriWorkaround(Uri sourceUri)
        {
            if (Program.Configuration["RUNNING_IN_CLOUD"] == "true" && sourceUri.Scheme == Uri.UriSchemeHttp)
            {
                return new UriBuilder(sourceUri) { Host = Program.Configuration["HOST"], Scheme = Uri.UriSchemeHttps, Port = -1 }.Uri;
            }
            else
            {
                return sourceUri;
            }
        }

        internal static string CloudUriWorkaroundScheme(Uri sourceUri)
        {
            if (Program.Configuration["RUNNING_IN_CLOUD"] == "true" && sourceUri.Scheme == Uri.UriSchemeHttp)
            {
                return Uri.UriSchemeHttps;
            }
            else
            {
                return sourceUri.Scheme;
            }
        }

        internal static string CloudUriWorkaround(Uri sourceUri, HttpRequest request, IUrlHelper urlHelper, string repoName)
        {
            string udpatedScheme = request.Scheme;

            if (Program.Configuration["RUNNING_IN_CLOUD"] == "true" && udpatedScheme == Uri.UriSchemeHttp)
            {
                udpatedScheme = Uri.UriSchemeHttps;
                // Changes the Host of the live request, which the rest of the request also sees.
                // This must happen before urlHelper.Action, which builds the absolute URL from the
                // request host. This overload reads CLOUD_HOST, not HOST.
                request.Host = new HostString(Program.Configuration["CLOUD_HOST"]);
            }

            // Passing a protocol makes Action return an absolute URL to ReceivePDFPost on the
            // ReceivePDF controller, including the /laserappreceiver path base set in Startup.
            string url = urlHelper.Action("ReceivePDFPost", "ReceivePDF", null, udpatedScheme);

            // Cloud mode needs the repo name as query parameter
            if (Program.Configuration["RUNNING_IN_CLOUD"] == "true" && !string.IsNullOrEmpty(repoName))
            {
                // The repo name is URL encoded. It is added only in cloud mode and only when it is
                // not empty.
                url += string.Format("?repo={0}", Uri.EscapeDataString(repoName));
            }

            return url;
        }
    }
}
