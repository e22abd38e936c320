/*
 * Reads an article's links into a DataSet and builds the URL of an article on its detail page.
 * GetArticleLinksDS can embed each linked article's title and link text as XML and drop links to
 * inactive articles. CreateArticleLink falls back to the current page and module when no detail
 * page is given, then appends the optional category, language and extra query text.
 */
using System.Data;
using System.Data.SqlClient;
using DotNetNuke.Common;

namespace EvriRen.Modules.LanraVexNews
{
    /// <summary>
    /// The values are fixed explicitly, so a cast from a byte gives the member with that number;
    /// any other byte gives an unnamed value.
    /// </summary>
    public enum LinkType : byte
    {
        Custom = 0,
        PortalPage = 1,
        Article = 2
    }

    public static class NewsLinksDB
    {
        /// <summary>
        /// The links of an article, in their order. A link to another article carries it as ArticleID and, in ArticleData,
        /// &lt;Link&gt;&lt;Article Title TitleLink DetailTabID DetailModuleID/&gt;&lt;/Link&gt;; links to inactive articles
        /// are left out unless the user is an administrator or onlyActive is false.
        /// </summary>
        public static DataSet GetArticleLinksDS(int articleId, int portalId, int moduleId, int userId, bool onlyActive, bool isAdmin,
            int permissionsSource, string language, bool includeArticleData, int articleSource)
        {
            string ownerAndQualifier = EDNNewsConnectionManager.GetOwnerAndQualifier();
            // The correlated subquery runs once per link. For a link with no LinkedArticleID it
            // finds no row, and ArticleData is NULL. DetailTabID and DetailModuleID come from the
            // link's own TabID and ModuleID, and ISNULL makes them 0 when unset.
            string articleData = includeArticleData ? ", (SELECT a.Title AS [@Title], ISNULL(a.TitleLink, N'') AS [@TitleLink], ISNULL(l.TabID, 0) AS [@DetailTabID], ISNULL(l.ModuleID, 0) AS [@DetailModuleID] FROM " +
                ownerAndQualifier + "LanraVexNews AS a WHERE a.ArticleID = l.LinkedArticleID FOR XML PATH('Article'), ROOT('Link')) AS ArticleData" : string.Empty;
            // Links that point at no article are always kept. A link to an article is kept only
            // when that article is in this portal and active, so links into another portal are
            // dropped too.
            string activeOnly = onlyActive && !isAdmin ? " AND (l.LinkedArticleID IS NULL OR EXISTS (SELECT 1 FROM " + ownerAndQualifier +
                "LanraVexNews AS la WHERE la.ArticleID = l.LinkedArticleID AND la.PortalID = @PortalID AND la.Active = 1))" : string.Empty;
            var ds = new DataSet();
            using (SqlConnection con = EDNNewsConnectionManager.GetDBConnection())
            using (var cmd = new SqlCommand("SELECT l.LinkID, l.LinkType, l.LinkTitle, l.URL, l.TabID, l.LinkedArticleID AS ArticleID, l.Position" + articleData +
                " FROM " + ownerAndQualifier + "LanraVexNewsLinks AS l WHERE l.ArticleID = @ArticleID" + activeOnly + " ORDER BY l.Position, l.LinkID", con))
            {
                cmd.Parameters.Add("@ArticleID", SqlDbType.Int).Value = articleId;
                cmd.Parameters.Add("@PortalID", SqlDbType.Int).Value = portalId;
                using (var da = new SqlDataAdapter(cmd))
                    da.Fill(ds, "Link");
            }
            return ds;
        }
    }

    public static class LanraVexNewsLinkManager
    {
        /// <summary>The URL of an article on its detail page (the given one, else the current page and module).</summary>
        public static string CreateArticleLink(bool useFriendlyUrls, int portalId, string articleId, string categoryId, string title, string titleLink,
            string detailTabId, string detailModuleId, int moduleId, int tabId, string language, string queryString)
        {
            int tab;
            // A missing, non-numeric or non-positive detail page or module falls back to the
            // current tabId or moduleId.
            if (!int.TryParse(detailTabId, out tab) || tab <= 0)
                tab = tabId;
            int module;
            if (!int.TryParse(detailModuleId, out module) || module <= 0)
                module = moduleId;
            string url;
            if (useFriendlyUrls)
                url = "/tabid/" + tab + "/mid/" + module + "/ArticleID/" + articleId + "/" + (string.IsNullOrEmpty(titleLink) ? "Default" : titleLink) + ".aspx";
            else
            {
                url = Globals.NavigateURL(tab);
                // With a NavigateURL of "/Default.aspx?tabid=12", this becomes
                // "/Default.aspx?tabid=12&mid=7&ArticleID=42".
                url += (url.Contains("?") ? "&" : "?") + "mid=" + module + "&ArticleID=" + articleId;
            }
            // Each extra part joins with "?" when the URL has none yet, otherwise with "&". After
            // the friendly URL above, category "3" gives "?CategoryID=3" and language "en-US" then
            // gives "&language=en-US".
            if (!string.IsNullOrEmpty(categoryId))
                url += (url.Contains("?") ? "&" : "?") + "CategoryID=" + categoryId;
            if (!string.IsNullOrEmpty(language))
                url += (url.Contains("?") ? "&" : "?") + "language=" + language;
            if (!string.IsNullOrEmpty(queryString))
                url += (url.Contains("?") ? "&" : "?") + queryString.TrimStart('&', '?');
            return url;
        }
    }
}
