// Stand-in for Microsoft SQL Server: listens on 127.0.0.1 and serves each TDS connection on its own thread
// (PRELOGIN, LOGIN7, SQL batches, RPC requests, transaction manager requests, attention).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlStub;

static class Program
{
    static string FindRoot(params string[] starts)
    {
        foreach (var s in starts)
            for (var d = new DirectoryInfo(s); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, "src", "App_Data", "Schema"))) return d.FullName;
        return Directory.GetCurrentDirectory();
    }

    static int Main(string[] args)
    {
        var file = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        string root = null; JsonElement? cfg = null;
        if (!File.Exists(file)) file = Path.Combine(FindRoot(Directory.GetCurrentDirectory()), "stubs", "SqlServer", "appsettings.json");
        if (File.Exists(file)) cfg = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }).RootElement;
        string Get(string k) => cfg is { } c && c.TryGetProperty(k, out var v) ? (v.ValueKind == JsonValueKind.Number ? v.GetRawText() : v.GetString()) : null;
        if (Get("root") is { } r) root = Path.GetFullPath(r, Path.GetDirectoryName(file));
        root ??= FindRoot(Directory.GetCurrentDirectory(), AppContext.BaseDirectory);
        Settings.Root = root;
        Settings.Port = args.Length > 0 ? int.Parse(args[0]) : int.TryParse(Get("port"), out var p) ? p : 14330;
        Settings.Data = Path.GetFullPath(Environment.GetEnvironmentVariable("SQLSTUB_DATA") is { Length: > 0 } e ? e : Get("data") ?? ".data/sql", root);
        if (cfg is { } cc && cc.TryGetProperty("schemas", out var sc))
            foreach (var s in sc.EnumerateObject()) Settings.Schemas[s.Name] = Path.GetFullPath(s.Value.GetString(), root);
        else { Settings.Schemas["origin"] = Path.Combine(root, "src/App_Data/Schema/origin.sql"); Settings.Schemas["*"] = Path.Combine(root, "src/App_Data/Schema/company.sql"); }

        Batteries_V2.Init();
        var listener = new TcpListener(IPAddress.Loopback, Settings.Port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{Settings.Port}; data in {Settings.Data}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }
}

sealed class RpcParam { public string Name; public byte Status; public SqlType T; public object V; public string Key => Name.ToLowerInvariant(); }

sealed class Session
{
    readonly TcpClient cl; Tds w; Db db; SqliteConnection c; Runner run; long tranId;
    public Session(TcpClient client) { cl = client; }

    public void Run()
    {
        try
        {
            using (cl)
            {
                w = new Tds(cl.GetStream());
                for (byte[] m; (m = w.Read(out var type, out var status)) != null;) Handle(type, status, m);
            }
        }
        catch (IOException) { }
        catch (Exception ex) { Console.Error.WriteLine("sql stand-in: connection failed: " + ex); }
        finally { c?.Dispose(); }
    }

    void Handle(byte type, byte status, byte[] m)
    {
        if (type == 0x12) { PreLogin(); return; }
        if (type == 0x10) { Login(m); return; }
        if (type == 0x06) { w.Discard(); w.End(0xFD, 0x20); return; }
        try
        {
            if (run == null) throw new SqlErr("Not logged in.", 18456);
            if ((status & 0x18) != 0) run.Tran("ROLLBACK");
            switch (type)
            {
                case 0x01: Batch(m); break;
                case 0x03: Rpc(m); break;
                case 0x0E: Tm(m); break;
                default: throw new SqlErr($"The stand-in does not handle TDS packet type {type}.", 50000);
            }
        }
        catch (AttnException) { if (Runner.Trace) Console.WriteLine("sql stand-in: attention"); w.End(0xFD, 0x20); }
        catch (Exception ex)
        {
            if (ex is not SqlErr) Console.Error.WriteLine("sql stand-in: " + ex);
            w.Error(ex.Message, ex is SqlErr se ? se.Number : 50000);
            w.End(type == 0x03 ? (byte)0xFE : (byte)0xFD, 0x02);
        }
    }

    void PreLogin()
    {
        // VERSION, ENCRYPTION (NOT_SUP), INSTOPT, THREADID (empty), MARS (off), terminator.
        byte[] data = { 13, 0, 0x0F, 0xA1, 0, 0, 2, 0, 0 };
        int off = 5 * 5 + 1;
        void Opt(byte tok, int at, int len) { w.B(tok); w.B((byte)((off + at) >> 8)); w.B((byte)(off + at)); w.B((byte)(len >> 8)); w.B((byte)len); }
        Opt(0, 0, 6); Opt(1, 6, 1); Opt(2, 7, 1); Opt(3, 8, 0); Opt(4, 8, 1); w.B(0xFF);
        w.Raw(data);
        w.Send();
    }

