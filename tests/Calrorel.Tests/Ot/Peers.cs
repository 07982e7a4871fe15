using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TalroTix.Station;

namespace Calrorel.Tests.Ot;

/// <summary>A TCP peer on loopback that answers each client with <see cref="Serve"/> until disposed; Stop and Start take it down and bring it back on the same port.</summary>
public abstract class LoopbackPeer : IDisposable
{
    private TcpListener? _listener;
    private CancellationTokenSource _cts = new();
    private readonly List<TcpClient> _clients = new();

    public int Port { get; private set; }

    protected LoopbackPeer() => Start();

    public void Start()
    {
        _cts = new CancellationTokenSource();
        _listener = new TcpListener(IPAddress.Loopback, Port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        var token = _cts.Token;
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(token); }
                catch { return; }
                lock (_clients) _clients.Add(client);
                _ = Task.Run(async () =>
                {
                    try { await Serve(client.GetStream(), token); }
                    catch { }
                    finally { client.Dispose(); }
                });
            }
        });
    }

    public virtual void Stop()
    {
        _cts.Cancel();
        _listener?.Stop();
        lock (_clients)
        {
            foreach (var client in _clients) client.Dispose();
            _clients.Clear();
        }
    }

    protected abstract Task Serve(NetworkStream stream, CancellationToken token);

    protected static async Task<byte[]> ReadAsync(NetworkStream stream, int count, CancellationToken token)
    {
        var buffer = new byte[count];
        await stream.ReadExactlyAsync(buffer, token);
        return buffer;
    }

    public void Dispose() => Stop();
}

/// <summary>Modbus TCP server: holding registers (FC 3, 6, 16) of unit 1.</summary>
public sealed class ModbusPeer : LoopbackPeer
{
    public readonly ushort[] Registers = new ushort[1000];

    protected override async Task Serve(NetworkStream stream, CancellationToken token)
    {
        while (true)
        {
            var header = await ReadAsync(stream, 7, token);
            var pdu = await ReadAsync(stream, BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)) - 1, token);
            var address = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1));
            var count = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3));
            byte[] reply;
            switch (pdu[0])
            {
                case 3:
                    reply = new byte[2 + count * 2];
                    reply[1] = (byte)(count * 2);
                    lock (Registers)
                        for (var i = 0; i < count; i++)
                            BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2 + i * 2), Registers[address + i]);
                    break;
                case 6:
                    lock (Registers) Registers[address] = count;
                    reply = pdu[..5];
                    break;
                case 16:
                    lock (Registers)
                        for (var i = 0; i < count; i++)
                            Registers[address + i] = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(6 + i * 2));
                    reply = pdu[..5];
                    break;
                default:
                    reply = new byte[] { 0, 1 };
                    break;
            }
            reply[0] = pdu[0];
            var frame = new byte[7 + reply.Length];
            header.AsSpan(0, 4).CopyTo(frame);
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), (ushort)(reply.Length + 1));
            frame[6] = header[6];
            reply.CopyTo(frame, 7);
            await stream.WriteAsync(frame, token);
        }
    }
}

/// <summary>
/// OMRON FINS/TCP server (and FINS/UDP after StartUdp): node address exchange, memory area read
/// (0101) and write (0102) of the CIO, WR, HR, AR and DM word areas and their bits; other areas
/// answer end code 0x1101.
/// </summary>
public sealed class FinsPeer : LoopbackPeer
{
    public readonly ConcurrentDictionary<(byte Area, int Word), ushort> Words = new();
    private UdpClient? _udp;

    protected override async Task Serve(NetworkStream stream, CancellationToken token)
    {
        while (true)
        {
            var header = await ReadAsync(stream, 16, token);
            var data = await ReadAsync(stream, (int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4)) - 8, token);
            var command = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(8));
            byte[] reply;
            if (command == 0)
            {
                reply = new byte[8];
                BinaryPrimitives.WriteUInt32BigEndian(reply, 10);
                BinaryPrimitives.WriteUInt32BigEndian(reply.AsSpan(4), 1);
                await SendAsync(stream, 1, reply, token);
                continue;
            }

