// Stand-in for SQL Server (the POS database), used here because no SQL Server can be had on this machine.
// TdsWriter builds the token stream of one TDS response ([MS-TDS] 2.2.7) in memory; the connection then splits it
// into packets of the negotiated size.
using System.Numerics;
using System.Text;

namespace CyviLia.Stubs.SqlServer;

/// <summary>
/// Builds one TDS response in memory. Each token writer appends to a shared BinaryWriter, and
/// ERROR, ENVCHANGE and LOGINACK bodies are first built in a nested writer so their length can
/// precede them. Room and BreakPacket lay the bytes out as the connection will cut them, so that
/// PLP lengths and chunks of long text or binary values stay inside one packet. PacketBreaks lists
/// the positions where the connection must start a new packet, and EndWithLastDone clears DONE_MORE
/// on the last DONE.
/// </summary>
internal sealed record Column(string Name, ColType Type);

internal sealed class TdsWriter
{
    public const ushort DoneMore = 0x1, DoneError = 0x2, DoneCount = 0x10, DoneAttn = 0x20;
    public const byte Done = 0xFD, DoneProc = 0xFE, DoneInProc = 0xFF;
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34]; // SQL_Latin1_General_CP1_CI_AS

    private readonly MemoryStream _stream = new();
    private readonly BinaryWriter _w;
    private readonly int _packetPayload;
    private long _lastDoneStatus = -1;
    private long _packetStart;

    /// <param name="packetPayload">The negotiated packet size less the 8-byte header.</param>
    public TdsWriter(int packetPayload = 4088)
    {
        _packetPayload = packetPayload;
        _w = new BinaryWriter(_stream);
    }

    /// <summary>The first error written, so a script run at schema creation can report it.</summary>
    public string? FirstError { get; private set; }

    public bool HasDone => _lastDoneStatus >= 0;

    /// <summary>Positions where the connection must start a new packet (ascending).</summary>
    public List<long> PacketBreaks { get; } = [];

    /// <summary>Bytes left in the current packet, laying packets out as the connection will: full packets of the
    /// payload size, a new one at each break.</summary>
    private int Room()
    {
        while (_stream.Position - _packetStart >= _packetPayload) _packetStart += _packetPayload;
        return (int)(_packetPayload - (_stream.Position - _packetStart));
    }

    private void BreakPacket()
    {
        _packetStart = _stream.Position;
        PacketBreaks.Add(_packetStart);
    }

    public byte[] ToArray() => _stream.ToArray();

    private void BVarChar(string s) { _w.Write((byte)s.Length); _w.Write(Encoding.Unicode.GetBytes(s)); }

    private void UsVarChar(string s) { _w.Write((ushort)s.Length); _w.Write(Encoding.Unicode.GetBytes(s)); }

    public void WriteDone(byte token, ushort status, ushort curCmd = 0, long count = 0)
    {
        _w.Write(token);
        _w.Flush();
        _lastDoneStatus = _stream.Position;
        _w.Write(status);
        _w.Write(curCmd);
        _w.Write(count);
    }

    /// <summary>Clears DONE_MORE on the last DONE written, so it ends the response.</summary>
    public void EndWithLastDone()
    {
        _w.Flush();
        var bytes = _stream.GetBuffer();
        bytes[_lastDoneStatus] &= unchecked((byte)~DoneMore);
    }

    public void WriteError(string message, int number = 50000, byte severity = 16)
    {
        FirstError ??= message;
        var body = new TdsWriter();
        body._w.Write(number);
        body._w.Write((byte)1);
        body._w.Write(severity);
        body.UsVarChar(message);
        body.BVarChar("SqlServerStandIn");
        body.BVarChar("");
        // The state is always 1 and the line number always 1, whereas SQL Server reports the real
        // state and line of the failing statement.
        body._w.Write(1);
        WriteToken(0xAA, body);
    }

    public void WriteEnvChange(byte type, string newValue, string oldValue)
    {
        var body = new TdsWriter();
        body._w.Write(type);
        body.BVarChar(newValue);
        body.BVarChar(oldValue);
        WriteToken(0xE3, body);
    }

    public void WriteEnvChange(byte type, byte[] newValue, byte[] oldValue)
    {
        var body = new TdsWriter();
        body._w.Write(type);
        body._w.Write((byte)newValue.Length);
        body._w.Write(newValue);
        body._w.Write((byte)oldValue.Length);
        body._w.Write(oldValue);
        WriteToken(0xE3, body);
    }

    public void WriteLoginAck()
    {
        var body = new TdsWriter();
        body._w.Write((byte)1);
        body._w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 }); // TDS 7.4
        body.BVarChar("Microsoft SQL Server");
        // The program name and version are fixed here, whereas SQL Server reports its own build.
        body._w.Write(new byte[] { 16, 0, 0x07, 0xD0 });      // 16.0.2000
        WriteToken(0xAD, body);
    }

    public void WriteReturnStatus(int value) { _w.Write((byte)0x79); _w.Write(value); }

    private void WriteToken(byte token, TdsWriter body)
    {
        var bytes = body.ToArray();
        _w.Write(token);
        _w.Write((ushort)bytes.Length);
        _w.Write(bytes);
    }

    public void WriteResultSet(IReadOnlyList<Column> columns, IEnumerable<object?[]> rows)
    {
        _w.Write((byte)0x81);
        _w.Write((ushort)columns.Count);
        foreach (var c in columns)
        {
            _w.Write(0);             // user type
            _w.Write((ushort)0x0009); // nullable, updatable unknown
            WriteTypeInfo(c.Type);
            BVarChar(c.Name.Length > 128 ? c.Name[..128] : c.Name);
        }
        foreach (var row in rows)
        {
            _w.Write((byte)0xD1);
            for (var i = 0; i < columns.Count; i++) WriteValue(columns[i].Type, row[i]);
        }
    }

    private void WriteTypeInfo(ColType t)
    {
        switch (t.Kind)
        {
            case ColKind.Int: _w.Write((byte)0x26); _w.Write((byte)t.Size); break;
            case ColKind.Bit: _w.Write((byte)0x68); _w.Write((byte)1); break;
            // The length is always 17 whatever the precision, whereas SQL Server sizes DECIMALN at
            // 5, 9, 13 or 17 bytes according to precision.
            case ColKind.Decimal: _w.Write((byte)0x6A); _w.Write((byte)17); _w.Write(t.Precision); _w.Write(t.Scale); break;
            case ColKind.Float: _w.Write((byte)0x6D); _w.Write((byte)t.Size); break;
            case ColKind.Text: _w.Write((byte)0xE7); _w.Write((ushort)(t.Size < 0 ? 0xFFFF : t.Size * 2)); _w.Write(Collation); break;
            case ColKind.DateTime: _w.Write((byte)0x6F); _w.Write((byte)8); break;
            case ColKind.DateTime2: _w.Write((byte)0x2A); _w.Write((byte)7); break;
            case ColKind.Date: _w.Write((byte)0x28); break;
            case ColKind.Binary: _w.Write((byte)0xA5); _w.Write((ushort)(t.Size < 0 ? 0xFFFF : t.Size)); break;
            case ColKind.Guid: _w.Write((byte)0x24); _w.Write((byte)16); break;
        }
    }

    private void WriteValue(ColType t, object? v)
    {
        if (t.Kind is ColKind.Text or ColKind.Binary)
        {
            var bytes = v is null ? null : v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
            if (t.Size >= 0) { _w.Write((ushort)(bytes?.Length ?? 0xFFFF)); if (bytes != null) _w.Write(bytes); return; }
            if (bytes is null) { _w.Write(ulong.MaxValue); return; }
            // Each PLP length and chunk stays inside one packet, as SQL Server sends them: SqlClient 7.1.2 misreads a chunk
            // that a packet boundary cuts (ArgumentOutOfRangeException, depending on socket read timing).
            if (Room() < 14) BreakPacket();
            _w.Write((ulong)bytes.Length);
            for (var offset = 0; offset < bytes.Length;)
            {
                if (Room() < 6) BreakPacket();
                var n = Math.Min(bytes.Length - offset, (Room() - 4) & ~1);
                _w.Write(n);
                _w.Write(bytes, offset, n);
                offset += n;
            }
            if (Room() < 4) BreakPacket();
            _w.Write(0);
            return;
        }
        if (v is null) { _w.Write((byte)0); return; }
        switch (t.Kind)
        {
            case ColKind.Int:
                _w.Write((byte)t.Size);
                _w.Write(BitConverter.GetBytes((long)v), 0, t.Size);
                break;
            case ColKind.Bit: _w.Write((byte)1); _w.Write((bool)v ? (byte)1 : (byte)0); break;
            case ColKind.Decimal:
                var d = (decimal)v;
                var bits = decimal.GetBits(d);
                var magnitude = (new BigInteger((uint)bits[2]) << 64 | new BigInteger((uint)bits[1]) << 32 | (uint)bits[0])
                    * BigInteger.Pow(10, t.Scale - ((bits[3] >> 16) & 0xFF));
                var digits = new byte[16];
                magnitude.TryWriteBytes(digits, out _, isUnsigned: true);
                _w.Write((byte)17);
                _w.Write(d < 0 ? (byte)0 : (byte)1);
                _w.Write(digits);
                break;
            case ColKind.Float:
                if (t.Size == 4) { _w.Write((byte)4); _w.Write((float)(double)v); }
                else { _w.Write((byte)8); _w.Write((double)v); }
                break;
            case ColKind.DateTime:
                var dt = (DateTime)v;
                var days = (dt.Date - new DateTime(1900, 1, 1)).Days;
                var ticks = (long)Math.Round(dt.TimeOfDay.Ticks / 10000.0 * 0.3);
                if (ticks >= 25920000) { days++; ticks -= 25920000; }
                _w.Write((byte)8); _w.Write(days); _w.Write((int)ticks);
                break;
            case ColKind.DateTime2:
                var dt2 = (DateTime)v;
                _w.Write((byte)8);
                _w.Write(BitConverter.GetBytes(dt2.TimeOfDay.Ticks), 0, 5);
                _w.Write(BitConverter.GetBytes((dt2.Date - DateTime.MinValue).Days), 0, 3);
                break;
            case ColKind.Date:
                _w.Write((byte)3);
                _w.Write(BitConverter.GetBytes((((DateTime)v).Date - DateTime.MinValue).Days), 0, 3);
                break;
            case ColKind.Guid: _w.Write((byte)16); _w.Write(((Guid)v).ToByteArray()); break;
        }
    }
}
