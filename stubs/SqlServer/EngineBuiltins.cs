// Stands in for SQL Server: its built-in functions and Chinese_PRC collation as SQLite functions, and the
// conversions between T-SQL types, SQLite values (long, double, string) and the values the listener sends.
using System;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    static class Builtins
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        static readonly Encoding Gbk;

        static Builtins()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Gbk = Encoding.GetEncoding(936);
        }

        public static void Register(SqliteConnection c)
        {
            void F(string name, Func<object[], object> f, bool det = true) => Function(c, name, f, det);
            F("getdate", a => DateTime.Now.ToString(DateFormat, Inv), false);
            F("tsql_date", a => Date(a[0]));
            F("tsql_store", a => Coerce(a[2], new TType { Kind = (SqlKind)(long)a[0], S = (byte)(long)a[1] }));
            F("datediff", a => a[1] == null || a[2] == null ? null : DateDiff((string)a[0], ToDate(a[1]), ToDate(a[2])));
            F("dateadd", a => a[1] == null || a[2] == null ? null : DateAdd((string)a[0], (int)(long)Coerce(a[1], TType.Int), ToDate(a[2])).ToString(DateFormat, Inv));
            F("len", a => a[0] == null ? null : (long)Str(a[0]).TrimEnd(' ').Length);
            F("charindex", a =>
            {
                if (a[0] == null || a[1] == null) return null;
                int start = a.Length > 2 && a[2] is long l && l > 1 ? (int)l - 1 : 0;
                string s = Str(a[1]);
                return start > s.Length ? 0L : s.IndexOf(Str(a[0]), start, StringComparison.OrdinalIgnoreCase) + 1L;
            });
            F("tsql_add", a => Add(a[0], a[1]));
            F("tsql_convert", ConvertTo);
            c.CreateCollation("Chinese_PRC_CI_AS", Collate);
        }

        /// <summary>The error that a function raised inside SQLite (which keeps only its message).</summary>
        [ThreadStatic] public static SqlErrorException Raised;

        public static void Function(SqliteConnection c, string name, Func<object[], object> f, bool det) =>
            c.CreateFunction<object>(name, a =>
            {
                try { return f(Array.ConvertAll(a, x => x is DBNull ? null : x)); }
                catch (SqlErrorException e) { Raised ??= e; throw; }
            }, det);

        /// <summary>Compares as Chinese_PRC_CI_AS does: by GB2312/GBK bytes (level-1 characters in pinyin order),
        /// ASCII letters case-insensitive.</summary>
        static int Collate(string x, string y)
        {
            // Case is folded only for ASCII letters, and full-width and half-width forms compare
            // as different, whereas SQL Server's Chinese_PRC_CI_AS also ignores the case of other
            // letters and ignores width.
            byte[] a = Gbk.GetBytes(x.TrimEnd(' ')), b = Gbk.GetBytes(y.TrimEnd(' '));
            for (int i = 0; i < Math.Min(a.Length, b.Length); i++)
            {
                int p = a[i], q = b[i];
                if (p is >= 'a' and <= 'z') p -= 32;
                if (q is >= 'a' and <= 'z') q -= 32;
                if (p != q) return p - q;
            }
            return a.Length != b.Length ? a.Length - b.Length
                : string.Compare(x.TrimEnd(' ').ToUpperInvariant(), y.TrimEnd(' ').ToUpperInvariant(), StringComparison.Ordinal);
        }

        // ---- dates ----

        public static bool TryDate(string s, out DateTime d)
        {
            s = s.Trim();
            if (s.Length == 0) { d = new DateTime(1900, 1, 1); return true; }
            return DateTime.TryParseExact(s, new[] { DateFormat, "yyyy-MM-dd HH:mm:ss", "yyyyMMdd", "yyyyMMdd HH:mm:ss" }, Inv, DateTimeStyles.None, out d)
                || DateTime.TryParse(s, Inv, DateTimeStyles.AllowWhiteSpaces, out d)
                || DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out d);
        }

        static DateTime ToDate(object v)
        {
            if (v is string s && TryDate(s, out var d)) return d;
            if (v is long or double) return new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v));
            throw new SqlErrorException(241, "Conversion failed when converting date and/or time from character string.");
        }

        static object Date(object v) => v == null || v is DBNull ? null : ToDate(v).ToString(DateFormat, Inv);

        // the date parts that the project's SQL uses: yy, mm, dd
        static string Unit(string u) => u.ToLowerInvariant() switch
        {
            "yy" or "yyyy" or "year" => "yy", "mm" or "m" or "month" => "mm", "dd" or "d" or "day" => "dd",
            _ => throw new SqlErrorException(155, "'" + u + "' is not a recognized datepart option.")
        };

        /// <summary>
        /// DATEDIFF and DATEADD know only the year, month and day dateparts here; hour, minute,
        /// week and the rest fail with error 155, while SQL Server accepts them.
        /// </summary>
        static long DateDiff(string unit, DateTime a, DateTime b) => Unit(unit) switch
        {
            "yy" => b.Year - a.Year,
            "mm" => (b.Year - a.Year) * 12 + b.Month - a.Month,
            _ => (long)(b.Date - a.Date).TotalDays
        };

        static DateTime DateAdd(string unit, int n, DateTime d) => Unit(unit) switch
        {
            "yy" => d.AddYears(n), "mm" => d.AddMonths(n), _ => d.AddDays(n)
        };

        /// <summary>
        /// Only styles 20 and 120 get their own format here, and every other style, such as 112 or
        /// 121, gets the style 0 text, while SQL Server formats each of them differently.
        /// </summary>
        static string DateStyle(DateTime d, long style) => style switch
        {
            120 or 20 => d.ToString("yyyy-MM-dd HH:mm:ss", Inv),
            _ => d.ToString("MMM", Inv) + " " + d.Day.ToString().PadLeft(2) + " " + d.Year + " " + d.ToString("h:mm", Inv).PadLeft(5) + d.ToString("tt", Inv)
        };

        // ---- arithmetic and conversion ----

        static string Str(object v) => v switch { string s => s, double d => Num(d), _ => Convert.ToString(v, Inv) };

        static string Num(double d) => d.ToString("0.###############", Inv);

        static bool TryNum(string s, out double d) => double.TryParse(s.Trim(), NumberStyles.Float, Inv, out d);

        /// <summary>T-SQL +: text and text join, numbers add, text that is a number adds, a date adds days.</summary>
        static object Add(object a, object b)
        {
            if (a == null || b == null) return null;
            if (a is string x && b is string y) return x + y;
            if (a is long i && b is long j) return i + j;
            object n = a is string ? b : a;
            string s = a as string ?? b as string;
            if (s == null) return Convert.ToDouble(a, Inv) + Convert.ToDouble(b, Inv);
            if (TryNum(s, out var d)) return n is long l && d == Math.Floor(d) ? (object)((long)d + l) : d + Convert.ToDouble(n, Inv);
            if (TryDate(s, out var dt)) return dt.AddDays(Convert.ToDouble(n, Inv)).ToString(DateFormat, Inv);
            throw new SqlErrorException(245, "Conversion failed when converting the nvarchar value '" + s + "' to data type int.");
        }

        /// <summary>tsql_convert(kind, precision, scale, length, value, style, source kind, source scale).</summary>
        static object ConvertTo(object[] a)
        {
            object v = a[4];
            if (v == null) return null;
            var t = new TType { Kind = (SqlKind)(long)a[0], P = (byte)(long)a[1], S = (byte)(long)a[2], Len = (int)(long)a[3] };
            var src = (SqlKind)(int)(long)a[6];
            if (t.Kind != SqlKind.NVarChar) return Coerce(v, t);
            string s = v switch
            {
                string x when src == SqlKind.DateTime && TryDate(x, out var d) => DateStyle(d, a[5] is long st ? st : 0),
                double d when src == SqlKind.Decimal => ((decimal)d).ToString("F" + (long)a[7], Inv),
                long l when src == SqlKind.Decimal && (long)a[7] > 0 => ((decimal)l).ToString("F" + (long)a[7], Inv),
                _ => Str(v)
            };
            int len = t.Len > 0 ? t.Len : 30;
            return s.Length > len ? s.Substring(0, len) : s;
        }

        /// <summary>A SQLite value held in (or converted to) a T-SQL type, as SQLite keeps it.</summary>
        public static object Coerce(object v, TType t)
        {
            if (v == null || v is DBNull) return null;
            if (t == null) return v;
            switch (t.Kind)
            {
                case SqlKind.Int: case SqlKind.BigInt: case SqlKind.Bit:
                    double n = v switch
                    {
                        long l => l, double d => d,
                        string s when s.Trim().Length == 0 => 0,
                        string s when TryNum(s, out var d) => d,
                        string s when t.Kind == SqlKind.Bit && bool.TryParse(s.Trim(), out var b) => b ? 1 : 0,
                        _ => throw new SqlErrorException(245, "Conversion failed when converting the value '" + v + "' to data type int.")
                    };
                    // There is no range check here: for int, a number beyond its range stays a
                    // long, and Out later casts it to int without the overflow error that SQL
                    // Server raises.
                    return t.Kind == SqlKind.Bit ? (n != 0 ? 1L : 0L) : (long)Math.Truncate(n);
                case SqlKind.Decimal: case SqlKind.Float:
                    double x = v switch
                    {
                        long l => l, double d => d,
                        string s when TryNum(s, out var d) => d,
                        _ => throw new SqlErrorException(8114, "Error converting data type nvarchar to numeric.")
                    };
                    if (t.Kind == SqlKind.Float) return x;
                    // Decimal values are held as double and only rounded to the scale, so digits
                    // past about 15 significant ones are lost and the precision is never checked;
                    // SQL Server stores decimals exactly and raises an overflow instead.
                    return Math.Round(x, t.S, MidpointRounding.AwayFromZero);
                case SqlKind.DateTime: return Date(v);
                default:
                    var str = Str(v);
                    return t.Len > 0 && str.Length > t.Len ? str.Substring(0, t.Len) : str;
            }
        }

        /// <summary>A value from the listener as SQLite keeps it.</summary>
        public static object ToSqlite(object v) => v switch
        {
            null or DBNull => null,
            bool b => b ? 1L : 0L,
            int or short or byte or long or sbyte or ushort or uint => Convert.ToInt64(v),
            decimal m => (double)m,
            float or double => Convert.ToDouble(v),
            DateTime d => d.ToString(DateFormat, Inv),
            string or byte[] => v,
            _ => Convert.ToString(v, Inv)
        };

        /// <summary>A SQLite value as the listener sends it in a column of the given type.</summary>
        public static object Out(object v, ColumnInfo c)
        {
            if (v == null || v is DBNull) return null;
            switch (c.Kind)
            {
                case SqlKind.Int: return (int)(long)Coerce(v, TType.Int);
                case SqlKind.BigInt: return (long)Coerce(v, TType.BigInt);
                case SqlKind.Bit: return (long)Coerce(v, new TType { Kind = SqlKind.Bit }) != 0;
                case SqlKind.Float: return (double)Coerce(v, TType.Float);
                case SqlKind.Decimal:
                    var m = v is long l ? l : v is double d ? (decimal)d : decimal.TryParse(Str(v).Trim(), NumberStyles.Float, Inv, out var p) ? p
                        : throw new SqlErrorException(8114, "Error converting data type nvarchar to numeric.");
                    return decimal.Parse(Math.Round(m, c.Scale, MidpointRounding.AwayFromZero).ToString("F" + c.Scale, Inv), Inv);
                case SqlKind.DateTime: return ToDate(v);
                default: return Str(v);
            }
        }
    }
}
