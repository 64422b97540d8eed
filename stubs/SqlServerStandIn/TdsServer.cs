/*
 * Stand-in for SQL Server: a small TDS 7.4 server on 127.0.0.1 that answers SqlClient without TLS
 * (PRELOGIN says encryption is not supported), checks one SQL login and database, and runs each
 * SQL batch on an in-memory SQLite database of its own, where sysobjects is a view over
 * sqlite_master. Stop closes the listener and every open client connection.
 * Start from the command line: mono SqlServerStandIn.exe PORT LOGIN PASSWORD [DATABASE]
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsServer
    {
        private readonly string m_login, m_password, m_database;
        private readonly SqliteConnection m_db = new SqliteConnection("Data Source=:memory:");
        private readonly List<TcpClient> m_clients = new List<TcpClient>();
        private TcpListener m_listener;

        public int Port { get; private set; }

        public TdsServer(int port, string login, string password, string database = "master")
        {
            Port = port;
            m_login = login;
            m_password = password;
            m_database = database;
            m_db.Open();
            using (SqliteCommand cmd = new SqliteCommand("CREATE VIEW sysobjects AS SELECT name, type FROM sqlite_master", m_db))
            {
                cmd.ExecuteNonQuery();
            }
        }

        static void Main(string[] args)
        {
            TdsServer server = new TdsServer(int.Parse(args[0]), args[1], args[2], args.Length > 3 ? args[3] : "master");
            server.Start();
            Console.WriteLine("SQL Server stand-in em 127.0.0.1,{0}", server.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Listens on Port (0 takes a free one, then Port tells it); can start again after Stop.</summary>
        public void Start()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            m_listener = listener;
            new Thread(() => Accept(listener)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_listener.Stop();
            lock (m_clients)
            {
                foreach (TcpClient client in m_clients)
                {
                    client.Close();
                }
                m_clients.Clear();
            }
        }

        private void Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    lock (m_clients)
                    {
                        m_clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                NetworkStream net = client.GetStream();
                bool logged = false;
                byte type;
                byte[] data;
                // Only prelogin, login, SQL batch and attention messages get an answer. Any other
                // type, such as the RPC requests SqlClient sends for commands with parameters,
                // gets no reply at all, whereas SQL Server runs them.
                while ((data = ReadMessage(net, out type)) != null)
                {
                    if (type == 0x12)
                    {
                        // VERSION (6 bytes at 11) and ENCRYPTION (1 byte at 17) = 0x02, not supported
                        Send(net, new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 0x02 });
                    }
                    else if (type == 0x10)
                    {
                        logged = Login(net, data);
                        if (!logged)
                        {
                            break;
                        }
                    }
                    else if (type == 0x01 && logged)
                    {
                        Send(net, Batch(data));
                    }
                    else if (type == 0x06)
                    {
                        MemoryStream ms = new MemoryStream();
                        Done(new BinaryWriter(ms), 0x20, 0);
                        Send(net, ms.ToArray());
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                lock (m_clients)
                {
                    m_clients.Remove(client);
                }
                client.Close();
            }
        }

        /// <summary>Reads the packets of one message up to the one with the end-of-message bit.</summary>
        private static byte[] ReadMessage(Stream net, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFull(net, header, 8))
                {
                    return null;
                }
                type = header[0];
                byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFull(net, body, body.Length))
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFull(Stream net, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = net.Read(buffer, read, count - read)) <= 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Sends a tabular result message in packets of at most 4096 bytes.</summary>
        private static void Send(Stream net, byte[] payload)
        {
            byte packetId = 1;
            int at = 0;
            do
            {
                int size = Math.Min(4088, payload.Length - at);
                bool last = at + size == payload.Length;
                int length = size + 8;
                net.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 0, packetId++, 0 }, 0, 8);
                net.Write(payload, at, size);
                at += size;
            } while (at < payload.Length);
        }

        private static string Field(byte[] login, int at)
        {
            return Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);
        }

        private bool Login(Stream net, byte[] data)
        {
            string user = Field(data, 40), database = Field(data, 68);
            // The password bytes come with their nibbles swapped and XOR 0xA5.
            byte[] pwd = new byte[BitConverter.ToUInt16(data, 46) * 2];
            for (int i = 0, off = BitConverter.ToUInt16(data, 44); i < pwd.Length; i++)
            {
                int b = data[off + i] ^ 0xA5;
                pwd[i] = (byte)((b << 4) | (b >> 4));
            }
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            bool ok = false;
            if (!string.Equals(user, m_login, StringComparison.OrdinalIgnoreCase) || Encoding.Unicode.GetString(pwd) != m_password)
            {
                Error(w, 18456, 14, string.Format("Login failed for user '{0}'.", user));
            }
            else if (database != "" && !string.Equals(database, m_database, StringComparison.OrdinalIgnoreCase))
            {
                Error(w, 4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database));
            }
            else
            {
                w.Write(Token(0xAD, t =>
                {
                    t.Write((byte)1);
                    t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                    BVarChar(t, "SqlServerStandIn");
                    t.Write(new byte[] { 11, 0, 0, 0 });
                }));
                w.Write(Token(0xE3, t =>
                {
                    t.Write((byte)1);
                    BVarChar(t, m_database);
                    BVarChar(t, "master");
                }));
                // The default collation (LCID 1033), which SqlDataReader needs to look up column names.
                w.Write(Token(0xE3, t => t.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 })));
                ok = true;
            }
            Done(w, ok ? 0 : 0x02, 0);
            Send(net, ms.ToArray());
            return ok;
        }

        /// <summary>Runs the batch's text on SQLite and answers each result set with COLMETADATA, ROW and DONE.</summary>
        private byte[] Batch(byte[] data)
        {
            int headers = BitConverter.ToInt32(data, 0);
            string text = Encoding.Unicode.GetString(data, headers, data.Length - headers);
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            lock (m_db)
            {
                try
                {
                    // The batch text runs as SQLite SQL on one in-memory database shared by every
                    // connection, so syntax that only T-SQL accepts fails here with a SQLite error
                    // where SQL Server would run it.
                    using (SqliteCommand cmd = new SqliteCommand(text, m_db))
                    using (SqliteDataReader rd = cmd.ExecuteReader())
                    {
                        do
                        {
                            if (rd.FieldCount > 0)
                            {
                                WriteResult(w, rd);
                            }
                        } while (rd.NextResult());
                        // One DONE ends the whole batch with the total rows affected, where SQL
                        // Server sends one for each statement.
                        Done(w, rd.RecordsAffected >= 0 ? 0x10 : 0, Math.Max(rd.RecordsAffected, 0));
                    }
                }
                catch (SqliteException ex)
                {
                    // The error number is SQLite's error code and the severity is always 16, not
                    // the number and class SQL Server would report for the same fault.
                    Error(w, (int)ex.ErrorCode, 16, ex.Message);
                    Done(w, 0x02, 0);
                }
            }
            return ms.ToArray();
        }

        private static void WriteResult(BinaryWriter w, SqliteDataReader rd)
        {
            List<object[]> rows = new List<object[]>();
            while (rd.Read())
            {
                object[] row = new object[rd.FieldCount];
                rd.GetValues(row);
                rows.Add(row);
            }
            // A column is an integer when SQLite gave only integers (or nulls) in it.
            bool[] integer = new bool[rd.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)rd.FieldCount);
            for (int i = 0; i < rd.FieldCount; i++)
            {
                // Each column's type comes from the returned values alone: either an 8-byte
                // integer or Unicode text. A result with no rows therefore declares every column
                // an integer, whereas SQL Server sends each column's declared type.
                integer[i] = rows.TrueForAll(r => r[i] is DBNull || r[i] is long || r[i] is int);
                w.Write(0u);
                w.Write((ushort)0x0001);
                if (integer[i])
                {
                    w.Write(new byte[] { 0x26, 8 });
                }
                else
                {
                    w.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                }
                BVarChar(w, rd.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                {
                    if (integer[i])
                    {
                        w.Write((byte)(row[i] is DBNull ? 0 : 8));
                        if (!(row[i] is DBNull))
                        {
                            w.Write(Convert.ToInt64(row[i]));
                        }
                    }
                    else if (row[i] is DBNull)
                    {
                        w.Write((ushort)0xFFFF);
                    }
                    else
                    {
                        string value = Convert.ToString(row[i], CultureInfo.InvariantCulture);
                        // Longer text is cut to 4000 characters without any warning; SQL Server
                        // would return the whole value.
                        byte[] bytes = Encoding.Unicode.GetBytes(value.Length > 4000 ? value.Substring(0, 4000) : value);
                        w.Write((ushort)bytes.Length);
                        w.Write(bytes);
                    }
                }
            }
            Done(w, 0x11, rows.Count);
        }

        private static byte[] Token(byte token, Action<BinaryWriter> body)
        {
            MemoryStream content = new MemoryStream();
            body(new BinaryWriter(content));
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(token);
            w.Write((ushort)content.Length);
            w.Write(content.ToArray());
            return ms.ToArray();
        }

        private static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        private static void Error(BinaryWriter w, int number, byte severity, string message)
        {
            w.Write(Token(0xAA, t =>
            {
                t.Write(number);
                t.Write((byte)1);
                t.Write(severity);
                t.Write((ushort)message.Length);
                t.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(t, "SqlServerStandIn");
                BVarChar(t, "");
                t.Write(1);
            }));
        }

        private static void Done(BinaryWriter w, int status, long count)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(count);
        }
    }
}
