// Stand-in for Microsoft SQL Server: rewrites one T-SQL statement's tokens into SQLite SQL.
using System.Text;

namespace SqlStub;

sealed class Ctx { public Db Db; public Func<string, SqlType> VarType = _ => null; }

static class Rewrite
{
    public const string NowLocal = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')", NowUtc = "strftime('%Y-%m-%d %H:%M:%f','now')";
    public const string Version = "Microsoft SQL Server 2016 (SP1) - 13.0.4001.0 (X64) Standard Edition (stand-in over SQLite)";
    const StringComparison OIC = StringComparison.OrdinalIgnoreCase;

    static readonly Dictionary<string, string> Catalog = new(StringComparer.OrdinalIgnoreCase)
    {
        ["INFORMATION_SCHEMA.TABLES"] = "(SELECT '{db}' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME, CASE type WHEN 'view' THEN 'VIEW' ELSE 'BASE TABLE' END AS TABLE_TYPE FROM sqlite_master WHERE type IN ('table','view') AND name NOT LIKE 'sqlite%')",
        ["INFORMATION_SCHEMA.COLUMNS"] = "(SELECT '{db}' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name AS TABLE_NAME, p.name AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, replace(lower(CASE WHEN instr(p.type, '(') > 0 THEN substr(p.type, 1, instr(p.type, '(') - 1) ELSE p.type END), 'integer', 'int') AS DATA_TYPE, CASE p.\"notnull\" WHEN 1 THEN 'NO' ELSE 'YES' END AS IS_NULLABLE FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table','view'))",
        ["SYS.TABLES"] = "(SELECT name, rowid AS object_id, 'U' AS type FROM sqlite_master WHERE type = 'table')",
        ["SYS.OBJECTS"] = "(SELECT name, rowid AS object_id, CASE type WHEN 'view' THEN 'V' ELSE 'U' END AS type FROM sqlite_master WHERE type IN ('table','view'))",
        ["SYS.DATABASES"] = "(SELECT '{db}' AS name, 5 AS database_id, 'SQL_Latin1_General_CP1_CI_AS' AS collation_name)",
    };
    static readonly HashSet<string> TableHints = new(StringComparer.OrdinalIgnoreCase) {
        "NOLOCK", "READUNCOMMITTED", "UPDLOCK", "ROWLOCK", "HOLDLOCK", "TABLOCK", "TABLOCKX", "PAGLOCK", "READPAST", "XLOCK", "NOWAIT",
        "INDEX", "SERIALIZABLE", "REPEATABLEREAD", "READCOMMITTED", "FORCESEEK", "NOEXPAND" };
    public static readonly HashSet<string> StrFuncs = new(StringComparer.OrdinalIgnoreCase) {
        "LTRIM", "RTRIM", "TRIM", "UPPER", "LOWER", "SUBSTRING", "LEFT", "RIGHT", "REPLACE", "CONCAT", "STR", "REPLICATE", "SPACE", "STUFF", "FORMAT", "NEWID", "DB_NAME" };
    static readonly Dictionary<string, string> Styles = new() {
        ["101"] = "%m/%d/%Y", ["102"] = "%Y.%m.%d", ["103"] = "%d/%m/%Y", ["104"] = "%d.%m.%Y", ["110"] = "%m-%d-%Y", ["111"] = "%Y/%m/%d",
        ["112"] = "%Y%m%d", ["108"] = "%H:%M:%S", ["120"] = "%Y-%m-%d %H:%M:%S", ["121"] = "%Y-%m-%d %H:%M:%f", ["126"] = "%Y-%m-%dT%H:%M:%f", ["23"] = "%Y-%m-%d" };

