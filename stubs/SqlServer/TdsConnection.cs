// Stand-in for SQL Server (the POS database), used here because no SQL Server can be had on this machine.
// TdsConnection serves one SqlClient connection over TDS 7.4 without encryption ([MS-TDS]): PRELOGIN, LOGIN7, SQL
// batches, RPC sp_executesql, transaction manager requests, ATTENTION and RESETCONNECTION. A reader thread takes the
// client's messages (so an ATTENTION can interrupt a running statement); an executor thread answers them in order.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using Microsoft.Data.Sqlite;

namespace CyviLia.Stubs.SqlServer;

internal sealed class TdsConnection(Socket socket, string databaseFile)
{
    private const byte SqlBatch = 1, Rpc = 3, Reply = 4, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18;
    private static int s_lastSpid = 50;

    private readonly NetworkStream _stream = new(socket, ownsSocket: true);
    private readonly BlockingCollection<(byte Type, byte Status, byte[] Data)> _queue = new();
    private readonly object _gate = new();
    private readonly ushort _spid = (ushort)Interlocked.Increment(ref s_lastSpid);
    private int _packetSize = 4096;
    private byte _packetId;
    private bool _executing, _attention;
    private SqliteSession? _session;

    public void Close() { try { socket.Close(); } catch (ObjectDisposedException) { } }

    /// <summary>The reader thread: handshake, then messages into the queue until the client goes away.</summary>
    public void Run()
    {
        Thread? executor = null;
        try
        {
            if (ReadMessage() is not { Type: PreLogin }) return;
            Send(Reply, PreLoginReply());
            if (ReadMessage() is not { Type: Login7 } login) return;
            try
            {
                _session = new SqliteSession(databaseFile);
            }
            catch (Exception ex) when (ex is SqliteException or StandInException)
            {
                var refusal = new TdsWriter();
                refusal.WriteError($"The SQL Server stand-in cannot open {databaseFile}: {ex.Message}", 4060);
                refusal.WriteDone(TdsWriter.Done, TdsWriter.DoneError);
                Send(Reply, refusal);
                return;
            }
            Send(Reply, LoginReply(login.Data));
            executor = new Thread(ExecuteLoop) { IsBackground = true, Name = "TDS executor " + _spid };
            executor.Start();
            while (ReadMessage() is { } message)
            {
                lock (_gate)
                {
                    if (message.Type == Attention && _executing)
                    {
                        _attention = true;
                        _session.Interrupt();
                        continue;
                    }
                }
                _queue.Add(message);
            }
        }
        catch (Exception ex)
        {
            if (ex is not (IOException or SocketException or ObjectDisposedException)) Console.Error.WriteLine("SQL Server stand-in: " + ex);
        }
        finally
        {
            _queue.CompleteAdding();
            if (executor is null) _session?.Dispose();
            Close();
        }
    }

    private void ExecuteLoop()
    {
        var session = _session!;
        try
        {
            foreach (var (type, status, data) in _queue.GetConsumingEnumerable())
            {
                var w = new TdsWriter(_packetSize - 8);
                if (type == Attention)
                {
                    w.WriteDone(TdsWriter.Done, TdsWriter.DoneAttn);
                    Send(Reply, w);
                    continue;
                }
                if ((status & 0x18) != 0)
                {
                    session.Reset(keepTransaction: (status & 0x10) != 0);
                    w.WriteEnvChange(18, [], []);
                }
                lock (_gate) _executing = true;
                try
                {
                    Handle(type, data, w);
                }
                catch (Exception ex) when (ex is not (IOException or SocketException or ObjectDisposedException))
                {
                    w = new TdsWriter(_packetSize - 8);
                    w.WriteError("The SQL Server stand-in failed: " + ex.Message);
                    w.WriteDone(type == Rpc ? TdsWriter.DoneProc : TdsWriter.Done, TdsWriter.DoneError);
                }
                bool attention;
                lock (_gate) (attention, _executing, _attention) = (_attention, false, false);
                if (attention)
                {
                    w = new TdsWriter(_packetSize - 8);
                    session.CheckTransactionLost(w);
                    w.WriteDone(TdsWriter.Done, TdsWriter.DoneAttn);
                }
                Send(Reply, w);
            }
        }
        catch (Exception ex)
        {
            if (ex is not (IOException or SocketException or ObjectDisposedException)) Console.Error.WriteLine("SQL Server stand-in: " + ex);
        }
        finally
        {
            session.Dispose();
            Close();
        }
    }

