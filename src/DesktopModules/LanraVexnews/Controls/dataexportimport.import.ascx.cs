/*
 * Runs the import button of the admin export/import control. It reads articles from an uploaded
 * XML export or from the "articles" sheet of an Excel file in the portal's import folder, and
 * saves each article through ImportExportDB. It then sets the article's categories, and custom
 * field values for Excel rows. Author and category come from the form's dropdowns when they hold a
 * choice, otherwise from the file. Each article has its own try/catch, so a failing one is logged
 * and counted as skipped while the rest continue. A failure outside those loops is reported for
 * the whole file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using DotNetNuke.Entities.Users;
using EvriRen.Modules.LanraVexnews.Library;

namespace EvriRen.Modules.LanraVexNews.Controls
{
    public partial class ExcelDataImport : AdminModuleBase
    {
        #region Import into news

        /// <summary>
        /// A column whose trimmed, lower-cased name starts with one of these is a custom field. The
        /// rest of the name, case kept, is the field name: "dropdownlist_Color" sets the field
        /// "Color".
        /// </summary>
        private static readonly string[] CustomFieldColumnPrefixes = { "fields_", "multitext_", "numbertext_", "dropdownlist_", "checkboxlist_", "radiobuttonlist_", "text_", "notetext_", "imagelist_", "filelist_" };

        protected void btnImportIntoNews_Click(object sender, EventArgs e)
        {
            string importFolder = PortalSettings.HomeDirectory + SettingsController.NewsModuleSettings.importArtDirectory;
            // Path.GetFileName drops any folder part of the hidden field, so the file is always
            // looked up directly in the import folder.
            string filePath = Server.MapPath(importFolder + Path.GetFileName(hfUploadedFile.Value));
            var counts = new CountPair();
            tblImportResults.Visible = true;

            if (string.IsNullOrEmpty(hfUploadedFile.Value) || !File.Exists(filePath))
            {
                lblImportMainMessage.Text = "Please select a file.";
                lblImportMainMessage.CssClass = "NormalRed";
                return;
            }

            try
            {
                // Only a ".xml" extension, in any case, is read as XML; every other file goes to
                // the Excel reader.
                if (Path.GetExtension(filePath).ToLower() == ".xml")
                    ImportXmlFile(filePath, counts);
                else
                    ImportExcelFile(filePath, counts);

                lblImportMainMessage.Text = "Import finished: " + counts.ImportedCount + " articles imported, " + counts.SkippedCount + " skipped.";
                // The message is green only when no article was skipped, and the import form is
                // hidden after any finished run.
                lblImportMainMessage.CssClass = counts.SkippedCount == 0 ? "NormalGreen" : "NormalRed";
                tblImport.Visible = false;
            }
            catch (Exception ex)
            {
                DataAccess.LogException(ex, "Excel Data Import - Import into news", UserId, PortalSettings);
                lblImportMainMessage.Text = "The file could not be imported: " + ex.Message;
                lblImportMainMessage.CssClass = "NormalRed";
            }

            // Rebinding happens after success or failure, but not after the early return for a
            // missing file.
            BindImportFiles();
        }

        private void ImportXmlFile(string filePath, CountPair counts)
        {
            var xmlDoc = new XmlDocument();
            xmlDoc.Load(filePath);
            // Images are looked for in a ZIP with the same base name beside the XML file;
            // "news.xml" pairs with "news.zip".
            string zipPath = Path.ChangeExtension(filePath, ".zip");

            foreach (XmlNode articleNode in xmlDoc.SelectNodes("/LanraVexNews/Articles/Article"))
            {
                try
                {
                    var categoryNames = new List<string>();
                    // ArticleCategories holds a nested XML document as text. Only its category
                    // names are read, so categories are matched by name, never by the file's ids.
                    string categoriesXml = NodeText(articleNode, "ArticleCategories");
                    if (!string.IsNullOrEmpty(categoriesXml))
                    {
                        var categoriesDoc = new XmlDocument();
                        categoriesDoc.LoadXml(categoriesXml);
                        foreach (XmlNode nameNode in categoriesDoc.SelectNodes("/Categories/Category/CategoryName"))
                            categoryNames.Add(nameNode.InnerText);
                    }

                    string image = NodeText(articleNode, "ArticleImage");
                    // The id passed is always 0, so every XML article is inserted anew, and
                    // importing the same file twice adds the articles twice. Missing dates become
                    // now. Active is false only for the exact text "0", and a missing element
                    // counts as active. The image is stored as its bare file name.
                    int articleId = ImportExportDB.SaveArticle(0, PortalId, GetImportAuthor(NodeText(articleNode, "AuthorUsername")), NodeText(articleNode, "Title"),
                        NodeText(articleNode, "TitleLink"), NodeText(articleNode, "Summary"), NodeText(articleNode, "Article"), string.IsNullOrEmpty(image) ? null : Path.GetFileName(image),
                        NodeDate(articleNode, "PublishDate") ?? DateTime.Now, NodeDate(articleNode, "ExpireDate"), NodeDate(articleNode, "DateAdded") ?? DateTime.Now,
                        NodeDate(articleNode, "LastModified") ?? DateTime.Now, NodeText(articleNode, "Active") != "0");
                    ImportExportDB.SetArticleCategories(articleId, GetImportCategories(categoryNames));

                    // The image is copied after the save because its target folder uses the new
                    // id. An exception here counts the article as skipped, though it is already
                    // saved.
                    if (!string.IsNullOrEmpty(image))
                        CopyArticleImage(zipPath, NodeText(articleNode, "ArticleID"), image, articleId);

                    counts.ImportedCount++;
                }
                catch (Exception ex)
                {
                    // The log names the ArticleID from the file, not a new one.
                    DataAccess.LogException(ex, "Excel Data Import - Article " + NodeText(articleNode, "ArticleID") + " was not imported", UserId, PortalSettings);
                    counts.SkippedCount++;
                }
            }
        }

        private void ImportExcelFile(string filePath, CountPair counts)
        {
            bool isExcel2000 = false, isExcel2007 = false;
            TryExcelConnections(filePath, ref isExcel2000, ref isExcel2007);
            var dt = new DataTable();
            // The flags set by TryExcelConnections pick the connection string: the ACE provider
            // when isExcel2007 is set, otherwise Jet. The file path fills the string's {0}.
            using (var oledbConnection = new OleDbConnection(string.Format(isExcel2007 ? Constants.CONNSTRING_ACEOLEDB : Constants.CONNSTRING_JET_OLEDB, filePath)))
            using (var oleda = new OleDbDataAdapter("SELECT * FROM [articles$]", oledbConnection))
            {
                oleda.Fill(dt);
            }

            foreach (DataRow row in dt.Rows)
            {
                try
                {
                    // cell gives trimmed text, or null when the column is absent or the cell is
                    // DBNull. A cell of blanks gives "" rather than null, which matters to the ??
                    // fallbacks below.
                    Func<string, string> cell = name => dt.Columns.Contains(name) && row[name] != DBNull.Value ? row[name].ToString().Trim() : null;
                    Func<string, DateTime?> date = name => string.IsNullOrEmpty(cell(name)) ? (DateTime?)null : Convert.ToDateTime(row[name]);

                    int overwriteId;
                    // A missing or non-numeric ArticleID leaves 0, which inserts a new article. A
                    // positive id overwrites that article when it belongs to this portal.
                    int.TryParse(cell("ArticleID"), out overwriteId);
                    int authorId;
                    // AuthorUserID is used only when it names a user of this portal; otherwise the
                    // dropdown choice or the current user applies.
                    if (!int.TryParse(cell("AuthorUserID"), out authorId) || new UserController().GetUser(PortalId, authorId) == null)
                        authorId = GetImportAuthor(null);

                    // The summary takes ContentSummary, then Description. The publish date takes
                    // PublishedDate, then ArticleDate, then now. Excel rows never carry an image
                    // and are always saved as active.
                    int articleId = ImportExportDB.SaveArticle(overwriteId, PortalId, authorId, cell("Title"), cell("RewriteURL"), cell("ContentSummary") ?? cell("Description"),
                        cell("Content"), null, date("PublishedDate") ?? date("ArticleDate") ?? DateTime.Now, date("StopPublishDate"), date("CreatedDate") ?? DateTime.Now,
                        date("LastModified") ?? DateTime.Now, true);
                    // An empty name list means only the dropdown category can be applied.
                    ImportExportDB.SetArticleCategories(articleId, GetImportCategories(new List<string>()));

                    foreach (DataColumn column in dt.Columns)
                    {
                        string name = column.ColumnName.Trim();
                        string fieldPrefix = CustomFieldColumnPrefixes.FirstOrDefault(p => name.ToLower().StartsWith(p));
                        if (fieldPrefix != null && cell(column.ColumnName) != null)
                            ImportExportDB.SetCustomFieldValue(PortalId, articleId, name.Substring(fieldPrefix.Length), cell(column.ColumnName));
                    }

                    counts.ImportedCount++;
                }
                catch (Exception ex)
                {
                    DataAccess.LogException(ex, "Excel Data Import - A row was not imported", UserId, PortalSettings);
                    counts.SkippedCount++;
                }
            }

            // Only the Excel path calls this, once the loop has finished and the OleDb connection
            // is closed.
            DeleteUploadedFile();
        }

        /// <summary>The chosen author; with "None", the portal's user of the file's username, else the current user.</summary>
        private int GetImportAuthor(string username)
        {
            int authorId;
            // A dropdown value that is a positive number wins. Any other value falls through to
            // the file's username, then to the current user.
            if (int.TryParse(ddlAuthors.SelectedValue, out authorId) && authorId > 0)
                return authorId;
            UserInfo fileAuthor = string.IsNullOrEmpty(username) ? null : UserController.GetUserByName(PortalId, username);
            return fileAuthor != null ? fileAuthor.UserID : UserId;
        }

        /// <summary>The chosen category; with "import to existing category", the portal's categories of the file's names.</summary>
        private List<int> GetImportCategories(List<string> categoryNames)
        {
            var categoryIds = new List<int>();
            if (cbImportToExistingCategory.Checked)
            {
                // Names with no matching category map to 0 and are dropped, and duplicate ids are
                // removed. For example, "Sport" and "Unknown" give [5] when Sport is category 5.
                categoryIds = categoryNames.Select(name => ImportExportDB.GetCategoryIdByName(PortalId, name)).Where(id => id > 0).Distinct().ToList();
            }
            int categoryId;
            // Only when no name matched is the dropdown used. If its value is not a number either,
            // the list stays empty and the article ends up in no category.
            if (categoryIds.Count == 0 && int.TryParse(ddlArticlesCategorySelect.SelectedValue, out categoryId))
                categoryIds.Add(categoryId);
            return categoryIds;
        }

        /// <summary>Copies the article's image from the export's ZIP, else from where the file says it is in the portal's folder, to the new article's folder.</summary>
        private void CopyArticleImage(string zipPath, string oldArticleId, string image, int articleId)
        {
            // The target is the portal's home directory, a folder segment from ResourceTable and
            // the new article id. Directory.CreateDirectory does nothing when the folder already
            // exists.
            string targetFolder = Server.MapPath(PortalSettings.HomeDirectory + ResourceTable.Values.Get(55124) + articleId + "/");
            string targetFile = Path.Combine(targetFolder, Path.GetFileName(image));
            Directory.CreateDirectory(targetFolder);
            if (File.Exists(zipPath))
            {
                using (var zip = new ZipFile(zipPath))
                {
                    // Inside the ZIP, the image is looked for under a segment from ResourceTable,
                    // the old ArticleID from the file and the image's file name. File.Create then
                    // overwrites any file already at the target.
                    ZipEntry entry = zip.GetEntry(ResourceTable.Values.Get(55152) + oldArticleId + "/" + Path.GetFileName(image));
                    if (entry != null)
                    {
                        using (Stream input = zip.GetInputStream(entry))
                        using (FileStream output = File.Create(targetFile))
                            input.CopyTo(output);
                        return;
                    }
                }
            }
            string localImage = Server.MapPath(image);
            // Without a ZIP entry, the path from the file is mapped on this server. It is copied
            // only when IsInsideFolder passes for the home directory, the file exists and it is
            // not the target itself. Otherwise no image is copied and no error is raised.
            if (IsInsideFolder(Server.MapPath(PortalSettings.HomeDirectory), localImage) && File.Exists(localImage) && localImage != targetFile)
                File.Copy(localImage, targetFile, true);
        }

        private static string NodeText(XmlNode parent, string name)
        {
            XmlNode node = parent.SelectSingleNode(name);
            // Returns null when the child element is missing. InnerText joins all text inside it.
            return node != null ? node.InnerText : null;
        }

        private static DateTime? NodeDate(XmlNode parent, string name)
        {
            string text = NodeText(parent, name);
            // The text must be in XML date format, or a FormatException skips the article.
            // Unspecified mode keeps the clock time as written and drops any zone.
            return string.IsNullOrEmpty(text) ? (DateTime?)null : XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.Unspecified);
        }

        #endregion
    }
}
