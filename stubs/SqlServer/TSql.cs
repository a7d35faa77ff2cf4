// Stand-in for Microsoft SQL Server: T-SQL lexing and statement parsing.
using System.Text;

namespace SqlStub;

/// <summary>
/// Lexes T-SQL text into tokens and splits them into statements, giving IF, BEGIN...END, DECLARE,
/// variable SET, SELECT assignment and EXEC their own forms and keeping every other statement as a
/// token list.
/// </summary>
enum T { Id, QId, Var, Sys, Str, Num, Op }

sealed record Tok(T T, string S)
{
    public string U => T == T.Id ? S.ToUpperInvariant() : "";
    public bool Is(string kw) => T == T.Id && S.Equals(kw, StringComparison.OrdinalIgnoreCase);
    public bool Name => T is T.Id or T.QId;
}

abstract record Stmt;
sealed record SqlS(List<Tok> Toks) : Stmt;
sealed record DeclS(List<(string name, SqlType type, List<Tok> init)> Vars) : Stmt;
sealed record SetS(string Var, List<Tok> Expr) : Stmt;
sealed record SelAssign(List<(string var, List<Tok> expr)> Items, List<Tok> Rest) : Stmt; // SELECT @a = x, @b = y FROM ...
sealed record IfS(List<Tok> Cond, Stmt Then, Stmt Else) : Stmt;
sealed record BlockS(List<Stmt> Body) : Stmt;
sealed record ExecS(string Proc, List<(List<Tok> expr, bool output)> Args) : Stmt;
sealed record NoopS : Stmt;
sealed record Proc(string Name, List<(string name, SqlType type)> Params, List<Stmt> Body);

