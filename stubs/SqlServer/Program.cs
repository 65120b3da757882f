// Stand-in for SQL Server, a host program that is not rebuilt here: it speaks just enough TDS (TCP 1433,
// no TLS) and SQL Server Browser (UDP 1434) for the project's code, and keeps each database in a SQLite
// file DATAFOLDER/NAME.db. Start: dotnet run --project stubs/SqlServer -- ADDRESS DATAFOLDER LOGIN PASSWORD
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

class Program
{
    static string address, folder, login, password;

    static void Main(string[] args)
    {
        address = args[0];
        folder = args[1];
        login = args[2];
        password = args[3];
        Directory.CreateDirectory(folder);
        if (!File.Exists(DbPath("master")))
        {
            File.WriteAllBytes(DbPath("master"), new byte[0]);
        }
        UdpClient browser = new UdpClient(new IPEndPoint(IPAddress.Parse(address), 1434));
        TcpListener listener = new TcpListener(IPAddress.Parse(address), 1433);
        listener.Start();
        new Thread(() =>
        {
            byte[] reply = Encoding.ASCII.GetBytes("\u0005\0\0ServerName;" + address + ";InstanceName;MSSQLSERVER;IsClustered;No;Version;15.0.2000.5;tcp;1433;;");
            reply[1] = (byte)(reply.Length - 3);
            while (true)
            {
                IPEndPoint client = null;
                byte[] request = browser.Receive(ref client);
                if (request[0] == 2 || request[0] == 3)
                {
                    browser.Send(reply, reply.Length, client);
                }
            }
        }) { IsBackground = true }.Start();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static string DbPath(string database)
    {
        return Path.Combine(folder, database + ".db");
    }

    static void Serve(TcpClient client)
    {
        SqliteConnection db = null;
        try
        {
            NetworkStream stream = client.GetStream();
            while (true)
            {
                MemoryStream data = new MemoryStream();
                byte[] header = new byte[8];
                int status = 0;
                do
                {
                    stream.ReadExactly(header);
                    status |= header[1];
                    byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                    stream.ReadExactly(body);
                    data.Write(body);
                } while ((header[1] & 1) == 0);
                byte[] request = data.ToArray();
                MemoryStream reply = new MemoryStream();
                BinaryWriter writer = new BinaryWriter(reply);
                // Unlike SQL Server, which also resets session settings on a connection reset,
                // this only rolls back; a ROLLBACK with nothing open throws and is ignored.
                if (db != null && (status & 8) != 0)
                {
                    // A pooled connection is reset: what it left open is rolled back.
                    try { Execute(db, "ROLLBACK"); } catch (SqliteException) { }
                }
                if (header[0] == 0x12)
                {
                    // PRELOGIN: VERSION and ENCRYPTION = not supported.
                    writer.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
                }
                else if (header[0] == 0x10)
                {
                    string user = Field(request, 40, false), database = Field(request, 68, false);
                    database = database == "" ? "master" : database;
                    // Only the one login given at start is accepted, and Windows authentication is
                    // not served: its empty user name fails here with 18456, where SQL Server
                    // would check the Windows account.
                    if (user != login || Field(request, 44, true) != password)
                    {
                        Error(writer, 18456, "Login failed for user '" + user + "'.");
                    }
                    else if (!File.Exists(DbPath(database)))
                    {
                        Error(writer, 4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                    }
                    else
                    {
                        db = new SqliteConnection("Data Source=" + DbPath(database) + ";Pooling=False");
                        db.Open();
                        Execute(db, "ATTACH ':memory:' AS sys; CREATE TABLE sys.databases (name, state)");
                        EnvChange(writer, 1, database);
                        byte[] name = Encoding.Unicode.GetBytes("SqlServer");
                        writer.Write((byte)0xAD);
                        writer.Write((ushort)(10 + name.Length));
                        writer.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
                        writer.Write(name);
                        writer.Write(new byte[] { 15, 0, 0, 0 });
                        EnvChange(writer, 4, "4096");
                        Done(writer, 0, 0);
                    }
                }
                else if (header[0] == 1)
                {
                    Batch(db, Encoding.Unicode.GetString(request, BitConverter.ToInt32(request, 0), request.Length - BitConverter.ToInt32(request, 0)), writer);
                }
                byte[] message = reply.ToArray();
                for (int at = 0; at < message.Length; at += 4088)
                {
                    int size = Math.Min(4088, message.Length - at);
                    stream.Write(new byte[] { 4, (byte)(at + size == message.Length ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, 1, 0 });
                    stream.Write(message, at, size);
                }
                if (header[0] == 0x10 && db == null)
                {
                    break;
                }
            }
        }
        catch (IOException)
        {
        }
        finally
        {
            db?.Dispose();
            client.Close();
        }
    }

    static void Batch(SqliteConnection db, string sql, BinaryWriter writer)
    {
        try
        {
            // Only a batch holding just CREATE DATABASE and a plain name is served, by making an
            // empty SQLite file; SQL Server also takes file and collation options, which here go
            // on to SQLite and fail.
            Match create = Regex.Match(sql, @"^\s*CREATE\s+DATABASE\s+\[?([^\]\s;]+)\]?[\s;]*$", RegexOptions.IgnoreCase);
            if (create.Success)
            {
                string name = create.Groups[1].Value;
                if (File.Exists(DbPath(name)))
                {
                    throw new Exception("Database '" + name + "' already exists. Choose a different database name.");
                }
                File.WriteAllBytes(DbPath(name), new byte[0]);
                Done(writer, 0, 0);
                return;
            }
            Execute(db, "DELETE FROM sys.databases");
            foreach (string file in Directory.GetFiles(folder, "*.db"))
            {
                Execute(db, "INSERT INTO sys.databases VALUES ($name, 0)", Path.GetFileNameWithoutExtension(file));
            }
            // Other T-SQL goes to SQLite as it stands; only a batch that starts with SELECT TOP n
            // is rewritten to LIMIT n.
            sql = Regex.Replace(sql, @"^\s*SELECT\s+TOP\s+(\d+)\s+(.*?)[\s;]*$", "SELECT $2 LIMIT $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            using (SqliteCommand command = new SqliteCommand(sql, db))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount == 0)
                    {
                        continue;
                    }
                    writer.Write((byte)0x81);
                    writer.Write((ushort)reader.FieldCount);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        // Every column is NVARCHAR(4000), nullable.
                        writer.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
                        Text(writer, reader.GetName(i), false);
                    }
                    int rows = 0;
                    for (; reader.Read(); rows++)
                    {
                        writer.Write((byte)0xD1);
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            if (reader.IsDBNull(i))
                            {
                                writer.Write((ushort)0xFFFF);
                            }
                            else
                            {
                                // Values are sent as text in invariant culture, where SQL Server
                                // would send each column in its own type.
                                byte[] value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
                                writer.Write((ushort)value.Length);
                                writer.Write(value);
                            }
                        }
                    }
                    Done(writer, 0x11, rows);
                } while (reader.NextResult());
                Done(writer, 0x10, Math.Max(0, reader.RecordsAffected));
            }
        }
        catch (Exception e)
        {
            // Every failure reports number 50000, where SQL Server uses its own numbers, such as
            // 208 for a missing table.
            Error(writer, 50000, e.Message);
        }
    }

