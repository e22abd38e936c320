/*
 * Reads the news module's portal and module settings, each call with its own connection and query.
 * A portal or module without a row gets the type defaults: false flags, null strings and zero
 * numbers. Module settings extend a shared base that holds the custom resource folder. Portal
 * settings can be turned into XML through DataManipulationHelpers.
 */
using System.Data;
using System.Data.SqlClient;

namespace EvriRen.Modules.LanraVexNews
{
    /// <summary>
    /// The module's portal and module settings, read from LanraVexNewsPortalSettings and LanraVexNewsModules;
    /// a portal or module without a row has the default settings.
    /// </summary>
    public class SettingsController
    {
        /// <summary>
        /// Base settings that module settings inherit.
        /// </summary>
        public class NewsSettings
        {
            public string CustomResxFolder { get; set; }
        }

        public class NewsPortalSettings
        {
            public int PortalID { get; set; }
            public bool UseAdminNoSkinUrl { get; set; }
            public bool EnableGalleryIntegration { get; set; }
            public string GalleryDisplayData { get; set; }
            public bool FilterByCustomFields { get; set; }
        }

        public class NewsModuleSettings : NewsSettings
        {
            /// <summary>
            /// Public, static and writable, so a change affects every request. It is joined to a
            /// portal's home directory, as DownloadFile does, so it must stay relative and end with
            /// "/".
            /// </summary>
            public static string importArtDirectory = "LanraVexNews/Import/";

            public int PermissionsPMSource { get; set; }
            public int ArticlePMSource { get; set; }
        }

        public NewsPortalSettings GetPortalSettings(int portalId)
        {
            // Passes true to the full overload.
            return GetPortalSettings(portalId, true);
        }

        public NewsPortalSettings GetPortalSettings(int portalId, bool useCache)
        {
            // PortalID is set before the query, so the result carries the id even when no row
            // exists.
            var settings = new NewsPortalSettings { PortalID = portalId };
            using (SqlConnection con = EDNNewsConnectionManager.GetDBConnection())
            using (var cmd = new SqlCommand("SELECT UseAdminNoSkinUrl, EnableGalleryIntegration, GalleryDisplayData, FilterByCustomFields FROM " + EDNNewsConnectionManager.GetOwnerAndQualifier() + "LanraVexNewsPortalSettings WHERE PortalID = @PortalID", con))
            {
                cmd.Parameters.Add("@PortalID", SqlDbType.Int).Value = portalId;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        // Direct casts throw on DBNull, so these flag columns must be non-null
                        // bits. GalleryDisplayData uses as, which turns DBNull into null.
                        settings.UseAdminNoSkinUrl = (bool)dr["UseAdminNoSkinUrl"];
                        settings.EnableGalleryIntegration = (bool)dr["EnableGalleryIntegration"];
                        settings.GalleryDisplayData = dr["GalleryDisplayData"] as string;
                        settings.FilterByCustomFields = (bool)dr["FilterByCustomFields"];
                    }
                }
            }
            return settings;
        }

        public NewsModuleSettings GetModuleSettings(NewsPortalSettings portalSettings, int moduleId)
        {
            // Passes true to the full overload.
            return GetModuleSettings(portalSettings, moduleId, true);
        }

        public NewsModuleSettings GetModuleSettings(NewsPortalSettings portalSettings, int moduleId, bool useCache)
        {
            var settings = new NewsModuleSettings();
            using (SqlConnection con = EDNNewsConnectionManager.GetDBConnection())
            using (var cmd = new SqlCommand("SELECT CustomResxFolder, PermissionsPMSource, ArticlePMSource FROM " + EDNNewsConnectionManager.GetOwnerAndQualifier() + "LanraVexNewsModules WHERE ModuleID = @ModuleID", con))
            {
                cmd.Parameters.Add("@ModuleID", SqlDbType.Int).Value = moduleId;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        // The folder becomes null on DBNull through as. The two int casts need
                        // non-null int columns, and any other numeric type makes the cast throw.
                        settings.CustomResxFolder = dr["CustomResxFolder"] as string;
                        settings.PermissionsPMSource = (int)dr["PermissionsPMSource"];
                        settings.ArticlePMSource = (int)dr["ArticlePMSource"];
                    }
                }
            }
            return settings;
        }

        /// <summary>
        /// Produces a NewsPortalSettings element with one child per public property, with no XML
        /// declaration and no namespace attributes.
        /// </summary>
        public static string SerializeToString(NewsPortalSettings settings)
        {
            return DataManipulationHelpers.SerializeToString(settings);
        }
    }
}
