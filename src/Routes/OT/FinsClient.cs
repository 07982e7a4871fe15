using System.Text;
using TalroTix.LOT;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// OMRON FINS route over the FinsAdapter. Each tag is read on its own, in 16-bit words (bits
    /// for a bit address); words are big-endian and the tag's word order says which word of a
    /// 32- or 64-bit value comes first.
    /// </summary>
    public class FinsClient : OTJsonQueryRoute
    {
        private readonly FinsConfig _config;
        private readonly FinsAdapter _finsAdapter;

        public FinsClient(FinsConfig config, string name)
            : base(new FinsAdapter(config, name), name, "OMRON FINS")
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _finsAdapter = (FinsAdapter)_adapter;
            // One read per tag, so a tag the PLC refuses leaves the others readable.
            _disableBatching = true;
        }

        /// <summary>
        /// Reads FINS_CONFIG: IP (or HOST), PORT, PROTOCOL (TCP or UDP), LOCAL_NODE, REMOTE_NODE,
        /// TIMEOUT (seconds), RETRIES and POLLING.
        /// </summary>
        public static FinsConfig GetFinsConfig(RouteProvider route)
        {
            var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("FINS_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (config == null)
                throw new Exception($"FINS_CONFIG not found in route {route.Name}");

            var finsConfig = new FinsConfig();
            if (config.Settings.TryGetValue("IP", out var ip) || config.Settings.TryGetValue("HOST", out ip))
                finsConfig.IP = RouteHandler.ResolveConfigValue(ip);
            if (config.Settings.TryGetValue("PORT", out var port))
                finsConfig.Port = int.Parse(RouteHandler.ResolveConfigValue(port));
            if (config.Settings.TryGetValue("PROTOCOL", out var protocol))
                finsConfig.Protocol = Enum.Parse<FinsProtocol>(RouteHandler.ResolveConfigValue(protocol), true);
            if (config.Settings.TryGetValue("LOCAL_NODE", out var localNode))
                finsConfig.LocalNode = byte.Parse(RouteHandler.ResolveConfigValue(localNode));
            if (config.Settings.TryGetValue("REMOTE_NODE", out var remoteNode))
                finsConfig.RemoteNode = byte.Parse(RouteHandler.ResolveConfigValue(remoteNode));
            if (config.Settings.TryGetValue("TIMEOUT", out var timeout))
                finsConfig.Timeout = int.Parse(RouteHandler.ResolveConfigValue(timeout));
            if (config.Settings.TryGetValue("RETRIES", out var retries))
                finsConfig.Retries = int.Parse(RouteHandler.ResolveConfigValue(retries));
            if (config.Settings.TryGetValue("POLLING", out var polling))
                finsConfig.Polling = int.Parse(RouteHandler.ResolveConfigValue(polling));
            return finsConfig;
        }

        /// <summary>A STRING takes one word per two characters.</summary>
        protected override int GetTagSizeInAddressUnits(OTTag tag) =>
            tag.DataType == OTDataType.STRING ? ((tag.Length > 1 ? tag.Length : 256) + 1) / 2 : base.GetTagSizeInAddressUnits(tag);

        /// <summary>Each read holds one tag; a BOOL with a BIT_ADDRESS on a word address takes that bit of the word.</summary>
        protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            if (tag.DataType == OTDataType.BOOL && tag.BitAddress >= 0 && batchData.Length >= 2)
                return new byte[] { (byte)(((batchData[0] << 8 | batchData[1]) >> tag.BitAddress) & 1) };
            return batchData;
        }

        protected override object ParseTagValue(byte[] data, OTTag tag) =>
            tag.DataType == OTDataType.STRING ? Encoding.ASCII.GetString(data).TrimEnd('\0') : base.ParseTagValue(data, tag);

        protected override async Task<object> ReadOperationValueAsync(OTTag tag) =>
            ParseTagValue(ExtractTagData(await _finsAdapter.ReadAsync(tag.Address, GetTagSizeInAddressUnits(tag), tag.AddressType), tag, new TagBatch()), tag);
    }
}
