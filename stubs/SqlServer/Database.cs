// Stand-in for Microsoft SQL Server: one SQLite file per database, created from its T-SQL schema script;
// keeps the declared column types, the stored procedures and the T-SQL functions SQLite lacks.
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlStub;

static class Settings
{
    public static int Port = 14330;
    public static string Root, Data;
    public static Dictionary<string, string> Schemas = new(StringComparer.OrdinalIgnoreCase);
    public static string SchemaFor(string db)
    {
        if (Schemas.TryGetValue(db, out var p)) return p;
        if (db is "master" or "tempdb" or "model" or "msdb") return null;
        return Schemas.TryGetValue("*", out p) ? p : null;
    }
}

sealed class Db
{
    public readonly string Name, File;
    public readonly Dictionary<string, Dictionary<string, SqlType>> Types = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Proc> Procs = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, bool> strCols = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, Db> all = new(StringComparer.OrdinalIgnoreCase);

    public static Db Get(string name) { lock (all) { if (!all.TryGetValue(name, out var d) || !System.IO.File.Exists(d.File)) all[name] = d = new Db(name); return d; } }
    public SqlType ColType(string table, string col) => Types.TryGetValue(table, out var m) && m.TryGetValue(col, out var t) ? t : null;
    public bool IsStrCol(string c) => strCols.TryGetValue(c, out var b) && b;

