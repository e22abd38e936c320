/*
 * Handles two postbacks of a data-import admin control: cancelling a pending upload and filling
 * the author list from a chosen role. Cancelling deletes the uploaded file named in a hidden
 * field, but only when its resolved path lies inside the portal's import folder, and then resets
 * the import UI. Picking a role rebuilds the author dropdown from that role's users, and the list
 * always starts with a "None" entry.
 */
using System;
using System.Web.UI.WebControls;
using System.IO;
using System.Collections;
using DotNetNuke.Entities.Users;
using DotNetNuke.Security.Roles;
using EvriRen.Modules.LanraVexnews.Library;

namespace EvriRen.Modules.LanraVexNews.Controls
{
    public partial class ExcelDataImport : AdminModuleBase
    {
        protected void btnCancelImport_Click(object sender, EventArgs e)
        {
            String uploaddir = PortalSettings.HomeDirectory + "LanraVexNews/Import/";
            String uploadFolder = Path.GetFullPath(Server.MapPath(uploaddir));
            // The trailing separator makes the prefix check below match whole folder names, so a
            // sibling folder such as "Import2" does not pass.
            if (!uploadFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                uploadFolder += Path.DirectorySeparatorChar;
            }
            // GetFullPath resolves any ".." in the hidden field value before the containment
            // check.
            String uploadedFilePath = Path.GetFullPath(Server.MapPath(uploaddir + hfUploadedFile.Value));
            bool isInUploadFolder = uploadedFilePath.StartsWith(uploadFolder, StringComparison.OrdinalIgnoreCase);

            // If the file is outside the folder or already gone, nothing is deleted and the UI is
            // left unchanged.
            if (isInUploadFolder && File.Exists(uploadedFilePath))
            {
                File.Delete(uploadedFilePath);

                lblImportMainMessage.Text = "Import has been cancelled";
                lblImportMainMessage.CssClass = "informational";
                hfUploadedFile.Value = String.Empty;
                tblImport.Visible = false;
                ltColumnsToImport.Text = String.Empty;
            }
        }
        protected void ddlRoles_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (ddlRoles.SelectedValue != "0")
            {
                ddlAuthors.Items.Clear();
                ddlAuthors.Items.Add(new ListItem("None", "0"));
                ArrayList roleUsers = new DotNetNuke.Security.Roles.RoleController().GetUsersByRoleName(PortalId, ddlRoles.SelectedItem.Text);
                foreach (UserInfo roleUser in roleUsers)
                {
                    ddlAuthors.Items.Add(new ListItem(roleUser.DisplayName, roleUser.UserID.ToString()));
                }
                // For the administrator role, the user with ID 1 is appended unless an item with
                // value "-1" is already in the list.
                if (ddlRoles.SelectedItem.Text == PortalSettings.AdministratorRoleName)
                {
                    bool AddAdmin = true;
                    for (int i = 0; i < ddlAuthors.Items.Count; i++)
                    {
                        if (ddlAuthors.Items[i].Value == "-1")
                        {
                            AddAdmin = false;
                        }
                    }
                    if (AddAdmin == true)
                    {
                        UserController oCtrlUser = new UserController();
                        UserInfo oDNNUser = oCtrlUser.GetUser(PortalId, 1);
                        oDNNUser.UserID = 1;

                        ddlAuthors.Items.Add(new ListItem(oDNNUser.DisplayName, oDNNUser.UserID.ToString()));
                    }
                }
            }
            else
            {
                ddlAuthors.Items.Clear();
                ddlAuthors.Items.Add(new ListItem("None", "0"));
            }
        }
    }
}
