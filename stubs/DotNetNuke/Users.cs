// Stand-in for DotNetNuke (the host program): users and roles in memory, the current user per request.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using DotNetNuke.Entities.Users;

namespace DotNetNuke.Entities.Users
{
    public class UserInfo
    {
        public int UserID { get; set; }
        public int PortalID { get; set; }
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public bool IsSuperUser { get; set; }
        public List<string> Roles { get; set; } = new List<string>();

        // As in DNN, a host (super) user is in every role.
        public bool IsInRole(string role) => IsSuperUser || Roles.Contains(role);
    }

    public class UserController
    {
        internal static readonly List<UserInfo> Users = new List<UserInfo>();

        public static void AddUser(UserInfo user)
        {
            lock (Users) { Users.RemoveAll(u => u.UserID == user.UserID); Users.Add(user); }
        }

        // Host users belong to no portal and are found from every portal.
        public UserInfo GetUser(int portalId, int userId)
        {
            lock (Users) return Users.FirstOrDefault(u => u.UserID == userId && (u.PortalID == portalId || u.IsSuperUser));
        }

        public static UserInfo GetUserByName(int portalId, string username)
        {
            lock (Users) return Users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase) && (u.PortalID == portalId || u.IsSuperUser));
        }

        /// <summary>
        /// Gives null when there is no request or no user was set for it, where DotNetNuke returns
        /// an empty UserInfo instead.
        /// </summary>
        public static UserInfo GetCurrentUserInfo() => HttpContext.Current?.Items["DNN.UserInfo"] as UserInfo;

        public static void SetCurrentUser(UserInfo user) => HttpContext.Current.Items["DNN.UserInfo"] = user;
    }
}

namespace DotNetNuke.Security.Roles
{
    public class RoleInfo
    {
        public int RoleID { get; set; }
        public int PortalID { get; set; }
        public string RoleName { get; set; }
    }

    public class RoleController
    {
        private static readonly List<RoleInfo> Roles = new List<RoleInfo>();

        public static void AddRole(RoleInfo role)
        {
            lock (Roles) { Roles.RemoveAll(r => r.RoleID == role.RoleID); Roles.Add(role); }
        }

        public ArrayList GetPortalRoles(int portalId)
        {
            lock (Roles) return new ArrayList(Roles.Where(r => r.PortalID == portalId).OrderBy(r => r.RoleID).ToList());
        }

        public ArrayList GetUsersByRoleName(int portalId, string roleName)
        {
            lock (UserController.Users)
                return new ArrayList(UserController.Users
                    .Where(u => u.PortalID == portalId && u.Roles.Contains(roleName)).OrderBy(u => u.UserID).ToList());
        }
    }
}
