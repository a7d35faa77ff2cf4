// Stand-in for Microsoft SQL Server: runs parsed T-SQL (batches, sp_executesql, stored procedures) statement by
// statement on SQLite, with T-SQL variables bound as SQLite parameters, and writes the results as TDS tokens.
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlStub;

sealed class Var { public SqlType T; public object V; }

sealed class Runner
{
    readonly Tds w; readonly Db db; readonly sqlite3 h; readonly SqliteConnection c;
    public byte DoneTok = 0xFD;
    public static bool Trace = Environment.GetEnvironmentVariable("SQLSTUB_TRACE") is "1" or "true";
    public Runner(Tds w, Db db, SqliteConnection c) { this.w = w; this.db = db; this.c = c; h = c.Handle; }

    Ctx Cx(Dictionary<string, Var> v) => new() { Db = db, VarType = n => v.TryGetValue(n, out var x) ? x.T : null };
    static Var Need(Dictionary<string, Var> v, string n) => v.TryGetValue(n, out var x) ? x : throw new SqlErr($"Must declare the scalar variable \"{n}\".", 137);

    public int? Run(List<Stmt> list, Dictionary<string, Var> v)
    {
        foreach (var s in list) { var r = One(s, v); if (r != null) return r; }
        return null;
    }

    int? One(Stmt s, Dictionary<string, Var> v)
    {
        switch (s)
        {
            case SqlS q: Sql(q.Toks, v); break;
            case DeclS d: foreach (var (n, t, init) in d.Vars) v[n] = new Var { T = t, V = init == null ? null : t.Store(Eval(init, v)) }; break;
            case SetS st: { var x = Need(v, st.Var); x.V = x.T.Store(Eval(st.Expr, v)); break; }
            case SelAssign a:
                {
                    var cx = Cx(v); var targets = a.Items.Select(i => Need(v, i.var)).ToList();
                    var sql = "SELECT " + string.Join(", ", a.Items.Select(i => Rewrite.Tr(i.expr, cx))) + " " + Rewrite.Tr(a.Rest, cx);
                    Query(sql, v, row => { for (int i = 0; i < row.Length; i++) targets[i].V = targets[i].T.Store(row[i]); });
                    break;
                }
            case IfS f: return Truth(f.Cond, v) ? One(f.Then, v) : f.Else != null ? One(f.Else, v) : null;
            case BlockS b: return Run(b.Body, v);
            case ExecS e: Exec(e, v); break;
            case RetS r: return r.Expr == null ? 0 : (int)SqlType.ToLong(Eval(r.Expr, v) ?? 0L);
            case TranS t: Tran(t.Op); break;
        }
        return null;
    }

    public void Tran(string op)
    {
        bool inTran = raw.sqlite3_get_autocommit(h) == 0;
        if (op == "BEGIN" ? !inTran : inTran) Check(raw.sqlite3_exec(h, op == "BEGIN" ? "BEGIN" : op), op);
    }
    public void ExecRaw(string sql) => Check(raw.sqlite3_exec(h, sql), sql);
    void Check(int rc, string sql) { if (rc != 0) throw Err(sql); }

    SqlErr Err(string sql)
    {
        var m = raw.sqlite3_errmsg(h).utf8_to_string();
        Console.Error.WriteLine($"sql stand-in [{db.Name}]: {m}\n  sql: {sql}");
        int n = m.StartsWith("no such table") ? 208 : m.StartsWith("no such column") ? 207 : m.Contains("UNIQUE constraint") ? 2627
            : m.Contains("NOT NULL constraint") ? 515 : m.Contains("syntax error") ? 102 : m.Contains("FOREIGN KEY") ? 547 : 50000;
        return new SqlErr(m, n);
    }

    sqlite3_stmt Prepare(string sql, Dictionary<string, Var> v)
    {
        if (Trace) Console.WriteLine($"sql stand-in [{db.Name}]: {sql}");
        if (raw.sqlite3_prepare_v2(h, sql, out sqlite3_stmt st) != 0) throw Err(sql);
        for (int i = 1, n = raw.sqlite3_bind_parameter_count(st); i <= n; i++)
        {
            var name = raw.sqlite3_bind_parameter_name(st, i).utf8_to_string();
            if (!v.TryGetValue(name, out var x)) { st.Dispose(); throw new SqlErr($"Must declare the scalar variable \"{name}\".", 137); }
            _ = x.V switch
            {
                null => raw.sqlite3_bind_null(st, i), long l => raw.sqlite3_bind_int64(st, i, l), double d => raw.sqlite3_bind_double(st, i, d),
                byte[] b => raw.sqlite3_bind_blob(st, i, b), var o => raw.sqlite3_bind_text(st, i, SqlType.ToStr(o))
            };
        }
        return st;
    }

