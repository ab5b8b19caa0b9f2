using System.Globalization;
using System.Text;

namespace SqlServerStandIn;

public enum SqlType { Int, BigInt, Float, DateTime, NVarChar }

public sealed class SqlColumn
{
    public string Name;
    public SqlType Type;
}

/// <summary>
/// What one statement gave: a result set (Columns and Rows), or a count of rows.
/// </summary>
public sealed class SqlResult
{
    public List<SqlColumn> Columns;
    public List<object[]> Rows = new List<object[]>();
    public long RowCount;
    public bool HasCount;
}

/// <summary>
/// An error as SQL Server reports it: its number and its message.
/// </summary>
public sealed class SqlError : Exception
{
    public int Number { get; }

    public SqlError(int number, string message) : base(message)
    {
        Number = number;
    }
}

/// <summary>
/// Little-endian TDS writer.
/// </summary>
public sealed class TdsWriter
{
    private readonly MemoryStream m_Buffer = new MemoryStream();

    public int Length => (int)m_Buffer.Length;
    public byte[] ToArray() => m_Buffer.ToArray();
    public TdsWriter Byte(byte value) { m_Buffer.WriteByte(value); return this; }
    public TdsWriter Bytes(byte[] value) { m_Buffer.Write(value); return this; }
    public TdsWriter UInt16(ushort value) => Bytes(BitConverter.GetBytes(value));
    public TdsWriter UInt16BigEndian(ushort value) => Byte((byte)(value >> 8)).Byte((byte)value);
    public TdsWriter Int32(int value) => Bytes(BitConverter.GetBytes(value));
    public TdsWriter Int64(long value) => Bytes(BitConverter.GetBytes(value));
    public TdsWriter BVarChar(string value) => Byte((byte)value.Length).Bytes(Encoding.Unicode.GetBytes(value));
    public TdsWriter USVarChar(string value) => UInt16((ushort)value.Length).Bytes(Encoding.Unicode.GetBytes(value));
}

/// <summary>
/// Little-endian TDS reader over one message.
/// </summary>
public sealed class TdsReader
{
    private readonly byte[] m_Data;
    private int m_Position;

    public TdsReader(byte[] data, int position)
    {
        m_Data = data;
        m_Position = position;
    }

    public bool End => m_Position >= m_Data.Length;
    public byte Byte() => m_Data[m_Position++];
    public void Skip(int count) => m_Position += count;
    public ushort UInt16() { ushort v = BitConverter.ToUInt16(m_Data, m_Position); m_Position += 2; return v; }
    public int Int32() { int v = BitConverter.ToInt32(m_Data, m_Position); m_Position += 4; return v; }
    public byte[] Bytes(int count) { byte[] v = new byte[count]; Array.Copy(m_Data, m_Position, v, 0, count); m_Position += count; return v; }
    public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

    public TdsType TypeInfo()
    {
        TdsType type = new TdsType { Id = Byte() };
        switch (type.Id)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24:
                type.Length = Byte();
                break;
            case 0x6A: case 0x6C:
                type.Length = Byte();
                Skip(2);
                break;
            case 0x29: case 0x2A: case 0x2B:
                type.Scale = Byte();
                break;
            case 0xA5: case 0xAD:
                type.Length = UInt16();
                break;
            case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                type.Length = UInt16();
                Skip(5);
                break;
            case 0x23: case 0x63:
                type.Length = Int32();
                Skip(5);
                break;
            case 0x22:
                type.Length = Int32();
                break;
            default:
                type.Length = TdsType.FixedLength(type.Id);
                break;
        }
        return type;
    }

    /// <summary>
    /// A value as .NET: long, double, string (dates as yyyy-MM-dd HH:mm:ss.fff), byte[] or null.
    /// </summary>
    public object Value(TdsType type)
    {
        switch (type.Id)
        {
            case 0xA5: case 0xAD: case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                byte[] bytes = type.Length == 0xFFFF ? Plp() : Sized(UInt16(), 0xFFFF);
                return type.Decode(bytes);
            case 0x23: case 0x63: case 0x22:
                return type.Decode(Sized(Int32(), -1));
            case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: case 0x24: case 0x6A: case 0x6C: case 0x28: case 0x29: case 0x2A: case 0x2B:
                return type.Decode(Sized(Byte(), 0));
            default:
                return type.Decode(Bytes(type.Length));
        }
    }

    private byte[] Sized(int length, int nullLength)
    {
        return length == nullLength ? null : Bytes(length);
    }

    private byte[] Plp()
    {
        ulong total = BitConverter.ToUInt64(m_Data, m_Position);
        m_Position += 8;
        if (total == ulong.MaxValue)
            return null;
        MemoryStream value = new MemoryStream();
        int chunk;
        while ((chunk = Int32()) > 0)
            value.Write(Bytes(chunk));
        return value.ToArray();
    }
}

/// <summary>
/// A TDS data type: how its TYPE_INFO and its values are read and written.
/// </summary>
public sealed class TdsType
{
    private static readonly DateTime SqlEpoch = new DateTime(1900, 1, 1);
    public byte Id;
    public int Length;
    public byte Scale;

