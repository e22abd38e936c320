/*
 * Handles the admin screen's file side of news import and export. Uploading saves an .xls or .xlsx
 * into the portal's LanraVexNews/Import/ folder, stores its bare name in hfUploadedFile and calls
 * ProcessUploadedExcel. Importing an existing XML file puts the drop-down's choice into that same
 * hidden field and then runs btnImportIntoNews_Click. The delete, download and drop-down handlers
 * build paths from the same folder and the selected file name, pairing each file with a same-named
 * .zip. The link-button handlers switch views by setting which tables and panels are visible, and
 * nested classes hold small records of paired values.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using DotNetNuke.Security.Membership;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using DotNetNuke.Common.Utilities;
using EvriRen.Modules.LanraVexNews.Categories;
using EvriRen.Modules.LanraVexNews.AdminSettings;
using EvriRen.Modules.LanraVexnews.Library;
using DotNetNuke.Services.Localization;
using EvriRen.Modules.LanraVexNews.Services.Util;
using EvriRen.Modules.LanraVexNews.CustomFields;

namespace EvriRen.Modules.LanraVexNews.Controls
{
    public partial class ExcelDataImport : EvriRen.Modules.LanraVexnews.Library.AdminModuleBase
    {
        #region Event Handlers

        protected void btnImportFromXML_Click(object sender, EventArgs e)
        {
            // The hidden field must be set before the import handler is called, because that
            // handler gets the XML file's name from this field, just as it does for an uploaded
            // file.
            hfUploadedFile.Value = this.ddlImportXMLFile.SelectedValue;
            btnImportIntoNews_Click(null, null);
        }
        protected void btnExcelFileUpload_Click(object sender, EventArgs e)
        {
            // The folder path is virtual, so Server.MapPath converts it to a disk path each time
            // it is used. The folder is created first so that SaveAs does not fail on a first
            // upload.
            string storageLocation = PortalSettings.HomeDirectory + @"LanraVexNews/Import/";

            if (!Directory.Exists(Server.MapPath(storageLocation)))
            {
                Directory.CreateDirectory(Server.MapPath(storageLocation));
            }

            if (fuExcelFileUpload.HasFile)
            {
                string fileExtension = Path.GetExtension(fuExcelFileUpload.FileName);
                // The extension is lower-cased before comparing, so "Data.XLSX" passes as ".xlsx",
                // while ".csv" or a file with no extension (empty string) shows the error label
                // and saves nothing.
                if ((fileExtension.ToLower() == ".xls" | fileExtension.ToLower() == ".xlsx"))
                {
                    // Path.GetFileName drops any client-side directory, so a posted
                    // "C:\docs\a.xls" is saved as "a.xls". HttpPostedFile.SaveAs overwrites an
                    // existing file with that name.
                    fuExcelFileUpload.SaveAs(Server.MapPath(storageLocation + Path.GetFileName(fuExcelFileUpload.PostedFile.FileName)));
                    // Only the bare name is kept, and ProcessUploadedExcel runs right after, so it
                    // can find the file through this field.
                    hfUploadedFile.Value = Path.GetFileName(fuExcelFileUpload.PostedFile.FileName);
                    ProcessUploadedExcel();
                }
                else
                {
                    lblImportMainMessage.Text = "Only .xls and .xlsx file types are supported.";
                    lblImportMainMessage.CssClass = "dnnFormValidationSummary";
                }
            }
            else
            {
                lblImportMainMessage.Text = "Please select a file.";
                lblImportMainMessage.CssClass = "dnnFormValidationSummary";
            }
        }
        protected void rblImportModeSelect_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Only "1" shows the XML upload table. Any other value, including no selection, shows
            // the three existing-file tables instead.
            if (this.rblImportModeSelect.SelectedValue == "1")
            {
                //generalImport
                tblUplaodXMLFile.Visible = true;
                tblImportExistingFile.Visible = false;
                tblImportFromExistingFile.Visible = false;
                tblSelectAuthorAdCategory.Visible = false;
            }
            else
            {
                //existingFile
                tblUplaodXMLFile.Visible = false;
                tblImportExistingFile.Visible = true;
                tblImportFromExistingFile.Visible = true;
                tblSelectAuthorAdCategory.Visible = true;
            }
        }
        protected void btnDeleteExistingXML_Click(object sender, EventArgs e)
        {
            string storageLocation = PortalSettings.HomeDirectory + @"LanraVexNews/Import/";
            string fileLocation = storageLocation + this.ddlImportXMLFile.SelectedValue;
            // The companion zip shares the base name, so "news.xml" pairs with "news.zip" in the
            // same folder.
            string zipFileLocation = storageLocation + Path.GetFileNameWithoutExtension(this.ddlImportXMLFile.SelectedValue) + ".zip";

            // Each delete is tried and logged on its own without rethrowing. If the XML delete
            // fails, the zip delete and the drop-down rebind still run.
            if (File.Exists(Server.MapPath(fileLocation)))
            {
                try
                {
                    File.Delete(Server.MapPath(fileLocation));
                }
                catch (Exception ex)
                {
                    DataAccess.LogException(ex, "Excel Data Import - An error occurred while attempting to delete an existing file.", UserId, PortalSettings);
                }
            }

            if (File.Exists(Server.MapPath(zipFileLocation)))
            {
                try
                {
                    File.Delete(Server.MapPath(zipFileLocation));
                }
                catch (Exception ex)
                {
                    DataAccess.LogException(ex, "Excel Data Import - An error occurred while attempting to delete an existing zip file.", UserId, PortalSettings);
                }
            }
            //Calling BindImportFiles to update drop down after delete
            this.BindImportFiles();
        }
        protected void btnDownloadExistingXML_Command(object sender, CommandEventArgs e)
        {
            string storageLocation = PortalSettings.HomeDirectory + @"LanraVexNews/Import/";
            string fileLocation = storageLocation + this.ddlImportXMLFile.SelectedValue;

            if (File.Exists(Server.MapPath(fileLocation)))
            {
                try
                {
                    // Passing false to Response.Redirect does not end the response, so no
                    // ThreadAbortException is raised and the rest of the page lifecycle still
                    // runs. string.Replace matches case, so the segment is removed only if
                    // ControlPath contains it in exactly this lowercase form.
                    Response.Redirect(ControlPath.Replace("/controls/dataexportimport.ascx", "") + "DownloadFile.aspx?PortalId=" + PortalId + "&File=" + this.ddlImportXMLFile.SelectedValue + "&ContentType=text/xml", false);
                }
                catch (Exception ex)
                {
                    DataAccess.LogException(ex, "Excel Data Import - An error occurred while attempting to delete an existing file.", UserId, PortalSettings);
                }
            }
        }
        protected void ddlImportXMLFile_SelectedIndexChanged(object sender, EventArgs e)
        {
            string storageLocation = PortalSettings.HomeDirectory + @"LanraVexNews/Import/";
            string zipLocation = storageLocation + Path.GetFileNameWithoutExtension(this.ddlImportXMLFile.SelectedValue) + ".zip";

            // The zip button follows the selection, for example choosing "feed.xml" shows it only
            // if "feed.zip" exists on disk.
            if (File.Exists(Server.MapPath(zipLocation)))
            {
                this.btnDownloadExistingZIP.Visible = true;
            }
            else
            {
                this.btnDownloadExistingZIP.Visible = false;
            }
        }
        protected void btnDownloadExistingZIP_Click(object sender, EventArgs e)
        {
            string storageLocation = PortalSettings.HomeDirectory + @"LanraVexNews/Import/";
            // Only the zip's bare name goes into the query string, the same way the XML download
            // passes its file name.
            string zipFile = Path.GetFileNameWithoutExtension(this.ddlImportXMLFile.SelectedValue) + ".zip";
            string fileLocation = storageLocation + zipFile;

            if (File.Exists(Server.MapPath(fileLocation)))
            {
                try
                {
                    Response.Redirect(ControlPath.Replace("/controls/dataexportimport.ascx", "") + "DownloadFile.aspx?PortalId=" + PortalId + "&File=" + zipFile + "&ContentType=text/xml", false);
                }
                catch (Exception ex)
                {
                    DataAccess.LogException(ex, "Excel Data Import - An error occurred while attempting to delete an existing zip file.", UserId, PortalSettings);
                }
            }
        }

        protected void lbImport_Click(object sender, EventArgs e)
        {
            // Setting SelectedValue in code does not raise SelectedIndexChanged, so the handler is
            // called directly to show the tables for mode "1".
            rblImportModeSelect.SelectedValue = "1";
            rblImportModeSelect_SelectedIndexChanged(null, null);
            tblImportModeSelect.Visible = true;
            tblImportUploadHeader.Visible = true;
            tblUploadExcelFile.Visible = false;
            tblImportFromExcelHeader.Visible = false;
            upExportData.Visible = false;
        }
        protected void lbImportFromExcel_Click(object sender, EventArgs e)
        {
            // Shows the Excel upload and the author/category tables, and hides every XML-import
            // table and the export panel so that only one view is visible at a time.
            tblUploadExcelFile.Visible = true;
            tblSelectAuthorAdCategory.Visible = true;
            tblImportFromExcelHeader.Visible = true;
            tblImportModeSelect.Visible = false;
            tblUplaodXMLFile.Visible = false;
            tblImportExistingFile.Visible = false;
            tblImportFromExistingFile.Visible = false;
            tblImportUploadHeader.Visible = false;
            upExportData.Visible = false;
        }
        protected void lbExport_Click(object sender, EventArgs e)
        {
            // Hides every import table, including the results, before showing the export panel.
            tblUploadExcelFile.Visible = false;
            tblSelectAuthorAdCategory.Visible = false;
            tblImportUploadHeader.Visible = false;
            tblImportModeSelect.Visible = false;
            tblUplaodXMLFile.Visible = false;
            tblImportExistingFile.Visible = false;
            tblImportFromExistingFile.Visible = false;
            tblImportResults.Visible = false;
            tblImportFromExcelHeader.Visible = false;
            upExportData.Visible = true;
        }
        protected void UpdatePanel_Unload(object sender, EventArgs e)
        {
            // re-register the panel with the script manager
            if (!IsEditable)
            {
                // RegisterUpdatePanel is an explicit interface member of ScriptManager, so
                // reflection looks it up by its full interface-qualified name. First() throws
                // InvalidOperationException if no method has that name.
                MethodInfo method = typeof(ScriptManager).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic).Where(m => m.Name.Equals("System.Web.UI.IScriptManagerInternal.RegisterUpdatePanel")).First();
                // The panel is registered with the page's current ScriptManager. If sender is not
                // an UpdatePanel, the as cast passes null.
                method.Invoke(ScriptManager.GetCurrent(this.Page), new object[] { sender as UpdatePanel });
            }
        }

        #endregion

        #region Event/Export Helpers

        /// <summary>
        /// Matches Comparison&lt;ListItem&gt;, so it can be passed to List.Sort. string.Compare is
        /// culture-aware and sorts a null Text before any string.
        /// </summary>
        private static int CompareListItemsByText(System.Web.UI.WebControls.ListItem x, System.Web.UI.WebControls.ListItem y)
        {
            return string.Compare(x.Text, y.Text);
        }

        #endregion

        #region Data Classes

        /// <summary>
        /// Pairs a category name with a sort order through get/set method pairs. Until they are
        /// set, the name is null and the order is 0.
        /// </summary>
        private class CategoryRecord
        {
            private string category;
            private int sortOrder;

            public int GetSortOrder()
            {
                return sortOrder;
            }

            public void SetSortOrder(int value)
            {
                sortOrder = value;
            }

            public string GetCategory()
            {
                return category;
            }

            public void SetCategory(string value)
            {
                category = value;
            }
        }

        /// <summary>
        /// Pairs a priority with an article id. The id is a property while the priority uses method
        /// pairs, and both start at 0.
        /// </summary>
        private class ArticleRecord
        {
            private int priority;
            private int articleId;

            public int GetPriority()
            {
                return priority;
            }

            public void SetPriority(int value)
            {
                priority = value;
            }

            public int ArticleID
            {
                get { return articleId; }
                set { articleId = value; }
            }
        }

        /// <summary>
        /// Describes a worksheet read as a row range, a column count and a sheet name in public
        /// fields, with no checks that FirstRow is not after LastRow.
        /// </summary>
        private class ImportOptions
        {
            public int FirstRow;
            public int LastRow;
            public int ColumnCount;
            public string SheetName;
        }

        /// <summary>
        /// A start and end index in public fields. Nothing enforces their order or a range.
        /// </summary>
        private class ExportRange
        {
            public int StartIndex;
            public int EndIndex;
        }

        /// <summary>
        /// A numeric weight with a text label, both reached only through get/set methods.
        /// </summary>
        private class SettingEntry
        {
            private int weight;
            private string label;

            public int GetWeight()
            {
                return weight;
            }

            public void SetWeight(int value)
            {
                weight = value;
            }

            public string GetLabel()
            {
                return label;
            }

            public void SetLabel(string value)
            {
                label = value;
            }
        }

        /// <summary>
        /// A count with a description. Until set, they default to 0 and null.
        /// </summary>
        private class KeyValueEntry
        {
            private int count;
            private string description;

            public int GetCount()
            {
                return count;
            }

            public void SetCount(int value)
            {
                count = value;
            }

            public string GetDescription()
            {
                return description;
            }

            public void SetDescription(string value)
            {
                description = value;
            }
        }

        /// <summary>
        /// A level with a title, stored the same way as the other paired records.
        /// </summary>
        private class NameValueEntry
        {
            private int level;
            private string title;

            public int GetLevel()
            {
                return level;
            }

            public void SetLevel(int value)
            {
                level = value;
            }

            public string GetTitle()
            {
                return title;
            }

            public void SetTitle(string value)
            {
                title = value;
            }
        }

        /// <summary>
        /// Two counters in public fields, one for imported and one for skipped, both starting at 0.
        /// </summary>
        private class CountPair
        {
            public int ImportedCount;
            public int SkippedCount;
        }

        #endregion
    }
}
