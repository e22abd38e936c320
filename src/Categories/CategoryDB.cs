/*
 * Reads a portal's news categories from the LanraVexNewsCategoryList table into CategoryShort
 * rows. Both public methods go through GetCategories, which opens its own connection for each
 * call, adds an optional parent filter and sorts by Level, then Position, then name. Because Level
 * sorts first, the full list puts every shallower category before any deeper one, and siblings
 * keep their Position order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace EvriRen.Modules.LanraVexNews.Categories
{
    public class CategoryShort
    {
        public int CategoryID { get; set; }
        public string CategoryName { get; set; }
        public int Level { get; set; }
        public int ParentCategory { get; set; }
    }

    public static class CategoryDB
    {
        /// <summary>The portal's categories under a parent (0: the top ones), in their order.</summary>
        public static List<CategoryShort> GetNewsCategoriesByParent(int portalId, int parentId)
        {
            // The filter text goes into the SQL as it stands, and because it is not empty,
            // GetCategories binds parentId to @ParentCategory.
            return GetCategories(portalId, " AND ParentCategory = @ParentCategory", parentId);
        }

        /// <summary>All the portal's categories, parents before their children.</summary>
        public static List<CategoryShort> GetNewsCategories(int portalId)
        {
            // An empty filter means no @ParentCategory parameter is added, so the 0 passed here is
            // never used.
            return GetCategories(portalId, string.Empty, 0);
        }

        private static List<CategoryShort> GetCategories(int portalId, string where, int parentId)
        {
            var list = new List<CategoryShort>();
            using (SqlConnection con = EDNNewsConnectionManager.GetDBConnection())
            using (var cmd = new SqlCommand("SELECT CategoryID, CategoryName, Level, ParentCategory FROM " + EDNNewsConnectionManager.GetOwnerAndQualifier() +
                "LanraVexNewsCategoryList WHERE PortalID = @PortalID" + where + " ORDER BY Level, Position, CategoryName", con))
            {
                cmd.Parameters.Add("@PortalID", SqlDbType.Int).Value = portalId;
                // The parent parameter is added only when a filter was given, so a filter that
                // names @ParentCategory and the value stay together.
                if (where != string.Empty)
                    cmd.Parameters.Add("@ParentCategory", SqlDbType.Int).Value = parentId;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Convert.ToInt32 throws on a DBNull id, level or parent, while a DBNull
                        // name becomes an empty string through ToString.
                        list.Add(new CategoryShort
                        {
                            CategoryID = Convert.ToInt32(dr["CategoryID"]),
                            CategoryName = dr["CategoryName"].ToString(),
                            Level = Convert.ToInt32(dr["Level"]),
                            ParentCategory = Convert.ToInt32(dr["ParentCategory"])
                        });
                    }
                }
            }
            // When nothing matches, the result is an empty list, never null.
            return list;
        }
    }
}
