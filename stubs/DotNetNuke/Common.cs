// Stand-in for DotNetNuke (the host program): host settings, links, zip helper, the site's global class, and the
// DotNetNuke namespaces that the module only names in `using` lines (a namespace of a referenced assembly exists
// only through a type in it, hence the internal markers).
using System.IO;
using System.Web;
using ICSharpCode.SharpZipLib.Zip;

namespace DotNetNuke.Entities.Host
{
    public static class Host
    {
        // DNN makes this GUID once at install time.
        public static string GUID => "6f1c2a7e-3b4d-4e5f-8a9b-0c1d2e3f4a5b";
        public static bool UseFriendlyUrls => false;
    }
}

namespace DotNetNuke.Common
{
    public static class Globals
    {
        public static string NavigateURL(int tabId) => "/Default.aspx?tabid=" + tabId;
    }
}

namespace DotNetNuke.Common.Utilities
{
    public static class FileSystemUtils
    {
        // Writes the file into the zip as folder/fileName.
        public static void AddToZip(ref ZipOutputStream zipFile, string filePath, string fileName, string folder)
        {
            string name = string.IsNullOrEmpty(folder) ? fileName : folder.TrimEnd('/', '\\') + "/" + fileName;
            using (FileStream fs = File.OpenRead(filePath))
            {
                zipFile.PutNextEntry(new ZipEntry(ZipEntry.CleanName(name)) { DateTime = File.GetLastWriteTime(filePath), Size = fs.Length });
                fs.CopyTo(zipFile);
                zipFile.CloseEntry();
            }
        }
    }
}

namespace ASP
{
    public class global_asax : HttpApplication { }
}

namespace DotNetNuke.Common.Lists { internal static class NamespaceMarker { } }
namespace DotNetNuke.Common.Utilities.Internal { internal static class NamespaceMarker { } }
namespace DotNetNuke.Entities.Content { internal static class NamespaceMarker { } }
namespace DotNetNuke.Entities.Content.Common { internal static class NamespaceMarker { } }
namespace DotNetNuke.Entities.Content.Taxonomy { internal static class NamespaceMarker { } }
namespace DotNetNuke.Entities.Modules.Actions { internal static class NamespaceMarker { } }
namespace DotNetNuke.Entities.Profile { internal static class NamespaceMarker { } }
namespace DotNetNuke.Entities.Tabs { internal static class NamespaceMarker { } }
namespace DotNetNuke.Framework { internal static class NamespaceMarker { } }
namespace DotNetNuke.Instrumentation { internal static class NamespaceMarker { } }
namespace DotNetNuke.Security { internal static class NamespaceMarker { } }
namespace DotNetNuke.Security.Membership { internal static class NamespaceMarker { } }
namespace DotNetNuke.Security.Permissions { internal static class NamespaceMarker { } }
namespace DotNetNuke.Services.Exceptions { internal static class NamespaceMarker { } }
namespace DotNetNuke.Services.FileSystem { internal static class NamespaceMarker { } }
namespace DotNetNuke.Services.Mail { internal static class NamespaceMarker { } }
namespace DotNetNuke.UI.UserControls { internal static class NamespaceMarker { } }
