// Stand-in SQL Server, part of stubs/SqlServer: the TDS 7.4 wire format as the MS-TDS specification
// gives it, for the packets, tokens and data types that Lanralin.SqlDB.DB exchanges with a server.
using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

static class Tds
{
    public const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18;
    public const ushort DoneMore = 1, DoneError = 2, DoneCount = 0x10, DoneAttention = 0x20;
    // Latin1_General, case- and accent-insensitive, SQL sort order 52: the server's default collation.
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    /// <summary>Reads one message, joining its packets; null when the client has gone.</summary>
    public static byte[] Read(Stream s, out byte type, out byte status)
    {
        var body = new MemoryStream();
        var head = new byte[8];
        type = status = 0;
        do
        {
            if (!Fill(s, head)) return null;
            var part = new byte[((head[2] << 8) | head[3]) - 8];
            if (!Fill(s, part)) return null;
            body.Write(part);
            if (body.Length == part.Length) { type = head[0]; status = head[1]; }
        } while ((head[1] & 1) == 0);
        return body.ToArray();
    }

    static bool Fill(Stream s, byte[] buf)
    {
        for (int n = 0, got; n < buf.Length; n += got)
            if ((got = s.Read(buf, n, buf.Length - n)) == 0) return false;
        return true;
    }

    /// <summary>Sends a message in packets of at most packetSize bytes, the last one marked end of message.</summary>
    public static void Send(Stream s, byte type, byte[] data, int packetSize)
    {
        int room = packetSize - 8, id = 1;
        for (int at = 0; at < data.Length || at == 0; at += room)
        {
            int n = Math.Min(room, data.Length - at);
            bool last = at + n >= data.Length;
            s.Write(new byte[] { type, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 });
            s.Write(data, at, n);
            if (last) break;
        }
        s.Flush();
    }

    public static void BVarChar(this BinaryWriter w, string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
    public static void UsVarChar(this BinaryWriter w, string s) { w.Write((ushort)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
    public static string BVarChar(this BinaryReader r) { return Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)); }

    /// <summary>Writes a token whose body follows a two-byte length.</summary>
    public static void Token(this BinaryWriter w, byte token, Action<BinaryWriter> body)
    {
        var m = new MemoryStream();
        body(new BinaryWriter(m));
        w.Write(token);
        w.Write((ushort)m.Length);
        w.Write(m.ToArray());
    }

    public static void Done(this BinaryWriter w, byte token, ushort status, long count)
    {
        w.Write(token);
        w.Write((ushort)(status | (count >= 0 ? DoneCount : 0)));
        w.Write((ushort)0);
        w.Write(Math.Max(count, 0));
    }

    public static void Error(this BinaryWriter w, string message)
    {
        w.Token(0xAA, b => { b.Write(50000); b.Write((byte)1); b.Write((byte)16); b.UsVarChar(message); b.BVarChar("standin"); b.BVarChar(""); b.Write(1); });
    }
}

/// <summary>
/// One TDS data type, as a TYPE_INFO gives it: the types that SqlClient sends as parameters and
/// that results are described with.
/// </summary>
class SqlType
{
    public const byte IntN = 0x26, BitN = 0x68, DecimalN = 0x6A, NumericN = 0x6C, FloatN = 0x6D, DateTimeN = 0x6F, NVarChar = 0xE7, Xml = 0xF1;
    const ushort Max = 0xFFFF;
    static readonly DateTime Epoch = new DateTime(1900, 1, 1);

    public byte Code;
    public int Length;
    public byte Precision, Scale;

    public static SqlType Read(BinaryReader r)
    {
        var t = new SqlType { Code = r.ReadByte() };
        switch (t.Code)
        {
            case IntN: case BitN: case FloatN: case DateTimeN: t.Length = r.ReadByte(); break;
            case DecimalN: case NumericN: t.Length = r.ReadByte(); t.Precision = r.ReadByte(); t.Scale = r.ReadByte(); break;
            case NVarChar: t.Length = r.ReadUInt16(); r.ReadBytes(5); break;
            case Xml: if (r.ReadByte() != 0) throw new NotSupportedException("xml schema collections"); t.Length = Max; break;
            // Any other parameter type fails the request with an error, where SQL Server accepts
            // the full set of TDS types.
            default: throw new NotSupportedException("TDS type 0x" + t.Code.ToString("X2"));
        }
        return t;
    }

    public void Write(BinaryWriter w)
    {
        w.Write(Code);
        switch (Code)
        {
            case DecimalN: case NumericN: w.Write((byte)Length); w.Write(Precision); w.Write(Scale); break;
            case NVarChar: w.Write((ushort)Length); w.Write(Tds.Collation); break;
            case Xml: w.Write((byte)0); break;
            default: w.Write((byte)Length); break;
        }
    }

