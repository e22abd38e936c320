/*
 * Runs full imports through the screen and checks the result by exporting the database a second
 * time and reading that export. ExportAll posts the export form with a zip requested. ImportForm
 * reaches the existing-file view with a role and a file chosen. Each test starts from Seed.Reset
 * and skips the three seeded articles in the second export to read the imported copies after them.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace LanraVexNews.Tests
{
    /// <summary>Importing an XML file of the export's format into the news database.</summary>
    public class ImportTests
    {
        /// <summary>
        /// The order matters: the mode change renders the file list, the role change rebuilds the
        /// author list, and only then is the file picked, each through its own postback.
        /// </summary>
        static Screen ImportForm(string file, string role)
        {
            var screen = Screen.Open("user=1&mode=importxml").Change("rblImportModeSelect", "importxml").Change("ddlRoles", role);
            return screen.Change("ddlImportXMLFile", file);
        }

        /// <summary>
        /// The exported XML is written as name.xml where ImportForm can select it from the import
        /// file list; "source" becomes source.xml.
        /// </summary>
        static Screen ExportAll(string name) =>
            Screen.Open("user=1&mode=xmlexport").Set("tbExportFileName", name).Set("cbCreateZipFile", "on").Click("btnExportToXMLFile");

        /// <summary>
        /// Reads the Article elements under Articles in the root of an exported file, in document
        /// order.
        /// </summary>
        static XElement[] Articles(string file) => ExportTests.ExportedXml(file).Root.Element("Articles").Elements("Article").ToArray();

        /// <summary>
        /// ArticleCategories holds XML as text, so it is parsed a second time to reach the first
        /// category name.
        /// </summary>
        static string Category(XElement article) => (string)XElement.Parse((string)article.Element("ArticleCategories")).Element("Category").Element("CategoryName");

        [Fact]
        public void ImportsIntoTheChosenCategoryWithTheChosenAuthor()
        {
            Seed.Reset();
            ExportAll("source");
            // Category 2 and author 3 put every article under Sport, with the editor account as
            // author, as the asserts below show.
            var screen = ImportForm("source.xml", "3").Set("ddlArticlesCategorySelect", "2").Set("ddlAuthors", "3").Click("btnImportFromExistingXML");
            Assert.Equal("Import finished: 3 articles imported, 0 skipped.", screen.Text("lblImportMainMessage"));

            ExportAll("after");
            var imported = Articles("after.xml").Skip(3).ToArray();
            Assert.Equal(new[] { "Match report", "Town hall", "Old news" }, imported.Select(a => (string)a.Element("Title")));
            Assert.All(imported, a => Assert.Equal("Sport", Category(a)));
            Assert.All(imported, a => Assert.Equal("editor", (string)a.Element("AuthorUsername")));
            // The first imported copy keeps the source summary and publish time. Its image is
            // copied into the folder of the new article, 4.
            Assert.Equal(new[] { "The match", "2026-03-10T08:00:00", "/Portals/0/LanraVexNews/Articles/4/photo.jpg" },
                new[] { "Summary", "PublishDate", "ArticleImage" }.Select(e => (string)imported[0].Element(e)));
            Assert.True(File.Exists(Path.Combine(Screen.Root, "run/site/Portals/0/LanraVexNews/Articles/4/photo.jpg")));
        }

        [Fact]
        public void ImportsIntoTheExistingCategoriesWithTheFileAuthors()
        {
            Seed.Reset();
            ExportAll("source");
            // With cbImportToExistingCategory on, each article keeps its own category and the
            // chosen category 2 is not used. Author 0 keeps the authors named in the file.
            var screen = ImportForm("source.xml", "1").Set("ddlArticlesCategorySelect", "2").Set("ddlAuthors", "0").Set("cbImportToExistingCategory", "on")
                .Click("btnImportFromExistingXML");
            Assert.Equal("Import finished: 3 articles imported, 0 skipped.", screen.Text("lblImportMainMessage"));

            ExportAll("after");
            var imported = Articles("after.xml").Skip(3).ToArray();
            Assert.Equal(new[] { "Sport", "Local", "News" }, imported.Select(Category));
            Assert.Equal(new[] { "admin", "editor", "jane" }, imported.Select(a => (string)a.Element("AuthorUsername")));
        }

        [Fact]
        public void AnArticleThatFailsIsLoggedAndSkipped()
        {
            Seed.Reset();
            Directory.CreateDirectory(Screen.ImportFolder);
            // Article 8 points its image at a path outside the portal folder and names an unknown
            // author. Article 9 has a PublishDate that cannot be parsed.
            File.WriteAllText(Path.Combine(Screen.ImportFolder, "broken.xml"), "<LanraVexNews><Articles>" +
                "<Article><ArticleID>8</ArticleID><Title>Kept</Title><ArticleImage>/web.config</ArticleImage><PublishDate>2026-06-01T10:00:00</PublishDate><AuthorUsername>nobody</AuthorUsername></Article>" +
                "<Article><ArticleID>9</ArticleID><PublishDate>not a date</PublishDate></Article></Articles></LanraVexNews>");
            var screen = ImportForm("broken.xml", "1").Set("ddlAuthors", "0").Click("btnImportFromExistingXML");
            // The bad date costs only article 9: it is counted as skipped and logged under
            // App_Data, while article 8 is still imported.
            Assert.Equal("Import finished: 1 articles imported, 1 skipped.", screen.Text("lblImportMainMessage"));
            Assert.Contains("Article 9 was not imported", File.ReadAllText(Path.Combine(Screen.Root, "run/site/App_Data/LanraVexNews.log")));

            ExportAll("after");
            var kept = Articles("after.xml").Last();
            Assert.Equal("Kept", (string)kept.Element("Title"));
            // The unknown author falls back to the host account and the category falls back to
            // News. The /web.config image is not copied into the new article's folder.
            Assert.Equal("host", (string)kept.Element("AuthorUsername"));
            Assert.Equal("News", Category(kept));
            Assert.False(File.Exists(Path.Combine(Screen.Root, "run/site/Portals/0/LanraVexNews/Articles/4/web.config")));
        }
    }
}
