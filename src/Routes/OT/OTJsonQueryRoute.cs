using System.Collections.Concurrent;
using Newtonsoft.Json;
using TalroTix.Routes.Base;
using TalroTix.Station;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// An OT route whose legacy QUERY mappings are JSON operations run through its adapter
    /// (FinsClient and SiemensS7Client): polled every interval, run for an event, or run for a
    /// published payload. Each route reads the tag of a READ in its own way.
    /// </summary>
    public abstract class OTJsonQueryRoute : OTRouteBase
    {
        private readonly string _protocolName;
        private readonly ConcurrentDictionary<string, Timer> _continuousPollingTimers = new();

        protected OTJsonQueryRoute(IOTAdapter adapter, string name, string protocolName)
            : base(adapter, name)
        {
            _protocolName = protocolName;
        }

        /// <summary>Reads the tag of a READ operation and returns its value.</summary>
        protected abstract Task<object> ReadOperationValueAsync(OTTag tag);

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
                StationRuntime.SendPublishOfTopic(destinationTopic, await ExecuteOperationAsync(query), Name, 0, false);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Level.Error, Outcome.Fail, GetType().Name, "ContinuousPolling",
                    $"Error polling mapping '{mappingName}': {ex.Message}");
            }
        }

        protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object>? parameters = null)
        {
            var query = parameters != null ? ParameterReplacer.ReplaceParameters(dbEvent.Query, parameters) : dbEvent.Query;
            var result = await ExecuteOperationAsync(query);
            if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                StationRuntime.SendPublishOfTopic(dbEvent.DestinationTopic, result, Name, 0, false);
        }

        protected override Task ExecuteLegacyQuery(string payload) => ExecuteOperationAsync(payload);

        /// <summary>
        /// Runs {"operation":"READ"|"WRITE","address":...,"data_type":"INT16","length":1,
        /// "value":...}: a read returns the value as JSON, a write writes the value (no scaling).
        /// </summary>
        private async Task<string> ExecuteOperationAsync(string operationJson)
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
                await _adapter.WriteAsync(tag.Address, bytes, tag.AddressType);
                return JsonConvert.SerializeObject(new { address = tag.Address, status = "success", timestamp = DateTime.UtcNow.ToString("o") });
            }
            if (operation != "READ")
                throw new NotSupportedException($"Unsupported {_protocolName} operation: {operation}");

            return JsonConvert.SerializeObject(new
            {
                address = tag.Address,
                value = await ReadOperationValueAsync(tag),
                data_type = tag.DataType.ToString(),
                timestamp = DateTime.UtcNow.ToString("o")
            });
        }
    }
}
