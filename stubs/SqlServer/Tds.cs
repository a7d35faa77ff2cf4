// Stand-in for Microsoft SQL Server: the TDS 7.4 wire protocol (packets, tokens, data types).
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlStub;

enum K { Int, BigInt, SmallInt, TinyInt, Bit, Dec, Float, Str, Bin, DateTime, DateTime2, Date, Guid }

/// <summary>A SQL Server data type as the stand-in knows it (Len: characters or bytes, -1 = MAX).</summary>
sealed class SqlType
{
    public K Kind; public int Len; public byte Prec, Scale;
    public SqlType(K k, int len = -1, byte p = 38, byte s = 0) { Kind = k; Len = len; Prec = p; Scale = s; }
    public static readonly SqlType Int = new(K.Int), BigInt = new(K.BigInt), Bit = new(K.Bit), Float = new(K.Float),
        NStr = new(K.Str), Bin = new(K.Bin), DateTime = new(K.DateTime), Guid = new(K.Guid), Dec38 = new(K.Dec, -1, 38, 0);

    public static SqlType Parse(string name, string a1 = null, string a2 = null)
    {
        int n = a1 == null ? 0 : a1.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : int.TryParse(a1, out var x) ? x : 0;
        byte sc = (byte)(int.TryParse(a2, out var y) ? y : 0);
        switch (name.ToLowerInvariant())
        {
            case "int": case "integer": return Int;
            case "bigint": return BigInt;
            case "smallint": return new(K.SmallInt);
            case "tinyint": return new(K.TinyInt);
            case "bit": case "boolean": return Bit;
            case "decimal": case "numeric": case "dec": return new(K.Dec, -1, (byte)(a1 == null ? 18 : n), sc);
            case "money": return new(K.Dec, -1, 19, 4);
            case "smallmoney": return new(K.Dec, -1, 10, 4);
            case "float": case "real": case "double": return Float;
            case "nvarchar": case "varchar": case "nchar": case "char": case "sysname": case "text": case "ntext": case "xml": case "time":
                return new(K.Str, a1 == null ? (name.Length > 4 && name.EndsWith("text", StringComparison.OrdinalIgnoreCase) || name == "xml" ? -1 : 30) : n);
            case "varbinary": case "binary": case "image": case "timestamp": case "rowversion": case "blob":
                return new(K.Bin, a1 == null ? (name.Equals("image", StringComparison.OrdinalIgnoreCase) ? -1 : 8) : n);
            case "datetime": case "smalldatetime": return DateTime;
            case "datetime2": case "datetimeoffset": return new(K.DateTime2);
            case "date": return new(K.Date);
            case "uniqueidentifier": return Guid;
            default: return null;
        }
    }

    /// <summary>Parses a declared type such as "NVARCHAR(100)" or "DECIMAL(18, 6)".</summary>
    public static SqlType FromDecl(string decl)
    {
        if (string.IsNullOrWhiteSpace(decl)) return null;
        var p = decl.Split('(', ')', ',');
        return Parse(p[0].Trim(), p.Length > 1 ? p[1].Trim() : null, p.Length > 2 && p[2].Trim() != "" ? p[2].Trim() : null);
    }