    static object Col(sqlite3_stmt st, int i) => raw.sqlite3_column_type(st, i) switch
    {
        raw.SQLITE_INTEGER => raw.sqlite3_column_int64(st, i), raw.SQLITE_FLOAT => raw.sqlite3_column_double(st, i),
        raw.SQLITE_TEXT => raw.sqlite3_column_text(st, i).utf8_to_string(), raw.SQLITE_BLOB => raw.sqlite3_column_blob(st, i).ToArray(), _ => null
    };

    void Query(string sql, Dictionary<string, Var> v, Action<object[]> row)
    {
        using var st = Prepare(sql, v);
        int n = raw.sqlite3_column_count(st), rc;
        while ((rc = raw.sqlite3_step(st)) == raw.SQLITE_ROW) { var r = new object[n]; for (int i = 0; i < n; i++) r[i] = Col(st, i); row(r); }
        if (rc != raw.SQLITE_DONE) throw Err(sql);
    }

    object Eval(List<Tok> e, Dictionary<string, Var> v)
    {
        if (e.Count == 1 && e[0].T == T.Var) return Need(v, e[0].S).V;
        if (e.Count == 1 && e[0].T == T.Str) return e[0].S;
        if (e.Count == 1 && e[0].T == T.Num && long.TryParse(e[0].S, out var l)) return l;
        object r = null; Query("SELECT " + Rewrite.Tr(e, Cx(v)), v, x => r = x[0]); return r;
    }
    bool Truth(List<Tok> cond, Dictionary<string, Var> v) => SqlType.ToLong(Eval(new List<Tok> { new(T.Id, "CASE"), new(T.Id, "WHEN") }
        .Concat(cond).Concat(new List<Tok> { new(T.Id, "THEN"), new(T.Num, "1"), new(T.Id, "ELSE"), new(T.Num, "0"), new(T.Id, "END") }).ToList(), v)) != 0;

    static SqlType FromValue(sqlite3_stmt st, int i) => raw.sqlite3_column_type(st, i) switch
    {
        raw.SQLITE_INTEGER => raw.sqlite3_column_int64(st, i) is >= int.MinValue and <= int.MaxValue ? SqlType.Int : SqlType.BigInt,
        raw.SQLITE_FLOAT => SqlType.Float, raw.SQLITE_TEXT => SqlType.NStr, raw.SQLITE_BLOB => SqlType.Bin, _ => SqlType.Int
    };
    static string ColName(string n) => n != null && n.Length > 0 && (char.IsLetter(n[0]) || n[0] == '_') && n.All(ch => char.IsLetterOrDigit(ch) || ch is '_' or '$' or '#' or '@') ? n : "";

