/*
 * Serves one TCP client speaking TDS. Each incoming message is rebuilt from its packets and handed
 * to the pre-login, login, SQL batch, RPC or bulk-load handler for its type, and each reply is
 * split into packets of at most 4096 bytes. Login checks the single login and password given to
 * the constructor, then opens a SQLite file named after the requested database. Every later batch,
 * RPC and bulk insert runs against that file, and the results or SqlError exceptions are written
 * back as result-set, error and DONE tokens.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

/// <summary>
/// One client connection: TDS packets in, tokens out (MS-TDS 2.2).
/// </summary>
public sealed class TdsSession
{
    private const byte SqlBatchMessage = 0x01, ReplyMessage = 0x04, RpcMessage = 0x03, AttentionMessage = 0x06, BulkLoadMessage = 0x07, Login7Message = 0x10, PreLoginMessage = 0x12;
    private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    private const int PacketSize = 4096;
    internal static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

    private readonly TcpClient m_Client;
    private readonly NetworkStream m_Stream;
    private readonly string m_DataFolder;
    private readonly string m_Login;
    private readonly string m_Password;
    private readonly string[] m_ScriptFolders;
    private SqliteDatabase m_Database;
    private string m_BulkTable;
    private byte m_PacketId;

    public TdsSession(TcpClient client, string dataFolder, string login, string password, string[] scriptFolders)
    {
        m_Login = login;
        m_Password = password;
        m_ScriptFolders = scriptFolders;
        m_Client = client;
        m_Stream = client.GetStream();
        m_DataFolder = dataFolder;
    }

    public void Run()
    {
        try
        {
            while (ReadMessage(out byte type, out byte[] payload))
            {
                switch (type)
                {
                    case PreLoginMessage: SendPreLogin(); break;
                    case Login7Message: Login(payload); break;
                    case SqlBatchMessage: Batch(payload); break;
                    case RpcMessage: Rpc(payload); break;
                    case BulkLoadMessage: BulkLoad(payload); break;
                    // An attention only gets a DONE token with the attention bit, because each
                    // request has already run to completion on this thread; SQL Server instead
                    // cancels the request that is in progress.
                    case AttentionMessage: Send(Done(DoneAttention, 0, 0xFD)); break;
                    default: throw new InvalidDataException("unknown TDS message type " + type);
                }
            }
        }
        catch (IOException)
        {
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
        }
        finally
        {
            m_Database?.Dispose();
            m_Client.Close();
        }
    }

    private bool ReadMessage(out byte type, out byte[] payload)
    {
        MemoryStream message = new MemoryStream();
        byte[] header = new byte[8];
        type = 0;
        while (true)
        {
            if (!ReadExactly(header))
            {
                payload = null;
                return false;
            }
            type = header[0];
            byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
            if (!ReadExactly(body))
                throw new IOException("connection closed inside a packet");
            message.Write(body);
            if ((header[1] & 0x01) != 0)
                break;
        }
        payload = message.ToArray();
        return true;
    }

    private bool ReadExactly(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = m_Stream.Read(buffer, read, buffer.Length - read);
            if (n == 0)
                return false;
            read += n;
        }
        return true;
    }

    private void Send(byte[] data, byte type = ReplyMessage)
    {
        int offset = 0;
        do
        {
            int size = Math.Min(PacketSize - 8, data.Length - offset);
            bool last = offset + size == data.Length;
            byte[] packet = new byte[size + 8];
            packet[0] = type;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((size + 8) >> 8);
            packet[3] = (byte)(size + 8);
            packet[5] = 0x33;
            packet[6] = ++m_PacketId;
            Array.Copy(data, offset, packet, 8, size);
            m_Stream.Write(packet);
            offset += size;
        } while (offset < data.Length);
    }

    private void SendPreLogin()
    {
        // VERSION, ENCRYPTION (ENCRYPT_NOT_SUP: nothing is encrypted), INSTOPT, THREADID, MARS
        byte[][] options = { new byte[] { 13, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
        TdsWriter writer = new TdsWriter();
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            writer.Byte((byte)i).UInt16BigEndian((ushort)offset).UInt16BigEndian((ushort)options[i].Length);
            offset += options[i].Length;
        }
        writer.Byte(0xFF);
        foreach (byte[] option in options)
            writer.Bytes(option);
        Send(writer.ToArray());
    }

    private void Login(byte[] payload)
    {
        string user = ReadLoginString(payload, 40);
        byte[] password = Encoding.Unicode.GetBytes(ReadLoginString(payload, 44)).Select(b => (byte)(((b ^ 0xA5) << 4 | (b ^ 0xA5) >> 4) & 0xFF)).ToArray();
        if (user != m_Login || Encoding.Unicode.GetString(password) != m_Password)
        {
            Console.WriteLine("login failed for " + user);
            Respond(() => throw new SqlError(18456, "Login failed for user '" + user + "'."), false);
            return;
        }
        string database = ReadLoginString(payload, 68);
        if (database.Length == 0)
            database = "master";
        m_Database = new SqliteDatabase(Path.Combine(m_DataFolder, database + ".sqlite"), m_ScriptFolders);
        TdsWriter writer = new TdsWriter();
        EnvChange(writer, 1, w => w.BVarChar(database).BVarChar("master"));
        EnvChange(writer, 7, w => w.Byte(5).Bytes(Collation).Byte(0));
        EnvChange(writer, 4, w => w.BVarChar(PacketSize.ToString()).BVarChar(PacketSize.ToString()));
        TdsWriter ack = new TdsWriter().Byte(1).Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }).BVarChar("Microsoft SQL Server").Bytes(new byte[] { 13, 0, 0x07, 0xD0 });
        writer.Byte(0xAD).UInt16((ushort)ack.Length).Bytes(ack.ToArray());
        writer.Bytes(Done(0, 0, 0xFD));
        Send(writer.ToArray());
        Console.WriteLine("login to " + database);
    }

    private static string ReadLoginString(byte[] payload, int position)
    {
        int offset = BitConverter.ToUInt16(payload, position);
        int length = BitConverter.ToUInt16(payload, position + 2);
        return Encoding.Unicode.GetString(payload, offset, length * 2);
    }

    private static void EnvChange(TdsWriter writer, byte type, Action<TdsWriter> values)
    {
        TdsWriter body = new TdsWriter().Byte(type);
        values(body);
        writer.Byte(0xE3).UInt16((ushort)body.Length).Bytes(body.ToArray());
    }

    private void Batch(byte[] payload)
    {
        int start = BitConverter.ToInt32(payload, 0);
        string text = Encoding.Unicode.GetString(payload, start, payload.Length - start);
        Console.WriteLine("batch: " + text);
        // An insert bulk statement only records the table name and answers DONE, without checking
        // the table or reading the column list and options as SQL Server does; the column metadata
        // is taken from the bulk-load message that follows.
        Match bulk = Regex.Match(text, @"^\s*insert\s+bulk\s+(\S+)", RegexOptions.IgnoreCase);
        if (bulk.Success)
        {
            m_BulkTable = bulk.Groups[1].Value;
            Send(Done(0, 0, 0xFD));
            return;
        }
        Respond(() => m_Database.Execute(text, new Dictionary<string, object>()), false);
    }

    private void Rpc(byte[] payload)
    {
        TdsReader reader = new TdsReader(payload, BitConverter.ToInt32(payload, 0));
        ushort nameLength = reader.UInt16();
        string procedure = nameLength == 0xFFFF ? reader.UInt16().ToString() : reader.Unicode(nameLength);
        reader.UInt16();
        List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
        while (!reader.End)
        {
            string name = reader.Unicode(reader.Byte());
            reader.Byte();
            TdsType type = reader.TypeInfo();
            parameters.Add(new KeyValuePair<string, object>(name, reader.Value(type)));
        }
        // Only sp_executesql is run, matched by name or by procedure id 10; any other procedure
        // gets error 2812, whereas SQL Server runs a stored procedure of that name if one exists.
        if (procedure != "10" && !procedure.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            Respond(() => throw new SqlError(2812, "Could not find stored procedure '" + procedure + "'."), true);
            return;
        }
        string text = parameters[0].Value as string ?? "";
        // The first two parameters are the statement text and its parameter declaration string;
        // the declaration is never read, so declared types are not checked against the values as
        // SQL Server would check them.
        Dictionary<string, object> values = parameters.Skip(2).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
        Console.WriteLine("rpc: " + text + " " + string.Join(", ", values.Select(p => p.Key + "=" + p.Value)));
        Respond(() => m_Database.Execute(text, values), true);
    }

    private void BulkLoad(byte[] payload)
    {
        TdsReader reader = new TdsReader(payload, 0);
        List<string> columns = new List<string>();
        List<TdsType> types = new List<TdsType>();
        List<object[]> rows = new List<object[]>();
        while (!reader.End)
        {
            byte token = reader.Byte();
            if (token == 0x81)
            {
                int count = reader.UInt16();
                for (int i = 0; i < count; i++)
                {
                    reader.Skip(6);
                    types.Add(reader.TypeInfo());
                    columns.Add(reader.Unicode(reader.Byte()));
                }
            }
            else if (token == 0xD1)
            {
                rows.Add(types.Select(type => reader.Value(type)).ToArray());
            }
            else
            {
                break;
            }
        }
        Console.WriteLine("bulk load: " + rows.Count + " rows into " + m_BulkTable);
        Respond(() => new List<SqlResult> { m_Database.Insert(m_BulkTable, columns, rows) }, false);
    }

    /// <summary>
    /// Runs a batch and sends its results, or the error that stopped it.
    /// </summary>
    private void Respond(Func<List<SqlResult>> run, bool isRpc)
    {
        TdsWriter writer = new TdsWriter();
        byte done = isRpc ? (byte)0xFF : (byte)0xFD;
        try
        {
            List<SqlResult> results = run();
            for (int i = 0; i < results.Count; i++)
            {
                SqlResult result = results[i];
                if (result.Columns != null)
                    WriteResultSet(writer, result);
                ushort status = (ushort)((result.HasCount ? DoneCount : 0) | (isRpc || i < results.Count - 1 ? DoneMore : 0));
                writer.Bytes(Done(status, result.RowCount, done));
            }
            if (isRpc)
                writer.Byte(0x79).Int32(0).Bytes(Done(0, 0, 0xFE));
            else if (results.Count == 0)
                writer.Bytes(Done(0, 0, 0xFD));
        }
        catch (SqlError error)
        {
            Console.WriteLine("error " + error.Number + ": " + error.Message);
            TdsWriter body = new TdsWriter().Int32(error.Number).Byte(1).Byte(16).USVarChar(error.Message).BVarChar("SQLSTANDIN").BVarChar("").Int32(1);
            writer.Byte(0xAA).UInt16((ushort)body.Length).Bytes(body.ToArray());
            writer.Bytes(Done(DoneError, 0, isRpc ? (byte)0xFE : (byte)0xFD));
        }
        Send(writer.ToArray());
    }

    private static void WriteResultSet(TdsWriter writer, SqlResult result)
    {
        writer.Byte(0x81).UInt16((ushort)result.Columns.Count);
        foreach (SqlColumn column in result.Columns)
        {
            writer.Int32(0).UInt16(0x0009);
            TdsType.Of(column.Type).WriteTypeInfo(writer);
            writer.BVarChar(column.Name);
        }
        foreach (object[] row in result.Rows)
        {
            writer.Byte(0xD1);
            for (int i = 0; i < row.Length; i++)
                TdsType.Of(result.Columns[i].Type).WriteValue(writer, row[i]);
        }
    }

    private static byte[] Done(ushort status, long rowCount, byte token)
    {
        return new TdsWriter().Byte(token).UInt16(status).UInt16(0xC1).Int64(rowCount).ToArray();
    }
}
