/*
 * Acts as a small browser against a site already running on local port 8080, sharing one
 * HttpClient that does not follow redirects. Load fetches or posts a page and scrapes its inputs
 * and selects into Fields, keeping what a browser would submit. Click and Change build a postback
 * from those Fields and return a new Screen loaded from the reply; Change first writes its value
 * into the current Screen's Fields. Shows, Text and Options read the rendered HTML by the ctr1
 * control prefix. Sql writes straight to the site's SQLite file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace LanraVexNews.Tests
{
    /// <summary>The screen as a browser sees it: GET a page, fill its form, post it back.</summary>
    public class Screen
    {
        /// <summary>
        /// Climbs five levels from the test build output to the repository root, under which run/
        /// holds the site and its database.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
        public static readonly string ImportFolder = Path.Combine(Root, "run/site/Portals/0/LanraVexNews/Import");
        /// <summary>
        /// Redirects are left unfollowed so tests can read 302 responses and their Location. The
        /// timeout is five minutes.
        /// </summary>
        static readonly HttpClient http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("http://127.0.0.1:8080/"), Timeout = TimeSpan.FromMinutes(5) };

        public string Url { get; private set; }
        public string Html { get; private set; }
        public HttpResponseMessage Response { get; private set; }
        /// <summary>
        /// Holds form values keyed by the control's form name, such as ctr1$ddlRoles.
        /// </summary>
        public readonly Dictionary<string, string> Fields = new Dictionary<string, string>();

        public static Screen Open(string query = "user=1") => new Screen().Load("Default.aspx?" + query, null);

        public static HttpResponseMessage Get(string url) => http.GetAsync(url).Result;

        public static void Sql(string sql)
        {
            // Opens a fresh connection on each call. Default Timeout=30 sets a 30-second command
            // timeout.
            using var con = new SqliteConnection("Data Source=" + Path.Combine(Root, "run/lanravexnews.db") + ";Default Timeout=30");
            con.Open();
            using var cmd = con.CreateCommand();
            cmd.CommandText = sql;
            cmd.ExecuteNonQuery();
        }

        Screen Load(string url, HttpContent content)
        {
            Url = url;
            // Blocking on .Result keeps each screen step strictly in order.
            Response = content == null ? http.GetAsync(url).Result : http.PostAsync(url, content).Result;
            Html = Response.Content.ReadAsStringAsync().Result;
            foreach (Match m in Regex.Matches(Html, "<input[^>]*>"))
            {
                string name = Attr(m.Value, "name"), type = Attr(m.Value, "type") ?? "text";
                // Buttons, file inputs and disabled inputs are skipped, as a browser would not
                // post them. Click adds the pressed button and any files itself.
                if (name == null || type == "submit" || type == "file" || m.Value.Contains("disabled=")) continue;
                // Unchecked boxes and radios are left out. A checked checkbox with no value
                // attribute posts "on".
                if ((type == "checkbox" || type == "radio") && !m.Value.Contains("checked=")) continue;
                Fields[name] = WebUtility.HtmlDecode(Attr(m.Value, "value") ?? (type == "checkbox" ? "on" : ""));
            }
            // Singleline lets the option list span lines, and the lazy .*? stops at the first
            // closing tag, so each select is matched on its own.
            foreach (Match m in Regex.Matches(Html, "<select[^>]*>(.*?)</select>", RegexOptions.Singleline))
            {
                var options = Regex.Matches(m.Groups[1].Value, "<option[^>]*>").Select(o => o.Value).ToList();
                // Falls back to the first option when none is marked selected, as a browser does.
                // An empty list posts nothing.
                string chosen = options.FirstOrDefault(o => o.Contains("selected=")) ?? options.FirstOrDefault();
                // Only the opening tag is checked for disabled=, so a disabled option inside the
                // list does not drop the whole list.
                if (chosen != null && !m.Value.Substring(0, m.Value.IndexOf('>')).Contains("disabled="))
                    Fields[Attr(m.Value, "name")] = WebUtility.HtmlDecode(Attr(chosen, "value"));
            }
            return this;
        }

        static string Attr(string tag, string name)
        {
            // Needs whitespace before the attribute and a double-quoted value. For example, for
            // input type="text" name="q", Attr(tag, "name") gives q, while a single-quoted or
            // unquoted value gives null.
            var m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>The form name of the control with that id.</summary>
        public string Name(string id) => "ctr1$" + id;

        /// <summary>
        /// Tests only for the rendered id attribute, so a control the server did not render reads
        /// as hidden.
        /// </summary>
        public bool Shows(string id) => Html.Contains("id=\"ctr1_" + id + "\"");

        public string Text(string id)
        {
            // Captures the text after the element's opening tag up to the first closing tag, so
            // nested markup cuts the text short.
            var m = Regex.Match(Html, "id=\"ctr1_" + id + "\"[^>]*>(.*?)</", RegexOptions.Singleline);
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        /// <summary>The (value, text) options of a drop-down list.</summary>
        public List<(string Value, string Text)> Options(string id)
        {
            // If no list has that id, the failed match yields an empty group, so the result is an
            // empty list and not an error.
            var m = Regex.Match(Html, "<select[^>]*id=\"ctr1_" + id + "\"[^>]*>(.*?)</select>", RegexOptions.Singleline);
            return Regex.Matches(m.Groups[1].Value, "<option[^>]*value=\"([^\"]*)\"[^>]*>(.*?)</option>")
                .Select(o => (WebUtility.HtmlDecode(o.Groups[1].Value), WebUtility.HtmlDecode(o.Groups[2].Value))).ToList();
        }

        public Screen Set(string id, string value)
        {
            // A null value removes the field so that it is not posted at all.
            if (value == null) Fields.Remove(Name(id)); else Fields[Name(id)] = value;
            return this;
        }

        /// <summary>Clicks a button (full postback), with files for the FileUpload controls.</summary>
        public Screen Click(string buttonId, params (string Id, string FileName, byte[] Data)[] files)
        {
            var form = new MultipartFormDataContent();
            // Event fields left over from the page are dropped, so the button's form field alone
            // names the event.
            foreach (var f in Fields.Where(f => f.Key != "__EVENTTARGET" && f.Key != "__EVENTARGUMENT"))
                form.Add(new StringContent(f.Value), f.Key);
            // The button is posted under its form name with any value, which is how a submit
            // button's click reaches the server.
            form.Add(new StringContent("x"), Name(buttonId));
            foreach (var file in files)
                form.Add(new ByteArrayContent(file.Data), Name(file.Id), file.FileName);
            // Posts back to the same Url and reads the reply into a fresh Screen.
            return new Screen().Load(Url, form);
        }

        /// <summary>Changes an AutoPostBack list.</summary>
        public Screen Change(string id, string value)
        {
            Set(id, value);
            // Copies the fields so the event target never enters this Screen's Fields. The list's
            // own value was set just before.
            var fields = new Dictionary<string, string>(Fields) { ["__EVENTTARGET"] = Name(id), ["__EVENTARGUMENT"] = "" };
            return new Screen().Load(Url, new FormUrlEncodedContent(fields));
        }
    }
}
