<%-- Host example: stands in for the DotNetNuke page that hosts the module. It sets up what DNN would have (portal 0,
     its roles and users, the current user from ?user=, default 1 = host) and loads the module's control. --%>
<%@ Page Language="C#" %>
<%@ Import Namespace="DotNetNuke.Entities.Modules" %>
<%@ Import Namespace="DotNetNuke.Entities.Portals" %>
<%@ Import Namespace="DotNetNuke.Entities.Users" %>
<%@ Import Namespace="DotNetNuke.Security.Roles" %>
<script runat="server">
    static UserInfo NewUser(int id, string name, bool host, params string[] roles)
    {
        return new UserInfo { UserID = id, PortalID = host ? -1 : 0, Username = name, IsSuperUser = host,
            DisplayName = char.ToUpper(name[0]) + name.Substring(1), Email = name + "@example.com", Roles = new System.Collections.Generic.List<string>(roles) };
    }

    protected void Page_Init(object sender, EventArgs e)
    {
        PortalSettings.Register(new PortalSettings { PortalId = 0, HomeDirectory = "/Portals/0/",
            AdministratorRoleName = "Administrators", DefaultLanguage = "en-US", TimeZone = TimeZoneInfo.Utc });
        PortalSettings.Current = new PortalSettings(0);

        RoleController.AddRole(new RoleInfo { RoleID = 1, PortalID = 0, RoleName = "Administrators" });
        RoleController.AddRole(new RoleInfo { RoleID = 2, PortalID = 0, RoleName = "Registered Users" });
        RoleController.AddRole(new RoleInfo { RoleID = 3, PortalID = 0, RoleName = "Editors" });
        UserController.AddUser(NewUser(1, "host", true));
        UserController.AddUser(NewUser(2, "admin", false, "Administrators", "Registered Users"));
        UserController.AddUser(NewUser(3, "editor", false, "Editors", "Registered Users"));
        UserController.AddUser(NewUser(4, "jane", false, "Registered Users"));

        int userId;
        if (!int.TryParse(Request.QueryString["user"], out userId)) userId = 1;
        // DNN's anonymous visitor is a UserInfo with UserID -1.
        UserController.SetCurrentUser(new UserController().GetUser(0, userId) ?? new UserInfo { UserID = -1, PortalID = 0 });

        var module = (PortalModuleBase)LoadControl("~/DesktopModules/LanraVexnews/Controls/dataexportimport.ascx");
        module.ID = "ctr1";
        module.ModuleConfiguration = new ModuleInfo { ModuleID = 1, TabID = 1, PortalID = 0,
            DesktopModule = new DesktopModuleInfo { ModuleName = "LanraVexNews", Version = "1.0.0" } };
        phModule.Controls.Add(module);
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>LanraVexNews</title>
</head>
<body>
    <form id="Form1" runat="server">
        <asp:ScriptManager ID="ScriptManager" runat="server" />
        <asp:PlaceHolder ID="phModule" runat="server" />
    </form>
</body>
</html>
