/*
 * Drives the import screen through Screen against the running site and checks what lands in the
 * portal's import folder on disk. Every test first calls Seed.Reset, which deletes that folder, so
 * the only files present are the ones a test writes itself before opening the screen. Uploads go
 * through Click with file parts, and list changes go through Change postbacks. The HTTP client
 * does not follow redirects, so downloads are followed by a separate Get.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace LanraVexNews.Tests
{
    /// <summary>Import files: upload, list, delete, download; the Excel upload path.</summary>
    public class ImportFileTests
    {
        /// <summary>
        /// Encodes test content as UTF-8 so it can be sent as the body of an uploaded file part.
        /// </summary>
        static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);

        [Fact]
        public void UploadsAnXmlFileWithItsZipForImport()
        {
            Seed.Reset();
            // Reset removed the folder, so it is recreated before an existing file is placed in
            // it; the expected list at the end puts this earlier file before the uploaded one.
            Directory.CreateDirectory(Screen.ImportFolder);
            File.WriteAllText(Path.Combine(Screen.ImportFolder, "zz.xml"), "<x/>");
            // Both files travel in one postback: the XML under fuXMLFileUpload and the archive
            // under fuZipFileUpload.
            var screen = Screen.Open("user=1&mode=importxml")
                .Click("btnXMLFileUpload", ("fuXMLFileUpload", "upload.xml", Bytes("<LanraVexNews/>")), ("fuZipFileUpload", "upload.zip", Bytes("zip")));

            Assert.Equal("<LanraVexNews/>", File.ReadAllText(Path.Combine(Screen.ImportFolder, "upload.xml")));
            Assert.True(File.Exists(Path.Combine(Screen.ImportFolder, "upload.zip")));
            // After the upload the screen switches to the existing-file view. The new file is
            // selected and the mode is importxml, so the upload control is no longer rendered.
            Assert.Equal(new[] { "zz.xml", "upload.xml" }, screen.Options("ddlImportXMLFile").Select(o => o.Text));
            Assert.Equal("upload.xml", screen.Fields[screen.Name("ddlImportXMLFile")]);
            Assert.Equal("importxml", screen.Fields[screen.Name("rblImportModeSelect")]);
            Assert.True(screen.Shows("btnDownloadExistingZIP") && screen.Shows("btnImportFromExistingXML"));
            Assert.False(screen.Shows("fuXMLFileUpload"));
        }

        [Fact]
        public void RefusesAnUploadOfAnotherTypeOrNoFile()
        {
            Seed.Reset();
            var screen = Screen.Open("user=1&mode=importxml");
            // A name that does not end in .xml is refused with the IncorrectFileType text. A click
            // with no file parts gives NoFileSelected.
            Assert.Equal("IncorrectFileType", screen.Click("btnXMLFileUpload", ("fuXMLFileUpload", "data.xls", Bytes("x"))).Text("lblImportMainMessage"));
            Assert.Equal("NoFileSelected", screen.Click("btnXMLFileUpload").Text("lblImportMainMessage"));
            // Reset deleted the folder and GetFiles throws on a missing directory, so passing here
            // also requires the screen to have recreated it; neither refused upload leaves a file.
            Assert.Empty(Directory.GetFiles(Screen.ImportFolder));
            // The companion file is not a .zip, so it is dropped while the XML itself is still
            // saved.
            screen.Click("btnXMLFileUpload", ("fuXMLFileUpload", "data.xml", Bytes("<x/>")), ("fuZipFileUpload", "notes.txt", Bytes("x")));
            Assert.Equal(new[] { "data.xml" }, Directory.GetFiles(Screen.ImportFolder).Select(Path.GetFileName));
        }

        [Fact]
        public void ManagesTheExistingFiles()
        {
            Seed.Reset();
            Directory.CreateDirectory(Screen.ImportFolder);
            File.WriteAllText(Path.Combine(Screen.ImportFolder, "b.xml"), "<b/>");
            File.WriteAllText(Path.Combine(Screen.ImportFolder, "a.xml"), "<a/>");
            File.WriteAllText(Path.Combine(Screen.ImportFolder, "a.zip"), "zip of a");
            // Selecting importxml in the mode list shows the existing-file view. The zip download
            // button stays hidden until a.xml, the one file with a matching a.zip, is chosen.
            var screen = Screen.Open("user=1&mode=importxml").Change("rblImportModeSelect", "importxml");
            Assert.False(screen.Shows("btnDownloadExistingZIP"));
            screen = screen.Change("ddlImportXMLFile", "a.xml");
            Assert.True(screen.Shows("btnDownloadExistingZIP"));

            // Downloads answer with a 302 redirect. The location is then fetched on its own to
            // read the file body.
            var xml = screen.Click("btnDownloadExistingXML").Response;
            Assert.Equal(302, (int)xml.StatusCode);
            Assert.Equal("<a/>", Screen.Get(xml.Headers.Location.OriginalString).Content.ReadAsStringAsync().Result);
            var zip = screen.Click("btnDownloadExistingZIP").Response;
            Assert.Equal("zip of a", Screen.Get(zip.Headers.Location.OriginalString).Content.ReadAsStringAsync().Result);

            // Deleting removes the selected a.xml from disk and from the list. The folder check
            // also shows that a.zip went with it.
            screen = screen.Click("btnDeleteExistingXML");
            Assert.Equal(new[] { "b.xml" }, Directory.GetFiles(Screen.ImportFolder).Select(Path.GetFileName));
            Assert.Equal(new[] { "b.xml" }, screen.Options("ddlImportXMLFile").Select(o => o.Text));
            // The second delete acts on b.xml, now the only entry, and leaves both the folder and
            // the list empty.
            screen = screen.Click("btnDeleteExistingXML");
            Assert.Empty(Directory.GetFiles(Screen.ImportFolder));
            Assert.Empty(screen.Options("ddlImportXMLFile"));
        }

        [Fact]
        public void DownloadsOnlyFilesOfTheImportFolder()
        {
            Seed.Reset();
            // A File value that climbs out of the import folder with ../ gets 404, even though the
            // seeded photo exists at that relative place. A name absent from the folder gets 404
            // as well.
            Assert.Equal(404, (int)Screen.Get("DesktopModules/LanraVexnews/Controls/DownloadFile.aspx?PortalId=0&File=../Articles/1/photo.jpg&ContentType=text/xml").StatusCode);
            Assert.Equal(404, (int)Screen.Get("DesktopModules/LanraVexnews/Controls/DownloadFile.aspx?PortalId=0&File=missing.xml&ContentType=text/xml").StatusCode);
        }

        [Fact]
        public void AnExcelUploadIsCheckedAndScanned()
        {
            Seed.Reset();
            var screen = Screen.Open("user=1&mode=importdataexcel");
            // The Excel path reports in English text, not with the resource keys seen in the XML
            // upload test.
            Assert.Equal("Only .xls and .xlsx file types are supported.", screen.Click("btnExcelFileUpload", ("fuExcelFileUpload", "data.csv", Bytes("a,b"))).Text("lblImportMainMessage"));
            Assert.Equal("Please select a file.", screen.Click("btnExcelFileUpload").Text("lblImportMainMessage"));

            // Mono has no OleDb: a workbook cannot be opened here, so the scan ends in the code's own message.
            var scanned = screen.Click("btnExcelFileUpload", ("fuExcelFileUpload", "sheet.xlsx", Bytes("PK not really a workbook")));
            // The file is kept after the failed scan, and its name is held in the hidden field
            // hfUploadedFile for the next postback.
            Assert.StartsWith("Invalid file format.", scanned.Text("lblImportMainMessage"));
            Assert.Equal("sheet.xlsx", scanned.Fields[scanned.Name("hfUploadedFile")]);
            Assert.True(File.Exists(Path.Combine(Screen.ImportFolder, "sheet.xlsx")));
            // Three further plain loads of the screen must each return 200 after the failed
            // workbook scan.
            System.GC.Collect();
            for (int i = 0; i < 3; i++)
                Assert.Equal(200, (int)Screen.Open("user=1").Response.StatusCode);

            // The Cancel button that a successful scan shows (DNN, like this host, does not validate events).
            var cancelled = scanned.Click("btnCancelImport");
            Assert.Equal("Import has been cancelled", cancelled.Text("lblImportMainMessage"));
            // Cancelling deletes the uploaded workbook named by that field.
            Assert.False(File.Exists(Path.Combine(Screen.ImportFolder, "sheet.xlsx")));
        }
    }
}
