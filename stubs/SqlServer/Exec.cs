// Stand-in for Microsoft SQL Server: runs parsed T-SQL statement by statement on SQLite, with T-SQL variables
// bound as SQLite parameters, and writes the results as TDS tokens.
using SQLitePCL;

namespace SqlStub;

/// <summary>
/// Runs parsed T-SQL on a SQLite connection, passing T-SQL variables as SQLite parameters and
/// writing results and row counts as TDS tokens.
/// </summary>
sealed class Var { public SqlType T; public object V; }

sealed class Runner(Tds w, Db db, sqlite3 h)
{
    public byte DoneTok = 0xFD; // DONE in batches, DONEINPROC in RPCs
    static readonly bool Trace = Environment.GetEnvironmentVariable("SQLSTUB_TRACE") == "1";
    static Var Need(Dictionary<string, Var> v, string n) => v.TryGetValue(n, out var x) ? x : throw new SqlErr($"Must declare the scalar variable \"{n}\".");
    static void Set(Var x, object value) => x.V = x.T.Store(value);

    public void Run(List<Stmt> list, Dictionary<string, Var> v) { foreach (var s in list) One(s, v); }

    void One(Stmt s, Dictionary<string, Var> v)
    {
        switch (s)
        {
            case SqlS q: Sql(q.Toks, v); break;
            case DeclS d: foreach (var (n, t, init) in d.Vars) v[n] = new Var { T = t, V = init == null ? null : t.Store(Eval(init, v)) }; break;
            case SetS st: Set(Need(v, st.Var), Eval(st.Expr, v)); break;
            case SelAssign a:
                {
                    var targets = a.Items.Select(i => Need(v, i.var)).ToList();
                    Query("SELECT " + string.Join(", ", a.Items.Select(i => Rewrite.Tr(i.expr))) + " " + Rewrite.Tr(a.Rest), v,
                        row => { for (int i = 0; i < row.Length; i++) Set(targets[i], row[i]); });
                    break;
                }
            case IfS f: if (Truth(f.Cond, v)) One(f.Then, v); else if (f.Else != null) One(f.Else, v); break;
            case BlockS b: Run(b.Body, v); break;
            case ExecS e: Exec(e, v); break;
        }
    }

    /// <summary>EXEC proc args: binds the arguments in order, runs the body, copies the OUTPUT arguments back.</summary>
    void Exec(ExecS e, Dictionary<string, Var> v)
    {
        var p = db.Procs.TryGetValue(e.Proc, out var x) ? x : throw new SqlErr($"Could not find stored procedure '{e.Proc}'.");
        var pv = new Dictionary<string, Var>();
        for (int k = 0; k < p.Params.Count; k++)
            pv[p.Params[k].name] = new Var { T = p.Params[k].type, V = k < e.Args.Count ? p.Params[k].type.Store(Eval(e.Args[k].expr, v)) : null };
        Run(p.Body, pv);
        for (int k = 0; k < e.Args.Count; k++) if (e.Args[k].output) Set(Need(v, e.Args[k].expr[0].S), pv[p.Params[k].name].V);
    }

    /// <summary>BEGIN, COMMIT or ROLLBACK, when SQLite's transaction state calls for it.</summary>
    public void Tran(string op)
    {
        // BEGIN inside an open transaction and COMMIT or ROLLBACK outside one are skipped without
        // error here, while SQL Server nests BEGIN TRANSACTION in @@TRANCOUNT and raises an error
        // for a COMMIT or ROLLBACK with no open transaction.
        if ((op == "BEGIN") == (raw.sqlite3_get_autocommit(h) != 0) && raw.sqlite3_exec(h, op) != 0) throw Err(op);
    }

    SqlErr Err(string sql)
    {
        var m = raw.sqlite3_errmsg(h).utf8_to_string();
        Console.Error.WriteLine($"sql stand-in [{db.Name}]: {m}\n  sql: {sql}");
        return new SqlErr(m);
    }