    private void Handle(byte type, byte[] data, TdsWriter w)
    {
        var r = new Reader(data);
        var rpc = type == Rpc;
        try
        {
            // The ALL_HEADERS block, including any transaction descriptor it carries, is skipped
            // unread. The request runs in this connection's session state rather than in the
            // transaction the descriptor names, which SQL Server would use.
            if (type is SqlBatch or Rpc or TransactionManager) r.Pos = (int)r.U32(); // skip ALL_HEADERS
            switch (type)
            {
                case SqlBatch:
                    _session!.RunBatch(Encoding.Unicode.GetString(data, r.Pos, data.Length - r.Pos), SqliteSession.NoParameters, w, false, AttentionSeen);
                    return;
                case TransactionManager:
                    var request = r.U16();
                    var beginNew = false;
                    if (request is 7 or 8) { r.Skip(r.U8() * 2); beginNew = r.Pos < data.Length && (r.U8() & 1) != 0; }
                    _session!.RunTransactionRequest(request, beginNew, w);
                    return;
                case Rpc:
                    var nameLength = r.U16();
                    var procedure = nameLength == 0xFFFF ? r.U16().ToString() : r.Chars(nameLength);
                    if (procedure is not ("10" or "sp_executesql"))
                        throw TSqlTranslator.Unsupported($"the RPC call {procedure} (only sp_executesql)");
                    r.U16(); // option flags
                    string? statement = null;
                    var parameters = new Dictionary<string, object?>();
                    for (var index = 0; r.Pos < data.Length; index++)
                    {
                        // SQL Server accepts several RPC calls in one request. Here the separator
                        // between calls ends the request with an error.
                        if (data[r.Pos] is 0xFF or 0x80) throw TSqlTranslator.Unsupported("several RPC calls in one request");
                        var name = r.Chars(r.U8()).ToLowerInvariant();
                        r.U8(); // status flags
                        var value = r.Value();
                        // The second parameter, the @params declaration, is read and discarded.
                        // Parameter names and types are therefore not checked against it, as
                        // sp_executesql does in SQL Server.
                        if (index == 0) statement = value as string;
                        else if (index > 1) parameters[name] = value;
                    }
                    _session!.RunBatch(statement ?? "", parameters, w, true, AttentionSeen);
                    return;
                default:
                    throw TSqlTranslator.Unsupported($"TDS message type {type}");
            }
        }
        catch (StandInException ex)
        {
            w.WriteError(ex.Message);
            w.WriteDone(rpc ? TdsWriter.DoneProc : TdsWriter.Done, TdsWriter.DoneError);
        }
    }

    private bool AttentionSeen() { lock (_gate) return _attention; }

    private static byte[] PreLoginReply()
    {
        // VERSION, ENCRYPTION (ENCRYPT_NOT_SUP: no TLS at all), INSTOPT, THREADID, MARS, terminator; then their data.
        byte[] header = [0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF];
        return [.. header, 16, 0, 0x07, 0xD0, 0, 0, 2, 0, 0];
    }