static class TSql
{
    public static List<Tok> Lex(string s)
    {
        var r = new List<Tok>(); int i = 0, n = s.Length;
        char At(int k) => k < n ? s[k] : '\0';
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) i++;
            else if (c == '-' && At(i + 1) == '-') while (i < n && s[i] != '\n') i++;
            else if (c == '/' && At(i + 1) == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; }
            else if (c == '\'' || c is 'N' or 'n' && At(i + 1) == '\'') r.Add(new(T.Str, Quoted(s, ref i, c == '\'' ? i : i + 1, '\'')));
            else if (c is '[' or '"') r.Add(new(T.QId, Quoted(s, ref i, i, c == '[' ? ']' : '"')));
            else if (char.IsDigit(c) || c == '.' && char.IsDigit(At(i + 1)))
            {
                int st = i; while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                r.Add(new(T.Num, s[st..i]));
            }
            else if (c is '@' or '#' or '_' || char.IsLetter(c))
            {
                int st = i++; while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '@' or '#' or '$')) i++;
                var w = s[st..i];
                r.Add(w.StartsWith("@@") ? new(T.Sys, w.ToUpperInvariant()) : c == '@' ? new(T.Var, w.ToLowerInvariant()) : new(T.Id, w));
            }
            else
            {
                var two = s.Substring(i, Math.Min(2, n - i)); bool pair = two is "<=" or ">=" or "<>" or "!=";
                r.Add(new(T.Op, pair ? two : c.ToString())); i += pair ? 2 : 1;
            }
        }
        return r;
    }
    /// <summary>A quoted string or identifier whose opening quote is at `open`; a doubled closing quote stands for itself.</summary>
    static string Quoted(string s, ref int i, int open, char end)
    {
        var sb = new StringBuilder();
        for (i = open + 1; i < s.Length; i++)
            if (s[i] != end) sb.Append(s[i]);
            else if (i + 1 < s.Length && s[i + 1] == end) sb.Append(s[++i]);
            else { i++; break; }
        return sb.ToString();
    }

    public static readonly HashSet<string> Starters = new(StringComparer.OrdinalIgnoreCase) {
        "SELECT", "INSERT", "UPDATE", "DELETE", "SET", "DECLARE", "IF", "ELSE", "BEGIN", "END", "EXEC", "EXECUTE", "TRUNCATE" };
    public static readonly HashSet<string> ItemStops = new(StringComparer.OrdinalIgnoreCase) {
        ",", "FROM", "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT", "INTO" };
    static readonly HashSet<string> Comma = [","];

    /// <summary>Index where the statement or expression from j ends: ';', an unbalanced ')', a stop, or the next statement's keyword.</summary>
    public static int End(List<Tok> t, int j, string lead, HashSet<string> stops = null)
    {
        bool flag = false; // INSERT has had VALUES or its SELECT; UPDATE has had its SET
        for (int depth = 0, cases = 0; j < t.Count; j++)
        {
            var k = t[j];
            if (k.T == T.Op)
            {
                if (k.S == "(") depth++;
                else if (k.S == ")" && depth-- == 0) return j;
                else if (depth == 0 && (k.S == ";" || stops?.Contains(k.S) == true)) return j;
                continue;
            }
            if (k.T != T.Id || depth > 0) continue;
            var u = k.U;
            if (u == "CASE") cases++;
            else if (u == "END" && cases > 0) cases--;
            else if (cases > 0) continue;
            else if (stops?.Contains(u) == true) return j;
            else if (lead == "INSERT" && u == "VALUES") flag = true;
            else if (!Starters.Contains(u) || u == "SELECT" && t[j - 1].U is "UNION" or "ALL" or "EXCEPT" or "INTERSECT") continue;
            else if (!flag && (lead == "INSERT" && u == "SELECT" || lead == "UPDATE" && u == "SET")) flag = true;
            else return j;
        }
        return j;
    }

    public static List<Stmt> Parse(string sql) => Parse(Lex(sql));
    static List<Stmt> Parse(List<Tok> t)
    {
        var r = new List<Stmt>();
        for (int i = 0; i < t.Count;) if (t[i].S == ";") i++; else r.Add(One(t, ref i));
        return r;
    }
    static List<Tok> Slice(List<Tok> t, int a, int b) => t.GetRange(a, Math.Max(0, b - a));

    public static SqlType Type(List<Tok> t, ref int i)
    {
        var name = t[i++].S; string a1 = null, a2 = null;
        if (i < t.Count && t[i].S == "(") { a1 = t[i + 1].S; i += 2; if (t[i].S == ",") { a2 = t[i + 1].S; i += 2; } i++; }
        // Where SqlType.Parse gives null, nvarchar is used, whereas SQL Server rejects a type name
        // it does not know.
        return SqlType.Parse(name, a1, a2) ?? SqlType.NStr;
    }

    static Stmt One(List<Tok> t, ref int i)
    {
        Tok At(int x) => x < t.Count ? t[x] : new(T.Op, "");
        int s = i;
        switch (t[i].U)
        {
            case "BEGIN":
                {
                    var body = new List<Stmt>();
                    for (i++; i < t.Count && !t[i].Is("END");) if (t[i].S == ";") i++; else body.Add(One(t, ref i));
                    i++; return new BlockS(body);
                }
            case "IF":
                {
                    i = End(t, i + 1, "IF");
                    var cond = Slice(t, s + 1, i); var then = One(t, ref i);
                    int j = i; while (At(j).S == ";") j++;
                    Stmt other = null;
                    if (At(j).Is("ELSE")) { i = j + 1; other = One(t, ref i); }
                    return new IfS(cond, then, other);
                }
            case "DECLARE":
                {
                    var vars = new List<(string, SqlType, List<Tok>)>();
                    for (i++; At(i).T == T.Var; i++)
                    {
                        var name = t[i++].S; var type = Type(t, ref i); List<Tok> init = null;
                        if (At(i).S == "=") { int e = End(t, i + 1, "DECLARE", Comma); init = Slice(t, i + 1, e); i = e; }
                        vars.Add((name, type, init));
                        if (At(i).S != ",") break;
                    }
                    return new DeclS(vars);
                }
            case "SET":
                i = End(t, i + 1, "SET");
                // SET statements other than a variable assignment, such as session options, become
                // a no-op and change nothing here, unlike in SQL Server.
                return At(s + 1).T == T.Var && At(s + 2).S == "=" ? new SetS(t[s + 1].S, Slice(t, s + 3, i)) : new NoopS(); // other SETs are options
            case "SELECT" when At(i + 1).T == T.Var && At(i + 2).S == "=":
                {
                    var items = new List<(string, List<Tok>)>();
                    for (i++; At(i).T == T.Var && At(i + 1).S == "="; i++)
                    {
                        int e = End(t, i + 2, "SELECT", ItemStops);
                        items.Add((t[i].S, Slice(t, i + 2, e))); i = e;
                        if (At(i).S != ",") break;
                    }
                    s = i; i = End(t, i, "SELECT");
                    return new SelAssign(items, Slice(t, s, i));
                }
            case "EXEC" or "EXECUTE":
                {
                    var args = new List<(List<Tok>, bool)>();
                    for (i += 2; i < t.Count && t[i].S != ";" && !(t[i].T == T.Id && Starters.Contains(t[i].S)); i++)
                    {
                        int e = End(t, i, "EXEC", Comma); bool output = e - 1 > i && (t[e - 1].Is("OUT") || t[e - 1].Is("OUTPUT"));
                        args.Add((Slice(t, i, output ? e - 1 : e), output)); i = e;
                        if (At(i).S != ",") break;
                    }
                    return new ExecS(t[s + 1].S, args);
                }
        }
        // Any other statement, including forms T-SQL has and SQLite lacks, is handed on as tokens
        // to Rewrite and SQLite, so its meaning and any error come from SQLite.
        i = Math.Max(End(t, i + 1, t[i].U), i + 1);
        return new SqlS(Slice(t, s, i));
    }

    /// <summary>Parses CREATE PROCEDURE name @param type [OUTPUT], ... AS body.</summary>
    public static Proc ParseProc(List<Tok> t)
    {
        var ps = new List<(string, SqlType)>(); int i = 3;
        while (t[i].T == T.Var)
        {
            var name = t[i++].S; ps.Add((name, Type(t, ref i)));
            while (t[i].S == "," || t[i].Is("OUT") || t[i].Is("OUTPUT")) i++;
        }
        return new Proc(t[2].S, ps, Parse(Slice(t, i + 1, t.Count)));
    }
}
