// Stand-in for SQL Server: column types, values, conversions and comparisons with SQL Server's rules
// (case-insensitive strings, trailing spaces ignored, NULL as null, type precedence).
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlServerStandIn
{
    internal enum SqlKind { Bit, TinyInt, SmallInt, Int, BigInt, Decimal, Numeric, Money, SmallMoney, Float, Real, DateTime, SmallDateTime, Date, DateTime2, Char, VarChar, NChar, NVarChar, Text, NText, Binary, VarBinary, Image, UniqueIdentifier }

    /// <summary>A SQL Server type: kind, length (characters or bytes, -1 = max), precision and scale.</summary>
    internal sealed class SqlType
    {
        public readonly SqlKind Kind;
        public readonly int Length;
        public readonly byte Precision, Scale;

        public SqlType(SqlKind kind, int length = 0, int precision = 0, int scale = 0)
        {
            Kind = kind; Length = length; Precision = (byte)precision; Scale = (byte)scale;
        }

        public static readonly SqlType Int = new SqlType(SqlKind.Int), SmallInt = new SqlType(SqlKind.SmallInt), Bit = new SqlType(SqlKind.Bit),
            TinyInt = new SqlType(SqlKind.TinyInt), DateTime = new SqlType(SqlKind.DateTime), SysName = new SqlType(SqlKind.NVarChar, 128);

        public string Name => Kind == SqlKind.UniqueIdentifier ? "uniqueidentifier" : Kind.ToString().ToLowerInvariant();
        public bool IsString => Kind >= SqlKind.Char && Kind <= SqlKind.NText;
        public bool IsUnicode => Kind == SqlKind.NChar || Kind == SqlKind.NVarChar || Kind == SqlKind.NText;
        public bool IsBinary => Kind >= SqlKind.Binary && Kind <= SqlKind.Image;
        public bool IsDate => Kind >= SqlKind.DateTime && Kind <= SqlKind.DateTime2;
        public bool IsNumeric => Kind <= SqlKind.Real;
        public bool IsExact => Kind <= SqlKind.SmallMoney;

        /// <summary>Higher wins in implicit conversions (SQL Server's data type precedence).</summary>
        public int Precedence
        {
            get
            {
                switch (Kind)
                {
                    case SqlKind.DateTime2: return 30; case SqlKind.DateTime: return 29; case SqlKind.SmallDateTime: return 28; case SqlKind.Date: return 27;
                    case SqlKind.Float: return 26; case SqlKind.Real: return 25; case SqlKind.Decimal: case SqlKind.Numeric: return 24;
                    case SqlKind.Money: return 23; case SqlKind.SmallMoney: return 22; case SqlKind.BigInt: return 21; case SqlKind.Int: return 20;
                    case SqlKind.SmallInt: return 19; case SqlKind.TinyInt: return 18; case SqlKind.Bit: return 17; case SqlKind.NText: return 16;
                    case SqlKind.Text: return 15; case SqlKind.Image: return 14; case SqlKind.UniqueIdentifier: return 13; case SqlKind.NVarChar: return 12;
                    case SqlKind.NChar: return 11; case SqlKind.VarChar: return 10; case SqlKind.Char: return 9; case SqlKind.VarBinary: return 8;
                    default: return 7;
                }
            }
        }

        /// <summary>Bytes of storage, as COL_LENGTH reports them (-1 for max).</summary>
        public int ByteLength
        {
            get
            {
                switch (Kind)
                {
                    case SqlKind.Bit: case SqlKind.TinyInt: return 1;
                    case SqlKind.SmallInt: return 2;
                    case SqlKind.Int: case SqlKind.Real: case SqlKind.SmallMoney: case SqlKind.SmallDateTime: return 4;
                    // datetime2 always reports 8 bytes here; SQL Server stores and reports 6 bytes
                    // for scales 0 to 2 and 7 bytes for scales 3 and 4.
                    case SqlKind.BigInt: case SqlKind.Float: case SqlKind.Money: case SqlKind.DateTime: case SqlKind.DateTime2: return 8;
                    case SqlKind.Date: return 3;
                    case SqlKind.Decimal: case SqlKind.Numeric: return Precision <= 9 ? 5 : Precision <= 19 ? 9 : Precision <= 28 ? 13 : 17;
                    case SqlKind.UniqueIdentifier: case SqlKind.Text: case SqlKind.NText: case SqlKind.Image: return 16;
                    default: return Length < 0 ? -1 : IsUnicode ? Length * 2 : Length;
                }
            }
        }

        public override string ToString()
        {
            if (Kind == SqlKind.Decimal || Kind == SqlKind.Numeric) return Name + "(" + Precision + "," + Scale + ")";
            if ((IsString || IsBinary) && Kind != SqlKind.Text && Kind != SqlKind.NText && Kind != SqlKind.Image)
                return Name + "(" + (Length < 0 ? "max" : Length.ToString(CultureInfo.InvariantCulture)) + ")";
            return Name;
        }

        /// <summary>A type by its T-SQL name and parameters (null when the name is not a type the stand-in keeps).</summary>
        public static SqlType Parse(string name, int[] args, bool inConvert)
        {
            SqlKind kind;
            switch (name.ToLowerInvariant())
            {
                case "integer": kind = SqlKind.Int; break;
                case "uniqueidentifier": kind = SqlKind.UniqueIdentifier; break;
                case "sysname": return SysName;
                default: if (!Enum.TryParse(name, true, out kind) || name.All(char.IsDigit)) return null; break;
            }
            int a0 = args.Length > 0 ? args[0] : int.MinValue, a1 = args.Length > 1 ? args[1] : 0;
            switch (kind)
            {
                case SqlKind.Decimal: case SqlKind.Numeric: return new SqlType(kind, 0, a0 == int.MinValue ? 18 : a0, a1);
                case SqlKind.DateTime2: return new SqlType(kind, 0, 0, a0 == int.MinValue ? 7 : a0);
                case SqlKind.Char: case SqlKind.VarChar: case SqlKind.NChar: case SqlKind.NVarChar: case SqlKind.Binary: case SqlKind.VarBinary:
                    return new SqlType(kind, a0 != int.MinValue ? a0 : inConvert ? 30 : 1);
                case SqlKind.Text: case SqlKind.NText: case SqlKind.Image: return new SqlType(kind, -1);
                default: return new SqlType(kind);
            }
        }
    }

    /// <summary>An error that SQL Server would report (number, class, text).</summary>
    internal sealed class SqlError : Exception
    {
        public readonly int Number;
        public readonly byte Class;
        public SqlError(int number, string message, byte cls = 16) : base(message) { Number = number; Class = cls; }
    }

    internal static class Values
    {
        private static readonly CompareInfo Compare0 = CultureInfo.InvariantCulture.CompareInfo;
        private static readonly string[] DateFormats =
        {
            "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss.FFFFFFF",
            "yyyy-MM-dd HH:mm", "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyyMMdd HH:mm:ss.FFF",
        };

        /// <summary>SQL Server's comparison of two non-null values (strings without case, trailing spaces ignored).</summary>
        public static int Compare(object a, object b)
        {
            // All strings compare under one invariant, case-, kana- and width-insensitive rule in
            // this stub; SQL Server uses the collation of the column or expression, which may be
            // case-sensitive or binary.
            if (a is string sa && b is string sb)
                return Compare0.Compare(sa.TrimEnd(' '), sb.TrimEnd(' '), CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth);
            if (a is byte[] ba && b is byte[] bb)
            {
                for (int i = 0; i < Math.Min(ba.Length, bb.Length); i++) if (ba[i] != bb[i]) return ba[i].CompareTo(bb[i]);
                return ba.Length.CompareTo(bb.Length);
            }
            var t = Higher(TypeOf(a), TypeOf(b));
            object x = Convert(a, t, true), y = Convert(b, t, true);
            if (x is Guid gx) return CompareGuid(gx, (Guid)y);
            if (x is string) return Compare(x, y);
            return ((IComparable)x).CompareTo(y);
        }

        /// <summary>SQL Server orders uniqueidentifiers by their last bytes first.</summary>
        private static int CompareGuid(Guid a, Guid b)
        {
            byte[] x = a.ToByteArray(), y = b.ToByteArray();
            foreach (int i in new[] { 10, 11, 12, 13, 14, 15, 8, 9, 6, 7, 4, 5, 0, 1, 2, 3 })
                if (x[i] != y[i]) return x[i].CompareTo(y[i]);
            return 0;
        }

        public static SqlType Higher(SqlType a, SqlType b) => a.Precedence >= b.Precedence ? a : b;

        /// <summary>The type of a runtime value, for mixed comparisons.</summary>
        public static SqlType TypeOf(object v)
        {
            switch (v)
            {
                case bool _: return SqlType.Bit;
                case byte _: return SqlType.TinyInt;
                case short _: return SqlType.SmallInt;
                case int _: return SqlType.Int;
                case long _: return new SqlType(SqlKind.BigInt);
                case decimal _: return new SqlType(SqlKind.Decimal, 0, 38, 10);
                case double _: return new SqlType(SqlKind.Float);
                case DateTime _: return new SqlType(SqlKind.DateTime2, 0, 0, 7);
                case Guid _: return new SqlType(SqlKind.UniqueIdentifier);
                case byte[] _: return new SqlType(SqlKind.VarBinary, -1);
                default: return new SqlType(SqlKind.NVarChar, -1);
            }
        }

        /// <summary>Converts a value to a type (null stays null); errors as SQL Server's conversion errors.</summary>
        public static object Convert(object v, SqlType t, bool forCompare = false)
        {
            if (v == null) return null;
            try
            {
                switch (t.Kind)
                {
                    case SqlKind.Bit:
                        // Any string other than '1' or 'true' gives false in this stub, whereas
                        // SQL Server raises a conversion error for text that is neither a number
                        // nor 'true' or 'false'.
                        if (v is string s0) return s0.Trim() == "1" || s0.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
                        return System.Convert.ToDecimal(v is bool b0 ? (b0 ? 1 : 0) : v) != 0;
                    case SqlKind.TinyInt: return System.Convert.ToByte(Integral(v));
                    case SqlKind.SmallInt: return System.Convert.ToInt16(Integral(v));
                    case SqlKind.Int: return System.Convert.ToInt32(Integral(v));
                    case SqlKind.BigInt: return System.Convert.ToInt64(Integral(v));
                    case SqlKind.Decimal: case SqlKind.Numeric: case SqlKind.Money: case SqlKind.SmallMoney:
                        {
                            decimal d = v is string s1 ? decimal.Parse(s1.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)
                                : v is bool b1 ? (b1 ? 1 : 0) : System.Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                            if (forCompare) return d;
                            // No check against the type's precision happens here, so a value too
                            // large for its decimal type passes; SQL Server raises an arithmetic
                            // overflow error instead.
                            return Math.Round(d, t.Kind == SqlKind.Money || t.Kind == SqlKind.SmallMoney ? 4 : t.Scale, MidpointRounding.AwayFromZero);
                        }
                    case SqlKind.Float: case SqlKind.Real:
                        // real values keep double precision in this stub, while SQL Server rounds
                        // them to single precision on conversion.
                        return v is string s2 ? double.Parse(s2.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture)
                            : System.Convert.ToDouble(v is bool b2 ? (b2 ? 1 : 0) : v, CultureInfo.InvariantCulture);
                    case SqlKind.DateTime: case SqlKind.SmallDateTime: case SqlKind.Date: case SqlKind.DateTime2:
                        {
                            // Date parsing here ignores the session's language and DATEFORMAT
                            // setting, and no range check applies, though SQL Server limits
                            // datetime to the years 1753 through 9999 and smalldatetime to 1900
                            // through 2079.
                            DateTime d = v is string s3 ? ParseDate(s3) : v is DateTime dt ? dt
                                : new DateTime(1900, 1, 1).AddDays(System.Convert.ToDouble(v, CultureInfo.InvariantCulture));
                            if (forCompare) return d;
                            if (t.Kind == SqlKind.Date) return d.Date;
                            if (t.Kind == SqlKind.SmallDateTime) return new DateTime(d.Year, d.Month, d.Day, d.Hour, d.Minute, 0).AddMinutes(d.Second >= 30 ? 1 : 0);
                            if (t.Kind == SqlKind.DateTime) return d.Date.AddTicks((long)Math.Round(d.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0)) * TimeSpan.TicksPerSecond / 300);
                            return d;
                        }
                    case SqlKind.UniqueIdentifier:
                        if (v is Guid) return v;
                        if (v is byte[] gb) return new Guid(gb);
                        return Guid.Parse(((string)v).Trim().Trim('{', '}'));
                    case SqlKind.Binary: case SqlKind.VarBinary: case SqlKind.Image:
                        {
                            byte[] bytes = v is byte[] bb ? bb : v is string sb ? Encoding.GetEncoding(1253).GetBytes(sb)
                                : ((Guid)v).ToByteArray();
                            if (t.Length > 0 && bytes.Length > t.Length) bytes = bytes.Take(t.Length).ToArray();
                            if (t.Kind == SqlKind.Binary && !forCompare && bytes.Length < t.Length) Array.Resize(ref bytes, t.Length);
                            return bytes;
                        }
                    default:
                        {
                            string s = Text(v);
                            if (forCompare) return s;
                            if (t.Length > 0 && s.Length > t.Length) s = s.Substring(0, t.Length);
                            if ((t.Kind == SqlKind.Char || t.Kind == SqlKind.NChar) && s.Length < t.Length) s = s.PadRight(t.Length);
                            return s;
                        }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException)
            {
                string what = v is string ? (TypeOf(v).IsUnicode ? "nvarchar" : "varchar") + " value '" + v + "'" : TypeOf(v).Name + " value '" + Text(v) + "'";
                if (t.IsDate) throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
                if (t.Kind == SqlKind.UniqueIdentifier) throw new SqlError(8169, "Conversion failed when converting from a character string to uniqueidentifier.");
                if (ex is OverflowException) throw new SqlError(8115, "Arithmetic overflow error converting " + TypeOf(v).Name + " to data type " + t.Name + ".");
                // Failed conversions of text to decimal, numeric, float or real also end here as
                // error 245, while SQL Server reports error 8114 for them.
                throw new SqlError(245, "Conversion failed when converting the " + what + " to data type " + t.Name + ".");
            }
        }

        private static object Integral(object v)
        {
            if (v is string s) return long.Parse(s.Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            if (v is bool b) return b ? 1 : 0;
            if (v is decimal || v is double) return Math.Truncate(System.Convert.ToDecimal(v));
            if (v is DateTime || v is Guid || v is byte[]) throw new InvalidCastException();
            return v;
        }

        private static DateTime ParseDate(string s)
        {
            if (DateTime.TryParseExact(s.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
            return DateTime.Parse(s, CultureInfo.InvariantCulture);
        }

        /// <summary>A value as SQL Server converts it to text.</summary>
        public static string Text(object v)
        {
            switch (v)
            {
                case null: return null;
                case string s: return s;
                case bool b: return b ? "1" : "0";
                case Guid g: return g.ToString("D").ToUpperInvariant();
                // datetime and smalldatetime values become ISO-like text with milliseconds here;
                // SQL Server's default conversion of these types to varchar gives the 'Mon dd yyyy
                // hh:miAM' style instead.
                case DateTime d: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                case byte[] bytes: return Encoding.GetEncoding(1253).GetString(bytes);
                case double f: return f.ToString("R", CultureInfo.InvariantCulture);
                default: return System.Convert.ToString(v, CultureInfo.InvariantCulture);
            }
        }
    }
}
