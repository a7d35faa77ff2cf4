// Stand-in for Microsoft SQL Server: the TDS 7.4 wire protocol (packets, tokens, data types).
using System.Globalization;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlStub;

// Ordered from narrowest to widest, for the type of arithmetic.
enum K { Bit, Int, BigInt, DateTime, Dec, Float, Str, Bin }

/// <summary>A SQL Server data type as the stand-in knows it (Len: characters, for CAST only; Scale: of decimals).</summary>
sealed record SqlType(K Kind, int Len = -1, byte Scale = 0)
{
    public static readonly SqlType Int = new(K.Int), BigInt = new(K.BigInt), Bit = new(K.Bit), Float = new(K.Float),
        NStr = new(K.Str), Bin = new(K.Bin), DateTime = new(K.DateTime), Dec = new(K.Dec);

    /// <summary>
    /// smallint and tinyint are read as int, real as float, and date, smalldatetime and datetime2
    /// as datetime, and any unlisted type name gives null, where SQL Server keeps each of these
    /// types distinct.
    /// </summary>
    public static SqlType Parse(string name, string a1 = null, string a2 = null) => name.ToLowerInvariant() switch
    {
        "int" or "smallint" or "tinyint" => Int,
        "bigint" => BigInt,
        "bit" => Bit,
        "decimal" or "numeric" => new(K.Dec, -1, byte.TryParse(a2, out var s) ? s : (byte)0),
        "float" or "real" => Float,
        "nvarchar" or "varchar" or "nchar" or "char" => new(K.Str, int.TryParse(a1, out var n) ? n : -1),
        "varbinary" or "binary" or "image" => Bin,
        "datetime" or "datetime2" or "smalldatetime" or "date" => DateTime,
        _ => null
    };

    /// <summary>Converts a value to this type's SQLite storage form.</summary>
    public object Store(object v) => v == null ? null : Kind switch
    {
        K.Bit => Values.ToLong(v) != 0 ? 1L : 0L,
        K.Int or K.BigInt => Values.ToLong(v),
        K.Float or K.Dec => Values.ToDouble(v),
        K.DateTime => Values.DateText(Values.ToDate(v)),
        K.Bin => v is string s ? Encoding.UTF8.GetBytes(s) : v,
        _ => Values.ToStr(v)
    };
}

/// <summary>Conversions from SQLite's storage values (long, double, string, byte[], null).</summary>
static class Values
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public static long ToLong(object v) => v switch
    {
        long l => l, double d => (long)Math.Round(d), string s => long.TryParse(s, out var l) ? l : (long)double.Parse(s, Inv), _ => 0
    };
    public static double ToDouble(object v) => v switch { long l => l, double d => d, string s => double.Parse(s, Inv), _ => 0 };
    public static string ToStr(object v) => v switch
    {
        null => null, string s => s, double d => d.ToString("R", Inv), byte[] b => Encoding.UTF8.GetString(b), _ => Convert.ToString(v, Inv)
    };
    public static DateTime ToDate(object v) => DateTime.Parse(ToStr(v), Inv);
    public static string DateText(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);
}

sealed class AttnException : Exception { }
sealed class SqlErr(string message) : Exception(message) { }

