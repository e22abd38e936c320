/*
 * Export-screen tests that drive the module's XML export through the Screen helper. Export fills
 * the form by field name and clicks the export button. ExportedXml and Titles then read the
 * written file back from Screen.ImportFolder. Each test first calls Seed.Reset, so the expected
 * titles, categories and tags refer to the seeded data plus any rows a test adds with Screen.Sql.
 * Between them the tests check the XML, the ZIP entries, the download links, the validation
 * messages, name collisions and the optional sections.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace LanraVexNews.Tests
{
    /// <summary>Export to an XML file (and ZIP) in the import folder, with its download links.</summary>
    public class ExportTests
    {
        /// <summary>
        /// A checkbox is given "on" when wanted and null otherwise. The publish-date limit is
        /// checked whenever either date is given, so passing only a start date gives an open-ended
        /// range, which the "since" case relies on.
        /// </summary>
        static Screen Export(string name, bool zip = false, bool allCategories = true, int[] categories = null, string from = null, string to = null)
        {
            var screen = Screen.Open("user=1&mode=xmlexport")
                .Set("tbExportFileName", name).Set("cbCreateZipFile", zip ? "on" : null).Set("cbExportAllCategories", allCategories ? "on" : null)
                .Set("cbLimitPublishDate", from != null || to != null ? "on" : null).Set("tbSearchFromDate", from).Set("tbSearchToDate", to);
            // Each id becomes a tvcbCategory1_<id> field; with null categories no category box is
            // checked.
            foreach (int id in categories ?? new int[0])
                screen.Set("tvcbCategory1_" + id, "on");
            // Returns the screen after the postback, so callers can read its messages and links.
            return screen.Click("btnExportToXMLFile");
        }

        /// <summary>
        /// The name must include the extension, because the file is read exactly as written to the
        /// import folder.
        /// </summary>
        public static XDocument ExportedXml(string name) => XDocument.Load(Path.Combine(Screen.ImportFolder, name));

        /// <summary>
        /// Titles come back in document order; an Article without a Title gives null through the
        /// explicit string cast.
        /// </summary>
        static string[] Titles(XDocument xml) => xml.Root.Element("Articles").Elements("Article").Select(a => (string)a.Element("Title")).ToArray();

        [Fact]
        public void ExportsAllArticlesWithTheirFilesAndDownloadLinks()
        {
            Seed.Reset();
            var screen = Export("full", zip: true);

            Assert.Equal("The data has been exported.", screen.Text("lblExportInfoMessage"));
            // The links are taken from the raw HTML by their rendered ids, and HtmlDecode turns
            // the &amp; separators back into & before the EndsWith checks.
            string xmlLink = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(screen.Html, "id=\"ctr1_hlExportXMLMessage\" href=\"([^\"]*)\"").Groups[1].Value);
            string zipLink = System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Match(screen.Html, "id=\"ctr1_hlDownloadZipFile\" href=\"([^\"]*)\"").Groups[1].Value);
            Assert.EndsWith("DownloadFile.aspx?PortalId=0&File=full.xml&ContentType=text/xml", xmlLink);
            Assert.EndsWith("DownloadFile.aspx?PortalId=0&File=full.zip&ContentType=text/xml", zipLink);

            var xml = ExportedXml("full.xml");
            Assert.Equal("LanraVexNews", xml.Root.Name.LocalName);
            Assert.Equal("LanraVexNews", (string)xml.Root.Attribute("ModuleName"));
            Assert.Equal("1.0.0", (string)xml.Root.Attribute("Version"));
            // HostGUID is only required to be present and non-empty, since its value is not fixed
            // by the seed.
            Assert.False(string.IsNullOrEmpty((string)xml.Root.Attribute("HostGUID")));
            var portal = xml.Root.Element("PortalData");
            Assert.Equal("0", (string)portal.Element("NewsPortalSettings").Element("PortalID"));
            Assert.Equal(new[] { "News", "Sport", "Local" }, portal.Element("Categories").Elements("Category").Select(c => (string)c.Element("CategoryName")));
            Assert.Equal("Politics", (string)portal.Element("Tags").Element("Tag").Element("Name"));

            Assert.Equal(new[] { "Match report", "Town hall", "Old news" }, Titles(xml));
            var match = xml.Root.Element("Articles").Elements("Article").First();
            Assert.Equal(new[] { "admin@example.com", "admin", "Admin" },
                new[] { "AuthorEmail", "AuthorUsername", "AuthorDisplayName" }.Select(e => (string)match.Element(e)));
            Assert.Equal("/Portals/0/LanraVexNews/Articles/1/photo.jpg", (string)match.Element("ArticleImage"));
            Assert.Equal("report.pdf", (string)match.Element("Documents").Element("Document").Element("FileName"));
            var townHall = xml.Root.Element("Articles").Elements("Article").ElementAt(1);
            Assert.Equal("https://city.example/", (string)townHall.Element("Links").Element("Link").Element("URL"));
            Assert.Equal("Politics", (string)townHall.Element("Tags").Element("Tag").Element("Name"));

            // Entries are sorted by name so the order they were written in does not matter; the
            // ZIP holds the article image and document, and no entry for the XML itself.
            using (var zip = ZipFile.OpenRead(Path.Combine(Screen.ImportFolder, "full.zip")))
                Assert.Equal(new[] { "ArticleImages/1/photo.jpg", "Documents/1/report.pdf" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));

            // Both downloads must be byte-identical to the files on disk, and the XML one must be
            // served as an attachment.
            var xmlDownload = Screen.Get(xmlLink);
            Assert.Equal(File.ReadAllBytes(Path.Combine(Screen.ImportFolder, "full.xml")), xmlDownload.Content.ReadAsByteArrayAsync().Result);
            Assert.Contains("attachment", xmlDownload.Content.Headers.ContentDisposition.ToString());
            Assert.Equal(File.ReadAllBytes(Path.Combine(Screen.ImportFolder, "full.zip")), Screen.Get(zipLink).Content.ReadAsByteArrayAsync().Result);
        }

        [Fact]
        public void ExportsOnlyTheCheckedCategoriesOrPublishDates()
        {
            Seed.Reset();
            // With "all categories" off and only categories 2 and 3 checked, "Old news" drops out,
            // and the exported category list shrinks to the checked ones as well.
            Export("sport", allCategories: false, categories: new[] { 2, 3 });
            var xml = ExportedXml("sport.xml");
            Assert.Equal(new[] { "Match report", "Town hall" }, Titles(xml));
            Assert.Equal(new[] { "Sport", "Local" }, xml.Root.Element("PortalData").Element("Categories").Elements("Category").Select(c => (string)c.Element("CategoryName")));

            // By these expectations, Old news lies outside both ranges, Match report only inside
            // January 1 to April 30, and Town hall only from April 1 onward with no end date.
            Export("recent", from: "2026-01-01", to: "2026-04-30");
            Assert.Equal(new[] { "Match report" }, Titles(ExportedXml("recent.xml")));
            Export("since", from: "2026-04-01");
            Assert.Equal(new[] { "Town hall" }, Titles(ExportedXml("since.xml")));
        }

        [Fact]
        public void RefusesAnEmptyNameOrAFromDateAfterTheToDate()
        {
            Seed.Reset();
            // A name of a single space counts as empty and is refused.
            Assert.Equal("Please enter a valid file name.", Export(" ").Text("lblExportInfoMessage"));
            Assert.Equal("The start date cannot be after the end date.", Export("dates", from: "2026-05-02", to: "2026-05-01").Text("lblExportInfoMessage"));
            // Neither refused export may leave a file behind; the import folder may not even
            // exist.
            Assert.False(Directory.Exists(Screen.ImportFolder) && Directory.GetFiles(Screen.ImportFolder).Length > 0);
        }

        [Fact]
        public void ASecondExportOfTheSameNameKeepsTheFirst()
        {
            Seed.Reset();
            Export("twice");
            // The title changes between the two exports, so the assertions below can tell which
            // run wrote which file.
            Screen.Sql("UPDATE LanraVexNews SET Title = 'Changed' WHERE ArticleID = 1");
            var second = Export("twice");
            // The second export goes to twice1.xml instead of overwriting twice.xml.
            Assert.Contains("File=twice1.xml", second.Html);
            Assert.Equal("Match report", Titles(ExportedXml("twice.xml"))[0]);
            Assert.Equal("Changed", Titles(ExportedXml("twice1.xml"))[0]);
        }

        [Fact]
        public void ExportsGalleriesEventsMapsCustomFieldsAndArticleLinks()
        {
            Seed.Reset();
            // One row is seeded per optional feature. Article 1 gets two links: one to article 2
            // on tab 1 and module 1, and one to tab 5 only. The recursive CTE adds tags 2 to 100,
            // which is 99 rows; with the single seeded tag that makes the 100 counted below.
            Screen.Sql(@"INSERT INTO LanraVexNewsPortalSettings (PortalID, EnableGalleryIntegration, GalleryDisplayData) VALUES (0, 1, 'Lightbox');
                INSERT INTO LanraVexNewsGalleries (PortalID, Title, GalleryType) VALUES (0, 'Photos', 'Lightbox');
                INSERT INTO LanraVexNewsGalleryMedia (GalleryID, Title, MediaType, FileURL, ImageURL, InfoXML) VALUES (1, 'Goal', 'Image', '/Portals/0/LanraVexNews/Articles/1/photo.jpg', '/Portals/0/LanraVexNews/Articles/1/photo.jpg', '<Info>x</Info>');
                INSERT INTO LanraVexNewsGallerySettings (PortalID, ModuleID, ArticleID, GalleryType, ThumbWidth) VALUES (0, 1, 1, 'Lightbox', 200);
                UPDATE LanraVexNews SET ArticleGalleryID = 1, EventArticle = 1 WHERE ArticleID = 1;
                INSERT INTO LanraVexNewsEventsData (ArticleID, StartDate, WholeDay, Location) VALUES (1, '2026-03-12 10:00:00.000', 1, 'Stadium');
                INSERT INTO LanraVexNewsGoogleMapsData (ArticleID, Latitude, Longitude) VALUES (1, 45.5, 13.25);
                INSERT INTO LanraVexNewsCustomFieldsGroups (PortalID, Name) VALUES (0, 'Main');
                INSERT INTO LanraVexNewsCustomFields (GroupID, Name, FieldType) VALUES (1, 'Attachment', 'FileList');
                INSERT INTO LanraVexNewsCustomFieldsValues (ArticleID, CustomFieldID, Value) VALUES (1, 1, 'cf.txt');
                INSERT INTO LanraVexNewsLinks (ArticleID, LinkType, LinkTitle, TabID, ModuleID, LinkedArticleID) VALUES (1, 2, 'Other', 1, 1, 2), (1, 1, 'Page', 5, NULL, NULL);
                WITH RECURSIVE n(i) AS (SELECT 2 UNION ALL SELECT i + 1 FROM n WHERE i < 100) INSERT INTO LanraVexNewsTags (TagID, PortalID, Name) SELECT i, 0, 'Tag ' || i FROM n;");
            // The custom field value only names cf.txt, so the file must exist on disk under the
            // site's CustomFields folder for the export to list it and put it in the ZIP.
            Directory.CreateDirectory(Path.Combine(Screen.Root, "run/site/Portals/0/LanraVexNews/CustomFields/1"));
            File.WriteAllText(Path.Combine(Screen.Root, "run/site/Portals/0/LanraVexNews/CustomFields/1/cf.txt"), "cf");
            Export("rich", zip: true);

            var xml = ExportedXml("rich.xml");
            Assert.Equal("Photos", (string)xml.Root.Element("PortalData").Element("GalleryIntegration").Element("LightboxGalleries").Element("Gallery").Element("Title"));
            Assert.Equal(100, xml.Root.Element("PortalData").Element("Tags").Elements("Tag").Count());
            Assert.Equal("Main", (string)xml.Root.Element("ModuleData").Element("CustomFieldGroups").Element("CustomFieldGroup").Element("Name"));
            var article = xml.Root.Element("Articles").Elements("Article").First();
            Assert.Equal("Stadium", (string)article.Element("ArticleEvent").Element("Location"));
            // The stored number 45.5 must come back as the text "45.5", with no added digits.
            Assert.Equal("45.5", (string)article.Element("GoogleMaps").Element("GoogleMap").Element("Latitude"));
            Assert.Equal("x", (string)article.Element("GalleryMedia").Element("Media").Element("Info"));
            Assert.Equal("200", (string)article.Element("GallerySettings").Element("LightboxSettings").Element("ThumbWidth"));
            Assert.Equal("/Portals/0/LanraVexNews/CustomFields/1/cf.txt", (string)article.Element("CustomFieldFiles").Element("CustomFieldFile").Element("FilePath"));
            // Each link becomes a URL followed by ';'. The article link carries tabid, mid and
            // ArticleID, while the page link carries only tabid=5.
            Assert.Equal("/Default.aspx?tabid=1&mid=1&ArticleID=2;/Default.aspx?tabid=5;", (string)article.Element("ArticleLinks"));
            using (var zip = ZipFile.OpenRead(Path.Combine(Screen.ImportFolder, "rich.zip")))
                Assert.Contains("CustomFields/1/cf.txt", zip.Entries.Select(e => e.FullName));
        }
    }
}
