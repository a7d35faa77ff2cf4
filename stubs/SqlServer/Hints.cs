// Stand-in for Microsoft SQL Server: infers the SQL Server type of each result column of a SELECT
// (CAST(... AS bit) is bit, COUNT is int, table and view columns keep their declared types).
namespace SqlStub;

sealed record FromItem(string Table, string Alias, List<Tok> Sub);
sealed record SelectInfo(List<(List<Tok> expr, string name, bool star)> Items, List<FromItem> From);

/// <summary>
/// Guesses SQL Server types for the result columns of a SELECT from its tokens, giving null where
/// it cannot tell.
/// </summary>
static class Hints
{
    const StringComparison OIC = StringComparison.OrdinalIgnoreCase;
    static bool Op(Tok k, string s) => k.T == T.Op && k.S == s;
    static readonly HashSet<string> FromEnd = new(StringComparer.OrdinalIgnoreCase) { "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT" };
    static readonly HashSet<string> NotAlias = new(FromEnd, StringComparer.OrdinalIgnoreCase) { "JOIN", "INNER", "LEFT", "RIGHT", "FULL", "OUTER", "CROSS", "ON" };

    /// <summary>Types of the SELECT's result columns (null = unknown), up to the first '*'.</summary>
    public static List<SqlType> Of(List<Tok> t, Db db, Func<string, SqlType> vars)
    {
        if (!t[0].Is("SELECT")) return [];
        var sel = Parse(t, 0);
        return sel.Items.TakeWhile(it => !it.star).Select(it => TypeOf(it.expr, sel, db, vars, 0)).ToList();
    }

    /// <summary>The select list (expression, name) and the FROM items of the SELECT at s.</summary>
    static SelectInfo Parse(List<Tok> t, int s)
    {
        var si = new SelectInfo([], []); int j = s + 1, e, n = t.Count;
        if (t[j].Is("DISTINCT")) j++;
        if (t[j].Is("TOP")) j = Op(t[j + 1], "(") ? Rewrite.Match(t, j + 1) + 1 : j + 2;
        for (; ; j = e + 1)
        {
            e = TSql.End(t, j, "SELECT", TSql.ItemStops);
            var x = t.GetRange(j, e - j);
            bool alias = x.Count >= 2 && x[^1].Name && !x[^1].Is("END") && (x[^2].Name || Op(x[^2], ")")); // expr [AS] alias
            si.Items.Add((alias ? x.GetRange(0, x.Count - (x[^2].Is("AS") ? 2 : 1)) : x, x.Count > 0 && x[^1].Name ? x[^1].S : null, x.Count > 0 && Op(x[^1], "*")));
            if (e >= n || !Op(t[e], ",")) break;
        }
        // FROM items follow FROM, JOIN or ','; the rest (ON conditions, join words) is skipped.
        for (j = e; j < n && !Op(t[j], ")") && !(t[j].T == T.Id && FromEnd.Contains(t[j].S));)
        {
            if (!(t[j].Is("FROM") || t[j].Is("JOIN") || Op(t[j], ","))) { j = Op(t[j], "(") ? Rewrite.Match(t, j) + 1 : j + 1; continue; }
            string table = null; List<Tok> sub = null;
            if (Op(t[++j], "(")) { int m = Rewrite.Match(t, j); if (t[j + 1].Is("SELECT")) sub = t.GetRange(j + 1, m - j - 1); j = m + 1; }
            else { table = t[j++].S; while (j + 1 < n && Op(t[j], ".")) { table = t[j + 1].S; j += 2; } }
            if (j < n && t[j].Is("AS")) j++;
            si.From.Add(new(table, j < n && t[j].Name && !NotAlias.Contains(t[j].S) ? t[j++].S : null, sub));
        }
        return si;
    }