    // Conversions from SQLite's storage values (long, double, string, byte[], null).
    static readonly string[] DateFormats = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd", "yyyy-MM-dd HH:mm", "yyyy-MM-ddTHH:mm", "yyyy.MM.dd", "yyyyMMdd", "MM/dd/yyyy", "MM/dd/yyyy HH:mm:ss" };
    public static long ToLong(object v) => v switch
    {
        long l => l, double d => (long)Math.Round(d), byte[] b => b.Length,
        string s => long.TryParse(s.Trim(), out var l) ? l : double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (long)d
            : throw new SqlErr($"Conversion failed when converting the nvarchar value '{s}' to data type int.", 245),
        _ => 0
    };
    public static double ToDouble(object v) => v switch
    {
        long l => l, double d => d, string s => double.Parse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture), _ => 0
    };
    public static string ToStr(object v) => v switch
    {
        null => null, string s => s, double d => d.ToString("R", CultureInfo.InvariantCulture), byte[] b => Encoding.UTF8.GetString(b),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture)
    };
    public static System.DateTime ToDate(object v)
    {
        var s = ToStr(v)?.Trim();
        if (System.DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        if (System.DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
        throw new SqlErr($"Conversion failed when converting date and/or time from character string '{s}'.", 241);
    }
    public static string DateText(System.DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    /// <summary>Converts a value to this type's SQLite storage form.</summary>
    public object Store(object v)
    {
        if (v == null) return null;
        switch (Kind)
        {
            case K.Bit: return ToLong(v) != 0 ? 1L : 0L;
            case K.Int: case K.BigInt: case K.SmallInt: case K.TinyInt: return ToLong(v);
            case K.Float: case K.Dec: return ToDouble(v);
            case K.Bin: return v is byte[] ? v : v is string s ? Encoding.UTF8.GetBytes(s) : BitConverter.GetBytes(ToLong(v));
            case K.DateTime: case K.DateTime2: return DateText(ToDate(v));
            case K.Date: return ToDate(v).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            default: return ToStr(v);
        }
    }
}

sealed class AttnException : Exception { }
sealed class SqlErr : Exception { public int Number; public SqlErr(string m, int n = 50000) : base(m) { Number = n; } }

/// <summary>Reads the little-endian payload of a client message.</summary>
sealed class Rd
{
    readonly byte[] b; public int P;
    public Rd(byte[] data, int p = 0) { b = data; P = p; }
    public bool End => P >= b.Length;
    public byte U8() => b[P++];
    public ushort U16() { P += 2; return BitConverter.ToUInt16(b, P - 2); }
    public short I16() => (short)U16();
    public int I32() { P += 4; return BitConverter.ToInt32(b, P - 4); }
    public uint U32() => (uint)I32();
    public long I64() { P += 8; return BitConverter.ToInt64(b, P - 8); }
    public double F64() { P += 8; return BitConverter.ToDouble(b, P - 8); }
    public float F32() { P += 4; return BitConverter.ToSingle(b, P - 4); }
    public byte[] Bytes(int n) { var r = b.AsSpan(P, n).ToArray(); P += n; return r; }
    public string Ucs(int chars) { var s = Encoding.Unicode.GetString(b, P, chars * 2); P += chars * 2; return s; }
    public string BVar() => Ucs(U8());
    public void SkipHeaders() { if (b.Length >= 4) { int n = BitConverter.ToInt32(b, 0); if (n >= 4 && n <= b.Length) P = n; } }
    public byte[] Plp()
    {
        if ((ulong)I64() == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (int n; (n = I32()) != 0;) ms.Write(Bytes(n));
        return ms.ToArray();
    }
    static long Le(byte[] x) { long r = 0; for (int i = x.Length - 1; i >= 0; i--) r = r << 8 | x[i]; return r; }
    static DateTime Day(long days, long ticks) => new DateTime(1, 1, 1).AddDays(days).AddTicks(ticks);

    /// <summary>Reads an RPC parameter's TYPE_INFO and value; returns the value in SQLite storage form.</summary>
    public object Value(out SqlType t)
    {
        byte ty = U8(); int l;
        switch (ty)
        {
            case 0x26: { int ml = U8(); t = ml == 8 ? SqlType.BigInt : ml == 2 ? new(K.SmallInt) : ml == 1 ? new(K.TinyInt) : SqlType.Int; return Int(U8()); }
            case 0x68: U8(); t = SqlType.Bit; return (l = U8()) == 0 ? null : (long)(U8() != 0 ? 1 : 0);
            case 0x6D: U8(); t = SqlType.Float; return (l = U8()) == 0 ? null : l == 4 ? F32() : F64();
            case 0x6A: case 0x6C:
                {
                    U8(); byte p = U8(), s = U8(); t = new(K.Dec, -1, p, s);
                    if ((l = U8()) == 0) return null;
                    bool pos = U8() == 1; var mag = new BigInteger(Bytes(l - 1), isUnsigned: true);
                    return (pos ? 1 : -1) * (double)mag / Math.Pow(10, s);
                }
            case 0x6E: U8(); t = new(K.Dec, -1, 19, 4); return (l = U8()) == 0 ? null : Money(l);
            case 0x6F: U8(); t = SqlType.DateTime; return (l = U8()) == 0 ? null : Dt(l);
            case 0x28: t = new(K.Date); return (l = U8()) == 0 ? null : Day(Le(Bytes(3)), 0).ToString("yyyy-MM-dd");
            case 0x2A: case 0x2B:
                {
                    int sc = U8(); t = new(K.DateTime2);
                    if ((l = U8()) == 0) return null;
                    long ticks = Le(Bytes(l - (ty == 0x2B ? 5 : 3))) * (long)Math.Pow(10, 7 - sc);
                    var d = Day(Le(Bytes(3)), ticks);
                    if (ty == 0x2B) d = d.AddMinutes(I16());
                    return SqlType.DateText(d);
                }
            case 0x24: U8(); t = SqlType.Guid; return (l = U8()) == 0 ? null : new Guid(Bytes(16)).ToString().ToUpperInvariant();
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                {
                    int ml = U16(); bool bin = ty is 0xA5 or 0xAD, wide = ty is 0xE7 or 0xEF;
                    if (!bin) Bytes(5);
                    t = new(bin ? K.Bin : K.Str, ml == 0xFFFF ? -1 : wide ? ml / 2 : ml);
                    byte[] raw = ml == 0xFFFF ? Plp() : (l = U16()) == 0xFFFF ? null : Bytes(l);
                    return raw == null ? null : bin ? raw : wide ? Encoding.Unicode.GetString(raw) : Encoding.Latin1.GetString(raw);
                }
            case 0x63: case 0x23: case 0x22:
                {
                    I32(); if (ty != 0x22) Bytes(5);
                    t = new(ty == 0x22 ? K.Bin : K.Str, -1);
                    if ((l = I32()) == -1) return null;
                    var raw = Bytes(l);
                    return ty == 0x22 ? raw : ty == 0x63 ? Encoding.Unicode.GetString(raw) : Encoding.Latin1.GetString(raw);
                }
            default: throw new SqlErr($"The stand-in does not read parameters of TDS type 0x{ty:X2}.", 8016);
        }
    }
    object Int(int l) => l switch { 0 => null, 1 => (long)U8(), 2 => (long)I16(), 4 => (long)I32(), _ => I64() };
    object Money(int l) => l == 4 ? I32() / 10000.0 : ((long)I32() << 32 | U32()) / 10000.0;
    object Dt(int l) => SqlType.DateText(l == 4 ? new DateTime(1900, 1, 1).AddDays(U16()).AddMinutes(U16())
        : new DateTime(1900, 1, 1).AddDays(I32()).AddTicks((long)Math.Round(U32() * (10_000_000 / 300.0))));
}

/// <summary>One client connection's packet stream: reads messages, buffers and sends token streams.</summary>
sealed class Tds
{
    readonly Stream s; readonly MemoryStream o = new(); byte pid = 1;
    public int PacketSize = 4096;
    (byte tok, ushort st, ushort cmd, long n)? pending;
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    public Tds(Stream stream) { s = stream; }

    bool Fill(byte[] buf, int n) { for (int r = 0; r < n;) { int k = s.Read(buf, r, n - r); if (k <= 0) return false; r += k; } return true; }
    public byte[] Read(out byte type, out byte status)
    {
        var ms = new MemoryStream(); var h = new byte[8]; type = status = 0;
        for (bool first = true; ; first = false)
        {
            if (!Fill(h, 8)) return null;
            if (first) { type = h[0]; status = h[1]; }
            var body = new byte[(h[2] << 8 | h[3]) - 8];
            if (!Fill(body, body.Length)) return null;
            ms.Write(body);
            if ((h[1] & 1) != 0) return ms.ToArray();
        }
    }

    // --- raw writers
    public void B(byte v) => o.WriteByte(v);
    public void Raw(ReadOnlySpan<byte> v) => o.Write(v);
    public void U16(int v) { B((byte)v); B((byte)(v >> 8)); }
    public void I32(int v) => Raw(BitConverter.GetBytes(v));
    public void I64(long v) => Raw(BitConverter.GetBytes(v));
    public void Ucs(string v) => Raw(Encoding.Unicode.GetBytes(v ?? ""));
    public void BVar(string v) { B((byte)(v ?? "").Length); Ucs(v); }
    public void UsVar(string v) { U16((v ?? "").Length); Ucs(v); }

    void Send(byte[] data, int off, int n, bool last)
    {
        var p = new byte[n + 8];
        p[0] = 4; p[1] = (byte)(last ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[6] = pid++;
        Buffer.BlockCopy(data, off, p, 8, n); s.Write(p);
    }
    /// <summary>Sends whole packets while a result set is still being written.</summary>
    public void MaybeFlush()
    {
        int max = PacketSize - 8; if (o.Length < max * 2) return;
        var d = o.ToArray(); int off = 0;
        for (; d.Length - off > max; off += max) Send(d, off, max, false);
        o.SetLength(0); o.Write(d, off, d.Length - off);
        // The client may have sent ATTENTION (cancel) meanwhile: stop the running request.
        if (s is System.Net.Sockets.NetworkStream ns && ns.DataAvailable && Read(out var type, out _) != null && type == 6) throw new AttnException();
    }
    /// <summary>Ends the response: the pending DONE becomes final (or the given final token is written).</summary>
    public void End(byte finalTok = 0xFD, ushort st = 0)
    {
        if (finalTok == 0xFD && st == 0 && pending is { } p) { pending = null; DoneRaw(p.tok, p.st, p.cmd, p.n); }
        else { Tok(); DoneRaw(finalTok, st, 0, 0); }
        Send();
    }
    /// <summary>Sends the buffered tokens as one message.</summary>
    public void Send()
    {
        var d = o.ToArray(); o.SetLength(0); int max = PacketSize - 8, off = 0;
        do { int n = Math.Min(max, d.Length - off); Send(d, off, n, off + n == d.Length); off += n; } while (off < d.Length);
        s.Flush(); pid = 1;
    }
    public void Discard() { o.SetLength(0); pending = null; }

    // --- tokens
    /// <summary>Writes the pending DONE with the MORE bit before any other token.</summary>
    public void Tok() { if (pending is { } p) { pending = null; DoneRaw(p.tok, (ushort)(p.st | 1), p.cmd, p.n); } }
    void DoneRaw(byte tok, ushort st, ushort cmd, long n) { B(tok); U16(st); U16(cmd); I64(n); }
    public void Done(byte tok, ushort st, ushort cmd, long n) { Tok(); pending = (tok, st, cmd, n); }
    public void Error(string msg, int num, byte cls = 16, string proc = "")
    {
        Tok(); string srv = "SQLSTUB";
        B(0xAA); U16(4 + 1 + 1 + 2 + msg.Length * 2 + 1 + srv.Length * 2 + 1 + proc.Length * 2 + 4);
        I32(num); B(1); B(cls); UsVar(msg); BVar(srv); BVar(proc); I32(1);
    }
    public void Env(byte type, string nv, string ov) { Tok(); B(0xE3); U16(3 + 2 * (nv.Length + ov.Length)); B(type); BVar(nv); BVar(ov); }
    public void EnvBin(byte type, byte[] nv, byte[] ov) { Tok(); B(0xE3); U16(3 + nv.Length + ov.Length); B(type); B((byte)nv.Length); Raw(nv); B((byte)ov.Length); Raw(ov); }
    public void LoginAck()
    {
        const string prog = "Microsoft SQL Server";
        B(0xAD); U16(1 + 4 + 1 + prog.Length * 2 + 4); B(1); Raw(new byte[] { 0x74, 0, 0, 4 }); BVar(prog);
        Raw(new byte[] { 13, 0, 0x0F, 0xA1 }); // 13.0.4001
    }
    public void ReturnStatus(int v) { Tok(); B(0x79); I32(v); }
    public void ReturnValue(int ordinal, string name, SqlType t, object v)
    {
        Tok(); B(0xAC); U16(ordinal); BVar(name); B(1); I32(0); U16(1); TypeInfo(t); Value(t, v);
    }
    public void ColMeta(IList<SqlType> ts, IList<string> names)
    {
        Tok(); B(0x81); U16(ts.Count);
        for (int i = 0; i < ts.Count; i++) { I32(0); U16(0x09); TypeInfo(ts[i]); BVar(names[i]); }
    }
    static bool Max(SqlType t) => t.Len < 0 || t.Len > (t.Kind == K.Str ? 4000 : 8000);
    public void TypeInfo(SqlType t)
    {
        switch (t.Kind)
        {
            case K.Int: B(0x26); B(4); break;
            case K.BigInt: B(0x26); B(8); break;
            case K.SmallInt: B(0x26); B(2); break;
            case K.TinyInt: B(0x26); B(1); break;
            case K.Bit: B(0x68); B(1); break;
            case K.Dec: B(0x6A); B(17); B(38); B(t.Scale); break;
            case K.Float: B(0x6D); B(8); break;
            case K.Str: B(0xE7); U16(Max(t) ? 0xFFFF : Math.Max(1, t.Len) * 2); Raw(Collation); break;
            case K.Bin: B(0xA5); U16(Max(t) ? 0xFFFF : Math.Max(1, t.Len)); break;
            case K.DateTime: B(0x6F); B(8); break;
            case K.DateTime2: B(0x2A); B(7); break;
            case K.Date: B(0x28); break;
            case K.Guid: B(0x24); B(16); break;
        }
    }
    /// <summary>Writes a value (SQLite storage form) as the given type.</summary>
    public void Value(SqlType t, object v)
    {
        if (v == null)
        {
            if (t.Kind is K.Str or K.Bin) { if (Max(t)) I64(-1); else U16(0xFFFF); } else B(0);
            return;
        }
        switch (t.Kind)
        {
            case K.Int: B(4); I32((int)SqlType.ToLong(v)); break;
            case K.BigInt: B(8); I64(SqlType.ToLong(v)); break;
            case K.SmallInt: B(2); U16((short)SqlType.ToLong(v)); break;
            case K.TinyInt: B(1); B((byte)SqlType.ToLong(v)); break;
            case K.Bit: B(1); B((byte)(SqlType.ToLong(v) != 0 ? 1 : 0)); break;
            case K.Float: B(8); Raw(BitConverter.GetBytes(SqlType.ToDouble(v))); break;
            case K.Dec:
                {
                    decimal d = v is long l ? l : v is string s ? decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture) : (decimal)SqlType.ToDouble(v);
                    var mag = new BigInteger(Math.Round(Math.Abs(d) * (decimal)Math.Pow(10, t.Scale)));
                    var bytes = new byte[16]; mag.TryWriteBytes(bytes, out _, isUnsigned: true);
                    B(17); B((byte)(d < 0 ? 0 : 1)); Raw(bytes); break;
                }
            case K.Str: case K.Bin:
                {
                    var raw = t.Kind == K.Bin ? (v as byte[] ?? Encoding.UTF8.GetBytes(SqlType.ToStr(v))) : Encoding.Unicode.GetBytes(SqlType.ToStr(v));
                    if (Max(t)) { I64(raw.Length); if (raw.Length > 0) { I32(raw.Length); Raw(raw); } I32(0); }
                    else { int n = Math.Min(raw.Length, 8000); U16(n); Raw(raw.AsSpan(0, n)); }
                    break;
                }
            case K.DateTime:
                {
                    var d = SqlType.ToDate(v); var day = d.Date;
                    B(8); I32((int)(day - new DateTime(1900, 1, 1)).TotalDays); I32((int)Math.Round((d - day).Ticks * 300.0 / 10_000_000)); break;
                }
            case K.DateTime2:
                {
                    var d = SqlType.ToDate(v); B(8);
                    Raw(BitConverter.GetBytes((d - d.Date).Ticks).AsSpan(0, 5)); Raw(BitConverter.GetBytes(d.Date.Ticks / TimeSpan.TicksPerDay).AsSpan(0, 3)); break;
                }
            case K.Date: B(3); Raw(BitConverter.GetBytes(SqlType.ToDate(v).Ticks / TimeSpan.TicksPerDay).AsSpan(0, 3)); break;
            case K.Guid: B(16); Raw((v is byte[] g && g.Length == 16 ? new Guid(g) : Guid.Parse(SqlType.ToStr(v))).ToByteArray()); break;
        }
    }
}