    private byte[] LoginReply(byte[] login)
    {
        var requested = (int)BinaryPrimitives.ReadUInt32LittleEndian(login.AsSpan(8));
        var databaseOffset = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(68));
        var databaseLength = BinaryPrimitives.ReadUInt16LittleEndian(login.AsSpan(70));
        var database = databaseLength == 0 ? "SambaPOS5" : Encoding.Unicode.GetString(login, databaseOffset, databaseLength * 2);
        var w = new TdsWriter();
        w.WriteEnvChange(1, database, "master");
        w.WriteEnvChange(7, TdsWriter.Collation, []);
        w.WriteEnvChange(2, "us_english", "");
        w.WriteLoginAck();
        var size = requested == 0 ? 4096 : Math.Clamp(requested, 512, 32767);
        w.WriteEnvChange(4, size.ToString(), "4096");
        w.WriteDone(TdsWriter.Done, 0);
        var reply = w.ToArray();
        _packetSize = size; // the reply itself is far smaller than the packet size in force before it
        return reply;
    }

    private (byte Type, byte Status, byte[] Data)? ReadMessage()
    {
        var data = new MemoryStream();
        var header = new byte[8];
        byte type = 0, status = 0;
        for (var first = true; ; first = false)
        {
            if (!ReadExactly(header)) return null;
            if (first) (type, status) = (header[0], header[1]);
            var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            if (!ReadExactly(body)) return null;
            data.Write(body);
            if ((header[1] & 1) != 0) return (type, status, data.ToArray());
        }
    }

    private bool ReadExactly(byte[] buffer)
    {
        try { _stream.ReadExactly(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }

    private void Send(byte type, TdsWriter w) => Send(type, w.ToArray(), w.PacketBreaks);

    private void Send(byte type, byte[] payload, List<long>? breaks = null)
    {
        var max = _packetSize - 8;
        var offset = 0;
        var next = 0;
        do
        {
            while (breaks != null && next < breaks.Count && breaks[next] <= offset) next++;
            var n = Math.Min(max, payload.Length - offset);
            if (breaks != null && next < breaks.Count && breaks[next] < offset + n) n = (int)breaks[next] - offset;
            var packet = new byte[n + 8];
            packet[0] = type;
            packet[1] = (byte)(offset + n >= payload.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(n + 8));
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(4), _spid);
            packet[6] = ++_packetId;
            payload.AsSpan(offset, n).CopyTo(packet.AsSpan(8));
            _stream.Write(packet);
            offset += n;
        } while (offset < payload.Length);
    }

    /// <summary>Reads RPC parameters: TYPE_INFO and value ([MS-TDS] 2.2.5), converted to SQLite storage forms.</summary>
    private sealed class Reader(byte[] data)
    {
        private static readonly Encoding Ansi = CodePagesEncoding();

        public int Pos;

        private static Encoding CodePagesEncoding()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252);
        }

        public byte U8() => data[Pos++];
        public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(Pos)); Pos += 2; return v; }
        public uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(Pos)); Pos += 4; return v; }
        public ulong U64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(Pos)); Pos += 8; return v; }
        public void Skip(int n) => Pos += n;
        public byte[] Bytes(int n) { var v = data.AsSpan(Pos, n).ToArray(); Pos += n; return v; }
        public string Chars(int n) { var v = Encoding.Unicode.GetString(data, Pos, n * 2); Pos += n * 2; return v; }

        private ulong Unsigned(int n) { ulong v = 0; for (var i = 0; i < n; i++) v |= (ulong)data[Pos + i] << (8 * i); Pos += n; return v; }

        public object? Value()
        {
            var type = U8();
            switch (type)
            {
                case 0x26: // INTN
                    U8();
                    var intLength = U8();
                    return intLength switch { 0 => null, 1 => (long)U8(), 2 => (long)(short)U16(), 4 => (long)(int)U32(), _ => (long)U64() };
                case 0x68: // BITN
                    U8();
                    return U8() == 0 ? null : U8() != 0 ? 1L : 0L;
                case 0x6A or 0x6C: // DECIMALN, NUMERICN
                    U8();
                    U8();
                    var scale = U8();
                    var decimalLength = U8();
                    if (decimalLength == 0) return null;
                    var positive = U8() == 1;
                    var magnitude = new BigInteger(Bytes(decimalLength - 1), isUnsigned: true);
                    var value = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
                    // Decimal values here, like money values below, are passed to SQLite as
                    // double, so digits beyond double precision are lost. SQL Server keeps decimal
                    // and money exact.
                    return (double)(positive ? value : -value);
                case 0x6D: // FLTN
                    U8();
                    var floatLength = U8();
                    return floatLength switch { 0 => null, 4 => (double)BitConverter.UInt32BitsToSingle(U32()), _ => BitConverter.UInt64BitsToDouble(U64()) };
                case 0x6E: // MONEYN
                    U8();
                    var moneyLength = U8();
                    if (moneyLength == 0) return null;
                    var money = moneyLength == 4 ? (int)U32() : (long)U32() << 32 | U32();
                    return (double)(money / 10000m);
                case 0x6F: // DATETIMEN
                    U8();
                    var dateLength = U8();
                    if (dateLength == 0) return null;
                    var start = new DateTime(1900, 1, 1);
                    if (dateLength == 4) return StoredValues.Store(start.AddDays(U16()).AddMinutes(U16()));
                    var days = (int)U32();
                    return StoredValues.Store(start.AddDays(days).AddTicks((long)Math.Round(U32() * 100000.0 / 3)));
                case 0x24: // GUIDTYPE
                    U8();
                    return U8() == 0 ? null : new Guid(Bytes(16)).ToString("D").ToUpperInvariant();
                case 0x28: // DATEN
                    return U8() == 0 ? null : StoredValues.Store(DateTime.MinValue.AddDays(Unsigned(3)));
                case 0x29 or 0x2A: // TIMEN, DATETIME2N
                    var timeScale = U8();
                    var length = U8();
                    if (length == 0) return null;
                    var time = TimeSpan.FromTicks((long)Unsigned(length - (type == 0x2A ? 3 : 0)) * (long)Math.Pow(10, 7 - timeScale));
                    // A time value is rendered only to milliseconds, because the format drops
                    // further digits. SQL Server's time type keeps up to seven fractional digits.
                    return type == 0x29 ? time.ToString(@"hh\:mm\:ss\.fff") : StoredValues.Store(DateTime.MinValue.AddDays(Unsigned(3)) + time);
                case 0xE7 or 0xEF or 0xA7 or 0xAF or 0xA5 or 0xAD: // (N)(VAR)CHAR, (VAR)BINARY incl. PLP (max)
                    var maxLength = U16();
                    if (type is not (0xA5 or 0xAD)) Skip(5);
                    byte[]? bytes;
                    if (maxLength == 0xFFFF)
                    {
                        if (U64() == ulong.MaxValue) return null;
                        var chunks = new MemoryStream();
                        for (uint chunk; (chunk = U32()) != 0;) chunks.Write(Bytes((int)chunk));
                        bytes = chunks.ToArray();
                    }
                    else
                    {
                        var n = U16();
                        bytes = n == 0xFFFF ? null : Bytes(n);
                    }
                    return Decode(type, bytes);
                case 0x63 or 0x23 or 0x22: // NTEXT, TEXT, IMAGE
                    U32();
                    if (type != 0x22) Skip(5);
                    var textLength = (int)U32();
                    return Decode(type, textLength == -1 ? null : Bytes(textLength));
                default:
                    throw TSqlTranslator.Unsupported($"parameters of TDS type 0x{type:X2}");
            }
        }

        private static object? Decode(byte type, byte[]? bytes) => bytes is null ? null : type switch
        {
            0xE7 or 0xEF or 0x63 => Encoding.Unicode.GetString(bytes),
            0xA7 or 0xAF or 0x23 => Ansi.GetString(bytes),
            _ => bytes,
        };
    }
}
