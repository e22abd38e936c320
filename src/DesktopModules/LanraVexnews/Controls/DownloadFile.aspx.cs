/*
 * A page that streams one file from a portal's import folder as an attachment. OnLoad builds the
 * folder from the portal's home directory and keeps only the file-name part of the File parameter.
 * It answers 404 unless PortalId parses, the resolved full path lies inside that folder, and the
 * file exists. The ContentType parameter is used unless it is empty or holds a line break. Render
 * writes nothing, so the transmitted file is the whole response body.
 */
using System;
using System.IO;
using System.Web.UI;
using DotNetNuke.Entities.Portals;

namespace EvriRen.Modules.LanraVexNews.Controls
{
    // Sends a file of a portal's import folder: DownloadFile.aspx?PortalId=0&File=name.xml&ContentType=text/xml
    public class DownloadFile : Page
    {
        protected override void OnLoad(EventArgs e)
        {
            int portalId;
            // GetFileName drops every directory part, so "../web.config" becomes "web.config", and
            // a missing parameter becomes an empty name that is refused below.
            string name = Path.GetFileName(Request.QueryString["File"] ?? string.Empty);
            string path = null;
            if (int.TryParse(Request.QueryString["PortalId"], out portalId) && name.Length > 0)
            {
                string folder = Path.GetFullPath(Server.MapPath(new PortalSettings(portalId).HomeDirectory + SettingsController.NewsModuleSettings.importArtDirectory));
                // The folder ends with exactly one separator, so the prefix test below cannot
                // match a sibling folder whose name only starts the same, such as Import2.
                folder = folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                path = Path.GetFullPath(Path.Combine(folder, name));
                // The full path is normalized before the case-insensitive prefix test. A path
                // outside the folder, or a file that does not exist, both lead to the same 404.
                if (!path.StartsWith(folder, StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
                {
                    path = null;
                }
            }
            if (path == null)
            {
                Response.StatusCode = 404;
                return;
            }
            string contentType = Request.QueryString["ContentType"];
            // A CR or LF would end the header early, so such values fall back to the generic
            // binary type, as does an empty value.
            if (string.IsNullOrEmpty(contentType) || contentType.IndexOfAny(new[] { '\r', '\n' }) >= 0)
            {
                contentType = "application/octet-stream";
            }
            Response.ContentType = contentType;
            // Double quotes are removed so the name cannot close the quoted filename value early.
            Response.AddHeader("Content-Disposition", "attachment; filename=\"" + Path.GetFileName(path).Replace("\"", "") + "\"");
            Response.TransmitFile(path);
        }

        // The file is the whole answer: the page itself renders nothing.
        protected override void Render(HtmlTextWriter writer)
        {
        }
    }
}
