// Stand-in for Microsoft SQL Server: one SQLite file per database, made from its T-SQL schema script; keeps the
// declared column types and the stored procedures, and adds the T-SQL functions that SQLite lacks.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlStub;

sealed class Db
{
    public static string Data;
    public static string AesPassphrase = ""; // the site's AesPassphrase: fnAESEncrypt stands in for the CLR function that encrypts stored passwords
    public static readonly Dictionary<string, string> Schemas = new(StringComparer.OrdinalIgnoreCase); // database (or "*") -> script
    static readonly Dictionary<string, Db> all = new(StringComparer.OrdinalIgnoreCase);
    public readonly string Name, File;
    public readonly Dictionary<string, Dictionary<string, SqlType>> Types = new(StringComparer.OrdinalIgnoreCase);
    public readonly Dictionary<string, Proc> Procs = new(StringComparer.OrdinalIgnoreCase);

    public static Db Get(string name) { lock (all) { if (!all.TryGetValue(name, out var d) || !System.IO.File.Exists(d.File)) all[name] = d = new Db(name); return d; } }
    public SqlType ColType(string table, string col) => Types.TryGetValue(table, out var m) && m.TryGetValue(col, out var t) ? t : null;

    Db(string name)
    {
        Name = name;
        Directory.CreateDirectory(Data);
        File = Path.Combine(Data, Regex.Replace(name.ToLowerInvariant(), @"[^\w.-]", "_") + ".db");
        bool fresh = !System.IO.File.Exists(File);
        using var c = Open();
        Load(c, System.IO.File.ReadAllText(Schemas.GetValueOrDefault(name) ?? Schemas["*"]));
        Console.WriteLine($"sql stand-in: database '{name}' -> {File}{(fresh ? " (created)" : "")}");
    }

    public SqliteConnection Open()
    {
        var c = new SqliteConnection($"Data Source={File};Pooling=False");
        c.Open();
        Exec(c, "PRAGMA busy_timeout=15000; PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL;");
        void F(string name, Func<object[], object> f) => c.CreateFunction<object>(name, a => f(a.Select(x => x is DBNull ? null : x).ToArray()));
        F("tsql_datetime", a => a[0] == null ? null : Values.DateText(Values.ToDate(a[0])));
        F("fnaesencrypt", a => a[0] == null ? null : AesEncrypt(Convert.ToString(a[0])));
        F("serverproperty", a => "EngineEdition".Equals(a[0] as string, StringComparison.OrdinalIgnoreCase) ? 2L : null); // Standard Edition
        return c;
    }
    /// <summary>AES-256-CBC under SHA-256 of the passphrase, random IV before the cipher text, Base64 (as the site's Security.AesEncrypt).</summary>
    static string AesEncrypt(string text)
    {
        using var aes = System.Security.Cryptography.Aes.Create();
        aes.Key = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(AesPassphrase));
        var data = System.Text.Encoding.UTF8.GetBytes(text);
        return Convert.ToBase64String(aes.IV.Concat(aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length)).ToArray());
    }
    static void Exec(SqliteConnection c, string sql) { using var cmd = c.CreateCommand(); cmd.CommandText = sql; cmd.ExecuteNonQuery(); }

    /// <summary>Runs the schema script: CREATE TABLE and VIEW (IF NOT EXISTS, so an older file gains what is new) and CREATE PROCEDURE.</summary>
    void Load(SqliteConnection c, string script)
    {
        Exec(c, "BEGIN");
        foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
        {
            var t = TSql.Lex(batch);
            if (t.Count < 3) continue;
            try
            {
                if (t[1].Is("PROCEDURE") || t[1].Is("PROC")) { var p = TSql.ParseProc(t); Procs[p.Name] = p; }
                else if (t[1].Is("VIEW")) View(c, t);
                else if (t[1].Is("TABLE")) Table(c, t);
            }
            catch (Exception ex) { Console.Error.WriteLine($"sql stand-in: schema of '{Name}': {ex.Message}\n  in: {t[0].S} {t[1].S} {t[2].S}"); }
        }
        Exec(c, "COMMIT");
    }

    /// <summary>CREATE TABLE name (column type [IDENTITY(1,1)] [NOT NULL | NULL] [PRIMARY KEY] [DEFAULT value], ...).</summary>
    void Table(SqliteConnection c, List<Tok> k)
    {
        var cols = new Dictionary<string, SqlType>(StringComparer.OrdinalIgnoreCase); var defs = new List<string>();
        for (int a = 4, b, close = Rewrite.Match(k, 3); a < close; a = b + 1)
        {
            b = Rewrite.Arg(k, a, close);
            var el = k.GetRange(a, b - a); int p = 1; var ty = TSql.Type(el, ref p); cols[el[0].S] = ty;
            bool identity = el.Any(x => x.Is("IDENTITY"));
            var def = new List<string> { Rewrite.QI(el[0].S), identity ? "INTEGER" : el[1].S };
            for (int j = p; j < el.Count; j++)
                if (el[j].Is("IDENTITY")) j = Rewrite.Match(el, j + 1);
                else if (el[j].Is("PRIMARY")) { def.Add(identity ? "PRIMARY KEY AUTOINCREMENT" : "PRIMARY KEY"); j++; }
                else if (el[j].Is("DEFAULT")) { def.Add($"DEFAULT ({Rewrite.Tr(el, j + 1, el.Count)})"); break; }
                else def.Add(el[j].S);
            if (ty.Kind == K.Str) def.Add("COLLATE NOCASE");
            defs.Add(string.Join(" ", def));
        }
        Exec(c, $"CREATE TABLE IF NOT EXISTS {Rewrite.QI(k[2].S)} ({string.Join(", ", defs)})");
        Types[k[2].S] = cols;
    }

    /// <summary>CREATE VIEW name AS SELECT ...: its columns' types come from hints and from the tables they come from.</summary>
    void View(SqliteConnection c, List<Tok> t)
    {
        var name = t[2].S; var sel = t.GetRange(4, t.Count - 4);
        Exec(c, $"CREATE VIEW IF NOT EXISTS {Rewrite.QI(name)} AS {Rewrite.Tr(sel)}");
        var hints = Hints.Of(sel, this, _ => null); var cols = new Dictionary<string, SqlType>(StringComparer.OrdinalIgnoreCase);
        raw.sqlite3_prepare_v2(c.Handle, $"SELECT * FROM {Rewrite.QI(name)}", out sqlite3_stmt st);
        using (st)
            for (int n = 0; n < raw.sqlite3_column_count(st); n++)
                if (ResultType(st, n, hints.ElementAtOrDefault(n)) is { } ty) cols[raw.sqlite3_column_name(st, n).utf8_to_string()] = ty;
        Types[name] = cols;
    }

    /// <summary>SQL Server type of result column i: the hint, else the declared type of the table column it comes from.</summary>
    public SqlType ResultType(sqlite3_stmt st, int i, SqlType hint) =>
        hint ?? ColType(raw.sqlite3_column_table_name(st, i).utf8_to_string() ?? "", raw.sqlite3_column_origin_name(st, i).utf8_to_string() ?? "");
}
