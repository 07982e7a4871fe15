using System.Collections.Concurrent;
using System.Text;
using Newtonsoft.Json;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// OMRON FINS route over the FinsAdapter. Each tag is read on its own, in 16-bit words (bits
    /// for a bit address); words are big-endian and the tag's word order says which word of a
    /// 32- or 64-bit value comes first.
    /// </summary>
    public class FinsClient : OTRouteBase
    {
        private readonly FinsConfig _config;
        private readonly FinsAdapter _finsAdapter;
        private readonly ConcurrentDictionary<string, Timer> _continuousPollingTimers = new();

        public FinsClient(FinsConfig config, string name)
            : base(new FinsAdapter(config, name), name)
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

        public override async Task StopAsync()
        {
            foreach (var timer in _continuousPollingTimers.Values)
                timer.Dispose();
            _continuousPollingTimers.Clear();
            await base.StopAsync();
        }

        /// <summary>
        /// Legacy polling: runs the JSON query every intervalMs (at 100 ms or less in a loop, else
        /// on a timer) and publishes its result on destinationTopic.
        /// </summary>
        public void StartContinuousPolling(string mappingName, string query, string destinationTopic, int intervalMs)
        {
            if (intervalMs <= 100)
            {
                _fastPollingTasks[mappingName] = Task.Run(async () =>
                {
                    try
                    {
                        while (!_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                            await Task.Delay(100, _cancellationTokenSource.Token);
                        while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            await PollLegacyQuery(mappingName, query, destinationTopic);
                            await Task.Delay(Math.Max(10, intervalMs), _cancellationTokenSource.Token);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Expected during shutdown
                    }
                }, _cancellationTokenSource.Token);
            }
            else
            {
                _continuousPollingTimers[mappingName] = new Timer(async _ =>
                {
                    if (_isRunning) await PollLegacyQuery(mappingName, query, destinationTopic);
                }, null, 0, intervalMs);
            }
        }

        private async Task PollLegacyQuery(string mappingName, string query, string destinationTopic)
        {
            try
            {
                StationRuntime.SendPublishOfTopic(destinationTopic, await ExecuteFinsOperationAsync(query), Name, 0, false);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(FinsClient), "ContinuousPolling",
                    $"Error polling mapping '{mappingName}': {ex.Message}");
            }
        }

        protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object>? parameters = null)
        {
            var query = parameters != null ? ParameterReplacer.ReplaceParameters(dbEvent.Query, parameters) : dbEvent.Query;
            var result = await ExecuteFinsOperationAsync(query);
            if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                StationRuntime.SendPublishOfTopic(dbEvent.DestinationTopic, result, Name, 0, false);
        }

        protected override Task ExecuteLegacyQuery(string payload) => ExecuteFinsOperationAsync(payload);

        /// <summary>
        /// Runs {"operation":"READ"|"WRITE","address":"D100","data_type":"INT16","length":1,
        /// "value":...}: a read returns the value as JSON, a write writes the value (no scaling).
        /// </summary>
        private async Task<string> ExecuteFinsOperationAsync(string operationJson)
        {
            var query = JsonConvert.DeserializeObject<Dictionary<string, object>>(operationJson.Replace("\\\"", "\""))
                        ?? throw new ArgumentException("Invalid query format");
            var operation = query.GetValueOrDefault("operation", "READ")?.ToString()?.ToUpperInvariant();
            var tag = new OTTag
            {
                Name = "query",
                Address = query.GetValueOrDefault("address")?.ToString() ?? throw new ArgumentException("address is required"),
                DataType = Enum.Parse<OTDataType>(query.GetValueOrDefault("data_type", "INT16")?.ToString() ?? "INT16", true),
                Length = int.Parse(query.GetValueOrDefault("length", "1")?.ToString() ?? "1")
            };

            if (operation == "WRITE")
            {
                var value = ParseIncomingValue(query.GetValueOrDefault("value")?.ToString() ?? "", tag.DataType);
                var bytes = value is string text ? ConvertStringToBytes(text, tag) : ConvertValueToBytes(Convert.ToDouble(value), tag);
                await _finsAdapter.WriteAsync(tag.Address, bytes, tag.AddressType);
                return JsonConvert.SerializeObject(new { address = tag.Address, status = "success", timestamp = DateTime.UtcNow.ToString("o") });
            }
            if (operation != "READ")
                throw new NotSupportedException($"Unsupported OMRON FINS operation: {operation}");

            var raw = await _finsAdapter.ReadAsync(tag.Address, GetTagSizeInAddressUnits(tag), tag.AddressType);
            return JsonConvert.SerializeObject(new
            {
                address = tag.Address,
                value = ParseTagValue(ExtractTagData(raw, tag, new TagBatch()), tag),
                data_type = tag.DataType.ToString(),
                timestamp = DateTime.UtcNow.ToString("o")
            });
        }
    }
}
