/*
 * Appends one-line entries to a log file under the site's App_Data folder and reads an article's
 * map data. Both log methods pass through WriteLog, which formats a timestamp, level, portal,
 * module, user, title and text. Writes are serialized by a static lock, so concurrent requests in
 * the same process do not interleave lines. The map read opens its own connection and fills a
 * table named GoogleMap.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Web.Hosting;
using DotNetNuke.Entities.Portals;

namespace EvriRen.Modules.LanraVexNews
{
    /// <summary>
    /// The module's log (App_Data/LanraVexNews.log in the site) and its small data reads.
    /// </summary>
    public static class DataAccess
    {
        /// <summary>
        /// One lock shared by every log call in the process; it does not coordinate writers in
        /// other processes.
        /// </summary>
        private static readonly object logLock = new object();

        public static void LogException(Exception exception, string title, int userId, PortalSettings portalSettings)
        {
            // Exceptions carry no module, so -1 is logged. exception.ToString includes the stack
            // trace and inner exceptions, so an entry spans several lines.
            WriteLog("ERROR", title, exception.ToString(), userId, -1, portalSettings);
        }

        public static void LogMessage(string message, string title, int userId, int moduleId, PortalSettings portalSettings)
        {
            WriteLog("INFO", title, message, userId, moduleId, portalSettings);
        }

        private static void WriteLog(string level, string title, string text, int userId, int moduleId, PortalSettings portalSettings)
        {
            string path = HostingEnvironment.MapPath("~/App_Data/LanraVexNews.log");
            // When portalSettings is null, the portal is logged as -1. The text is written as it
            // stands, so line breaks in it continue onto the following lines.
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} portal {2} module {3} user {4} {5}: {6}{7}", DateTime.Now, level,
                portalSettings != null ? portalSettings.PortalId : -1, moduleId, userId, title, text, Environment.NewLine);
            lock (logLock)
            {
                // Creates App_Data if it is missing, and does nothing when it exists.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, line);
            }
        }

        public static DataSet SelectArticleGoogleMap(int articleId)
        {
            var ds = new DataSet();
            using (SqlConnection con = EDNNewsConnectionManager.GetDBConnection())
            using (var cmd = new SqlCommand("SELECT ArticleID, Latitude, Longitude, Zoom FROM " + EDNNewsConnectionManager.GetOwnerAndQualifier() + "LanraVexNewsGoogleMapsData WHERE ArticleID = @ArticleID", con))
            {
                cmd.Parameters.Add("@ArticleID", SqlDbType.Int).Value = articleId;
                using (var da = new SqlDataAdapter(cmd))
                    da.Fill(ds, "GoogleMap");
            }
            // The GoogleMap table is empty when the article has no map row.
            return ds;
        }
    }
}
