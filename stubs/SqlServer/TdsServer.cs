/*
 * Stand-in for the ERP's SQL Server, which can't be had here. It listens on 127.0.0.1 and speaks
 * the part of TDS 7.4 that System.Data.SqlClient sends: PRELOGIN (encryption not supported),
 * LOGIN7 (one login and password), SQL batches, RPC sp_executesql with parameters, and attention.
 * Each statement runs on a SQLite file through Mono.Data.Sqlite, rewritten only where the project's
 * T-SQL needs it (dbo. prefix, @p + '%', nvarchar(max), datetime strings).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStub
{
    public class TdsServer
    {
        private const int PacketSize = 4096;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        private static readonly string[] DateFormats = { "yyyyMMdd", "yyyyMMdd HH:mm:ss", "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss.FFFFFFF" };

        private readonly TcpListener listener;
        private readonly string login;
        private readonly string password;
        private readonly string connectionString;

        public TdsServer(int port, string login, string password, string databaseFile)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            this.login = login;
            this.password = password;
            connectionString = "Data Source=" + databaseFile + ";Version=3;";
        }

        /// <summary>Runs the schema and data files that are missing, then starts listening.</summary>
        public void Start(params string[] schemaFiles)
        {
            using (var db = new SqliteConnection(connectionString))
            {
                db.Open();
                foreach (string file in schemaFiles)
                {
                    string sql = File.ReadAllText(file);
                    Match named = Regex.Match(sql, @"(CREATE\s+TABLE|INSERT\s+INTO)\s+(?:dbo\.)?(\w+)", RegexOptions.IgnoreCase);
                    string table = named.Groups[2].Value;
                    var exists = new SqliteCommand("SELECT count(*) FROM sqlite_master WHERE type='table' AND name=@name COLLATE NOCASE", db);
                    exists.Parameters.AddWithValue("@name", table);
                    // A schema file runs when its table is missing, a data file when its table is empty.
                    bool run = Convert.ToInt32(exists.ExecuteScalar()) == 0;
                    if (!run && !named.Groups[1].Value.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase))
                        run = Convert.ToInt32(new SqliteCommand("SELECT count(*) FROM " + table, db).ExecuteScalar()) == 0;
                    if (run)
                        new SqliteCommand(Rewrite(sql), db).ExecuteNonQuery();
                }
            }
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                    // Stop() closed the listener.
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (var db = new SqliteConnection(connectionString))
            {
                db.Open();
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        var reply = new TdsWriter();
                        if (type == 0x12)
                            PreLogin(reply);
                        else if (type == 0x10)
                        {
                            if (!Login(message, reply))
                            {
                                Send(stream, reply);
                                return;
                            }
                        }
                        else if (type == 0x01)
                            Execute(db, Encoding.Unicode.GetString(message, HeadersLength(message), message.Length - HeadersLength(message)), new Dictionary<string, object>(), reply);
                        else if (type == 0x03)
                            Rpc(db, message, reply);
                        else if (type == 0x06)
                            reply.Done(0x20, 0, 0);
                        else
                            return;
                        Send(stream, reply);
                    }
                }
                catch (IOException)
                {
                    // The client closed the connection.
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            type = 0;
            byte[] header = new byte[8];
            while (true)
            {
                if (!ReadFully(stream, header, 8))
                    return null;
                type = header[0];
                int length = (header[2] << 8) | header[3];
                byte[] body = new byte[length - 8];
                if (!ReadFully(stream, body, body.Length))
                    return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) <= 0)
                    return false;
            return true;
        }

        private static void Send(Stream stream, TdsWriter reply)
        {
            byte[] data = reply.ToArray();
            byte packetId = 1;
            for (int offset = 0; offset < data.Length || offset == 0; offset += PacketSize - 8)
            {
                int length = Math.Min(PacketSize - 8, data.Length - offset);
                bool last = offset + length >= data.Length;
                byte[] header = { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, length);
                if (last)
                    break;
            }
            stream.Flush();
        }

        private static void PreLogin(TdsWriter reply)
        {
            // Options VERSION, ENCRYPTION (not supported), INSTOPT and MARS, then the terminator.
            byte[] data = { 0x0B, 0x00, 0x0C, 0x38, 0x00, 0x00, 0x02, 0x00, 0x00 };
            int[] lengths = { 6, 1, 1, 1 };
            int offset = 4 * 5 + 1;
            for (int option = 0; option < lengths.Length; offset += lengths[option], option++)
            {
                reply.Byte((byte)(option == 3 ? 0x04 : option));
                reply.Byte((byte)(offset >> 8)); reply.Byte((byte)offset);
                reply.Byte(0); reply.Byte((byte)lengths[option]);
            }
            reply.Byte(0xFF);
            reply.Bytes(data);
        }

        private bool Login(byte[] message, TdsWriter reply)
        {
            Func<int, string> field = position => Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, position), BitConverter.ToUInt16(message, position + 2) * 2);
            string user = field(40);
            byte[] secret = new byte[BitConverter.ToUInt16(message, 46) * 2];
            for (int i = 0; i < secret.Length; i++)
            {
                int b = message[BitConverter.ToUInt16(message, 44) + i] ^ 0xA5;
                secret[i] = (byte)(((b << 4) | (b >> 4)) & 0xFF);
            }
            if (user != login || Encoding.Unicode.GetString(secret) != password)
            {
                reply.Error(18456, 14, "Login failed for user '" + user + "'.");
                reply.Done(0x02, 0, 0);
                return false;
            }
            // Any database name is accepted and reported back as the current one, while SQL Server
            // refuses the login when that database does not exist.
            string database = field(68);
            reply.EnvChange(1, database, "master");
            reply.Byte(0xE3); reply.UShort(8); reply.Byte(7); reply.Byte(5); reply.Bytes(Collation); reply.Byte(0);
            // The packet size is always reported as 4096, whatever the client asked for, while SQL
            // Server uses the size the client requests in LOGIN7.
            reply.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
            byte[] program = Encoding.Unicode.GetBytes("Microsoft SQL Server");
            reply.Byte(0xAD); reply.UShort((ushort)(10 + program.Length));
            reply.Byte(1); reply.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            reply.Byte((byte)(program.Length / 2)); reply.Bytes(program);
            reply.Bytes(new byte[] { 11, 0, 0x0C, 0x38 });
            reply.Done(0, 0, 0);
            return true;
        }

        private static int HeadersLength(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        /// <summary>RPC sp_executesql: the statement, its declarations, then the named parameters.</summary>
        private void Rpc(SqliteConnection db, byte[] message, TdsWriter reply)
        {
            var reader = new BinaryReader(new MemoryStream(message));
            reader.ReadBytes(HeadersLength(message));
            ushort nameLength = reader.ReadUInt16();
            if (nameLength != 0xFFFF || reader.ReadUInt16() != 10)
            {
                reply.Error(2812, 16, "Only sp_executesql is served here.");
                reply.Done(0x02, 0, 0);
                return;
            }
            reader.ReadUInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (reader.BaseStream.Position < message.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
            }
            var parameters = new Dictionary<string, object>();
            for (int i = 2; i < values.Count; i++)
                parameters[values[i].Key] = values[i].Value;
            Execute(db, (string)values[0].Value, parameters, reply);
        }

        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0xE7: // NVARCHAR, NCHAR
                case 0xEF:
                    ushort maxLength = reader.ReadUInt16();
                    reader.ReadBytes(5);
                    if (maxLength != 0xFFFF)
                    {
                        ushort length = reader.ReadUInt16();
                        return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
                    }
                    if (reader.ReadUInt64() == ulong.MaxValue)
                        return null;
                    var text = new MemoryStream();
                    for (int chunk; (chunk = reader.ReadInt32()) > 0;)
                        text.Write(reader.ReadBytes(chunk), 0, chunk);
                    return Encoding.Unicode.GetString(text.ToArray());
                case 0x63: // NTEXT
                    reader.ReadInt32();
                    reader.ReadBytes(5);
                    int size = reader.ReadInt32();
                    return size < 0 ? null : Encoding.Unicode.GetString(reader.ReadBytes(size));
                case 0x26: // INTN
                    reader.ReadByte();
                    switch (reader.ReadByte())
                    {
                        case 0: return null;
                        case 1: return (long)reader.ReadByte();
                        case 2: return (long)reader.ReadInt16();
                        case 4: return (long)reader.ReadInt32();
                        default: return reader.ReadInt64();
                    }
                default:
                    // Any other parameter type, such as bit, decimal or datetime, throws here,
                    // which Serve does not catch, whereas SQL Server accepts them.
                    throw new NotSupportedException("TDS type 0x" + type.ToString("X2"));
            }
        }

        /// <summary>The rewrites that the project's T-SQL needs to run on SQLite.</summary>
        public static string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"\bdbo\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(@\w+)\s*\+\s*'%'", "$1 || '%'");
            return Regex.Replace(sql, @"nvarchar\s*\(\s*max\s*\)", "ntext", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// SQL Server converts these strings for datetime columns; they are kept in one sortable form,
        /// so that comparisons and BETWEEN work on the text.
        /// </summary>
        public static object DateValue(object value)
        {
            DateTime date;
            // Every string parameter that parses in one of these formats is rewritten, whatever it
            // is compared with. SQL Server converts such a string only where a datetime is
            // expected.
            if (value is string && DateTime.TryParseExact((string)value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            return value ?? DBNull.Value;
        }

        private static void Execute(SqliteConnection db, string sql, Dictionary<string, object> parameters, TdsWriter reply)
        {
            var resultSets = new List<ResultSet>();
            int affected;
            try
            {
                using (var command = new SqliteCommand(Rewrite(sql), db))
                {
                    foreach (var parameter in parameters)
                        command.Parameters.AddWithValue(parameter.Key, DateValue(parameter.Value));
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount == 0)
                                continue;
                            var set = new ResultSet();
                            for (int i = 0; i < reader.FieldCount; i++)
                                set.Columns.Add(new KeyValuePair<string, string>(reader.GetName(i), reader.GetDataTypeName(i) ?? ""));
                            while (reader.Read())
                            {
                                object[] row = new object[reader.FieldCount];
                                for (int i = 0; i < row.Length; i++)
                                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                set.Rows.Add(row);
                            }
                            resultSets.Add(set);
                        } while (reader.NextResult());
                        affected = reader.RecordsAffected;
                    }
                }
            }
            catch (SqliteException e)
            {
                // Every SQLite failure is reported as error 50000 with severity 16, not with the
                // specific number SQL Server would give.
                reply.Error(50000, 16, e.Message);
                reply.Done(0x02, 0, 0);
                return;
            }
            foreach (ResultSet set in resultSets)
            {
                set.Write(reply);
                bool last = set == resultSets[resultSets.Count - 1];
                reply.Done((ushort)(0x10 | (last ? 0 : 0x01)), 0xC1, set.Rows.Count);
            }
            if (resultSets.Count == 0)
            {
                string verb = sql.TrimStart().Split(' ')[0].ToUpperInvariant();
                ushort command = (ushort)(verb == "INSERT" ? 0xC3 : verb == "DELETE" ? 0xC4 : verb == "UPDATE" ? 0xC5 : 0);
                reply.Done((ushort)(affected >= 0 ? 0x10 : 0), command, Math.Max(affected, 0));
            }
        }

        private class ResultSet
        {
            public readonly List<KeyValuePair<string, string>> Columns = new List<KeyValuePair<string, string>>();
            public readonly List<object[]> Rows = new List<object[]>();

            /// <summary>Datetime columns as DATETIME, whole numbers as INT, the rest as NVARCHAR(max).</summary>
            private char Kind(int column)
            {
                string declared = Columns[column].Value.ToLowerInvariant();
                if (declared.Contains("date"))
                    return 'D';
                // Every declared type that contains "int", bigint included, goes out as a 4-byte
                // INT. SQL Server would send bigint as 8 bytes.
                if (declared.Contains("int"))
                    return 'I';
                // A column with no declared type, such as an aggregate, is typed from its first
                // row only. An empty result therefore sends it as text.
                if (declared.Length == 0 && Rows.Count > 0 && (Rows[0][column] is long || Rows[0][column] is int))
                    return 'I';
                // Real, float and decimal columns go out as NVARCHAR text here, not as the numeric
                // types SQL Server sends.
                return 'S';
            }

            public void Write(TdsWriter reply)
            {
                char[] kinds = new char[Columns.Count];
                for (int i = 0; i < kinds.Length; i++)
                    kinds[i] = Kind(i);
                reply.Byte(0x81);
                reply.UShort((ushort)Columns.Count);
                for (int i = 0; i < Columns.Count; i++)
                {
                    reply.Bytes(new byte[] { 0, 0, 0, 0, 0x01, 0x00 });
                    char kind = kinds[i];
                    if (kind == 'D')
                        reply.Bytes(new byte[] { 0x6F, 8 });
                    else if (kind == 'I')
                        reply.Bytes(new byte[] { 0x26, 4 });
                    else
                    {
                        reply.Byte(0xE7); reply.UShort(0xFFFF); reply.Bytes(Collation);
                    }
                    reply.BVarChar(Columns[i].Key);
                }
                foreach (object[] row in Rows)
                {
                    reply.Byte(0xD1);
                    for (int i = 0; i < row.Length; i++)
                    {
                        char kind = kinds[i];
                        if (row[i] == null)
                        {
                            if (kind == 'S')
                                reply.Bytes(BitConverter.GetBytes(ulong.MaxValue));
                            else
                                reply.Byte(0);
                        }
                        else if (kind == 'D')
                        {
                            DateTime date = row[i] is DateTime ? (DateTime)row[i]
                                : DateTime.Parse(row[i].ToString(), CultureInfo.InvariantCulture);
                            reply.Byte(8);
                            reply.Int((date.Date - BaseDate).Days);
                            reply.Int((int)Math.Round(date.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                        }
                        else if (kind == 'I')
                        {
                            reply.Byte(4);
                            reply.Int(Convert.ToInt32(row[i]));
                        }
                        else
                        {
                            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture));
                            reply.Bytes(BitConverter.GetBytes((ulong)text.Length));
                            if (text.Length > 0)
                            {
                                reply.Int(text.Length);
                                reply.Bytes(text);
                            }
                            reply.Int(0);
                        }
                    }
                }
            }
        }

        private class TdsWriter
        {
            private readonly MemoryStream data = new MemoryStream();

            public void Byte(byte value) { data.WriteByte(value); }
            public void Bytes(byte[] value) { data.Write(value, 0, value.Length); }
            public void UShort(ushort value) { Bytes(BitConverter.GetBytes(value)); }
            public void Int(int value) { Bytes(BitConverter.GetBytes(value)); }
            public byte[] ToArray() { return data.ToArray(); }

            public void BVarChar(string value)
            {
                Byte((byte)value.Length);
                Bytes(Encoding.Unicode.GetBytes(value));
            }

            public void EnvChange(byte type, string newValue, string oldValue)
            {
                Byte(0xE3);
                UShort((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
                Byte(type);
                BVarChar(newValue);
                BVarChar(oldValue);
            }

            public void Error(int number, byte severity, string text)
            {
                byte[] message = Encoding.Unicode.GetBytes(text);
                byte[] server = Encoding.Unicode.GetBytes("SqlServerStub");
                Byte(0xAA);
                UShort((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + server.Length + 1 + 4));
                Int(number);
                Byte(1);
                Byte(severity);
                UShort((ushort)(message.Length / 2));
                Bytes(message);
                Byte((byte)(server.Length / 2));
                Bytes(server);
                Byte(0);
                Int(1);
            }

            public void Done(ushort status, ushort command, long count)
            {
                Byte(0xFD);
                UShort(status);
                UShort(command);
                Bytes(BitConverter.GetBytes(count));
            }
        }
    }
}