    /// <summary>Runs one SQL statement, writing its result set or row count.</summary>
    void Sql(List<Tok> toks, Dictionary<string, Var> v)
    {
        try { if (db.Ddl(c, toks)) { w.Done(DoneTok, 0, 0xC6, 0); return; } }
        catch (SqliteException ex) { var m = ex.Message; int a = m.IndexOf('\''), b = m.LastIndexOf('\''); throw new SqlErr(b > a ? m[(a + 1)..b] : m); }
        var cx = Cx(v); var sql = Rewrite.Tr(toks, cx);
        if (string.IsNullOrWhiteSpace(sql)) return;
        using var st = Prepare(sql, v);
        int n = raw.sqlite3_column_count(st), rc = raw.sqlite3_step(st);
        if (n == 0)
        {
            if (rc != raw.SQLITE_DONE) throw Err(sql);
            ushort cmd = toks[0].U switch { "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, "MERGE" => 0x117, "WITH" => 0xC5, _ => 0 };
            if (cmd != 0) w.Done(DoneTok, 0x10, cmd, raw.sqlite3_changes(h)); else w.Done(DoneTok, 0, 0xC6, 0);
            return;
        }
        if (rc != raw.SQLITE_ROW && rc != raw.SQLITE_DONE) throw Err(sql);
        List<SqlType> hints;
        try { hints = Hints.Of(toks, db, cx.VarType); } catch (Exception ex) { hints = new(); if (Trace) Console.Error.WriteLine("hints: " + ex.Message); }
        var types = new SqlType[n]; var names = new string[n];
        for (int i = 0; i < n; i++)
        {
            types[i] = db.ResultType(st, i, i < hints.Count ? hints[i] : null) ?? (rc == raw.SQLITE_ROW ? FromValue(st, i) : SqlType.NStr);
            names[i] = ColName(raw.sqlite3_column_name(st, i).utf8_to_string());
        }
        w.ColMeta(types, names);
        long count = 0;
        for (; rc == raw.SQLITE_ROW; rc = raw.sqlite3_step(st), count++)
        {
            w.B(0xD1);
            for (int i = 0; i < n; i++) w.Value(types[i], Col(st, i));
            w.MaybeFlush();
        }
        if (rc != raw.SQLITE_DONE) throw Err(sql);
        w.Done(DoneTok, 0x10, 0xC1, count);
    }

    // ------------------------------------------------------------------ procedures
    public Proc Find(string name)
    {
        var n = name.Split('.')[^1].Trim('[', ']');
        return db.Procs.TryGetValue(n, out var p) ? p : throw new SqlErr($"Could not find stored procedure '{n}'.", 2812);
    }

    /// <summary>Calls a procedure with (name or null for positional, value) arguments; returns its return code and final parameter values.</summary>
    public (int ret, Dictionary<string, Var> pv) Call(Proc p, List<(string name, object val)> args)
    {
        var pv = new Dictionary<string, Var>();
        for (int k = 0; k < p.Params.Count; k++)
        {
            var (name, type, def, output) = p.Params[k];
            int a = args.FindIndex(x => x.name == name);
            if (a < 0 && k < args.Count && args[k].name == null) a = k;
            object val = a >= 0 ? args[a].val : def != null ? Eval(def, pv) : output ? null
                : throw new SqlErr($"Procedure or function '{p.Name}' expects parameter '{name}', which was not supplied.", 201);
            pv[name] = new Var { T = type, V = type.Store(val) };
        }
        var save = DoneTok; DoneTok = 0xFF;
        try { return (Run(p.Body, pv) ?? 0, pv); } finally { DoneTok = save; }
    }

    void Exec(ExecS e, Dictionary<string, Var> v)
    {
        if (e.Proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            var inner = new Dictionary<string, Var>();
            var decl = e.Args.Count > 1 ? ParseDecl(SqlType.ToStr(Eval(e.Args[1].expr, v))) : new();
            for (int k = 2; k < e.Args.Count; k++)
            {
                var n = e.Args[k].name ?? decl.ElementAtOrDefault(k - 2).Key;
                if (n != null && decl.TryGetValue(n, out var t)) inner[n] = new Var { T = t, V = t.Store(Eval(e.Args[k].expr, v)) };
            }
            var save = DoneTok; DoneTok = 0xFF;
            try { Run(TSql.Parse(TSql.Lex(SqlType.ToStr(Eval(e.Args[0].expr, v)))), inner); } finally { DoneTok = save; }
            return;
        }
        var p = Find(e.Proc);
        var vals = e.Args.Select(a => (a.name, Eval(a.expr, v))).ToList();
        var (ret, pv) = Call(p, vals);
        for (int k = 0; k < e.Args.Count; k++)
        {
            var a = e.Args[k];
            if (!a.output || a.expr.Count != 1 || a.expr[0].T != T.Var) continue;
            var pn = a.name ?? (k < p.Params.Count ? p.Params[k].name : null);
            if (pn != null && pv.TryGetValue(pn, out var res)) { var target = Need(v, a.expr[0].S); target.V = target.T.Store(res.V); }
        }
        if (e.RetVar != null) Need(v, e.RetVar).V = (long)ret;
    }

    /// <summary>Parses sp_executesql's parameter declarations ("@a int, @b nvarchar(50) output").</summary>
    public static Dictionary<string, SqlType> ParseDecl(string decl)
    {
        var r = new Dictionary<string, SqlType>(); if (string.IsNullOrWhiteSpace(decl)) return r;
        var t = TSql.Lex(decl);
        for (int i = 0; i < t.Count;)
        {
            if (t[i].T != T.Var) { i++; continue; }
            var n = t[i++].S; if (i < t.Count && t[i].Is("AS")) i++;
            r[n] = TSql.Type(t, ref i);
        }
        return r;
    }
}
