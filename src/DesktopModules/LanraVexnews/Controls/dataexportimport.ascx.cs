/*
 * Runs an admin page for moving news data in and out of a portal: it uploads an XML file (plus an
 * optional zip) into the portal's import directory, checks which OLE DB provider can open an Excel
 * file, and fills the category and role lists the import choices use. Page_Init hooks a handler
 * into the AppDomain's assembly resolution and builds the category tree, and Page_Unload unhooks
 * the handler. Page_Load loads settings, runs a query-string mode on the first request and keeps
 * the import panel for superusers and administrators. The hidden field hfUploadedFile carries the
 * uploaded file name across postbacks for selection and deletion.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Text;
using System.Data;
using System.IO;
using System.Collections;
using System.Text.RegularExpressions;
using System.Data.OleDb;
using System.Reflection;
using System.Threading;

using DotNetNuke;
using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security;
using DotNetNuke.Security.Permissions;
using DotNetNuke.Services.Localization;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Security.Roles;

using EvriRen.Utils.WebUtility;
using EvriRen.Utils.Xml;
using EvriRen.Modules.LanraVexnews.Library;
using EvriRen.Modules.LanraVexNews.Components;
using EvriRen.Modules.LanraVexNews.Categories;
using EvriRen.Modules.LanraVexNews.Common.Settings;
using EvriRen.Modules.LanraVexNews.Export2Excell;
using EvriRen.Modules.LanraVexNews.FrameworkHelpers;
#endregion

namespace EvriRen.Modules.LanraVexNews.Controls
{
    public partial class ExcelDataImport : AdminModuleBase
    {
        #region Excel functions

        /// <summary>
        /// Sets isExcel2007 if the ACE connection string, formatted with the file path, opens. It
        /// tries the Jet string only when that fails, setting isExcel2000 on success. Any exception
        /// is swallowed, so both flags stay at their incoming values when neither provider can open
        /// the file. Callers must initialise the flags, usually to false, because a flag already
        /// true is never reset.
        /// </summary>
        private void TryExcelConnections(string pathToFile, ref bool isExcel2000, ref bool isExcel2007)
        {
            try
            {
                string connectionString = Constants.CONNSTRING_ACEOLEDB;
                connectionString = string.Format(connectionString, pathToFile);
                OleDbConnection connection = new OleDbConnection(connectionString);
                connection.Open();
                isExcel2007 = true;
                connection.Close();
            }
            catch
            {
            }
            if (!isExcel2007)
            {
                try
                {
                    string connectionString = Constants.CONNSTRING_JET_OLEDB;
                    connectionString = string.Format(connectionString, pathToFile);
                    OleDbConnection cn = new OleDbConnection(connectionString);
                    cn.Open();
                    isExcel2000 = true;
                    cn.Close();
                }
                catch
                {
                }
            }
        }

        #endregion

        #region Private Functions

        /// <summary>
        /// Builds the physical path from the portal home directory, the import directory and only
        /// the file-name part of the hidden field. It then clears the field so later postbacks no
        /// longer point at the removed file.
        /// </summary>
        private void DeleteUploadedFile()
        {
            FileHelper.DeleteFile(Server.MapPath(PortalSettings.HomeDirectory + SettingsController.NewsModuleSettings.importArtDirectory + Path.GetFileName(hfUploadedFile.Value)));
            hfUploadedFile.Value = string.Empty;
        }

        /// <summary>
        /// Ignores which assembly was requested and returns the first loaded assembly whose full
        /// name contains "app_subcode", compared in lower case. Returning null lets the runtime's
        /// normal resolution failure go ahead.
        /// </summary>
        private Assembly ResolveAssembly(object sender, System.ResolveEventArgs args)
        {

            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (Assembly assembly in assemblies)
            {
                if (assembly.FullName.ToLower().Contains("app_subcode"))
                {
                    return assembly;
                }
            }
            return null;
        }

        #endregion  //Private Functions

        #region Event Handlers

        protected void Page_Init()
        {
            // The handler is attached on every request and taken off in Page_Unload. That stops
            // handlers piling up on the shared AppDomain across requests.
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve += new ResolveEventHandler(ResolveAssembly);

            categoryTree = new CategoryTreeView(PortalId, ModuleId, phDinamicTreeView);
            categoryTree.Create(null, TreeViewDDLSelect.Search_CategorySelect, true, null);
        }

        protected void Page_Unload(object sender, System.EventArgs e)
        {
            // A new delegate over the same instance and method compares equal to the one added in
            // Page_Init, so this removes that handler.
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(ResolveAssembly);
        }

        protected void Page_Load(object sender, System.EventArgs e)
        {
            try
            {
                SettingsController objSettings = new SettingsController();
                NewsPortalSettings = objSettings.GetPortalSettings(PortalId);
                SetModuleSettings(objSettings.GetModuleSettings(NewsPortalSettings, ModuleId));

                // Strips the control folder from the resource path before resolving it against the
                // module's custom resx folder.
                LocalResourceFile = LocalResourceFile.Replace("/DesktopModules/LanraVexnews/Controls/", "");
                LocalResourceFile = LocalizationHelper.GetResxFile(LocalResourceFile, GetModuleSettings().CustomResxFolder);

                bool useNoSkin = NewsPortalSettings != null ? NewsPortalSettings.UseAdminNoSkinUrl : false;
                liAdminNavigation.Text = GetExportImportMainNavigation(Request, useNoSkin);

                // Runs only on the first GET. A mode such as "XmlExport" is lower-cased and runs
                // the matching button handler with null sender and args, so the page opens
                // straight on that view. Unknown modes do nothing.
                if (!IsPostBack && Request.QueryString["mode"] != null)
                    switch (Request.QueryString["mode"].ToLower())
                    {
                        case "xmlexport":
                            lbExport_Click(null, null);
                            break;
                        case "importxml":
                            lbImport_Click(null, null);
                            break;
                        case "importdataexcel":
                            lbImportFromExcel_Click(null, null);
                            break;
                    }

                // The timeout is in seconds, so 36000 allows ten hours for a long upload or import
                // postback.
                ScriptManager.GetCurrent(this.Page).AsyncPostBackTimeout = 36000; // upload file HTTPRuntime request will be aborted without that line 

                TopTitle = Localization.GetString("TopTitle", LocalResourceFile);
                ImportXMLfile = Localization.GetString("ImportXMLfile", LocalResourceFile);
                ImportdatafromExcel = Localization.GetString("ImportdatafromExcel", LocalResourceFile);
                ExportdatatoXMLfile = Localization.GetString("ExportdatatoXMLfile", LocalResourceFile);
                DownloadExcelExampleFile = Localization.GetString("DownloadExcelExampleFile", LocalResourceFile);

                // Everyone else gets the page with pnlMain hidden and no list binding.
                if (UserInfo.IsSuperUser || UserInfo.IsInRole(PortalSettings.AdministratorRoleName))
                {
                    #region import/export preparing

                    if (!IsPostBack)
                    {
                        // Each top-level category (parent 0) goes into the list, followed directly
                        // by what BuildCategoryItems appends to the same list through the ref
                        // parameter. The dropdown order therefore keeps each branch together.
                        ArrayList cats = new ArrayList();
                        List<CategoryShort> baseCats = CategoryDB.GetNewsCategoriesByParent(PortalId, 0);
                        foreach (CategoryShort baseCat in baseCats)
                        {
                            cats.Add(new ListItem(baseCat.CategoryName, baseCat.CategoryID.ToString()));
                            BuildCategoryItems(baseCat.CategoryID, ref cats);
                        }

                        // With no categories, the dropdown keeps its existing markup items rather
                        // than being cleared.
                        if (cats.Count > 0)
                        {
                            ddlArticlesCategorySelect.Items.Clear();
                            ddlArticlesCategorySelect.DataSource = cats;
                            ddlArticlesCategorySelect.DataTextField = Constants.SHORT_NAME_TEXT;
                            ddlArticlesCategorySelect.DataValueField = Constants.SHORT_VALUE_TEXT;
                            ddlArticlesCategorySelect.DataBind();
                        }

                        UserController uc = new UserController();
                        ddlAuthors.Visible = true;

                        ddlRoles.Visible = true;
                        RoleController objRoleCtl = new RoleController();
                        ArrayList Roles = objRoleCtl.GetPortalRoles(PortalId);
                        foreach (DotNetNuke.Security.Roles.RoleInfo ri in Roles)
                        {
                            ListItem tempItem = new ListItem();
                            tempItem.Text = ri.RoleName;
                            tempItem.Value = ri.RoleID.ToString();
                            ddlRoles.Items.Add(tempItem);
                        }

                        // Called directly so controls that depend on the role selection are filled
                        // for the first role before the user changes anything.
                        ddlRoles_SelectedIndexChanged(sender, e);

                        BindImportFiles();
                    }

                    #endregion export/import preparing
                }
                else
                {
                    pnlMain.Visible = false;
                }
            }
            catch (Exception exception)
            {
                // Any failure while loading is logged rather than rethrown, so the control still
                // renders, possibly with partly filled lists.
                DataAccess.LogException(exception, "Page_Load", UserId, PortalSettings);
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            ResourceManager rm = new ResourceManager(Page);
            rm.RegisterStyleSheet(adminbuttons);
            rm.RegisterStyleSheet("/DesktopModules/LanraVexnews/Controls/stylesheet/dataexportimport.css");
            edsJquery.loadEdsJquery(Page, _ControlPath.ToLower().Replace("/desktopmodules/lanravexnews/controls/", ""), "3.0.5");
            rm.RegisterScript("/DesktopModules/LanraVexnews/Controls/javascript/data_export_import.js");
            rm.RegisterScript("/DesktopModules/LanraVexnews/Scripts/jquery-ui/js/jquery-ui-1.10.4.datepicker.css");
            rm.RegisterScript(Settings.resourcesLocation + "css/ddltreeview.css");


            string language = null;
            // Passes a culture to the date picker only when the thread culture differs from the
            // portal default and the portal has more than one locale. For example, default
            // "en-US", culture "de-DE" and two locales give "de-DE". With a single locale,
            // language stays null.
            if (PortalSettings.DefaultLanguage != Thread.CurrentThread.CurrentCulture.Name &&
                new DotNetNuke.Services.Localization.LocaleController().GetLocales(PortalId).Count > 1)
            {
                language = Thread.CurrentThread.CurrentCulture.Name;
            }

            // The second argument is false only when the portal default language is "nl" in any
            // casing.
            rm.LoadBootstrapDateTimePicker(language, PortalSettings.DefaultLanguage.ToLower() != "nl");

            liTopAdminNavigation.Text = AdminButtons.AdminTopButtons.GenerateHTML(PortalSettings, ModuleId,
                TabId, UserInfo, true, true, false, string.Empty, Regex.Replace(_ControlPath, "/DesktopModules/LanraVexnews/Controls/", "", RegexOptions.IgnoreCase),
            NewsPortalSettings.UseAdminNoSkinUrl, GetModuleSettings().CustomResxFolder);
        }

        protected void btnXMLFileUpload_Click(object sender, System.EventArgs e)
        {
            string dest = PortalSettings.HomeDirectory + SettingsController.NewsModuleSettings.importArtDirectory;

            // The import directory is created on demand so SaveAs below has a target folder.
            if (!Directory.Exists(Server.MapPath(dest)))
            {
                Directory.CreateDirectory(Server.MapPath(dest));
            }

            lblImportMainMessage.Text = String.Empty;
            tblImport.Visible = false;

            if (fuXMLFileUpload.HasFile)
            {
                string sExt = Path.GetExtension(fuXMLFileUpload.FileName);
                // The extension check ignores case, so "C:\docs\News.XML" passes. Path.GetFileName
                // drops the client path, and it is saved as "News.XML" in the import directory,
                // replacing any file of that name.
                if (sExt.ToLower() == ".xml")
                {
                    fuXMLFileUpload.SaveAs(Server.MapPath(dest + Path.GetFileName(fuXMLFileUpload.PostedFile.FileName)));
                    hfUploadedFile.Value = Path.GetFileName(fuXMLFileUpload.PostedFile.FileName);
                    // The zip is saved only alongside an accepted XML file and only with a .zip
                    // extension. Otherwise it is skipped silently.
                    if (fuZipFileUpload.HasFile && Path.GetExtension(fuZipFileUpload.FileName).ToLower() == ".zip")
                    {
                        fuZipFileUpload.SaveAs(Server.MapPath(dest + Path.GetFileName(fuZipFileUpload.PostedFile.FileName)));
                        
                    }

                    // The list is rebound before selection so the new file exists as an item. The
                    // selection and mode handlers are then called by hand, because setting values
                    // in code does not raise their events.
                    BindImportFiles();
                    ddlImportXMLFile.SelectedValue = hfUploadedFile.Value;
                    ddlImportXMLFile_SelectedIndexChanged(null, null);
                    rblImportModeSelect.SelectedValue = "importxml";
                    rblImportModeSelect_SelectedIndexChanged(null, null);
                }
                else
                {
                    // The message text is the bare key rather than a localised string.
                    lblImportMainMessage.Text = "IncorrectFileType";
                    lblImportMainMessage.CssClass = "NormalFail";
                }
            }
            else
            {
                lblImportMainMessage.Text = "NoFileSelected";
                lblImportMainMessage.CssClass = "NormalFail";
            }
        }

        #endregion  //Event Handlers
    }
}
