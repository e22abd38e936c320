/*
 * Checks an uploaded Excel workbook for an "articles" worksheet and reports which of its columns
 * the article import recognises. ProcessUploadedExcel maps the uploaded file name to a path under
 * the portal's import folder. It asks TryExcelConnections, through two flags passed by reference,
 * which OLE DB provider can open the file, then reads the sheet list and loads the matching sheet
 * into a DataTable. Each column name is turned into an HTML list item marked valid or invalid and
 * written to ltColumnsToImport. The import table is shown only when an articleid column exists;
 * otherwise, and when the sheet or sheet list is missing, a red message is set and
 * DeleteUploadedFile is called.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using ICSharpCode.SharpZipLib.Zip;
using System.Data.OleDb;
using DotNetNuke.Security;
using System.IO;
using System.Text;

namespace EvriRen.Modules.LanraVexNews.Controls
{
    public partial class ExcelDataImport : EvriRen.Modules.LanraVexnews.Library.AdminModuleBase
    {
        /// <summary>
        /// Runs the whole scan in one pass and leaves the page in one of four states: import table
        /// visible, missing-column error, missing-sheet error or empty-workbook error, each with
        /// the upload deleted except in the first. An unrecognised file format gets a fourth
        /// message and the file is kept.
        /// </summary>
        private void ProcessUploadedExcel()
        {
            // Virtual path relative to the portal's home directory; it becomes a disk path only
            // through Server.MapPath below.
            var importFolder = PortalSettings.HomeDirectory + "LanraVexNews/Import/";


            // Path.GetFileName keeps only the last segment of the hidden field value, so
            // "sub/report.xlsx" is joined to the import folder as "report.xlsx".
            var fullPath = Server.MapPath(importFolder + Path.GetFileName(hfUploadedFile.Value));

            // Both flags start false and only TryExcelConnections can set them; if neither is set
            // the final else branch reports an invalid format.
            bool isExcel2007 = false, isExcel2000 = false;
            this.TryExcelConnections(fullPath, ref isExcel2000, ref isExcel2007);

            if (isExcel2000 || isExcel2007)
            {
                ltColumnsToImport.Text = string.Empty;

                var connectionString = string.Empty;

                // When both flags are set the Jet provider is chosen, because isExcel2000 is
                // tested first.
                if (isExcel2000)
                {
                    connectionString = Constants.CONNSTRING_JET_OLEDB;
                }
                else {
                    connectionString = Constants.CONNSTRING_ACEOLEDB;
                }



                // String.Format fills the placeholders of the chosen constant with the mapped file
                // path.
                connectionString = String.Format(connectionString, fullPath);
                OleDbConnection oledbConnection = new OleDbConnection(connectionString);

                OleDbCommand oledbCommand = new OleDbCommand();
                OleDbDataAdapter oleda = new OleDbDataAdapter();
                DataTable dt = new DataTable();

                oledbCommand.Connection = oledbConnection;
                oledbConnection.Open();
                // With the Excel OLE DB providers the Tables schema has one row per worksheet or
                // named range, and worksheet names carry a trailing "$".
                DataTable dtexcelSchema = oledbConnection.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
                
                

                bool found = false;
                // Zero schema rows means nothing readable was found, which leads to the
                // damaged-workbook message further down.
                if (dtexcelSchema.Rows.Count > 0)
                {
                    
                    string sheetName = string.Empty;
                    for (int rowIndex = 0; rowIndex < dtexcelSchema.Rows.Count; rowIndex++)
                    {
                        // Lower-casing and trimming let "Articles$" or "ARTICLES$" match; a named
                        // range called "articles" has no "$" and does not match.
                        if (dtexcelSchema.Rows[rowIndex]["TABLE_NAME"].ToString().ToLower().Trim() == "articles$")
                        {
                            found = true;

                            // The name is taken from the schema row as it is, so the SELECT below
                            // uses the sheet's real casing.
                            sheetName = dtexcelSchema.Rows[rowIndex]["TABLE_NAME"].ToString();
                            // The connection is closed before leaving the loop and opened again
                            // once the sheet has been found.
                            oledbConnection.Close();
                            break;
                        }
                    }

                    if (found)
                    {
                        trExcelScanMessage.Visible = true;
                        oledbConnection.Open();

                        // Square brackets are required because the sheet name ends in "$".
                        oledbCommand.CommandText = "SELECT * FROM [" + sheetName + "]";

                        oleda.SelectCommand = oledbCommand;

                        // Fill loads every row of the sheet; only the column names are used
                        // afterwards.
                        oleda.Fill(dt);


                        oledbConnection.Close();

                        // Becomes true only when an articleid column is present; no other column
                        // enables the import.
                        bool Import = false;

                        StringBuilder sb = new StringBuilder();

                        // The fixed header text and its short list come first, and the per-column
                        // items are appended after them.
                        sb.AppendLine("Articles possible columns that could be imported:<br/><ul>");

                        sb.AppendLine("<li>OriginalArticleID (Internal key used for reference)</li>");
                        sb.AppendLine("<li>Title</li>");
                        
                        sb.AppendLine("</ul>");

                        foreach (DataColumn dc in dt.Columns)
                        {
                            // Names are compared lower-cased and trimmed, so "ArticleID " and
                            // "articleid" land in the same case.
                            switch (dc.ColumnName.ToLower().Trim())
                            {
                                case "articleid":
                                    Import = true;
                                    // An articleid column is the only case that sets Import.
                                    sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - If this value is available, new record will be overwritten.</li>");
                                    break;
                                case "originalarticleid":
                                    sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Required and used for reference</li>");
                                    break;
                                case "portalid":
                                    sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - New PortalID</li>");
                                    break;
                                case "tabid":
                                    sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - This will update master list detail page TabID</li>");
                                    break;
                                case "authordisplayname":
                                    sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Author's Display Name</li>");
                                    break;
                                case "authoruserid":
                                    sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Author's User ID</li>");
                                    break;
                                case "articledate":
                                // All five date column names share one message describing the
                                // accepted string formats.
                                case "createddate":
                                case "lastmodified":
                                case "publisheddate":
                                case "stoppublishdate":
                                    sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Any date (string) time value MM/DD/YYYY HH:NN:SS or MM/DD/YYYY</li>");
                                    break;
                                case "title":
                                    sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Article's Title</li>");
                                    break;
                                case "description":
                                    sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Article's Description</li>");
                                    break;
                                case "contentsummary":
                                    sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Article's Content Summary</li>");
                                    break;
                                case "content":
                                    sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Article's Content</li>");
                                    break;
                                case "coveragefrom":
                                    // The coverage columns are only reported here; their values
                                    // are not checked during the scan.
                                    sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Only numeric value. Eg: 4</li>");
                                    break;
                                case "coverageto":
                                    sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Only numeric value. Eg: 10</li>");
                                    break;
                                case "additionalurl":
                                    sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Additional URL Argument</li>");
                                    break;
                                case "rewriteurl":
                                    sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - SEO Friendly URL Alias handle</li>");
                                    break;
                                
                                default:
                                    // Columns that match no fixed name are classified by prefix,
                                    // and the first prefix that matches decides the message.
                                    if (dc.ColumnName.ToLower().Trim().StartsWith("fields_"))
                                    {
                                        // For "Fields_1_Article_2_Article_3" the name becomes
                                        // "fields_1_mod_2_mod_3" after the first replace and
                                        // "1_mod_2_mod_3" once "fields_" is removed. Splitting
                                        // that on "_mod" gives "1", "_2" and "_3", three parts, so
                                        // the column is valid.
                                        var splName = dc.ColumnName.ToLower().Trim().Replace("_article", "_mod").Replace("articl_", "_mod").Replace("fields_", "");
                                        var arrSplName = splName.Split(new string[] { "_mod" }, StringSplitOptions.RemoveEmptyEntries);
                                        // A name such as "fields_color" reduces to "color", a
                                        // single part, and is reported as invalid.
                                        if (arrSplName.Length == 3)
                                        {
                                            sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Custom Unknown LanraVexNews field name</li>");
                                        }
                                        else
                                        {
                                            sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (invalid) -- field format is incorrect</li>");
                                        }
                                    }
                                    else if (dc.ColumnName.ToLower().Trim().StartsWith("multitext_"))
                                    {
                                        // The Eg text in these messages only shows users the
                                        // expected value format; no cell values are examined
                                        // during the scan.
                                        sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Unknown LanraVexNews custom Multitext field name as String. Eg: rtc:1;#Reconnaissance</li>");
                                    }
                                    else if (dc.ColumnName.ToLower().Trim().StartsWith("numbertext_"))
                                    {
                                        sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Unknown LanraVexNews custom field as System Number value. Eg: Integer, Decimal, Double</li>");
                                    }
                                    else if (dc.ColumnName.ToLower().Trim().StartsWith("dropdownlist_"))
                                    {
                                        sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Unknown LanraVexNews custom Dropdown field name as string. Eg:  lkup:CatNames;#Harlow</li>");
                                    }
                                    else if (dc.ColumnName.ToLower().Trim().StartsWith("checkboxlist_"))
                                    {
                                        sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Unknown LanraVexNews custom CheckboxList separated by comma. Eg: rtc:1;#Reconnaissance,rtc:2;#Security</li>");
                                    }
                                    else if (dc.ColumnName.ToLower().Trim().StartsWith("radiobuttonlist_"))
                                    {
                                        sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Unknown LanraVexNews custom RadioButtonList field name </li>");
                                    }
                                    else if (dc.ColumnName.ToLower().Trim().StartsWith("text_"))
                                    {
                                        sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Unknown LanraVexNews custom Text field name</li>");
                                    }
                                    else if (dc.ColumnName.ToLower().Trim().StartsWith("notetext_"))
                                    {
                                        sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Unknown LanraVexNews custom NoteText field name</li>");
                                    }
                                    else if (dc.ColumnName.ToLower().Trim().StartsWith("imagelist_"))
                                    {
                                        sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Unknown LanraVexNews custom ImageList field name</li>");
                                    }
                                    else if (dc.ColumnName.ToLower().Trim().StartsWith("filelist_"))
                                    {
                                        sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (valid) - Unknown LanraVexNews custom FileList field name</li>");
                                    }
                                    else
                                    {
                                        // Any other column name is listed as invalid, but that
                                        // does not stop the import when articleid is present.
                                        sb.AppendLine("<li>" + HttpUtility.HtmlEncode(dc.ColumnName) + " - (invalid) -- field format is incorrect</li>");
                                    }

                                    // One break serves the whole chain of prefix checks in the
                                    // default case.
                                    break;
                            }
                        }
                        sb.AppendLine("</ul>");

                        // Replaces the text cleared at the start with the complete list for this
                        // file.
                        ltColumnsToImport.Text = sb.ToString();


                        // A file with a Title column but no articleid column still takes the else
                        // branch.
                        if (Import)
                        {
                            this.tblImport.Visible = true;
                        }
                        else
                        {
                            lblImportMainMessage.Text = "You cannot import this file because other fields are missing. The file must have either ID or Title fields are mandatory.";
                            lblImportMainMessage.CssClass = "NormalRed";
                            // The upload is removed so a rejected file does not stay in the import
                            // folder.
                            this.DeleteUploadedFile();
                        }
                    }
                    else
                    {
                        // Reached when no sheet name matched "articles$" after trimming and
                        // lower-casing.
                        lblImportMainMessage.Text = "There is no worksheet with the name of 'articles'. Please try again by changing your file with the correct data.";
                        lblImportMainMessage.CssClass = "NormalRed";
                        this.DeleteUploadedFile();
                    }
                }
                else
                {
                    // Reached when the provider opened the file but returned no sheets or named
                    // ranges.
                    lblImportMainMessage.Text = "The workbook is damaged or if this is a correct file. However, please try again by changing your file with the correct data.";
                    lblImportMainMessage.CssClass = "NormalRed";
                    this.DeleteUploadedFile();
                }

                // Runs after every branch that opened the connection, so the command, connection
                // and table are released whether or not the sheet was found.
                oledbCommand.Dispose();
                oledbConnection.Close();
                dt.Dispose();
            }
            else
            {
                // Neither provider opened the file; unlike the other errors, DeleteUploadedFile is
                // not called here.
                lblImportMainMessage.Text = "Invalid file format. Please try again by selecting a valid file ( *.xlsx )";
                lblImportMainMessage.CssClass = "NormalRed";
            }
        }
    }
}
