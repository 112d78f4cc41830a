// Stand-in for Microsoft SQL Server: a TDS listener on 127.0.0.1 with SQLite behind it, for the
// "reporting plus" project's tests and local runs. One Session serves one client connection:
// pre-login, LOGIN7, SQL batches, sp_executesql RPCs, transaction requests and attention.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    enum Kind { Int, BigInt, Bit, Float, DateTime, NVarChar, NVarMax, VarBinary }

    sealed class Session
    {
        const ushort DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10, DoneAttn = 0x20;
        const byte TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // Latin1_General_CI_AS
        static readonly Regex IsoDateTime = new Regex(@"^\d{4}-\d\d-\d\d[ T]\d\d:\d\d(:\d\d(\.\d+)?)?$");

        static readonly bool Trace = Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_TRACE") == "1";
        readonly TcpClient client;
        NetworkStream net;
        SqliteConnection db;
        SqliteTransaction tran;
        int packetSize = 4096;

        public Session(TcpClient client) { this.client = client; }

        public void Run()
        {
            try {
                using (client) {
                    net = client.GetStream();
                    while (true) {
                        byte[] msg = Receive(out byte type, out byte status);
                        if (msg == null) break;
                        // A reset flag in this stub only rolls back the open transaction, unlike
                        // SQL Server, which also puts the session's SET options and other session
                        // state back to their login values.
                        if ((status & 0x08) != 0) EndTransaction(false);   // pooled connection reset
                        Handle(type, msg);
                    }
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (Exception e) { Console.Error.WriteLine("connection dropped: " + e); }
            finally { tran?.Dispose(); db?.Dispose(); }
        }

        // One client message: the payloads of packets up to the one with the end-of-message bit.
        byte[] Receive(out byte type, out byte status)
        {
            var payload = new MemoryStream();
            var header = new byte[8];
            type = status = 0;
            do {
                if (!Fill(header)) return null;
                type = header[0];
                status = (byte)(status | header[1]);
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!Fill(body)) return null;
                payload.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return payload.ToArray();
        }

        bool Fill(byte[] buffer)
        {
            for (int got = 0, n; got < buffer.Length; got += n)
                if ((n = net.Read(buffer, got, buffer.Length - got)) == 0) return false;
            return true;
        }

        // Sends a reply (packet type 4, tabular result) cut into packets of the agreed size.
        void Send(Tokens tokens)
        {
            byte[] data = tokens.ToArray();
            int chunk = packetSize - 8, offset = 0;
            byte id = 1;
            do {
                int n = Math.Min(chunk, data.Length - offset);
                var packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + n == data.Length ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8); packet[3] = (byte)(n + 8);
                packet[5] = 0x33;   // server process id (53)
                packet[6] = id++;
                Buffer.BlockCopy(data, offset, packet, 8, n);
                net.Write(packet, 0, packet.Length);
                offset += n;
            } while (offset < data.Length);
        }

        void Handle(byte type, byte[] msg)
        {
            var t = new Tokens();
            switch (type) {
                case 0x12: PreLogin(t); break;
                case 0x10: Login(msg, t); break;
                case 0x01: {   // SQL batch: ALL_HEADERS, then the text
                    int start = BitConverter.ToInt32(msg, 0);
                    Execute(Encoding.Unicode.GetString(msg, start, msg.Length - start), new List<SqliteParameter>(), false, t);
                    break;
                }
                case 0x03: Rpc(new Reader(msg), t); break;
                case 0x06: t.Done(TokDone, DoneAttn, 0, 0); break;   // attention: the batch has already finished
                case 0x0E: TransactionRequest(new Reader(msg), t); break;
                // Packet types not handled above, such as bulk load, get error 50000 in this stub,
                // unlike SQL Server, which accepts them.
                default:
                    t.Error(50000, 16, $"Packet type {type} is not supported by the SQL Server stand-in.");
                    t.Done(TokDone, DoneError, 0, 0);
                    break;
            }
            Send(t);
        }

        static void PreLogin(Tokens t)
        {
            // Option table (token, big-endian offset and length), then the data: VERSION 15.0.2000,
            // ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT = 0 (instance matches), THREADID empty, MARS off.
            byte[][] data = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++) {
                t.Write((byte)i);
                t.Write((byte)(offset >> 8)); t.Write((byte)offset);
                t.Write((byte)0); t.Write((byte)data[i].Length);
                offset += data[i].Length;
            }
            t.Write((byte)0xFF);
            foreach (byte[] d in data) t.Write(d);
        }

        void Login(byte[] msg, Tokens t)
        {
            string Field(int at) => Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, at), BitConverter.ToUInt16(msg, at + 2) * 2);
            string database = Field(68);
            if (database.Length > 0 && !string.Equals(database, Program.DbName, StringComparison.OrdinalIgnoreCase)) {
                t.Error(4060, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
                t.Done(TokDone, DoneError, 0, 0);
                return;
            }
            db = Program.OpenDb();
            db.CreateFunction("GETDATE", () => DateTime.Now);
            int asked = BitConverter.ToInt32(msg, 8);
            packetSize = asked == 0 ? 4096 : Math.Clamp(asked, 512, 32767);
            t.EnvChange(1, Program.DbName, "master");
            t.Write((byte)0xE3); t.Write((ushort)8); t.Write((byte)7);   // collation: new value, empty old value
            t.Write((byte)5); t.Write(Collation); t.Write((byte)0);
            t.EnvChange(2, "us_english", "");
            t.EnvChange(4, packetSize.ToString(CultureInfo.InvariantCulture), "4096");
            byte[] prog = Encoding.Unicode.GetBytes("Microsoft SQL Server");
            t.Write((byte)0xAD); t.Write((ushort)(10 + prog.Length)); t.Write((byte)1);   // LOGINACK, SQL_TSQL
            t.Write(new[] { msg[7], msg[6], msg[5], msg[4] });   // the client's TDS version, big-endian
            t.Write((byte)(prog.Length / 2)); t.Write(prog);
            t.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            t.Done(TokDone, 0, 0, 0);
        }

        // sp_executesql (procedure id 10 or by name): @stmt, @params, then the named values.
        void Rpc(Reader r, Tokens t)
        {
            r.Pos = r.I32();   // skip ALL_HEADERS
            int nameLen = r.U16();
            // A procedure sent by an id other than 10 is named "?" and rejected below, unlike SQL
            // Server, which runs the other system procedures that have ids, such as sp_prepare and
            // sp_execute.
            string proc = nameLen == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "?") : r.Text(nameLen * 2);
            r.U16();   // option flags
            var values = new List<KeyValuePair<string, object>>();
            try {
                while (r.Pos < r.Data.Length && r.Data[r.Pos] != 0xFF && r.Data[r.Pos] != 0x80) {
                    string name = r.Text(r.U8() * 2);
                    r.U8();   // status flags (output parameters are not supported)
                    values.Add(new KeyValuePair<string, object>(name, r.Value()));
                }
            }
            catch (NotSupportedException e) {
                t.Error(8016, 16, e.Message);
                t.Done(TokDoneProc, DoneError, 0, 0);
                return;
            }
            if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || values.Count == 0) {
                t.Error(2812, 16, $"Could not find stored procedure '{proc}' (the SQL Server stand-in runs sp_executesql only).");
                t.Done(TokDoneProc, DoneError, 0, 0);
                return;
            }
            var pars = new List<SqliteParameter>();
            // Values start at index 2, so the @params declaration is never read: values are bound
            // by the names and types the client sent. SQL Server, by contrast, checks the values
            // against that declaration.
            for (int i = 2; i < values.Count; i++)
                pars.Add(new SqliteParameter(values[i].Key, values[i].Value ?? DBNull.Value));
            Execute(values[0].Value as string ?? "", pars, true, t);
        }

        void Execute(string sql, List<SqliteParameter> pars, bool rpc, Tokens t)
        {
            if (db == null) throw new IOException("request before login");
            byte done = rpc ? TokDoneInProc : TokDone;
            bool failed = false;
            if (Trace) Console.Error.WriteLine($"[{(rpc ? "rpc" : "batch")}] {sql}");
            try {
                sql = Translate(sql);
                if (sql.Trim().Length > 0) {
                    using var cmd = db.CreateCommand();
                    cmd.CommandText = sql;
                    cmd.Transaction = tran;
                    cmd.Parameters.AddRange(pars);
                    using var rd = cmd.ExecuteReader();
                    do {
                        if (rd.FieldCount > 0) t.Done(done, DoneMore | DoneCount, 0xC1, WriteResult(rd, t));
                    } while (rd.NextResult());
                    if (rd.RecordsAffected >= 0) t.Done(done, DoneMore | DoneCount, 0, rd.RecordsAffected);
                }
            }
            catch (Exception e) {
                var se = e as SqliteException;
                Match m = Regex.Match(e.Message, @"^SQLite Error \d+: '(.*)'\.$", RegexOptions.Singleline);
                // The number reported is SQLite's error code (or 50000), and the severity is
                // always 16, unlike SQL Server, which reports its own error numbers and
                // severities.
                t.Error(se != null ? se.SqliteErrorCode : 50000, 16, m.Success ? m.Groups[1].Value : e.Message);
                failed = true;
            }
            if (rpc) {
                t.Write((byte)0x79); t.Write(0);   // RETURNSTATUS 0
                t.Done(TokDoneProc, failed ? DoneError : (ushort)0, 0xE0, 0);
            }
            else t.Done(TokDone, failed ? DoneError : (ushort)0, 0, 0);
        }

        // The few T-SQL spellings the project sends: SELECT TOP n ... becomes ... LIMIT n,
        // and session SET options (SET NOCOUNT ON, SET FMTONLY OFF, ...) are dropped.
        // GETDATE() is a SQLite function registered at login.
        static string Translate(string sql)
        {
            // Dropping SET options means SET NOCOUNT ON has no effect: row counts are still
            // reported, unlike SQL Server, where it stops them. Only a leading SELECT TOP in a
            // single statement is rewritten; any other TOP goes to SQLite unchanged.
            sql = Regex.Replace(sql, @"\bSET\s+\w+(\s*,\s*\w+)*\s+(ON|OFF)\b\s*;?", " ", RegexOptions.IgnoreCase);
            Match top = Regex.Match(sql, @"^(\s*SELECT\s+(DISTINCT\s+)?)TOP\s*(\(\s*(\w+|@\w+)\s*\)|(\d+))\s", RegexOptions.IgnoreCase);
            if (top.Success && sql.Substring(top.Length).TrimEnd().TrimEnd(';').IndexOf(';') < 0)
                sql = top.Groups[1].Value + sql.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[4].Value + top.Groups[5].Value;
            return sql;
        }

        // COLMETADATA and ROW tokens for the current result set; returns the row count.
        static int WriteResult(SqliteDataReader rd, Tokens t)
        {
            int n = rd.FieldCount;
            var decl = new string[n];
            for (int i = 0; i < n; i++) {
                try { decl[i] = rd.GetDataTypeName(i) ?? ""; } catch (InvalidOperationException) { decl[i] = ""; }
            }
            var rows = new List<object[]>();
            while (rd.Read()) {
                var row = new object[n];
                rd.GetValues(row);
                rows.Add(row);
            }
            var kinds = new Kind[n];
            t.Write((byte)0x81); t.Write((ushort)n);
            for (int i = 0; i < n; i++) {
                kinds[i] = ColumnKind(decl[i], rows, i);
                // Every column is declared nullable, with user type 0, whatever its source, unlike
                // SQL Server, which reports each column's real nullability.
                t.Write(0); t.Write((ushort)0x0001);   // user type, flags: nullable
                switch (kinds[i]) {
                    case Kind.Int: t.Write(new byte[] { 0x26, 4 }); break;
                    case Kind.BigInt: t.Write(new byte[] { 0x26, 8 }); break;
                    case Kind.Bit: t.Write(new byte[] { 0x68, 1 }); break;
                    case Kind.Float: t.Write(new byte[] { 0x6D, 8 }); break;
                    case Kind.DateTime: t.Write(new byte[] { 0x6F, 8 }); break;
                    case Kind.VarBinary: t.Write((byte)0xA5); t.Write((ushort)0xFFFF); break;
                    default: t.Write((byte)0xE7); t.Write((ushort)(kinds[i] == Kind.NVarMax ? 0xFFFF : 8000)); t.Write(Collation); break;
                }
                string name = rd.GetName(i);
                t.Write((byte)name.Length); t.Write(Encoding.Unicode.GetBytes(name));
            }
            foreach (object[] row in rows) {
                t.Write((byte)0xD1);
                for (int i = 0; i < n; i++) t.Value(kinds[i], row[i] is DBNull ? null : row[i]);
            }
            return rows.Count;
        }

        // SQLite types values, not columns: the column's SQL Server type is chosen from its
        // declared type and from the values it holds in this result.
        static Kind ColumnKind(string decl, List<object[]> rows, int i)
        {
            string d = decl.ToUpperInvariant();
            bool any = false, longs = true, numbers = true, strings = true, blobs = true, int32 = true, bits = true, dates = true, iso = true;
            int maxLen = 0;
            foreach (object[] row in rows) {
                object v = row[i];
                if (v is DBNull) continue;
                any = true;
                longs &= v is long; numbers &= v is long || v is double; strings &= v is string; blobs &= v is byte[];
                if (v is long l) { int32 &= l >= int.MinValue && l <= int.MaxValue; bits &= l == 0 || l == 1; }
                if (v is string s) {
                    maxLen = Math.Max(maxLen, s.Length);
                    dates &= ParseDate(s, out _);
                    iso &= IsoDateTime.IsMatch(s);
                }
            }
            bool dateDecl = d.Contains("DATE") || d.Contains("TIME");
            // DECIMAL, NUMERIC and MONEY columns are sent as FLOAT, so clients get doubles here,
            // unlike SQL Server, which sends exact decimal and money types.
            bool floatDecl = d.Contains("REAL") || d.Contains("FLOA") || d.Contains("DOUB") || d.Contains("DEC") || d.Contains("NUM") || d.Contains("MONEY");
            bool bitDecl = d.Contains("BIT") || d.Contains("BOOL");
            if (!any) {
                if (bitDecl) return Kind.Bit;
                if (d.Contains("INT")) return d.Contains("BIGINT") ? Kind.BigInt : Kind.Int;
                if (floatDecl) return Kind.Float;
                return dateDecl ? Kind.DateTime : Kind.NVarChar;
            }
            if (longs && bitDecl && bits) return Kind.Bit;
            if (longs && !floatDecl) return int32 && !d.Contains("BIGINT") ? Kind.Int : Kind.BigInt;
            if (numbers) return Kind.Float;
            // Dates: a DATE/DATETIME/TIMESTAMP column, or an untyped expression such as GETDATE().
            if (strings && dates && (dateDecl || (decl == "TEXT" && iso))) return Kind.DateTime;
            if (blobs) return Kind.VarBinary;
            foreach (object[] row in rows) if (row[i] is byte[] b) maxLen = Math.Max(maxLen, b.Length * 2);
            return maxLen > 4000 ? Kind.NVarMax : Kind.NVarChar;
        }

        static bool ParseDate(string s, out DateTime value) =>
            DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out value)
            && value.Year >= 1753;

        // BEGIN / COMMIT / ROLLBACK TRANSACTION sent by SqlConnection.BeginTransaction and SqlTransaction.
        void TransactionRequest(Reader r, Tokens t)
        {
            r.Pos = r.I32();
            int request = r.U16();
            // The isolation level and transaction name carried by a begin request are not read in
            // this stub, unlike SQL Server, which applies them.
            if (request == 5) {
                EndTransaction(false);
                tran = db.BeginTransaction();
                t.Write((byte)0xE3); t.Write((ushort)11); t.Write((byte)8);
                t.Write((byte)8); t.Write(1L); t.Write((byte)0);
            }
            else if (request == 7 || request == 8) {
                EndTransaction(request == 7);
                t.Write((byte)0xE3); t.Write((ushort)11); t.Write((byte)(request == 7 ? 9 : 10));
                t.Write((byte)0); t.Write((byte)8); t.Write(1L);
            }
            // Requests other than begin, commit and rollback, such as a savepoint, get a plain
            // DONE and have no effect in this stub. The transaction descriptor sent back is always
            // 1.
            t.Done(TokDone, 0, 0, 0);
        }

        void EndTransaction(bool commit)
        {
            if (tran == null) return;
            if (commit) tran.Commit(); else tran.Rollback();
            tran.Dispose();
            tran = null;
        }
    }

    // A reply being built: TDS tokens in little-endian order.
    sealed class Tokens : BinaryWriter
    {
        public Tokens() : base(new MemoryStream()) { }
        public byte[] ToArray() => ((MemoryStream)BaseStream).ToArray();

        public void Done(byte token, ushort status, ushort command, long count)
        {
            Write(token); Write(status); Write(command); Write(count);
        }

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Write((byte)0xE3); Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length))); Write(type);
            Write((byte)newValue.Length); Write(Encoding.Unicode.GetBytes(newValue));
            Write((byte)oldValue.Length); Write(Encoding.Unicode.GetBytes(oldValue));
        }

        public void Error(int number, byte severity, string message)
        {
            const string server = "SqlServerStandIn";
            if (message.Length > 4000) message = message.Substring(0, 4000);
            Write((byte)0xAA); Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4));
            // The state is always 1 and the line number always 1 here, unlike SQL Server, which
            // reports the real state and the line of the batch that failed.
            Write(number); Write((byte)1); Write(severity);
            Write((ushort)message.Length); Write(Encoding.Unicode.GetBytes(message));
            Write((byte)server.Length); Write(Encoding.Unicode.GetBytes(server));
            Write((byte)0); Write(1);   // no procedure name, line 1
        }

        // One column value of a ROW token.
        public void Value(Kind kind, object v)
        {
            switch (kind) {
                case Kind.Int:
                case Kind.BigInt:
                    if (v == null) { Write((byte)0); break; }
                    if (kind == Kind.Int) { Write((byte)4); Write((int)(long)v); } else { Write((byte)8); Write((long)v); }
                    break;
                case Kind.Bit:
                    if (v == null) Write((byte)0); else { Write((byte)1); Write((byte)((long)v != 0 ? 1 : 0)); }
                    break;
                case Kind.Float:
                    if (v == null) Write((byte)0); else { Write((byte)8); Write(Convert.ToDouble(v, CultureInfo.InvariantCulture)); }
                    break;
                case Kind.DateTime:
                    if (v == null) { Write((byte)0); break; }
                    DateTime.TryParse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt);
                    long ticks300 = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    int days = (dt.Date - new DateTime(1900, 1, 1)).Days;
                    if (ticks300 >= 300L * 86400) { days++; ticks300 -= 300L * 86400; }
                    Write((byte)8); Write(days); Write((uint)ticks300);
                    break;
                case Kind.VarBinary:
                case Kind.NVarMax:   // PLP: total length, one chunk, terminator
                    if (v == null) { Write(ulong.MaxValue); break; }
                    byte[] data = v as byte[] ?? Encoding.Unicode.GetBytes(Text(v));
                    Write((ulong)data.Length);
                    if (data.Length > 0) { Write(data.Length); Write(data); }
                    Write(0);
                    break;
                default:
                    if (v == null) { Write((ushort)0xFFFF); break; }
                    byte[] text = Encoding.Unicode.GetBytes(Text(v));
                    Write((ushort)text.Length); Write(text);
                    break;
            }
        }

        static string Text(object v) => v switch {
            byte[] b => "0x" + Convert.ToHexString(b),
            double d => d.ToString("R", CultureInfo.InvariantCulture),
            _ => Convert.ToString(v, CultureInfo.InvariantCulture),
        };
    }

    // Reads a client message: little-endian numbers, UTF-16 text and RPC parameter values.
    sealed class Reader
    {
        public readonly byte[] Data;
        public int Pos;
        public Reader(byte[] data) { Data = data; }

        public byte U8() => Data[Pos++];
        public int U16() { Pos += 2; return BitConverter.ToUInt16(Data, Pos - 2); }
        public int I32() { Pos += 4; return BitConverter.ToInt32(Data, Pos - 4); }
        public long I64() { Pos += 8; return BitConverter.ToInt64(Data, Pos - 8); }
        public byte[] Bytes(int n) { var b = new byte[n]; Buffer.BlockCopy(Data, Pos, b, 0, n); Pos += n; return b; }
        public string Text(int bytes) => Encoding.Unicode.GetString(Bytes(bytes));

        // PLP (MAX) value: total length, then chunks until a zero-length one.
        byte[] Plp()
        {
            if (I64() == -1) return null;
            var ms = new MemoryStream();
            for (int n; (n = I32()) != 0;) ms.Write(Bytes(n), 0, n);
            return ms.ToArray();
        }

        // TYPE_INFO then the value of one RPC parameter, as a value SQLite can bind (null = NULL).
        public object Value()
        {
            byte type = U8();
            int n;
            switch (type) {
                case 0x26: U8(); n = U8();   // INTN
                    return n switch { 0 => null, 1 => (long)U8(), 2 => (long)(short)U16(), 4 => (long)I32(), _ => I64() };
                case 0x68: U8(); return U8() == 0 ? null : (object)(U8() != 0 ? 1L : 0L);   // BITN
                case 0x6D: U8(); n = U8();   // FLTN
                    return n == 0 ? null : n == 4 ? BitConverter.ToSingle(Bytes(4)) : (object)BitConverter.ToDouble(Bytes(8));
                case 0x6E: U8(); n = U8();   // MONEYN
                    return n == 0 ? null : n == 4 ? I32() / 10000.0 : (object)(((long)I32() << 32 | (uint)I32()) / 10000.0);
                case 0x6F: U8(); n = U8();   // DATETIMN
                    if (n == 0) return null;
                    DateTime dt = n == 4 ? new DateTime(1900, 1, 1).AddDays(U16()).AddMinutes(U16())
                        : new DateTime(1900, 1, 1).AddDays(I32()).AddTicks((long)Math.Round((uint)I32() * (TimeSpan.TicksPerSecond / 300.0)));
                    return Sql(dt);
                case 0x6A: case 0x6C: {   // DECIMALN, NUMERICN
                    U8(); U8(); int scale = U8(); n = U8();
                    if (n == 0) return null;
                    bool negative = U8() == 0;
                    var m = new System.Numerics.BigInteger(Bytes(n - 1), isUnsigned: true);
                    // Exact DECIMAL, NUMERIC and MONEY parameters become doubles here, so digits
                    // beyond double precision are lost, unlike SQL Server, which keeps them exact.
                    double value = (double)m / Math.Pow(10, scale);
                    return negative ? -value : value;
                }
                case 0x24: U8(); n = U8(); return n == 0 ? null : new Guid(Bytes(16)).ToString().ToUpperInvariant();
                case 0x28: n = U8(); return n == 0 ? null : Sql(Date()).Substring(0, 10);   // DATEN
                case 0x29: { int scale = U8(); n = U8(); return n == 0 ? null : Time(n, scale).ToString(@"hh\:mm\:ss\.FFFFFFF").TrimEnd('.'); }
                case 0x2A: case 0x2B: {   // DATETIME2N, DATETIMEOFFSETN (kept as written, offset dropped)
                    int scale = U8(); n = U8();
                    if (n == 0) return null;
                    TimeSpan time = Time(n - (type == 0x2A ? 3 : 5), scale);
                    DateTime date = Date();
                    if (type == 0x2B) { short offset = (short)U16(); return Sql(date + time + TimeSpan.FromMinutes(offset)); }
                    return Sql(date + time);
                }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: {   // (N)VARCHAR, (N)CHAR, VARBINARY, BINARY
                    int max = U16();
                    bool binary = type == 0xA5 || type == 0xAD;
                    if (!binary) Pos += 5;   // collation
                    byte[] data = max == 0xFFFF ? Plp() : (n = U16()) == 0xFFFF ? null : Bytes(n);
                    return data == null ? null : binary ? data : (object)Decode(type, data);
                }
                case 0x63: case 0x23: case 0x22: {   // NTEXT, TEXT, IMAGE
                    I32();
                    if (type != 0x22) Pos += 5;
                    n = I32();
                    if (n == -1) return null;
                    byte[] data = Bytes(n);
                    return type == 0x22 ? data : (object)Decode(type, data);
                }
                default:
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported by the SQL Server stand-in.");
            }
        }

        /// <summary>
        /// Non-Unicode text is decoded as Latin-1 whatever collation the client sent, unlike SQL
        /// Server, which uses the code page of that collation.
        /// </summary>
        static string Decode(byte type, byte[] data) =>
            type == 0xE7 || type == 0xEF || type == 0x63 ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);

        static string Sql(DateTime dt) => dt.ToString(dt.Millisecond == 0 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

        DateTime Date() { int days = U8() | U8() << 8 | U8() << 16; return new DateTime(1, 1, 1).AddDays(days); }

        TimeSpan Time(int bytes, int scale)
        {
            long units = 0;
            for (int i = 0; i < bytes; i++) units |= (long)U8() << (8 * i);
            for (int i = scale; i < 7; i++) units *= 10;
            return new TimeSpan(units);
        }
    }
}
