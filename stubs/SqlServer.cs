// Stand-in for SQL Server, for tests and the example on this machine; not Microsoft's server.
// It speaks on 127.0.0.1 the part of the TDS protocol that Mono's System.Data.SqlClient uses
// (prelogin without TLS, login with any user and password, SQL batches, sp_executesql with text
// parameters, text results and errors) and hands each statement to one SQLite database
// (Mono.Data.Sqlite), in memory or in the file it is given.
using Mono.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    public class SqlServer : IDisposable
    {
        readonly TcpListener listener;
        readonly SqliteConnection database;
        public int Port { get; }
        public string ConnectionString => $"Server=127.0.0.1,{Port};Database=Stub;User Id=sa;Password=stub";

        public SqlServer(int port, string file = null)
        {
            database = new SqliteConnection("Data Source=" + (file ?? ":memory:"));
            database.Open();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            listener.Stop();
        }

        void Listen()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        var message = Receive(stream, out var type);
                        if (message == null)
                            return;
                        var reply = new MemoryStream();
                        var w = new BinaryWriter(reply, Encoding.Unicode);
                        if (type == 0x12)
                            PreLogin(w);
                        else if (type == 0x10)
                            Login(w);
                        else if (type == 0x01)
                        {
                            // A batch: ALL_HEADERS, whose first four bytes are its length, then the text.
                            var headers = BitConverter.ToInt32(message, 0);
                            Execute(w, Encoding.Unicode.GetString(message, headers, message.Length - headers), new List<KeyValuePair<string, string>>());
                        }
                        else if (type == 0x03)
                            Rpc(w, message);
                        else
                            Done(w, 0x02, 0);
                        Send(stream, reply.ToArray());
                    }
                }
                catch (IOException) { }
            }
        }

        /// <summary>Joins the packets of one message; null when the client has gone.</summary>
        static byte[] Receive(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (!Fill(stream, header))
                    return null;
                type = header[0];
                var data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(stream, data))
                    return null;
                message.Write(data, 0, data.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static bool Fill(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }

        static void Send(Stream stream, byte[] data)
        {
            const int size = 4096 - 8;
            byte id = 1;
            for (int offset = 0; offset == 0 || offset < data.Length; offset += size, id++)
            {
                var length = Math.Min(size, data.Length - offset);
                var last = offset + size >= data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id, 0 }, 0, 8);
                stream.Write(data, offset, length);
            }
        }

        static void PreLogin(BinaryWriter w)
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT and MARS, each a token, a big-endian
            // offset from the start of the data and a big-endian length; then their values.
            byte offset = 4 * 5 + 1;
            foreach (var option in new[] { new byte[] { 0x00, 6 }, new byte[] { 0x01, 1 }, new byte[] { 0x02, 1 }, new byte[] { 0x04, 1 } })
            {
                w.Write(new byte[] { option[0], 0, offset, 0, option[1] });
                offset += option[1];
            }
            w.Write(new byte[] { 0xFF, 16, 0, 0x10, 0, 0, 0, 0x02, 0x00, 0x00 });
        }

        /// <summary>
        /// The login message is never read, so the requested database, user and password are
        /// ignored and the reply always reports a switch to the database Stub; SQL Server checks
        /// the login and uses the database it names.
        /// </summary>
        static void Login(BinaryWriter w)
        {
            EnvChange(w, 1, "Stub", "master");
            Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }); t.Write((byte)0); });
            Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVarChar(t, "SQL Server stand-in"); t.Write(new byte[] { 16, 0, 0x10, 0 }); });
            EnvChange(w, 4, "4096", "4096");
            Done(w, 0, 0);
        }

        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            var content = new MemoryStream();
            body(new BinaryWriter(content, Encoding.Unicode));
            w.Write(token);
            w.Write((ushort)content.Length);
            w.Write(content.ToArray());
        }

        static void EnvChange(BinaryWriter w, byte type, string value, string old)
        {
            Token(w, 0xE3, t => { t.Write(type); BVarChar(t, value); BVarChar(t, old); });
        }

        static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        static void Done(BinaryWriter w, ushort status, long count)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        /// <summary>sp_executesql: the statement, the declarations, then the values by name.</summary>
        void Rpc(BinaryWriter w, byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.BaseStream.Position = r.ReadInt32();
            // Any RPC is run as sp_executesql: the procedure name or id is skipped unread, while
            // SQL Server runs whichever procedure the request names.
            var nameLength = r.ReadUInt16();
            if (nameLength == 0xFFFF)
                r.ReadUInt16();
            else
                r.ReadBytes(nameLength * 2);
            r.ReadUInt16();
            var parameters = new List<KeyValuePair<string, string>>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                // Parameters of any type but NVARCHAR, which SQL Server accepts, are not supported
                // here.
                if (r.ReadByte() != 0xE7)
                    throw new NotSupportedException("Only NVARCHAR parameters are supported.");
                var maxLength = r.ReadUInt16();
                r.ReadBytes(5);
                string value = null;
                if (maxLength == 0xFFFF)
                {
                    // PLP: a total length (all ones for null), then chunks until a zero length.
                    if (r.ReadUInt64() != ulong.MaxValue)
                    {
                        var chunks = new MemoryStream();
                        for (var chunk = r.ReadUInt32(); chunk > 0; chunk = r.ReadUInt32())
                            chunks.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
                        value = Encoding.Unicode.GetString(chunks.ToArray());
                    }
                }
                else
                {
                    var length = r.ReadUInt16();
                    if (length != 0xFFFF)
                        value = Encoding.Unicode.GetString(r.ReadBytes(length));
                }
                parameters.Add(new KeyValuePair<string, string>(name, value));
            }
            Execute(w, parameters[0].Value, parameters.Skip(2).ToList());
        }

        /// <summary>
        /// Runs one statement in SQLite: IF NOT EXISTS (query) statement runs the statement only
        /// when the query finds no row; INFORMATION_SCHEMA.TABLES and GETDATE() become SQLite's own.
        /// </summary>
        void Execute(BinaryWriter w, string sql, List<KeyValuePair<string, string>> parameters)
        {
            sql = Regex.Replace(sql, @"INFORMATION_SCHEMA\.TABLES", "(SELECT name AS TABLE_NAME FROM sqlite_master WHERE type = 'table')", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"GETDATE\(\)", "datetime('now', 'localtime')", RegexOptions.IgnoreCase);
            // Parameter names are matched ignoring case, as SQL Server does.
            sql = Regex.Replace(sql, @"@\w+", m => m.Value.ToLowerInvariant());
            try
            {
                lock (database)
                {
                    // Only an IF NOT EXISTS at the very start of the text is understood; other
                    // T-SQL control flow goes to SQLite as it is.
                    var condition = Regex.Match(sql, @"^\s*IF\s+NOT\s+EXISTS\s*\(", RegexOptions.IgnoreCase);
                    if (condition.Success)
                    {
                        var end = condition.Length;
                        for (var depth = 1; depth > 0; end++)
                            depth += sql[end] == '(' ? 1 : sql[end] == ')' ? -1 : 0;
                        using (var reader = Command(sql.Substring(condition.Length, end - 1 - condition.Length), parameters).ExecuteReader())
                            if (reader.Read())
                            {
                                Done(w, 0, 0);
                                return;
                            }
                        sql = sql.Substring(end);
                    }
                    var command = Command(sql, parameters);
                    // Only text that begins with SELECT returns rows; any other statement gives
                    // just a row count, so a batch whose SELECT follows other statements returns
                    // no result set, unlike SQL Server.
                    if (!Regex.IsMatch(sql, @"^\s*SELECT\b", RegexOptions.IgnoreCase))
                    {
                        Done(w, 0x10, command.ExecuteNonQuery());
                        return;
                    }
                    using (var reader = command.ExecuteReader())
                    {
                        w.Write((byte)0x81);
                        w.Write((ushort)reader.FieldCount);
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            w.Write(0);
                            w.Write((ushort)0x0001);
                            // Every column is announced as NVARCHAR and every value is sent as
                            // text (dates as yyyy-MM-dd HH:mm:ss), whatever its SQLite type; SQL
                            // Server sends each column in its own type.
                            w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                            BVarChar(w, reader.GetName(i));
                        }
                        var rows = 0;
                        for (; reader.Read(); rows++)
                        {
                            w.Write((byte)0xD1);
                            for (var i = 0; i < reader.FieldCount; i++)
                            {
                                var cell = reader.GetValue(i);
                                var value = cell is DBNull ? null : cell is DateTime date ? date.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToString(cell, CultureInfo.InvariantCulture);
                                w.Write(value == null ? (ushort)0xFFFF : (ushort)(value.Length * 2));
                                w.Write(Encoding.Unicode.GetBytes(value ?? ""));
                            }
                        }
                        Done(w, 0x10, rows);
                    }
                }
            }
            catch (Exception ex)
            {
                Token(w, 0xAA, t =>
                {
                    // Every failure is reported with the same error number 50000, severity 16 and
                    // state 1, carrying SQLite's message; SQL Server reports the engine's own
                    // number and state.
                    t.Write(50000);
                    t.Write((byte)1);
                    t.Write((byte)16);
                    t.Write((ushort)ex.Message.Length);
                    t.Write(Encoding.Unicode.GetBytes(ex.Message));
                    BVarChar(t, "stand-in");
                    BVarChar(t, "");
                    t.Write(1);
                });
                Done(w, 0x02, 0);
            }
        }

        SqliteCommand Command(string sql, List<KeyValuePair<string, string>> parameters)
        {
            var command = new SqliteCommand(sql, database);
            foreach (var parameter in parameters)
                command.Parameters.AddWithValue(parameter.Key.ToLowerInvariant(), (object)parameter.Value ?? DBNull.Value);
            return command;
        }
    }
}