    sqlite3_stmt Prepare(string sql, Dictionary<string, Var> v)
    {
        if (Trace) Console.WriteLine($"sql stand-in [{db.Name}]: {sql}");
        if (raw.sqlite3_prepare_v2(h, sql, out sqlite3_stmt st) != 0) throw Err(sql);
        for (int i = 1; i <= raw.sqlite3_bind_parameter_count(st); i++)
        {
            var name = raw.sqlite3_bind_parameter_name(st, i).utf8_to_string();
            if (!v.TryGetValue(name, out var x)) { st.Dispose(); throw new SqlErr($"Must declare the scalar variable \"{name}\"."); }
            _ = x.V switch
            {
                null => raw.sqlite3_bind_null(st, i), long l => raw.sqlite3_bind_int64(st, i, l), double d => raw.sqlite3_bind_double(st, i, d),
                byte[] b => raw.sqlite3_bind_blob(st, i, b), var o => raw.sqlite3_bind_text(st, i, Values.ToStr(o))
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
        while ((rc = raw.sqlite3_step(st)) == raw.SQLITE_ROW) row(Enumerable.Range(0, n).Select(i => Col(st, i)).ToArray());
        if (rc != raw.SQLITE_DONE) throw Err(sql);
    }
    object Scalar(string expr, Dictionary<string, Var> v) { object r = null; Query("SELECT " + expr, v, x => r = x[0]); return r; }
    object Eval(List<Tok> e, Dictionary<string, Var> v) => Scalar(Rewrite.Tr(e), v);
    bool Truth(List<Tok> cond, Dictionary<string, Var> v) => Scalar($"CASE WHEN {Rewrite.Tr(cond)} THEN 1 ELSE 0 END", v) is 1L;

    /// <summary>Runs one SQL statement, writing its result set or row count.</summary>
    void Sql(List<Tok> toks, Dictionary<string, Var> v)
    {
        var sql = Rewrite.Tr(toks);
        using var st = Prepare(sql, v);
        int n = raw.sqlite3_column_count(st), rc = raw.sqlite3_step(st);
        if (rc != raw.SQLITE_ROW && rc != raw.SQLITE_DONE) throw Err(sql);
        if (n == 0)
        {
            if (toks[0].U is "INSERT" or "UPDATE" or "DELETE") w.Done(DoneTok, 0x10, 0xC5, raw.sqlite3_changes(h)); else w.Done(DoneTok, 0, 0xC6, 0);
            return;
        }
        List<SqlType> hints;
        try { hints = Hints.Of(toks, db, name => v.TryGetValue(name, out var x) ? x.T : null); }
        catch (Exception ex) { hints = []; if (Trace) Console.Error.WriteLine("hints: " + ex.Message); }
        var types = new SqlType[n]; var names = new string[n];
        for (int i = 0; i < n; i++)
        {
            // Else from the first row's value: an integer is int (bigint when large), and so is NULL.
            types[i] = db.ResultType(st, i, hints.ElementAtOrDefault(i)) ?? (rc != raw.SQLITE_ROW ? SqlType.NStr : raw.sqlite3_column_type(st, i) switch
            {
                raw.SQLITE_INTEGER => raw.sqlite3_column_int64(st, i) is >= int.MinValue and <= int.MaxValue ? SqlType.Int : SqlType.BigInt,
                raw.SQLITE_FLOAT => SqlType.Float, raw.SQLITE_TEXT => SqlType.NStr, raw.SQLITE_BLOB => SqlType.Bin, _ => SqlType.Int
            });
            var name = raw.sqlite3_column_name(st, i).utf8_to_string(); // SQL Server leaves expression columns unnamed
            names[i] = name.Length > 0 && !char.IsDigit(name[0]) && name.All(c => char.IsLetterOrDigit(c) || c is '_' or '$' or '#' or '@') ? name : "";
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
}
