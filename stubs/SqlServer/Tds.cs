// Stand-in for SQL Server: the TDS 7.4 wire format — packets, tokens, type descriptions and values —
// as far as SqlClient's login, SQL batches, sp_executesql calls and their results need it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    internal static class Tds
    {
        public const byte Result = 0x04, Batch = 0x01, Rpc = 0x03, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private static readonly DateTime Base1900 = new DateTime(1900, 1, 1);

        /// <summary>Reads one message (all its packets); null at the end of the stream.</summary>
        public static (byte Type, byte[] Data)? Read(Stream stream)
        {
            var data = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                if (!Fill(stream, header)) return null;
                int length = header[2] << 8 | header[3];
                var body = new byte[Math.Max(0, length - 8)];
                if (!Fill(stream, body)) return null;
                data.Write(body, 0, body.Length);
                // Status bits other than end-of-message, such as connection reset, are ignored in
                // this stub, so session state carries over; SQL Server resets the session when a
                // client sets that bit.
                if ((header[1] & 0x01) != 0) return (header[0], data.ToArray());
            }
        }

        private static bool Fill(Stream stream, byte[] buffer)
        {
            for (int read = 0; read < buffer.Length;)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0) return false;
                read += n;
            }
            return true;
        }

        /// <summary>Sends a message, split into packets of the negotiated size.</summary>
        public static void Send(Stream stream, byte[] data, int packetSize, int spid, byte type = Result)
        {
            int chunk = packetSize - 8, id = 1;
            for (int offset = 0; offset < data.Length || offset == 0; offset += chunk)
            {
                int length = Math.Min(chunk, data.Length - offset);
                bool last = offset + length >= data.Length;
                var packet = new byte[length + 8];
                packet[0] = type;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[4] = (byte)(spid >> 8);
                packet[5] = (byte)spid;
                packet[6] = (byte)id++;
                Buffer.BlockCopy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                if (last) break;
            }
            stream.Flush();
        }

        /// <summary>
        /// A nonzero sort id always gives the fallback code page in this stub, whereas SQL Server
        /// takes the code page from that sort order, which differs between sort orders.
        /// </summary>
        public static int Code(byte[] collation)
        {
            int lcid = collation[0] | collation[1] << 8 | (collation[2] & 0x0F) << 16;
            if (collation[4] != 0) return 1252;
            try { return CultureInfo.GetCultureInfo(lcid).TextInfo.ANSICodePage; }
            catch (ArgumentException) { return 1252; }
        }
    }

    /// <summary>Builds the tokens of one response.</summary>
    internal sealed class TokenWriter
    {
        private readonly MemoryStream buffer = new MemoryStream();
        private static readonly Encoding Ansi = Encoding.GetEncoding(1253);

        public byte[] ToArray() => buffer.ToArray();
        public void Byte(int b) => buffer.WriteByte((byte)b);
        public void Bytes(byte[] b) => buffer.Write(b, 0, b.Length);
        public void UShort(int v) { Byte(v); Byte(v >> 8); }
        public void Int(int v) => Bytes(BitConverter.GetBytes(v));
        public void Long(long v) => Bytes(BitConverter.GetBytes(v));
        public void BVarChar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        /// <summary>A token with a 2-byte length before its body.</summary>
        public void Token(byte token, Action<TokenWriter> body)
        {
            var inner = new TokenWriter();
            body(inner);
            var bytes = inner.ToArray();
            Byte(token);
            UShort(bytes.Length);
            Bytes(bytes);
        }

        public void EnvChange(int type, string value, string old) => Token(0xE3, w => { w.Byte(type); w.BVarChar(value); w.BVarChar(old); });

        /// <summary>
        /// Every DONE token carries the same current-command value in this stub, while SQL Server
        /// sets it from the statement that finished, such as an INSERT or UPDATE.
        /// </summary>
        public void Done(ushort status, long count = 0, byte token = 0xFD)
        {
            Byte(token);
            UShort(status);
            UShort(0xC1);
            Long(count);
        }

        /// <summary>
        /// State and line number are always 1 and the procedure name empty in this stub; SQL Server
        /// reports the actual state, procedure and line of the failing statement.
        /// </summary>
        public void Error(SqlError error, string server, byte token = 0xAA) => Token(token, w =>
        {
            w.Int(error.Number);
            w.Byte(1);
            w.Byte(error.Class);
            w.UsVarChar(error.Message);
            w.BVarChar(server);
            w.BVarChar("");
            w.Int(1);
        });

        /// <summary>
        /// Each column goes out with user type 0 and the nullable flag set whatever its definition,
        /// unlike SQL Server, which sends each column's real nullability and other flags.
        /// </summary>
        public void Result(ResultSet result)
        {
            Byte(0x81);
            UShort(result.Columns.Count);
            foreach (var column in result.Columns)
            {
                Int(0);
                UShort(0x0001 | 0x0008);
                TypeInfo(Wire(column.Type));
                BVarChar(column.Name ?? "");
            }
            foreach (var row in result.Rows)
            {
                Byte(0xD1);
                for (int i = 0; i < row.Length; i++) Value(Wire(result.Columns[i].Type), row[i]);
            }
        }

        /// <summary>text, ntext and image go out as their max types; over-long lengths become max.</summary>
        private static SqlType Wire(SqlType t)
        {
            switch (t.Kind)
            {
                case SqlKind.Text: return new SqlType(SqlKind.VarChar, -1);
                case SqlKind.NText: return new SqlType(SqlKind.NVarChar, -1);
                case SqlKind.Image: return new SqlType(SqlKind.VarBinary, -1);
                case SqlKind.Decimal: case SqlKind.Numeric: return t.Precision == 0 ? new SqlType(t.Kind, 0, 18, t.Scale) : t;
                default: return (t.IsString || t.IsBinary) && (t.Length > (t.IsUnicode ? 4000 : 8000) || t.Length == 0) ? new SqlType(t.Kind, -1) : t;
            }
        }

        private void TypeInfo(SqlType t)
        {
            switch (t.Kind)
            {
                case SqlKind.Bit: Byte(0x68); Byte(1); break;
                case SqlKind.TinyInt: case SqlKind.SmallInt: case SqlKind.Int: case SqlKind.BigInt: Byte(0x26); Byte(t.ByteLength); break;
                case SqlKind.Decimal: case SqlKind.Numeric: Byte(t.Kind == SqlKind.Decimal ? 0x6A : 0x6C); Byte(t.ByteLength); Byte(t.Precision); Byte(t.Scale); break;
                case SqlKind.Money: case SqlKind.SmallMoney: Byte(0x6E); Byte(t.ByteLength); break;
                case SqlKind.Float: case SqlKind.Real: Byte(0x6D); Byte(t.ByteLength); break;
                case SqlKind.DateTime: case SqlKind.SmallDateTime: Byte(0x6F); Byte(t.ByteLength); break;
                case SqlKind.Date: Byte(0x28); break;
                case SqlKind.DateTime2: Byte(0x2A); Byte(t.Scale); break;
                case SqlKind.UniqueIdentifier: Byte(0x24); Byte(16); break;
                case SqlKind.Binary: case SqlKind.VarBinary:
                    Byte(t.Kind == SqlKind.Binary ? 0xAD : 0xA5);
                    UShort(t.Length < 0 ? 0xFFFF : t.Length);
                    break;
                default:
                    Byte(t.Kind == SqlKind.Char ? 0xAF : t.Kind == SqlKind.VarChar ? 0xA7 : t.Kind == SqlKind.NChar ? 0xEF : 0xE7);
                    UShort(t.Length < 0 ? 0xFFFF : t.ByteLength);
                    Bytes(StandInServer.Collation);
                    break;
            }
        }

        private void Value(SqlType t, object v)
        {
            v = Values.Convert(v, t);
            bool plp = t.Length < 0 && (t.IsString || t.IsBinary);
            if (v == null)
            {
                if (plp) Long(-1);
                else if (t.IsString || t.IsBinary) UShort(0xFFFF);
                else Byte(0);
                return;
            }
            switch (t.Kind)
            {
                case SqlKind.Bit: Byte(1); Byte((bool)v ? 1 : 0); return;
                case SqlKind.TinyInt: Byte(1); Byte((byte)v); return;
                case SqlKind.SmallInt: Byte(2); UShort((short)v); return;
                case SqlKind.Int: Byte(4); Int((int)v); return;
                case SqlKind.BigInt: Byte(8); Long((long)v); return;
                case SqlKind.Float: Byte(8); Bytes(BitConverter.GetBytes((double)v)); return;
                case SqlKind.Real: Byte(4); Bytes(BitConverter.GetBytes((float)(double)v)); return;
                case SqlKind.Money: { long m = (long)((decimal)v * 10000m); Byte(8); Int((int)(m >> 32)); Int((int)m); return; }
                case SqlKind.SmallMoney: Byte(4); Int((int)((decimal)v * 10000m)); return;
                case SqlKind.Decimal: case SqlKind.Numeric:
                    {
                        var bits = decimal.GetBits(Math.Abs((decimal)v));
                        var mantissa = (BigInteger)(uint)bits[2] << 64 | (BigInteger)(uint)bits[1] << 32 | (uint)bits[0];
                        var magnitude = (mantissa * BigInteger.Pow(10, t.Scale - (bits[3] >> 16 & 0xFF))).ToByteArray();
                        Byte(t.ByteLength);
                        Byte((decimal)v < 0 ? 0 : 1);
                        var bytes = new byte[t.ByteLength - 1];
                        Buffer.BlockCopy(magnitude, 0, bytes, 0, Math.Min(magnitude.Length, bytes.Length));
                        Bytes(bytes);
                        return;
                    }
                case SqlKind.DateTime:
                    {
                        var d = (DateTime)v;
                        long ticks = (long)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
                        Byte(8); Int((d.Date - new DateTime(1900, 1, 1)).Days); Int((int)ticks);
                        return;
                    }
                case SqlKind.SmallDateTime:
                    {
                        var d = (DateTime)v;
                        Byte(4); UShort((d.Date - new DateTime(1900, 1, 1)).Days); UShort((int)d.TimeOfDay.TotalMinutes);
                        return;
                    }
                case SqlKind.Date: Byte(3); Date((DateTime)v); return;
                case SqlKind.DateTime2:
                    {
                        var d = (DateTime)v;
                        int size = t.Scale <= 2 ? 3 : t.Scale <= 4 ? 4 : 5;
                        long time = d.TimeOfDay.Ticks / (long)Math.Pow(10, 7 - t.Scale);
                        Byte(size + 3);
                        Bytes(BitConverter.GetBytes(time).Take(size).ToArray());
                        Date(d);
                        return;
                    }
                case SqlKind.UniqueIdentifier: Byte(16); Bytes(((Guid)v).ToByteArray()); return;
            }
            // Non-Unicode text is always encoded with one fixed code page here, whatever collation
            // the column metadata announces; SQL Server encodes it with the column's collation.
            var data = v is byte[] b ? b : t.IsUnicode ? Encoding.Unicode.GetBytes((string)v) : Ansi.GetBytes((string)v);
            if (!plp) { UShort(data.Length); Bytes(data); return; }
            Long(data.Length);
            if (data.Length > 0) { Int(data.Length); Bytes(data); }
            Int(0);
        }

        private void Date(DateTime d)
        {
            int days = (d.Date - DateTime.MinValue).Days;
            Byte(days); Byte(days >> 8); Byte(days >> 16);
        }
    }

    /// <summary>Reads the parts of a client message: LOGIN7 strings and RPC parameters.</summary>
    internal sealed class TokenReader
    {
        private readonly byte[] data;
        public int Offset;

        public TokenReader(byte[] data, int offset = 0) { this.data = data; Offset = offset; }

        public bool More => Offset < data.Length;
        public byte Byte() => data[Offset++];
        public ushort UShort() { Offset += 2; return BitConverter.ToUInt16(data, Offset - 2); }
        public int Int() { Offset += 4; return BitConverter.ToInt32(data, Offset - 4); }
        public long Long() { Offset += 8; return BitConverter.ToInt64(data, Offset - 8); }
        public byte[] Bytes(int n) { var b = new byte[n]; Buffer.BlockCopy(data, Offset, b, 0, n); Offset += n; return b; }
        public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

        /// <summary>Skips ALL_HEADERS at the start of a batch or RPC.</summary>
        public void SkipHeaders()
        {
            int length = BitConverter.ToInt32(data, Offset);
            if (length >= 4 && length <= data.Length - Offset) Offset += length;
        }

        /// <summary>One RPC parameter: name, type and value.</summary>
        public (string Name, Parameter Value) Parameter()
        {
            string name = Unicode(Byte());
            // The status byte is read and ignored, so output parameters act as plain inputs in
            // this stub; SQL Server sends their values back after the call.
            Byte();
            byte token = Byte();
            SqlType type;
            int size = 0;
            byte[] collation = null;
            switch (token)
            {
                case 0x26: size = Byte(); type = new SqlType(size == 1 ? SqlKind.TinyInt : size == 2 ? SqlKind.SmallInt : size == 4 ? SqlKind.Int : SqlKind.BigInt); break;
                case 0x68: Byte(); type = SqlType.Bit; break;
                case 0x6D: size = Byte(); type = new SqlType(size == 4 ? SqlKind.Real : SqlKind.Float); break;
                case 0x6E: size = Byte(); type = new SqlType(size == 4 ? SqlKind.SmallMoney : SqlKind.Money); break;
                case 0x6F: size = Byte(); type = new SqlType(size == 4 ? SqlKind.SmallDateTime : SqlKind.DateTime); break;
                case 0x24: Byte(); type = new SqlType(SqlKind.UniqueIdentifier); break;
                case 0x6A: case 0x6C: Byte(); { int p = Byte(), s = Byte(); type = new SqlType(SqlKind.Decimal, 0, p, s); } break;
                case 0x28: type = new SqlType(SqlKind.Date); break;
                case 0x2A: type = new SqlType(SqlKind.DateTime2, 0, 0, Byte()); break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    size = UShort(); collation = Bytes(5);
                    bool unicode = token == 0xE7 || token == 0xEF;
                    type = new SqlType(unicode ? SqlKind.NVarChar : SqlKind.VarChar, size == 0xFFFF ? -1 : unicode ? size / 2 : size);
                    break;
                case 0xA5: case 0xAD: size = UShort(); type = new SqlType(SqlKind.VarBinary, size == 0xFFFF ? -1 : size); break;
                case 0x23: case 0x63: Int(); collation = Bytes(5); type = new SqlType(token == 0x63 ? SqlKind.NVarChar : SqlKind.VarChar, -1); size = -2; break;
                case 0x22: Int(); type = new SqlType(SqlKind.VarBinary, -1); size = -2; break;
                // Parameters of types such as xml, time, datetimeoffset or table-valued types end
                // in this error here, while SQL Server accepts them.
                default: throw new SqlError(8009, "The stand-in does not read RPC parameters of TDS type 0x" + token.ToString("X2") + " (" + name + ").");
            }
            return (name, new Parameter { Type = type, Value = ReadValue(type, size, collation) });
        }

        private object ReadValue(SqlType type, int size, byte[] collation)
        {
            byte[] raw;
            if (type.IsString || type.IsBinary)
            {
                if (size == -2) { int n = Int(); raw = n < 0 ? null : Bytes(n); }
                else if (type.Length < 0) raw = Plp();
                else { int n = UShort(); raw = n == 0xFFFF ? null : Bytes(n); }
                if (raw == null || type.IsBinary) return raw;
                return type.IsUnicode ? Encoding.Unicode.GetString(raw) : Encoding.GetEncoding(Tds.Code(collation)).GetString(raw);
            }
            int length = Byte();
            if (length == 0) return null;
            raw = Bytes(length);
            switch (type.Kind)
            {
                case SqlKind.TinyInt: return raw[0];
                case SqlKind.SmallInt: return BitConverter.ToInt16(raw, 0);
                case SqlKind.Int: return BitConverter.ToInt32(raw, 0);
                case SqlKind.BigInt: return BitConverter.ToInt64(raw, 0);
                case SqlKind.Bit: return raw[0] != 0;
                case SqlKind.Real: return (double)BitConverter.ToSingle(raw, 0);
                case SqlKind.Float: return BitConverter.ToDouble(raw, 0);
                case SqlKind.SmallMoney: return BitConverter.ToInt32(raw, 0) / 10000m;
                case SqlKind.Money: return ((long)BitConverter.ToInt32(raw, 0) << 32 | BitConverter.ToUInt32(raw, 4)) / 10000m;
                case SqlKind.UniqueIdentifier: return new Guid(raw);
                case SqlKind.SmallDateTime: return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(raw, 0)).AddMinutes(BitConverter.ToUInt16(raw, 2));
                case SqlKind.DateTime: return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(raw, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(raw, 4) * (TimeSpan.TicksPerSecond / 300.0)));
                case SqlKind.Date: return DateTime.MinValue.AddDays(raw[0] | raw[1] << 8 | raw[2] << 16);
                case SqlKind.DateTime2:
                    {
                        var time = new byte[8];
                        Buffer.BlockCopy(raw, 0, time, 0, raw.Length - 3);
                        int days = raw[raw.Length - 3] | raw[raw.Length - 2] << 8 | raw[raw.Length - 1] << 16;
                        return DateTime.MinValue.AddDays(days).AddTicks(BitConverter.ToInt64(time, 0) * (long)Math.Pow(10, 7 - type.Scale));
                    }
                default:
                    {
                        var magnitude = (decimal)new BigInteger(raw.Skip(1).Concat(new byte[] { 0 }).ToArray()) / (decimal)BigInteger.Pow(10, type.Scale);
                        return raw[0] == 0 ? -magnitude : magnitude;
                    }
            }
        }

        private byte[] Plp()
        {
            long total = Long();
            if (total == -1) return null;
            var result = new MemoryStream();
            for (int chunk = Int(); chunk > 0; chunk = Int()) result.Write(Bytes(chunk), 0, chunk);
            return result.ToArray();
        }
    }
}
