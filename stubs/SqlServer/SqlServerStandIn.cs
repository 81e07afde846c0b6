/*
 * A stand-in for SQL Server, for the tests and the example; not a database server of its own. It
 * listens on 127.0.0.1 only, speaks just enough of the TDS protocol for Microsoft.Data.SqlClient
 * and hands each statement to one shared in-memory SQLite database, kept open for its life. A
 * stored procedure by name is out of its reach. Start: dotnet run --project stubs/SqlServer -- PORT
 * (0 for any free port); it prints the port it listens on.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

public static class SqlServerStandIn
{
    static readonly SqliteConnection Db = new("Data Source=:memory:");
    static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    public static void Main(string[] args)
    {
        Console.WriteLine(Start(int.Parse(args[0])));
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Listens on the given port, 0 for any free one, and returns the port.</summary>
    public static int Start(int port)
    {
        Db.Open();
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Background(() =>
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                client.NoDelay = true;
                Background(() => Serve(client.GetStream()));
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    static void Background(ThreadStart job) => new Thread(job) { IsBackground = true }.Start();

    static void Serve(NetworkStream stream)
    {
        try
        {
            while (true)
            {
                var (type, message) = Receive(stream);
                var answer = type switch
                {
                    // PRELOGIN: VERSION 16.0.0.0 and ENCRYPTION 2, not supported
                    0x12 => [0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2],
                    0x10 => Login(),
                    0x01 => Run(message, false),
                    0x03 => Run(message, true),
                    _ => null
                };
                if (answer != null) Send(stream, answer);
            }
        }
        catch (IOException)
        {
            stream.Dispose();
        }
    }

    static (byte, byte[]) Receive(Stream stream)
    {
        var message = new MemoryStream();
        var header = new byte[8];
        do
        {
            stream.ReadExactly(header);
            var body = new byte[(header[2] << 8 | header[3]) - 8];
            stream.ReadExactly(body);
            message.Write(body);
        } while ((header[1] & 1) == 0);
        return (header[0], message.ToArray());
    }

    static void Send(Stream stream, byte[] answer)
    {
        byte id = 1;
        for (var at = 0; at < answer.Length; at += 4088)
        {
            var size = Math.Min(4088, answer.Length - at) + 8;
            var last = at + 4088 >= answer.Length ? 1 : 0;
            stream.Write([0x04, (byte)last, (byte)(size >> 8), (byte)size, 0, 0, id++, 0]);
            stream.Write(answer, at, size - 8);
        }
    }

    /// <summary>
    /// Any login is accepted because the login message is never read, so user name and password go
    /// unchecked. SQL Server rejects wrong credentials.
    /// </summary>
    static byte[] Login()
    {
        var answer = new MemoryStream();
        var w = new BinaryWriter(answer);
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + 1 + 2 * "stand-in".Length + 4));
        w.Write([1, 0x74, 0, 0, 4]);
        WriteName(w, "stand-in");
        w.Write([16, 0, 0, 0]);
        w.Write([0xE3, 8, 0, 7, 5, .. Collation, 0]);
        WriteDone(w, 0xFD, 0, 0);
        return answer.ToArray();
    }

    static byte[] Run(byte[] message, bool rpc)
    {
        var r = new BinaryReader(new MemoryStream(message));
        r.BaseStream.Position = r.ReadInt32();
        var answer = new MemoryStream();
        var w = new BinaryWriter(answer);
        byte done = rpc ? (byte)0xFE : (byte)0xFD;
        try
        {
            lock (Db)
            {
                using var command = Db.CreateCommand();
                if (!rpc) command.CommandText = Encoding.Unicode.GetString(r.ReadBytes(message.Length));
                else
                {
                    if (r.ReadUInt16() != 0xFFFF) throw new NotSupportedException("Only sp_executesql is served");
                    r.ReadBytes(4); // proc id 10 (sp_executesql), option flags
                    command.CommandText = (string)ReadParameter(r).Value!;
                    ReadParameter(r);
                    while (r.BaseStream.Position < message.Length) command.Parameters.Add(ReadParameter(r));
                }
                using var reader = command.ExecuteReader();
                do
                {
                    if (reader.FieldCount > 0) WriteResult(w, reader);
                } while (reader.NextResult());
                WriteDone(w, done, 0x10, Math.Max(reader.RecordsAffected, 0));
            }
        }
        catch (Exception e)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + 2 * e.Message.Length));
            // Every failure comes back as error number 50000 with SQLite's own message text, such
            // as "no such table: missing". SQL Server uses its own error numbers and wording.
            w.Write(50000);
            w.Write([1, 16]);
            w.Write((ushort)e.Message.Length);
            w.Write(Encoding.Unicode.GetBytes(e.Message));
            w.Write([0, 0, 0, 0, 0, 0]);
            WriteDone(w, done, 0x02, 0);
        }
        return answer.ToArray();
    }

    // Types below 0x80 (INTN, BITN, FLTN) have one-byte lengths, NVARCHAR and BIGVARBINARY two.
    static SqliteParameter ReadParameter(BinaryReader r)
    {
        var name = Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
        r.ReadByte();
        var type = r.ReadByte();
        int Length() => type < 0x80 ? r.ReadByte() : r.ReadUInt16();
        Length();
        if (type == 0xE7) r.ReadBytes(Collation.Length);
        var size = Length();
        var b = r.ReadBytes(size == 0xFFFF ? 0 : size);
        object value = type < 0x80 && size == 0 || size == 0xFFFF ? DBNull.Value : (type, size) switch
        {
            (0xE7, _) => Encoding.Unicode.GetString(b),
            (0xA5, _) => b,
            (_, 1) => b[0],
            (_, 2) => BitConverter.ToInt16(b),
            (0x6D, 4) => BitConverter.ToSingle(b),
            (_, 4) => BitConverter.ToInt32(b),
            (0x6D, _) => BitConverter.ToDouble(b),
            _ => BitConverter.ToInt64(b)
        };
        return new SqliteParameter(name, value);
    }

    static void WriteResult(BinaryWriter w, SqliteDataReader reader)
    {
        var rows = new List<object[]>();
        while (reader.Read())
        {
            rows.Add(new object[reader.FieldCount]);
            reader.GetValues(rows[^1]);
        }
        var types = new byte[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)types.Length);
        for (var i = 0; i < types.Length; i++)
        {
            // Each column's type follows its first non-null value. Any integer is sent as an
            // 8-byte integer, so COUNT(*) or 40 + @n reads back as long, where SQL Server gives
            // int. Everything but integers, reals and blobs goes out as NVARCHAR text, stored
            // dates and all-null columns included.
            types[i] = rows.Select(row => row[i]).FirstOrDefault(v => v is not DBNull) switch
            {
                long => 0x26,
                double => 0x6D,
                byte[] => 0xA5,
                _ => 0xE7
            };
            w.Write(0);
            w.Write((ushort)1);
            w.Write(types[i]);
            if (types[i] < 0x80) w.Write((byte)8);
            else w.Write((ushort)8000);
            if (types[i] == 0xE7) w.Write(Collation);
            WriteName(w, reader.GetName(i));
        }
        foreach (var row in rows)
        {
            w.Write((byte)0xD1);
            for (var i = 0; i < types.Length; i++)
            {
                var b = row[i] is DBNull ? null : types[i] switch
                {
                    0x26 => BitConverter.GetBytes(Convert.ToInt64(row[i])),
                    0x6D => BitConverter.GetBytes(Convert.ToDouble(row[i])),
                    0xA5 => (byte[])row[i],
                    _ => Encoding.Unicode.GetBytes(Convert.ToString(row[i], CultureInfo.InvariantCulture)!)
                };
                if (types[i] < 0x80) w.Write((byte)(b?.Length ?? 0));
                else w.Write((ushort)(b?.Length ?? 0xFFFF));
                w.Write(b ?? []);
            }
        }
        WriteDone(w, 0xFF, 0x11, rows.Count);
    }

    static void WriteName(BinaryWriter w, string name)
    {
        w.Write((byte)name.Length);
        w.Write(Encoding.Unicode.GetBytes(name));
    }

    static void WriteDone(BinaryWriter w, byte token, ushort status, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write((ushort)0);
        w.Write(count);
    }
}
