// Stand-in for Microsoft SQL Server: infers the SQL Server type of each result column of a T-SQL SELECT
// (CAST(... AS bit) is bit, COUNT is int, columns of tables and views carry their declared types).
namespace SqlStub;

sealed class SelectInfo
{
    public List<(List<Tok> expr, string name, bool star)> Items = new();
    public List<(string table, string alias, List<Tok> sub)> From = new();
}

static class Hints
{
    static bool Op(Tok k, string s) => k.T == T.Op && k.S == s;
    static readonly HashSet<string> FromEnd = new(StringComparer.OrdinalIgnoreCase) { "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT", "OPTION", "FOR", "LIMIT" };
    static readonly HashSet<string> JoinWords = new(StringComparer.OrdinalIgnoreCase) { "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "ON", "APPLY", "WITH" };
    static readonly HashSet<string> IntFuncs = new(StringComparer.OrdinalIgnoreCase) { "LEN", "CHARINDEX", "DATEDIFF", "DATEPART", "YEAR", "MONTH", "DAY", "DATALENGTH", "OBJECT_ID", "ROW_NUMBER", "RANK", "DENSE_RANK", "SIGN", "PATINDEX" };
    static readonly HashSet<string> FirstArg = new(StringComparer.OrdinalIgnoreCase) { "SUM", "MIN", "MAX", "AVG", "ABS", "ROUND", "FLOOR", "CEILING", "ISNULL", "COALESCE", "IFNULL", "NULLIF" };

    /// <summary>Types of the outermost SELECT's result columns (null = unknown), up to the first '*'.</summary>
    public static List<SqlType> Of(List<Tok> t, Db db, Func<string, SqlType> vt)
    {
        var r = new List<SqlType>();
        int s = 0, d = 0;
        for (; s < t.Count; s++) { if (Op(t[s], "(")) d++; else if (Op(t[s], ")")) d--; else if (d == 0 && t[s].Is("SELECT")) break; }
        if (s >= t.Count) return r;
        var sel = Parse(t, s);
        foreach (var it in sel.Items) { if (it.star) break; r.Add(TypeOf(it.expr, sel, db, vt, 0)); }
        return r;
    }

    /// <summary>Parses the select list and FROM items of the SELECT at index s.</summary>
    public static SelectInfo Parse(List<Tok> t, int s)
    {
        var si = new SelectInfo(); int j = s + 1, n = t.Count;
        if (j < n && (t[j].Is("DISTINCT") || t[j].Is("ALL"))) j++;
        if (j + 1 < n && t[j].Is("TOP")) { j = Op(t[j + 1], "(") ? Rewrite.Match(t, j + 1) + 1 : j + 2; if (j < n && t[j].Is("PERCENT")) j++; if (j + 1 < n && t[j].Is("WITH") && t[j + 1].Is("TIES")) j += 2; }
        int e = TSql.End(t, j, "SELECT", new HashSet<string>(TSql.Clauses, StringComparer.OrdinalIgnoreCase) { "," });
        while (true)
        {
            var x = t.GetRange(j, e - j); string name = null; bool star = x.Count > 0 && Op(x[^1], "*") && (x.Count == 1 || Op(x[^2], "."));
            if (x.Count >= 2 && x[^1].Name && x[^2].Is("AS")) { name = x[^1].S; x = x.GetRange(0, x.Count - 2); }
            else if (x.Count >= 2 && x[0].Name && Op(x[1], "=")) { name = x[0].S; x = x.GetRange(2, x.Count - 2); }
            else if (x.Count >= 2 && (x[^1].T == T.QId || x[^1].T == T.Id && !x[^1].Is("END") && !x[^1].Is("NULL")) && (x[^2].Name || Op(x[^2], ")") || x[^2].T is T.Str or T.Num) && !x[^2].Is("CASE"))
            { name = x[^1].S; x = x.GetRange(0, x.Count - 1); }
            else if (x.Count == 1 && x[0].Name) name = x[0].S;
            else if (x.Count == 3 && Op(x[1], ".") && x[2].Name) name = x[2].S;
            si.Items.Add((x, name, star));
            if (e < n && Op(t[e], ",")) { j = e + 1; e = TSql.End(t, j, "SELECT", new HashSet<string>(TSql.Clauses, StringComparer.OrdinalIgnoreCase) { "," }); }
            else break;
        }
        if (e >= n || !t[e].Is("FROM")) return si;
        for (j = e + 1; j < n;)
        {
            var k = t[j];
            if (Op(k, ")") || Op(k, ";") || k.T == T.Id && (FromEnd.Contains(k.S) || k.Is("SELECT") && !Op(t[j - 1], "("))) break;
            if (Op(k, ",") || k.T == T.Id && JoinWords.Contains(k.S))
            {
                if (k.Is("ON") || k.Is("WITH")) { int dd = 0; for (j++; j < n; j++) { if (Op(t[j], "(")) dd++; else if (Op(t[j], ")")) { if (dd-- == 0) break; } else if (dd == 0 && (Op(t[j], ",") || t[j].T == T.Id && (JoinWords.Contains(t[j].S) && !t[j].Is("ON") || FromEnd.Contains(t[j].S)))) break; } }
                else j++;
                continue;
            }
            string table = null; List<Tok> sub = null;
            if (Op(k, "(")) { int m = Rewrite.Match(t, j); if (j + 1 < n && t[j + 1].Is("SELECT")) sub = t.GetRange(j + 1, m - j - 1); j = m + 1; }
            else { table = k.S; j++; while (j + 1 < n && Op(t[j], ".") && t[j + 1].Name) { table = t[j + 1].S; j += 2; } }
            string alias = null;
            if (j < n && t[j].Is("AS")) j++;
            if (j < n && t[j].Name && !(t[j].T == T.Id && (JoinWords.Contains(t[j].S) || FromEnd.Contains(t[j].S)))) alias = t[j++].S;
            si.From.Add((table, alias, sub));
        }
        return si;
    }

    static List<Tok> Strip(List<Tok> e)
    {
        while (e.Count > 2 && Op(e[0], "(") && Rewrite.Match(e, 0) == e.Count - 1) e = e.GetRange(1, e.Count - 2);
        return e;
    }

    public static SqlType TypeOf(List<Tok> e, SelectInfo sel, Db db, Func<string, SqlType> vt, int depth)
    {
        e = Strip(e);
        if (e.Count == 0 || depth > 12) return null;
        var f = e[0];
        if (e.Count == 1)
            return f.T switch
            {
                T.Str => SqlType.NStr,
                T.Num => f.S.Contains('.') || f.S.Contains('e') || f.S.Contains('E') ? new SqlType(K.Dec, -1, 38, (byte)(f.S.Contains('.') ? f.S.Length - f.S.IndexOf('.') - 1 : 0))
                    : long.TryParse(f.S, out var l) && (l > int.MaxValue) ? SqlType.BigInt : SqlType.Int,
                T.Var => vt(f.S),
                T.Sys => f.S == "@@IDENTITY" ? SqlType.Dec38 : f.S is "@@VERSION" or "@@SERVERNAME" ? SqlType.NStr : SqlType.Int,
                T.Hex => SqlType.Bin,
                _ => f.Is("NULL") ? null : f.Is("CURRENT_TIMESTAMP") ? SqlType.DateTime : Col(null, f.S, sel, db, vt, depth)
            };
        if (e.Count == 3 && Op(e[1], ".") && e[2].Name) return Col(e[0].S, e[2].S, sel, db, vt, depth);
        if (f.T == T.Id && e.Count > 2 && Op(e[1], "(") && Rewrite.Match(e, 1) == e.Count - 1)
        {
            int m = e.Count - 1;
            List<Tok> Args(int i) { int a = 2; for (; i > 0; i--) a = Rewrite.Arg(e, a, m) + 1; return a > m ? new List<Tok>() : e.GetRange(a, Rewrite.Arg(e, a, m) - a); }
            var u = f.U;
            if (u is "CAST" or "TRY_CAST") { int ti = Rewrite.Arg(e, 2, m, true) + 1; return ti < m ? TSql.Type(e, ref ti) : null; }
            if (u is "CONVERT" or "TRY_CONVERT") { int ti = 2; return TSql.Type(e, ref ti); }
            if (u == "COUNT") return SqlType.Int;
            if (u == "COUNT_BIG") return SqlType.BigInt;
            if (u is "SCOPE_IDENTITY" or "IDENT_CURRENT") return SqlType.Dec38;
            if (u is "GETDATE" or "GETUTCDATE" or "SYSDATETIME" or "SYSUTCDATETIME") return SqlType.DateTime;
            if (u == "DATEADD") return TypeOf(Args(2), sel, db, vt, depth + 1) is { Kind: K.DateTime2 or K.Date } d ? d : SqlType.DateTime;
            if (u == "NEWID") return SqlType.Guid;
            if (u == "IIF") return TypeOf(Args(1), sel, db, vt, depth + 1) ?? TypeOf(Args(2), sel, db, vt, depth + 1);
            if (IntFuncs.Contains(u)) return SqlType.Int;
            if (Rewrite.StrFuncs.Contains(u)) return SqlType.NStr;
            if (u == "SERVERPROPERTY") return SqlType.NStr;
            if (FirstArg.Contains(u)) { for (int i = 0; i < 4; i++) { var a = Args(i); if (a.Count == 0) break; var ty = TypeOf(a, sel, db, vt, depth + 1); if (ty != null) return ty; } }
            return null;
        }
        if (f.Is("CASE") && e[^1].Is("END"))
        {
            for (int i = 1, d = 0, c = 0; i < e.Count - 1; i++)
            {
                var k = e[i];
                if (Op(k, "(")) d++; else if (Op(k, ")")) d--; else if (k.Is("CASE")) c++; else if (k.Is("END")) c--;
                else if (d == 0 && c == 0 && (k.Is("THEN") || k.Is("ELSE")))
                {
                    int j = i + 1, dd = 0, cc = 0;
                    for (; j < e.Count - 1; j++) { if (Op(e[j], "(")) dd++; else if (Op(e[j], ")")) dd--; else if (e[j].Is("CASE")) cc++; else if (e[j].Is("END")) cc--; else if (dd == 0 && cc == 0 && (e[j].Is("WHEN") || e[j].Is("ELSE"))) break; }
                    var ty = TypeOf(e.GetRange(i + 1, j - i - 1), sel, db, vt, depth + 1);
                    if (ty != null) return ty;
                }
            }
            return null;
        }
        // arithmetic: a + b - c ...
        var parts = new List<List<Tok>>(); int st = 0;
        for (int i = 0, d = 0; i <= e.Count; i++)
        {
            if (i == e.Count || d == 0 && e[i].T == T.Op && e[i].S is "+" or "-" or "*" or "/" or "%") { if (i > st) parts.Add(e.GetRange(st, i - st)); st = i + 1; continue; }
            if (Op(e[i], "(")) d++; else if (Op(e[i], ")")) d--;
            else if (d == 0 && e[i].T == T.Op && e[i].S != ".") return null;
        }
        if (parts.Count < 2 || parts.Any(p => p.Any(x => x.T == T.Id && (x.Is("AND") || x.Is("OR") || x.Is("IS") || x.Is("LIKE") || x.Is("IN"))))) return null;
        var types = parts.Select(p => TypeOf(p, sel, db, vt, depth + 1)).ToList();
        if (types.Any(x => x?.Kind == K.Str)) return SqlType.NStr;
        if (types.Any(x => x == null)) return null;
        if (types.Any(x => x.Kind == K.Float)) return SqlType.Float;
        if (types.Any(x => x.Kind == K.Dec)) return types.First(x => x.Kind == K.Dec);
        if (types.Any(x => x.Kind is K.DateTime or K.DateTime2)) return SqlType.DateTime;
        return types.Any(x => x.Kind == K.BigInt) ? SqlType.BigInt : SqlType.Int;
    }

    /// <summary>Type of column name (optionally qualified by q) among the FROM items of sel.</summary>
    static SqlType Col(string q, string name, SelectInfo sel, Db db, Func<string, SqlType> vt, int depth)
    {
        if (sel == null) return null;
        foreach (var (table, alias, sub) in sel.From)
        {
            if (q != null && !string.Equals(q, alias ?? table, StringComparison.OrdinalIgnoreCase)) continue;
            if (table != null) { var ty = db?.ColType(table, name); if (ty != null || q != null) return ty; continue; }
            if (sub == null) continue;
            var inner = Parse(sub, 0);
            foreach (var it in inner.Items)
                if (!it.star && string.Equals(it.name, name, StringComparison.OrdinalIgnoreCase)) return TypeOf(it.expr, inner, db, vt, depth + 1);
            if (inner.Items.Any(i => i.star)) { var ty = Col(null, name, inner, db, vt, depth + 1); if (ty != null) return ty; }
            if (q != null) return null;
        }
        return null;
    }
}
