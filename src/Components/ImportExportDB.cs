/*
 * Reads the portal's news data as XML text for export, and writes imported articles, their
 * categories and custom field values back. Every method opens its own SqlConnection from
 * EDNNewsConnectionManager and prefixes table names with GetOwnerAndQualifier. The Execute* calls
 * need that connection to come back already open, since nothing here opens it. On import,
 * SaveArticle runs first because the id it returns is what SetArticleCategories and
 * SetCustomFieldValue take.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using DotNetNuke.Entities.Portals;

namespace EvriRen.Modules.LanraVexNews
{
    /// <summary>
    /// The portal-level parts of the export: each XML method gives an empty string where the database has no rows.
    /// </summary>
    public static class ImportExportDB
    {
        /// <summary>
        /// Plain carrier for the three portal values that getDnnPortalSettings copies out of
        /// PortalSettings.
        /// </summary>
        public class DnnPortalSetting
        {
            public int PortalID { get; set; }
            public string HomeDirectory { get; set; }
            public string DefaultLanguage { get; set; }
        }

        /// <summary>The host's settings of the portal.</summary>
        public static DnnPortalSetting getDnnPortalSettings(int portalId)
        {
            var portal = new PortalSettings(portalId);
            return new DnnPortalSetting { PortalID = portal.PortalId, HomeDirectory = portal.HomeDirectory, DefaultLanguage = portal.DefaultLanguage };
        }

        /// <summary>The portal's categories; only those in the comma separated list when one is given.</summary>
        public static string GetNewsCategoriesXML(int portalId, string categories)
        {
            // {0} is filled in by GetXml. The categories text is placed into the SQL as it stands,
            // so it must be comma separated ids: "3,7" adds " AND c.CategoryID IN (3,7)". FOR XML
            // PATH writes one Category element per row, with a child element per column; a NULL
            // column gets no element.
            return GetXml("SELECT c.CategoryID, c.CategoryName, c.ParentCategory, c.Position, c.Level, c.CategoryImage FROM {0}LanraVexNewsCategoryList AS c WHERE c.PortalID = @PortalID" +
                (string.IsNullOrEmpty(categories) ? string.Empty : " AND c.CategoryID IN (" + categories + ")") +
                " ORDER BY c.Level, c.Position, c.CategoryID FOR XML PATH('Category'), ROOT('Categories')", portalId);
        }

        /// <summary>
        /// Returns a DataSet whose table Fill names "Category", holding only categories that have a
        /// non-empty image.
        /// </summary>
        public static DataSet GetNewsCategoriesWithImages(int portalId)
        {
            var ds = new DataSet();
            using (SqlConnection con = EDNNewsConnectionManager.GetDBConnection())
            using (var cmd = new SqlCommand("SELECT CategoryID, CategoryImage FROM " + EDNNewsConnectionManager.GetOwnerAndQualifier() +
                "LanraVexNewsCategoryList WHERE PortalID = @PortalID AND CategoryImage IS NOT NULL AND CategoryImage <> N''", con))
            {
                cmd.Parameters.Add("@PortalID", SqlDbType.Int).Value = portalId;
                using (var da = new SqlDataAdapter(cmd))
                    da.Fill(ds, "Category");
            }
            return ds;
        }

        public static string GetNewsTagsXML(int portalId)
        {
            return GetXml("SELECT t.TagID, t.Name FROM {0}LanraVexNewsTags AS t WHERE t.PortalID = @PortalID ORDER BY t.Name FOR XML PATH('Tag'), ROOT('Tags')", portalId);
        }

        /// <summary>The portal's pages that hold a news module.</summary>
        public static string GetPagesWithLanraVexnewsXML(int portalId)
        {
            return GetXml("SELECT m.TabID, m.ModuleID FROM {0}LanraVexNewsModules AS m WHERE m.PortalID = @PortalID ORDER BY m.TabID, m.ModuleID FOR XML PATH('Page'), ROOT('Pages')", portalId);
        }

        public static string GetAllNewsModulesCategoryFilterXML(int portalId)
        {
            // The portal is known only through the join to LanraVexNewsModules. Filter rows of
            // modules absent from that table are therefore left out.
            return GetXml("SELECT mc.ModuleID, mc.CategoryID FROM {0}LanraVexNewsModuleCategories AS mc INNER JOIN {0}LanraVexNewsModules AS m ON m.ModuleID = mc.ModuleID" +
                " WHERE m.PortalID = @PortalID ORDER BY mc.ModuleID, mc.CategoryID FOR XML PATH('CategoryFilter'), ROOT('CategoryFilters')", portalId);
        }

        public static string GetNewsModulesCustomFieldsFilterXMLByPortalId(int portalId)
        {
            return GetXml("SELECT mf.ModuleID, mf.CustomFieldID FROM {0}LanraVexNewsModuleCustomFields AS mf INNER JOIN {0}LanraVexNewsModules AS m ON m.ModuleID = mf.ModuleID" +
                " WHERE m.PortalID = @PortalID ORDER BY mf.ModuleID, mf.CustomFieldID FOR XML PATH('CustomFieldFilter'), ROOT('CustomFieldFilters')", portalId);
        }

        /// <summary>
        /// string.Format puts the owner and qualifier where {0} stands. The SQL text must therefore
        /// hold no other braces, or Format throws. Each row's first column is appended in order to
        /// rebuild the one XML text. When the query gives no rows, the result is the empty string.
        /// </summary>
        private static string GetXml(string sql, int portalId)
        {
            using (SqlConnection con = EDNNewsConnectionManager.GetDBConnection())
            using (var cmd = new SqlCommand(string.Format(sql, EDNNewsConnectionManager.GetOwnerAndQualifier()), con))
            {
                cmd.Parameters.Add("@PortalID", SqlDbType.Int).Value = portalId;
                var xml = new StringBuilder();
                using (SqlDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                        xml.Append(reader.GetString(0)); // SQL Server returns FOR XML in rows of about 2000 characters
                return xml.ToString();
            }
        }

        /// <summary>Adds an article (articleId 0) or overwrites one of the portal's; returns its id.</summary>
        public static int SaveArticle(int articleId, int portalId, int userId, string title, string titleLink, string summary, string article, string articleImage,
            DateTime publishDate, DateTime? expireDate, DateTime dateAdded, DateTime lastModified, bool active)
        {
            string ownerAndQualifier = EDNNewsConnectionManager.GetOwnerAndQualifier();
            // An id above 0 runs the UPDATE, limited to this portal. Its trailing SELECT returns
            // the given id whether or not a row matched. Zero or a negative id inserts, and
            // SCOPE_IDENTITY gives the new id: a fresh article might return 42.
            string sql = articleId > 0
                ? "UPDATE " + ownerAndQualifier + "LanraVexNews SET UserID = @UserID, Title = @Title, TitleLink = @TitleLink, Summary = @Summary, Article = @Article, ArticleImage = @ArticleImage, " +
                  "PublishDate = @PublishDate, ExpireDate = @ExpireDate, DateAdded = @DateAdded, LastModified = @LastModified, Active = @Active WHERE ArticleID = @ArticleID AND PortalID = @PortalID; SELECT @ArticleID"
                : "INSERT INTO " + ownerAndQualifier + "LanraVexNews (PortalID, UserID, Title, TitleLink, Summary, Article, ArticleImage, PublishDate, ExpireDate, DateAdded, LastModified, Active) " +
                  "VALUES (@PortalID, @UserID, @Title, @TitleLink, @Summary, @Article, @ArticleImage, @PublishDate, @ExpireDate, @DateAdded, @LastModified, @Active); SELECT SCOPE_IDENTITY()";
            using (SqlConnection con = EDNNewsConnectionManager.GetDBConnection())
            using (var cmd = new SqlCommand(sql, con))
            {
                // @ArticleID is added for both statements, and only the UPDATE text refers to it.
                cmd.Parameters.Add("@ArticleID", SqlDbType.Int).Value = articleId;
                cmd.Parameters.Add("@PortalID", SqlDbType.Int).Value = portalId;
                cmd.Parameters.Add("@UserID", SqlDbType.Int).Value = userId;
                cmd.Parameters.Add("@Title", SqlDbType.NVarChar, 800).Value = title;
                // A null string becomes DBNull, so the column is stored as NULL; an empty string
                // stays empty.
                cmd.Parameters.Add("@TitleLink", SqlDbType.NVarChar, 800).Value = (object)titleLink ?? DBNull.Value;
                cmd.Parameters.Add("@Summary", SqlDbType.NVarChar).Value = (object)summary ?? DBNull.Value;
                cmd.Parameters.Add("@Article", SqlDbType.NVarChar).Value = (object)article ?? DBNull.Value;
                cmd.Parameters.Add("@ArticleImage", SqlDbType.NVarChar, 500).Value = (object)articleImage ?? DBNull.Value;
                cmd.Parameters.Add("@PublishDate", SqlDbType.DateTime).Value = publishDate;
                // A null DateTime? boxes to null, so an article without an expiry date stores
                // NULL.
                cmd.Parameters.Add("@ExpireDate", SqlDbType.DateTime).Value = (object)expireDate ?? DBNull.Value;
                cmd.Parameters.Add("@DateAdded", SqlDbType.DateTime).Value = dateAdded;
                cmd.Parameters.Add("@LastModified", SqlDbType.DateTime).Value = lastModified;
                cmd.Parameters.Add("@Active", SqlDbType.Bit).Value = active;
                // UPDATE produces no result set, so ExecuteScalar reads the SELECT in either
                // branch. Convert.ToInt32 also turns SCOPE_IDENTITY's decimal into an int.
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
        }

        /// <summary>Puts the article in the categories (replacing those it had).</summary>
        public static void SetArticleCategories(int articleId, IEnumerable<int> categoryIds)
        {
            string ownerAndQualifier = EDNNewsConnectionManager.GetOwnerAndQualifier();
            using (SqlConnection con = EDNNewsConnectionManager.GetDBConnection())
            {
                // All of the article's category rows are deleted first, then one INSERT runs per
                // id. No transaction spans them, so a failure midway leaves only the categories
                // inserted so far. An empty list leaves the article in no category.
                using (var cmd = new SqlCommand("DELETE FROM " + ownerAndQualifier + "LanraVexNewsCategories WHERE ArticleID = @ArticleID", con))
                {
                    cmd.Parameters.Add("@ArticleID", SqlDbType.Int).Value = articleId;
                    cmd.ExecuteNonQuery();
                }
                // Every id is inserted as given, repeated ids included.
                foreach (int categoryId in categoryIds)
                {
                    using (var cmd = new SqlCommand("INSERT INTO " + ownerAndQualifier + "LanraVexNewsCategories (ArticleID, CategoryID) VALUES (@ArticleID, @CategoryID)", con))
                    {
                        cmd.Parameters.Add("@ArticleID", SqlDbType.Int).Value = articleId;
                        cmd.Parameters.Add("@CategoryID", SqlDbType.Int).Value = categoryId;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>The id of the portal's category of that name, or 0.</summary>
        public static int GetCategoryIdByName(int portalId, string categoryName)
        {
            using (SqlConnection con = EDNNewsConnectionManager.GetDBConnection())
            using (var cmd = new SqlCommand("SELECT CategoryID FROM " + EDNNewsConnectionManager.GetOwnerAndQualifier() + "LanraVexNewsCategoryList WHERE PortalID = @PortalID AND CategoryName = @CategoryName", con))
            {
                cmd.Parameters.Add("@PortalID", SqlDbType.Int).Value = portalId;
                cmd.Parameters.Add("@CategoryName", SqlDbType.NVarChar, 200).Value = categoryName;
                // ExecuteScalar gives null when no category has that name, and ?? turns that into
                // 0. If several categories share the name, the first row returned wins.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
            }
        }

        /// <summary>Sets an article's value of the portal's custom field of that name; false when there is no such field.</summary>
        public static bool SetCustomFieldValue(int portalId, int articleId, string fieldName, string value)
        {
            string ownerAndQualifier = EDNNewsConnectionManager.GetOwnerAndQualifier();
            using (SqlConnection con = EDNNewsConnectionManager.GetDBConnection())
            using (var cmd = new SqlCommand("DELETE FROM " + ownerAndQualifier + "LanraVexNewsCustomFieldsValues WHERE ArticleID = @ArticleID AND CustomFieldID IN (SELECT f.CustomFieldID FROM " +
                ownerAndQualifier + "LanraVexNewsCustomFields AS f INNER JOIN " + ownerAndQualifier + "LanraVexNewsCustomFieldsGroups AS g ON g.GroupID = f.GroupID WHERE g.PortalID = @PortalID AND f.Name = @Name); " +
                "INSERT INTO " + ownerAndQualifier + "LanraVexNewsCustomFieldsValues (ArticleID, CustomFieldID, Value) SELECT @ArticleID, f.CustomFieldID, @Value FROM " + ownerAndQualifier +
                "LanraVexNewsCustomFields AS f INNER JOIN " + ownerAndQualifier + "LanraVexNewsCustomFieldsGroups AS g ON g.GroupID = f.GroupID WHERE g.PortalID = @PortalID AND f.Name = @Name", con))
            {
                cmd.Parameters.Add("@PortalID", SqlDbType.Int).Value = portalId;
                cmd.Parameters.Add("@ArticleID", SqlDbType.Int).Value = articleId;
                cmd.Parameters.Add("@Name", SqlDbType.NVarChar, 200).Value = fieldName;
                cmd.Parameters.Add("@Value", SqlDbType.NVarChar).Value = value;
                // ExecuteNonQuery adds up the rows of both statements. With no matching field,
                // both statements touch nothing and this returns false; a matching field inserts
                // at least one row, giving true.
                return cmd.ExecuteNonQuery() > 0;
            }
        }
    }
}
