// Stands in for SQL Server: encodes TDS 7.4 tokens and splits them into tabular-result packets.
using System;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    public sealed class TdsWriter
    {
        // Chinese_PRC_CI_AS: LCID 0x0804, case-insensitive, accent-sensitive (code page 936 for varchar).
        public static readonly byte[] Collation = { 0x04, 0x08, 0xD0, 0x00, 0x00 };
        public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
        public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        readonly MemoryStream buf = new MemoryStream();
        readonly Stream net;
        public int PacketSize = 4096;

        public TdsWriter(Stream net) { this.net = net; }

        public void Clear() => buf.SetLength(0);
        public void Byte(int b) => buf.WriteByte((byte)b);
        public void Bytes(byte[] b) => buf.Write(b, 0, b.Length);
        public void UShort(int v) { Byte(v); Byte(v >> 8); }
        public void Int(int v) => Bytes(BitConverter.GetBytes(v));
        public void Long(long v) => Bytes(BitConverter.GetBytes(v));
        public void BVarChar(string s) { Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        /// <summary>Sends what was written as one message of type 4 (tabular result).</summary>
        public void Flush(byte type = 4)
        {
            byte[] data = buf.ToArray();
            buf.SetLength(0);
            int pos = 0, id = 1, max = PacketSize - 8;
            do
            {
                int n = Math.Min(max, data.Length - pos);
                bool last = pos + n >= data.Length;
                var head = new byte[] { type, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 };
                net.Write(head, 0, 8);
                net.Write(data, pos, n);
                pos += n;
            } while (pos < data.Length);
            net.Flush();
        }

        public void EnvChange(int type, string newValue, string oldValue)
        {
            Byte(0xE3);
            UShort(3 + 2 * (newValue.Length + oldValue.Length));
            Byte(type); BVarChar(newValue); BVarChar(oldValue);
        }

        public void EnvChangeBytes(int type, byte[] newValue, byte[] oldValue)
        {
            Byte(0xE3);
            UShort(3 + newValue.Length + oldValue.Length);
            Byte(type); Byte(newValue.Length); Bytes(newValue); Byte(oldValue.Length); Bytes(oldValue);
        }

        public void LoginAck()
        {
            const string prog = "Microsoft SQL Server";
            Byte(0xAD);
            UShort(1 + 4 + 1 + 2 * prog.Length + 4);
            Byte(1);
            Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
            BVarChar(prog);
            // The login acknowledgement always reports version 14.0.1000 under a fixed program
            // name; SQL Server reports its own build.
            Bytes(new byte[] { 14, 0, 0x03, 0xE8 });      // 14.0.1000
        }

        public void DoneToken(byte token, int status, int curCmd, long count)
        {
            Byte(token); UShort(status); UShort(curCmd); Long(count);
        }

        public void Error(SqlErrorException e)
        {
            string server = "standin", message = e.Message ?? "";
            Byte(0xAA);
            UShort(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4);
            Int(e.Number); Byte(1); Byte(e.Severity);
            UsVarChar(message); BVarChar(server); BVarChar(""); Int(1);
        }

        public void ReturnStatus(int status) { Byte(0x79); Int(status); }

        /// <summary>A UDF's value: RETURNVALUE with ordinal 0, an empty name and status 2.</summary>
        public void ReturnValue(ColumnInfo type, object value)
        {
            Byte(0xAC); UShort(0); BVarChar(""); Byte(2); Int(0); UShort(0x0001);
            bool plp = IsLong(type, value);
            Widen(type, value);
            TypeInfo(type, plp);
            Value(type, value, plp);
        }

        static bool IsLong(ColumnInfo c, object v) => c.Kind == SqlKind.NVarChar && v != null && Str(v).Length > 4000;

        public void ColMetadata(RowsOutcome rs, bool[] plp)
        {
            Byte(0x81); UShort(rs.Columns.Count);
            for (int i = 0; i < rs.Columns.Count; i++)
            {
                var c = rs.Columns[i];
                foreach (var row in rs.Rows) { plp[i] |= IsLong(c, row[i]); Widen(c, row[i]); }
                // Every column is sent as nullable with user type 0 whatever its definition; SQL
                // Server reports each column's own nullability.
                Int(0); UShort(0x0001 | 0x0008); // nullable, updateable unknown
                TypeInfo(c, plp[i]);
                BVarChar(c.Name ?? "");
            }
        }

        public void Row(RowsOutcome rs, object[] row, bool[] plp)
        {
            Byte(0xD1);
            for (int i = 0; i < rs.Columns.Count; i++) Value(rs.Columns[i], row[i], plp[i]);
        }

        void TypeInfo(ColumnInfo c, bool plp)
        {
            switch (c.Kind)
            {
                case SqlKind.Int: Byte(0x26); Byte(4); break;
                case SqlKind.BigInt: Byte(0x26); Byte(8); break;
                case SqlKind.Bit: Byte(0x68); Byte(1); break;
                case SqlKind.Float: Byte(0x6D); Byte(8); break;
                case SqlKind.DateTime: Byte(0x6F); Byte(8); break;
                case SqlKind.Decimal:
                    Precision(c, out byte p, out byte s);
                    Byte(0x6A); Byte(DecimalLength(p)); Byte(p); Byte(s); break;
                // Every kind not listed above goes out as nvarchar, 8000 or max, in this one fixed
                // collation; SQL Server sends each column's own type and collation.
                default: Byte(0xE7); UShort(plp ? 0xFFFF : 8000); Bytes(Collation); break;
            }
        }

        /// <summary>A decimal of no declared precision: decimal(38, s) with s the largest scale of its values.</summary>
        static void Widen(ColumnInfo c, object v)
        {
            if (c.Kind == SqlKind.Decimal && c.Precision == 0 && v is decimal d)
                c.Scale = Math.Max(c.Scale, (byte)((decimal.GetBits(d)[3] >> 16) & 0xFF));
        }

        static void Precision(ColumnInfo c, out byte p, out byte s)
        {
            p = c.Precision == 0 ? (byte)38 : Math.Min(c.Precision, (byte)38);
            s = Math.Min(c.Scale, p);
        }

        static int DecimalLength(int p) => p <= 9 ? 5 : p <= 19 ? 9 : p <= 28 ? 13 : 17;

        static string Str(object v) => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
            : v is bool b ? (b ? "1" : "0") : Convert.ToString(v, CultureInfo.InvariantCulture);

        void Value(ColumnInfo c, object v, bool plp)
        {
            if (v is DBNull) v = null;
            var inv = CultureInfo.InvariantCulture;
            switch (c.Kind)
            {
                case SqlKind.Int:
                    if (v == null) Byte(0); else { Byte(4); Int(Convert.ToInt32(v, inv)); }
                    break;
                case SqlKind.BigInt:
                    if (v == null) Byte(0); else { Byte(8); Long(Convert.ToInt64(v, inv)); }
                    break;
                case SqlKind.Bit:
                    if (v == null) Byte(0); else { Byte(1); Byte(Convert.ToBoolean(v, inv) ? 1 : 0); }
                    break;
                case SqlKind.Float:
                    if (v == null) Byte(0); else { Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v, inv))); }
                    break;
                case SqlKind.DateTime:
                    if (v == null) { Byte(0); break; }
                    DateTime d = v is string s0 ? DateTime.Parse(s0, inv) : Convert.ToDateTime(v, inv);
                    Byte(8); Int((d.Date - Epoch).Days);
                    Int((int)Math.Round(d.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    break;
                case SqlKind.Decimal:
                    Precision(c, out byte p, out byte sc);
                    int len = DecimalLength(p);
                    if (v == null) { Byte(0); break; }
                    decimal m = Math.Round(Convert.ToDecimal(v, inv), sc, MidpointRounding.AwayFromZero);
                    int[] bits = decimal.GetBits(m);
                    var mag = new BigInteger((uint)bits[0]) | new BigInteger((uint)bits[1]) << 32 | new BigInteger((uint)bits[2]) << 64;
                    mag *= BigInteger.Pow(10, sc - ((bits[3] >> 16) & 0xFF));
                    byte[] mb = mag.ToByteArray(true, false);
                    Byte(len); Byte(m < 0 ? 0 : 1);
                    for (int i = 0; i < len - 1; i++) Byte(i < mb.Length ? mb[i] : 0);
                    break;
                default:
                    if (plp)
                    {
                        if (v == null) { Long(-1); break; }
                        byte[] b = Encoding.Unicode.GetBytes(Str(v));
                        Long(b.Length);
                        if (b.Length > 0) { Int(b.Length); Bytes(b); }
                        Int(0);
                    }
                    else if (v == null) UShort(0xFFFF);
                    else { byte[] b = Encoding.Unicode.GetBytes(Str(v)); UShort(b.Length); Bytes(b); }
                    break;
            }
        }
    }
}
