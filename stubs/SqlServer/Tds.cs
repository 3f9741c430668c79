// SQL Server stand-in for this project (TDS over SQLite), written for it: TDS tokens, column types and values.
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

enum K { I1, I2, I4, I8, Bit, F4, F8, Dec, Guid, Str, Bin, DT, Date, DT2 }

sealed class Col
{
    public string Name = ""; public K Kind; public byte Prec = 18, Scale;

    // Maps a SQL Server type name ("decimal(18,2)", "nvarchar(max)", "uniqueidentifier", ...) to a column; null if unknown.
    public static Col Of(string type)
    {
        if (string.IsNullOrEmpty(type)) return null;
        var t = type.ToLowerInvariant(); int p = t.IndexOf('(');
        var name = (p < 0 ? t : t[..p]).Trim();
        var args = p < 0 ? [] : t[(p + 1)..].TrimEnd(')').Split(',');
        // float(n) of any size maps to an 8-byte float, smalldatetime maps to a full datetime, and
        // datetimeoffset maps to datetime2 without its offset; SQL Server keeps each of these as
        // its own type.
        K? k = name switch
        {
            "int" => K.I4, "bigint" => K.I8, "smallint" => K.I2, "tinyint" => K.I1, "bit" => K.Bit,
            "float" or "double" => K.F8, "real" => K.F4, "decimal" or "numeric" or "money" or "smallmoney" => K.Dec,
            "uniqueidentifier" => K.Guid, "datetime" or "smalldatetime" => K.DT, "datetime2" or "datetimeoffset" => K.DT2, "date" => K.Date,
            "nvarchar" or "varchar" or "nchar" or "char" or "ntext" or "text" or "xml" or "sysname" => K.Str,
            "varbinary" or "binary" or "image" or "timestamp" or "rowversion" => K.Bin,
            _ => null
        };
        if (k == null) return null;
        var c = new Col { Kind = k.Value };
        // Here smallmoney gets precision 19, where SQL Server gives it 10. A bare decimal or
        // numeric gets precision 0 instead of SQL Server's default of 18.
        if (name.EndsWith("money")) { c.Prec = 19; c.Scale = 4; }
        else if (k == K.Dec) { c.Prec = args.Length > 0 && byte.TryParse(args[0], out var pr) ? pr : (byte)0; c.Scale = args.Length > 1 && byte.TryParse(args[1], out var sc) ? sc : (byte)0; }
        return c;
    }

