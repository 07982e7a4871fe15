using System.Text;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Allen-Bradley adapter: CIP Read Tag (0x4C) and Write Tag (0x4D) by symbol name over the
    /// EtherNet/IP session of an EthernetIPAdapter. Symbols are "Tag", "Program:Main.Tag",
    /// "Udt.Member" or "Array[3]". On a Logix backplane (every family but Micro800 and Omron)
    /// the request goes in an Unconnected Send to the CPU along PATH ("1,0": backplane port 1,
    /// slot 0). Values are little-endian; a Logix STRING is [UDINT length][82 characters], a
    /// Micro800 STRING [byte length][characters].
    /// </summary>
    public class AllenBradleyAdapter : IOTAdapter
    {
        private readonly AllenBradleyConfig _config;
        private readonly EthernetIPAdapter _session;

        public AllenBradleyAdapter(AllenBradleyConfig config, string routeName = "")
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _session = new EthernetIPAdapter(new EthernetIPConfig
            {
                IP = config.IP,
                Port = config.Port,
                ConnectionTimeout = config.Timeout,
                ReadWriteTimeout = config.Timeout
            }, routeName);
        }

        public string ProtocolName => "Allen-Bradley";
        public bool IsConnected => _session.IsConnected;

        public Task<bool> ConnectAsync() => _session.ConnectAsync();
        public Task DisconnectAsync() => _session.DisconnectAsync();

        /// <summary>
        /// Reads one element of the symbol and returns its data without the type code (and the
        /// structure handle of a STRING); length is not sent, the controller answers with the
        /// whole element.
        /// </summary>
        public async Task<byte[]> ReadAsync(string address, int length, string addressType)
        {
            var request = new List<byte> { 0x4C };
            AddSymbolPath(request, address);
            request.AddRange(new byte[] { 0x01, 0x00 });
            var reply = await _session.SendCipRequestAsync(Route(request.ToArray()));
            if (reply.Length < 2)
                throw new InvalidOperationException($"Allen-Bradley read of '{address}' returned no data");
            var typeSize = reply[0] == 0xA0 && reply[1] == 0x02 ? 4 : 2;
            return reply[typeSize..];
        }

        /// <summary>Writes one element of the symbol; addressType names its data type (DINT, REAL, STRING, INT32, FLOAT...).</summary>
        public async Task WriteAsync(string address, byte[] data, string addressType)
        {
            var request = new List<byte> { 0x4D };
            AddSymbolPath(request, address);
            request.AddRange(GetTypeCode(addressType));
            request.AddRange(new byte[] { 0x01, 0x00 });
            request.AddRange(data);
            await _session.SendCipRequestAsync(Route(request.ToArray()));
        }

        private byte[] GetTypeCode(string dataType)
        {
            return (dataType ?? "").ToUpperInvariant() switch
            {
                "BOOL" => new byte[] { 0xC1, 0x00 },
                "SINT" or "INT8" or "CHAR" => new byte[] { 0xC2, 0x00 },
                "INT" or "INT16" => new byte[] { 0xC3, 0x00 },
                "DINT" or "INT32" or "TIME" => new byte[] { 0xC4, 0x00 },
                "LINT" or "INT64" => new byte[] { 0xC5, 0x00 },
                "USINT" or "UINT8" => new byte[] { 0xC6, 0x00 },
                "UINT" or "UINT16" => new byte[] { 0xC7, 0x00 },
                "UDINT" or "UINT32" => new byte[] { 0xC8, 0x00 },
                "ULINT" or "UINT64" => new byte[] { 0xC9, 0x00 },
                "REAL" or "FLOAT" => new byte[] { 0xCA, 0x00 },
                "LREAL" or "DOUBLE" => new byte[] { 0xCB, 0x00 },
                "BYTE" => new byte[] { 0xD1, 0x00 },
                "WORD" => new byte[] { 0xD2, 0x00 },
                "DWORD" => new byte[] { 0xD3, 0x00 },
                "LWORD" => new byte[] { 0xD4, 0x00 },
                "STRING" => _config.DeviceFamily == AllenBradleyDeviceFamily.Micro800
                    ? new byte[] { 0xDA, 0x00 }
                    : new byte[] { 0xA0, 0x02, 0xCE, 0x0F },
                _ => throw new ArgumentException($"Unknown Allen-Bradley data type '{dataType}'")
            };
        }

        /// <summary>Appends the request path size (in words) and the symbolic segments of "A.B[1,2].C".</summary>
        private static void AddSymbolPath(List<byte> request, string symbol)
        {
            var path = new List<byte>();
            foreach (var part in symbol.Trim().Split('.'))
            {
                var bracket = part.IndexOf('[');
                var name = Encoding.ASCII.GetBytes(bracket < 0 ? part : part[..bracket]);
                path.Add(0x91);
                path.Add((byte)name.Length);
                path.AddRange(name);
                if (name.Length % 2 == 1) path.Add(0x00);
                if (bracket < 0) continue;
                foreach (var index in part[(bracket + 1)..].TrimEnd(']').Split(',').Select(uint.Parse))
                {
                    if (index <= 0xFF) path.AddRange(new byte[] { 0x28, (byte)index });
                    else if (index <= 0xFFFF) path.AddRange(new byte[] { 0x29, 0x00, (byte)index, (byte)(index >> 8) });
                    else path.AddRange(new byte[] { 0x2A, 0x00 }.Concat(BitConverter.GetBytes(index)));
                }
            }
            request.Add((byte)(path.Count / 2));
            request.AddRange(path);
        }

        /// <summary>Wraps the request in an Unconnected Send to the Connection Manager along PATH, unless the family takes it directly.</summary>
        private byte[] Route(byte[] request)
        {
            var routePath = (_config.Path ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(byte.Parse).ToList();
            if (routePath.Count == 0 || _config.DeviceFamily is AllenBradleyDeviceFamily.Micro800 or AllenBradleyDeviceFamily.Omron)
                return request;
            if (routePath.Count % 2 == 1) routePath.Add(0x00);

            var message = new List<byte> { 0x52, 0x02, 0x20, 0x06, 0x24, 0x01, 0x0A, 0x0E };
            message.AddRange(BitConverter.GetBytes((ushort)request.Length));
            message.AddRange(request);
            if (request.Length % 2 == 1) message.Add(0x00);
            message.Add((byte)(routePath.Count / 2));
            message.Add(0x00);
            message.AddRange(routePath);
            return message.ToArray();
        }
    }
}
