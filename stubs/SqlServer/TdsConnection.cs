// Stands in for SQL Server: one client connection speaking TDS 7.4 (prelogin, login7, SQL batch, RPC,
// transaction manager, attention), answered from a Session of the engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>
    /// Serves one client over TDS: it reads a whole message, then answers it on the session opened
    /// at login. Unlike SQL Server, it checks no login, offers no encryption and handles only part
    /// of the protocol.
    /// </summary>
    public sealed class TdsConnection
    {
        static readonly bool Trace = Environment.GetEnvironmentVariable("STANDIN_TRACE") == "1";
        static long nextTransaction;
        readonly TcpClient client;
        readonly Stream net;
        readonly Database database;
        readonly TdsWriter w;
        Session session;
        byte[] transaction = new byte[8];
        byte[] msg;
        int pos;

        static TdsConnection() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }

        public TdsConnection(TcpClient client, Database database)
        {
            this.client = client;
            this.database = database;
            net = client.GetStream();
            w = new TdsWriter(net);
        }

        public void Run()
        {
            try
            {
                while (ReadMessage(out byte type, out byte status))
                {
                    if (Trace) Console.WriteLine("<- type {0:X2} status {1:X2} {2} bytes: {3}", type, status, msg.Length,
                        BitConverter.ToString(msg, 0, Math.Min(msg.Length, 512)));
                    if ((status & 0x02) != 0) continue; // the client abandoned this message
                    if ((status & 0x18) != 0) session?.Reset();
                    pos = 0;
                    switch (type)
                    {
                        case 0x12: Prelogin(); break;
                        case 0x10: Login(); break;
                        case 0x01: Batch(); break;
                        case 0x03: Rpc(); break;
                        case 0x0E: TransactionRequest(); break;
                        // Attention is answered at once with DONE_ATTN. Each request runs to its
                        // end before the next message is read, so nothing running is cancelled,
                        // unlike SQL Server.
                        case 0x06: w.DoneToken(TdsWriter.Done, TdsWriter.DoneAttn, 0, 0); w.Flush(); break;
                        default: throw new InvalidDataException("TDS message type " + type);
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
            catch (Exception e) { Console.Error.WriteLine("stand-in connection: " + e); }
            finally { session?.Dispose(); client.Close(); }
        }

        bool ReadMessage(out byte type, out byte status)
        {
            var body = new MemoryStream();
            var head = new byte[8];
            type = status = 0;
            while (true)
            {
                if (!ReadFully(head, 8)) return false;
                type = head[0];
                status |= head[1]; // reset flags on the first packet, ignore and end-of-message on the last
                var part = new byte[((head[2] << 8) | head[3]) - 8];
                if (!ReadFully(part, part.Length)) return false;
                body.Write(part, 0, part.Length);
                if ((head[1] & 1) != 0) break;
            }
            msg = body.ToArray();
            return true;
        }

        bool ReadFully(byte[] b, int n)
        {
            for (int got = 0; got < n;)
            {
                int r = net.Read(b, got, n - got);
                if (r <= 0) return false;
                got += r;
            }
            return true;
        }

        byte U8() => msg[pos++];
        int U16() { pos += 2; return msg[pos - 2] | msg[pos - 1] << 8; }
        int I32() { pos += 4; return BitConverter.ToInt32(msg, pos - 4); }
        long I64() { pos += 8; return BitConverter.ToInt64(msg, pos - 8); }
        byte[] Take(int n) { var b = new byte[n]; Array.Copy(msg, pos, b, 0, n); pos += n; return b; }
        string Ucs2(int chars) { pos += 2 * chars; return Encoding.Unicode.GetString(msg, pos - 2 * chars, 2 * chars); }
        void SkipAllHeaders() => pos += BitConverter.ToInt32(msg, pos);

        /// <summary>
        /// The client's prelogin message is not read and the reply is always the same, so a client
        /// that demands encryption cannot get it here, unlike SQL Server.
        /// </summary>
        void Prelogin()
        {
            // VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS (off), terminator
            byte[][] data = { new byte[] { 14, 0, 0x03, 0xE8, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                w.Byte(i); w.Byte(offset >> 8); w.Byte(offset); w.Byte(0); w.Byte(data[i].Length);
                offset += data[i].Length;
            }
            w.Byte(0xFF);
            foreach (var d in data) w.Bytes(d);
            w.Flush();
        }

        void Login()
        {
            int packetSize = BitConverter.ToInt32(msg, 8);
            pos = 68;
            int ib = U16(), cch = U16();
            pos = ib;
            string db = cch > 0 ? Ucs2(cch) : "master";
            // No user name or password is read or checked, and the database named at login is only
            // echoed back. Every login gets a session on the same database, unlike SQL Server.
            session = database.OpenSession();
            w.EnvChange(1, db, "master");
            w.EnvChangeBytes(7, TdsWriter.Collation, new byte[0]);
            if (packetSize >= 512 && packetSize <= 32767) w.EnvChange(4, packetSize.ToString(), "4096");
            w.LoginAck();
            w.DoneToken(TdsWriter.Done, 0, 0, 0);
            w.Flush();
            if (packetSize >= 512 && packetSize <= 32767) w.PacketSize = packetSize;
        }

        void Batch()
        {
            SkipAllHeaders();
            string sql = Ucs2((msg.Length - pos) / 2);
            try
            {
                var outcomes = session.ExecuteBatch(sql, new List<Parameter>());
                Outcomes(outcomes, TdsWriter.Done, false);
                if (outcomes.Count == 0) w.DoneToken(TdsWriter.Done, 0, 0, 0);
            }
            catch (Exception e) { Fail(e, TdsWriter.Done); }
            w.Flush();
        }

        /// <summary>An error the client raises as SqlException (an engine fault too, with its message).</summary>
        void Fail(Exception e, byte doneToken)
        {
            if (!(e is SqlErrorException se))
            {
                if (Trace) Console.WriteLine(e);
                se = new SqlErrorException(50000, e.GetType().Name + ": " + e.Message);
            }
            w.Clear();
            w.Error(se);
            w.DoneToken(doneToken, TdsWriter.DoneError, 0, 0);
        }

        /// <summary>Result sets and counts, each closed by a DONE (DONEINPROC in an RPC); the last one without DONE_MORE unless more follows.</summary>
        void Outcomes(List<Outcome> outcomes, byte doneToken, bool moreAfter)
        {
            for (int i = 0; i < outcomes.Count; i++)
            {
                int more = i < outcomes.Count - 1 || moreAfter ? TdsWriter.DoneMore : 0;
                if (outcomes[i] is RowsOutcome rs)
                {
                    var plp = new bool[rs.Columns.Count];
                    w.ColMetadata(rs, plp);
                    foreach (var row in rs.Rows) w.Row(rs, row, plp);
                    w.DoneToken(doneToken, more | TdsWriter.DoneCount, 0xC1, rs.Rows.Count);
                }
                else if (outcomes[i] is CountOutcome c)
                    w.DoneToken(doneToken, more | TdsWriter.DoneCount, 0xC3, c.Count);
            }
        }

        /// <summary>One RPC: sp_executesql (id 10: statement, declarations, then the named parameters), or a procedure
        /// or scalar function by name, whose status goes back as RETURNSTATUS and whose value as RETURNVALUE.</summary>
        void Rpc()
        {
            try
            {
                SkipAllHeaders();
                int nameLength = U16();
                string name = nameLength == 0xFFFF ? "#" + U16() : Ucs2(nameLength);
                U16(); // option flags
                var parameters = new List<Parameter>();
                while (pos < msg.Length)
                {
                    string pname = Ucs2(U8());
                    U8(); // status flags (by-ref / default)
                    parameters.Add(new Parameter { Name = pname, Value = ReadValue() });
                    if (Trace) Console.WriteLine("   {0} = {1} ({2})", pname, parameters[^1].Value, parameters[^1].Value?.GetType().Name);
                }
                if (name == "#10")
                {
                    string sql = (string)parameters[0].Value;
                    parameters.RemoveAll(p => p.Name.Length == 0);
                    Outcomes(session.ExecuteBatch(sql, parameters), TdsWriter.DoneInProc, true);
                    w.ReturnStatus(0);
                }
                else
                {
                    var r = session.ExecuteProcedure(name, parameters);
                    Outcomes(r.Outcomes, TdsWriter.DoneInProc, true);
                    if (r.IsFunction) w.ReturnValue(r.FunctionType ?? new ColumnInfo { Kind = SqlKind.NVarChar }, r.FunctionValue);
                    else w.ReturnStatus(r.ReturnStatus);
                }
                w.DoneToken(TdsWriter.DoneProc, 0, 0xE0, 0);
            }
            catch (Exception e) { Fail(e, TdsWriter.DoneProc); }
            w.Flush();
        }

        /// <summary>Reads TYPE_INFO and the value of an RPC parameter (the types SqlClient infers, and (var)char/binary).</summary>
        object ReadValue()
        {
            byte type = U8();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: // INTN BITN FLTN DATETIMN
                    {
                        U8();
                        int len = U8();
                        if (len == 0) return null;
                        byte[] b = Take(len);
                        switch (type)
                        {
                            case 0x26: return len == 1 ? b[0] : len == 2 ? BitConverter.ToInt16(b, 0) : len == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
                            case 0x68: return b[0] != 0;
                            case 0x6D: return len == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
                            default: return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0))
                                    .AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * (TimeSpan.TicksPerSecond / 300.0)));
                        }
                    }
                case 0x6A: case 0x6C: // DECIMALN NUMERICN
                    {
                        U8(); U8(); byte scale = U8();
                        int len = U8();
                        if (len == 0) return null;
                        bool positive = U8() == 1;
                        var mag = new System.Numerics.BigInteger(Take(len - 1), true, false);
                        decimal d = (decimal)mag / (decimal)System.Numerics.BigInteger.Pow(10, scale);
                        return positive ? d : -d;
                    }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: // NVARCHAR NCHAR VARCHAR CHAR VARBINARY BINARY
                    {
                        int max = U16();
                        bool text = type != 0xA5 && type != 0xAD;
                        byte[] collation = text ? Take(5) : null, b;
                        if (max == 0xFFFF) // PLP: total length, then chunks up to a zero-length one
                        {
                            if (I64() == -1) return null;
                            var ms = new MemoryStream();
                            for (int n; (n = I32()) != 0;) ms.Write(Take(n), 0, n);
                            b = ms.ToArray();
                        }
                        else
                        {
                            int len = U16();
                            if (len == 0xFFFF) return null;
                            b = Take(len);
                        }
                        if (!text) return b;
                        return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(b) : AnsiEncoding(collation).GetString(b);
                    }
                // Any other parameter type, such as uniqueidentifier, datetime2 or money, is
                // refused with an error, while SQL Server accepts it.
                default: throw new InvalidDataException("RPC parameter type 0x" + type.ToString("X2"));
            }
        }

        static Encoding AnsiEncoding(byte[] collation)
        {
            int lcid = collation[0] | collation[1] << 8 | (collation[2] & 0x0F) << 16;
            try { return Encoding.GetEncoding(new System.Globalization.CultureInfo(lcid).TextInfo.ANSICodePage); }
            catch (Exception) { return Encoding.GetEncoding(936); }
        }

        void TransactionRequest()
        {
            SkipAllHeaders();
            int request = U16();
            try
            {
                switch (request)
                {
                    // The isolation level and name that a begin request carries are not read here,
                    // unlike SQL Server. Requests other than begin, commit and rollback are
                    // refused with an error.
                    case 5: // TM_BEGIN_XACT
                        session.Begin();
                        transaction = BitConverter.GetBytes(System.Threading.Interlocked.Increment(ref nextTransaction));
                        w.EnvChangeBytes(8, transaction, new byte[0]);
                        break;
                    case 7: case 8: // TM_COMMIT_XACT, TM_ROLLBACK_XACT
                        if (request == 7) session.Commit(); else if (session.InTransaction) session.Rollback();
                        w.EnvChangeBytes(request == 7 ? 9 : 10, new byte[0], transaction);
                        break;
                    default: throw new SqlErrorException(40000, "transaction request " + request + " is not supported by the stand-in");
                }
                w.DoneToken(TdsWriter.Done, 0, 0, 0);
            }
            catch (Exception e) { Fail(e, TdsWriter.Done); }
            w.Flush();
        }
    }
}
