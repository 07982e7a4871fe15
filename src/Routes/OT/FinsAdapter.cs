using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using TalroTix.Station;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// OMRON FINS adapter: memory area read (0101) and write (0102) over FINS/TCP or FINS/UDP
    /// (port 9600). Over TCP the nodes come from the node address exchange, which asks for
    /// LocalNode; over UDP they are LocalNode and RemoteNode, and connecting reads the CPU unit
    /// data (0501) to see that the PLC answers.
    /// Addresses are an area and a word, with an optional bit: "D100", "DM100", "CIO10.05", "W3",
    /// "H20", "A0", "E0", "T5", "C5"; a bare word number takes its area from the address type.
    /// Lengths are words, or bits for a bit address.
    /// </summary>
    public class FinsAdapter : IOTAdapter
    {
        private readonly FinsConfig _config;
        private readonly string _routeName;
        private readonly SemaphoreSlim _requestLock = new(1, 1);
        private TcpClient? _tcpClient;
        private NetworkStream? _stream;
        private UdpClient? _udpClient;
        private volatile bool _isConnected;
        private byte _localNode;
        private byte _remoteNode;
        private byte _serviceId;

        private static readonly Regex AddressPattern = new(@"^(CIO|DM|D|WR|W|HR|H|AR|A|EM|E|TIM|T|CNT|C)?(\d+)(?:\.(\d{1,2}))?$", RegexOptions.Compiled);

        public FinsAdapter(FinsConfig config, string routeName = "")
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _routeName = routeName;
        }

        public string ProtocolName => "OMRON FINS";

        public bool IsConnected => _isConnected && (_config.Protocol == FinsProtocol.UDP || (_tcpClient?.Connected ?? false));

        private string GetLogName() => string.IsNullOrEmpty(_routeName) ? "FinsAdapter" : $"FinsAdapter ({_routeName})";

        private TimeSpan Timeout => TimeSpan.FromSeconds(_config.Timeout > 0 ? _config.Timeout : 5);

        public async Task<bool> ConnectAsync()
        {
            await _requestLock.WaitAsync();
            try
            {
                Close();
                _localNode = _config.LocalNode;
                _remoteNode = _config.RemoteNode;
                if (_config.Protocol == FinsProtocol.TCP)
                {
                    _tcpClient = new TcpClient();
                    await _tcpClient.ConnectAsync(_config.IP, _config.Port).WaitAsync(Timeout);
                    _stream = _tcpClient.GetStream();

                    // Node address data send (command 0): the client node asked for
                    var request = new byte[20];
                    WriteTcpHeader(request, 12, 0);
                    BinaryPrimitives.WriteUInt32BigEndian(request.AsSpan(16), _config.LocalNode);
                    await _stream.WriteAsync(request);
                    var (command, reply) = await ReceiveTcpAsync();
                    if (command != 1 || reply.Length < 8)
                        throw new InvalidOperationException($"FINS/TCP node address exchange answered with command {command}");
                    _localNode = (byte)BinaryPrimitives.ReadUInt32BigEndian(reply);
                    _remoteNode = (byte)BinaryPrimitives.ReadUInt32BigEndian(reply.AsSpan(4));
                }
                else
                {
                    _udpClient = new UdpClient();
                    _udpClient.Connect(_config.IP, _config.Port);
                    await ExchangeAsync(0x05, 0x01, Array.Empty<byte>());
                }
                _isConnected = true;
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync",
                    $"Connected to OMRON FINS/{_config.Protocol} PLC at {_config.IP}:{_config.Port} (local node {_localNode}, remote node {_remoteNode})");
                return true;
            }
            catch (Exception ex)
            {
                Close();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ConnectAsync",
                    $"Failed to connect to OMRON FINS/{_config.Protocol} PLC at {_config.IP}:{_config.Port}: {ex.Message}");
                return false;
            }
            finally
            {
                _requestLock.Release();
            }
        }

        public async Task DisconnectAsync()
        {
            await _requestLock.WaitAsync();
            try
            {
                Close();
            }
            finally
            {
                _requestLock.Release();
            }
        }

        private void Close()
        {
            _isConnected = false;
            _stream?.Dispose();
            _tcpClient?.Dispose();
            _udpClient?.Dispose();
            _stream = null;
            _tcpClient = null;
            _udpClient = null;
        }

        public async Task<byte[]> ReadAsync(string address, int length, string addressType)
        {
            var (area, word, bit) = ParseAddress(address, addressType);
            var body = new byte[6];
            body[0] = bit >= 0 ? area.BitCode : area.WordCode;
            BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(1), word);
            body[3] = (byte)Math.Max(bit, 0);
            BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(4), (ushort)length);
            return await RequestAsync(0x01, 0x01, body);
        }

        /// <summary>
        /// A bit address writes one byte per bit. A word address writes whole words: one byte is
        /// the low byte of a word, and an odd count of bytes is padded with a zero byte.
        /// </summary>
        public async Task WriteAsync(string address, byte[] data, string addressType)
        {
            var (area, word, bit) = ParseAddress(address, addressType);
            if (bit < 0 && data.Length == 1)
                data = new byte[] { 0, data[0] };
            else if (bit < 0 && data.Length % 2 == 1)
                data = data.Append((byte)0).ToArray();

            var body = new byte[6 + data.Length];
            body[0] = bit >= 0 ? area.BitCode : area.WordCode;
            BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(1), word);
            body[3] = (byte)Math.Max(bit, 0);
            BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(4), (ushort)(bit >= 0 ? data.Length : data.Length / 2));
            data.CopyTo(body, 6);
            await RequestAsync(0x01, 0x02, body);
        }

        /// <summary>Area codes (word and bit access) and word number of an address; TIM and CNT share an area, counters from 0x8000.</summary>
        private static ((byte WordCode, byte BitCode) Area, ushort Word, int Bit) ParseAddress(string address, string addressType)
        {
            var match = AddressPattern.Match(address.Trim().ToUpperInvariant());
            if (!match.Success)
                throw new ArgumentException($"Invalid OMRON FINS address '{address}'");

            var areaName = match.Groups[1].Success ? match.Groups[1].Value : string.IsNullOrWhiteSpace(addressType) ? "CIO" : addressType.Trim().ToUpperInvariant();
            var word = int.Parse(match.Groups[2].Value);
            var bit = match.Groups[3].Success ? int.Parse(match.Groups[3].Value) : -1;
            if (bit > 15)
                throw new ArgumentException($"Invalid bit in OMRON FINS address '{address}'");

            var memoryType = areaName switch
            {
                "CIO" => FinsMemoryType.CIO,
                "W" or "WR" => FinsMemoryType.WR,
                "H" or "HR" => FinsMemoryType.HR,
                "A" or "AR" => FinsMemoryType.AR,
                "D" or "DM" => FinsMemoryType.DM,
                "E" or "EM" => FinsMemoryType.EM,
                "T" or "TIM" => FinsMemoryType.TIM,
                "C" or "CNT" => FinsMemoryType.CNT,
                _ => throw new ArgumentException($"Unknown OMRON FINS memory area '{areaName}'")
            };
            (byte, byte) area = memoryType switch
            {
                FinsMemoryType.CIO => (0xB0, 0x30),
                FinsMemoryType.WR => (0xB1, 0x31),
                FinsMemoryType.HR => (0xB2, 0x32),
                FinsMemoryType.AR => (0xB3, 0x33),
                FinsMemoryType.DM => (0x82, 0x02),
                FinsMemoryType.EM => (0xA0, 0x20),
                _ => (0x89, 0x09)
            };
            if (memoryType == FinsMemoryType.CNT) word += 0x8000;
            return (area, (ushort)word, bit);
        }

        /// <summary>One request at a time; a transport failure marks the link lost so the route reconnects.</summary>
        private async Task<byte[]> RequestAsync(byte mrc, byte src, byte[] body)
        {
            if (!IsConnected && !await ConnectAsync())
                throw new InvalidOperationException($"Not connected to OMRON FINS PLC at {_config.IP}:{_config.Port}");

            await _requestLock.WaitAsync();
            try
            {
                return await ExchangeAsync(mrc, src, body);
            }
            catch (Exception ex) when (ex is not FinsEndCodeException)
            {
                Close();
                throw;
            }
            finally
            {
                _requestLock.Release();
            }
        }

        /// <summary>Sends one FINS command and returns the data of its response after the end code.</summary>
        private async Task<byte[]> ExchangeAsync(byte mrc, byte src, byte[] body)
        {
            var serviceId = ++_serviceId;
            var frame = new byte[12 + body.Length];
            frame[0] = 0x80;             // ICF: command, response required
            frame[2] = 0x02;             // GCT
            frame[4] = _remoteNode;      // DA1
            frame[7] = _localNode;       // SA1
            frame[9] = serviceId;        // SID
            frame[10] = mrc;
            frame[11] = src;
            body.CopyTo(frame, 12);

            byte[] response;
            if (_udpClient != null)
            {
                await _udpClient.SendAsync(frame);
                response = (await _udpClient.ReceiveAsync().WaitAsync(Timeout)).Buffer;
            }
            else
            {
                var packet = new byte[16 + frame.Length];
                WriteTcpHeader(packet, 8 + frame.Length, 2);
                frame.CopyTo(packet, 16);
                await _stream!.WriteAsync(packet);
                var (command, reply) = await ReceiveTcpAsync();
                if (command != 2)
                    throw new InvalidOperationException($"FINS/TCP answered with command {command}");
                response = reply;
            }

            if (response.Length < 14 || response[10] != mrc || response[11] != src || response[9] != serviceId)
                throw new InvalidOperationException("Malformed OMRON FINS response");
            var endCode = ((response[12] & 0x7F) << 8) | (response[13] & 0x3F);
            if (endCode != 0)
                throw new FinsEndCodeException(endCode);
            return response[14..];
        }

        private static void WriteTcpHeader(byte[] packet, int length, uint command)
        {
            "FINS"u8.CopyTo(packet);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(4), (uint)length);
            BinaryPrimitives.WriteUInt32BigEndian(packet.AsSpan(8), command);
        }

        /// <summary>Reads one FINS/TCP packet; a nonzero error code fails it.</summary>
        private async Task<(uint Command, byte[] Data)> ReceiveTcpAsync()
        {
            var header = await ReadExactlyAsync(16);
            if (!header.AsSpan(0, 4).SequenceEqual("FINS"u8))
                throw new IOException("FINS/TCP packet without FINS header");
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(4));
            var command = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(8));
            var error = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(12));
            var data = await ReadExactlyAsync(length - 8);
            if (error != 0)
                throw new IOException($"FINS/TCP error code 0x{error:X8}");
            return (command, data);
        }

        private async Task<byte[]> ReadExactlyAsync(int count)
        {
            var buffer = new byte[count];
            await _stream!.ReadExactlyAsync(buffer).AsTask().WaitAsync(Timeout);
            return buffer;
        }
    }

    /// <summary>A FINS response with a nonzero end code: the PLC refused the command, the link stays up.</summary>
    public sealed class FinsEndCodeException : InvalidOperationException
    {
        public FinsEndCodeException(int endCode) : base($"OMRON FINS end code 0x{endCode:X4}")
        {
        }
    }
}