/// <summary>Reads the little-endian payload of a client message.</summary>
sealed class Rd(byte[] b)
{
    public int P;
    public bool End => P >= b.Length;
    public byte U8() => b[P++];
    public ushort U16() { P += 2; return BitConverter.ToUInt16(b, P - 2); }
    public int I32() { P += 4; return BitConverter.ToInt32(b, P - 4); }
    public byte[] Bytes(int n) { P += n; return b[(P - n)..P]; }
    public string Ucs(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
    public string BVar() => Ucs(U8());
    public void SkipHeaders() => P = BitConverter.ToInt32(b, 0);
    static long Le(ReadOnlySpan<byte> x) => (long)new BigInteger(x, isUnsigned: true);

    /// <summary>Reads an RPC parameter's TYPE_INFO and value, returning the value in SQLite storage form.</summary>
    public object Value(out SqlType t)
    {
        byte ty = U8();
        if (ty is 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD) // (n)varchar, varbinary: 2-byte length or PLP
        {
            bool bin = ty is 0xA5 or 0xAD, plp = U16() == 0xFFFF;
            if (!bin) Bytes(5);
            t = bin ? SqlType.Bin : SqlType.NStr;
            var raw = plp ? Plp() : U16() is var n && n == 0xFFFF ? null : Bytes(n);
            return raw == null || bin ? raw : ty is 0xE7 or 0xEF ? Encoding.Unicode.GetString(raw) : Encoding.Latin1.GetString(raw);
        }
        int arg = U8(); byte scale = 0;
        if (ty is 0x6A or 0x6C) { U8(); scale = U8(); }
        // A parameter of any TDS type not listed here throws SqlErr, where SQL Server accepts and
        // reads parameters of all its types.
        t = ty switch
        {
            0x26 => arg == 8 ? SqlType.BigInt : SqlType.Int, 0x68 => SqlType.Bit, 0x6D => SqlType.Float, 0x6A or 0x6C => new(K.Dec, -1, scale),
            0x6F or 0x2A => SqlType.DateTime, _ => throw new SqlErr($"The stand-in does not read parameters of TDS type 0x{ty:X2}.")
        };
        int l = U8(); if (l == 0) return null;
        var x = Bytes(l);
        return ty switch
        {
            0x26 => l == 1 ? x[0] : (long)new BigInteger(x),
            0x68 => x[0] != 0 ? 1L : 0L,
            0x6D => BitConverter.ToDouble(x),
            0x6A or 0x6C => (x[0] == 1 ? 1 : -1) * (double)Le(x.AsSpan(1)) / Math.Pow(10, scale),
            0x6F => Values.DateText(new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(x)).AddTicks((long)Math.Round(BitConverter.ToUInt32(x, 4) * (10_000_000 / 300.0)))),
            _ => Values.DateText(new DateTime(Le(x.AsSpan(l - 3)) * TimeSpan.TicksPerDay + Le(x.AsSpan(0, l - 3)) * (long)Math.Pow(10, 7 - arg))) // datetime2
        };
    }
    byte[] Plp()
    {
        if (BitConverter.ToInt64(Bytes(8)) == -1) return null;
        var ms = new MemoryStream();
        for (int n; (n = I32()) != 0;) ms.Write(Bytes(n));
        return ms.ToArray();
    }
}

/// <summary>One client connection's packet stream: reads messages, buffers and sends token streams.</summary>
sealed class Tds(NetworkStream s)
{
    readonly MemoryStream o = new(); byte pid = 1;
    public int PacketSize = 4096;
    (byte tok, ushort st, ushort cmd, long n)? pending;
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    /// <summary>Reads one message, its packets joined; throws EndOfStreamException when the client has gone.</summary>
    public byte[] Read(out byte type, out byte status)
    {
        var ms = new MemoryStream(); var h = new byte[8]; type = status = 0;
        for (bool first = true; ; first = false)
        {
            s.ReadExactly(h);
            if (first) (type, status) = (h[0], h[1]);
            var body = new byte[(h[2] << 8 | h[3]) - 8];
            s.ReadExactly(body); ms.Write(body);
            if ((h[1] & 1) != 0) return ms.ToArray();
        }
    }

    public void B(byte v) => o.WriteByte(v);
    public void Raw(ReadOnlySpan<byte> v) => o.Write(v);
    public void U16(int v) { B((byte)v); B((byte)(v >> 8)); }
    public void I32(int v) => Raw(BitConverter.GetBytes(v));
    public void I64(long v) => Raw(BitConverter.GetBytes(v));
    void Ucs(string v) => Raw(Encoding.Unicode.GetBytes(v));
    void BVar(string v) { B((byte)v.Length); Ucs(v); }

    void Flush(bool last)
    {
        var d = o.ToArray(); int max = PacketSize - 8, off = 0;
        for (; d.Length - off > max; off += max) Packet(d.AsSpan(off, max), false);
        o.SetLength(0);
        if (last) { Packet(d.AsSpan(off), true); pid = 1; } else o.Write(d, off, d.Length - off);
    }
    void Packet(ReadOnlySpan<byte> d, bool last)
    {
        var p = new byte[d.Length + 8];
        p[0] = 4; p[1] = (byte)(last ? 1 : 0); p[2] = (byte)(p.Length >> 8); p[3] = (byte)p.Length; p[6] = pid++;
        d.CopyTo(p.AsSpan(8)); s.Write(p);
    }
    /// <summary>Sends whole packets while a result set is being written; stops the request on the client's ATTENTION (cancel).</summary>
    public void MaybeFlush()
    {
        if (o.Length < 2 * (PacketSize - 8)) return;
        Flush(false);
        if (s.DataAvailable) { Read(out var type, out _); if (type == 6) throw new AttnException(); }
    }
    public void Send() => Flush(true);
    public void Discard() { o.SetLength(0); pending = null; }