    static readonly HashSet<string> ItemStops = new(TSql.Clauses, StringComparer.OrdinalIgnoreCase) { "," };
    public static string Q(string s) => "'" + s.Replace("'", "''") + "'";
    static string QI(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";

    public static int Match(List<Tok> t, int i)
    {
        for (int d = 0; i < t.Count; i++)
            if (t[i].T == T.Op) { if (t[i].S == "(") d++; else if (t[i].S == ")" && --d == 0) return i; }
        return t.Count - 1;
    }
    static int MatchBack(List<Tok> t, int i)
    {
        for (int d = 0; i >= 0; i--)
            if (t[i].T == T.Op) { if (t[i].S == ")") d++; else if (t[i].S == "(" && --d == 0) return i; }
        return 0;
    }
    /// <summary>Next ',' (or AS when asKw) at the depth just inside the parenthesis at open, else the closing index.</summary>
    public static int Arg(List<Tok> t, int from, int close, bool asKw = false)
    {
        int found = close;
        for (int d = 0, i = from; i < close; i++)
        {
            var k = t[i];
            if (k.T == T.Op && k.S == "(") d++; else if (k.T == T.Op && k.S == ")") d--;
            else if (d == 0 && (asKw ? k.Is("AS") : k.S == ",")) { found = i; if (!asKw) return i; }
        }
        return found;
    }
    static int SelEnd(List<Tok> t, int i, int b)
    {
        for (int d = 0, j = i + 1; j < b; j++)
        {
            var k = t[j];
            if (k.T == T.Op && k.S == "(") d++;
            else if (k.T == T.Op && k.S == ")") { if (d == 0) return j; d--; }
            else if (d == 0 && (k.Is("UNION") || k.Is("EXCEPT") || k.Is("INTERSECT") || k.S == ";")) return j;
        }
        return b;
    }

    public static string Tr(List<Tok> t, Ctx cx) => Tr(t, 0, t.Count, cx);

    public static string Tr(List<Tok> t, int a, int b, Ctx cx)
    {
        var sb = new StringBuilder(); var ins = new Dictionary<int, string>(); var aliasAt = new Dictionary<int, int>();
        void W(string s) { if (sb.Length > 0) sb.Append(' '); sb.Append(s); }
        (string, int) Operand(int j) => t[j].S == "(" ? ("(" + Tr(t, j + 1, Match(t, j), cx) + ")", Match(t, j) + 1) : (Tr(t, j, j + 1, cx), j + 1);
        for (int i = a; i < b; i++)
        {
            if (ins.Remove(i, out var pre)) W(pre);
            if (aliasAt.Remove(i)) { i++; continue; }
            var k = t[i]; var nx = i + 1 < b ? t[i + 1] : null;
            bool call = nx != null && nx.T == T.Op && nx.S == "(";
            switch (k.T)
            {
                case T.Str: W(Q(k.S)); continue;
                case T.Num: case T.Var: W(k.S); continue;
                case T.Hex: W("X'" + (k.S.Length % 2 == 1 ? "0" : "") + k.S + "'"); continue;
                case T.Sys:
                    W(k.S switch
                    {
                        "@@ROWCOUNT" => "changes()", "@@IDENTITY" => "last_insert_rowid()", "@@VERSION" => Q(Version), "@@SPID" => "51",
                        "@@TRANCOUNT" or "@@ERROR" or "@@LANGID" => "0", "@@SERVERNAME" or "@@SERVICENAME" => "'SQLSTUB'", "@@DATEFIRST" => "7", _ => "NULL"
                    });
                    continue;
                case T.Op:
                    if (k.S == "+" && (IsStr(t, i - 1, a, cx, -1) || IsStr(t, i + 1, b, cx, 1))) { W("||"); continue; }
                    if (k.S == "(" && nx != null && TableHints.Contains(nx.S) && nx.T == T.Id) { i = Match(t, i); continue; }
                    W(k.S); continue;
            }
            if (nx != null && nx.S == "." && i + 2 < b && t[i + 2].Name)
            {
                if (Catalog.TryGetValue(k.S + "." + t[i + 2].S, out var view)) { W(view.Replace("{db}", cx.Db?.Name)); i += 2; continue; }
                if (k.S.Equals("dbo", OIC)) { i++; continue; }
                if (i + 4 < b && t[i + 3].S == "." && t[i + 2].S.Equals("dbo", OIC)) { i += 3; continue; } // db.dbo.table
            }
            if (k.T == T.QId) { W(QI(k.S)); continue; }
            var u = k.U;
            switch (u)
            {
                case "SELECT":
                    {
                        W("SELECT"); int j = i + 1;
                        if (j < b && (t[j].Is("DISTINCT") || t[j].Is("ALL"))) W(t[j++].S);
                        if (j + 1 < b && t[j].Is("TOP"))
                        {
                            string lim; (lim, j) = Operand(j + 1);
                            bool pct = j < b && t[j].Is("PERCENT"); if (pct) j++;
                            if (j + 1 < b && t[j].Is("WITH") && t[j + 1].Is("TIES")) j += 2;
                            if (!pct) { int e = SelEnd(t, i, b); ins[e] = "LIMIT " + lim + (ins.TryGetValue(e, out var o) ? " " + o : ""); }
                        }
                        // T-SQL "alias = expr" select items become "expr AS alias"
                        for (int it = j; it < b;)
                        {
                            int e = Math.Min(b, TSql.End(t, it, "SELECT", ItemStops));
                            if (e > it + 2 && t[it].Name && t[it + 1].T == T.Op && t[it + 1].S == "=")
                            {
                                aliasAt[it] = e; ins[e] = "AS " + QI(t[it].S) + (ins.TryGetValue(e, out var o) ? " " + o : "");
                            }
                            if (e < b && t[e].S == ",") it = e + 1; else break;
                        }
                        i = j - 1; continue;
                    }
                case "INSERT": W("INSERT"); if (nx != null && !nx.Is("INTO")) W("INTO"); continue;
                case "TRUNCATE": if (nx != null && nx.Is("TABLE")) { W("DELETE FROM"); i++; continue; } break;
                case "ISNULL": if (call) { W("IFNULL"); continue; } break;
                case "GETDATE": case "SYSDATETIME": case "SYSDATETIMEOFFSET": if (call) { W(NowLocal); i = Match(t, i + 1); continue; } break;
                case "GETUTCDATE": case "SYSUTCDATETIME": if (call) { W(NowUtc); i = Match(t, i + 1); continue; } break;
                case "CURRENT_TIMESTAMP": W(NowLocal); continue;
                case "SCOPE_IDENTITY": if (call) { W("last_insert_rowid()"); i = Match(t, i + 1); continue; } break;
                case "LEFT": case "RIGHT": if (call) { W("tsql_" + u.ToLowerInvariant()); continue; } break;
                case "COUNT_BIG": if (call) { W("COUNT"); continue; } break;
                case "DATEADD": case "DATEDIFF": case "DATEPART": case "DATENAME":
                    if (call && i + 2 < b) { W(u.ToLowerInvariant() + "(" + Q(t[i + 2].S.ToLowerInvariant())); i += 2; continue; }
                    break;
                case "CAST": case "TRY_CAST": case "CONVERT": case "TRY_CONVERT":
                    if (call)
                    {
                        int m = Match(t, i + 1), ea, eb, ti; string style = null;
                        if (u.EndsWith("CAST")) { ea = i + 2; eb = Arg(t, ea, m, true); ti = eb + 1; }
                        else { ti = i + 2; ea = Arg(t, ti, m) + 1; eb = Arg(t, ea, m); if (eb < m) style = t[eb + 1].S; }
                        var ty = TSql.Type(t, ref ti);
                        W(CastTo(ty, Tr(t, ea, eb, cx), style)); i = m; continue;
                    }
                    break;
                case "OBJECT_ID":
                    if (call) { int m = Match(t, i + 1); W("(SELECT rowid FROM sqlite_master WHERE name = tsql_objname(" + Tr(t, i + 2, Arg(t, i + 2, m), cx) + "))"); i = m; continue; }
                    break;
                case "WITH": if (call && i + 2 < b && TableHints.Contains(t[i + 2].S)) { i = Match(t, i + 1); continue; } break;
                case "COLLATE": if (nx != null) { W("COLLATE " + (nx.S.Contains("_CI", OIC) || nx.Is("NOCASE") ? "NOCASE" : "BINARY")); i++; continue; } break;
                case "OPTION": if (call) { i = Match(t, i + 1); continue; } break;
                case "OFFSET":
                    if (nx != null && i + 2 < b)
                    {
                        var (off, j) = Operand(i + 1);
                        if (j < b && (t[j].Is("ROWS") || t[j].Is("ROW")))
                        {
                            j++; string lim = "-1";
                            if (j + 1 < b && t[j].Is("FETCH")) { (lim, j) = Operand(j + 2); j += 2; }
                            W("LIMIT " + lim + " OFFSET " + off); i = j - 1; continue;
                        }
                    }
                    break;
            }
            W(k.S);
        }
        if (ins.Remove(b, out var post)) W(post);
        return sb.ToString();
    }

    static string CastTo(SqlType ty, string e, string style)
    {
        switch (ty.Kind)
        {
            case K.Bit: case K.Int: case K.BigInt: case K.SmallInt: case K.TinyInt: return $"CAST({e} AS INTEGER)";
            case K.Float: return $"CAST({e} AS REAL)";
            case K.Dec: return $"ROUND(CAST({e} AS REAL), {ty.Scale})";
            case K.Bin: return $"CAST({e} AS BLOB)";
            case K.DateTime: case K.DateTime2: return $"tsql_datetime({e})";
            case K.Date: return $"date(tsql_datetime({e}))";
            case K.Str:
                var s = style != null && Styles.TryGetValue(style, out var f) ? $"strftime('{f}', tsql_datetime({e}))" : $"CAST({e} AS TEXT)";
                return ty.Len > 0 ? $"substr({s}, 1, {ty.Len})" : s;
            default: return $"CAST({e} AS TEXT)";
        }
    }

    /// <summary>Whether the operand next to a '+' is a string (then '+' means concatenation).</summary>
    static bool IsStr(List<Tok> t, int i, int bound, Ctx cx, int dir)
    {
        if (dir < 0 ? i < bound : i >= bound) return false;
        var k = t[i];
        if (k.T == T.Str) return true;
        if (k.T == T.Var) return cx.VarType(k.S)?.Kind == K.Str;
        if (dir < 0 && k.Is("END") || dir > 0 && k.Is("CASE"))
        {
            int c = i, e = i, n = 0; // the CASE ... END around k; a string if a THEN/ELSE branch starts with a string
            for (int j = i; dir < 0 ? j >= bound : j < bound; j += dir) { if (t[j].Is("END")) n++; else if (t[j].Is("CASE")) n--; if (n == 0) { if (dir < 0) c = j; else e = j; break; } }
            for (int j = c + 1, lvl = 0; j < e; j++)
            {
                if (t[j].Is("CASE")) lvl++; else if (t[j].Is("END")) lvl--;
                else if (lvl == 0 && (t[j].Is("THEN") || t[j].Is("ELSE")) && IsStr(t, j + 1, e, cx, 1)) return true;
            }
            return false;
        }
        if (dir > 0 && k.Name && i + 2 < bound && t[i + 1].S == "." && t[i + 2].Name) k = t[i + 2];
        if (k.Name)
        {
            if (dir > 0 && i + 1 < bound && t[i + 1].S == "(") return StrFuncs.Contains(k.S) || (k.Is("CAST") || k.Is("CONVERT")) && CastsToStr(t, i + 1);
            return cx.Db != null && cx.Db.IsStrCol(k.S);
        }
        if (dir < 0 && k.S == ")" && k.T == T.Op)
        {
            int o = MatchBack(t, i); if (o == 0) return false;
            var f = t[o - 1];
            return StrFuncs.Contains(f.S) || (f.Is("CAST") || f.Is("CONVERT")) && CastsToStr(t, o);
        }
        return false;
    }
    static bool CastsToStr(List<Tok> t, int open)
    {
        int m = Match(t, open), ti = t[open - 1].Is("CAST") ? Arg(t, open + 1, m, true) + 1 : open + 1;
        return ti < m && SqlType.Parse(t[ti].S)?.Kind == K.Str;
    }
}