            await SendAsync(stream, 2, Answer(data), token);
        }
    }

    /// <summary>Answers one FINS command frame.</summary>
    private byte[] Answer(byte[] data)
    {
        var response = new List<byte> { 0xC0, 0, 2, 0, data[7], 0, 0, data[4], 0, data[9], data[10], data[11] };
        var body = data[12..];
        var areaCode = body.Length > 0 ? body[0] : (byte)0;
        var wordArea = areaCode < 0x80 ? (byte)(areaCode + 0x80) : areaCode;
        var isBit = areaCode < 0x80;
        if (data[10] == 0x05)
            response.AddRange(new byte[] { 0, 0 });
        else if (wordArea is not (0xB0 or 0xB1 or 0xB2 or 0xB3 or 0x82))
            response.AddRange(new byte[] { 0x11, 0x01 });
        else
        {
            var word = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(1));
            var bit = body[3];
            var count = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(4));
            response.AddRange(new byte[] { 0, 0 });
            for (var i = 0; i < count; i++)
            {
                if (isBit)
                {
                    var w = word + (bit + i) / 16;
                    var mask = (ushort)(1 << ((bit + i) % 16));
                    if (data[11] == 0x01)
                        response.Add((byte)((Words.GetValueOrDefault((wordArea, w)) & mask) != 0 ? 1 : 0));
                    else
                        Words.AddOrUpdate((wordArea, w), body[6 + i] != 0 ? mask : (ushort)0, (_, old) => (ushort)(body[6 + i] != 0 ? old | mask : old & ~mask));
                }
                else if (data[11] == 0x01)
                {
                    var value = Words.GetValueOrDefault((wordArea, word + i));
                    response.Add((byte)(value >> 8));
                    response.Add((byte)value);
                }
                else
                    Words[(wordArea, word + i)] = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(6 + i * 2));
            }
        }
        return response.ToArray();
    }

    /// <summary>Also answers FINS/UDP datagrams on loopback; returns the port.</summary>
    public int StartUdp()
    {
        var udp = _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var request = await udp.ReceiveAsync();
                await udp.SendAsync(Answer(request.Buffer), request.RemoteEndPoint);
            }
        });
        return ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
    }

    public override void Stop()
    {
        _udp?.Dispose();
        base.Stop();
    }

    private static async Task SendAsync(NetworkStream stream, uint command, byte[] data, CancellationToken token)
    {
        var packet = new byte[16 + data.Length];
        "FINS"u8.CopyTo(packet);
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), (uint)(8 + data.Length));
        BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), command);
        data.CopyTo(packet, 16);
        await stream.WriteAsync(packet, token);
    }
}

/// <summary>
/// EtherNet/IP target: sessions, Send RR Data with Get/Set Attribute Single on
/// class.instance.attribute, and Read/Write Tag by symbol (also inside an Unconnected Send).
/// Unknown attributes and symbols answer general status 0x05 and 0x04.
/// </summary>
public sealed class EtherNetIpPeer : LoopbackPeer
{
    public readonly ConcurrentDictionary<string, byte[]> Attributes = new();
    public readonly ConcurrentDictionary<string, (byte[] Type, byte[] Data)> Symbols = new(StringComparer.OrdinalIgnoreCase);
    public int UnconnectedSends;
    /// <summary>While set, Send RR Data requests get no reply (the session stays open).</summary>
    public volatile bool Silent;
    /// <summary>While set, Set Attribute Single answers general status 0x0E (not settable).</summary>
    public volatile bool RefuseWrites;

