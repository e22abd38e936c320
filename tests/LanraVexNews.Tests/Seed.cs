/*
 * Puts the shared site back into a known state before a test. Reset empties the listed tables and
 * the SQLite ID counters, then inserts three categories, three articles, and their category, tag,
 * document and link rows. It then deletes the import folder and writes the photo and document
 * files that the rows point to. All tests share one database and one folder, so the assembly
 * attribute below turns off parallel test runs.
 */
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanraVexNews.Tests
{
    /// <summary>A known portal: three categories (Local under News), three articles by users 2, 3 and 4, no import files.</summary>
    public static class Seed
    {
        public static void Reset()
        {
            // Runs as one batch of statements. Clearing sqlite_sequence together with the explicit
            // IDs 1 to 3 means the next new article gets ID 4, which the import tests expect in
            // folder paths.
            Screen.Sql(@"DELETE FROM LanraVexNews; DELETE FROM LanraVexNewsCategoryList; DELETE FROM LanraVexNewsCategories;
                DELETE FROM LanraVexNewsTags; DELETE FROM LanraVexNewsTagsItems; DELETE FROM LanraVexNewsDocuments; DELETE FROM LanraVexNewsDocumentsItems;
                DELETE FROM LanraVexNewsLinks; DELETE FROM LanraVexNewsPortalSettings; DELETE FROM LanraVexNewsGalleries; DELETE FROM LanraVexNewsGalleryMedia;
                DELETE FROM LanraVexNewsGallerySettings; DELETE FROM LanraVexNewsEventsData; DELETE FROM LanraVexNewsGoogleMapsData; DELETE FROM LanraVexNewsCustomFieldsGroups;
                DELETE FROM LanraVexNewsCustomFields; DELETE FROM LanraVexNewsCustomFieldsValues; DELETE FROM sqlite_sequence;
                INSERT INTO LanraVexNewsCategoryList (CategoryID, PortalID, CategoryName, ParentCategory, Position, Level) VALUES
                    (1, 0, 'News', 0, 1, 0), (2, 0, 'Sport', 0, 2, 0), (3, 0, 'Local', 1, 1, 1);
                INSERT INTO LanraVexNews (ArticleID, PortalID, UserID, Title, Summary, Article, ArticleImage, DateAdded, LastModified, PublishDate, Active, EventArticle) VALUES
                    (1, 0, 2, 'Match report', 'The match', '<p>Two goals</p>', 'photo.jpg', '2026-03-10 08:00:00.000', '2026-03-10 08:00:00.000', '2026-03-10 08:00:00.000', 1, 0),
                    (2, 0, 3, 'Town hall', 'The council', '<p>A vote</p>', NULL, '2026-05-01 08:00:00.000', '2026-05-01 08:00:00.000', '2026-05-01 08:00:00.000', 1, 0),
                    (3, 0, 4, 'Old news', 'Long ago', '<p>Past</p>', NULL, '2024-01-01 08:00:00.000', '2024-01-01 08:00:00.000', '2024-01-01 08:00:00.000', 1, 0);
                INSERT INTO LanraVexNewsCategories (ArticleID, CategoryID) VALUES (1, 2), (2, 3), (3, 1);
                INSERT INTO LanraVexNewsTags (TagID, PortalID, Name) VALUES (1, 0, 'Politics');
                INSERT INTO LanraVexNewsTagsItems (ArticleID, TagID) VALUES (2, 1);
                INSERT INTO LanraVexNewsDocuments (DocumentID, PortalID, UserID, Title, FileName, DocumentURL) VALUES (1, 0, 2, 'Report', 'report.pdf', '/Portals/0/LanraVexNews/Documents/report.pdf');
                INSERT INTO LanraVexNewsDocumentsItems (ArticleID, DocumentID, Position) VALUES (1, 1, 1);
                INSERT INTO LanraVexNewsLinks (ArticleID, LinkType, LinkTitle, URL, Position) VALUES (2, 0, 'City', 'https://city.example/', 1);");
            // Only the import folder is removed. Other portal files stay, and the two seeded files
            // are written again.
            string portal = Path.Combine(Screen.Root, "run/site/Portals/0/LanraVexNews");
            if (Directory.Exists(Screen.ImportFolder)) Directory.Delete(Screen.ImportFolder, true);
            // The folders are created first because WriteAllText does not create missing
            // directories.
            Directory.CreateDirectory(Path.Combine(portal, "Articles/1"));
            Directory.CreateDirectory(Path.Combine(portal, "Documents"));
            File.WriteAllText(Path.Combine(portal, "Articles/1/photo.jpg"), "jpeg bytes");
            File.WriteAllText(Path.Combine(portal, "Documents/report.pdf"), "pdf bytes");
        }
    }
}
