// Stand-in for SQL Server, not a database: a small TDS 7.4 server on the loopback address that
// answers just the calls BulkCopyToSqlServer makes through System.Data.SqlClient (login, the bulk
// copy into the table of Person.sql and its row count), keeping the rows in memory.
// Arguments: port (default 1433), path of the table's CREATE TABLE script (default src/Person.sql).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

// Columns come only from indented script lines that declare int, bit, date or nvarchar; other
// types and constraints are ignored here, while SQL Server would store or enforce them.
var schema = File.ReadAllText(args.Length > 1 ? args[1] : "src/Person.sql");
var table = Regex.Match(schema, @"CREATE TABLE (\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
var columns = Regex.Matches(schema, @"^\s+(\w+)\s+(int|bit|date|nvarchar)(?:\((\d+)\))?(.*)$", RegexOptions.Multiline | RegexOptions.IgnoreCase)
    .Select(m => new Column(m.Groups[1].Value, m.Groups[2].Value.ToLower(), m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0,
        m.Groups[4].Value.Contains("IDENTITY", StringComparison.OrdinalIgnoreCase) ? 0x10 : 1))
    .ToArray();
var identity = Array.FindIndex(columns, c => c.Flags == 0x10);
var rows = new List<object[]>();
var listener = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 1433);
listener.Start();
Console.WriteLine($"SQL Server stand-in: table {table} ({string.Join(", ", columns.Select(c => c.Name))}) on {listener.LocalEndpoint}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

void Serve(TcpClient client)
{
    using var stream = client.GetStream();
    var reply = new MemoryStream();
    var w = new BinaryWriter(reply);
    try
    {
        while (true)
        {
            // A message may span packets; status bit 0x01 marks its last one.
            var message = new MemoryStream();
            byte[] header;
            do
            {
                header = Read(stream, 8);
                message.Write(Read(stream, (header[2] << 8 | header[3]) - 8));
            } while ((header[1] & 1) == 0);
            message.Position = 0;
            var r = new BinaryReader(message);
            reply.SetLength(0);
            switch (header[0])
            {
                case 0x12: // PRELOGIN: a version, and encryption not supported
                    w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                    break;
                // Any login name and password is accepted without a check, whereas SQL Server
                // refuses bad credentials with an error.
                case 0x10: // LOGIN7: LOGINACK for TDS 7.4
                    w.Write((byte)0xAD);
                    w.Write((short)18);
                    w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                    Name("stub");
                    w.Write(new byte[] { 1, 0, 0, 0 });
                    Done(0, 0);
                    break;
                case 0x01: // SQL batch: ALL_HEADERS, then the text
                    r.ReadBytes(r.ReadInt32() - 4);
                    Batch(Encoding.Unicode.GetString(r.ReadBytes((int)message.Length)).Trim());
                    break;
                case 0x07: // bulk load: COLMETADATA, a ROW token a row, DONE
                    r.ReadByte();
                    var sent = new int[r.ReadInt16()];
                    for (int i = 0; i < sent.Length; i++)
                    {
                        r.ReadBytes(6);
                        var type = r.ReadByte();
                        r.ReadBytes(type == 0xE7 ? 7 : type == 0x28 ? 0 : 1);
                        var name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                        sent[i] = Array.FindIndex(columns, c => c.Name == name);
                    }
                    int count = 0;
                    for (; r.ReadByte() == 0xD1; count++)
                    {
                        var row = new object[columns.Length];
                        foreach (var i in sent)
                        {
                            row[i] = Value(r, columns[i].Type);
                        }
                        lock (rows)
                        {
                            rows.Add(row);
                            row[identity] = rows.Count;
                        }
                        Console.WriteLine(string.Join(", ", columns.Select((c, i) => $"{c.Name}={row[i] ?? "NULL"}")));
                    }
                    Done(0x10, count);
                    break;
                default:
                    Error($"Unsupported message type {header[0]}");
                    break;
            }
            var body = reply.ToArray();
            stream.Write([4, 1, (byte)((body.Length + 8) >> 8), (byte)(body.Length + 8), 0, 0, 1, 0]);
            stream.Write(body);
        }
    }
    catch (IOException) { }

    void Batch(string sql)
    {
        Column[] count = [new("", "int", 0, 1)];
        // Only three batch texts are recognized; any other statement gets error 50000 instead of
        // being run as SQL Server would run it.
        if (sql.StartsWith("select @@trancount;") && sql.Contains($"select * from {table} "))
        {
            // By position: the transaction count, the table's columns, their collations.
            Result(count, [[0]], 1);
            Result(columns, [], 1);
            Column[] collations = [new("colid", "int", 0, 1), new("name", "nvarchar", 128, 1), new("tds_collation", "nvarchar", 128, 1), new("collation_name", "nvarchar", 128, 1)];
            Result(collations, columns.Select((c, i) => new object[] { i + 1, c.Name, null, c.Type == "nvarchar" ? "SQL_Latin1_General_CP1_CI_AS" : null }), 0);
        }
        else if (sql.StartsWith($"insert bulk {table} "))
        {
            Done(0, 0);
        }
        else if (sql.Equals($"Select count(1) from {table};", StringComparison.OrdinalIgnoreCase))
        {
            lock (rows)
            {
                Result(count, [[rows.Count]], 0);
            }
        }
        else
        {
            Error("Unsupported statement: " + sql);
        }
    }

    void Result(Column[] cs, IEnumerable<object[]> values, int more)
    {
        w.Write((byte)0x81);
        w.Write((short)cs.Length);
        foreach (var c in cs)
        {
            w.Write(0);
            w.Write((short)c.Flags);
            w.Write(c.Info());
            Name(c.Name);
        }
        int n = 0;
        foreach (var row in values)
        {
            w.Write((byte)0xD1);
            foreach (var v in row)
            {
                if (v is int i)
                {
                    w.Write((byte)4);
                    w.Write(i);
                }
                else if (v is string s)
                {
                    w.Write((short)(s.Length * 2));
                    w.Write(Encoding.Unicode.GetBytes(s));
                }
                else
                {
                    w.Write((ushort)0xFFFF);
                }
            }
            n++;
        }
        Done(0x10 | more, n);
    }

    void Error(string text)
    {
        w.Write((byte)0xAA);
        w.Write((short)(14 + text.Length * 2));
        w.Write(50000);
        w.Write(new byte[] { 1, 16 });
        w.Write((short)text.Length);
        w.Write(Encoding.Unicode.GetBytes(text));
        w.Write((short)0);
        w.Write(0);
        Done(2, 0);
    }

    void Name(string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    void Done(int status, long count)
    {
        w.Write((byte)0xFD);
        w.Write((short)status);
        w.Write((short)0);
        w.Write(count);
    }
}

static byte[] Read(Stream stream, int length)
{
    var bytes = new byte[length];
    stream.ReadExactly(bytes);
    return bytes;
}

static object Value(BinaryReader r, string type)
{
    if (type == "nvarchar")
    {
        int length = r.ReadUInt16();
        return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
    }
    var b = r.ReadBytes(r.ReadByte());
    if (b.Length == 0)
    {
        return null;
    }
    return type == "bit" ? b[0] != 0 : type == "int" ? BitConverter.ToInt32(b) : DateOnly.FromDayNumber(b[0] | b[1] << 8 | b[2] << 16);
}

record Column(string Name, string Type, int Length, int Flags)
{
    public byte[] Info() => Type switch
    {
        "int" => [0x26, 4],
        "bit" => [0x68, 1],
        "date" => [0x28],
        _ => [0xE7, (byte)(Length * 2), (byte)(Length * 2 >> 8), 9, 4, 0xD0, 0, 0x34],
    };
}
