// Stand-in for Microsoft SQL Server: T-SQL lexing, statement parsing and rewriting into SQLite SQL.
using System.Text;

namespace SqlStub;

enum T { Id, QId, Var, Sys, Str, Num, Hex, Op }

sealed class Tok
{
    public T T; public string S;
    public Tok(T t, string s) { T = t; S = s; }
    public string U => T == T.Id ? S.ToUpperInvariant() : "";
    public bool Is(string kw) => T == T.Id && S.Equals(kw, StringComparison.OrdinalIgnoreCase);
    public bool Name => T is T.Id or T.QId;
    public override string ToString() => S;
}

abstract class Stmt { }
sealed class SqlS : Stmt { public List<Tok> Toks; }
sealed class DeclS : Stmt { public List<(string name, SqlType type, List<Tok> init)> Vars = new(); }
sealed class SetS : Stmt { public string Var; public List<Tok> Expr; }
sealed class SelAssign : Stmt { public List<(string var, List<Tok> expr)> Items = new(); public List<Tok> Rest; }
sealed class IfS : Stmt { public List<Tok> Cond; public Stmt Then, Else; }
sealed class BlockS : Stmt { public List<Stmt> Body = new(); }
sealed class ExecS : Stmt { public string RetVar, Proc; public List<(string name, List<Tok> expr, bool output)> Args = new(); }
sealed class RetS : Stmt { public List<Tok> Expr; }
sealed class TranS : Stmt { public string Op; }
sealed class NoopS : Stmt { }

sealed class Proc
{
    public string Name; public List<(string name, SqlType type, List<Tok> def, bool output)> Params = new(); public List<Stmt> Body;
}

