// Stand-in for DotNetNuke (the host program): texts read from a control's .resx file, and the portal's languages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Xml.Linq;

namespace DotNetNuke.Services.Localization
{
    public static class Localization
    {
        // Reads key + ".Text" (or the key itself when it has a dot) from resourceFile + ".resx"; null when absent.
        public static string GetString(string key, string resourceFile)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(resourceFile)) return null;
            if (key.IndexOf('.') < 1) key += ".Text";
            string path = resourceFile.EndsWith(".resx", StringComparison.OrdinalIgnoreCase) ? resourceFile : resourceFile + ".resx";
            try
            {
                string file = HttpContext.Current != null ? HttpContext.Current.Server.MapPath(path) : HostingEnvironment.MapPath(path);
                if (file == null || !File.Exists(file)) return null;
                return XDocument.Load(file).Root.Elements("data")
                    .Where(d => (string)d.Attribute("name") == key)
                    .Select(d => (string)d.Element("value")).FirstOrDefault();
            }
            catch (HttpException) { return null; }
            catch (ArgumentException) { return null; }
        }
    }

    public class Locale
    {
        public string Code { get; set; }
    }

    public class LocaleController
    {
        public Dictionary<string, Locale> GetLocales(int portalId) =>
            new Dictionary<string, Locale> { ["en-US"] = new Locale { Code = "en-US" } };
    }
}
