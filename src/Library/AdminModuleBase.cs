/*
 * A base for the module's admin controls built on PortalModuleBase. It exposes the path of the
 * admin button style sheet and builds the navigation list of the export/import screen. Each link
 * keeps the current query, sets mode and can add a SkinSrc for the no-skin view. The link whose
 * mode matches the request is marked active.
 */
using System.Collections.Specialized;
using System.Text;
using System.Web;
using DotNetNuke.Entities.Modules;

namespace EvriRen.Modules.LanraVexnews.Library
{
    /// <summary>
    /// Base of the module's admin controls.
    /// </summary>
    public class AdminModuleBase : PortalModuleBase
    {
        public static class Settings
        {
            /// <summary>
            /// Public, static and writable. adminbuttons reads it when each control is constructed,
            /// so a change affects only controls created afterward.
            /// </summary>
            public static string resourcesLocation = "/DesktopModules/LanraVexnews/";
        }

        protected string adminbuttons = Settings.resourcesLocation + "css/adminbuttons.css";

        /// <summary>
        /// Returns the inherited ControlPath under another name.
        /// </summary>
        protected string _ControlPath
        {
            get { return ControlPath; }
        }

        /// <summary>Links to the sections of the export/import screen: this page with ?mode=.</summary>
        protected string GetExportImportMainNavigation(HttpRequest request, bool useNoSkin)
        {
            var sb = new StringBuilder("<ul class=\"edn_adminNavigation\">");
            sb.Append(NavigationLink(request, useNoSkin, "xmlexport", "Export data to XML file"));
            sb.Append(NavigationLink(request, useNoSkin, "importxml", "Import XML file"));
            sb.Append(NavigationLink(request, useNoSkin, "importdataexcel", "Import data from Excel"));
            return sb.Append("</ul>").ToString();
        }

        private static string NavigationLink(HttpRequest request, bool useNoSkin, string mode, string text)
        {
            // The current query is parsed again for each link, so other parameters are kept while
            // the mode value is replaced rather than repeated.
            NameValueCollection query = HttpUtility.ParseQueryString(request.Url.Query);
            query["mode"] = mode;
            if (useNoSkin)
                query["SkinSrc"] = "[G]Skins/_default/No Skin";
            // The collection's ToString encodes the values, so the space in "No Skin" is escaped
            // in the link.
            string url = request.Path + "?" + query.ToString();
            // The request's mode is lowercased before the comparison, so ?mode=XmlExport still
            // marks the xmlexport link active.
            string current = mode == (request.QueryString["mode"] ?? string.Empty).ToLower() ? " class=\"active\"" : string.Empty;
            // The URL is attribute-encoded, but the text is inserted as it stands, so callers must
            // pass text that is already HTML-safe.
            return "<li" + current + "><a href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\">" + text + "</a></li>";
        }
    }
}
