/*
 * Adds link and script elements to a page's head, keyed in Page.Items so that each path is added
 * once per request even when several controls ask for it. Style sheets and scripts use different
 * key prefixes, so the same path can be registered once as each. The date-time picker loader
 * registers its style sheet, its script, an optional locale script and a startup script that sets
 * a global 24-hour flag. edsJquery wraps a jQuery script registration.
 */
using System.Web.UI;
using System.Web.UI.HtmlControls;

namespace EvriRen.Modules.LanraVexNews
{
    /// <summary>
    /// Adds the module's style sheets and scripts to the page head, each once.
    /// </summary>
    public class ResourceManager
    {
        private readonly Page page;

        public ResourceManager(Page page)
        {
            this.page = page;
        }

        public void RegisterStyleSheet(string path)
        {
            // The key "css:" plus the path keeps this apart from a script with the same path.
            AddToHead("css:" + path, new HtmlLink { Href = path, Attributes = { ["rel"] = "stylesheet", ["type"] = "text/css" } });
        }

        public void RegisterScript(string path)
        {
            var script = new HtmlGenericControl("script");
            script.Attributes["src"] = path;
            script.Attributes["type"] = "text/javascript";
            AddToHead("js:" + path, script);
        }

        public void LoadBootstrapDateTimePicker(string language, bool useTwentyFourHourFormat)
        {
            RegisterStyleSheet("/DesktopModules/LanraVexnews/Scripts/bootstrap-datetimepicker/css/bootstrap-datetimepicker.min.css");
            RegisterScript("/DesktopModules/LanraVexnews/Scripts/bootstrap-datetimepicker/js/bootstrap-datetimepicker.min.js");
            if (!string.IsNullOrEmpty(language))
                RegisterScript("/DesktopModules/LanraVexnews/Scripts/bootstrap-datetimepicker/js/locales/bootstrap-datetimepicker." + language + ".js");
            // The startup script is keyed by type and name, so the flag is emitted once per page,
            // and the true argument adds the script tags.
            page.ClientScript.RegisterStartupScript(GetType(), "edsDateTimePickerFormat",
                "window.edsDateTimePicker24h = " + (useTwentyFourHourFormat ? "true" : "false") + ";", true);
        }

        private void AddToHead(string key, Control control)
        {
            // Pages without a server-side head get nothing. A key already in Items means the
            // element was added earlier in this request.
            if (page.Header == null || page.Items.Contains(key))
                return;
            // The key is stored before the control is added. Page.Items lasts for one request
            // only.
            page.Items[key] = true;
            page.Header.Controls.Add(control);
        }
    }

    /// <summary>
    /// The module's jQuery, once a page.
    /// </summary>
    public static class edsJquery
    {
        public static void loadEdsJquery(Page page, string controlName, string version)
        {
            // The version string becomes part of the file name, and the path is registered once
            // per page like any other script.
            new ResourceManager(page).RegisterScript("/DesktopModules/LanraVexnews/Scripts/jquery/jquery-" + version + ".min.js");
        }
    }
}