    static SqlType TypeOf(List<Tok> e, SelectInfo sel, Db db, Func<string, SqlType> vars, int depth)
    {
        while (e.Count > 2 && Op(e[0], "(") && Rewrite.Match(e, 0) == e.Count - 1) e = e.GetRange(1, e.Count - 2);
        if (e.Count == 0 || depth > 12) return null;
        SqlType Sub(List<Tok> x) => TypeOf(x, sel, db, vars, depth + 1);
        var f = e[0];
        if (e.Count == 1) return f.T switch
        {
            T.Str => SqlType.NStr,
            T.Num => f.S.Contains('.') ? new(K.Dec, -1, (byte)(f.S.Length - f.S.IndexOf('.') - 1)) : decimal.Parse(f.S) > int.MaxValue ? SqlType.BigInt : SqlType.Int,
            T.Var => vars(f.S),
            T.Sys => SqlType.Int,
            _ => f.Is("CURRENT_TIMESTAMP") ? SqlType.DateTime : f.Is("NULL") ? null : Col(null, f.S, sel, db, vars, depth)
        };
        if (e.Count == 3 && Op(e[1], ".")) return Col(f.S, e[2].S, sel, db, vars, depth);
        if (f.T == T.Id && Op(e[1], "(") && Rewrite.Match(e, 1) == e.Count - 1)
        {
            int m = e.Count - 1, ti = 2;
            switch (f.U)
            {
                case "CAST": ti = Rewrite.Arg(e, 2, m, "AS") + 1; return TSql.Type(e, ref ti);
                case "CONVERT": return TSql.Type(e, ref ti);
                case "COUNT": return SqlType.Int;
                case "SCOPE_IDENTITY": return SqlType.Dec;
                case "GETDATE" or "GETUTCDATE" or "SYSDATETIME" or "SYSUTCDATETIME": return SqlType.DateTime;
                // The first argument of known type matches ISNULL, but SQL Server types COALESCE
                // by the argument type of highest precedence, so the result here can differ from
                // it.
                case "SUM" or "MIN" or "MAX" or "AVG" or "ABS" or "ROUND" or "ISNULL" or "COALESCE" or "NULLIF": // the first argument of known type
                    for (int a = 2; a < m; a = Rewrite.Arg(e, a, m) + 1) if (Sub(e.GetRange(a, Rewrite.Arg(e, a, m) - a)) is { } ty) return ty;
                    break;
            }
            return null;
        }
        if (f.Is("CASE") && e[^1].Is("END")) // the first THEN or ELSE branch of known type
        {
            for (int i = 1, d = 0; i < e.Count - 1; i++)
                if (Op(e[i], "(") || e[i].Is("CASE")) d++;
                else if (Op(e[i], ")") || e[i].Is("END")) d--;
                else if (d == 0 && (e[i].Is("THEN") || e[i].Is("ELSE")))
                {
                    int j = i + 1;
                    for (int dd = 0; j < e.Count - 1 && !(dd == 0 && (e[j].Is("WHEN") || e[j].Is("ELSE"))); j++)
                        dd += Op(e[j], "(") || e[j].Is("CASE") ? 1 : Op(e[j], ")") || e[j].Is("END") ? -1 : 0;
                    if (Sub(e.GetRange(i + 1, j - i - 1)) is { } ty) return ty;
                }
            return null;
        }
        // arithmetic a + b - c ...: the widest operand type
        var parts = new List<List<Tok>>(); int st = 0;
        for (int i = 0, d = 0; i <= e.Count; i++)
            if (i == e.Count || d == 0 && e[i].T == T.Op && e[i].S is "+" or "-" or "*" or "/" or "%") { if (i > st) parts.Add(e.GetRange(st, i - st)); st = i + 1; }
            else if (Op(e[i], "(") || e[i].Is("CASE")) d++;
            else if (Op(e[i], ")") || e[i].Is("END")) d--;
            else if (d == 0 && (e[i].T == T.Op && e[i].S != "." || e[i].U is "AND" or "OR" or "IS" or "LIKE" or "IN" or "NOT")) return null;
        var types = parts.Select(Sub).ToList();
        return parts.Count < 2 || types.Contains(null) ? null : types.MaxBy(x => x.Kind);
    }

    /// <summary>Type of column `name` (qualified by q when given) among the FROM items of sel.</summary>
    static SqlType Col(string q, string name, SelectInfo sel, Db db, Func<string, SqlType> vars, int depth)
    {
        foreach (var f in sel.From.Where(f => q == null || q.Equals(f.Alias ?? f.Table, OIC)))
        {
            SqlType ty = null;
            if (f.Table != null) ty = db.ColType(f.Table, name);
            else if (f.Sub != null)
            {
                var inner = Parse(f.Sub, 0);
                var item = inner.Items.FirstOrDefault(it => !it.star && name.Equals(it.name, OIC));
                ty = item.expr != null ? TypeOf(item.expr, inner, db, vars, depth + 1) : inner.Items.Any(it => it.star) ? Col(null, name, inner, db, vars, depth + 1) : null;
            }
            if (ty != null || q != null) return ty;
        }
        return null;
    }
}
