// Stand-in for Microsoft SQL Server: one client connection, spoken in TDS 7.4 (MS-TDS).
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public class TdsSession
{
    const int PacketSize = 4096;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General_CI_AS
    /// <summary>
    /// SPIDs here start at 52 and only rise, one per session for the life of the process. SQL
    /// Server assigns session ids itself and reuses them.
    /// </summary>
    static int _nextSpid = 51;
    readonly TcpClient _client;
    readonly Stream _stream;
    readonly Engine _engine;
    readonly int _spid = Interlocked.Increment(ref _nextSpid);
    string _catalog = "master";
    byte _packetId;

    public TdsSession(TcpClient client, Engine engine)
    {
        _client = client;
        _stream = client.GetStream();
        _engine = engine;
    }

    public void Run()
    {
        try
        {
            while (true)
            {
                byte type;
                byte[] message = ReadMessage(out type);
                if (message == null) break;
                switch (type)
                {
                    case 0x12: Send(PreloginReply()); break;
                    case 0x10: Send(Login(message)); break;
                    case 0x01: Send(Results(_engine.Execute(_catalog, Encoding.Unicode.GetString(message, SkipHeaders(message), message.Length - SkipHeaders(message)), null), false)); break;
                    case 0x03: Send(Rpc(message)); break;
                    case 0x06: Send(Done(0xFD, 0x0020, 0)); break; // attention: the batch already ran
                    default: Send(Done(0xFD, 0, 0)); break;
                }
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
        finally { _client.Close(); }
    }

    // Reassembles one message from its packets; the reset-connection status bit needs nothing here.
    byte[] ReadMessage(out byte type)
    {
        var message = new MemoryStream();
        type = 0;
        byte[] header = new byte[8];
        while (true)
        {
            if (!ReadExactly(header)) return null;
            type = header[0];
            int length = (header[2] << 8) | header[3];
            byte[] body = new byte[length - 8];
            if (!ReadExactly(body)) return null;
            message.Write(body);
            if ((header[1] & 0x01) != 0) return message.ToArray();
        }
    }

    bool ReadExactly(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = _stream.Read(buffer, read, buffer.Length - read);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    void Send(byte[] message)
    {
        int offset = 0;
        do
        {
            // Packets are always cut at 4096 bytes. SQL Server instead settles on a packet size
            // from the one the client asks for in LOGIN7 and reports it back.
            int size = Math.Min(PacketSize - 8, message.Length - offset);
            bool last = offset + size == message.Length;
            byte[] packet = new byte[size + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(last ? 0x01 : 0x00);
            packet[2] = (byte)((size + 8) >> 8);
            packet[3] = (byte)(size + 8);
            packet[4] = (byte)(_spid >> 8);
            packet[5] = (byte)_spid;
            packet[6] = ++_packetId;
            Array.Copy(message, offset, packet, 8, size);
            _stream.Write(packet);
            offset += size;
        } while (offset < message.Length);
        _stream.Flush();
    }

    static int SkipHeaders(byte[] message)
    {
        // ALL_HEADERS: its total length comes first and counts itself.
        return message.Length >= 4 ? BitConverter.ToInt32(message, 0) : 0;
    }

    static byte[] PreloginReply()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT (instance ok), THREADID, MARS (off).
        var w = new BinaryWriter(new MemoryStream());
        byte[][] options = { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[0], new byte[] { 0x00 } };
        int offset = options.Length * 5 + 1;
        for (int i = 0; i < options.Length; i++)
        {
            w.Write((byte)i);
            w.Write((byte)(offset >> 8)); w.Write((byte)offset);
            w.Write((byte)(options[i].Length >> 8)); w.Write((byte)options[i].Length);
            offset += options[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (byte[] option in options) w.Write(option);
        return ((MemoryStream)w.BaseStream).ToArray();
    }

    // LOGIN7: any user and password; the catalog it names is the one this session uses.
    byte[] Login(byte[] login)
    {
        int offset = BitConverter.ToUInt16(login, 68), length = BitConverter.ToUInt16(login, 70);
        if (length > 0) _catalog = Encoding.Unicode.GetString(login, offset, length * 2);
        var w = new TokenWriter();
        w.EnvChange(1, _catalog, "master");
        w.Byte(0xE3); w.UShort(1 + 1 + Collation.Length + 1); w.Byte(7); w.Byte((byte)Collation.Length); w.Bytes(Collation); w.Byte(0);
        var ack = new TokenWriter();
        // The LOGINACK always carries the same fixed TDS and server version bytes, whatever the
        // client sent. SQL Server answers with the TDS version it agrees to and its own build.
        ack.Byte(1); ack.Bytes(new byte[] { 0x74, 0, 0, 0x04 }); ack.BVarChar("Microsoft SQL Server"); ack.Bytes(new byte[] { 15, 0, 0x07, 0xD0 });
        byte[] body = ack.ToArray();
        w.Byte(0xAD); w.UShort(body.Length); w.Bytes(body);
        // Only the database and collation changes go out before LOGINACK. SQL Server also sends
        // language and packet-size changes and informational messages.
        w.Bytes(Done(0xFD, 0, 0));
        return w.ToArray();
    }

    // RPC: sp_executesql with its statement, its parameter declarations and the values.
    byte[] Rpc(byte[] message)
    {
        var r = new BinaryReader(new MemoryStream(message));
        r.BaseStream.Position = SkipHeaders(message);
        ushort nameLength = r.ReadUInt16();
        // The procedure's name or id is read and dropped, so every RPC runs as sp_executesql, and
        // the declarations in the second value are never checked against the values. SQL Server
        // runs whichever procedure the request names and rejects undeclared parameters.
        if (nameLength == 0xFFFF) r.ReadUInt16();
        else r.ReadBytes(nameLength * 2);
        r.ReadUInt16();
        var values = new List<KeyValuePair<string, object>>();
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte();
            values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
        }
        var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        for (int i = 2; i < values.Count; i++) parameters[values[i].Key] = values[i].Value;
        return Results(_engine.Execute(_catalog, (string)values[0].Value, parameters), true);
    }

    static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        switch (type)
        {
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                {
                    ushort max = r.ReadUInt16();
                    bool text = type != 0xA5 && type != 0xAD;
                    if (text) r.ReadBytes(5);
                    byte[] data;
                    if (max == 0xFFFF) data = ReadPlp(r);
                    else { ushort length = r.ReadUInt16(); data = length == 0xFFFF ? null : r.ReadBytes(length); }
                    if (data == null || !text) return data;
                    return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
                }
            case 0x63: case 0x23: case 0x22:
                {
                    r.ReadInt32();
                    if (type != 0x22) r.ReadBytes(5);
                    int length = r.ReadInt32();
                    if (length < 0) return null;
                    byte[] data = r.ReadBytes(length);
                    return type == 0x63 ? Encoding.Unicode.GetString(data) : type == 0x23 ? Encoding.Latin1.GetString(data) : data;
                }
            case 0x26: case 0x68: case 0x6D: case 0x24: case 0x6F:
                {
                    r.ReadByte();
                    int length = r.ReadByte();
                    if (length == 0) return null;
                    byte[] data = r.ReadBytes(length);
                    switch (type)
                    {
                        case 0x26: return length == 1 ? data[0] : length == 2 ? BitConverter.ToInt16(data) : length == 4 ? BitConverter.ToInt32(data) : BitConverter.ToInt64(data);
                        case 0x68: return data[0] != 0 ? 1L : 0L;
                        case 0x6D: return length == 4 ? BitConverter.ToSingle(data) : BitConverter.ToDouble(data);
                        case 0x24: return new Guid(data).ToString();
                        default:
                            return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, 0))
                                .AddMilliseconds(BitConverter.ToUInt32(data, 4) * 10 / 3.0).ToString("yyyy-MM-dd HH:mm:ss.fff");
                    }
                }
            default:
                throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
        }
    }

    static byte[] ReadPlp(BinaryReader r)
    {
        ulong total = r.ReadUInt64();
        if (total == ulong.MaxValue) return null;
        var data = new MemoryStream();
        for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32()) data.Write(r.ReadBytes((int)chunk));
        return data.ToArray();
    }

    // Each statement's result set or row count, an ERROR token where one failed, then the final DONE.
    static byte[] Results(List<Engine.Output> outputs, bool rpc)
    {
        var w = new TokenWriter();
        byte done = rpc ? (byte)0xFF : (byte)0xFD;
        bool failed = false;
        foreach (Engine.Output output in outputs)
        {
            if (output.Error != null)
            {
                failed = true;
                var e = new TokenWriter();
                e.Int(output.ErrorNumber); e.Byte(1); e.Byte(16); e.UsVarChar(output.Error); e.BVarChar("STANDIN"); e.BVarChar(""); e.Int(1);
                byte[] body = e.ToArray();
                w.Byte(0xAA); w.UShort(body.Length); w.Bytes(body);
                w.Bytes(Done(done, 0x0003, 0));
                continue;
            }
            if (output.Columns != null) w.ResultSet(output.Columns, output.Rows);
            w.Bytes(Done(done, 0x0011, output.RowCount));
        }
        if (rpc) { w.Byte(0x79); w.Int(failed ? 1 : 0); }
        w.Bytes(Done(rpc ? (byte)0xFE : (byte)0xFD, (ushort)(failed ? 0x0002 : 0), 0));
        return w.ToArray();
    }

    static byte[] Done(byte token, ushort status, long rows)
    {
        var w = new TokenWriter();
        w.Byte(token); w.UShort(status); w.UShort(0); w.Long(rows);
        return w.ToArray();
    }

    class TokenWriter
    {
        readonly MemoryStream _m = new MemoryStream();
        public void Byte(byte b) => _m.WriteByte(b);
        public void Bytes(byte[] b) => _m.Write(b);
        public void UShort(int v) => _m.Write(BitConverter.GetBytes((ushort)v));
        public void Int(int v) => _m.Write(BitConverter.GetBytes(v));
        public void Long(long v) => _m.Write(BitConverter.GetBytes(v));
        public void BVarChar(string s) { Byte((byte)s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public byte[] ToArray() => _m.ToArray();

        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Byte(0xE3); UShort(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2);
            Byte(type); BVarChar(newValue); BVarChar(oldValue);
        }

        // COLMETADATA and ROW tokens; strings and binaries over 4000 characters or 8000 bytes go as (MAX).
        public void ResultSet(List<Engine.Column> columns, List<object[]> rows)
        {
            Byte(0x81); UShort(columns.Count);
            foreach (Engine.Column c in columns)
            {
                // Every column is marked nullable with user type 0. SQL Server reports each
                // column's real nullability.
                Int(0); UShort(0x0001);
                switch (c.Type)
                {
                    case Engine.SqlType.Bit: Byte(0x68); Byte(1); break;
                    case Engine.SqlType.Int: Byte(0x26); Byte(4); break;
                    case Engine.SqlType.BigInt: Byte(0x26); Byte(8); break;
                    case Engine.SqlType.Float: Byte(0x6D); Byte(8); break;
                    case Engine.SqlType.NVarChar: Byte(0xE7); UShort(c.Max ? 0xFFFF : 8000); Bytes(Collation); break;
                    case Engine.SqlType.VarBinary: Byte(0xA5); UShort(c.Max ? 0xFFFF : 8000); break;
                }
                BVarChar(c.Name.Length > 128 ? c.Name.Substring(0, 128) : c.Name);
            }
            foreach (object[] row in rows)
            {
                Byte(0xD1);
                for (int i = 0; i < columns.Count; i++) Value(columns[i], row[i]);
            }
        }

        void Value(Engine.Column c, object v)
        {
            switch (c.Type)
            {
                case Engine.SqlType.Bit: if (v == null) Byte(0); else { Byte(1); Byte((bool)v ? (byte)1 : (byte)0); } break;
                case Engine.SqlType.Int: if (v == null) Byte(0); else { Byte(4); Int(Convert.ToInt32(v)); } break;
                case Engine.SqlType.BigInt: if (v == null) Byte(0); else { Byte(8); Long(Convert.ToInt64(v)); } break;
                case Engine.SqlType.Float: if (v == null) Byte(0); else { Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v))); } break;
                default:
                    byte[] data = v == null ? null : v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
                    if (!c.Max) { if (data == null) UShort(0xFFFF); else { UShort(data.Length); Bytes(data); } }
                    else if (data == null) Long(-1);
                    else { Long(data.Length); if (data.Length > 0) { Int(data.Length); Bytes(data); } Int(0); }
                    break;
            }
        }
    }
}
