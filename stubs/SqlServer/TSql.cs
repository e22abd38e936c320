// Stands in for Microsoft SQL Server: turns the module's T-SQL into SQLite SQL (the TDS listener is Program.cs).
// Only what the module's SQL uses: dbo. prefix, IDENTITY keys, N'' literals, NVARCHAR(MAX), GETDATE(), ISNULL,
// SCOPE_IDENTITY(), CAST(x AS NVARCHAR(n)), SELECT TOP n, and FOR XML PATH(...)[, ROOT(...)][, TYPE].
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

static class TSql
{
    public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff"; // how DATETIME values are stored (text)
    const RegexOptions I = RegexOptions.IgnoreCase;

    // Applied outside string literals.
    static readonly (Regex, string)[] Rules =
    {
        (new(@"(\[dbo\]|\bdbo)\.", I), ""),
        (new(@"\bINT\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+NOT\s+NULL)?\s+PRIMARY\s+KEY(\s+CLUSTERED)?", I), "INTEGER PRIMARY KEY AUTOINCREMENT"),
        (new(@"\bGETDATE\s*\(\s*\)", I), "strftime('%Y-%m-%d %H:%M:%f','now','localtime')"),
        (new(@"\bISNULL\s*\(", I), "IFNULL("),
        (new(@"\bSCOPE_IDENTITY\s*\(\s*\)", I), "last_insert_rowid()"),
        (new(@"\bAS\s+N?VARCHAR\s*\(\s*(MAX|\d+)\s*\)", I), "AS TEXT"),
        (new(@"\b(N?VARCHAR)\s*\(\s*MAX\s*\)", I), "$1"),
    };
    static readonly Regex ForXml = new(@"\GFOR\s+XML\s+PATH\s*(?:\(\s*'([^']*)'\s*\))?((?:\s*,\s*(?:ROOT\s*(?:\(\s*'[^']*'\s*\))?|TYPE|ELEMENTS))*)", I);
    static readonly Regex From = new(@"\GFROM\b", I);
    static readonly Regex Top = new(@"\GSELECT(\s+DISTINCT)?\s+TOP\s*(?:\(\s*(\d+)\s*\)|(\d+)\b)", I);
    static readonly Regex NextStatement = new(@"\G\s*(SELECT|INSERT|UPDATE|DELETE|CREATE|DROP|ALTER)\b", I);
    static readonly Regex DateText = new(@"^(\d{4}-\d\d-\d\d) (\d\d:\d\d:\d\d)(\.\d*[1-9]\d*)?(\.0*)?$");

    public static void Register(SqliteConnection db) => db.CreateFunction("xmlrow", (object[] a) => XmlRow(a), true);

    // One T-SQL batch -> SQLite statements (SET statements are dropped).
    public static List<string> Translate(string batch) =>
        Statements(Rewrite(batch)).Select(s => s.Trim()).Where(s => s.Length > 0 && !Regex.IsMatch(s, @"^SET\s", I))
            .Select(s => Limit(Xml(s, true))).ToList();

