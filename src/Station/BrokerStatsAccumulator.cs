using MQTTnet.Server;
using Newtonsoft.Json;

namespace TalroTix.Station
{
    /// <summary>
    /// Broker statistics kept under ConfigPathStats. MqttService feeds it with the broker's client
    /// list (UpdateMQTTStats) and with every publish it accepts (CountPublish); the
    /// StoreBrokerStatsFile job appends one JSON line per run to stats/broker-yyyy-MM-dd.jsonl.
    /// </summary>
    public static class BrokerStatsAccumulator
    {
        private static readonly object _lock = new object();

        // The last counters seen per client. A client's counters restart at zero when it
        // reconnects, so only the growth since the last update is added to the totals.
        private static readonly Dictionary<string, (long messagesReceived, long messagesSent, long bytesReceived, long bytesSent)> _lastCounters = new();

        private static int _connectedClients;
        private static long _messagesReceived;
        private static long _messagesSent;
        private static long _bytesReceived;
        private static long _bytesSent;
        private static long _publishes;
        private static long _publishedBytes;

        /// <summary>
        /// Takes the broker's current client list (MqttServer.GetClientsAsync) and adds the growth
        /// of each client's counters to the totals.
        /// </summary>
        public static void UpdateMQTTStats(IEnumerable<MqttClientStatus> clients)
        {
            lock (_lock)
            {
                var seen = new HashSet<string>();
                foreach (var client in clients)
                {
                    seen.Add(client.Id);
                    _lastCounters.TryGetValue(client.Id, out var last);
                    // Lower counters than last time mean a new connection under the same id.
                    if (client.ReceivedApplicationMessagesCount < last.messagesReceived || client.BytesReceived < last.bytesReceived)
                        last = default;

                    _messagesReceived += client.ReceivedApplicationMessagesCount - last.messagesReceived;
                    _messagesSent += client.SentApplicationMessagesCount - last.messagesSent;
                    _bytesReceived += client.BytesReceived - last.bytesReceived;
                    _bytesSent += client.BytesSent - last.bytesSent;
                    _lastCounters[client.Id] = (client.ReceivedApplicationMessagesCount, client.SentApplicationMessagesCount, client.BytesReceived, client.BytesSent);
                }

                foreach (var gone in _lastCounters.Keys.Where(id => !seen.Contains(id)).ToList())
                    _lastCounters.Remove(gone);

                _connectedClients = seen.Count;
            }
        }

        /// <summary>
        /// Counts one publish accepted by the broker.
        /// </summary>
        public static void CountPublish(long payloadBytes)
        {
            lock (_lock)
            {
                _publishes++;
                _publishedBytes += payloadBytes;
            }
        }

        /// <summary>
        /// Appends the current totals, with the publishes counted since the last run, to the day's
        /// file under ConfigPathStats.
        /// </summary>
        public static async Task UpdateDBAsync()
        {
            object sample;
            lock (_lock)
            {
                sample = new
                {
                    Timestamp = DateTime.UtcNow,
                    ConnectedClients = _connectedClients,
                    MessagesReceived = _messagesReceived,
                    MessagesSent = _messagesSent,
                    BytesReceived = _bytesReceived,
                    BytesSent = _bytesSent,
                    Publishes = _publishes,
                    PublishedBytes = _publishedBytes
                };
                _publishes = 0;
                _publishedBytes = 0;
            }

            string file = Path.Combine(StationRuntime.ConfigPathStats, $"broker-{DateTime.UtcNow:yyyy-MM-dd}.jsonl");
            await File.AppendAllTextAsync(file, JsonConvert.SerializeObject(sample) + Environment.NewLine);
        }
    }
}