    void Login(byte[] m)
    {
        int pkt = BitConverter.ToInt32(m, 8), off = BitConverter.ToUInt16(m, 68), len = BitConverter.ToUInt16(m, 70);
        var name = len > 0 ? Encoding.Unicode.GetString(m, off, len * 2) : "master";
        try { db = Db.Get(name); c = db.Open(); run = new Runner(w, db, c); }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"sql stand-in: cannot open database '{name}': {ex}");
            w.Error($"Cannot open database \"{name}\" requested by the login. The login failed. ({ex.Message})", 4060, 11); w.End(0xFD, 0x02); return;
        }
        int size = pkt is >= 512 and <= 32767 ? pkt : 4096;
        w.Env(1, name, "master");
        w.EnvBin(7, Tds.Collation, Array.Empty<byte>());
        w.Env(2, "us_english", "");
        w.LoginAck();
        w.Env(4, size.ToString(), "4096");
        w.End();
        w.PacketSize = size;
    }

    void Batch(byte[] m)
    {
        var r = new Rd(m); r.SkipHeaders();
        var text = Encoding.Unicode.GetString(m, r.P, m.Length - r.P);
        run.DoneTok = 0xFD;
        var t = TSql.Lex(text);
        if (t.Count > 2 && (t[0].Is("CREATE") || t[0].Is("ALTER")) && (t[1].Is("PROC") || t[1].Is("PROCEDURE")))
        { var p = TSql.ParseProc(t); lock (db.Procs) db.Procs[p.Name] = p; } // kept in memory until the program stops
        else run.Run(TSql.Parse(t), new Dictionary<string, Var>());
        w.End();
    }

    void Rpc(byte[] m)
    {
        var r = new Rd(m); r.SkipHeaders();
        int nameLen = r.U16(), procId = 0; string name = null;
        if (nameLen == 0xFFFF) procId = r.U16(); else name = r.Ucs(nameLen);
        r.U16();
        var ps = new List<RpcParam>();
        while (!r.End && m[r.P] is not (0x80 or 0xFF or 0xFE))
        {
            var p = new RpcParam { Name = r.BVar(), Status = r.U8() };
            p.V = r.Value(out p.T); ps.Add(p);
        }
        if (procId == 10 || "sp_executesql".Equals(name, StringComparison.OrdinalIgnoreCase))
        {
            var stmt = SqlType.ToStr(ps[0].V); var decl = Runner.ParseDecl(ps.Count > 1 ? SqlType.ToStr(ps[1].V) : null);
            var vars = new Dictionary<string, Var>();
            for (int k = 2; k < ps.Count; k++)
            {
                var n = ps[k].Name.Length > 0 ? ps[k].Name : decl.ElementAtOrDefault(k - 2).Key ?? "@p" + k;
                if (!n.StartsWith("@")) n = "@" + n;
                ps[k].Name = n;
                var t = decl.TryGetValue(n.ToLowerInvariant(), out var dt) ? dt : ps[k].T;
                vars[ps[k].Key] = new Var { T = t, V = t.Store(ps[k].V) };
            }
            run.DoneTok = 0xFF;
            run.Run(TSql.Parse(TSql.Lex(stmt)), vars);
            w.ReturnStatus(0);
            for (int k = 2; k < ps.Count; k++)
                if ((ps[k].Status & 1) != 0) w.ReturnValue(k, ps[k].Name, vars[ps[k].Key].T, vars[ps[k].Key].V);
        }
        else if (procId != 0) throw new SqlErr($"The stand-in does not handle system procedure id {procId}.", 2812);
        else
        {
            var proc = run.Find(name);
            var (ret, pv) = run.Call(proc, ps.Select(x => (x.Name.Length > 0 ? (x.Name.StartsWith("@") ? x.Key : "@" + x.Key) : null, x.V)).ToList());
            w.ReturnStatus(ret);
            for (int k = 0; k < ps.Count; k++)
            {
                if ((ps[k].Status & 1) == 0) continue;
                var pn = ps[k].Name.Length > 0 ? (ps[k].Name.StartsWith("@") ? ps[k].Key : "@" + ps[k].Key) : k < proc.Params.Count ? proc.Params[k].name : null;
                if (pn != null && pv.TryGetValue(pn, out var v)) w.ReturnValue(k, ps[k].Name.Length > 0 ? ps[k].Name : pn, v.T, v.V);
            }
        }
        w.End(0xFE, 0);
    }

    void Tm(byte[] m)
    {
        var r = new Rd(m); r.SkipHeaders();
        int req = r.U16();
        byte[] Id() => BitConverter.GetBytes(tranId);
        switch (req)
        {
            case 5: run.Tran("BEGIN"); tranId++; w.EnvBin(8, Id(), Array.Empty<byte>()); break;
            case 7: case 8:
                {
                    var nm = r.End ? "" : r.BVar();
                    bool again = !r.End && (r.U8() & 1) != 0;
                    if (req == 8 && nm.Length > 0) { run.ExecRaw($"ROLLBACK TO \"{nm}\""); break; }
                    run.Tran(req == 7 ? "COMMIT" : "ROLLBACK");
                    w.EnvBin((byte)(req == 7 ? 9 : 10), Array.Empty<byte>(), Id());
                    if (again) { run.Tran("BEGIN"); tranId++; w.EnvBin(8, Id(), Array.Empty<byte>()); }
                    break;
                }
            case 9: run.ExecRaw($"SAVEPOINT \"{r.BVar()}\""); break;
            default: throw new SqlErr($"The stand-in does not handle transaction request {req}.", 50000);
        }
        w.End();
    }
}
