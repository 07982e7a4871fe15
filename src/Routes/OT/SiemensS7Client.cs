using System.Text;
using System.Text.RegularExpressions;
using S7.Net;
using TalroTix.LOT;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Siemens S7 route over the SiemensS7Adapter. S7 memory is addressed by byte, so tag sizes,
    /// batch offsets and extraction are in bytes (the base class counts 16-bit registers): tags of
    /// one area (DB1, M, I, Q) are read together from a byte address, and a bit tag (DBX0.3, M0.3)
    /// takes its bit from its byte.
    /// </summary>
    public class SiemensS7Client : OTJsonQueryRoute
    {
        private readonly SiemensS7Config _config;
        private readonly SiemensS7Adapter _s7Adapter;

        private static readonly Regex DbAddress = new(@"^(DB\d+)\.DB([XBWD])(\d+)(?:\.([0-7]))?$", RegexOptions.Compiled);
        private static readonly Regex AreaAddress = new(@"^([MIQ])([BWD]?)(\d+)(?:\.([0-7]))?$", RegexOptions.Compiled);

        public SiemensS7Client(SiemensS7Config config, string name)
            : base(new SiemensS7Adapter(config, name), name, "Siemens S7")
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _s7Adapter = (SiemensS7Adapter)_adapter;
        }

        /// <summary>
        /// Reads S7_CONFIG: IP (or HOST), PORT, CPU_TYPE (S7200, S7300, S7400, S71200 or S7-1200,
        /// S71500 or S7-1500), RACK, SLOT and CONNECTION_TYPE (PG, OP, S7BASIC or S7_BASIC).
        /// </summary>
        public static SiemensS7Config GetS7Config(RouteProvider route)
        {
            var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("S7_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (config == null)
                throw new Exception($"S7_CONFIG not found in route {route.Name}");

            var s7Config = new SiemensS7Config();
            if (config.Settings.TryGetValue("IP", out var ip) || config.Settings.TryGetValue("HOST", out ip))
                s7Config.IP = RouteHandler.ResolveConfigValue(ip);
            if (config.Settings.TryGetValue("PORT", out var port))
                s7Config.Port = int.Parse(RouteHandler.ResolveConfigValue(port));
            if (config.Settings.TryGetValue("CPU_TYPE", out var cpu))
                s7Config.CpuType = Enum.Parse<CpuType>(RouteHandler.ResolveConfigValue(cpu).Replace("-", ""), true);
            if (config.Settings.TryGetValue("RACK", out var rack))
                s7Config.Rack = short.Parse(RouteHandler.ResolveConfigValue(rack));
            if (config.Settings.TryGetValue("SLOT", out var slot))
                s7Config.Slot = short.Parse(RouteHandler.ResolveConfigValue(slot));
            if (config.Settings.TryGetValue("CONNECTION_TYPE", out var connectionType))
                s7Config.ConnectionType = Enum.Parse<S7ConnectionType>(RouteHandler.ResolveConfigValue(connectionType).Replace("_", ""), true);
            return s7Config;
        }

        /// <summary>
        /// The area (DB1, M, I, Q), the byte offset and the bit (-1 if none) of an address. An
        /// address of another form is its own area at offset 0, so it is read alone and its error
        /// stays with it.
        /// </summary>
        private static (string Area, int Byte, int Bit) ParseS7Location(string address)
        {
            var text = address.Trim().ToUpperInvariant();
            var match = DbAddress.Match(text);
            if (!match.Success) match = AreaAddress.Match(text);
            if (!match.Success) return (text, 0, -1);
            return (match.Groups[1].Value, int.Parse(match.Groups[3].Value), match.Groups[4].Success ? int.Parse(match.Groups[4].Value) : -1);
        }

        private static int GetBit(OTTag tag)
        {
            var bit = ParseS7Location(tag.Address).Bit;
            return bit >= 0 ? bit : tag.BitAddress;
        }

        protected override int ParseAddressNumeric(string address) => ParseS7Location(address).Byte;

        /// <summary>Size of a tag in bytes; an S7 STRING has two header bytes (maximum and current length).</summary>
        protected override int GetTagSizeInAddressUnits(OTTag tag)
        {
            return tag.DataType switch
            {
                OTDataType.BOOL or OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,
                OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WCHAR or OTDataType.DATE or OTDataType.WORD => 2,
                OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.TIME or OTDataType.TOD or OTDataType.DWORD => 4,
                OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD or OTDataType.DATETIME => 8,
                OTDataType.STRING => (tag.Length > 1 ? tag.Length : 254) + 2,
                _ => 2
            };
        }

        /// <summary>
        /// Groups the tags by area and joins tags of one area lying close together into one read,
        /// which starts at a byte address (DB1.DBB10, MB4) so the adapter reads Length bytes.
        /// </summary>
        protected override List<TagBatch> OptimizeBatchReads(List<OTTag> tags)
        {
            var batches = new List<TagBatch>();
            foreach (var group in tags.GroupBy(t => ParseS7Location(t.Address).Area))
            {
                TagBatch? current = null;
                foreach (var tag in group.OrderBy(t => ParseAddressNumeric(t.Address)))
                {
                    var start = ParseAddressNumeric(tag.Address);
                    var size = GetTagSizeInAddressUnits(tag);
                    if (current == null || !CanAddToBatch(current, start, size, 10, 200))
                    {
                        var area = group.Key;
                        current = new TagBatch
                        {
                            StartAddress = area.StartsWith("DB") ? $"{area}.DBB{start}" : area.Length == 1 ? $"{area}B{start}" : tag.Address,
                            AddressType = tag.AddressType,
                            StartAddressNumeric = start,
                            Length = size
                        };
                        batches.Add(current);
                    }
                    else
                    {
                        UpdateBatchBounds(current, start, size);
                    }
                    current.Tags.Add(tag);
                }
            }
            return batches;
        }

        protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            var offset = ParseAddressNumeric(tag.Address) - batch.StartAddressNumeric;
            var size = GetTagSizeInAddressUnits(tag);
            if (offset + size > batchData.Length)
                throw new IndexOutOfRangeException($"Tag {tag.Name} data exceeds batch bounds");

            var bit = GetBit(tag);
            if (tag.DataType == OTDataType.BOOL && bit >= 0)
                return new byte[] { (byte)((batchData[offset] >> bit) & 1) };

            var data = new byte[size];
            Array.Copy(batchData, offset, data, 0, size);
            return data;
        }

        protected override object ParseTagValue(byte[] data, OTTag tag)
        {
            if (tag.DataType != OTDataType.STRING)
                return base.ParseTagValue(data, tag);
            // S7 STRING: [maximum length][current length][characters]
            return data.Length < 2 ? "" : Encoding.ASCII.GetString(data, 2, Math.Min(data[1], data.Length - 2));
        }

        protected override byte[] ConvertStringToBytes(string value, OTTag tag)
        {
            if (tag.DataType != OTDataType.STRING)
                return base.ConvertStringToBytes(value, tag);
            var max = GetTagSizeInAddressUnits(tag) - 2;
            var text = Encoding.ASCII.GetBytes(value);
            var bytes = new byte[max + 2];
            bytes[0] = (byte)max;
            bytes[1] = (byte)Math.Min(text.Length, max);
            Array.Copy(text, 0, bytes, 2, bytes[1]);
            return bytes;
        }

        /// <summary>
        /// A BOOL tag on a bit is written as its whole byte: the byte is read, the bit set or
        /// cleared, and the byte written back, so the other bits keep their values.
        /// </summary>
        protected override byte[] ConvertValueToBytes(double value, OTTag tag)
        {
            var bit = GetBit(tag);
            if (tag.DataType != OTDataType.BOOL || bit < 0)
                return base.ConvertValueToBytes(value, tag);

            var current = _s7Adapter.ReadRawBytesAsync(tag.Address, 1, tag.AddressType).GetAwaiter().GetResult()[0];
            return new byte[] { (byte)(value != 0 ? current | (1 << bit) : current & ~(1 << bit)) };
        }

        protected override async Task<object> ReadOperationValueAsync(OTTag tag)
        {
            var raw = await _s7Adapter.ReadRawBytesAsync(tag.Address, GetTagSizeInAddressUnits(tag), tag.AddressType);
            var batch = new TagBatch { StartAddressNumeric = ParseAddressNumeric(tag.Address) };
            return ParseTagValue(ExtractTagData(raw, tag, batch), tag);
        }
    }
}
