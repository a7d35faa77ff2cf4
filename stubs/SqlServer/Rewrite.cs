// Stand-in for Microsoft SQL Server: rewrites one T-SQL statement's tokens into SQLite SQL.
using System.Text;

namespace SqlStub;

/// <summary>
/// Translates one T-SQL statement's tokens into SQLite SQL text.
/// </summary>
static class Rewrite
{
    const string Now = "strftime('%Y-%m-%d %H:%M:%f','now'", Local = Now + ",'localtime')";
    const string Tables = "(SELECT 'dbo' AS TABLE_SCHEMA, name AS TABLE_NAME FROM sqlite_master WHERE type IN ('table','view'))";
    public static string Q(string s) => "'" + s.Replace("'", "''") + "'";
    public static string QI(string s) => "\"" + s.Replace("\"", "\"\"") + "\"";
    static bool Op(Tok k, string s) => k.T == T.Op && k.S == s;

    /// <summary>Index of the parenthesis that closes the one at i.</summary>
    public static int Match(List<Tok> t, int i)
    {
        for (int d = 0; i < t.Count; i++)
            if (Op(t[i], "(")) d++;
            else if (Op(t[i], ")") && --d == 0) return i;
        return t.Count - 1;
    }
    /// <summary>Index of the next top-level sep (',' or a keyword such as AS) from `from`, else `close`.</summary>
    public static int Arg(List<Tok> t, int from, int close, string sep = ",")
    {
        for (int d = 0, i = from; i < close; i++)
            if (Op(t[i], "(")) d++;
            else if (Op(t[i], ")")) d--;
            else if (d == 0 && (Op(t[i], sep) || t[i].Is(sep))) return i;
        return close;
    }
    /// <summary>End of the SELECT at i: its closing parenthesis, a set operator, ';' or b.</summary>
    static int SelEnd(List<Tok> t, int i, int b)
    {
        for (int d = 0, j = i + 1; j < b; j++)
            if (Op(t[j], "(")) d++;
            else if (Op(t[j], ")") && d-- == 0) return j;
            else if (d == 0 && (t[j].Is("UNION") || t[j].Is("EXCEPT") || t[j].Is("INTERSECT") || Op(t[j], ";"))) return j;
        return b;
    }

    public static string Tr(List<Tok> t) => Tr(t, 0, t.Count);
    public static string Tr(List<Tok> t, int a, int b)
    {
        var sb = new StringBuilder(); var limits = new Dictionary<int, string>(); // TOP n becomes LIMIT n at the SELECT's end
        void W(string s) => sb.Append(sb.Length > 0 ? " " : "").Append(s);
        for (int i = a; i < b; i++)
        {
            if (limits.Remove(i, out var lim)) W(lim);
            var k = t[i]; bool call = i + 1 < b && Op(t[i + 1], "(");
            if (k.Name && i + 2 < b && Op(t[i + 1], "."))
            {
                if (k.S.Equals("dbo", StringComparison.OrdinalIgnoreCase)) { i++; continue; }
                if (k.Is("INFORMATION_SCHEMA") && t[i + 2].Is("TABLES")) { W(Tables); i += 2; continue; }
            }
            switch (k.T)
            {
                case T.Str: W(Q(k.S)); continue;
                case T.QId: W(QI(k.S)); continue;
                // @@ROWCOUNT maps to changes(), which counts only the last INSERT, UPDATE or
                // DELETE, while SQL Server's also counts SELECT rows; every other @@ function
                // gives NULL here.
                case T.Sys: W(k.S == "@@ROWCOUNT" ? "changes()" : "NULL"); continue;
            }
            switch (k.U)
            {
                case "SELECT":
                    {
                        W("SELECT"); int j = i + 1;
                        if (t[j].Is("DISTINCT")) W(t[j++].S);
                        if (t[j].Is("TOP"))
                        {
                            int e = Op(t[j + 1], "(") ? Match(t, j + 1) + 1 : j + 2;
                            limits[SelEnd(t, i, b)] = "LIMIT " + Tr(t, j + 1, e);
                            j = e;
                        }
                        i = j - 1; continue;
                    }
                case "INSERT": W(t[i + 1].Is("INTO") ? "INSERT" : "INSERT INTO"); continue;
                case "TRUNCATE": W("DELETE FROM"); i++; continue;
                case "ISNULL" when call: W("IFNULL"); continue;
                case "CURRENT_TIMESTAMP": W(Local); continue;
                case "GETDATE" or "SYSDATETIME" when call: W(Local); i += 2; continue;
                case "GETUTCDATE" or "SYSUTCDATETIME" when call: W(Now + ")"); i += 2; continue;
                case "SCOPE_IDENTITY" when call: W("last_insert_rowid()"); i += 2; continue;
                case "CAST" or "CONVERT" when call: // CAST(e AS type), CONVERT(type, e[, style])
                    {
                        int m = Match(t, i + 1), ti, ea, eb;
                        if (k.Is("CAST")) { ea = i + 2; eb = Arg(t, ea, m, "AS"); ti = eb + 1; }
                        else { ti = i + 2; ea = Arg(t, ti, m) + 1; eb = Arg(t, ea, m); }
                        var ty = TSql.Type(t, ref ti); var e = Tr(t, ea, eb);
                        // Decimal casts go through REAL, so values beyond double precision lose
                        // the exactness SQL Server's decimal keeps, and CONVERT's style argument
                        // is never read.
                        W(ty.Kind switch
                        {
                            K.Bit or K.Int or K.BigInt => $"CAST({e} AS INTEGER)",
                            K.Float => $"CAST({e} AS REAL)",
                            K.Dec => $"ROUND(CAST({e} AS REAL), {ty.Scale})",
                            K.Bin => $"CAST({e} AS BLOB)",
                            K.DateTime => $"tsql_datetime({e})",
                            _ => ty.Len > 0 ? $"substr(CAST({e} AS TEXT), 1, {ty.Len})" : $"CAST({e} AS TEXT)"
                        });
                        i = m; continue;
                    }
            }
            W(k.S);
        }
        if (limits.Remove(b, out var last)) W(last);
        return sb.ToString();
    }
}