    /// <summary>Ends the response: the pending DONE becomes final, or the given final DONE is written.</summary>
    public void End(byte finalTok = 0xFD, ushort st = 0)
    {
        if (finalTok == 0xFD && st == 0 && pending is { } p) { pending = null; DoneRaw(p.tok, p.st, p.cmd, p.n); }
        else { Tok(); DoneRaw(finalTok, st, 0, 0); }
        Send();
    }
    /// <summary>Writes the pending DONE, with the MORE bit, before any other token.</summary>
    void Tok() { if (pending is { } p) { pending = null; DoneRaw(p.tok, (ushort)(p.st | 1), p.cmd, p.n); } }
    void DoneRaw(byte tok, ushort st, ushort cmd, long n) { B(tok); U16(st); U16(cmd); I64(n); }
    public void Done(byte tok, ushort st, ushort cmd, long n) { Tok(); pending = (tok, st, cmd, n); }
    /// <summary>
    /// Every error goes out with the same fixed number, state, class and line and the server name
    /// SQLSTUB, where SQL Server sends each error's own values.
    /// </summary>
    public void Error(string msg)
    {
        Tok(); const string srv = "SQLSTUB";
        B(0xAA); U16(4 + 1 + 1 + 2 + msg.Length * 2 + 1 + srv.Length * 2 + 1 + 4); I32(50000); B(1); B(16); U16(msg.Length); Ucs(msg); BVar(srv); B(0); I32(1);
    }
    public void Env(byte type, string nv, string ov) { Tok(); B(0xE3); U16(3 + 2 * (nv.Length + ov.Length)); B(type); BVar(nv); BVar(ov); }
    public void EnvBin(byte type, byte[] nv, byte[] ov) { Tok(); B(0xE3); U16(3 + nv.Length + ov.Length); B(type); B((byte)nv.Length); Raw(nv); B((byte)ov.Length); Raw(ov); }
    public void LoginAck()
    {
        const string prog = "Microsoft SQL Server";
        B(0xAD); U16(1 + 4 + 1 + prog.Length * 2 + 4); B(1); Raw([0x74, 0, 0, 4]); BVar(prog); Raw([13, 0, 0x0F, 0xA1]); // TDS 7.4, version 13.0.4001
    }
    public void ReturnStatus(int v) { Tok(); B(0x79); I32(v); }
    public void ReturnValue(int ordinal, string name, SqlType t, object v) { Tok(); B(0xAC); U16(ordinal); BVar(name); B(1); I32(0); U16(1); TypeInfo(t); Value(t, v); }
    public void ColMeta(SqlType[] ts, string[] names)
    {
        Tok(); B(0x81); U16(ts.Length);
        for (int i = 0; i < ts.Length; i++) { I32(0); U16(0x09); TypeInfo(ts[i]); BVar(names[i]); }
    }
    // Strings and binaries always go as nvarchar(max) and varbinary(max).
    void TypeInfo(SqlType t) => Raw(t.Kind switch
    {
        K.Int => [0x26, 4], K.BigInt => [0x26, 8], K.Bit => [0x68, 1], K.Dec => [0x6A, 17, 38, t.Scale], K.Float => [0x6D, 8],
        K.Str => [0xE7, 0xFF, 0xFF, .. Collation], K.Bin => [0xA5, 0xFF, 0xFF], _ => (byte[])[0x6F, 8]
    });
    /// <summary>Writes a value (SQLite storage form) as the given type.</summary>
    public void Value(SqlType t, object v)
    {
        if (v == null) { if (t.Kind is K.Str or K.Bin) I64(-1); else B(0); return; }
        switch (t.Kind)
        {
            case K.Int: B(4); I32((int)Values.ToLong(v)); break;
            case K.BigInt: B(8); I64(Values.ToLong(v)); break;
            case K.Bit: B(1); B((byte)(Values.ToLong(v) != 0 ? 1 : 0)); break;
            case K.Float: B(8); I64(BitConverter.DoubleToInt64Bits(Values.ToDouble(v))); break;
            case K.Dec:
                {
                    decimal d = v is long l ? l : (decimal)Values.ToDouble(v);
                    var bytes = new byte[16]; new BigInteger(Math.Round(Math.Abs(d) * (decimal)Math.Pow(10, t.Scale))).TryWriteBytes(bytes, out _, true);
                    B(17); B((byte)(d < 0 ? 0 : 1)); Raw(bytes); break;
                }
            // Every date and time column goes out as datetime, with its time rounded to 1/300
            // second, where SQL Server sends date, time and datetime2 columns in their own types
            // and precision.
            case K.DateTime:
                {
                    var d = Values.ToDate(v);
                    B(8); I32((d.Date - new DateTime(1900, 1, 1)).Days); I32((int)Math.Round(d.TimeOfDay.Ticks * 300.0 / 10_000_000)); break;
                }
            default: // PLP: total length, one chunk, terminator
                {
                    var raw = t.Kind == K.Bin ? v as byte[] ?? Encoding.UTF8.GetBytes(Values.ToStr(v)) : Encoding.Unicode.GetBytes(Values.ToStr(v));
                    I64(raw.Length); if (raw.Length > 0) { I32(raw.Length); Raw(raw); } I32(0); break;
                }
        }
    }
}
