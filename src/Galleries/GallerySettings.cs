/*
 * Loads a gallery's thumbnail settings from one shared table keyed by portal, module, article and
 * a gallery type string. Each gallery controller declares an empty subclass of GallerySettings and
 * calls the generic Get with its own type string. The subclass only sets the return type, and the
 * string picks the row. Get returns null when no row matches, so every controller's caller must
 * handle a missing row. GalleryDataAccess separately tells whether a portal has any gallery rows.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace EvriRen.Modules.LanraVexNews
{
    /// <summary>
    /// The gallery settings of an article's gallery (LanraVexNewsGallerySettings), shared by the gallery controllers.
    /// </summary>
    public class GallerySettings
    {
        public int ThumbWidth { get; set; }
        public int ThumbHeight { get; set; }
        public bool ShowTitle { get; set; }

        /// <summary>
        /// The new() constraint lets Get build the caller's subclass, so only the type string
        /// decides which row is read.
        /// </summary>
        public static T Get<T>(int portalId, int moduleId, int articleId, string galleryType) where T : GallerySettings, new()
        {
            using (SqlConnection con = EDNNewsConnectionManager.GetDBConnection())
            using (var cmd = new SqlCommand("SELECT ThumbWidth, ThumbHeight, ShowTitle FROM " + EDNNewsConnectionManager.GetOwnerAndQualifier() +
                "LanraVexNewsGallerySettings WHERE PortalID = @PortalID AND ModuleID = @ModuleID AND ArticleID = @ArticleID AND GalleryType = @GalleryType", con))
            {
                cmd.Parameters.Add("@PortalID", SqlDbType.Int).Value = portalId;
                cmd.Parameters.Add("@ModuleID", SqlDbType.Int).Value = moduleId;
                cmd.Parameters.Add("@ArticleID", SqlDbType.Int).Value = articleId;
                cmd.Parameters.Add("@GalleryType", SqlDbType.NVarChar, 50).Value = galleryType;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    // Null when no row matches. If several rows match, only the first one read is
                    // used.
                    if (!dr.Read())
                        return null;
                    // The widths go through Convert.ToInt32, and ShowTitle is a direct cast that
                    // throws if the column is NULL.
                    return new T { ThumbWidth = Convert.ToInt32(dr["ThumbWidth"]), ThumbHeight = Convert.ToInt32(dr["ThumbHeight"]), ShowTitle = (bool)dr["ShowTitle"] };
                }
            }
        }
    }

    public static class GalleryDataAccess
    {
        /// <summary>Whether the portal has galleries.</summary>
        public static bool CheckForGallery(int portalId)
        {
            using (SqlConnection con = EDNNewsConnectionManager.GetDBConnection())
            using (var cmd = new SqlCommand("SELECT COUNT(*) FROM " + EDNNewsConnectionManager.GetOwnerAndQualifier() + "LanraVexNewsGalleries WHERE PortalID = @PortalID", con))
            {
                cmd.Parameters.Add("@PortalID", SqlDbType.Int).Value = portalId;
                // COUNT(*) returns a number even for zero rows, so the result is false when the
                // portal has no galleries, never an error.
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }
    }
}

namespace EvriRen.Modules.LanraVexNews.Lightbox
{
    public class LightboxController
    {
        /// <summary>
        /// Adds nothing to GallerySettings; it is only the type that Get constructs for lightbox
        /// rows.
        /// </summary>
        public class LightboxSettings : GallerySettings { }

        public LightboxSettings GetSettingsByControl(int portalId, int moduleId, int articleId)
        {
            // "Lightbox" must match the stored GalleryType value, under the database's comparison
            // rules.
            return GallerySettings.Get<LightboxSettings>(portalId, moduleId, articleId, "Lightbox");
        }
    }
}

namespace EvriRen.Modules.LanraVexNews.AudioGallery
{
    public class AudioGalleryController
    {
        public class AudioGallerySettings : GallerySettings { }

        public AudioGallerySettings GetSettingsByControl(int portalId, int moduleId, int articleId)
        {
            // Same lookup as the lightbox, but for rows whose type is "AudioGallery".
            return GallerySettings.Get<AudioGallerySettings>(portalId, moduleId, articleId, "AudioGallery");
        }
    }
}

namespace EvriRen.Modules.LanraVexNews.VideoGallery
{
    public class VideoGalleryController
    {
        public class VideoGallerySettings : GallerySettings { }

        public VideoGallerySettings GetSettingsByControl(int portalId, int moduleId, int articleId)
        {
            // Same lookup, but for rows whose type is "VideoGallery".
            return GallerySettings.Get<VideoGallerySettings>(portalId, moduleId, articleId, "VideoGallery");
        }
    }
}

namespace EvriRen.Modules.LanraVexNews.Chameleon
{
    public class ChameleonController
    {
        public class ChameleonSettings : GallerySettings { }

        /// <summary>The article's Chameleon settings; with portalDefaults, the portal's own (ArticleID 0).</summary>
        public ChameleonSettings GetSettingsByControl(int portalId, int moduleId, int articleId, bool portalDefaults)
        {
            // With portalDefaults true, articleId is ignored, so a call for article 42 reads the
            // row stored under ArticleID 0.
            return GallerySettings.Get<ChameleonSettings>(portalId, moduleId, portalDefaults ? 0 : articleId, "Chameleon");
        }
    }
}