    protected override async Task Serve(NetworkStream stream, CancellationToken token)
    {
        while (true)
        {
            var header = await ReadAsync(stream, 24, token);
            var data = await ReadAsync(stream, BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(2)), token);
            var command = BinaryPrimitives.ReadUInt16LittleEndian(header);
            if (command == 0x65)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), 0x1234);
                await stream.WriteAsync(header.Concat(data).ToArray(), token);
                continue;
            }
            if (command != 0x6F) return;
            if (Silent) continue;

            var itemCount = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(6));
            var index = 8;
            byte[] request = Array.Empty<byte>();
            for (var i = 0; i < itemCount; i++)
            {
                var type = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(index));
                var length = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(index + 2));
                if (type == 0xB2) request = data[(index + 4)..(index + 4 + length)];
                index += 4 + length;
            }
            var reply = Handle(request);
            var cpf = new List<byte>();
            cpf.AddRange(new byte[6]);
            cpf.AddRange(new byte[] { 2, 0, 0, 0, 0, 0, 0xB2, 0 });
            cpf.AddRange(BitConverter.GetBytes((ushort)reply.Length));
            cpf.AddRange(reply);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(2), (ushort)cpf.Count);
            await stream.WriteAsync(header.Concat(cpf).ToArray(), token);
        }
    }

    private byte[] Handle(byte[] request)
    {
        var service = request[0];
        var pathEnd = 2 + request[1] * 2;
        var path = request[2..pathEnd];
        var body = request[pathEnd..];
        switch (service)
        {
            case 0x52:
                Interlocked.Increment(ref UnconnectedSends);
                var length = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(2));
                return Handle(body[4..(4 + length)]);
            case 0x0E or 0x10:
            {
                var ids = new List<int>();
                for (var i = 0; i < path.Length; i += 2) ids.Add(path[i + 1]);
                var key = string.Join(".", ids);
                if (service == 0x10)
                {
                    if (RefuseWrites) return new byte[] { 0x90, 0, 0x0E, 0 };
                    Attributes[key] = body;
                    return new byte[] { 0x90, 0, 0, 0 };
                }
                return Attributes.TryGetValue(key, out var value) ? new byte[] { 0x8E, 0, 0, 0 }.Concat(value).ToArray() : new byte[] { 0x8E, 0, 0x05, 0 };
            }
            case 0x4C or 0x4D:
            {
                var name = new StringBuilder();
                for (var i = 0; i < path.Length;)
                {
                    if (path[i] == 0x91)
                    {
                        if (name.Length > 0) name.Append('.');
                        name.Append(Encoding.ASCII.GetString(path, i + 2, path[i + 1]));
                        i += 2 + path[i + 1] + path[i + 1] % 2;
                    }
                    else
                    {
                        name.Append($"[{path[i + 1]}]");
                        i += 2;
                    }
                }
                var symbol = name.ToString();
                if (service == 0x4D)
                {
                    var typeSize = body[0] == 0xA0 ? 4 : 2;
                    Symbols[symbol] = (body[..typeSize], body[(typeSize + 2)..]);
                    return new byte[] { 0xCD, 0, 0, 0 };
                }
                return Symbols.TryGetValue(symbol, out var tag) ? new byte[] { 0xCC, 0, 0, 0 }.Concat(tag.Type).Concat(tag.Data).ToArray() : new byte[] { 0xCC, 0, 0x04, 0 };
            }
            default:
                return new byte[] { (byte)(service | 0x80), 0, 0x08, 0 };
        }
    }
}

/// <summary>What the routes publish in this process (StationRuntime.onUpdateTopicFromScripts), to wait on.</summary>
public sealed class Publishes : IDisposable
{
    private readonly ConcurrentQueue<(string Topic, string Payload)> _messages = new();

    public Publishes() => StationRuntime.onUpdateTopicFromScripts += OnPublish;

    private void OnPublish(string topic, string payload, string client, int qos, bool retain) => _messages.Enqueue((topic, payload));

    /// <summary>The first payload on topic (after any already seen) that satisfies match.</summary>
    public async Task<string> WaitAsync(string topic, Func<string, bool>? match = null, int timeoutSeconds = 15)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (DateTime.UtcNow < deadline)
        {
            var found = _messages.FirstOrDefault(m => m.Topic == topic && (match == null || match(m.Payload)));
            if (found.Topic != null) return found.Payload;
            await Task.Delay(50);
        }
        throw new TimeoutException($"Nothing on {topic}; seen: {string.Join(" | ", _messages.Select(m => m.Topic + "=" + m.Payload).TakeLast(20))}");
    }

    public IEnumerable<string> On(string topic) => _messages.Where(m => m.Topic == topic).Select(m => m.Payload);

    public void Dispose() => StationRuntime.onUpdateTopicFromScripts -= OnPublish;
}
