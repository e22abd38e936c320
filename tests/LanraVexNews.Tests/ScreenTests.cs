/*
 * Checks the screen as first rendered and after mode and role postbacks, against the portal from
 * Seed.Reset plus any import files a test writes. The assertions fix the contents and order of the
 * category, role, author and import-file lists, and which controls each mode renders.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace LanraVexNews.Tests
{
    /// <summary>Opening the screen, its sections and the role/author lists.</summary>
    public class ScreenTests
    {
        [Fact]
        public void AdministratorOpensTheScreen()
        {
            Seed.Reset();
            // Creates the import folder with two XML files and one text file; only the XML files
            // are expected in the list.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Screen.ImportFolder).FullName, "a.xml"), "<x/>");
            File.WriteAllText(Path.Combine(Screen.ImportFolder, "b.xml"), "<x/>");
            File.WriteAllText(Path.Combine(Screen.ImportFolder, "c.txt"), "");
            var screen = Screen.Open("user=1");

            Assert.Contains("class=\"edn_adminTopButtons\"", screen.Html);
            foreach (var mode in new[] { "xmlexport", "importxml", "importdataexcel" })
                Assert.Contains("mode=" + mode + "\"", screen.Html);
            // Local sits under its parent, News. The expected text still contains &nbsp;, so the
            // page must encode it once more, because Options decodes only once.
            Assert.Equal(new[] { "News", "&nbsp; &nbsp; Local", "Sport" }, screen.Options("ddlArticlesCategorySelect").Select(o => o.Text));
            foreach (var id in new[] { 1, 2, 3 })
                Assert.Contains("id=\"ctr1_tvcbCategory1_" + id + "\" type=\"checkbox\"", screen.Html);
            Assert.Equal(new[] { "Administrators", "Registered Users", "Editors" }, screen.Options("ddlRoles").Select(o => o.Text));
            Assert.Equal(new[] { "None", "Admin", "Host" }, screen.Options("ddlAuthors").Select(o => o.Text));
            // b.xml, written after a.xml, comes first and is the selected value.
            Assert.Equal(new[] { "b.xml", "a.xml" }, screen.Options("ddlImportXMLFile").Select(o => o.Text));
            Assert.Equal("b.xml", screen.Fields[screen.Name("ddlImportXMLFile")]);
        }

        [Fact]
        public void TheFileListIsDisabledWithoutFiles()
        {
            Seed.Reset();
            // After the reset there are no import files, so the list is empty and the import
            // button is rendered disabled.
            var screen = Screen.Open("user=2");
            Assert.Empty(screen.Options("ddlImportXMLFile"));
            Assert.Contains("name=\"ctr1$btnImportFromExistingXML\" value=\"Import\" disabled=\"disabled\"", screen.Html);
        }

        [Fact]
        public void AUserWithoutAdminRightsGetsNoMainPanel()
        {
            // The page still answers 200 for user 3, but the main panel is not rendered.
            var screen = Screen.Open("user=3");
            Assert.Equal(200, (int)screen.Response.StatusCode);
            Assert.False(screen.Shows("pnlMain"));
        }

        [Fact]
        public void EachModeShowsItsSection()
        {
            var export = Screen.Open("user=1&mode=xmlexport");
            Assert.True(export.Shows("btnExportToXMLFile"));
            Assert.False(export.Shows("rblImportModeSelect") || export.Shows("fuExcelFileUpload"));

            var excel = Screen.Open("user=1&mode=importdataexcel");
            Assert.True(excel.Shows("fuExcelFileUpload") && excel.Shows("ddlAuthors"));
            Assert.False(excel.Shows("rblImportModeSelect") || excel.Shows("btnExportToXMLFile") || excel.Shows("fuXMLFileUpload"));

            var import = Screen.Open("user=1&mode=importxml");
            Assert.True(import.Shows("rblImportModeSelect") && import.Shows("fuXMLFileUpload"));
            // On the first open of importxml the upload view is shown and the existing-file list
            // is not.
            Assert.False(import.Shows("btnExportToXMLFile") || import.Shows("fuExcelFileUpload") || import.Shows("ddlImportXMLFile"));

            var existing = import.Change("rblImportModeSelect", "importxml");
            Assert.True(existing.Shows("ddlImportXMLFile") && existing.Shows("btnImportFromExistingXML") && existing.Shows("ddlAuthors"));
            Assert.False(existing.Shows("fuXMLFileUpload"));

            // The mode value 1 brings the upload view back.
            var upload = existing.Change("rblImportModeSelect", "1");
            Assert.True(upload.Shows("fuXMLFileUpload"));
            Assert.False(upload.Shows("ddlImportXMLFile"));
        }

        [Fact]
        public void ChoosingARoleListsItsUsersAsAuthors()
        {
            // Option values are user IDs, with 0 for None. Role 3 lists only the editor besides
            // None.
            var screen = Screen.Open("user=1").Change("ddlRoles", "3");
            Assert.Equal(new[] { ("0", "None"), ("3", "Editor") }, screen.Options("ddlAuthors"));
            screen = screen.Change("ddlRoles", "2");
            Assert.Equal(new[] { "None", "Admin", "Editor", "Jane" }, screen.Options("ddlAuthors").Select(o => o.Text));
            screen = screen.Change("ddlRoles", "1");
            // Admin is listed before Host, although Host has the lower ID.
            Assert.Equal(new[] { ("0", "None"), ("2", "Admin"), ("1", "Host") }, screen.Options("ddlAuthors"));
        }
    }
}