    static void Execute(SqliteConnection db, string sql, string name = null)
    {
        using (SqliteCommand command = new SqliteCommand(sql, db))
        {
            if (name != null)
            {
                command.Parameters.AddWithValue("$name", name);
            }
            command.ExecuteNonQuery();
        }
    }

    static string Field(byte[] login7, int at, bool password)
    {
        byte[] text = new byte[BitConverter.ToUInt16(login7, at + 2) * 2];
        Array.Copy(login7, BitConverter.ToUInt16(login7, at), text, 0, text.Length);
        for (int i = 0; password && i < text.Length; i++)
        {
            // The protocol's own obfuscation of the password.
            int b = text[i] ^ 0xA5;
            text[i] = (byte)(b << 4 | b >> 4);
        }
        return Encoding.Unicode.GetString(text);
    }

    static void Text(BinaryWriter writer, string text, bool wide)
    {
        if (wide)
        {
            writer.Write((ushort)text.Length);
        }
        else
        {
            writer.Write((byte)text.Length);
        }
        writer.Write(Encoding.Unicode.GetBytes(text));
    }

    static void EnvChange(BinaryWriter writer, byte type, string value)
    {
        writer.Write((byte)0xE3);
        writer.Write((ushort)(3 + value.Length * 2));
        writer.Write(type);
        Text(writer, value, false);
        writer.Write((byte)0);
    }

    static void Error(BinaryWriter writer, int number, string message)
    {
        writer.Write((byte)0xAA);
        writer.Write((ushort)(14 + 2 * (message.Length + address.Length)));
        writer.Write(number);
        writer.Write(new byte[] { 1, 16 });
        Text(writer, message, true);
        Text(writer, address, false);
        writer.Write((byte)0);
        writer.Write(1);
        Done(writer, 2, 0);
    }

    static void Done(BinaryWriter writer, int status, long rows)
    {
        writer.Write((byte)0xFD);
        writer.Write((ushort)status);
        writer.Write((ushort)0);
        writer.Write(rows);
    }
}