static class TSql
{
    // ---------------------------------------------------------------- lexer
    public static List<Tok> Lex(string s)
    {
        var r = new List<Tok>(); int i = 0, n = s.Length;
        while (i < n)
        {
            char c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
            if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; continue; }
            if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\''))
            {
                if (c != '\'') i++;
                var sb = new StringBuilder(); i++;
                while (i < n) { if (s[i] == '\'') { if (i + 1 < n && s[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; } sb.Append(s[i++]); }
                r.Add(new Tok(T.Str, sb.ToString())); continue;
            }
            if (c == '[' || c == '"')
            {
                char end = c == '[' ? ']' : '"'; var sb = new StringBuilder(); i++;
                while (i < n) { if (s[i] == end) { if (i + 1 < n && s[i + 1] == end) { sb.Append(end); i += 2; continue; } i++; break; } sb.Append(s[i++]); }
                r.Add(new Tok(T.QId, sb.ToString())); continue;
            }
            if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X'))
            {
                int st = i += 2; while (i < n && Uri.IsHexDigit(s[i])) i++;
                r.Add(new Tok(T.Hex, s[st..i])); continue;
            }
            if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
            {
                int st = i; while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                if (i < n && (s[i] == 'e' || s[i] == 'E')) { i++; if (i < n && (s[i] == '+' || s[i] == '-')) i++; while (i < n && char.IsDigit(s[i])) i++; }
                r.Add(new Tok(T.Num, s[st..i])); continue;
            }
            if (c == '@' || c == '#' || char.IsLetter(c) || c == '_')
            {
                int st = i++; if (c == '@' && i < n && s[i] == '@') i++;
                while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] is '_' or '@' or '#' or '$')) i++;
                var w = s[st..i];
                r.Add(w.StartsWith("@@") ? new Tok(T.Sys, w.ToUpperInvariant()) : c == '@' ? new Tok(T.Var, w.ToLowerInvariant()) : new Tok(T.Id, w));
                continue;
            }
            var two = i + 1 < n ? s.Substring(i, 2) : "";
            if (two is "<=" or ">=" or "<>" or "!=" or "!<" or "!>" or "||" or "+=" or "-=" or "*=" or "/=") { r.Add(new Tok(T.Op, two)); i += 2; continue; }
            r.Add(new Tok(T.Op, c.ToString())); i++;
        }
        return r;
    }

    // ---------------------------------------------------------------- statements
    static readonly HashSet<string> Starters = new(StringComparer.OrdinalIgnoreCase) {
        "SELECT", "INSERT", "UPDATE", "DELETE", "SET", "DECLARE", "IF", "ELSE", "BEGIN", "END", "EXEC", "EXECUTE", "TRUNCATE", "RETURN",
        "PRINT", "WHILE", "CREATE", "ALTER", "DROP", "WITH", "COMMIT", "ROLLBACK", "USE", "MERGE", "RAISERROR", "THROW", "GO" };
    public static readonly HashSet<string> Clauses = new(StringComparer.OrdinalIgnoreCase) {
        "FROM", "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT", "INTO", "OPTION", "FOR" };

    /// <summary>Index where the statement (or expression) starting at j ends: ';', an unbalanced ')', or the next statement's keyword.</summary>
    public static int End(List<Tok> t, int j, string lead, HashSet<string> stops = null)
    {
        int d = 0, c = 0; bool flag = false;
        for (; j < t.Count; j++)
        {
            var k = t[j];
            if (k.S == "(" && k.T == T.Op) { d++; continue; }
            if (k.S == ")" && k.T == T.Op) { if (d == 0) return j; d--; continue; }
            if (d > 0) continue;
            if (k.T == T.Op) { if (k.S == ";" || (stops != null && stops.Contains(k.S))) return j; continue; }
            if (k.T != T.Id) continue;
            var u = k.U;
            if (u == "CASE") { c++; continue; }
            if (u == "END" && c > 0) { c--; continue; }
            if (c > 0) continue;
            if (stops != null && stops.Contains(u)) return j;
            if (lead == "INSERT" && u == "VALUES") flag = true;
            if (!Starters.Contains(u)) continue;
            var prev = j > 0 ? t[j - 1].U : "";
            if (u == "SELECT" && prev is "UNION" or "ALL" or "EXCEPT" or "INTERSECT") continue;
            if (u == "WITH" && j + 1 < t.Count && t[j + 1].S == "(") continue;
            if (!flag && ((lead == "INSERT" && u is "SELECT" or "WITH") || (lead == "UPDATE" && u == "SET") || (lead == "VIEW" && u is "SELECT" or "WITH"))) { flag = true; continue; }
            if (!flag && lead == "WITH" && u is "SELECT" or "INSERT" or "UPDATE" or "DELETE" or "MERGE") { lead = u; flag = u != "INSERT" && u != "UPDATE"; continue; }
            return j;
        }
        return j;
    }

    public static List<Stmt> Parse(List<Tok> t)
    {
        var r = new List<Stmt>(); int i = 0;
        while (i < t.Count) { if (t[i].S == ";") { i++; continue; } r.Add(One(t, ref i)); }
        return r;
    }

    static List<Tok> Slice(List<Tok> t, int a, int b) => t.GetRange(a, Math.Max(0, b - a));
    static readonly HashSet<string> Comma = new() { "," };
    static readonly HashSet<string> CommaClause = new(Clauses, StringComparer.OrdinalIgnoreCase) { "," };

    public static SqlType Type(List<Tok> t, ref int i)
    {
        var name = t[i++].S;
        if (i + 1 < t.Count && t[i].S == "." && t[i + 1].Name) name = t[(i += 2) - 1].S;
        string a1 = null, a2 = null;
        if (i < t.Count && t[i].S == "(") { a1 = t[i + 1].S; i += 2; if (t[i].S == ",") { a2 = t[i + 1].S; i += 2; } i++; }
        return SqlType.Parse(name, a1, a2) ?? SqlType.NStr;
    }

    static Stmt One(List<Tok> t, ref int i)
    {
        var k = t[i]; var u = k.U; int s;
        Tok At(int x) => x < t.Count ? t[x] : new Tok(T.Op, ";");
        switch (u)
        {
            case "BEGIN":
                if (At(i + 1).Is("TRAN") || At(i + 1).Is("TRANSACTION")) { i += 2; if (At(i).T is T.Id or T.Var && !Starters.Contains(At(i).S)) i++; return new TranS { Op = "BEGIN" }; }
                {
                    var b = new BlockS(); i++; if (At(i).Is("TRY")) i++;
                    while (i < t.Count && !t[i].Is("END")) { if (t[i].S == ";") i++; else b.Body.Add(One(t, ref i)); }
                    i++; if (At(i).Is("TRY")) { i++; if (At(i).Is("BEGIN") && At(i + 1).Is("CATCH")) { int d = 0; for (i += 2; i < t.Count; i++) { if (t[i].Is("END") && d-- == 0) { i += 2; break; } if (t[i].Is("BEGIN") || t[i].Is("CASE")) d++; } } }
                    return b;
                }
            case "IF":
                {
                    s = ++i; i = End(t, i, "IF");
                    var f = new IfS { Cond = Slice(t, s, i) };
                    f.Then = One(t, ref i);
                    int j = i; while (At(j).S == ";") j++;
                    if (At(j).Is("ELSE")) { i = j + 1; f.Else = One(t, ref i); }
                    return f;
                }
            case "DECLARE":
                {
                    var d = new DeclS(); i++;
                    while (i < t.Count && At(i).T == T.Var)
                    {
                        var name = t[i++].S; if (At(i).Is("AS")) i++;
                        if (At(i).Is("TABLE")) throw new SqlErr("The stand-in does not support table variables.", 8016);
                        var ty = Type(t, ref i); List<Tok> init = null;
                        if (At(i).S == "=") { s = ++i; i = End(t, i, "DECLARE", Comma); init = Slice(t, s, i); }
                        d.Vars.Add((name, ty, init));
                        if (At(i).S == ",") i++; else break;
                    }
                    return d;
                }
            case "SET":
                if (At(i + 1).T == T.Var && At(i + 2).T == T.Op && At(i + 2).S.EndsWith("="))
                {
                    var v = t[i + 1].S; var op = t[i + 2].S; s = i += 3; i = End(t, i, "SET");
                    var e = Slice(t, s, i);
                    if (op != "=") { e.Insert(0, new Tok(T.Op, "(")); e.Add(new Tok(T.Op, ")")); e.InsertRange(0, new[] { new Tok(T.Var, v), new Tok(T.Op, op[..1]) }); }
                    return new SetS { Var = v, Expr = e };
                }
                i = End(t, i + 1, "SET"); return new NoopS();
            case "SELECT":
                if (At(i + 1).T == T.Var && At(i + 2).S == "=")
                {
                    var a = new SelAssign(); i++;
                    while (At(i).T == T.Var && At(i + 1).S == "=")
                    {
                        var v = t[i].S; s = i += 2; i = End(t, i, "SELECT", CommaClause);
                        a.Items.Add((v, Slice(t, s, i)));
                        if (At(i).S == ",") i++; else break;
                    }
                    s = i; i = End(t, i, "SELECT"); a.Rest = Slice(t, s, i); return a;
                }
                break;
            case "EXEC": case "EXECUTE":
                {
                    var e = new ExecS(); i++;
                    if (At(i).T == T.Var && At(i + 1).S == "=") { e.RetVar = t[i].S; i += 2; }
                    if (!At(i).Name) throw new SqlErr("The stand-in runs EXEC of a named procedure only.", 8016);
                    e.Proc = t[i++].S;
                    while (At(i).S == "." && At(i + 1).Name) { e.Proc = t[i + 1].S; i += 2; }
                    while (i < t.Count && At(i).S != ";" && !(At(i).T == T.Id && Starters.Contains(At(i).S)))
                    {
                        string name = null;
                        if (At(i).T == T.Var && At(i + 1).S == "=") { name = t[i].S; i += 2; }
                        s = i; i = End(t, i, "EXEC", Comma);
                        bool output = i - 1 > s && (t[i - 1].Is("OUT") || t[i - 1].Is("OUTPUT"));
                        e.Args.Add((name, Slice(t, s, output ? i - 1 : i), output));
                        if (At(i).S == ",") i++; else break;
                    }
                    return e;
                }
            case "RETURN":
                s = ++i; i = End(t, i, "RETURN");
                return new RetS { Expr = i > s ? Slice(t, s, i) : null };
            case "COMMIT": case "ROLLBACK":
                i++; if (At(i).Is("TRAN") || At(i).Is("TRANSACTION") || At(i).Is("WORK")) i++;
                if (At(i).T is T.Id or T.Var && !Starters.Contains(At(i).S)) i++;
                return new TranS { Op = u };
            case "PRINT": case "USE": case "GO":
                i = End(t, i + 1, u); return new NoopS();
            case "RAISERROR": case "THROW":
                {
                    s = i; i = End(t, i + 1, u);
                    var msg = Slice(t, s, i).FirstOrDefault(x => x.T == T.Str)?.S ?? "Error raised.";
                    return new SqlS { Toks = new List<Tok> { new(T.Id, "SELECT"), new(T.Id, "raise_error"), new(T.Op, "("), new(T.Str, msg), new(T.Op, ")") } };
                }
        }
        s = i; i = End(t, i + 1, t[i].Is("CREATE") && At(i + 1).Is("VIEW") ? "VIEW" : u);
        if (i == s) i++;
        return new SqlS { Toks = Slice(t, s, i) };
    }

    /// <summary>Parses CREATE PROC[EDURE] name params AS body.</summary>
    public static Proc ParseProc(List<Tok> t)
    {
        var p = new Proc(); int i = 2;
        p.Name = t[i++].S; while (t[i].S == "." && t[i + 1].Name) { p.Name = t[i + 1].S; i += 2; }
        bool paren = t[i].S == "("; if (paren) i++;
        while (t[i].T == T.Var)
        {
            var name = t[i++].S; if (t[i].Is("AS")) i++;
            var ty = Type(t, ref i); List<Tok> def = null; bool output = false;
            if (t[i].S == "=") { int s = ++i; while (!(t[i].S == "," || t[i].Is("AS") || t[i].Is("OUT") || t[i].Is("OUTPUT") || t[i].Is("READONLY") || t[i].S == ")")) i++; def = Slice(t, s, i); }
            while (t[i].Is("OUT") || t[i].Is("OUTPUT") || t[i].Is("READONLY")) { output |= !t[i].Is("READONLY"); i++; }
            p.Params.Add((name, ty, def, output));
            if (t[i].S == ",") i++;
        }
        if (paren && t[i].S == ")") i++;
        while (!t[i].Is("AS")) i++;
        p.Body = Parse(Slice(t, i + 1, t.Count));
        return p;
    }
}
