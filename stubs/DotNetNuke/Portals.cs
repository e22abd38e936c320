// Stand-in for DotNetNuke (the host program): portal settings, registered by the host, current per request.
using System;
using System.Collections.Generic;
using System.Web;

namespace DotNetNuke.Entities.Portals
{
    public class PortalSettings
    {
        private static readonly Dictionary<int, PortalSettings> Portals = new Dictionary<int, PortalSettings>();

        public int PortalId { get; set; }
        public string HomeDirectory { get; set; }
        public string AdministratorRoleName { get; set; }
        public string DefaultLanguage { get; set; }
        public TimeZoneInfo TimeZone { get; set; }

        public PortalSettings() { }

        // A copy of the registered portal; before the host registered it, DNN's default home folder only.
        public PortalSettings(int portalId)
        {
            PortalSettings p;
            lock (Portals) Portals.TryGetValue(portalId, out p);
            PortalId = portalId;
            HomeDirectory = "/Portals/" + portalId + "/";
            if (p == null) return;
            HomeDirectory = p.HomeDirectory;
            AdministratorRoleName = p.AdministratorRoleName;
            DefaultLanguage = p.DefaultLanguage;
            TimeZone = p.TimeZone;
        }

        public static void Register(PortalSettings portal)
        {
            lock (Portals) Portals[portal.PortalId] = portal;
        }

        public static PortalSettings Current
        {
            get => HttpContext.Current?.Items["DNN.PortalSettings"] as PortalSettings;
            set => HttpContext.Current.Items["DNN.PortalSettings"] = value;
        }
    }
}
