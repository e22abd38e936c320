// Stand-in for DotNetNuke (the host program): the base class of a module's controls and the module's settings.
using System.IO;
using System.Web.UI;
using DotNetNuke.Entities.Portals;
using DotNetNuke.Entities.Users;

namespace DotNetNuke.Entities.Modules
{
    public class DesktopModuleInfo
    {
        public string ModuleName { get; set; }
        public string Version { get; set; }
    }

    public class ModuleInfo
    {
        public int ModuleID { get; set; }
        public int TabID { get; set; }
        public int PortalID { get; set; }
        public DesktopModuleInfo DesktopModule { get; set; }
    }

    public class PortalModuleBase : UserControl
    {
        private string localResourceFile;

        public ModuleInfo ModuleConfiguration { get; set; }
        public PortalSettings PortalSettings => PortalSettings.Current;
        public int PortalId => PortalSettings.PortalId;
        public int ModuleId => ModuleConfiguration == null ? -1 : ModuleConfiguration.ModuleID;
        public int TabId => ModuleConfiguration == null ? -1 : ModuleConfiguration.TabID;
        public UserInfo UserInfo => UserController.GetCurrentUserInfo();
        public int UserId => UserInfo == null ? -1 : UserInfo.UserID;
        public string ControlPath => TemplateSourceDirectory + "/";

        public string LocalResourceFile
        {
            get => localResourceFile ?? ControlPath + "App_LocalResources/" + Path.GetFileName(AppRelativeVirtualPath);
            set => localResourceFile = value;
        }

        // DNN: the user may edit this module; here host users and the portal's administrators.
        public bool IsEditable => UserInfo != null && UserInfo.IsInRole(PortalSettings.AdministratorRoleName);
    }
}
