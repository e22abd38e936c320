/*
 * Loads an article's event data from LanraVexNewsEventsData into an ArticleEvent. It returns null
 * when no row exists and reads only the first row if several match. StartDate and WholeDay must be
 * non-null in the database, while EndDate and Location may be NULL.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace EvriRen.Modules.LanraVexNews.Events
{
    public class ArticleEvent
    {
        public int ArticleID { get; set; }
        public DateTime StartDate { get; set; }
        /// <summary>
        /// Null when the stored end date is NULL.
        /// </summary>
        public DateTime? EndDate { get; set; }
        public bool WholeDay { get; set; }
        public string Location { get; set; }
    }

    public static class EventsDataDB
    {
        /// <summary>The event data of an event article, or null.</summary>
        public static ArticleEvent GetArticleEventDataSettings(int articleId)
        {
            using (SqlConnection con = EDNNewsConnectionManager.GetDBConnection())
            using (var cmd = new SqlCommand("SELECT ArticleID, StartDate, EndDate, WholeDay, Location FROM " + EDNNewsConnectionManager.GetOwnerAndQualifier() + "LanraVexNewsEventsData WHERE ArticleID = @ArticleID", con))
            {
                cmd.Parameters.Add("@ArticleID", SqlDbType.Int).Value = articleId;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // Null means no event data, so callers must check before using the result.
                    if (!dr.Read())
                        return null;
                    // StartDate and WholeDay are direct casts and throw on DBNull. The as
                    // conversions turn a NULL EndDate or Location into null.
                    return new ArticleEvent
                    {
                        ArticleID = Convert.ToInt32(dr["ArticleID"]),
                        StartDate = (DateTime)dr["StartDate"],
                        EndDate = dr["EndDate"] as DateTime?,
                        WholeDay = (bool)dr["WholeDay"],
                        Location = dr["Location"] as string
                    };
                }
            }
        }
    }
}