    // Drops comments and the N of N'...', and applies Rules to the text between string literals.
    static string Rewrite(string s)
    {
        var sb = new StringBuilder();
        var seg = new StringBuilder();
        void Flush() { var t = seg.ToString(); foreach (var (re, to) in Rules) t = re.Replace(t, to); sb.Append(t); seg.Clear(); }
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c == '-' && At(s, i + 1) == '-') { while (i + 1 < s.Length && s[i + 1] != '\n') i++; }
            else if (c == '/' && At(s, i + 1) == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? s.Length : e + 1; seg.Append(' '); }
            else if (c == '\'')
            {
                if (seg.Length > 0 && (seg[^1] | 0x20) == 'n' && (seg.Length == 1 || !IsWord(seg[^2]))) seg.Length--;
                Flush();
                int j = i + 1;
                while (j < s.Length && (s[j] != '\'' || At(s, j + 1) == '\'')) j += s[j] == '\'' ? 2 : 1;
                sb.Append(s, i, Math.Min(j + 1, s.Length) - i);
                i = j;
            }
            else seg.Append(c);
        }
        Flush();
        return sb.ToString();
    }

    static char At(string s, int i) => i < s.Length ? s[i] : '\0';
    static bool IsWord(char c) => char.IsLetterOrDigit(c) || c is '_' or '@' or '#' or '$';

    // Calls f(index, depth) for each character outside '...', "..." and [...]; parentheses count at their outer depth.
    static void Scan(string s, int from, Func<int, int, bool> f)
    {
        for (int i = from, depth = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (c is '\'' or '"' or '[') { int e = s.IndexOf(c == '[' ? ']' : c, i + 1); i = e < 0 ? s.Length : e; continue; }
            if (c == ')') depth--;
            if (!f(i, depth)) return;
            if (c == '(') depth++;
        }
    }

    // First match of re (a \G pattern) at a word start, at depth 0 unless anyDepth.
    static (int, Match) Find(string s, Regex re, bool anyDepth = false)
    {
        (int, Match) r = (-1, null);
        Scan(s, 0, (i, d) =>
        {
            if ((d != 0 && !anyDepth) || (i > 0 && IsWord(s[i - 1]))) return true;
            var m = re.Match(s, i);
            if (m.Success) r = (i, m);
            return !m.Success;
        });
        return r;
    }

    static List<string> SplitTop(string s, Func<int, bool> at)
    {
        var parts = new List<string>();
        int start = 0;
        Scan(s, 0, (i, d) => { if (d == 0 && at(i)) { parts.Add(s[start..i]); start = i + 1; } return true; });
        parts.Add(s[start..]);
        return parts;
    }

    // Statements end at ';' or at a line starting with a new statement's keyword.
    static List<string> Statements(string s)
    {
        int start = 0;
        return SplitTop(s, i =>
        {
            bool end = s[i] == ';';
            if (s[i] == '\n' && NextStatement.Match(s, i + 1) is { Success: true } m)
            {
                var cur = s[start..i].Trim();
                end = cur.Length > 0 && !Regex.IsMatch(cur, @"\b(UNION|ALL|EXCEPT|INTERSECT|AS)$", I)
                    && !(m.Groups[1].Value.Equals("SELECT", StringComparison.OrdinalIgnoreCase)
                         && Regex.IsMatch(cur, @"^INSERT\b", I) && Find(cur, new Regex(@"\G(VALUES|SELECT)\b", I)).Item1 < 0);
            }
            if (end) start = i + 1;
            return end;
        });
    }

    // Rewrites FOR XML PATH queries at this level and inside every parenthesised group.
    // SELECT cols FROM rest FOR XML PATH('r'), ROOT('rs') ->
    // SELECT '<rs>' || group_concat(_x, '') || '</rs>' FROM (SELECT xmlrow('r', 'names', cols...) AS _x FROM rest)
    static string Xml(string q, bool top)
    {
        var (at, m) = Find(q, ForXml);
        if (at < 0) return Sub(q);
        var rm = Regex.Match(m.Groups[2].Value, @"ROOT\s*(?:\(\s*'([^']*)'\s*\))?", I);
        string root = !rm.Success ? null : rm.Groups[1].Success ? rm.Groups[1].Value : "root";
        var head = q[..at];
        var sm = Regex.Match(head, @"^\s*SELECT\s+(DISTINCT\s+)?(TOP\s*(\(\s*\d+\s*\)|\d+)\s+)?", I);
        if (!sm.Success || q[(at + m.Length)..].Trim().Length > 0) throw new NotSupportedException("unsupported FOR XML query: " + q);
        int from = Find(head, From).Item1;
        var list = from < 0 ? head[sm.Length..] : head[sm.Length..from];
        var names = new List<string>();
        var exprs = new List<string>();
        foreach (var col in SplitTop(list, i => list[i] == ','))
        {
            var am = Regex.Match(col.Trim(), @"^(.*)\s+AS\s+(\[[^\]]*\]|'[^']*'|""[^""]*""|[\w@#$]+)$", I | RegexOptions.Singleline);
            var expr = am.Success ? am.Groups[1].Value.Trim() : col.Trim();
            var name = am.Success ? am.Groups[2].Value
                : Regex.Match(expr, @"^(?:[\w$#]+\.)*(\[[^\]]*\]|[\w$#]+)$").Groups[1].Value;
            name = name.Trim('[', ']', '\'', '"');
            // a nested FOR XML ..., TYPE goes in as XML; without TYPE it is text (escaped), as in SQL Server
            bool raw = expr.StartsWith('(') && expr.EndsWith(')') && Find(expr[1..^1], ForXml) is (>= 0, var xm)
                && Regex.IsMatch(xm.Groups[2].Value, @"\bTYPE\b", I);
            names.Add((raw ? "#" : "") + name);
            exprs.Add(Sub(expr));
        }
        var inner = $"{sm.Value}xmlrow({Lit(m.Groups[1].Success ? m.Groups[1].Value : "row")}, {Lit(string.Join("|", names))}, "
            + string.Join(", ", exprs) + ") AS _x " + (from < 0 ? "" : Sub(head[from..]));
        var agg = root == null ? "group_concat(_x, '')" : $"{Lit("<" + root + ">")} || group_concat(_x, '') || {Lit("</" + root + ">")}";
        return top ? $"SELECT _xml AS [XML_F52E2B61-18A1-11d1-B105-00805F49916B] FROM (SELECT {agg} AS _xml FROM ({inner})) WHERE _xml IS NOT NULL"
            : $"SELECT {agg} FROM ({inner})";
    }

    static string Sub(string q)
    {
        var sb = new StringBuilder();
        int last = 0, open = -1;
        Scan(q, 0, (i, d) =>
        {
            if (d != 0) return true;
            if (q[i] == '(') open = i;
            else if (q[i] == ')' && open >= 0) { sb.Append(q, last, open + 1 - last).Append(Xml(q[(open + 1)..i], false)); last = i; }
            return true;
        });
        return sb.Append(q, last, q.Length - last).ToString();
    }

    // SELECT TOP n ... -> SELECT ... LIMIT n (at the end of that query's level).
    static string Limit(string s)
    {
        for (var (at, m) = Find(s, Top, true); at >= 0; (at, m) = Find(s, Top, true))
        {
            int end = s.Length;
            Scan(s, at, (i, d) => { if (d < 0) end = i; return d >= 0; });
            s = s[..at] + "SELECT" + m.Groups[1].Value + s[(at + m.Length)..end] + " LIMIT " + m.Groups[2].Value + m.Groups[3].Value + s[end..];
        }
        return s;
    }

    static string Lit(string s) => "'" + s.Replace("'", "''") + "'";

    // xmlrow(rowName, 'name1|@attr|#rawXml|...', values...): one PATH-mode row element; NULL values are left out.
    static string XmlRow(object[] a)
    {
        string row = (string)a[0];
        var names = ((string)a[1]).Split('|');
        var attrs = new StringBuilder();
        var body = new StringBuilder();
        for (int i = 0; i < names.Length; i++)
        {
            var v = a[i + 2];
            if (v is null or DBNull) continue;
            var n = names[i];
            var text = v switch
            {
                byte[] b => Convert.ToBase64String(b),
                string s when DateText.Match(s) is { Success: true } dm => dm.Groups[1].Value + "T" + dm.Groups[2].Value + dm.Groups[3].Value,
                _ => Convert.ToString(v, CultureInfo.InvariantCulture)
            };
            if (n.StartsWith('#')) { n = n[1..]; }
            else
            {
                text = text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\r", "&#x0D;");
                if (n.StartsWith('@')) text = text.Replace("\"", "&quot;").Replace("\n", "&#x0A;").Replace("\t", "&#x09;");
            }
            if (n.StartsWith('@')) attrs.Append(' ').Append(n[1..]).Append("=\"").Append(text).Append('"');
            else if (n.Length == 0 || n == "*") body.Append(text);
            else body.Append('<').Append(n).Append('>').Append(text).Append("</").Append(n).Append('>');
        }
        if (row.Length == 0) return body.ToString();
        return body.Length == 0 ? $"<{row}{attrs}/>" : $"<{row}{attrs}>{body}</{row}>";
    }
}
