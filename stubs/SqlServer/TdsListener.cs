// Stand-in for SQL Server's side of the connection, which can't be had here: a TDS 7.4 listener (MS-TDS) on
// 127.0.0.1 that System.Data.SqlClient logs in to, and that runs what it receives on the MariaDB stand-in through
// MySqlConnector, one MariaDB connection per client connection. Only what the library and the stubs send is
// handled: pre-login (encryption not supported, so nothing is wrapped in TLS), login, SQL batches, procedure calls
// by name, sp_executesql, the text "Exec name @a, @b" as that procedure's call, transactions, connection reset and
// attention. A procedure call binds the caller's parameters by name to the procedure's own (p_ + the name without
// "@"); parameters not sent are NULL; the OUT parameter p_ReturnValue is the procedure's return value. Other SQL text
// runs by T-SQL's rules (TSql.cs).
// Usage: dotnet SYNORA.SqlServer.dll LISTEN_PORT MARIADB_PORT
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MySqlConnector;

namespace SYNORA.SqlServer
{
    /// <summary>
    /// Accepts connections on the loopback address and runs each one as a Session on its own
    /// background thread. The Session reads request packets, parses them with TdsReader, runs them
    /// on its own MariaDB connection and sends the TdsWriter reply back in packets no larger than
    /// the size agreed at login. Requests other than pre-login and login need the MariaDB
    /// connection that a successful Login7 opens, and a failed login ends the session. All sessions
    /// share two things: the procedure-parameter cache, keyed by database and procedure name, and
    /// the counter that numbers transactions.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            int databasePort = int.Parse(args[1]);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, databasePort).Run()) { IsBackground = true }.Start();
            }
        }
    }

    /// <summary>An error that SQL Server itself would give, sent to the client as an ERROR token.</summary>
    sealed class SqlServerError : Exception
    {
        public SqlServerError(int number, string message) : base(message) { Number = number; }

        public int Number { get; }
    }

    /// <summary>The TDS types the listener writes (result columns and output parameters).</summary>
    readonly struct TdsType
    {
        public const byte IntN = 0x26, BitN = 0x68, FloatN = 0x6D, DecimalN = 0x6A, Guid = 0x24, Date = 0x28, Time = 0x29,
            DateTime2 = 0x2A, NVarChar = 0xE7, VarBinary = 0xA5;

        public TdsType(byte code, byte size = 0, byte scale = 0) { Code = code; Size = size; Scale = scale; }

        public byte Code { get; }
        public byte Size { get; }
        public byte Scale { get; }

        /// <summary>The type a result column of this .NET type is sent as; intColumn: a BIGINT sent as int.</summary>
        public static TdsType Of(Type type, int scale, bool intColumn)
        {
            if (type == typeof(bool)) return new TdsType(BitN, 1);
            if (type == typeof(byte)) return new TdsType(IntN, 1);
            if (type == typeof(sbyte) || type == typeof(short)) return new TdsType(IntN, 2);
            if (type == typeof(ushort) || type == typeof(int) || intColumn) return new TdsType(IntN, 4);
            if (type == typeof(uint) || type == typeof(long) || type == typeof(ulong)) return new TdsType(IntN, 8);
            if (type == typeof(float)) return new TdsType(FloatN, 4);
            if (type == typeof(double)) return new TdsType(FloatN, 8);
            if (type == typeof(decimal)) return new TdsType(DecimalN, 17, (byte)Math.Clamp(scale, 0, 38));
            // A DATETIME or DATE column is also sent as datetime2(7), unlike SQL Server, which
            // sends datetime and date columns as their own types.
            if (type == typeof(DateTime)) return new TdsType(DateTime2, 8, 7);
            if (type == typeof(TimeSpan)) return new TdsType(Time, 5, 7);
            if (type == typeof(Guid)) return new TdsType(Guid, 16);
            if (type == typeof(byte[])) return new TdsType(VarBinary);
            return new TdsType(NVarChar);
        }
    }

    /// <summary>A parameter as the client sent it: name with "@", output or not, the type it came in as.</summary>
    sealed class Parameter
    {
        public string Name;
        public bool Output;
        public object Value;
        public TdsType Type;
    }

    /// <summary>Reads the parts of a request.</summary>
    sealed class TdsReader
    {
        readonly byte[] data;
        int at;

        public TdsReader(byte[] data, int at) { this.data = data; this.at = at; }

        public bool End => at >= data.Length;

        public byte Byte() => data[at++];

        public int UShort() { at += 2; return BitConverter.ToUInt16(data, at - 2); }

        public byte[] Bytes(int n) { var b = new byte[n]; Array.Copy(data, at, b, 0, n); at += n; return b; }

        public string Chars(int n) => Encoding.Unicode.GetString(Bytes(n * 2));

        static long Little(byte[] b) { long v = 0; for (int i = b.Length - 1; i >= 0; i--) v = v << 8 | b[i]; return v; }

        /// <summary>A partially length-prefixed value: chunks until a zero length; null for the NULL length.</summary>
        byte[] Plp()
        {
            if (BitConverter.ToUInt64(data, at) == ulong.MaxValue) { at += 8; return null; }
            at += 8;
            var value = new MemoryStream();
            for (int n; (n = (int)BitConverter.ToUInt32(data, at)) > 0; at += n) { at += 4; value.Write(data, at, n); }
            at += 4;
            return value.ToArray();
        }

        static DateTime Day(long days) => DateTime.MinValue.AddDays(days);

        static long Ticks(byte[] time, int scale) => Little(time) * (long)Math.Pow(10, 7 - scale);

        /// <summary>One RPC parameter: name, status flags, TYPE_INFO and value.</summary>
        public Parameter Parameter()
        {
            var p = new Parameter { Name = Chars(Byte()) };
            byte status = Byte();
            p.Output = (status & 0x01) != 0;
            p.Value = Value(out var type);
            p.Type = type;
            if ((status & 0x02) != 0 || p.Value == null) p.Value = DBNull.Value; // the default: as not sent
            return p;
        }

        object Value(out TdsType type)
        {
            byte code = Byte();
            switch (code)
            {
                case TdsType.IntN:
                {
                    byte size = Byte();
                    type = new TdsType(TdsType.IntN, size);
                    int n = Byte();
                    if (n == 0) return DBNull.Value;
                    long v = Little(Bytes(n));
                    return n switch { 1 => (byte)v, 2 => (short)v, 4 => (int)v, _ => (object)v };
                }
                case TdsType.BitN:
                    Byte();
                    type = new TdsType(TdsType.BitN, 1);
                    return Byte() == 0 ? DBNull.Value : (object)(Byte() != 0);
                case TdsType.FloatN:
                {
                    type = new TdsType(TdsType.FloatN, Byte());
                    int n = Byte();
                    return n == 0 ? DBNull.Value : n == 4 ? BitConverter.ToSingle(Bytes(4)) : (object)BitConverter.ToDouble(Bytes(8));
                }
                case 0x6E: // MONEYN
                {
                    Byte();
                    type = new TdsType(TdsType.DecimalN, 17, 4);
                    int n = Byte();
                    if (n == 0) return DBNull.Value;
                    long v = n == 4 ? BitConverter.ToInt32(Bytes(4)) : (long)BitConverter.ToInt32(Bytes(4)) << 32 | BitConverter.ToUInt32(Bytes(4));
                    return v / 10000m;
                }
                case 0x6F: // DATETIMN
                {
                    Byte();
                    type = new TdsType(TdsType.DateTime2, 8, 7);
                    int n = Byte();
                    if (n == 0) return DBNull.Value;
                    if (n == 4) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(Bytes(2))).AddMinutes(BitConverter.ToUInt16(Bytes(2)));
                    return new SqlDateTime(BitConverter.ToInt32(Bytes(4)), BitConverter.ToInt32(Bytes(4))).Value;
                }
                case TdsType.DecimalN:
                case 0x6C: // NUMERICN
                {
                    Byte();
                    Byte();
                    byte scale = Byte();
                    type = new TdsType(TdsType.DecimalN, 17, scale);
                    int n = Byte();
                    if (n == 0) return DBNull.Value;
                    bool positive = Byte() == 1;
                    var m = new byte[16];
                    Array.Copy(Bytes(n - 1), m, n - 1);
                    return new decimal(BitConverter.ToInt32(m, 0), BitConverter.ToInt32(m, 4), BitConverter.ToInt32(m, 8), !positive, scale);
                }
                case TdsType.Guid:
                    Byte();
                    type = new TdsType(TdsType.Guid, 16);
                    return Byte() == 0 ? DBNull.Value : (object)new Guid(Bytes(16)).ToString();
                case TdsType.Date:
                    type = new TdsType(TdsType.Date);
                    return Byte() == 0 ? DBNull.Value : (object)Day(Little(Bytes(3)));
                case TdsType.Time:
                {
                    byte scale = Byte();
                    type = new TdsType(TdsType.Time, 5, 7);
                    int n = Byte();
                    return n == 0 ? DBNull.Value : (object)TimeSpan.FromTicks(Ticks(Bytes(n), scale));
                }
                case TdsType.DateTime2:
                // The offset is added to the UTC time and then dropped, so the value continues as
                // a datetime2 with no offset, unlike SQL Server, which keeps a datetimeoffset
                // parameter's offset.
                case 0x2B: // DATETIMEOFFSETN: UTC time, date and the offset in minutes
                {
                    byte scale = Byte();
                    type = new TdsType(TdsType.DateTime2, 8, 7);
                    int n = Byte();
                    if (n == 0) return DBNull.Value;
                    int timeLength = n - 3 - (code == 0x2B ? 2 : 0);
                    long ticks = Ticks(Bytes(timeLength), scale);
                    var value = Day(Little(Bytes(3))).AddTicks(ticks);
                    return code == 0x2B ? value.AddMinutes(BitConverter.ToInt16(Bytes(2))) : value;
                }
                case 0xA7: case 0xAF: case TdsType.NVarChar: case 0xEF: // (n)varchar, (n)char
                case TdsType.VarBinary: case 0xAD: // varbinary, binary
                {
                    int max = UShort();
                    bool text = code != TdsType.VarBinary && code != 0xAD;
                    if (text) Bytes(5); // collation
                    type = text ? new TdsType(TdsType.NVarChar) : new TdsType(TdsType.VarBinary);
                    byte[] bytes;
                    if (max == 0xFFFF) bytes = Plp();
                    else
                    {
                        int n = UShort();
                        bytes = n == 0xFFFF ? null : Bytes(n);
                    }
                    if (bytes == null) return DBNull.Value;
                    if (!text) return bytes;
                    return code == TdsType.NVarChar || code == 0xEF ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
                }
                case 0xF1: // XML: no schema collection from SqlClient; UTF-16 text
                {
                    if (Byte() != 0) throw new SqlServerError(8180, "XML schema collections are not supported.");
                    type = new TdsType(TdsType.NVarChar);
                    var bytes = Plp();
                    return bytes == null ? DBNull.Value : (object)Encoding.Unicode.GetString(bytes).TrimStart('\uFEFF');
                }
                default:
                    throw new SqlServerError(8016, $"The parameter type 0x{code:X2} is not supported.");
            }
        }
    }

    /// <summary>Writes the tokens of a reply.</summary>
    sealed class TdsWriter
    {
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
        const ushort More = 0x01, Error = 0x02, Count = 0x10, Select = 0xC1, Execute = 0xE0;

        readonly MemoryStream stream = new MemoryStream();

        public byte[] ToArray() => stream.ToArray();

        public void Byte(int b) => stream.WriteByte((byte)b);

        public void Bytes(params byte[] b) => stream.Write(b, 0, b.Length);

        public void UShort(int v) => Bytes(BitConverter.GetBytes((ushort)v));

        public void Int(int v) => Bytes(BitConverter.GetBytes(v));

        public void Little(long v, int n) { for (int i = 0; i < n; i++, v >>= 8) Byte((int)(v & 0xFF)); }

        public void BVarChar(string s)
        {
            s = s.Length > 255 ? s.Substring(0, 255) : s;
            Byte(s.Length);
            Bytes(Encoding.Unicode.GetBytes(s));
        }

        public void UsVarChar(string s)
        {
            UShort(s.Length);
            Bytes(Encoding.Unicode.GetBytes(s));
        }

        /// <summary>A token with a two-byte length before its body.</summary>
        public void Token(byte token, Action<TdsWriter> body)
        {
            var inner = new TdsWriter();
            body(inner);
            var bytes = inner.ToArray();
            Byte(token);
            UShort(bytes.Length);
            Bytes(bytes);
        }

        public void EnvChange(byte type, string value, string old) =>
            Token(0xE3, t => { t.Byte(type); t.BVarChar(value); t.BVarChar(old); });

        /// <summary>A binary environment change: collation, or a transaction's begin (new descriptor) and end (old one).</summary>
        public void EnvChange(byte type, byte[] value, byte[] old) =>
            Token(0xE3, t => { t.Byte(type); t.Byte(value.Length); t.Bytes(value); t.Byte(old.Length); t.Bytes(old); });

        public void LoginAck() => Token(0xAD, t =>
        {
            t.Byte(1);                      // T-SQL
            t.Bytes(0x74, 0x00, 0x00, 0x04); // TDS 7.4
            t.BVarChar("Microsoft SQL Server");
            t.Bytes(16, 0, 0x07, 0xD0);      // 16.0.2000
        });

        public void ErrorToken(int number, string message, int @class = 16) => Token(0xAA, t =>
        {
            t.Int(number);
            t.Byte(1);
            t.Byte(@class);
            t.UsVarChar(message.Length > 4000 ? message.Substring(0, 4000) : message);
            // The server name is fixed, the procedure name is empty and the line number below is
            // always 1, unlike SQL Server, which sends its own server name and the line on which
            // the error was raised.
            t.BVarChar("SYNORA");
            t.BVarChar("");
            t.Int(1);
        });

        /// <summary>The DONE of a request: the affected-row count when there is one (negative: none), or the error flag.</summary>
        public void Final(byte token, long affected, bool error = false) =>
            DoneToken(token, (ushort)((error ? Error : 0) | (affected >= 0 ? Count : 0)), Execute, Math.Max(affected, 0));

        public void DoneToken(byte token, ushort status, ushort command, long count)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Bytes(BitConverter.GetBytes(count));
        }

        public void ReturnStatus(int value) { Byte(0x79); Int(value); }

        public void ReturnValue(int ordinal, string name, TdsType type, object value)
        {
            Byte(0xAC);
            UShort(ordinal);
            BVarChar(name);
            Byte(0x01); // an output parameter
            Int(0);
            UShort(0x0001);
            TypeInfo(type);
            Value(type, value);
        }

        public void ResultSet(byte doneToken, string[] names, TdsType[] types, List<object[]> rows)
        {
            Byte(0x81);
            UShort(names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                Int(0);          // user type
                // Every column is flagged nullable with user type 0, whatever its definition,
                // unlike SQL Server, which flags NOT NULL columns as not nullable.
                UShort(0x0001);  // nullable
                TypeInfo(types[i]);
                BVarChar(names[i] ?? "");
            }
            foreach (var row in rows)
            {
                Byte(0xD1);
                for (int i = 0; i < types.Length; i++) Value(types[i], row[i]);
            }
            DoneToken(doneToken, More | Count, Select, rows.Count);
        }

        void TypeInfo(TdsType t)
        {
            Byte(t.Code);
            switch (t.Code)
            {
                // Every decimal is described with precision 38, unlike SQL Server, which sends the
                // column's own precision.
                case TdsType.DecimalN: Byte(17); Byte(38); Byte(t.Scale); break;
                case TdsType.Time: case TdsType.DateTime2: Byte(7); break;
                case TdsType.Date: break;
                // Every text value is sent as nvarchar(max) with this one collation, unlike SQL
                // Server, which sends each column's declared type, length and collation.
                case TdsType.NVarChar: UShort(0xFFFF); Bytes(Collation); break;
                case TdsType.VarBinary: UShort(0xFFFF); break;
                default: Byte(t.Size); break;
            }
        }

        void Plp(byte[] bytes)
        {
            if (bytes == null) { Bytes(BitConverter.GetBytes(ulong.MaxValue)); return; }
            Bytes(BitConverter.GetBytes((ulong)bytes.Length));
            if (bytes.Length > 0) { Int(bytes.Length); Bytes(bytes); }
            Int(0);
        }

        void Value(TdsType t, object v)
        {
            bool isNull = v == null || v is DBNull;
            switch (t.Code)
            {
                case TdsType.NVarChar:
                    Plp(isNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)));
                    return;
                case TdsType.VarBinary:
                    Plp(isNull ? null : v as byte[] ?? Encoding.UTF8.GetBytes(v.ToString()));
                    return;
            }
            if (isNull) { Byte(0); return; }
            switch (t.Code)
            {
                case TdsType.IntN: Byte(t.Size); Little(v is ulong u ? (long)u : Convert.ToInt64(v), t.Size); break;
                case TdsType.BitN: Byte(1); Byte(Convert.ToBoolean(v) ? 1 : 0); break;
                case TdsType.FloatN:
                    Byte(t.Size);
                    Bytes(t.Size == 4 ? BitConverter.GetBytes(Convert.ToSingle(v)) : BitConverter.GetBytes(Convert.ToDouble(v)));
                    break;
                case TdsType.DecimalN:
                {
                    var d = SqlDecimal.ConvertToPrecScale(new SqlDecimal(Convert.ToDecimal(v)), 38, t.Scale);
                    Byte(17);
                    Byte(d.IsPositive ? 1 : 0);
                    foreach (int part in d.Data) Int(part);
                    break;
                }
                case TdsType.Guid: Byte(16); Bytes((v is Guid g ? g : Guid.Parse(v.ToString())).ToByteArray()); break;
                case TdsType.Date: Byte(3); Little((((DateTime)v).Date - DateTime.MinValue).Days, 3); break;
                case TdsType.Time: Byte(5); Little(((TimeSpan)v).Ticks, 5); break;
                case TdsType.DateTime2:
                {
                    var d = Convert.ToDateTime(v);
                    Byte(8);
                    Little(d.TimeOfDay.Ticks, 5);
                    Little((d.Date - DateTime.MinValue).Days, 3);
                    break;
                }
            }
        }
    }

    /// <summary>One client connection and the MariaDB connection that belongs to it.</summary>
    sealed class Session
    {
        const byte SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06, TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
        const int ExecuteSql = 10; // sp_executesql's procedure id

        static readonly ConcurrentDictionary<string, (string Name, ParameterDirection Direction)[]> Routines =
            new ConcurrentDictionary<string, (string, ParameterDirection)[]>(StringComparer.OrdinalIgnoreCase);
        static long transactions;

        static readonly Regex Exec = new Regex(@"^\s*exec(ute)?\s+(?<name>[\w.\[\]]+)(\s+(?<args>[^;]*?))?\s*;?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly int databasePort;
        MySqlConnection db;
        int packetSize = 4096;
        byte packetNumber;
        byte[] transaction = Array.Empty<byte>();

        public Session(TcpClient client, int databasePort)
        {
            this.client = client;
            this.databasePort = databasePort;
            stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                while (Receive(out byte type, out bool reset, out byte[] payload))
                {
                    var reply = new TdsWriter();
                    // Replies with a DONE that carries the attention flag but stops nothing. The
                    // session handles one message at a time, so an attention is read only after
                    // the request before it has finished, unlike SQL Server, which cancels the
                    // running request.
                    if (type == Attention)
                        reply.DoneToken(TdsWriter.Done, 0x0020, 0, 0);
                    else if (type == PreLogin)
                        PreLoginReply(reply);
                    else if (type == Login7)
                    {
                        if (!Login(payload, reply)) { Send(reply); break; }
                    }
                    else
                        Request(type, reset, payload, reply);
                    Send(reply);
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
            catch (Exception e) { Console.Error.WriteLine(e); } // a request it can't read: this connection ends
            finally
            {
                db?.Dispose();
                client.Dispose();
            }
        }

        #region Packets

        bool Receive(out byte type, out bool reset, out byte[] payload)
        {
            type = 0;
            reset = false;
            payload = null;
            var body = new MemoryStream();
            var header = new byte[8];
            for (bool first = true; ; first = false)
            {
                try { stream.ReadExactly(header); }
                catch (EndOfStreamException) { return false; }
                if (first) { type = header[0]; reset = (header[1] & 0x08) != 0; }
                var part = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(part);
                body.Write(part);
                if ((header[1] & 0x01) != 0) break;
            }
            payload = body.ToArray();
            return true;
        }

        void Send(TdsWriter reply)
        {
            var bytes = reply.ToArray();
            int room = packetSize - 8;
            for (int at = 0; at < bytes.Length || at == 0; at += room)
            {
                int n = Math.Min(room, bytes.Length - at);
                bool last = at + n >= bytes.Length;
                var packet = new byte[n + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                // Bytes 4 and 5, the SPID, stay zero, unlike SQL Server, which puts the session's
                // SPID there.
                packet[6] = packetNumber++;
                Array.Copy(bytes, at, packet, 8, n);
                stream.Write(packet);
                if (last) break;
            }
        }

        #endregion

        #region Login

        static void PreLoginReply(TdsWriter w)
        {
            // VERSION, ENCRYPTION (2: not supported), INSTOPT (0: fine), MARS (0: off)
            byte[] options = { 0, 1, 2, 4 };
            byte[][] values = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            int offset = options.Length * 5 + 1;
            for (int i = 0; i < options.Length; i++)
            {
                w.Byte(options[i]);
                w.Bytes((byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length);
                offset += values[i].Length;
            }
            w.Byte(0xFF);
            foreach (var v in values) w.Bytes(v);
        }

        /// <summary>Logs in to MariaDB with the client's user, password and database; false when that fails.</summary>
        bool Login(byte[] p, TdsWriter w)
        {
            string Field(int at, bool password = false)
            {
                int offset = BitConverter.ToUInt16(p, at), length = BitConverter.ToUInt16(p, at + 2) * 2;
                var bytes = p.Skip(offset).Take(length).ToArray();
                if (password) // the login's obfuscation: each byte's nibbles swapped, then XOR 0xA5
                    for (int i = 0; i < bytes.Length; i++) { int b = bytes[i] ^ 0xA5; bytes[i] = (byte)(b << 4 | b >> 4); }
                return Encoding.Unicode.GetString(bytes);
            }
            string user = Field(40), database = Field(68);
            packetSize = Math.Clamp(BitConverter.ToInt32(p, 8), 512, 32767);
            var settings = new MySqlConnectionStringBuilder
            {
                Server = "127.0.0.1", Port = (uint)databasePort, UserID = user, Password = Field(44, true), Database = database,
                AllowUserVariables = true, Pooling = false, DefaultCommandTimeout = 0
            };
            try
            {
                db = new MySqlConnection(settings.ConnectionString);
                db.Open();
            }
            catch (MySqlException e)
            {
                w.ErrorToken(18456, $"Login failed for user '{user}'. {e.Message}", 14);
                w.Final(TdsWriter.Done, -1, true);
                return false;
            }
            w.EnvChange(1, database, "");
            w.EnvChange(7, TdsWriter.Collation, Array.Empty<byte>());
            w.EnvChange(4, packetSize.ToString(), packetSize.ToString());
            w.LoginAck();
            w.Final(TdsWriter.Done, -1);
            return true;
        }

        #endregion

        #region Requests

        void Request(byte type, bool reset, byte[] payload, TdsWriter w)
        {
            byte final = type == Rpc ? TdsWriter.DoneProc : TdsWriter.Done;
            try
            {
                if (reset) // a pooled connection taken again: its transaction, temporary tables and variables go
                {
                    db.ResetConnectionAsync().AsTask().GetAwaiter().GetResult();
                    transaction = Array.Empty<byte>();
                }
                int body = BitConverter.ToInt32(payload, 0); // after ALL_HEADERS
                var r = new TdsReader(payload, body);
                switch (type)
                {
                    case SqlBatch:
                        w.Final(final, RunText(Encoding.Unicode.GetString(payload, body, payload.Length - body),
                            new List<Parameter>(), w, false));
                        break;
                    case Rpc:
                        w.Final(final, Call(r, w));
                        break;
                    case TransactionManager:
                        Transaction(r, w);
                        w.Final(final, -1);
                        break;
                    default:
                        throw new SqlServerError(8009, $"The request type 0x{type:X2} is not supported.");
                }
            }
            catch (Exception e) when (!(e is IOException))
            {
                w.ErrorToken(e is MySqlException m ? m.Number : e is SqlServerError s ? s.Number : 50000, e.Message);
                w.Final(final, -1, true);
            }
        }

        /// <summary>A procedure call by name, or sp_executesql with its statement, declarations and parameters.</summary>
        long Call(TdsReader r, TdsWriter w)
        {
            int nameLength = r.UShort();
            string name = nameLength == 0xFFFF ? (r.UShort() == ExecuteSql ? "sp_executesql" : null) : r.Chars(nameLength);
            if (name == null) throw new SqlServerError(2812, "Only sp_executesql is supported by id.");
            r.UShort(); // option flags
            var parameters = new List<Parameter>();
            while (!r.End) parameters.Add(r.Parameter());
            if (string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase))
                return RunText(parameters[0].Value as string ?? "", parameters.Skip(2).ToList(), w, true);
            return Procedure(name, parameters.Select(p => ("p_" + p.Name.TrimStart('@'), p)).ToList(), w);
        }

        void Transaction(TdsReader r, TdsWriter w)
        {
            switch (r.UShort())
            {
                case 5: // begin
                    Execute("START TRANSACTION");
                    transaction = BitConverter.GetBytes(Interlocked.Increment(ref transactions));
                    w.EnvChange(8, transaction, Array.Empty<byte>());
                    break;
                case 7: // commit
                    Execute("COMMIT");
                    w.EnvChange(9, Array.Empty<byte>(), transaction);
                    transaction = Array.Empty<byte>();
                    break;
                case 8: // rollback
                    Execute("ROLLBACK");
                    w.EnvChange(10, Array.Empty<byte>(), transaction);
                    transaction = Array.Empty<byte>();
                    break;
                default:
                    throw new SqlServerError(8009, "Only begin, commit and rollback of a local transaction are supported.");
            }
        }

        void Execute(string sql)
        {
            using var command = new MySqlCommand(sql, db);
            command.ExecuteNonQuery();
        }

        /// <summary>Runs SQL text with the parameters as @name; "Exec name @a, ..." is that procedure's call.</summary>
        long RunText(string text, List<Parameter> parameters, TdsWriter w, bool inProcedure)
        {
            var exec = Exec.Match(text);
            if (exec.Success)
            {
                var name = RoutineName(exec.Groups["name"].Value);
                var declared = Routine(name).Where(d => !IsReturnValue(d.Name)).ToArray();
                var args = exec.Groups["args"].Success ? exec.Groups["args"].Value.Split(',').Select(a => a.Trim()).ToArray() : new string[0];
                if (args.Length > declared.Length)
                    throw new SqlServerError(8144, $"Procedure or function {name} has too many arguments specified.");
                var bound = new List<(string, Parameter)>();
                for (int i = 0; i < args.Length; i++)
                {
                    var p = parameters.FirstOrDefault(x => string.Equals(x.Name, args[i], StringComparison.OrdinalIgnoreCase));
                    if (p == null) throw new SqlServerError(137, $"Must declare the scalar variable \"{args[i]}\".");
                    bound.Add((declared[i].Name, new Parameter { Name = p.Name, Value = p.Value, Type = p.Type }));
                }
                return Procedure(name, bound, w);
            }

            // T-SQL text runs by T-SQL's rules (TSql.cs); text that is not T-SQL runs as it is
            byte done = inProcedure ? TdsWriter.DoneInProc : TdsWriter.Done;
            return new TSqlRunner(db, parameters, sql => { using (sql) return Results(sql, w, done, true); }).Run(text);
        }

        static bool IsReturnValue(string name) => string.Equals(name, "p_ReturnValue", StringComparison.OrdinalIgnoreCase);

        static string RoutineName(string name)
        {
            name = name.Replace("[", "").Replace("]", "").Trim();
            return name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? name.Substring(4) : name;
        }

        /// <summary>The procedure's parameters in their order, from information_schema.</summary>
        (string Name, ParameterDirection Direction)[] Routine(string name)
        {
            return Routines.GetOrAdd(db.Database + "." + name, _ =>
            {
                using var command = new MySqlCommand(
                    "SELECT p.PARAMETER_NAME, p.PARAMETER_MODE FROM information_schema.ROUTINES r " +
                    "LEFT JOIN information_schema.PARAMETERS p ON p.SPECIFIC_SCHEMA = r.ROUTINE_SCHEMA " +
                    "AND p.SPECIFIC_NAME = r.ROUTINE_NAME AND p.ORDINAL_POSITION > 0 " +
                    "WHERE r.ROUTINE_SCHEMA = DATABASE() AND r.ROUTINE_NAME = @name AND r.ROUTINE_TYPE = 'PROCEDURE' " +
                    "ORDER BY p.ORDINAL_POSITION", db);
                command.Parameters.AddWithValue("@name", name);
                var list = new List<(string, ParameterDirection)>();
                bool found = false;
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        found = true;
                        if (!reader.IsDBNull(0))
                            list.Add((reader.GetString(0), reader.GetString(1) switch
                            {
                                "OUT" => ParameterDirection.Output,
                                "INOUT" => ParameterDirection.InputOutput,
                                _ => ParameterDirection.Input
                            }));
                    }
                if (!found) throw new SqlServerError(2812, $"Could not find stored procedure '{name}'.");
                return list.ToArray();
            });
        }

        /// <summary>Calls the procedure with the bound parameters (procedure parameter name, the client's parameter);
        /// sends its result sets, its return value and the client's output parameters.</summary>
        long Procedure(string name, List<(string Target, Parameter Parameter)> bound, TdsWriter w)
        {
            name = RoutineName(name);
            var declared = Routine(name);
            foreach (var (target, p) in bound)
                if (!declared.Any(d => string.Equals(d.Name, target, StringComparison.OrdinalIgnoreCase)))
                    throw new SqlServerError(8145, $"{p.Name} is not a parameter for procedure {name}.");

            using var command = new MySqlCommand(name, db) { CommandType = CommandType.StoredProcedure };
            foreach (var d in declared)
            {
                var p = bound.FirstOrDefault(b => string.Equals(b.Target, d.Name, StringComparison.OrdinalIgnoreCase)).Parameter;
                command.Parameters.Add(new MySqlParameter(d.Name, d.Direction == ParameterDirection.Output ? DBNull.Value : p?.Value ?? DBNull.Value)
                {
                    Direction = d.Direction
                });
            }
            long affected = Results(command, w, TdsWriter.DoneInProc, false);

            var returnValue = declared.Any(d => IsReturnValue(d.Name)) ? command.Parameters["p_ReturnValue"].Value : null;
            if (returnValue != null && !(returnValue is DBNull)) w.ReturnStatus(Convert.ToInt32(returnValue));
            for (int i = 0; i < bound.Count; i++)
                if (bound[i].Parameter.Output)
                    w.ReturnValue(i, bound[i].Parameter.Name, bound[i].Parameter.Type, command.Parameters[bound[i].Target].Value);
            return affected;
        }

        /// <summary>Sends every result set; returns the affected-row count (-1: none). In SQL text a BIGINT expression
        /// such as COUNT(...) comes back as int, as SQL Server types it, when its values fit.</summary>
        static long Results(MySqlCommand command, TdsWriter w, byte doneToken, bool text)
        {
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0) continue;
                var schema = reader.GetColumnSchema();
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var values = new object[reader.FieldCount];
                    reader.GetValues(values);
                    rows.Add(values);
                }
                var types = new TdsType[reader.FieldCount];
                for (int i = 0; i < types.Length; i++)
                {
                    var type = reader.GetFieldType(i);
                    bool intColumn = text && type == typeof(long) && string.IsNullOrEmpty(schema[i].BaseTableName)
                        && rows.All(r => r[i] is DBNull || (long)r[i] >= int.MinValue && (long)r[i] <= int.MaxValue);
                    types[i] = TdsType.Of(type, schema[i].NumericScale ?? 0, intColumn);
                }
                w.ResultSet(doneToken, schema.Select(c => c.ColumnName).ToArray(), types, rows);
            } while (reader.NextResult());
            return reader.RecordsAffected;
        }

        #endregion
    }
}
