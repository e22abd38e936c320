/*
 * Exports a portal's news data to one XML file in an export folder under the portal home directory
 * and, when asked, to a matching zip of the media files the data refers to. The click handler
 * checks the typed name, picks a free pair of file names, and loads the chosen articles, filtered
 * by category and publish date, into a DataSet. It then writes a root element, followed by
 * portal-wide sections (settings, gallery data, categories, tags, pages, filters and several query
 * results) and one entry per article with its author, image, documents, links, event, map, gallery
 * and custom fields. The XmlWriter, the optional zip stream and the article table are shared by
 * every step, and each article row must get its rewritten link columns before it is serialized.
 * IsInsideFolder backs the check that both output paths stay within the export folder.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml;
using System.Data.SqlClient;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

using DotNetNuke;
using DotNetNuke.Common;
using DotNetNuke.Common.Lists;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Common.Utilities.Internal;
using DotNetNuke.Entities.Content;
using DotNetNuke.Entities.Content.Common;
using DotNetNuke.Entities.Content.Taxonomy;
using DotNetNuke.Entities.Host;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Profile;
using DotNetNuke.Entities.Users;
using DotNetNuke.Entities.Tabs;
using DotNetNuke.Framework;
using DotNetNuke.Instrumentation;
using DotNetNuke.Security.Membership;
using DotNetNuke.Security.Roles;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Services.Mail;
using DotNetNuke.UI.UserControls;
using ICSharpCode.SharpZipLib.Zip;

using EvriRen.Modules.LanraVexNews.Categories;
using EvriRen.Modules.LanraVexNews.Lightbox;
using EvriRen.Modules.LanraVexNews.Documents;
using EvriRen.Modules.LanraVexNews.AudioGallery;
using EvriRen.Modules.LanraVexNews.VideoGallery;
using EvriRen.Modules.LanraVexNews.Chameleon;
using EvriRen.Modules.LanraVexNews.Events;

namespace EvriRen.Modules.LanraVexNews.Controls {
    public partial class ExcelDataImport : EvriRen.Modules.LanraVexnews.Library.AdminModuleBase {

        /// <summary>
        /// Runs the whole export in one pass on the request thread: validation, file naming, the
        /// article query, then a single XmlWriter that every section feeds in a fixed order, with
        /// the zip stream filled alongside. Inner try blocks let most sections fail on their own,
        /// with a log entry and no effect on the rest. Anything they do not catch reaches the outer
        /// catch at the end of the handler.
        /// </summary>
        protected void btnExportToXMLFile_Click(object sender, EventArgs e) {
            try {
                // The name is tested after trimming, so a name made only of spaces is refused with
                // the same message and style as the out-of-folder case below. At this point
                // nothing has been created on disk yet.
                if (string.IsNullOrEmpty(tbExportFileName.Text.Trim())) {
                    lblExportInfoMessage.Text = ResourceTable.Values.Get(27486);
                    lblExportInfoMessage.CssClass = ResourceTable.Values.Get(9860);

                    return;
                }

                // The export folder is created on first use. CreateDirectory also creates any
                // missing parent folders, so the later File.Create and XmlWriter.Create calls find
                // their folder in place.
                if (!System.IO.Directory.Exists(Server.MapPath(PortalSettings.HomeDirectory + ResourceTable.Values.Get(120)))) {
                    System.IO.Directory.CreateDirectory(Server.MapPath(PortalSettings.HomeDirectory + ResourceTable.Values.Get(120)));
                }

                // currentUploadDirectory stays a virtual path. It only goes through Server.MapPath
                // where a disk path is needed.
                var currentUploadDirectory = PortalSettings.HomeDirectory + ResourceTable.Values.Get(120);

                // Both names share the typed base and differ only in their resource suffix, so the
                // XML file and the zip always come out as a matching pair.
                string fileName = tbExportFileName.Text + ResourceTable.Values.Get(12414);
                string zipFileName = tbExportFileName.Text + ResourceTable.Values.Get(12500);

                string filePath = currentUploadDirectory + fileName;
                string zipFilePath = currentUploadDirectory + zipFileName;

                // Numbering starts at 1 and keeps going while either file of the pair exists, so
                // both names move together. Example: with a base of report, if report's XML exists
                // the loop tries report1, then report2, and stops at the first number for which
                // neither the XML nor the zip is on disk. The zip name is reserved this way even
                // when no zip will be made.
                int exportFileNameInt = 1;
                while (System.IO.File.Exists(Server.MapPath(filePath)) || System.IO.File.Exists(Server.MapPath(zipFilePath))) {
                    fileName = tbExportFileName.Text + exportFileNameInt.ToString() + ResourceTable.Values.Get(12414);
                    zipFileName = tbExportFileName.Text + exportFileNameInt.ToString() + ResourceTable.Values.Get(12500);
                    filePath = currentUploadDirectory + fileName;
                    zipFilePath = currentUploadDirectory + zipFileName;

                    exportFileNameInt++;
                }

                // Both resolved paths must fall inside the export folder. A typed name that leads
                // out of it, for example through .. segments, is refused with the empty-name
                // message before any file is opened.
                string uploadFolderPath = Server.MapPath(currentUploadDirectory);
                if (!IsInsideFolder(uploadFolderPath, Server.MapPath(filePath)) || !IsInsideFolder(uploadFolderPath, Server.MapPath(zipFilePath))) {
                    lblExportInfoMessage.Text = ResourceTable.Values.Get(27486);
                    lblExportInfoMessage.CssClass = ResourceTable.Values.Get(9860);

                    return;
                }

                // The four gallery settings controllers are created once and reused for every
                // article in the loop below. Each one serves one gallery type value.
                var ltbController = new LightboxController();
                var agController = new AudioGalleryController();
                var vgController = new VideoGalleryController();
                var cmController = new ChameleonController();

                // portalSettings is read again later to decide whether the custom-field filter
                // section is written. moduleSettings supplies the permission sources passed to the
                // article links lookup.
                var nsc = new SettingsController();
                SettingsController.NewsPortalSettings portalSettings = nsc.GetPortalSettings(PortalId, false);
                SettingsController.NewsModuleSettings moduleSettings = nsc.GetModuleSettings(portalSettings, ModuleId, false);

                // The owner and qualifier prefix is inserted between the resource pieces of every
                // command text built in this handler, so the statements follow the installation's
                // database object naming.
                string connectionOwnerAndQualifier = EDNNewsConnectionManager.GetOwnerAndQualifier();

                // cats stays empty when all categories are exported. Otherwise it collects the IDs
                // of checked tree boxes. Each box is found by an ID built from the tree prefix,
                // this module's ID and the category ID, so a category with no matching control, or
                // with an unchecked box, is skipped.
                var cats = "";
                if (cbExportAllCategories.Checked == false) {
                    foreach (CategoryShort cat in categoryTree.NewsCategoriesList) {
                        var cb = categoryTree.phTreeView.FindControl(categoryTree.Prefix + ResourceTable.Values.Get(27534) + this.ModuleId + ResourceTable.Values.Get(27542) + cat.CategoryID) as CheckBox;
                        if ((cb != null) && (cb.Checked)) {
                            cats = cats + cat.CategoryID + ResourceTable.Values.Get(17792);
                        }
                    }

                    // Removes one character from the end, the one left after the last appended ID.
                    // With nothing checked, cats stays empty (length 0) and is used as is, both in
                    // the query and in the categories section.
                    if (cats.Length > 1)
                        cats = cats.Substring(0, cats.Length - 1);
                }

                // Both bounds stay null unless the date limit box is checked and the text parses.
                // A blank or unparsable box simply leaves that side of the range open.
                DateTime? searchDateFrom = null;
                DateTime? searchDateTo = null;

                string allCategoriesDateWhere = string.Empty;
                string selectedCategoriesDateWhere = string.Empty;

                if (cbLimitPublishDate.Checked) {
                    // apply from to dates search parameters
                    DateTime searchDateFromValue;
                    // DateTime.TryParse follows the server's current culture, so the accepted date
                    // formats depend on it.
                    if (DateTime.TryParse(tbSearchFromDate.Text, out searchDateFromValue)) {
                        searchDateFrom = searchDateFromValue;
                    }

                    DateTime searchDateToValue;
                    if (DateTime.TryParse(tbSearchToDate.Text, out searchDateToValue)) {
                        searchDateTo = searchDateToValue;
                    }

                    // check whether start date is bigger than end date
                    if (searchDateFrom.HasValue && searchDateTo.HasValue && searchDateFrom.Value > searchDateTo.Value) {
                        lblExportInfoMessage.Text = ResourceTable.Values.Get(27558);
                        lblExportInfoMessage.CssClass = ResourceTable.Values.Get(9860);

                        return;
                    }

                    if (searchDateFrom.HasValue) {
                        // The from date is reset to midnight of its day, read as a time in the
                        // portal's time zone and converted to UTC. Its where fragments and the
                        // matching SQL parameter bound later exist only together, under this same
                        // condition, so neither may be added without the other.
                        searchDateFrom = new DateTime(searchDateFrom.Value.Year, searchDateFrom.Value.Month, searchDateFrom.Value.Day, 0, 0, 0);
                        searchDateFrom = TimeZoneInfo.ConvertTimeToUtc(searchDateFrom.Value, PortalSettings.TimeZone);
                        allCategoriesDateWhere += ResourceTable.Values.Get(27682);
                        selectedCategoriesDateWhere += ResourceTable.Values.Get(27772);
                    }

                    if (searchDateTo.HasValue) {
                        // Whatever time was typed is replaced with 23:59:00 of that day, before
                        // the same portal-zone to UTC conversion. The to-date fragments and their
                        // parameter are likewise only present together.
                        searchDateTo = new DateTime(searchDateTo.Value.Year, searchDateTo.Value.Month, searchDateTo.Value.Day, 23, 59, 0);
                        searchDateTo = TimeZoneInfo.ConvertTimeToUtc(searchDateTo.Value, PortalSettings.TimeZone);
                        allCategoriesDateWhere += ResourceTable.Values.Get(27858);
                        selectedCategoriesDateWhere += ResourceTable.Values.Get(27944);
                    }
                }

                // All article rows land in the first table of this DataSet. The rest of the
                // handler reaches them by index through Tables[0].
                DataSet dsExportData = new DataSet();
                dsExportData.DataSetName = ResourceTable.Values.Get(13466);
                using (SqlConnection con = EDNNewsConnectionManager.GetDBConnection()) {
                    // The article query is assembled from resource fragments. Without export-all,
                    // the category list is spliced into the text twice: once in the first part and
                    // once in the selected-categories branch, which also takes its own date
                    // fragment. With export-all, the other branch and its date fragment are used,
                    // and no category list appears.
                    using (SqlCommand cmd = new SqlCommand(ResourceTable.Values.Get(28026) + connectionOwnerAndQualifier + ResourceTable.Values.Get(29810) + connectionOwnerAndQualifier + ResourceTable.Values.Get(30188) + connectionOwnerAndQualifier + ResourceTable.Values.Get(30274) + connectionOwnerAndQualifier + ResourceTable.Values.Get(30422) + connectionOwnerAndQualifier + ResourceTable.Values.Get(31040) + connectionOwnerAndQualifier + ResourceTable.Values.Get(31140) + connectionOwnerAndQualifier + ResourceTable.Values.Get(31758) + connectionOwnerAndQualifier + ResourceTable.Values.Get(31838) + connectionOwnerAndQualifier + ResourceTable.Values.Get(32258) + connectionOwnerAndQualifier + ResourceTable.Values.Get(32358) + (cbExportAllCategories.Checked ? "" : ResourceTable.Values.Get(32562) + cats + ResourceTable.Values.Get(32624)) + ResourceTable.Values.Get(32630) + connectionOwnerAndQualifier + ResourceTable.Values.Get(33426) + (cbExportAllCategories.Checked ? ResourceTable.Values.Get(33734) + connectionOwnerAndQualifier + ResourceTable.Values.Get(34378) + allCategoriesDateWhere : ResourceTable.Values.Get(33734) + connectionOwnerAndQualifier + ResourceTable.Values.Get(33748) + connectionOwnerAndQualifier + ResourceTable.Values.Get(33900) + connectionOwnerAndQualifier + ResourceTable.Values.Get(33966) + connectionOwnerAndQualifier + ResourceTable.Values.Get(34110) + cats + ResourceTable.Values.Get(32624) + selectedCategoriesDateWhere + ResourceTable.Values.Get(34366)) + ResourceTable.Values.Get(34484), con)) {
                        // The portal parameter is always bound. The two date parameters are bound
                        // only when their bound has a value, which matches the date fragments
                        // appended above under the same conditions.
                        cmd.Parameters.Add(ResourceTable.Values.Get(13150), SqlDbType.Int).Value = PortalId;
                        if (searchDateFrom.HasValue) {
                            cmd.Parameters.Add(ResourceTable.Values.Get(34544), SqlDbType.DateTime).Value = searchDateFrom.Value;
                        }
                        if (searchDateTo.HasValue) {
                            cmd.Parameters.Add(ResourceTable.Values.Get(34580), SqlDbType.DateTime).Value = searchDateTo.Value;
                        }

                        using (SqlDataAdapter da = new SqlDataAdapter(cmd)) {
                            da.Fill(dsExportData, ResourceTable.Values.Get(34612));
                        }
                    }
                }

                // Request.ApplicationPath is a single slash when the site runs at the web root, so
                // a value of length 0 or 1 becomes empty and no prefix stripping happens below.
                // Under a virtual directory such as /site, that prefix is later cut from stored
                // paths.
                string subFolderApplicationPath = Request.ApplicationPath;
                if (subFolderApplicationPath.Length <= 1)
                    subFolderApplicationPath = "";

                // The table is renamed after loading. Later code reaches it only through
                // Tables[0], so the rename changes its name and not how rows are found.
                dsExportData.Tables[0].TableName = ResourceTable.Values.Get(13440);

                // Four string columns are appended to each article row, all defaulting to empty,
                // so articles without an image, documents or links still carry the columns. They
                // are filled during the per-article loop and must be set before that row is
                // serialized.
                var columnImage_Old = new DataColumn(ResourceTable.Values.Get(34632), typeof(string));
                columnImage_Old.DefaultValue = string.Empty;
                dsExportData.Tables[0].Columns.Add(columnImage_Old);

                var columnDocument_Old = new DataColumn(ResourceTable.Values.Get(34684), typeof(string));
                columnDocument_Old.DefaultValue = string.Empty;
                dsExportData.Tables[0].Columns.Add(columnDocument_Old);

                // articles document links
                var columnTmpDocsXml = new DataColumn(ResourceTable.Values.Get(34728), typeof(string));
                columnTmpDocsXml.DefaultValue = string.Empty;
                dsExportData.Tables[0].Columns.Add(columnTmpDocsXml);

                // articles links
                var columnLinksXml = new DataColumn(ResourceTable.Values.Get(34774), typeof(string));
                columnLinksXml.DefaultValue = string.Empty;
                dsExportData.Tables[0].Columns.Add(columnLinksXml);

                // zipStream is created only when the zip box is checked and stays null otherwise.
                // Every AddToZip call below sits inside a check of the same box, and so do Finish
                // and Close. Level 6 is a middle setting on SharpZipLib's 0 to 9 scale.
                ZipOutputStream zipStream = null;
                if (cbCreateZipFile.Checked == true) {
                    zipStream = new ZipOutputStream(System.IO.File.Create(Server.MapPath(zipFilePath)));
                    zipStream.SetLevel(6);
                }

                // The file is written as a full document with an XML declaration, in UTF-8. Most
                // content goes in through WriteRaw, which the writer passes through without
                // checking. Each raw piece must therefore already be well-formed, and whatever one
                // raw string opens, a later one must close.
                var settings = new XmlWriterSettings();
                settings.ConformanceLevel = ConformanceLevel.Document;
                settings.OmitXmlDeclaration = false;
                settings.Encoding = Encoding.UTF8;

                using (var xmlWriter = System.Xml.XmlWriter.Create(Server.MapPath(filePath), settings)) {
                    // The root element is the only element the writer itself tracks. Its three
                    // attributes carry the module name, the module version and the host GUID.
                    // WriteEndElement at the end closes it, after all raw content.
                    xmlWriter.WriteStartElement(ResourceTable.Values.Get(34802));
                    xmlWriter.WriteAttributeString(ResourceTable.Values.Get(11132), ModuleConfiguration.DesktopModule.ModuleName);
                    xmlWriter.WriteAttributeString(ResourceTable.Values.Get(34820), ModuleConfiguration.DesktopModule.Version);
                    xmlWriter.WriteAttributeString(ResourceTable.Values.Get(16320), Host.GUID);

                    xmlWriter.WriteRaw(ResourceTable.Values.Get(34838));

                    // The settings section sits in one try. If reading portal settings, or any
                    // step outside the per-type inner tries, fails, the error is logged with this
                    // section's message and the export moves on to categories.
                    try {
                        // News portal settings are written only when the platform's portal record
                        // is found. They are then loaded once more and serialized whole.
                        ImportExportDB.DnnPortalSetting dnnps = ImportExportDB.getDnnPortalSettings(PortalId);
                        if (dnnps != null) {
                            SettingsController.NewsPortalSettings nps = new SettingsController().GetPortalSettings(PortalId, false);
                            if (nps != null) {
                                xmlWriter.WriteRaw(SettingsController.SerializeToString(nps));

                                // Gallery data is exported only when gallery integration is on and
                                // the portal passes the gallery check. The portal's display type
                                // picks one of four branches. Each branch runs its queries in
                                // separate tries, so a failed query logs a distinct message and
                                // does not stop the others. A display type matching none of them
                                // writes only the surrounding raw strings.
                                if (nps.EnableGalleryIntegration) {
                                    if (GalleryDataAccess.CheckForGallery(PortalId)) {
                                        xmlWriter.WriteRaw(ResourceTable.Values.Get(34876));
                                        string galleryDisplayData = nps.GalleryDisplayData;
                                        // This value is the one the article loop maps to the
                                        // Chameleon settings controller. This branch runs two
                                        // queries; each of the other three runs one.
                                        if (galleryDisplayData == ResourceTable.Values.Get(15686)) {
                                            xmlWriter.WriteRaw(ResourceTable.Values.Get(34914));

                                            try {
                                                using (var dbCon = EDNNewsConnectionManager.GetDBConnection()) {
                                                    // Each gallery query binds the portal ID, a second
                                                    // integer sent as DBNull and a bit set to 1, and
                                                    // returns XML. MoveToContent skips leading
                                                    // whitespace or a declaration. For an empty result
                                                    // it returns None and nothing is written; otherwise
                                                    // ReadOuterXml copies the current element, with all
                                                    // its children, into the export.
                                                    using (var dbCmd = new SqlCommand(ResourceTable.Values.Get(34978) + connectionOwnerAndQualifier + ResourceTable.Values.Get(35010), dbCon)) {
                                                        dbCmd.Parameters.Add(ResourceTable.Values.Get(13150), SqlDbType.Int).Value = nps.PortalID;
                                                        dbCmd.Parameters.Add(ResourceTable.Values.Get(35500), SqlDbType.Int).Value = DBNull.Value;
                                                        dbCmd.Parameters.Add(ResourceTable.Values.Get(35522), SqlDbType.Bit).Value = 1;

                                                        using (System.Xml.XmlReader reader = dbCmd.ExecuteXmlReader()) {
                                                            if (reader.MoveToContent() != System.Xml.XmlNodeType.None) {
                                                                xmlWriter.WriteRaw(reader.ReadOuterXml());
                                                            }
                                                        }
                                                    }
                                                }
                                            } catch (Exception exc) {
                                                // Logging instead of rethrowing keeps the export
                                                // going, and the second query of this branch still
                                                // runs.
                                                DataAccess.LogException(exc, ResourceTable.Values.Get(35568), 1, this.PortalSettings);
                                            }

                                            try {
                                                using (var dbCon = EDNNewsConnectionManager.GetDBConnection()) {
                                                    using (var dbCmd = new SqlCommand(ResourceTable.Values.Get(34978) + connectionOwnerAndQualifier + ResourceTable.Values.Get(35694), dbCon)) {
                                                        dbCmd.Parameters.Add(ResourceTable.Values.Get(13150), SqlDbType.Int).Value = nps.PortalID;
                                                        dbCmd.Parameters.Add(ResourceTable.Values.Get(35500), SqlDbType.Int).Value = DBNull.Value;
                                                        dbCmd.Parameters.Add(ResourceTable.Values.Get(35522), SqlDbType.Bit).Value = 1;

                                                        using (System.Xml.XmlReader reader = dbCmd.ExecuteXmlReader()) {
                                                            if (reader.MoveToContent() != System.Xml.XmlNodeType.None) {
                                                                xmlWriter.WriteRaw(reader.ReadOuterXml());
                                                            }
                                                        }
                                                    }
                                                }
                                            } catch (Exception exc) {
                                                DataAccess.LogException(exc, ResourceTable.Values.Get(36160), 1, this.PortalSettings);
                                            }
                                        } else if (galleryDisplayData == ResourceTable.Values.Get(15708)) {
                                            xmlWriter.WriteRaw(ResourceTable.Values.Get(36274));
                                            try {
                                                using (var dbCon = EDNNewsConnectionManager.GetDBConnection()) {
                                                    using (var dbCmd = new SqlCommand(ResourceTable.Values.Get(34978) + connectionOwnerAndQualifier + ResourceTable.Values.Get(36336), dbCon)) {
                                                        dbCmd.Parameters.Add(ResourceTable.Values.Get(13150), SqlDbType.Int).Value = nps.PortalID;
                                                        dbCmd.Parameters.Add(ResourceTable.Values.Get(35500), SqlDbType.Int).Value = DBNull.Value;
                                                        dbCmd.Parameters.Add(ResourceTable.Values.Get(35522), SqlDbType.Bit).Value = 1;

                                                        using (System.Xml.XmlReader reader = dbCmd.ExecuteXmlReader()) {
                                                            if (reader.MoveToContent() != System.Xml.XmlNodeType.None) {
                                                                xmlWriter.WriteRaw(reader.ReadOuterXml());
                                                            }
                                                        }
                                                    }
                                                }
                                            } catch (Exception exc) {
                                                DataAccess.LogException(exc, ResourceTable.Values.Get(36798), 1, this.PortalSettings);
                                            }
                                        } else if (galleryDisplayData == ResourceTable.Values.Get(15728)) {
                                            xmlWriter.WriteRaw(ResourceTable.Values.Get(36910));
                                            try {
                                                using (var dbCon = EDNNewsConnectionManager.GetDBConnection()) {
                                                    using (var dbCmd = new SqlCommand(ResourceTable.Values.Get(34978) + connectionOwnerAndQualifier + ResourceTable.Values.Get(36966), dbCon)) {
                                                        dbCmd.Parameters.Add(ResourceTable.Values.Get(13150), SqlDbType.Int).Value = nps.PortalID;
                                                        dbCmd.Parameters.Add(ResourceTable.Values.Get(35500), SqlDbType.Int).Value = DBNull.Value;
                                                        dbCmd.Parameters.Add(ResourceTable.Values.Get(35522), SqlDbType.Bit).Value = 1;

                                                        using (System.Xml.XmlReader reader = dbCmd.ExecuteXmlReader()) {
                                                            if (reader.MoveToContent() != System.Xml.XmlNodeType.None) {
                                                                xmlWriter.WriteRaw(reader.ReadOuterXml());
                                                            }
                                                        }
                                                    }
                                                }
                                            } catch (Exception exc) {
                                                DataAccess.LogException(exc, ResourceTable.Values.Get(37444), 1, this.PortalSettings);
                                            }
                                        } else if (galleryDisplayData == ResourceTable.Values.Get(15742)) {
                                            xmlWriter.WriteRaw(ResourceTable.Values.Get(37564));
                                            try {
                                                using (var dbCon = EDNNewsConnectionManager.GetDBConnection()) {
                                                    using (var dbCmd = new SqlCommand(ResourceTable.Values.Get(34978) + connectionOwnerAndQualifier + ResourceTable.Values.Get(37620), dbCon)) {
                                                        dbCmd.Parameters.Add(ResourceTable.Values.Get(13150), SqlDbType.Int).Value = nps.PortalID;
                                                        dbCmd.Parameters.Add(ResourceTable.Values.Get(35500), SqlDbType.Int).Value = DBNull.Value;
                                                        dbCmd.Parameters.Add(ResourceTable.Values.Get(35522), SqlDbType.Bit).Value = 1;

                                                        using (System.Xml.XmlReader reader = dbCmd.ExecuteXmlReader()) {
                                                            if (reader.MoveToContent() != System.Xml.XmlNodeType.None) {
                                                                xmlWriter.WriteRaw(reader.ReadOuterXml());
                                                            }
                                                        }
                                                    }
                                                }
                                            } catch (Exception exc) {
                                                DataAccess.LogException(exc, ResourceTable.Values.Get(38098), 1, this.PortalSettings);
                                            }
                                        }
                                        // Written for every portal that reaches the gallery check,
                                        // whichever branch ran or none, after the branch output.
                                        xmlWriter.WriteRaw(ResourceTable.Values.Get(38218));
                                    }
                                }
                            }
                        }
                    } catch (Exception ex) {
                        DataAccess.LogException(ex, ResourceTable.Values.Get(38258), 1, this.PortalSettings);
                    }

                    // The categories XML gets the same cats list as the article query. With a
                    // partial selection only those IDs are passed; with export-all the helper
                    // receives the empty string.
                    try {
                        xmlWriter.WriteRaw(ImportExportDB.GetNewsCategoriesXML(PortalId, cats));

                        // Zipping category images has its own empty catch. A failure there is
                        // dropped, the categories XML already written stays, and the log call
                        // below is reached only when the categories XML itself fails.
                        try {
                            if (cbCreateZipFile.Checked) {
                                //lets store the category images in the zipfile
                                string directoryPath = Server.MapPath(PortalSettings.HomeDirectory + ResourceTable.Values.Get(16750));
                                DirectoryInfo categoryImagesDirInfo = new DirectoryInfo(directoryPath);
                                if (categoryImagesDirInfo.Exists) {
                                    using (var categoriesWithImagesTable = ImportExportDB.GetNewsCategoriesWithImages(PortalId)) {
                                        if ((categoriesWithImagesTable.Tables.Count > 0) && (categoriesWithImagesTable.Tables[0].Rows.Count > 0)) {
                                            foreach (DataRow row in categoriesWithImagesTable.Tables[0].Rows) {
                                                // Each image path is made of the category images
                                                // folder, one column value, a resource separator and
                                                // a second column value. The zip entry folder is a
                                                // resource prefix plus that first column value, so
                                                // rows with different values there get different zip
                                                // paths.
                                                FileInfo fileInfo = new FileInfo(directoryPath + row[ResourceTable.Values.Get(16364)].ToString() +
                                                    ResourceTable.Values.Get(22542) + row[ResourceTable.Values.Get(16528)].ToString());
                                                if (fileInfo.Exists) {
                                                    FileSystemUtils.AddToZip(ref zipStream, fileInfo.FullName, fileInfo.Name, (ResourceTable.Values.Get(38332) + row[ResourceTable.Values.Get(16364)].ToString()));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        } catch {
                        }
                    } catch (Exception ex) {
                        DataAccess.LogException(ex, ResourceTable.Values.Get(38366), 1, this.PortalSettings);
                    }

                    try {
                        // Tags, pages hosting the module and module category filters each have
                        // their own try, so one failed section is logged and skipped while the
                        // next still runs.
                        xmlWriter.WriteRaw(ImportExportDB.GetNewsTagsXML(PortalId));
                    } catch (Exception ex) {
                        DataAccess.LogException(ex, ResourceTable.Values.Get(38430), 1, this.PortalSettings);
                    }

                    try {
                        xmlWriter.WriteRaw(ImportExportDB.GetPagesWithLanraVexnewsXML(PortalId));
                    } catch (Exception ex) {
                        DataAccess.LogException(ex, ResourceTable.Values.Get(38482), 1, this.PortalSettings);
                    }

                    try {
                        xmlWriter.WriteRaw(ImportExportDB.GetAllNewsModulesCategoryFilterXML(PortalId));
                    } catch (Exception ex) {
                        DataAccess.LogException(ex, ResourceTable.Values.Get(38554), 1, this.PortalSettings);
                    }

                    // Written only when the portal setting filters by custom fields. This call has
                    // no try of its own, so an exception here passes to the outer catch of the
                    // handler, which ends the export.
                    if (portalSettings.FilterByCustomFields)
                        xmlWriter.WriteRaw(ImportExportDB.GetNewsModulesCustomFieldsFilterXMLByPortalId(PortalId));

                    xmlWriter.WriteRaw(ResourceTable.Values.Get(38644));

                    // From here, eight portal-wide sections follow one pattern. Each builds a
                    // command text from resource pieces around the owner prefix, binds the portal
                    // ID (the fifth also binds a templates path), runs ExecuteXmlReader and copies
                    // the result raw when it is not empty. Each sits in its own try with its own
                    // log message, so a failure drops only that section.
                    try {
                        using (var dbCon = EDNNewsConnectionManager.GetDBConnection()) {
                            using (var dbCmd = new SqlCommand(ResourceTable.Values.Get(38690) + connectionOwnerAndQualifier + ResourceTable.Values.Get(39608) + connectionOwnerAndQualifier + ResourceTable.Values.Get(40048) + connectionOwnerAndQualifier + ResourceTable.Values.Get(40374), dbCon)) {
                                dbCmd.Parameters.Add(ResourceTable.Values.Get(13150), SqlDbType.Int).Value = PortalId;
                                using (System.Xml.XmlReader reader = dbCmd.ExecuteXmlReader()) {
                                    if (reader.MoveToContent() != System.Xml.XmlNodeType.None) {
                                        xmlWriter.WriteRaw(reader.ReadOuterXml());
                                    }
                                }
                            }
                        }
                    } catch (Exception ex) {
                        DataAccess.LogException(ex, ResourceTable.Values.Get(40602), 1, this.PortalSettings);
                    }

                    try {
                        using (var dbCon = EDNNewsConnectionManager.GetDBConnection()) {
                            using (var dbCmd = new SqlCommand(ResourceTable.Values.Get(40678) + connectionOwnerAndQualifier + ResourceTable.Values.Get(41318), dbCon)) {
                                dbCmd.Parameters.Add(ResourceTable.Values.Get(13150), SqlDbType.Int).Value = PortalId;
                                using (System.Xml.XmlReader reader = dbCmd.ExecuteXmlReader()) {
                                    if (reader.MoveToContent() != System.Xml.XmlNodeType.None) {
                                        xmlWriter.WriteRaw(reader.ReadOuterXml());
                                    }
                                }
                            }
                        }
                    } catch (Exception ex) {
                        DataAccess.LogException(ex, ResourceTable.Values.Get(41518), 1, this.PortalSettings);
                    }

                    try {
                        using (var dbCon = EDNNewsConnectionManager.GetDBConnection()) {
                            using (var dbCmd = new SqlCommand(ResourceTable.Values.Get(41610) + connectionOwnerAndQualifier + ResourceTable.Values.Get(42604), dbCon)) {
                                dbCmd.Parameters.Add(ResourceTable.Values.Get(13150), SqlDbType.Int).Value = PortalId;
                                using (System.Xml.XmlReader reader = dbCmd.ExecuteXmlReader()) {
                                    if (reader.MoveToContent() != System.Xml.XmlNodeType.None) {
                                        xmlWriter.WriteRaw(reader.ReadOuterXml());
                                    }
                                }
                            }
                        }
                    } catch (Exception ex) {
                        DataAccess.LogException(ex, ResourceTable.Values.Get(42790), 1, this.PortalSettings);
                    }

                    try {
                        using (var dbCon = EDNNewsConnectionManager.GetDBConnection()) {
                            using (var dbCmd = new SqlCommand(ResourceTable.Values.Get(42874) + connectionOwnerAndQualifier + ResourceTable.Values.Get(43654), dbCon)) {
                                dbCmd.Parameters.Add(ResourceTable.Values.Get(13150), SqlDbType.Int).Value = PortalId;
                                using (System.Xml.XmlReader reader = dbCmd.ExecuteXmlReader()) {
                                    if (reader.MoveToContent() != System.Xml.XmlNodeType.None) {
                                        xmlWriter.WriteRaw(reader.ReadOuterXml());
                                    }
                                }
                            }
                        }
                    } catch (Exception ex) {
                        DataAccess.LogException(ex, ResourceTable.Values.Get(43870), 1, this.PortalSettings);
                    }

                    try {
                        string templatesPath = string.Empty;
                        using (var dbCon = EDNNewsConnectionManager.GetDBConnection()) {
                            using (var dbCmd = new SqlCommand(ResourceTable.Values.Get(43970) + connectionOwnerAndQualifier + ResourceTable.Values.Get(47866) + connectionOwnerAndQualifier + ResourceTable.Values.Get(48316) + connectionOwnerAndQualifier + ResourceTable.Values.Get(48758) + connectionOwnerAndQualifier + ResourceTable.Values.Get(50092) + connectionOwnerAndQualifier + ResourceTable.Values.Get(50438) + connectionOwnerAndQualifier + ResourceTable.Values.Get(50846), dbCon)) {
                                dbCmd.Parameters.Add(ResourceTable.Values.Get(13150), SqlDbType.Int).Value = PortalId;
                                dbCmd.Parameters.Add(ResourceTable.Values.Get(51012), SqlDbType.NVarChar, 50).Value = !string.IsNullOrEmpty(templatesPath) ? templatesPath : (object)DBNull.Value;
                                using (System.Xml.XmlReader reader = dbCmd.ExecuteXmlReader()) {
                                    if (reader.MoveToContent() != System.Xml.XmlNodeType.None) {
                                        xmlWriter.WriteRaw(reader.ReadOuterXml());
                                    }
                                }
                            }
                        }
                    } catch (Exception ex) {
                        DataAccess.LogException(ex, ResourceTable.Values.Get(51030), 1, this.PortalSettings);
                    }

                    try {
                        using (var dbCon = EDNNewsConnectionManager.GetDBConnection()) {
                            using (var dbCmd = new SqlCommand(ResourceTable.Values.Get(51090) + connectionOwnerAndQualifier + ResourceTable.Values.Get(51824) + connectionOwnerAndQualifier + ResourceTable.Values.Get(51920), dbCon)) {
                                dbCmd.Parameters.Add(ResourceTable.Values.Get(13150), SqlDbType.Int).Value = PortalId;
                                using (System.Xml.XmlReader reader = dbCmd.ExecuteXmlReader()) {
                                    if (reader.MoveToContent() != System.Xml.XmlNodeType.None) {
                                        xmlWriter.WriteRaw(reader.ReadOuterXml());
                                    }
                                }
                            }
                        }
                    } catch (Exception ex) {
                        DataAccess.LogException(ex, ResourceTable.Values.Get(52188), 1, this.PortalSettings);
                    }

                    try {
                        using (var dbCon = EDNNewsConnectionManager.GetDBConnection()) {
                            using (var dbCmd = new SqlCommand(ResourceTable.Values.Get(52272) + connectionOwnerAndQualifier + ResourceTable.Values.Get(53012) + connectionOwnerAndQualifier + ResourceTable.Values.Get(53110), dbCon)) {
                                dbCmd.Parameters.Add(ResourceTable.Values.Get(13150), SqlDbType.Int).Value = PortalId;
                                using (System.Xml.XmlReader reader = dbCmd.ExecuteXmlReader()) {
                                    if (reader.MoveToContent() != System.Xml.XmlNodeType.None) {
                                        xmlWriter.WriteRaw(reader.ReadOuterXml());
                                    }
                                }
                            }
                        }
                    } catch (Exception ex) {
                        DataAccess.LogException(ex, ResourceTable.Values.Get(53454), 1, this.PortalSettings);
                    }

                    try {
                        using (var dbCon = EDNNewsConnectionManager.GetDBConnection()) {
                            using (var dbCmd = new SqlCommand(ResourceTable.Values.Get(53540) + connectionOwnerAndQualifier + ResourceTable.Values.Get(53976) + connectionOwnerAndQualifier + ResourceTable.Values.Get(54100) + connectionOwnerAndQualifier + ResourceTable.Values.Get(54282), dbCon)) {
                                dbCmd.Parameters.Add(ResourceTable.Values.Get(13150), SqlDbType.Int).Value = PortalId;
                                using (System.Xml.XmlReader reader = dbCmd.ExecuteXmlReader()) {
                                    if (reader.MoveToContent() != System.Xml.XmlNodeType.None) {
                                        xmlWriter.WriteRaw(reader.ReadOuterXml());
                                    }
                                }
                            }
                        }
                    } catch (Exception ex) {
                        DataAccess.LogException(ex, ResourceTable.Values.Get(54564), 1, this.PortalSettings);
                    }

                    xmlWriter.WriteRaw(ResourceTable.Values.Get(54674));
                    xmlWriter.WriteRaw(ResourceTable.Values.Get(54722));

                    // Articles block: each row of the article table produces one raw opener, its
                    // content and one raw closer. The closer is written after the try blocks, so
                    // it appears even when building the article failed partway.
                    xmlWriter.WriteRaw(ResourceTable.Values.Get(54762));
                    for (int i = 0; i < dsExportData.Tables[0].Rows.Count; i++) {
                        xmlWriter.WriteRaw(ResourceTable.Values.Get(54806));
                        // articleId is read before any try. Convert.ToInt32 throws on a null or
                        // non-numeric ID, and that exception leaves the loop for the handler's
                        // outer catch, ending the export.
                        int articleId = Convert.ToInt32(dsExportData.Tables[0].Rows[i][ResourceTable.Values.Get(54836)]);
                        try {
                            // Three nested tries. The innermost guards only the author lookup and
                            // swallows its errors. The middle one logs any other failure for this
                            // article, with its ID, and lets the loop continue. The outer one
                            // catches a thread abort.
                            try {
                                try {
                                    // Only a positive author ID is looked up, and only a found
                                    // user with a positive UserID writes email, username and
                                    // display name. A missing or failed lookup leaves the article
                                    // without author data.
                                    int authorUserId = Convert.ToInt32(dsExportData.Tables[0].Rows[i][ResourceTable.Values.Get(54858)]);

                                    if (authorUserId > 0) {
                                        UserController uc = new UserController();
                                        DotNetNuke.Entities.Users.UserInfo userInfo = uc.GetUser(PortalId, authorUserId);
                                        if (userInfo != null) {
                                            if (userInfo.UserID > 0) {
                                                xmlWriter.WriteRaw(ResourceTable.Values.Get(54874) + userInfo.Email + ResourceTable.Values.Get(54904));
                                                xmlWriter.WriteRaw(ResourceTable.Values.Get(54936) + userInfo.Username + ResourceTable.Values.Get(54972));
                                                xmlWriter.WriteRaw(ResourceTable.Values.Get(55010) + userInfo.DisplayName + ResourceTable.Values.Get(55052));
                                            }
                                        }
                                    }
                                }
                                catch { }
                                // image
                                if (!string.IsNullOrEmpty(dsExportData.Tables[0].Rows[i][ResourceTable.Values.Get(55096)].ToString())) {

                                    // store image in the zip too
                                    if (cbCreateZipFile.Checked) {
                                        // The article image is looked for under the portal home
                                        // directory, at a path built from a resource prefix, the
                                        // article ID, a resource separator and the stored file
                                        // name. It goes into the zip under a per-article folder,
                                        // so file names repeated across articles do not overwrite
                                        // each other.
                                        FileInfo docFileInfo = new FileInfo(Server.MapPath(PortalSettings.HomeDirectory +
                                            ResourceTable.Values.Get(55124) + articleId.ToString() +
                                            ResourceTable.Values.Get(16744) +
                                            dsExportData.Tables[0].Rows[i][ResourceTable.Values.Get(55096)].ToString()));

                                        if (docFileInfo.Exists) {
                                            FileSystemUtils.AddToZip(ref zipStream, docFileInfo.FullName, docFileInfo.Name,
                                                (ResourceTable.Values.Get(55152) + articleId.ToString() +
                                                ResourceTable.Values.Get(22542)));
                                        }
                                    }

                                    // Two forms of the same path are kept. imageUrlPath keeps the
                                    // application prefix and is resolved into an absolute link for
                                    // the image column. oldStyleFilePath has the prefix removed
                                    // and replaces the image value itself. Example: with the site
                                    // under /site, a path starting /site/ loses that prefix in the
                                    // stored value but keeps it in the absolute link.
                                    string oldStyleFilePath = PortalSettings.HomeDirectory + ResourceTable.Values.Get(55124) + articleId.ToString() + ResourceTable.Values.Get(16744) +
                                        dsExportData.Tables[0].Rows[i][ResourceTable.Values.Get(55096)].ToString();
                                    string imageUrlPath = oldStyleFilePath;

                                    // remove subdirectory if it exists
                                    if (!string.IsNullOrEmpty(subFolderApplicationPath) && oldStyleFilePath.StartsWith(subFolderApplicationPath)) {
                                        oldStyleFilePath = oldStyleFilePath.Replace(subFolderApplicationPath, "");
                                    }

                                    // new Uri(Request.Url, path) takes scheme, host and port from
                                    // the current request, so the exported link points at the
                                    // server that ran the export.
                                    dsExportData.Tables[0].Rows[i][ResourceTable.Values.Get(34632)] = new Uri(Request.Url, imageUrlPath).AbsoluteUri;

                                    // keep old local file path behavior 
                                    dsExportData.Tables[0].Rows[i][ResourceTable.Values.Get(55096)] = oldStyleFilePath;
                                }

                                string tmpDocsLinksStr = string.Empty;
                                // document
                                using (var docsTable = Documents.DocumentController.GetDataSetArticleDocumentsForEdit(articleId)) {
                                    if (docsTable.Tables[0].Rows.Count > 0) {
                                        var columnOldLink = new DataColumn(ResourceTable.Values.Get(23656), typeof(string));
                                        columnOldLink.DefaultValue = string.Empty;
                                        docsTable.Tables[0].Columns.Add(columnOldLink);

                                        docsTable.DataSetName = ResourceTable.Values.Get(27288);
                                        docsTable.Tables[0].TableName = ResourceTable.Values.Get(55184);
                                        docsTable.AcceptChanges();

                                        string docNewLinks = string.Empty;
                                        string docNewNames = string.Empty;

                                        // Each document's stored href is used three ways. The file
                                        // it maps to goes into the zip under a per-article folder.
                                        // Its application prefix is stripped for the links list. A
                                        // download address built from control path, portal,
                                        // module, article and document values becomes an absolute
                                        // URL in both the names list and the row's old-link
                                        // column.
                                        for (int dt = 0; dt < docsTable.Tables[0].Rows.Count; dt++) {
                                            string docHref = docsTable.Tables[0].Rows[dt][ResourceTable.Values.Get(23636)].ToString();

                                            // store document in the zip too
                                            if (cbCreateZipFile.Checked) {
                                                FileInfo docFileInfo = new FileInfo(Server.MapPath(docHref));

                                                if (docFileInfo.Exists) {
                                                    FileSystemUtils.AddToZip(ref zipStream, docFileInfo.FullName, docFileInfo.Name,
                                                        (ResourceTable.Values.Get(55218) + articleId.ToString() +
                                                        ResourceTable.Values.Get(22542)));
                                                }
                                            }

                                            // remove subdirectory if it exists
                                            if (!string.IsNullOrEmpty(subFolderApplicationPath) && docHref.StartsWith(subFolderApplicationPath)) {
                                                docHref = docHref.Replace(subFolderApplicationPath, "");
                                            }

                                            // remove subdirectory if it exists
                                            if (!string.IsNullOrEmpty(subFolderApplicationPath) &&
                                                docsTable.Tables[0].Rows[dt][ResourceTable.Values.Get(23636)].ToString().StartsWith(subFolderApplicationPath)) {
                                                    // docHref is a local copy, so the row's href column
                                                    // is stripped separately. Both use the same prefix
                                                    // test and replacement, which keeps the links list
                                                    // and the table XML in agreement.
                                                    docsTable.Tables[0].Rows[dt][ResourceTable.Values.Get(23636)] =
                                                        docsTable.Tables[0].Rows[dt][ResourceTable.Values.Get(23636)].ToString().Replace(subFolderApplicationPath, "");
                                            }

                                            // Every entry is followed by the same resource
                                            // separator, the last one included, so both lists end
                                            // with a separator. The links list further down uses
                                            // this separator too.
                                            docNewLinks += docHref + ResourceTable.Values.Get(7808);

                                            // ControlPath with one resource piece removed forms
                                            // the base of this address. It is the same base the
                                            // download links at the end of the handler use.
                                            string docNewName = ControlPath.Replace(ResourceTable.Values.Get(11110), "") + ResourceTable.Values.Get(55256) + PortalId +
                                                ResourceTable.Values.Get(55322) + ModuleId + ResourceTable.Values.Get(55346) + dsExportData.Tables[0].Rows[i][ResourceTable.Values.Get(54836)].ToString() +
                                                ResourceTable.Values.Get(55372) + docsTable.Tables[0].Rows[dt][ResourceTable.Values.Get(55400)].ToString();

                                            docNewNames += new Uri(Request.Url, docNewName).AbsoluteUri + ResourceTable.Values.Get(7808);

                                            //keep old local file path behavior
                                            docsTable.Tables[0].Rows[dt][ResourceTable.Values.Get(23656)] = new Uri(Request.Url, docNewName).AbsoluteUri;
                                        }

                                        // The documents table, now holding stripped hrefs and
                                        // absolute old-link values, is turned into XML here and
                                        // written after the article row further down.
                                        tmpDocsLinksStr = DataManipulationHelpers.ConvertDatatableToXML(docsTable.Tables[0]);

                                        // These two assignments feed columns added before the
                                        // loop. They must happen before the row is serialized
                                        // below, or the exported row would carry the empty
                                        // defaults.
                                        dsExportData.Tables[0].Rows[i][ResourceTable.Values.Get(34728)] = docNewLinks;
                                        dsExportData.Tables[0].Rows[i][ResourceTable.Values.Get(34684)] = docNewNames;
                                    }
                                }

                                string tmpLinksStr = string.Empty;
                                // The links lookup gets the article, portal, module, current
                                // user's ID and an admin flag. The flag is true for superusers and
                                // members of the portal administrator role. It also gets the
                                // module's two permission sources.
                                using (var arLinksTable = NewsLinksDB.GetArticleLinksDS(articleId, PortalId, ModuleId, UserId,
                                    true, UserInfo.IsSuperUser || UserInfo.IsInRole(PortalSettings.AdministratorRoleName),
                                    moduleSettings.PermissionsPMSource, "",
                                    true, moduleSettings.ArticlePMSource)) {
                                    arLinksTable.DataSetName = ResourceTable.Values.Get(55424);
                                    arLinksTable.AcceptChanges();

                                    // Only articles with links get the extra column and the
                                    // rewrite. Otherwise the links column on the article row stays
                                    // empty.
                                    if (arLinksTable.Tables[0].Rows.Count > 0) {
                                        var columnOldLink = new DataColumn(ResourceTable.Values.Get(24222), typeof(string));
                                        columnOldLink.DefaultValue = string.Empty;
                                        arLinksTable.Tables[0].Columns.Add(columnOldLink);
                                        arLinksTable.Tables[0].AcceptChanges();

                                        string arLinkXml = string.Empty;

                                        //convert link ids into real urls
                                        for (int l = 0; l < arLinksTable.Tables[0].Rows.Count; l++) {
                                            // The link type column is read as a byte and cast to
                                            // LinkType. Custom, PortalPage and Article links each
                                            // append one entry to arLinkXml. Any other type adds
                                            // nothing to the list but stays in the table XML.
                                            LinkType linkType = (LinkType)Convert.ToByte(arLinksTable.Tables[0].Rows[l][ResourceTable.Values.Get(24172)]);

                                            // A custom link entry joins two row values with a
                                            // resource separator. It does not touch the old-link
                                            // column, which keeps its empty default.
                                            if (linkType == LinkType.Custom)
                                                arLinkXml += arLinksTable.Tables[0].Rows[l][ResourceTable.Values.Get(55460)].ToString() + ResourceTable.Values.Get(24194) + arLinksTable.Tables[0].Rows[l][ResourceTable.Values.Get(24184)] +
                                                    ResourceTable.Values.Get(7808);

                                            // For a page link, the tab ID column is turned into a
                                            // page URL with NavigateURL, stored in the old-link
                                            // column and appended to the list.
                                            if (linkType == LinkType.PortalPage)
                                            {
                                                arLinksTable.Tables[0].Rows[l][ResourceTable.Values.Get(24222)] =
                                                    Globals.NavigateURL(Convert.ToInt32(arLinksTable.Tables[0].Rows[l][ResourceTable.Values.Get(13678)]));

                                                arLinkXml += arLinksTable.Tables[0].Rows[l][ResourceTable.Values.Get(24222)].ToString() +
                                                    ResourceTable.Values.Get(7808);

                                            }

                                            // For an article link, the row holds an XML fragment;
                                            // its selected node supplies the attributes passed to
                                            // CreateArticleLink. An empty fragment or no matching
                                            // node adds nothing. A missing attribute makes .Value
                                            // throw, and a malformed fragment makes LoadXml throw;
                                            // either goes to the per-article catch, and the rest
                                            // of that article's sections are not written.
                                            if (linkType == LinkType.Article) {

                                                if (!string.IsNullOrEmpty(arLinksTable.Tables[0].Rows[l][ResourceTable.Values.Get(55480)].ToString())) {
                                                    var xmlDoc = new XmlDocument();
                                                    xmlDoc.LoadXml(arLinksTable.Tables[0].Rows[l][ResourceTable.Values.Get(55480)].ToString());
                                                    XmlNode xmlParentNode = xmlDoc.DocumentElement;
                                                    XmlNode selectedNode = xmlParentNode.SelectSingleNode(ResourceTable.Values.Get(55522));
                                                    if (selectedNode != null) {
                                                        arLinksTable.Tables[0].Rows[l][ResourceTable.Values.Get(24222)] = LanraVexNewsLinkManager.CreateArticleLink(
                                                            Host.UseFriendlyUrls, PortalId, arLinksTable.Tables[0].Rows[l][ResourceTable.Values.Get(54836)].ToString(), null, selectedNode.Attributes[ResourceTable.Values.Get(16668)].Value,
                                                            selectedNode.Attributes[ResourceTable.Values.Get(55548)].Value, selectedNode.Attributes[ResourceTable.Values.Get(26780)].Value,
                                                             selectedNode.Attributes[ResourceTable.Values.Get(26804)].Value, ModuleId, TabId, string.Empty, string.Empty);
                                                        arLinkXml += arLinksTable.Tables[0].Rows[l][ResourceTable.Values.Get(24222)].ToString() +
                                                            ResourceTable.Values.Get(7808);
                                                    }
                                                }
                                            }
                                        }

                                        // Commits the rewritten old-link values before the table
                                        // is converted to XML.
                                        arLinksTable.Tables[0].AcceptChanges();

                                        tmpLinksStr = DataManipulationHelpers.ConvertDatatableToXML(arLinksTable.Tables[0]);

                                        // The list goes into the article row's links column. As
                                        // with the document columns, this must happen before the
                                        // row's XML is produced.
                                        dsExportData.Tables[0].Rows[i][ResourceTable.Values.Get(34774)] = arLinkXml;
                                    }
                                }

                                string evtXmlStr = string.Empty;
                                // Event settings are fetched only when the row's event flag column
                                // is true. Convert.ToBoolean throws on DBNull, which would send
                                // this article to the per-article catch.
                                if (Convert.ToBoolean(dsExportData.Tables[0].Rows[i][ResourceTable.Values.Get(55570)]) == true) {
                                    ArticleEvent articleEvent = EventsDataDB.GetArticleEventDataSettings(articleId);
                                    if (articleEvent != null) {
                                        evtXmlStr = DataManipulationHelpers.SerializeToString(articleEvent);
                                    }
                                }

                                string GoogleMapStr = string.Empty;
                                // The map table is converted to XML only when it has rows;
                                // otherwise no map section is written for the article.
                                using (var GoogleMapTable = DataAccess.SelectArticleGoogleMap(articleId)) {

                                    if (GoogleMapTable.Tables[0].Rows.Count > 0) {
                                        GoogleMapTable.DataSetName = ResourceTable.Values.Get(55598);
                                        GoogleMapStr = DataManipulationHelpers.ConvertDatatableToXML(GoogleMapTable.Tables[0]);
                                    }
                                }

                                // The gallery block runs only when the row's gallery ID column
                                // parses as an integer; a blank or null value skips it. galsb
                                // stays empty unless items are found, which the later Length test
                                // relies on.
                                int galContID = 0;
                                StringBuilder galsb = new StringBuilder();
                                string galSettingsStr = string.Empty;

                                if (int.TryParse(dsExportData.Tables[0].Rows[i][ResourceTable.Values.Get(55630)].ToString(), out galContID)) {
                                    using (var dsGallery = new DataSet()) {
                                        dsGallery.DataSetName = ResourceTable.Values.Get(20382);
                                        using (var dbCon = EDNNewsConnectionManager.GetDBConnection()) {
                                            using (var dbCmd = new SqlCommand(ResourceTable.Values.Get(55666) + connectionOwnerAndQualifier + ResourceTable.Values.Get(56012) + connectionOwnerAndQualifier + ResourceTable.Values.Get(56330), dbCon)) {
                                                dbCmd.Parameters.Add(ResourceTable.Values.Get(56494), SqlDbType.Int).Value = galContID;
                                                using (var dbAdapt = new SqlDataAdapter(dbCmd)) {
                                                    dbAdapt.Fill(dsGallery, ResourceTable.Values.Get(19016));
                                                }
                                            }
                                        }

                                        // Only galleries with items produce output. The raw opener
                                        // and closer, the item rows and the gallery settings are
                                        // all inside this test, so an empty gallery writes
                                        // nothing.
                                        if (dsGallery.Tables[0].Rows.Count > 0) {
                                            dsGallery.DataSetName = ResourceTable.Values.Get(20382);
                                            dsGallery.Tables[0].TableName = ResourceTable.Values.Get(19016);

                                            var galleryColumnImage_Old = new DataColumn(ResourceTable.Values.Get(22932), typeof(string));
                                            galleryColumnImage_Old.DefaultValue = string.Empty;
                                            dsGallery.Tables[0].Columns.Add(galleryColumnImage_Old);

                                            var galleryColumnDocument_Old = new DataColumn(ResourceTable.Values.Get(22988), typeof(string));
                                            galleryColumnDocument_Old.DefaultValue = string.Empty;
                                            dsGallery.Tables[0].Columns.Add(galleryColumnDocument_Old);

                                            galsb.AppendLine(ResourceTable.Values.Get(56518));
                                            // Each item's file from one path column is zipped
                                            // under a folder built from a resource prefix and the
                                            // gallery ID. All items of the gallery share this
                                            // folder.
                                            for (int j = 0; j < dsGallery.Tables[0].Rows.Count; j++) {
                                                if (cbCreateZipFile.Checked) {
                                                    //store image in zip file
                                                    FileInfo filepath = new FileInfo(Server.MapPath(dsGallery.Tables[0].Rows[j][ResourceTable.Values.Get(22712)].ToString()));
                                                    if (filepath.Exists) {
                                                        FileSystemUtils.AddToZip(ref zipStream, filepath.FullName, filepath.Name, (ResourceTable.Values.Get(56552) + galContID.ToString() + ResourceTable.Values.Get(22542)));
                                                    }
                                                }

                                                //keep old local style file path
                                                if (dsGallery.Tables[0].Rows[j][ResourceTable.Values.Get(22554)].ToString() != ResourceTable.Values.Get(22682)) {
                                                    dsGallery.Tables[0].Rows[j][ResourceTable.Values.Get(22932)] = new Uri(Request.Url, dsGallery.Tables[0].Rows[j][ResourceTable.Values.Get(22576)].ToString()).AbsoluteUri;

                                                    if (cbCreateZipFile.Checked) {
                                                        string docPath = dsGallery.Tables[0].Rows[j][ResourceTable.Values.Get(22576)].ToString();
                                                        //we need to remove the querystring
                                                        if (docPath.Contains(ResourceTable.Values.Get(22760))) {
                                                            docPath = docPath.Substring(0, docPath.IndexOf(ResourceTable.Values.Get(22760)));
                                                        }
                                                        FileInfo filepath = new FileInfo(Server.MapPath(docPath));
                                                        if (filepath.Exists) {
                                                            FileSystemUtils.AddToZip(ref zipStream, filepath.FullName, filepath.Name, (ResourceTable.Values.Get(56552) + galContID.ToString() + ResourceTable.Values.Get(22542)));
                                                        }
                                                    }
                                                }
                                                //keep old local file path behavior
                                                dsGallery.Tables[0].Rows[j][ResourceTable.Values.Get(22988)] = new Uri(Request.Url, dsGallery.Tables[0].Rows[j][ResourceTable.Values.Get(22712)].ToString()).AbsoluteUri;

                                                // remove subdirectory if it exists
                                                if (!string.IsNullOrEmpty(subFolderApplicationPath) && dsGallery.Tables[0].Rows[j][ResourceTable.Values.Get(22576)].ToString().StartsWith(subFolderApplicationPath)) {
                                                    // Unlike the article paths, gallery paths replace
                                                    // the application prefix with a resource string
                                                    // instead of nothing. This runs after the absolute
                                                    // URLs above were made from the unstripped values.
                                                    dsGallery.Tables[0].Rows[j][ResourceTable.Values.Get(22576)] = dsGallery.Tables[0].Rows[j][ResourceTable.Values.Get(22576)].ToString().Replace(subFolderApplicationPath, ResourceTable.Values.Get(16744));
                                                }
                                                if (!string.IsNullOrEmpty(subFolderApplicationPath) && dsGallery.Tables[0].Rows[j][ResourceTable.Values.Get(22712)].ToString().StartsWith(subFolderApplicationPath)) {
                                                    dsGallery.Tables[0].Rows[j][ResourceTable.Values.Get(22712)] = dsGallery.Tables[0].Rows[j][ResourceTable.Values.Get(22712)].ToString().Replace(subFolderApplicationPath, ResourceTable.Values.Get(16744));
                                                }

                                                // Each item is written as its own fragment: a
                                                // resource opener, the row's XML, the value of one
                                                // more column appended after it, and a resource
                                                // closer.
                                                galsb.AppendLine(ResourceTable.Values.Get(56598) + DataManipulationHelpers.ConvertGalleryDataRowToXML(dsGallery.Tables[0].Rows[j]) +
                                                    dsGallery.Tables[0].Rows[j][ResourceTable.Values.Get(56616)].ToString() + ResourceTable.Values.Get(56654));
                                            }
                                            galsb.AppendLine(ResourceTable.Values.Get(56674));

                                            // gallery settings
                                            string galleryType = dsExportData.Tables[0].Rows[i][ResourceTable.Values.Get(56710)].ToString();
                                            if (galleryType == ResourceTable.Values.Get(15708)) {
                                                LightboxController.LightboxSettings ltbSettings = ltbController.GetSettingsByControl(PortalId, ModuleId, articleId);
                                                if (ltbSettings != null) {
                                                    galSettingsStr = DataManipulationHelpers.SerializeToString(ltbSettings);
                                                }
                                            } else if (galleryType == ResourceTable.Values.Get(15728)) {
                                                AudioGalleryController.AudioGallerySettings agSettings = agController.GetSettingsByControl(PortalId, ModuleId, articleId);
                                                if (agSettings != null) {
                                                    galSettingsStr = DataManipulationHelpers.SerializeToString(agSettings);
                                                }
                                            } else if (galleryType == ResourceTable.Values.Get(15742)) {
                                                VideoGalleryController.VideoGallerySettings vgSettings = vgController.GetSettingsByControl(PortalId, ModuleId, articleId);
                                                if (vgSettings != null) {
                                                    galSettingsStr = DataManipulationHelpers.SerializeToString(vgSettings);
                                                }
                                            } else if (galleryType == ResourceTable.Values.Get(15686)) {
                                                ChameleonController.ChameleonSettings cmSettings = cmController.GetSettingsByControl(PortalId, ModuleId, articleId, false);
                                                if (cmSettings != null) {
                                                    galSettingsStr = DataManipulationHelpers.SerializeToString(cmSettings);
                                                }
                                            }
                                        }
                                    }
                                }

                                // Custom field rows for the article are read into a separate table
                                // and exported as table XML when any exist. This is separate from
                                // the custom field data column already on the article row.
                                string custFieldsStr = string.Empty;
                                using (var dsCustFields = new DataSet()) {
                                    using (var dbCon = EDNNewsConnectionManager.GetDBConnection()) {
                                        using (var dbCmd = new SqlCommand(ResourceTable.Values.Get(56750) + connectionOwnerAndQualifier + ResourceTable.Values.Get(57470) + connectionOwnerAndQualifier + ResourceTable.Values.Get(57568), dbCon)) {
                                            dbCmd.Parameters.Add(ResourceTable.Values.Get(57804), SqlDbType.Int).Value = articleId;
                                            using (var dbAdapt = new SqlDataAdapter(dbCmd)) {
                                                dbAdapt.Fill(dsCustFields, ResourceTable.Values.Get(57828));
                                            }
                                        }
                                    }

                                    if (dsCustFields.Tables[0].Rows.Count > 0) {
                                        dsCustFields.DataSetName = ResourceTable.Values.Get(57858);
                                        custFieldsStr = DataManipulationHelpers.ConvertDatatableToXML(dsCustFields.Tables[0]);
                                    }
                                }

                                // These four values come straight from the article query as
                                // strings and are written raw after the row. They must already
                                // hold well-formed XML or be empty.
                                string custFieldsData = dsExportData.Tables[0].Rows[i][ResourceTable.Values.Get(57878)].ToString();
                                string taxonomiesData = dsExportData.Tables[0].Rows[i][ResourceTable.Values.Get(57898)].ToString();
                                string contentBlocksData = dsExportData.Tables[0].Rows[i][ResourceTable.Values.Get(57936)].ToString();
                                string pageBreaksData = dsExportData.Tables[0].Rows[i][ResourceTable.Values.Get(57962)].ToString();

                                // The article row goes out here, after every assignment to its
                                // added columns above. Everything written after this belongs to
                                // the same article entry, between its opener and closer.
                                xmlWriter.WriteRaw(DataManipulationHelpers.ConvertDataRowToXML(dsExportData.Tables[0].Rows[i]));

                                // The custom field data is written only if it has more than nine
                                // characters after trimming. Example: a nine-character value is
                                // skipped, together with the file lookup below, while a
                                // ten-character one is written.
                                if (!string.IsNullOrEmpty(custFieldsData) && custFieldsData.Trim().Length > 9) {
                                    xmlWriter.WriteRaw(custFieldsData);

                                    // The reader yields pairs of field key and stored file name.
                                    // Dictionary.Add throws on a repeated key, which would end
                                    // this article's output in the per-article catch.
                                    var dicArtCustFieldsFile = new Dictionary<string, string>();
                                    using (var dbCon = EDNNewsConnectionManager.GetDBConnection()) {
                                        using (var dbCmd = new SqlCommand(ResourceTable.Values.Get(58004) + connectionOwnerAndQualifier + ResourceTable.Values.Get(58098) + connectionOwnerAndQualifier + ResourceTable.Values.Get(58180), dbCon)) {
                                            dbCmd.Parameters.Add(ResourceTable.Values.Get(57804), SqlDbType.Int).Value = articleId;
                                            using (var artCustFieldsDr = dbCmd.ExecuteReader()) {
                                                if (artCustFieldsDr.HasRows) {
                                                    while (artCustFieldsDr.Read()) {
                                                        dicArtCustFieldsFile.Add(artCustFieldsDr[ResourceTable.Values.Get(25986)].ToString(), artCustFieldsDr[ResourceTable.Values.Get(84)].ToString());
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    if (dicArtCustFieldsFile.Count > 0) {

                                        var artCustFieldsSb = new StringBuilder();
                                        artCustFieldsSb.AppendLine(ResourceTable.Values.Get(58420));
                                        int artCustFieldsCount = dicArtCustFieldsFile.Count;
                                        // The loop walks the dictionary by position with
                                        // ElementAt. When an entry is dropped, both the count and
                                        // the index are decremented, so the entry that moved into
                                        // that position is looked at next. Example: entries A with
                                        // no file name and B with an existing file. At index 0, A
                                        // is removed, the count drops to 1 and the index goes back
                                        // to 0, so B is processed at index 0.
                                        for (int a = 0; a < artCustFieldsCount; a++) {

                                            if (!string.IsNullOrEmpty(dicArtCustFieldsFile.ElementAt(a).Value)) {
                                                // A file value is looked up under the portal home
                                                // directory, at a path built from a resource prefix,
                                                // the article ID, a separator and the stored name.
                                                // Only files found on disk are zipped and described;
                                                // the others are dropped from the dictionary.
                                                var oldStyleFilePath = PortalSettings.HomeDirectory + ResourceTable.Values.Get(58472)
                                                    + articleId + ResourceTable.Values.Get(16744) + dicArtCustFieldsFile.ElementAt(a).Value;
                                                var serverMap = Server.MapPath(oldStyleFilePath);

                                                if (System.IO.File.Exists(serverMap)) {
                                                    if (cbCreateZipFile.Checked) {
                                                        FileSystemUtils.AddToZip(ref zipStream, serverMap, dicArtCustFieldsFile.ElementAt(a).Value, (ResourceTable.Values.Get(58516) + articleId.ToString() + ResourceTable.Values.Get(22542)));
                                                    }
                                                    // Each found file adds four raw lines: its field
                                                    // key, its absolute URL, its path with the
                                                    // application prefix removed, and a closer.
                                                    artCustFieldsSb.AppendLine(ResourceTable.Values.Get(58566) + dicArtCustFieldsFile.ElementAt(a).Key + ResourceTable.Values.Get(58594));
                                                    artCustFieldsSb.AppendLine(ResourceTable.Values.Get(58602) + new Uri(Request.Url, oldStyleFilePath).AbsoluteUri + ResourceTable.Values.Get(58652));

                                                    // remove subdirectory if it exists
                                                    if (!string.IsNullOrEmpty(subFolderApplicationPath) && oldStyleFilePath.StartsWith(subFolderApplicationPath)) {
                                                        oldStyleFilePath = oldStyleFilePath.Replace(subFolderApplicationPath, string.Empty);
                                                    }

                                                    artCustFieldsSb.AppendLine(ResourceTable.Values.Get(58692) + oldStyleFilePath + ResourceTable.Values.Get(58742));
                                                    artCustFieldsSb.AppendLine(ResourceTable.Values.Get(58782));
                                                }
                                                else {
                                                    dicArtCustFieldsFile.Remove(dicArtCustFieldsFile.ElementAt(a).Key);
                                                    artCustFieldsCount--;
                                                    a--;
                                                }
                                            }
                                            else {
                                                dicArtCustFieldsFile.Remove(dicArtCustFieldsFile.ElementAt(a).Key);
                                                artCustFieldsCount--;
                                                a--;
                                            }
                                        }

                                        // The opener was appended before the loop, but the builder
                                        // is written only if at least one file survived. An
                                        // article whose file fields all lack files writes no block
                                        // at all.
                                        if (dicArtCustFieldsFile.Count > 0) {
                                            artCustFieldsSb.AppendLine(ResourceTable.Values.Get(58800));
                                            xmlWriter.WriteRaw(artCustFieldsSb.ToString());
                                        }
                                    }
                                }

                                xmlWriter.WriteRaw(taxonomiesData);
                                xmlWriter.WriteRaw(contentBlocksData);
                                xmlWriter.WriteRaw(pageBreaksData);

                                // After the row and custom fields come, in this order: documents
                                // table, links table, event, map, gallery items, gallery settings
                                // and custom field table. Each empty one is left out.
                                if (!string.IsNullOrEmpty(tmpDocsLinksStr)) {
                                    xmlWriter.WriteRaw(tmpDocsLinksStr);
                                }
                                if (!string.IsNullOrEmpty(tmpLinksStr)) {
                                    xmlWriter.WriteRaw(tmpLinksStr);
                                }
                                if (!string.IsNullOrEmpty(evtXmlStr)) {
                                    xmlWriter.WriteRaw(evtXmlStr);
                                }
                                if (!string.IsNullOrEmpty(GoogleMapStr)) {
                                    xmlWriter.WriteRaw(GoogleMapStr);
                                }
                                if (galsb.Length > 0) {
                                    xmlWriter.WriteRaw(galsb.ToString());
                                }
                                if (!string.IsNullOrEmpty(galSettingsStr)) {
                                    // Gallery settings are the one section given raw wrapper
                                    // strings of their own here, around the serialized settings.
                                    xmlWriter.WriteRaw(ResourceTable.Values.Get(58854) + galSettingsStr + ResourceTable.Values.Get(58906));
                                }
                                if (!string.IsNullOrEmpty(custFieldsStr)) {
                                    xmlWriter.WriteRaw(custFieldsStr);
                                }
                            } catch (Exception ex) {
                                // A failure anywhere in the article body is logged as a message
                                // naming the article ID and the exception text, with the current
                                // user and module, instead of through LogException. The loop then
                                // writes the closer and moves on to the next row.
                                DataAccess.LogMessage(ResourceTable.Values.Get(58960) + articleId + ResourceTable.Values.Get(59014) + ex.Message, ResourceTable.Values.Get(59048), UserId, ModuleId, this.PortalSettings);
                            }
                        } catch (System.Threading.ThreadAbortException) {
                            // A ThreadAbortException, as raised by Response.End or Redirect, would
                            // otherwise be rethrown at the end of the catch. ResetAbort cancels
                            // the abort, so the export carries on with the next article.
                            System.Threading.Thread.ResetAbort();
                        }

                        // The closer sits outside the tries, so every started article entry is
                        // closed even when its content failed.
                        xmlWriter.WriteRaw(ResourceTable.Values.Get(59088));
                    }

                    // Paired with the raw string written just before the article loop.
                    xmlWriter.WriteRaw(ResourceTable.Values.Get(59120));

                    // WriteEndElement closes the root element opened at the start. Close then
                    // flushes the XML to disk before the zip is finished.
                    xmlWriter.WriteEndElement();
                    xmlWriter.Close();

                    // The zip is finished only when it was created. Finish writes the archive's
                    // central directory, and Close releases the underlying file.
                    if (cbCreateZipFile.Checked == true) {
                        zipStream.Finish();
                        zipStream.Close();
                    }
                }

                // The success message is set only after both files are closed. Any exception
                // before this point skips it and goes to the outer catch.
                lblExportInfoMessage.Text = ResourceTable.Values.Get(59166);
                lblExportInfoMessage.CssClass = ResourceTable.Values.Get(27170);

                lblExportXMLMessage.Text = ResourceTable.Values.Get(59258);
                hlExportXMLMessage.Visible = true;
                // Download links use the same ControlPath-based root as the document addresses,
                // plus the portal ID and the chosen file name, including any number added by the
                // collision loop.
                hlExportXMLMessage.NavigateUrl = ControlPath.Replace(ResourceTable.Values.Get(11110), "") + ResourceTable.Values.Get(59296) + PortalId +
                    ResourceTable.Values.Get(59354) + fileName + ResourceTable.Values.Get(59370);

                // The zip link is set and shown only when a zip was made; otherwise its Visible
                // value is left as it was.
                if (cbCreateZipFile.Checked == true) {
                    lblExportZipMessage.Text = ResourceTable.Values.Get(59398);
                    hlDownloadZipFile.Visible = true;
                    hlDownloadZipFile.NavigateUrl = ControlPath.Replace(ResourceTable.Values.Get(11110), "") + ResourceTable.Values.Get(59296) + PortalId + 
                        ResourceTable.Values.Get(59354) + zipFileName + ResourceTable.Values.Get(59370);
                }

                // BindImportFiles runs last, after the new files exist on disk.
                BindImportFiles();
            } catch (Exception ex) {
                // Anything no inner catch handled ends here and is only logged. No message is put
                // on the label, so it keeps whatever it showed before.
                DataAccess.LogException(ex, ResourceTable.Values.Get(59436), 1, this.PortalSettings);
            }
        }

        /// <summary>
        /// Returns whether filePath, once made absolute, lies under folderPath. The folder is
        /// normalized, any trailing separator is trimmed and exactly one is added back, and the
        /// test is a case-insensitive prefix match. Example: for folder C:\a\exports the base
        /// becomes C:\a\exports\, so C:\a\exports\news.x passes, while C:\a\exports2\news.x fails
        /// because the trailing separator is part of the prefix.
        /// </summary>
        private static bool IsInsideFolder(string folderPath, string filePath) {
            string basePath = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(filePath).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