    // SQLite value -> the .NET value of this column's type.
    public static long Long(object v) => v switch
    {
        long l => l, double d => (long)d, byte[] => 0,
        string s when bool.TryParse(s, out var b) => b ? 1 : 0,
        string s => long.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l : (long)double.Parse(s, CultureInfo.InvariantCulture),
        _ => Convert.ToInt64(v, CultureInfo.InvariantCulture)
    };
    public static double Dbl(object v) => v is string s ? double.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDouble(v, CultureInfo.InvariantCulture);
    public static string Str(object v) => v switch
    {
        string s => s, double d => d.ToString(CultureInfo.InvariantCulture), byte[] b => Encoding.UTF8.GetString(b),
        _ => Convert.ToString(v, CultureInfo.InvariantCulture)
    };
    public static Guid Guid(object v) => v is byte[] b && b.Length == 16 ? new Guid(b) : System.Guid.Parse(Str(v));
    public static string DateText(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    static readonly string[] DateForms = ["yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyyMMdd HH:mm:ss", "yyyyMMdd"];
    public static DateTime Date(object v)
    {
        var s = Str(v).Trim();
        return DateTime.TryParseExact(s, DateForms, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.Parse(s, CultureInfo.InvariantCulture);
    }

    // A SQLite value converted as T-SQL CAST/CONVERT to this type would, in its stored form.
    public object Store(object v)
    {
        if (v is null or DBNull) return null;
        // Out-of-range values are kept instead of raising SQL Server's overflow error, for example
        // 300 into tinyint or 12345 into decimal(3,0). Decimal halves round to even, so 2.5 at
        // scale 0 gives 2 here but 3 in SQL Server. Datetime2 keeps only milliseconds, where SQL
        // Server keeps 100-nanosecond units.
        return Kind switch
        {
            K.I1 or K.I2 or K.I4 or K.I8 => Long(v),
            K.Bit => Long(v) != 0 ? 1L : 0L,
            K.F4 or K.F8 => Dbl(v),
            K.Dec => Math.Round(Dbl(v), Scale),
            K.Guid => Guid(v).ToString("D").ToUpperInvariant(),
            K.Bin => v is byte[] ? v : Encoding.UTF8.GetBytes(Str(v)),
            K.DT or K.DT2 => DateText(Date(v)),
            K.Date => DateText(Date(v).Date),
            _ => Str(v)
        };
    }
}

// Builds the tokens of one server message.
sealed class TdsOut
{
    readonly MemoryStream ms = new();
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // SQL_Latin1_General_CP1_CI_AS
    public byte[] ToArray() => ms.ToArray();
    public void B(int b) => ms.WriteByte((byte)b);
    public void Bytes(ReadOnlySpan<byte> b) => ms.Write(b);
    public void U16(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); ms.Write(s); }
    public void I32(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); ms.Write(s); }
    public void I64(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); ms.Write(s); }
    public void BVar(string s) { B(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

    void Sized(int token, Action<TdsOut> body) { var o = new TdsOut(); body(o); var b = o.ToArray(); B(token); U16(b.Length); Bytes(b); }
    public void Env(int type, string nv, string ov) => Sized(0xE3, o => { o.B(type); o.BVar(nv); o.BVar(ov); });
    public void Env(int type, byte[] nv, byte[] ov) => Sized(0xE3, o => { o.B(type); o.B(nv.Length); o.Bytes(nv); o.B(ov.Length); o.Bytes(ov); });
    public void Done(int token, int status, int cmd, long count) { B(token); U16(status); U16(cmd); I64(count); }
    public void Error(int number, int cls, string msg) => Sized(0xAA, o =>
    {
        if (msg.Length > 4000) msg = msg[..4000];
        o.I32(number); o.B(1); o.B(cls); o.U16(msg.Length); o.Bytes(Encoding.Unicode.GetBytes(msg)); o.BVar("SqlServerStandIn"); o.BVar(""); o.I32(1);
    });
    public void LoginAck(uint tds) => Sized(0xAD, o =>
    {
        o.B(1); Span<byte> v = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(v, tds); o.Bytes(v);
        o.BVar("Microsoft SQL Server"); o.Bytes([12, 0, 0x07, 0xD0]);
    });
    public void ReturnStatus(int v) { B(0x79); I32(v); }

    public void ColMetadata(Col[] cols)
    {
        B(0x81); U16(cols.Length);
        foreach (var c in cols)
        {
            // Every column is announced as nullable whatever its declaration, while SQL Server
            // reports each column's actual nullability.
            I32(0); U16(0x0001); // user type, flags: nullable
            switch (c.Kind)
            {
                case K.I1 or K.I2 or K.I4 or K.I8: B(0x26); B(Size(c.Kind)); break;
                case K.Bit: B(0x68); B(1); break;
                case K.F4 or K.F8: B(0x6D); B(c.Kind == K.F4 ? 4 : 8); break;
                case K.Dec: B(0x6A); B(17); B(c.Prec); B(c.Scale); break;
                case K.Guid: B(0x24); B(16); break;
                // Every string column goes out as nvarchar(max) and every binary column as
                // varbinary(max), ignoring the declared length and whether it was varchar. SQL
                // Server sends the declared type.
                case K.Str: B(0xE7); U16(0xFFFF); Bytes(Collation); break;
                case K.Bin: B(0xA5); U16(0xFFFF); break;
                case K.DT: B(0x6F); B(8); break;
                case K.Date: B(0x28); break;
                // Scale is always sent as 7, so a declared datetime2(n) or a datetimeoffset column
                // is not reflected. SQL Server sends the declared scale and a distinct
                // datetimeoffset type.
                case K.DT2: B(0x2A); B(7); break;
            }
            BVar(c.Name);
        }
    }
    static int Size(K k) => k switch { K.I1 => 1, K.I2 => 2, K.I4 => 4, _ => 8 };

    public void Row(Col[] cols, object[] vals)
    {
        B(0xD1);
        for (int i = 0; i < cols.Length; i++)
        {
            var c = cols[i]; var v = vals[i];
            if (v is null or DBNull) { if (c.Kind is K.Str or K.Bin) I64(-1); else B(0); continue; }
            switch (c.Kind)
            {
                case K.I1 or K.I2 or K.I4 or K.I8:
                    { int n = Size(c.Kind); B(n); Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, Col.Long(v)); Bytes(s[..n]); break; }
                case K.Bit: B(1); B(Col.Long(v) != 0 ? 1 : 0); break;
                case K.F4: B(4); I32(BitConverter.SingleToInt32Bits((float)Col.Dbl(v))); break;
                case K.F8: B(8); I64(BitConverter.DoubleToInt64Bits(Col.Dbl(v))); break;
                case K.Dec:
                    {
                        var d = v is long l ? l : v is string s ? decimal.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture) : (decimal)Col.Dbl(v);
                        var m = new BigInteger(Math.Round(d, c.Scale) * (decimal)Math.Pow(10, c.Scale));
                        var mag = new byte[16]; BigInteger.Abs(m).TryWriteBytes(mag, out _, isUnsigned: true);
                        B(17); B(m.Sign < 0 ? 0 : 1); Bytes(mag); break;
                    }
                case K.Guid: B(16); Bytes(Col.Guid(v).ToByteArray()); break;
                case K.Str: Plp(Encoding.Unicode.GetBytes(Col.Str(v))); break;
                case K.Bin: Plp(v as byte[] ?? Encoding.UTF8.GetBytes(Col.Str(v))); break;
                case K.DT:
                    {
                        var d = Col.Date(v); long t300 = (long)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
                        int days = (d.Date - new DateTime(1900, 1, 1)).Days; if (t300 >= 300L * 86400) { days++; t300 = 0; }
                        B(8); I32(days); I32((int)t300); break;
                    }
                case K.Date: B(3); Days(Col.Date(v)); break;
                case K.DT2:
                    {
                        var d = Col.Date(v); B(8); Span<byte> s = stackalloc byte[8];
                        BinaryPrimitives.WriteInt64LittleEndian(s, d.TimeOfDay.Ticks); Bytes(s[..5]); Days(d); break;
                    }
            }
        }
    }
    void Days(DateTime d) { int n = (int)(d.Date.Ticks / TimeSpan.TicksPerDay); B(n & 0xFF); B((n >> 8) & 0xFF); B((n >> 16) & 0xFF); }
    void Plp(byte[] b) { I64(b.Length); if (b.Length > 0) { I32(b.Length); Bytes(b); } I32(0); }
}