    public object ReadValue(BinaryReader r)
    {
        if (Code == NVarChar && Length != Max)
        {
            int n = r.ReadUInt16();
            return n == Max ? null : Encoding.Unicode.GetString(r.ReadBytes(n));
        }
        if (Length == Max) return ReadPlp(r);
        int len = r.ReadByte();
        if (len == 0) return null;
        var b = r.ReadBytes(len);
        switch (Code)
        {
            case IntN: return len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b) : len == 4 ? BitConverter.ToInt32(b) : (object)BitConverter.ToInt64(b);
            case BitN: return b[0] != 0;
            case FloatN: return len == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b);
            case DateTimeN:
                if (len == 4) return Epoch.AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2));
                return Epoch.AddDays(BitConverter.ToInt32(b)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
            default:
                var part = new int[3];
                for (int i = 1; i < len; i++)
                    if (b[i] != 0) part[(i - 1) / 4] |= b[i] << (8 * ((i - 1) % 4));
                return new decimal(part[0], part[1], part[2], b[0] == 0, Scale);
        }
    }

    static string ReadPlp(BinaryReader r)
    {
        if (r.ReadUInt64() == ulong.MaxValue) return null;
        var m = new MemoryStream();
        for (int n; (n = r.ReadInt32()) != 0;) m.Write(r.ReadBytes(n));
        return Encoding.Unicode.GetString(m.ToArray());
    }

    public void WriteValue(BinaryWriter w, object v)
    {
        if (Code == NVarChar || Code == Xml)
        {
            var text = v == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
            if (Length != Max) { w.Write((ushort)(text == null ? Max : text.Length)); if (text != null) w.Write(text); return; }
            w.Write(text == null ? ulong.MaxValue : (ulong)text.Length);
            if (text == null) return;
            if (text.Length > 0) { w.Write(text.Length); w.Write(text); }
            w.Write(0);
            return;
        }
        if (v == null) { w.Write((byte)0); return; }
        switch (Code)
        {
            case IntN:
                w.Write((byte)Length);
                w.Write(BitConverter.GetBytes(Convert.ToInt64(v, CultureInfo.InvariantCulture)), 0, Length);
                break;
            case BitN: w.Write((byte)1); w.Write(Convert.ToBoolean(v, CultureInfo.InvariantCulture)); break;
            case FloatN: w.Write((byte)8); w.Write(Convert.ToDouble(v, CultureInfo.InvariantCulture)); break;
            case DateTimeN:
                var t = v as DateTime? ?? DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                w.Write((byte)8);
                w.Write((t.Date - Epoch).Days);
                w.Write((uint)Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3));
                break;
            default:
                var d = decimal.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture), Scale);
                for (int i = 0; i < Scale; i++) d *= 10;
                var bits = decimal.GetBits(decimal.Truncate(d));
                w.Write((byte)Length);
                w.Write((byte)(d < 0 ? 0 : 1));
                for (int i = 0; i < Length - 1; i++) w.Write(i < 12 ? (byte)(bits[i / 4] >> (8 * (i % 4))) : (byte)0);
                break;
        }
    }

    /// <summary>The result type of a declared column type such as "decimal(18,4)"; null when it names none of these.</summary>
    public static SqlType Declared(string decl)
    {
        var m = System.Text.RegularExpressions.Regex.Match(decl ?? "", @"^\s*(\w+)\s*(?:\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\))?");
        switch (m.Groups[1].Value.ToLowerInvariant())
        {
            // smallint and tinyint come back as 4-byte int, and real below as 8-byte float, where
            // SQL Server returns 2-, 1- and 4-byte values.
            case "int": case "integer": case "smallint": case "tinyint": return new SqlType { Code = IntN, Length = 4 };
            case "bigint": return new SqlType { Code = IntN, Length = 8 };
            case "bit": return new SqlType { Code = BitN, Length = 1 };
            case "float": case "real": return new SqlType { Code = FloatN, Length = 8 };
            // date, datetime2 and smalldatetime are all returned as 8-byte datetime, where SQL
            // Server keeps each type.
            case "datetime": case "datetime2": case "date": case "smalldatetime": return new SqlType { Code = DateTimeN, Length = 8 };
            case "xml": return new SqlType { Code = Xml, Length = Max };
            // char, varchar and text are returned as nvarchar(max), where SQL Server returns them
            // in their own types.
            case "nvarchar": case "varchar": case "nchar": case "char": case "text": case "ntext": return Text();
            case "decimal": case "numeric": case "money":
                // money has no precision in its declaration, so it becomes decimal(18,0) here and
                // its four decimal places are rounded away on output, where SQL Server's money
                // keeps them.
                byte p = byte.Parse(m.Groups[2].Success ? m.Groups[2].Value : "18"), s = byte.Parse(m.Groups[3].Success ? m.Groups[3].Value : "0");
                return new SqlType { Code = DecimalN, Precision = p, Scale = s, Length = p <= 9 ? 5 : p <= 19 ? 9 : p <= 28 ? 13 : 17 };
            default: return null;
        }
    }

    public static SqlType Text() { return new SqlType { Code = NVarChar, Length = Max }; }

    /// <summary>The result type of a column with no declared type, from the values it holds.</summary>
    public static SqlType Of(IEnumerable<object> values)
    {
        var set = values.Where(v => v != null).ToList();
        if (set.Count == 0 || set.Any(v => !(v is long) && !(v is double))) return Text();
        if (set.Any(v => v is double)) return new SqlType { Code = FloatN, Length = 8 };
        return new SqlType { Code = IntN, Length = set.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? 4 : 8 };
    }
}