    Db(string name)
    {
        Name = name;
        Directory.CreateDirectory(Settings.Data);
        File = Path.Combine(Settings.Data, string.Concat(name.ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) || ch is '_' or '-' or '.' ? ch : '_')) + ".db");
        bool fresh = !System.IO.File.Exists(File);
        var script = Settings.SchemaFor(name);
        using var c = Open();
        if (script != null && System.IO.File.Exists(script)) Load(c, System.IO.File.ReadAllText(script), fresh);
        else if (script != null) Console.Error.WriteLine($"sql stand-in: schema script {script} not found");
        Console.WriteLine($"sql stand-in: database '{name}' -> {File}{(fresh ? " (created)" : "")}");
    }

    public SqliteConnection Open()
    {
        var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = File, Pooling = false }.ToString());
        c.Open();
        Exec(c, "PRAGMA busy_timeout=15000; PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;");
        Functions(c);
        return c;
    }
    public static void Exec(SqliteConnection c, string sql) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; cmd.ExecuteNonQuery(); }

    // ------------------------------------------------------------------ schema
    void Load(SqliteConnection c, string text, bool fresh)
    {
        var cx = new Ctx { Db = this };
        Exec(c, "BEGIN");
        foreach (var batch in Regex.Split(text, @"^\s*GO\s*;?\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        {
            var t = TSql.Lex(batch);
            if (t.Count < 2) continue;
            try
            {
                if (t[0].Is("CREATE") && (t[1].Is("PROCEDURE") || t[1].Is("PROC"))) { var p = TSql.ParseProc(t); Procs[p.Name] = p; continue; }
                if (t[0].Is("CREATE") && t[1].Is("VIEW")) { View(c, t, cx); continue; }
                if (t[0].Is("CREATE") && (t[1].Is("FUNCTION") || t[1].Is("TRIGGER"))) { Console.Error.WriteLine($"sql stand-in: skipped CREATE {t[1].S} {t[2].S}"); continue; }
                foreach (var st in TSql.Parse(t))
                {
                    if (st is not SqlS q || q.Toks.Count < 2) continue;
                    var k = q.Toks;
                    if (k[0].Is("CREATE") && k[1].Is("TABLE")) Table(c, k, cx, fresh);
                    else if (k[0].Is("CREATE") && k.Take(4).Any(x => x.Is("INDEX"))) Index(c, k, cx);
                    else if (k[0].Is("ALTER")) { try { Exec(c, Rewrite.Tr(k, cx)); } catch (SqliteException) { } }
                    else if (fresh) Exec(c, Rewrite.Tr(k, cx));
                }
            }
            catch (Exception ex) { Console.Error.WriteLine($"sql stand-in: schema of '{Name}': {ex.Message}\n  in: {batch.Trim().Split('\n')[0]}"); }
        }
        Exec(c, "COMMIT");
    }

    /// <summary>CREATE TABLE / VIEW / INDEX sent at run time: translated like the schema script's (false: not DDL).</summary>
    public bool Ddl(SqliteConnection c, List<Tok> k)
    {
        if (k.Count < 3 || !k[0].Is("CREATE")) return false;
        var cx = new Ctx { Db = this };
        lock (this)
        {
            if (k[1].Is("TABLE")) Table(c, k, cx, true, "");
            else if (k[1].Is("VIEW")) View(c, k, cx, "");
            else if (k.Take(4).Any(x => x.Is("INDEX"))) Index(c, k, cx, "");
            else return false;
        }
        return true;
    }

    static string QI(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
    static List<List<Tok>> Split(List<Tok> t, int a, int b)
    {
        var r = new List<List<Tok>>(); int s = a;
        for (int i = a, d = 0; i <= b; i++)
        {
            if (i == b || d == 0 && t[i].S == "," && t[i].T == T.Op) { r.Add(t.GetRange(s, i - s)); s = i + 1; continue; }
            if (t[i].T == T.Op && t[i].S == "(") d++; else if (t[i].T == T.Op && t[i].S == ")") d--;
        }
        return r;
    }
    /// <summary>Constraint or index text without SQL Server storage options (CLUSTERED, WITH (...), ON [PRIMARY]).</summary>
    static string Clean(List<Tok> t, int a, int b, Ctx cx)
    {
        var keep = new List<Tok>();
        for (int i = a; i < b; i++)
        {
            var k = t[i];
            if (k.Is("CLUSTERED") || k.Is("NONCLUSTERED")) continue;
            if ((k.Is("WITH") || k.Is("INCLUDE")) && i + 1 < b && t[i + 1].S == "(") { i = Rewrite.Match(t, i + 1); continue; }
            if (k.Is("ON") && i + 1 < b && t[i + 1].Name && !t[i + 1].Is("DELETE") && !t[i + 1].Is("UPDATE")) { i++; continue; }
            if (k.Is("TEXTIMAGE_ON")) { i++; continue; }
            keep.Add(k);
        }
        return Rewrite.Tr(keep, cx);
    }

    void Table(SqliteConnection c, List<Tok> k, Ctx cx, bool fresh, string ifNot = "IF NOT EXISTS ")
    {
        int i = 2; var name = k[i++].S;
        while (k[i].S == "." && k[i + 1].Name) { name = k[i + 1].S; i += 2; }
        int close = Rewrite.Match(k, i);
        var cols = new Dictionary<string, SqlType>(StringComparer.OrdinalIgnoreCase);
        var defs = new List<string>(); string identity = null; bool idPk = false; List<string> pk = null; int pkAt = -1, idAt = -1;
        foreach (var el in Split(k, i + 1, close))
        {
            if (el.Count == 0) continue;
            if (el[0].Is("CONSTRAINT") || el[0].Is("PRIMARY") || el[0].Is("UNIQUE") || el[0].Is("FOREIGN") || el[0].Is("CHECK") || el[0].Is("INDEX"))
            {
                int j = el[0].Is("CONSTRAINT") ? 2 : 0;
                if (el[j].Is("PRIMARY")) { int o = el.FindIndex(j, x => x.S == "("); pk = Split(el, o + 1, Rewrite.Match(el, o)).Select(x => x[0].S).ToList(); pkAt = defs.Count; defs.Add(null); }
                else if (!el[j].Is("INDEX")) defs.Add(Clean(el, j, el.Count, cx));
                continue;
            }
            var cname = el[0].S; int p = 1; var ty = TSql.Type(el, ref p); cols[cname] = ty;
            var typeText = el[1].S + (p > 3 && !el[3].Is("MAX") ? "(" + string.Join("", el.Skip(3).Take(p - 4).Select(x => x.S)) + ")" : "");
            var rest = new List<string>(); bool isId = false;
            for (int j = p; j < el.Count; j++)
            {
                var x = el[j];
                if (x.Is("IDENTITY")) { isId = true; if (j + 1 < el.Count && el[j + 1].S == "(") j = Rewrite.Match(el, j + 1); continue; }
                if (x.Is("CLUSTERED") || x.Is("NONCLUSTERED") || x.Is("ROWGUIDCOL") || x.Is("SPARSE")) continue;
                if (x.Is("COLLATE") || x.Name && x.S.Equals("dbo", StringComparison.OrdinalIgnoreCase) && j + 1 < el.Count && el[j + 1].S == ".") { j++; continue; }
                if (x.Is("DEFAULT") && j + 1 < el.Count)
                {
                    int s = j + 1, e = el[s].S == "(" ? Rewrite.Match(el, s) : el[s].S is "-" or "+" ? s + 1 : s + 1 < el.Count && el[s + 1].S == "(" ? Rewrite.Match(el, s + 1) : s;
                    rest.Add("DEFAULT (" + Rewrite.Tr(el, s, e + 1, cx) + ")"); j = e; continue;
                }
                if (x.Is("PRIMARY")) { rest.Add("PRIMARY"); if (isId || el.Skip(p).Any(y => y.Is("IDENTITY"))) { rest.Add("KEY AUTOINCREMENT"); j++; idPk = true; } continue; }
                rest.Add(Rewrite.Tr(el, j, j + 1, cx));
            }
            if (isId) { identity = cname; typeText = "INTEGER"; idAt = defs.Count; }
            if (ty.Kind == K.Str) rest.Add("COLLATE NOCASE");
            defs.Add($"{QI(cname)} {typeText} {string.Join(" ", rest)}".TrimEnd());
        }
        if (identity != null && !idPk)
        {
            defs[idAt] = defs[idAt].Replace(QI(identity) + " INTEGER", QI(identity) + " INTEGER PRIMARY KEY AUTOINCREMENT");
            if (pk != null && !(pk.Count == 1 && pk[0].Equals(identity, StringComparison.OrdinalIgnoreCase))) defs[pkAt] = "UNIQUE (" + string.Join(", ", pk.Select(QI)) + ")";
            else if (pkAt >= 0) defs[pkAt] = null;
        }
        else if (pkAt >= 0) defs[pkAt] = "PRIMARY KEY (" + string.Join(", ", pk.Select(QI)) + ")";
        var body = string.Join(",\n  ", defs.Where(d => d != null));
        Exec(c, $"CREATE TABLE {ifNot}{QI(name)} (\n  {body}\n)");
        Types[name] = cols;
        foreach (var (cn, ct) in cols) strCols[cn] = (!strCols.TryGetValue(cn, out var was) || was) && ct.Kind == K.Str;
    }

    void View(SqliteConnection c, List<Tok> t, Ctx cx, string ifNot = "IF NOT EXISTS ")
    {
        int i = 2; var name = t[i++].S;
        while (t[i].S == "." && t[i + 1].Name) { name = t[i + 1].S; i += 2; }
        while (!t[i].Is("AS")) i++;
        var sel = t.GetRange(i + 1, t.Count - i - 1);
        while (sel.Count > 0 && sel[^1].S == ";") sel.RemoveAt(sel.Count - 1);
        Exec(c, $"CREATE VIEW {ifNot}{QI(name)} AS {Rewrite.Tr(sel, cx)}");
        var hints = Hints.Of(sel, this, _ => null);
        var cols = new Dictionary<string, SqlType>(StringComparer.OrdinalIgnoreCase);
        if (raw.sqlite3_prepare_v2(c.Handle, $"SELECT * FROM {QI(name)}", out sqlite3_stmt st) != 0) throw new SqlErr(raw.sqlite3_errmsg(c.Handle).utf8_to_string());
        using (st)
            for (int n = 0; n < raw.sqlite3_column_count(st); n++)
                if (ResultType(st, n, n < hints.Count ? hints[n] : null) is { } ty)
                {
                    var cn = raw.sqlite3_column_name(st, n).utf8_to_string(); cols[cn] = ty;
                    strCols[cn] = (!strCols.TryGetValue(cn, out var was) || was) && ty.Kind == K.Str;
                }
        Types[name] = cols;
    }

    void Index(SqliteConnection c, List<Tok> k, Ctx cx, string ifNot = "IF NOT EXISTS ")
    {
        int ix = k.FindIndex(x => x.Is("INDEX")), on = k.FindIndex(x => x.Is("ON")), o = k.FindIndex(on, x => x.S == "(");
        Exec(c, $"CREATE {(k[1].Is("UNIQUE") ? "UNIQUE " : "")}INDEX {ifNot}{QI(k[ix + 1].S)} ON {Rewrite.Tr(k, on + 1, o, cx)} {Rewrite.Tr(k, o, Rewrite.Match(k, o) + 1, cx)}");
    }

    /// <summary>SQL Server type of result column i: the hint, else the origin table column's declared type, else the decltype.</summary>
    public SqlType ResultType(sqlite3_stmt st, int i, SqlType hint)
    {
        if (hint != null) return hint;
        string tbl = raw.sqlite3_column_table_name(st, i).utf8_to_string(), col = raw.sqlite3_column_origin_name(st, i).utf8_to_string();
        if (tbl != null && col != null && ColType(tbl, col) is { } ty) return ty;
        return SqlType.FromDecl(raw.sqlite3_column_decltype(st, i).utf8_to_string());
    }

    // ------------------------------------------------------------------ functions
    static object N(object v) => v is DBNull ? null : v;
    static DateTime D(object v) => SqlType.ToDate(N(v));
    static string Part(object p) => (SqlType.ToStr(N(p)) ?? "").ToLowerInvariant() switch
    {
        "yy" or "yyyy" or "year" => "year", "qq" or "q" or "quarter" => "quarter", "mm" or "m" or "month" => "month", "dy" or "y" or "dayofyear" => "dayofyear",
        "dd" or "d" or "day" => "day", "wk" or "ww" or "week" => "week", "dw" or "w" or "weekday" => "weekday", "hh" or "hour" => "hour",
        "mi" or "n" or "minute" => "minute", "ss" or "s" or "second" => "second", "ms" or "millisecond" => "millisecond", var x => x
    };
    static DateTime Add(string part, long n, DateTime d) => part switch
    {
        "year" => d.AddYears((int)n), "quarter" => d.AddMonths(3 * (int)n), "month" => d.AddMonths((int)n), "week" => d.AddDays(7 * n),
        "hour" => d.AddHours(n), "minute" => d.AddMinutes(n), "second" => d.AddSeconds(n), "millisecond" => d.AddMilliseconds(n), _ => d.AddDays(n)
    };
    static long Diff(string part, DateTime a, DateTime b) => part switch
    {
        "year" => b.Year - a.Year, "quarter" => (b.Year - a.Year) * 4 + (b.Month - 1) / 3 - (a.Month - 1) / 3, "month" => (b.Year - a.Year) * 12 + b.Month - a.Month,
        "week" => (long)Math.Floor((b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).TotalDays / 7),
        "hour" => (long)(Trunc(b, TimeSpan.TicksPerHour) - Trunc(a, TimeSpan.TicksPerHour)).TotalHours,
        "minute" => (long)(Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)).TotalMinutes,
        "second" => (long)(Trunc(b, TimeSpan.TicksPerSecond) - Trunc(a, TimeSpan.TicksPerSecond)).TotalSeconds,
        "millisecond" => (long)(b - a).TotalMilliseconds, _ => (long)(b.Date - a.Date).TotalDays
    };
    static DateTime Trunc(DateTime d, long unit) => new(d.Ticks - d.Ticks % unit);
    static long PartOf(string part, DateTime d) => part switch
    {
        "year" => d.Year, "quarter" => (d.Month - 1) / 3 + 1, "month" => d.Month, "dayofyear" => d.DayOfYear, "weekday" => (int)d.DayOfWeek + 1,
        "week" => CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday), "hour" => d.Hour, "minute" => d.Minute,
        "second" => d.Second, "millisecond" => d.Millisecond, _ => d.Day
    };

    void Functions(SqliteConnection c)
    {
        void F(string name, Func<object[], object> f) => c.CreateFunction<object>(name, a => f(a.Select(N).ToArray()));
        F("newid", _ => Guid.NewGuid().ToString().ToUpperInvariant());
        F("len", a => a[0] == null ? null : (long)SqlType.ToStr(a[0]).TrimEnd(' ').Length);
        F("datalength", a => a[0] switch { null => null, byte[] b => (long)b.Length, var v => (long)SqlType.ToStr(v).Length * 2 });
        F("charindex", a => a[0] == null || a[1] == null ? null : (long)(SqlType.ToStr(a[1]).IndexOf(SqlType.ToStr(a[0]),
            Math.Clamp((int)(a.Length > 2 && a[2] != null ? SqlType.ToLong(a[2]) - 1 : 0), 0, SqlType.ToStr(a[1]).Length), StringComparison.OrdinalIgnoreCase) + 1));
        F("tsql_left", a => a[0] == null ? null : SqlType.ToStr(a[0]) is var s ? s[..Math.Clamp((int)SqlType.ToLong(a[1]), 0, s.Length)] : null);
        F("tsql_right", a => a[0] == null ? null : SqlType.ToStr(a[0]) is var s ? s[^Math.Clamp((int)SqlType.ToLong(a[1]), 0, s.Length)..] : null);
        F("dateadd", a => a[2] == null ? null : SqlType.DateText(Add(Part(a[0]), SqlType.ToLong(a[1]), D(a[2]))));
        F("datediff", a => a[1] == null || a[2] == null ? null : Diff(Part(a[0]), D(a[1]), D(a[2])));
        F("datepart", a => a[1] == null ? null : PartOf(Part(a[0]), D(a[1])));
        F("year", a => a[0] == null ? null : (long)D(a[0]).Year);
        F("month", a => a[0] == null ? null : (long)D(a[0]).Month);
        F("day", a => a[0] == null ? null : (long)D(a[0]).Day);
        F("tsql_datetime", a => a[0] == null ? null : SqlType.DateText(D(a[0])));
        F("tsql_objname", a => a[0] == null ? null : SqlType.ToStr(a[0]).Split('.')[^1].Trim('[', ']', '"'));
        F("db_name", _ => Name);
        F("user_name", _ => "dbo"); F("suser_sname", _ => "sa");
        F("serverproperty", a => (SqlType.ToStr(a[0]) ?? "").ToLowerInvariant() switch
        {
            "engineedition" => 2L, "edition" => "Standard Edition (64-bit)", "productversion" => "13.0.4001.0", "productlevel" => "SP1",
            "machinename" or "servername" => "SQLSTUB", "collation" => "SQL_Latin1_General_CP1_CI_AS", "isfulltextinstalled" or "isintegratedsecurityonly" => 0L, _ => null
        });
        F("raise_error", a => throw new Exception(SqlType.ToStr(a[0])));
        F("concat", a => string.Concat(a.Select(SqlType.ToStr)));
        F("replicate", a => a[0] == null ? null : string.Concat(Enumerable.Repeat(SqlType.ToStr(a[0]), (int)Math.Max(0, SqlType.ToLong(a[1])))));
        F("ceiling", a => a[0] == null ? null : Math.Ceiling(SqlType.ToDouble(a[0])));
        F("floor", a => a[0] == null ? null : Math.Floor(SqlType.ToDouble(a[0])));
    }
}