// Reads a client message (LOGIN7, RPC parameters).
sealed class TdsIn(byte[] d, int p = 0)
{
    public int Pos = p; public bool End => Pos >= d.Length;
    public byte U8() => d[Pos++];
    public int U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(Pos)); Pos += 2; return v; }
    public int I32() { var v = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(Pos)); Pos += 4; return v; }
    public long I64() { var v = BinaryPrimitives.ReadInt64LittleEndian(d.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var b = d.AsSpan(Pos, n).ToArray(); Pos += n; return b; }
    public string Chars(int n) => Encoding.Unicode.GetString(Bytes(2 * n));
    public void SkipHeaders() { if (d.Length >= 4) Pos += BinaryPrimitives.ReadInt32LittleEndian(d); }

    static readonly Encoding Ansi = CodePagesEncodingProvider.Instance.GetEncoding(1252);

    // One RPC parameter value (after its name and status), as the value bound into SQLite.
    public object Value()
    {
        byte t = U8();
        switch (t)
        {
            case 0x1F: return null;
            case 0x30: return (long)U8();
            case 0x32: return U8() != 0 ? 1L : 0L;
            case 0x34: return (long)(short)U16();
            case 0x38: return (long)I32();
            case 0x7F: return I64();
            case 0x3B: return (double)BitConverter.Int32BitsToSingle(I32());
            case 0x3E: return BitConverter.Int64BitsToDouble(I64());
            case 0x3A or 0x3C or 0x3D or 0x7A: return Fixed(t, Bytes(t switch { 0x3A or 0x7A => 4, _ => 8 }));
            case 0x24 or 0x26 or 0x68 or 0x6D or 0x6E or 0x6F: { U8(); int n = U8(); return n == 0 ? null : Fixed(t, Bytes(n)); }
            case 0x6A or 0x6C:
                {
                    U8(); U8(); int scale = U8(); int n = U8(); if (n == 0) return null;
                    var b = Bytes(n); var m = new BigInteger(b.AsSpan(1), isUnsigned: true);
                    // Decimal and numeric parameters come back as double, so digits beyond double
                    // precision are lost; SQL Server keeps them exact.
                    var dec = (decimal)m / (decimal)Math.Pow(10, scale); return (double)(b[0] == 0 ? -dec : dec);
                }
            case 0x28: { int n = U8(); return n == 0 ? null : Col.DateText(DayOf(Bytes(3), 0)); }
            case 0x29 or 0x2A or 0x2B:
                {
                    int scale = U8(); int n = U8(); if (n == 0) return null;
                    var b = Bytes(n); int tl = t == 0x29 ? n : t == 0x2A ? n - 3 : n - 5; long ticks = 0;
                    for (int i = tl - 1; i >= 0; i--) ticks = ticks * 256 + b[i];
                    for (int i = scale; i < 7; i++) ticks *= 10;
                    if (t == 0x29) return new TimeSpan(ticks).ToString("c");
                    var dt = DayOf(b, tl).AddTicks(ticks);
                    // The offset is folded into the local time and then dropped, while SQL Server
                    // keeps a datetimeoffset's offset with the value.
                    if (t == 0x2B) dt = dt.AddMinutes((short)(b[n - 2] | b[n - 1] << 8));
                    return Col.DateText(dt);
                }
            case 0xA5 or 0xA7 or 0xAD or 0xAF or 0xE7 or 0xEF:
                {
                    int max = U16(); if (t is 0xA7 or 0xAF or 0xE7 or 0xEF) Bytes(5);
                    byte[] b;
                    if (max == 0xFFFF) b = Plp();
                    else { int n = U16(); b = n == 0xFFFF ? null : Bytes(n); }
                    return b == null ? null : t is 0xA5 or 0xAD ? b : Text(t, b);
                }
            case 0x22 or 0x23 or 0x63:
                {
                    I32(); if (t != 0x22) Bytes(5);
                    int n = I32(); if (n == -1) return null;
                    var b = Bytes(n); return t == 0x22 ? b : Text(t, b);
                }
            default: throw new SqlError(8016, $"Parameter type 0x{t:X2} is not supported by this SQL Server stand-in.");
        }
    }
    static string Text(byte t, byte[] b) => t is 0xE7 or 0xEF or 0x63 ? Encoding.Unicode.GetString(b) : Ansi.GetString(b);
    byte[] Plp()
    {
        if ((ulong)I64() == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (int n; (n = I32()) != 0;) ms.Write(Bytes(n));
        return ms.ToArray();
    }
    static DateTime DayOf(byte[] b, int o) => new DateTime((b[o] | b[o + 1] << 8 | b[o + 2] << 16) * TimeSpan.TicksPerDay);
    static object Fixed(byte t, byte[] b)
    {
        int n = b.Length;
        switch (t)
        {
            case 0x24: return new Guid(b).ToString("D").ToUpperInvariant();
            case 0x26: return n switch { 1 => (long)b[0], 2 => (long)BitConverter.ToInt16(b), 4 => (long)BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) };
            case 0x68: return b[0] != 0 ? 1L : 0L;
            case 0x6D: return n == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
            case 0x3C or 0x7A or 0x6E: // money
                // Money parameters also become double here rather than staying exact to four
                // decimal places as in SQL Server.
                return (n == 4 ? BitConverter.ToInt32(b) : ((long)BitConverter.ToInt32(b) << 32) | BitConverter.ToUInt32(b, 4)) / 10000.0;
            default: // datetime (8) or smalldatetime (4)
                var d = new DateTime(1900, 1, 1);
                return Col.DateText(n == 4 ? d.AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2))
                                           : d.AddDays(BitConverter.ToInt32(b)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * (TimeSpan.TicksPerSecond / 300.0))));
        }
    }
}

sealed class SqlError(int number, string message, int cls = 16) : Exception(message)
{
    public int Number = number, Class = cls;
}