    public static int FixedLength(byte id)
    {
        switch (id)
        {
            case 0x30: case 0x32: return 1;
            case 0x34: return 2;
            case 0x38: case 0x3B: case 0x3A: case 0x7A: return 4;
            case 0x7F: case 0x3E: case 0x3D: case 0x3C: return 8;
            default: throw new InvalidDataException("unsupported TDS type 0x" + id.ToString("X2"));
        }
    }

    public object Decode(byte[] bytes)
    {
        if (bytes == null || (bytes.Length == 0 && Id != 0xE7 && Id != 0xEF && Id != 0xA7 && Id != 0xAF && Id != 0xA5 && Id != 0xAD))
            return null;
        switch (Id)
        {
            case 0x30: return (long)bytes[0];
            case 0x32: case 0x68: case 0x34: case 0x38: case 0x7F: case 0x26:
                long value = 0;
                for (int i = bytes.Length - 1; i >= 0; i--)
                    value = (value << 8) | bytes[i];
                return bytes.Length > 1 && bytes.Length < 8 && (bytes[bytes.Length - 1] & 0x80) != 0 && Id != 0x68 && Id != 0x32 ? value - (1L << (8 * bytes.Length)) : value;
            case 0x3B: return (double)BitConverter.ToSingle(bytes, 0);
            case 0x3E: return BitConverter.ToDouble(bytes, 0);
            case 0x6D: return bytes.Length == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
            case 0x3D: case 0x6F:
                if (bytes.Length == 4)
                    return Text(SqlEpoch.AddDays(BitConverter.ToUInt16(bytes, 0)).AddMinutes(BitConverter.ToUInt16(bytes, 2)));
                return Text(SqlEpoch.AddDays(BitConverter.ToInt32(bytes, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0)));
            case 0x28: return Text(DateTime.MinValue.AddDays(Date3(bytes, 0)));
            case 0x2A:
                int timeLength = bytes.Length - 3;
                long units = 0;
                for (int i = timeLength - 1; i >= 0; i--)
                    units = (units << 8) | bytes[i];
                return Text(DateTime.MinValue.AddDays(Date3(bytes, timeLength)).AddTicks(units * (long)Math.Pow(10, 7 - Scale)));
            case 0xE7: case 0xEF: case 0x63: return Encoding.Unicode.GetString(bytes);
            case 0xA7: case 0xAF: case 0x23: return Encoding.Latin1.GetString(bytes);
            case 0x24: return new Guid(bytes).ToString();
            default: return bytes;
        }
    }

    private static int Date3(byte[] bytes, int offset) => bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16);

    private static string Text(DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    /// <summary>
    /// Every result column is described as INTN, FLTN of 8, DATETIMEN or nvarchar(max) sent in PLP
    /// chunks. SQL Server instead describes each column by its declared type and size, for example
    /// nvarchar(50) with a length of 100 bytes and not as max.
    /// </summary>
    public static TdsType Of(SqlType type)
    {
        switch (type)
        {
            case SqlType.Int: return new TdsType { Id = 0x26, Length = 4 };
            case SqlType.BigInt: return new TdsType { Id = 0x26, Length = 8 };
            case SqlType.Float: return new TdsType { Id = 0x6D, Length = 8 };
            case SqlType.DateTime: return new TdsType { Id = 0x6F, Length = 8 };
            default: return new TdsType { Id = 0xE7, Length = 0xFFFF };
        }
    }

    public void WriteTypeInfo(TdsWriter writer)
    {
        writer.Byte(Id);
        if (Id == 0xE7)
            writer.UInt16((ushort)Length).Bytes(TdsSession.Collation);
        else
            writer.Byte((byte)Length);
    }

    public void WriteValue(TdsWriter writer, object value)
    {
        if (Id == 0xE7)
        {
            if (value == null || value is DBNull)
            {
                writer.Int64(-1);
                return;
            }
            // Binary values leave as Base64 text in an nvarchar column, where SQL Server sends a
            // varbinary column with the raw bytes.
            byte[] bytes = Encoding.Unicode.GetBytes(value is byte[] raw ? Convert.ToBase64String(raw) : Convert.ToString(value, CultureInfo.InvariantCulture));
            writer.Int64(bytes.Length);
            if (bytes.Length > 0)
                writer.Int32(bytes.Length).Bytes(bytes);
            writer.Int32(0);
            return;
        }
        byte[] data = null;
        try
        {
            if (value != null && !(value is DBNull))
            {
                if (Id == 0x26 && Length == 4) data = BitConverter.GetBytes(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                else if (Id == 0x26) data = BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                else if (Id == 0x6D) data = BitConverter.GetBytes(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                else
                {
                    DateTime date = DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                    TimeSpan time = date - date.Date;
                    data = BitConverter.GetBytes((int)(date.Date - SqlEpoch).TotalDays).Concat(BitConverter.GetBytes((uint)Math.Round(time.TotalMilliseconds * 3 / 10))).ToArray();
                }
            }
        }
        catch (FormatException)
        {
        }
        if (data == null)
            writer.Byte(0);
        else
            writer.Byte((byte)data.Length).Bytes(data);
    }
}
