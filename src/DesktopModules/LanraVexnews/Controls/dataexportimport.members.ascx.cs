/*
 * Code-behind for a news admin control that imports and exports article data, holding its page
 * controls and module and portal settings. It checks and normalizes locale codes such as "en-US"
 * and turns a valid one into an ArticleLocalization. It fills a drop-down with the XML files in
 * the portal's import folder, newest name first, and enables or disables the import controls
 * depending on whether any files exist. It also builds a flat, indented list of the portal's news
 * categories by walking the category tree depth-first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

using ICSharpCode.SharpZipLib.Zip;

using DotNetNuke.Common.Utilities;
using DotNetNuke.Entities.Modules.Actions;
using DotNetNuke.Security;
using DotNetNuke.Services.Exceptions;
using DotNetNuke.Services.FileSystem;

using EvriRen.Modules.LanraVexNews;
using EvriRen.Modules.LanraVexNews.Articles;
using EvriRen.Modules.LanraVexNews.Categories;
using EvriRen.Modules.LanraVexNews.Common.Settings;
using EvriRen.Modules.LanraVexNews.Users;

namespace EvriRen.Modules.LanraVexNews.Controls
{
    public partial class ExcelDataImport : EvriRen.Modules.LanraVexnews.Library.AdminModuleBase
    {
        #region controls

        protected Literal liTopAdminNavigation;
        protected Literal liAdminNavigation;
        protected Panel tblImportUploadHeader;
        protected Panel tblImportFromExcelHeader;
        protected RadioButtonList rblImportModeSelect;
        protected HtmlTable tblImportModeSelect;
        protected DropDownList ddlImportXMLFile;
        protected Button btnDeleteExistingXML;
        protected Button btnDownloadExistingXML;
        protected Button btnDownloadExistingZIP;
        protected HtmlTable tblImportExistingFile;
        protected DropDownList ddlArticlesCategorySelect;
        protected CheckBox cbImportToExistingCategory;
        protected DropDownList ddlRoles;
        protected DropDownList ddlAuthors;
        protected HtmlTable tblSelectAuthorAdCategory;
        protected FileUpload fuXMLFileUpload;
        protected FileUpload fuZipFileUpload;
        protected Button btnXMLFileUpload;
        protected HtmlGenericControl tblUplaodXMLFile;
        protected UpdateProgress upImportOverlay;
        protected Button btnImportFromExistingXML;
        protected HtmlGenericControl tblImportFromExistingFile;
        protected FileUpload fuExcelFileUpload;
        protected Button btnExcelFileUpload;
        protected HtmlGenericControl tblUploadExcelFile;
        protected Button btnImportIntoNews;
        protected Button btnCancelImport;
        protected Label lblColumnsToImportTitle;
        protected Literal ltColumnsToImport;
        protected HtmlTableRow trExcelScanMessage;
        protected HtmlTable tblImport;
        protected Label lblImportMainMessage;
        protected HtmlGenericControl tblImportResults;
        protected UpdatePanel upImport;
        protected UpdateProgress upExportOverlay;
        protected Label lblExportFileName;
        protected TextBox tbExportFileName;
        protected Label lblCreateZipWithData;
        protected CheckBox cbCreateZipFile;
        protected Label lblExportAllCategories;
        protected CheckBox cbAutoAddCatChilds;
        protected CheckBox cbExportAllCategories;
        protected PlaceHolder phDinamicTreeView;
        protected CustomValidator cvCategoriesTreeview;
        protected HtmlTable tblSelectCategories;
        protected Label lblLimitPublishDate;
        protected CheckBox cbLimitPublishDate;
        protected TextBox tbSearchFromDate;
        protected HtmlGenericControl datePickerSearchFromDate;
        protected TextBox tbSearchToDate;
        protected HtmlGenericControl datePickerSearchToDate;
        protected Button btnExportToXMLFile;
        protected Label lblExportInfoMessage;
        protected Label lblExportXMLMessage;
        protected HyperLink hlExportXMLMessage;
        protected Label lblExportZipMessage;
        protected HyperLink hlDownloadZipFile;
        protected UpdatePanel upExportData;
        protected Panel pnlMain;
        protected HiddenField hfUploadedFile;

        #endregion

        #region internal variables

        private Int32? pendingArticleId;
        private CategoryTreeView categoryTree;
        protected String TopTitle;
        protected String ImportXMLfile;
        protected String ImportdatafromExcel;
        protected String ExportdatatoXMLfile;
        protected String DownloadExcelExampleFile;
        private SettingsController.NewsModuleSettings moduleSettings;
        private SettingsController.NewsPortalSettings newsPortalSettingsValue;

        private SettingsController.NewsModuleSettings GetModuleSettings()
        {
            return moduleSettings;
        }

        private void SetModuleSettings(SettingsController.NewsModuleSettings value)
        {
            moduleSettings = value;
        }

        private SettingsController.NewsPortalSettings NewsPortalSettings
        {
            get
            {
                return newsPortalSettingsValue;
            }
            set
            {
                newsPortalSettingsValue = value;
            }
        }

        /// <summary>
        /// Hides the inherited Profile and casts the request's profile to DefaultProfile; the cast
        /// throws InvalidCastException if the runtime profile is of another type.
        /// </summary>
        protected new System.Web.Profile.DefaultProfile Profile
        {
            get
            {
                return (System.Web.Profile.DefaultProfile)Context.Profile;
            }
        }

        /// <summary>
        /// Hides the inherited member with a typed cast of the running application instance, so it
        /// throws if that instance is not of the generated global_asax type.
        /// </summary>
        protected new ASP.global_asax ApplicationInstance
        {
            get
            {
                return (ASP.global_asax)Context.ApplicationInstance;
            }
        }
        #endregion

        /// <summary>
        /// Returns true only for a code of at least two hyphen-separated parts that, once
        /// normalized, names a .NET specific culture; a code with no hyphen returns false, and a
        /// null code throws on Contains.
        /// </summary>
        private Boolean IsValidLocale(ref String localeCode)
        {
            if (localeCode.Contains("-"))
            {
                var sa = localeCode.Split("-".ToCharArray());
                if (sa.Length > 1)
                {
                    // Rewrites the caller's string before validation, so "EN-us" becomes "en-US"
                    // even if the result is then rejected; any third part is dropped, so "en-US-x"
                    // becomes "en-US".
                    localeCode = sa[0].ToLowerInvariant() + "-" + sa[1].ToUpperInvariant();
                    // A ref parameter cannot be captured by a lambda, so the normalized value is
                    // copied into a local for the Any predicate.
                    var code = localeCode;
                    return System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures).Any(x => x.Name == code);
                }
                else
                    return false;
            }
            return false;
        }

        /// <summary>
        /// The CultureInfo constructor throws for an unknown culture name, so callers should pass a
        /// code already accepted by IsValidLocale; Name gives the canonical form and NativeName the
        /// culture's own display name.
        /// </summary>
        private ArticleLocalization CreateArticleLocalization(String c)
        {
            var cultureInfo = new System.Globalization.CultureInfo(c);
            return new ArticleLocalization { LocaleCode = cultureInfo.Name, LocaleString = cultureInfo.NativeName };
        }

        #region ImportData

        /// <summary>
        /// Lists the import folder's XML files in the drop-down, using each file name as both text
        /// and value, and sets whether the import button and list can be used.
        /// </summary>
        void BindImportFiles()
        {
            List<ListItem> listXmlFiles = new List<ListItem>();
            // The folder is the portal home directory plus the module's import subfolder; if it
            // does not exist, the list stays empty and the controls are disabled.
            DirectoryInfo locInfo = new DirectoryInfo(Server.MapPath(PortalSettings.HomeDirectory + SettingsController.NewsModuleSettings.importArtDirectory));
            if (locInfo.Exists)
            {
                FileInfo[] files = locInfo.GetFiles("*.xml");
                foreach (FileInfo file in files)
                    listXmlFiles.Add(new ListItem(file.Name, file.Name));
            }
            // Items are cleared first so that repeated calls, for example after an upload or a
            // delete, do not leave stale or duplicate entries.
            ddlImportXMLFile.Items.Clear();
            if (listXmlFiles.Count == 0)
            {
                btnImportFromExistingXML.Enabled = false;
                ddlImportXMLFile.Enabled = false;
            }
            else
            {
                btnImportFromExistingXML.Enabled = true;
                ddlImportXMLFile.Enabled = true;
                // Comparing b to a sorts in descending order with a culture-sensitive string
                // comparison, so "2024.xml" is listed before "2023.xml" and the first item is the
                // highest name.
                listXmlFiles.Sort(new Comparison<ListItem>((ListItem a, ListItem b) => b.Text.CompareTo(a.Text)));
                ddlImportXMLFile.DataSource = listXmlFiles;
                ddlImportXMLFile.DataTextField = "Text";
                ddlImportXMLFile.DataValueField = "Value";
                ddlImportXMLFile.DataBind();
                // Calls the selection handler directly with null sender and arguments, so it runs
                // for the item that is now selected after binding.
                ddlImportXMLFile_SelectedIndexChanged(null, null);
            }
        }

        /// <summary>
        /// Appends the children of CatID, and recursively each child's descendants, to the shared
        /// list in depth-first order; all recursion levels add to the same ArrayList the caller
        /// passed in.
        /// </summary>
        void BuildCategoryItems(int CatID, ref ArrayList catCollection)
        {
            var categoryList = CategoryDB.GetNewsCategoriesByParent(PortalId, CatID);
            foreach (var cat in categoryList)
            {
                int j = 0;
                string s = string.Empty;

                // Adds one "&nbsp; &nbsp; " prefix per level, so a Level 2 category appears after
                // two indents and a Level 0 category has none; the text value is the name and the
                // item value is the CategoryID.
                for (int i = 0; i < cat.Level; i++)
                {
                    if (j == 0) s = "";
                    s += "&nbsp; &nbsp; ";
                    j++;
                }

                catCollection.Add(new ListItem(s + cat.CategoryName, cat.CategoryID.ToString()));
                // Recursion goes one level deeper only when the category has children, and it
                // stops at leaf categories.
                if (CategoryDB.GetNewsCategoriesByParent(PortalId, cat.CategoryID).Count > 0)
                {
                    BuildCategoryItems(cat.CategoryID, ref catCollection);
                }
            }
        }

        #endregion
    }
}
