/*
 * Builds the HTML of the admin link bar: one anchor per screen the flags and the user allow, all
 * pointing at the module's page with a different ctl value. The anchors sit inside a div carrying
 * edn_adminTopButtons and the optional extra class.
 */
using System.Text;
using System.Web;
using DotNetNuke.Common;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;

namespace EvriRen.Modules.LanraVexNews.AdminButtons
{
    /// <summary>
    /// The row of buttons at the top of the module's admin screens.
    /// </summary>
    public static class AdminTopButtons
    {
        public static string GenerateHTML(PortalSettings portalSettings, int moduleId, int tabId, UserInfo userInfo,
            bool showDashboard, bool showArticles, bool showAddArticle, string cssClass, string currentControl,
            bool useNoSkin, string customResxFolder)
        {
            string baseUrl = Globals.NavigateURL(tabId);
            // Adds mid with "&" or "?", whichever the URL needs. For example,
            // "/Default.aspx?tabid=5" with module 7 becomes "/Default.aspx?tabid=5&mid=7". With
            // useNoSkin, the URL-encoded SkinSrc is appended after it.
            baseUrl += (baseUrl.Contains("?") ? "&" : "?") + "mid=" + moduleId + (useNoSkin ? "&SkinSrc=" + HttpUtility.UrlEncode("[G]Skins/_default/No Skin") : string.Empty);
            var sb = new StringBuilder("<div class=\"edn_adminTopButtons" + (string.IsNullOrEmpty(cssClass) ? string.Empty : " " + cssClass) + "\">");
            if (showDashboard)
                sb.Append(Button(baseUrl + "&ctl=dashboard", "Dashboard", currentControl == "dashboard.ascx"));
            if (showArticles)
                sb.Append(Button(baseUrl + "&ctl=articles", "Articles", currentControl == "articles.ascx"));
            // Add article also needs a signed-in user (UserID above 0). The data export/import
            // button below ignores all the show flags; it appears only for a superuser or a member
            // of the portal's administrator role.
            if (showAddArticle && userInfo != null && userInfo.UserID > 0)
                sb.Append(Button(baseUrl + "&ctl=addarticle", "Add article", currentControl == "addarticle.ascx"));
            if (userInfo != null && (userInfo.IsSuperUser || userInfo.IsInRole(portalSettings.AdministratorRoleName)))
                sb.Append(Button(baseUrl + "&ctl=dataexportimport", "Data export/import", currentControl == "dataexportimport.ascx"));
            return sb.Append("</div>").ToString();
        }

        private static string Button(string url, string text, bool active)
        {
            // The active class goes only on the button whose .ascx name equals currentControl
            // exactly, case included.
            return "<a class=\"edn_adminButton" + (active ? " active" : string.Empty) + "\" href=\"" + HttpUtility.HtmlAttributeEncode(url) + "\">" + text + "</a>";
        }
    }
}
