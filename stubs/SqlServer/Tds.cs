// Stand-in for SQL Server: reads the typed values of TDS requests and writes the tokens of TDS answers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Result columns go out with only the eight types in ColumnType, picked from SQLite's declared
    /// column types or from the values, so a client sees INT, BIGINT, BIT, FLOAT, DATETIME,
    /// NVARCHAR or VARBINARY where SQL Server would report the table's real types, such as DECIMAL
    /// or SMALLINT.
    /// </summary>
    internal enum ColumnType { Int, BigInt, Bit, Float, DateTime, NVarChar, NVarCharMax, VarBinary }

    internal class TdsReader
    {
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        private readonly byte[] _data;
        private int _pos;

        public TdsReader(byte[] data, int pos)
        {
            _data = data;
            _pos = pos;
        }

        public bool AtEnd => _pos >= _data.Length;
        public byte Byte() => _data[_pos++];
        public ushort UInt16() { ushort v = BitConverter.ToUInt16(_data, _pos); _pos += 2; return v; }
        public int Int32() { int v = BitConverter.ToInt32(_data, _pos); _pos += 4; return v; }
        public byte[] Bytes(int n) { byte[] v = new byte[n]; Buffer.BlockCopy(_data, _pos, v, 0, n); _pos += n; return v; }
        public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

        /// <summary>
        /// A TYPE_INFO and the value that follows it, as a value that SQLite takes: long, double,
        /// string (also for dates), byte[] or DBNull.
        /// </summary>
        public object TypedValue()
        {
            byte type = Byte();
            switch (type)
            {
                case 0x1F: return DBNull.Value;                          // NULL
                case 0x30: case 0x32: return (long)Byte();               // TINYINT, BIT
                case 0x34: return (long)BitConverter.ToInt16(Bytes(2));  // SMALLINT
                case 0x38: return (long)Int32();                         // INT
                case 0x7F: return BitConverter.ToInt64(Bytes(8));        // BIGINT
                case 0x3E: return BitConverter.ToDouble(Bytes(8));       // FLOAT
                case 0x3D: return DateValue(Bytes(8));                   // DATETIME
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24:  // INTN, BITN, FLTN, DATETIMN, GUID
                    {
                        Byte();
                        int length = Byte();
                        if (length == 0)
                            return DBNull.Value;
                        byte[] v = Bytes(length);
                        switch (type)
                        {
                            case 0x6D: return length == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v);
                            case 0x6F: return DateValue(v);
                            case 0x24: return new Guid(v).ToString();
                            default:
                                return length switch { 1 => (long)v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) };
                        }
                    }
                case 0x6A: case 0x6C:                                    // DECIMAL, NUMERIC
                    {
                        Byte();
                        Byte();
                        int scale = Byte();
                        int length = Byte();
                        if (length == 0)
                            return DBNull.Value;
                        bool positive = Byte() == 1;
                        byte[] m = Bytes(length - 1);
                        decimal d = new decimal(BitConverter.ToInt32(m, 0), m.Length > 4 ? BitConverter.ToInt32(m, 4) : 0,
                            m.Length > 8 ? BitConverter.ToInt32(m, 8) : 0, !positive, (byte)scale);
                        // DECIMAL and NUMERIC values become double here, so digits beyond a
                        // double's precision are lost, whereas SQL Server keeps the exact decimal.
                        return (double)d;
                    }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: // (N)VARCHAR, (N)CHAR, VARBINARY, BINARY
                    {
                        ushort maxLength = UInt16();
                        if (type != 0xA5 && type != 0xAD)
                            Bytes(5); // collation
                        byte[] v;
                        if (maxLength == 0xFFFF)
                            v = PartiallyLengthPrefixed();
                        else
                        {
                            ushort length = UInt16();
                            v = length == 0xFFFF ? null : Bytes(length);
                        }
                        return Decode(type, v);
                    }
                case 0x23: case 0x63: case 0x22:                         // TEXT, NTEXT, IMAGE
                    {
                        Int32();
                        if (type != 0x22)
                            Bytes(5); // collation
                        int length = Int32();
                        return Decode(type, length == -1 ? null : Bytes(length));
                    }
                default:
                    throw new InvalidDataException(string.Format("Unsupported parameter type 0x{0:X2}", type));
            }
        }

        private byte[] PartiallyLengthPrefixed()
        {
            ulong total = BitConverter.ToUInt64(Bytes(8));
            if (total == ulong.MaxValue)
                return null;
            MemoryStream ms = new MemoryStream();
            for (int chunk = Int32(); chunk != 0; chunk = Int32())
                ms.Write(Bytes(chunk));
            return ms.ToArray();
        }

        private static object Decode(byte type, byte[] v)
        {
            if (v == null)
                return DBNull.Value;
            switch (type)
            {
                case 0xE7: case 0xEF: case 0x63: return Encoding.Unicode.GetString(v);
                case 0xA7: case 0xAF: case 0x23: return Encoding.Latin1.GetString(v);
                default: return v;
            }
        }

        private static string DateValue(byte[] v)
        {
            if (v.Length == 4)
                return Executor.FormatDate(BaseDate.AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2)));
            return Executor.FormatDate(BaseDate.AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(BitConverter.ToUInt32(v, 4) * 10 / 3.0));
        }
    }

    internal class TokenWriter
    {
        public const byte DoneToken = 0xFD, DoneProcToken = 0xFE, DoneInProcToken = 0xFF;
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        public const ushort CurCmdSelect = 0xC1, CurCmdInsert = 0xC3, CurCmdDelete = 0xC4, CurCmdUpdate = 0xC5;
        /// <summary>Latin1_General_CI_AS.</summary>
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);

        private readonly MemoryStream _ms = new MemoryStream();
        private readonly BinaryWriter _w;

        public TokenWriter()
        {
            _w = new BinaryWriter(_ms);
        }

        public byte[] ToArray()
        {
            _w.Flush();
            return _ms.ToArray();
        }

        private static byte[] BVarChar(string s)
        {
            byte[] text = Encoding.Unicode.GetBytes(s);
            return new[] { (byte)s.Length }.Concat(text).ToArray();
        }

        private void Token(byte token, byte[] body)
        {
            _w.Write(token);
            _w.Write((ushort)body.Length);
            _w.Write(body);
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Token(0xE3, new[] { type }.Concat(BVarChar(newValue)).Concat(BVarChar(oldValue)).ToArray());
        }

        public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
        {
            Token(0xE3, new[] { type, (byte)newValue.Length }.Concat(newValue).Concat(new[] { (byte)oldValue.Length }).Concat(oldValue).ToArray());
        }

        public void LoginAck()
        {
            // The acknowledgement always names the same fixed server version as the pre-login
            // answer, whereas SQL Server reports its own build.
            Token(0xAD, new byte[] { 1, 0x74, 0x00, 0x00, 0x04 }.Concat(BVarChar("Microsoft SQL Server")).Concat(new byte[] { 16, 0, 0x03, 0xE8 }).ToArray());
        }

        public void Done(byte token, ushort status, ushort curCmd, long count)
        {
            _w.Write(token);
            _w.Write(status);
            _w.Write(curCmd);
            _w.Write(count);
        }

        public void ReturnStatus(int value)
        {
            _w.Write((byte)0x79);
            _w.Write(value);
        }

        public void Error(string message)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter b = new BinaryWriter(body);
            b.Write(50000);
            b.Write((byte)1);  // state
            b.Write((byte)16); // class
            b.Write((ushort)message.Length);
            b.Write(Encoding.Unicode.GetBytes(message));
            b.Write(BVarChar("SqlServerStandIn"));
            b.Write((byte)0);  // procedure
            b.Write(1);        // line
            b.Flush();
            Token(0xAA, body.ToArray());
        }

        /// <summary>
        /// The column's type from its declared type, or from its values where it has none.
        /// </summary>
        public static ColumnType TypeFor(string declared, IEnumerable<object> values)
        {
            string d = (declared ?? "").ToUpperInvariant();
            if (d == "BIT")
                return ColumnType.Bit;
            if (d.Contains("INT"))
                return values.Any(v => v is long l && (l > int.MaxValue || l < int.MinValue)) ? ColumnType.BigInt : ColumnType.Int;
            if (d.Contains("DATE"))
                return ColumnType.DateTime;
            if (d.Contains("CHAR") || d.Contains("TEXT") || d.Contains("CLOB"))
                return values.Any(v => v is string s && s.Length > 4000) ? ColumnType.NVarCharMax : ColumnType.NVarChar;
            if (d.Contains("REAL") || d.Contains("FLOA") || d.Contains("DOUB") || d.Contains("DEC") || d.Contains("NUM"))
                return ColumnType.Float;
            return values.FirstOrDefault(v => v != DBNull.Value) switch
            {
                long => TypeFor("INT", values),
                double => ColumnType.Float,
                string => TypeFor("TEXT", values),
                byte[] => ColumnType.VarBinary,
                _ => ColumnType.Int,
            };
        }

        public void ResultSet(string[] names, ColumnType[] types, List<object[]> rows)
        {
            _w.Write((byte)0x81);
            _w.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                _w.Write(0u);            // user type
                // Every column is declared nullable, and each string or binary column that is not
                // max gets a fixed maximum of 8000 bytes, whereas SQL Server reports each column's
                // real nullability and length.
                _w.Write((ushort)0x0001); // nullable
                switch (types[i])
                {
                    case ColumnType.Int: _w.Write(new byte[] { 0x26, 4 }); break;
                    case ColumnType.BigInt: _w.Write(new byte[] { 0x26, 8 }); break;
                    case ColumnType.Bit: _w.Write(new byte[] { 0x68, 1 }); break;
                    case ColumnType.Float: _w.Write(new byte[] { 0x6D, 8 }); break;
                    case ColumnType.DateTime: _w.Write(new byte[] { 0x6F, 8 }); break;
                    case ColumnType.NVarChar: _w.Write((byte)0xE7); _w.Write((ushort)8000); _w.Write(Collation); break;
                    case ColumnType.NVarCharMax: _w.Write((byte)0xE7); _w.Write((ushort)0xFFFF); _w.Write(Collation); break;
                    case ColumnType.VarBinary: _w.Write((byte)0xA5); _w.Write((ushort)8000); break;
                }
                string name = names[i].Length > 128 ? names[i].Substring(0, 128) : names[i];
                _w.Write(BVarChar(name));
            }
            foreach (object[] row in rows)
            {
                _w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                    Value(types[i], row[i]);
            }
        }

        private void Value(ColumnType type, object v)
        {
            bool isNull = v == null || v == DBNull.Value;
            switch (type)
            {
                case ColumnType.Int:
                    if (isNull) _w.Write((byte)0); else { _w.Write((byte)4); _w.Write(Convert.ToInt32(v, CultureInfo.InvariantCulture)); }
                    break;
                case ColumnType.BigInt:
                    if (isNull) _w.Write((byte)0); else { _w.Write((byte)8); _w.Write(Convert.ToInt64(v, CultureInfo.InvariantCulture)); }
                    break;
                case ColumnType.Bit:
                    if (isNull) _w.Write((byte)0); else { _w.Write((byte)1); _w.Write((byte)(Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0 ? 1 : 0)); }
                    break;
                case ColumnType.Float:
                    if (isNull) _w.Write((byte)0); else { _w.Write((byte)8); _w.Write(Convert.ToDouble(v, CultureInfo.InvariantCulture)); }
                    break;
                case ColumnType.DateTime:
                    if (isNull) _w.Write((byte)0);
                    else
                    {
                        DateTime d = DateTime.Parse(Convert.ToString(v, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                        _w.Write((byte)8);
                        _w.Write((d.Date - BaseDate).Days);
                        _w.Write((uint)Math.Round(d.TimeOfDay.TotalMilliseconds * 0.3));
                    }
                    break;
                case ColumnType.NVarChar:
                case ColumnType.VarBinary:
                    if (isNull) _w.Write((ushort)0xFFFF);
                    else
                    {
                        byte[] bytes = v as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                        _w.Write((ushort)bytes.Length);
                        _w.Write(bytes);
                    }
                    break;
                case ColumnType.NVarCharMax:
                    if (isNull) _w.Write(ulong.MaxValue);
                    else
                    {
                        byte[] bytes = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                        _w.Write((ulong)bytes.Length);
                        if (bytes.Length > 0)
                        {
                            _w.Write(bytes.Length);
                            _w.Write(bytes);
                        }
                        _w.Write(0);
                    }
                    break;
            }
        }
    }
}
