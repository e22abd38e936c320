// Stands in for Microsoft SQL Server: a TDS listener running the module's T-SQL on SQLite (translation in TSql.cs).
// Usage: dotnet SqlServer.dll <port> <sqlite-file> <install-script>; a missing file is created by the install script.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

static class Program
{
    static string dbFile;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly Regex StoredDate = new(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$");

    static int Main(string[] args)
    {
        if (args.Length != 3) { Console.Error.WriteLine("usage: SqlServer <port> <sqlite-file> <install-script>"); return 2; }
        dbFile = Path.GetFullPath(args[1]);
        if (!File.Exists(dbFile))
        {
            try
            {
                using var db = Open();
                var script = File.ReadAllText(args[2]).Replace("{databaseOwner}", "dbo.").Replace("{objectQualifier}", "");
                foreach (var batch in Regex.Split(script, @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    foreach (var st in TSql.Translate(batch))
                        using (var cmd = new SqliteCommand(st, db)) cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("install script failed: " + e.Message);
                File.Delete(dbFile);
                return 1;
            }
        }
        // Listens on the loopback address only, whereas SQL Server listens on the network
        // interfaces it is configured for.
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{args[0]}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static SqliteConnection Open()
    {
        var db = new SqliteConnection($"Data Source={dbFile};Pooling=False;Default Timeout=30");
        db.Open();
        using (var cmd = new SqliteCommand("PRAGMA busy_timeout = 30000; PRAGMA journal_mode = WAL; PRAGMA foreign_keys = ON", db))
            cmd.ExecuteNonQuery();
        TSql.Register(db);
        return db;
    }

    // One thread and one SQLite connection per client connection.
    static void Serve(TcpClient client)
    {
        using var _ = client;
        var s = client.GetStream();
        try
        {
            using var db = Open();
            while (ReadMessage(s) is var (type, msg) && msg != null)
            {
                var o = new Out();
                switch (type)
                {
                    case 0x12: PreLogin(o); break;
                    // Any login is accepted: the LOGIN7 message with its user name and password is
                    // never read, while SQL Server checks the credentials before it replies.
                    case 0x10: Login(o); break;
                    case 0x01: Run(db, o, Encoding.Unicode.GetString(msg, BitConverter.ToInt32(msg, 0), msg.Length - BitConverter.ToInt32(msg, 0)), new(), false); break;
                    case 0x03: Rpc(db, o, msg); break;
                    // Each request runs to completion before the next message is read, so an
                    // attention is only acknowledged; SQL Server would also cancel the running
                    // request.
                    case 0x06: o.Done(0xFD, 0x20, 0, 0); break; // attention: acknowledge
                    default: o.Error($"request type 0x{type:X2} is not supported"); o.Done(0xFD, 2, 0, 0); break;
                }
                Send(s, o.ToArray());
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine(e); }
    }

    static (int, byte[]) ReadMessage(Stream s)
    {
        var body = new MemoryStream();
        var h = new byte[8];
        while (true)
        {
            if (!ReadFull(s, h)) return (0, null);
            var p = new byte[(h[2] << 8 | h[3]) - 8];
            if (!ReadFull(s, p)) return (0, null);
            body.Write(p);
            if ((h[1] & 1) != 0) return (h[0], body.ToArray());
        }
    }

    static bool ReadFull(Stream s, byte[] b)
    {
        for (int i = 0, r; i < b.Length; i += r)
            if ((r = s.Read(b, i, b.Length - i)) <= 0) return false;
        return true;
    }

    static void Send(Stream s, byte[] data)
    {
        for (int off = 0, id = 1; ; id++)
        {
            int n = Math.Min(4088, data.Length - off);
            bool last = off + n >= data.Length;
            s.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 });
            s.Write(data, off, n);
            off += n;
            if (last) return;
        }
    }

    static void PreLogin(Out o) => o.B(
        0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, // VERSION ENCRYPTION INSTOPT THREADID MARS
        15, 0, 0x07, 0xD0, 0, 0, // 15.0.2000
        2, // ENCRYPTION: NOT_SUP
        0, 0);

    static void Login(Out o)
    {
        o.B(0xE3).U16(8).B(7, 5).B(Collation).B(0);
        var name = "Microsoft SQL Server";
        o.B(0xAD).U16(10 + 2 * name.Length).B(1, 0x74, 0, 0, 4).BVar(name).B(15, 0, 0x07, 0xD0);
        // The packet size is reported as 4096 whatever the client asked for, and Send cuts replies
        // to that size; SQL Server grants the requested size within its limits.
        o.B(0xE3).U16(19).B(4).BVar("4096").BVar("4096");
        o.Done(0xFD, 0, 0, 0);
    }

    // RPC: only sp_executesql (ProcID 10): statement, declarations, then the named values.
    static void Rpc(SqliteConnection db, Out o, byte[] m)
    {
        var ps = new List<(string, object)>();
        int p = BitConverter.ToInt32(m, 0), nameLen = BitConverter.ToUInt16(m, p), procId = 0;
        string proc = "";
        p += 2;
        if (nameLen == 0xFFFF) { procId = BitConverter.ToUInt16(m, p); p += 2; }
        else { proc = Encoding.Unicode.GetString(m, p, nameLen * 2); p += nameLen * 2; }
        p += 2; // option flags
        try
        {
            // Any other procedure, by name or by ID, fails here, while SQL Server runs system and
            // user stored procedures.
            if (procId != 10 && !proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("only sp_executesql is supported");
            while (p < m.Length)
            {
                int n = m[p++];
                var name = Encoding.Unicode.GetString(m, p, n * 2);
                p += n * 2 + 1; // name, status flags
                ps.Add((name, ReadValue(m, ref p)));
            }
        }
        catch (Exception e)
        {
            o.Error(e.Message);
            o.Done(0xFE, 2, 0, 0);
            return;
        }
        // The second parameter, the declaration list, is skipped, so values bind with the types
        // they arrived in, and output parameters are never sent back, unlike sp_executesql.
        Run(db, o, (string)ps[0].Item2, ps.Skip(2).ToList(), true);
    }

    static object ReadValue(byte[] m, ref int p)
    {
        byte t = m[p++];
        switch (t)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: // INTN BITN FLTN DATETIMN
            {
                int n = m[p + 1];
                p += 2 + n;
                if (n == 0) return null;
                int at = p - n;
                if (t == 0x68) return m[at] != 0 ? 1L : 0L;
                if (t == 0x6D) return n == 4 ? BitConverter.ToSingle(m, at) : BitConverter.ToDouble(m, at);
                if (t == 0x6F)
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, at))
                        .AddTicks((long)Math.Round(BitConverter.ToUInt32(m, at + 4) / 3.0 * 100000)).ToString(TSql.DateFormat, Inv);
                return n switch { 1 => m[at], 2 => BitConverter.ToInt16(m, at), 4 => BitConverter.ToInt32(m, at), _ => BitConverter.ToInt64(m, at) };
            }
            case 0xE7: // NVARCHAR(n) or NVARCHAR(MAX) as PLP
            {
                int max = BitConverter.ToUInt16(m, p);
                p += 7;
                if (max != 0xFFFF)
                {
                    int n = BitConverter.ToUInt16(m, p);
                    p += 2 + (n == 0xFFFF ? 0 : n);
                    return n == 0xFFFF ? null : Encoding.Unicode.GetString(m, p - n, n);
                }
                long total = BitConverter.ToInt64(m, p);
                p += 8;
                if (total == -1) return null;
                var sb = new StringBuilder();
                for (int n; (n = BitConverter.ToInt32(m, p)) != 0; p += n) sb.Append(Encoding.Unicode.GetString(m, p += 4, n));
                p += 4;
                return sb.ToString();
            }
            case 0x63: // NTEXT: max length, collation, length, data
            {
                int n = BitConverter.ToInt32(m, p + 9);
                p += 13 + Math.Max(n, 0);
                return n < 0 ? null : Encoding.Unicode.GetString(m, p - n, n);
            }
            default: throw new NotSupportedException($"parameter type 0x{t:X2} is not supported");
        }
    }

    // Runs a batch: each SELECT gives COLMETADATA/ROW/DONE, other statements a DONE (with a count for INSERT/UPDATE/DELETE).
    static void Run(SqliteConnection db, Out o, string sql, List<(string, object)> ps, bool rpc)
    {
        byte tok = rpc ? (byte)0xFF : (byte)0xFD;
        bool failed = false;
        string current = sql;
        try
        {
            foreach (var st in TSql.Translate(sql))
            {
                current = st;
                long mark = o.Length;
                try
                {
                    using var cmd = new SqliteCommand(st, db);
                    foreach (var used in Regex.Matches(st, @"@\w+").Select(x => x.Value).Distinct(StringComparer.OrdinalIgnoreCase))
                        foreach (var (n, v) in ps.Where(x => x.Item1.Equals(used, StringComparison.OrdinalIgnoreCase)).Take(1))
                            cmd.Parameters.AddWithValue(used, v ?? DBNull.Value); // names are case-insensitive, as in SQL Server
                    using var r = cmd.ExecuteReader();
                    if (r.FieldCount > 0) { o.Done(tok, 0x11, 0xC1, WriteResult(o, r)); continue; }
                    int code = Regex.Match(st, @"^\s*(INSERT|DELETE|UPDATE)\b", RegexOptions.IgnoreCase).Groups[1].Value.ToUpperInvariant() switch
                    { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
                    if (code == 0) o.Done(tok, 1, 0, 0); else o.Done(tok, 0x11, code, r.RecordsAffected);
                }
                catch { o.SetLength(mark); throw; }
            }
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"error: {e.Message}\n  in: {current}");
            o.Error(e.Message);
            failed = true;
        }
        if (rpc) { if (!failed) o.B(0x79).I32(0); o.Done(0xFE, failed ? 2 : 0, 0, 0); }
        else if (failed || o.LastDone < 0) o.Done(0xFD, failed ? 2 : 0, 0, 0);
        else o.EndLastDone();
    }

    // Column types: the declared type where SQLite has one, else inferred from the values.
    static long WriteResult(Out o, SqliteDataReader r)
    {
        int n = r.FieldCount;
        var decl = Enumerable.Range(0, n).Select(i => r.GetDataTypeName(i).Split('(')[0].Trim().ToUpperInvariant()).ToArray();
        var rows = new List<object[]>();
        while (r.Read()) { var v = new object[n]; r.GetValues(v); rows.Add(v); }
        // SQL Server sends a top-level FOR XML result in rows of at most 2033 characters
        if (n == 1 && r.GetName(0) == "XML_F52E2B61-18A1-11d1-B105-00805F49916B" && rows.Count == 1 && rows[0][0] is string xml)
            rows = Enumerable.Range(0, (xml.Length + 2032) / 2033).Select(i => new object[] { xml.Substring(i * 2033, Math.Min(2033, xml.Length - i * 2033)) }).ToList();
        var kinds = new char[n];
        o.B(0x81).U16(n);
        for (int i = 0; i < n; i++)
        {
            var vals = rows.Select(x => x[i]).Where(x => x is not DBNull).ToList();
            kinds[i] = decl[i] switch
            {
                "INT" or "SMALLINT" or "TINYINT" => 'i',
                "BIGINT" => 'l',
                "BIT" => 'b',
                "DATETIME" or "SMALLDATETIME" or "DATE" => 'd',
                "FLOAT" or "DECIMAL" or "NUMERIC" or "MONEY" => 'f',
                "INTEGER" or "REAL" or "TEXT" or "BLOB" or "NULL" or "" => vals.Count == 0 ? 's'
                    : vals.All(x => x is string t && StoredDate.IsMatch(t)) ? 'd' // e.g. GETDATE(), ISNULL(date, ...)
                    : vals.Any(x => x is not long and not double) ? 's'
                    : vals.Any(x => x is double) ? 'f' : vals.All(x => (long)x == (int)(long)x) ? 'i' : 'l',
                _ => 's'
            };
            o.I32(0).U16(1); // user type, flags: nullable
            switch (kinds[i])
            {
                case 'i': o.B(0x26, 4); break;
                case 'l': o.B(0x26, 8); break;
                case 'b': o.B(0x68, 1); break;
                // DECIMAL, NUMERIC and MONEY columns go out as FLOAT, so clients get a double
                // where SQL Server would send the exact decimal type.
                case 'f': o.B(0x6D, 8); break;
                case 'd': o.B(0x6F, 8); break;
                default: o.B(0xE7).U16(0xFFFF).B(Collation); break;
            }
            var name = r.GetName(i);
            o.BVar(name.Length > 128 ? name[..128] : name);
        }
        foreach (var row in rows)
        {
            o.B(0xD1);
            for (int i = 0; i < n; i++)
            {
                var v = row[i];
                if (v is DBNull) { if (kinds[i] == 's') o.I64(-1); else o.B(0); continue; }
                switch (kinds[i])
                {
                    case 'i': o.B(4).I32(Convert.ToInt32(v, Inv)); break;
                    case 'l': o.B(8).I64(Convert.ToInt64(v, Inv)); break;
                    case 'b': o.B(1, (byte)(Convert.ToInt64(v, Inv) != 0 ? 1 : 0)); break;
                    case 'f': o.B(8).B(BitConverter.GetBytes(Convert.ToDouble(v, Inv))); break;
                    case 'd':
                        var d = v is string t ? DateTime.Parse(t, Inv) : Convert.ToDateTime(v, Inv);
                        long ticks = (long)Math.Round(d.TimeOfDay.Ticks * 3 / 100000.0);
                        o.B(8).I32((d.Date - new DateTime(1900, 1, 1)).Days + (ticks >= 25920000 ? 1 : 0)).I32(ticks % 25920000);
                        break;
                    default:
                        // Binary values are sent as Base64 text in an NVARCHAR column, where SQL
                        // Server would return VARBINARY bytes.
                        var bytes = Encoding.Unicode.GetBytes(v is byte[] b ? Convert.ToBase64String(b) : Convert.ToString(v, Inv));
                        o.I64(bytes.Length);
                        if (bytes.Length > 0) o.I32(bytes.Length).B(bytes);
                        o.I32(0);
                        break;
                }
            }
        }
        return rows.Count;
    }
}

// A token stream being built (little-endian).
class Out
{
    readonly MemoryStream m = new();
    public long LastDone = -1;
    public long Length => m.Length;
    public void SetLength(long n) { m.SetLength(n); if (LastDone >= n) LastDone = -1; }
    public byte[] ToArray() => m.ToArray();
    public Out B(params byte[] b) { m.Write(b); return this; }
    public Out U16(int v) => B((byte)v, (byte)(v >> 8));
    public Out I32(long v) => B(BitConverter.GetBytes((int)v));
    public Out I64(long v) => B(BitConverter.GetBytes(v));
    public Out BVar(string s) => B((byte)s.Length).B(Encoding.Unicode.GetBytes(s));
    public void Done(byte token, int status, int cmd, long count) { LastDone = m.Length + 1; B(token).U16(status).U16(cmd).I64(count); }
    public void EndLastDone() { var b = m.GetBuffer(); b[LastDone] &= 0xFE; } // the last DONE must not say "more"
    public void Error(string msg)
    {
        // Every error is reported as number 50000 with state 1 and severity 16, whereas SQL Server
        // gives each error its own number.
        var body = new Out().I32(50000).B(1, 16).U16(msg.Length).B(Encoding.Unicode.GetBytes(msg)).BVar("").BVar("").I32(1).ToArray();
        B(0xAA).U16(body.Length).B(body);
    }
}
