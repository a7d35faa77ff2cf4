// Stand-in for Microsoft SQL Server: listens on 127.0.0.1 and serves each TDS connection on its own thread
// (PRELOGIN, LOGIN7, SQL batches, sp_executesql RPCs, transaction manager requests, attention).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace SqlStub;

/// <summary>
/// Accepts TCP connections on the loopback address and serves each TDS session on its own
/// background thread, against SQLite databases configured from appsettings.json.
/// </summary>
static class Program
{
    /// <summary>The repo root: the first folder up from start that holds src/App_Data/Schema.</summary>
    static string FindRoot(string start)
    {
        for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
            if (Directory.Exists(Path.Combine(d.FullName, "src", "App_Data", "Schema"))) return d.FullName;
        return null;
    }

    static void Main(string[] args)
    {
        var root = FindRoot(Directory.GetCurrentDirectory()) ?? FindRoot(AppContext.BaseDirectory) ?? Directory.GetCurrentDirectory();
        var cfg = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"))).RootElement;
        int port = args.Length > 0 ? int.Parse(args[0]) : cfg.GetProperty("port").GetInt32();
        Db.Data = Path.GetFullPath(Environment.GetEnvironmentVariable("SQLSTUB_DATA") is { Length: > 0 } e ? e : cfg.GetProperty("data").GetString(), root);
        if (cfg.TryGetProperty("aesPassphrase", out var aes)) Db.AesPassphrase = aes.GetString();
        foreach (var s in cfg.GetProperty("schemas").EnumerateObject()) Db.Schemas[s.Name] = Path.GetFullPath(s.Value.GetString(), root);
        SQLitePCL.Batteries_V2.Init();
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{port}; data in {Db.Data}");
        while (true)
        {
            var client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(() => new Session(client).Run()) { IsBackground = true }.Start();
        }
    }
}

sealed class Session(TcpClient client)
{
    Tds w; SqliteConnection c; Runner run; long tranId;

    public void Run()
    {
        try
        {
            using (client)
            {
                w = new Tds(client.GetStream());
                while (true) { var m = w.Read(out var type, out var status); Handle(type, status, m); }
            }
        }
        catch (IOException) { } // the client has gone
        catch (Exception ex) { Console.Error.WriteLine("sql stand-in: connection failed: " + ex); }
        finally { c?.Dispose(); }
    }

    void Handle(byte type, byte status, byte[] m)
    {
        if (type == 0x12) { PreLogin(); return; }
        if (type == 0x10) { Login(m); return; }
        if (type == 0x06) { w.Discard(); w.End(0xFD, 0x20); return; } // attention after the response was sent
        try
        {
            if ((status & 0x18) != 0) run.Tran("ROLLBACK"); // a pooled connection's reset ends its abandoned transaction
            var r = new Rd(m); r.SkipHeaders();
            if (type == 0x01) { run.DoneTok = 0xFD; run.Run(TSql.Parse(Encoding.Unicode.GetString(m, r.P, m.Length - r.P)), []); w.End(); }
            else if (type == 0x03) Rpc(r);
            else Tm(r);
        }
        catch (AttnException) { w.End(0xFD, 0x20); }
        catch (Exception ex)
        {
            if (ex is not SqlErr) Console.Error.WriteLine("sql stand-in: " + ex);
            w.Error(ex.Message);
            w.End(type == 0x03 ? (byte)0xFE : (byte)0xFD, 0x02);
        }
    }

    void PreLogin()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID (empty), MARS (off), terminator, then the data.
        byte[] opts = [0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 13, 0, 0x0F, 0xA1, 0, 0, 2, 0, 0];
        w.Raw(opts); w.Send();
    }

    void Login(byte[] m)
    {
        // Only the packet size and database name are read from LOGIN7, so the user name and
        // password are never checked, unlike SQL Server, which authenticates the login.
        int size = Math.Clamp(BitConverter.ToInt32(m, 8), 512, 32767), off = BitConverter.ToUInt16(m, 68), len = BitConverter.ToUInt16(m, 70);
        var name = len > 0 ? Encoding.Unicode.GetString(m, off, len * 2) : "master";
        try { var db = Db.Get(name); c = db.Open(); run = new Runner(w, db, c.Handle); }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"sql stand-in: cannot open database '{name}': {ex}");
            w.Error($"Cannot open database \"{name}\" requested by the login. The login failed. ({ex.Message})"); w.End(0xFD, 0x02); return;
        }
        w.Env(1, name, "master"); w.EnvBin(7, Tds.Collation, []); w.LoginAck(); w.Env(4, size.ToString(), "4096"); w.End();
        w.PacketSize = size;
    }

    /// <summary>sp_executesql, the procedure that SqlClient and EF call by RPC: the statement, its declarations, then the values.</summary>
    void Rpc(Rd r)
    {
        int nameLen = r.U16();
        var name = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "") : r.Ucs(nameLen);
        if (!name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase)) throw new SqlErr($"The stand-in runs no procedure '{name}' by RPC.");
        r.U16();
        var ps = new List<(string name, byte status, Var v)>();
        while (!r.End) { var n = r.BVar(); var st = r.U8(); var v = r.Value(out var t); ps.Add((n, st, new Var { T = t, V = v })); }
        run.DoneTok = 0xFF;
        // The sp_executesql declaration string (the second value) is skipped and each variable's
        // type comes from its RPC value, so parameters missing from the declarations are not
        // rejected as SQL Server rejects them.
        run.Run(TSql.Parse(Values.ToStr(ps[0].v.V)), ps.Skip(2).ToDictionary(p => p.name.ToLowerInvariant(), p => p.v));
        w.ReturnStatus(0);
        for (int k = 2; k < ps.Count; k++) if ((ps[k].status & 1) != 0) w.ReturnValue(k, ps[k].name, ps[k].v.T, ps[k].v.V);
        w.End(0xFE, 0);
    }

    /// <summary>Transaction manager request: begin (5), commit (7) or rollback (8).</summary>
    void Tm(Rd r)
    {
        int req = r.U16();
        if (req == 5) { run.Tran("BEGIN"); w.EnvBin(8, BitConverter.GetBytes(++tranId), []); }
        else { run.Tran(req == 7 ? "COMMIT" : "ROLLBACK"); w.EnvBin((byte)(req == 7 ? 9 : 10), [], BitConverter.GetBytes(tranId)); }
        w.End();
    }
}
