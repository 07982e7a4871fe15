/*
 * Holds one outgoing message's fixed topic, replaceable payload and publish settings, and writes
 * log text through Logger.
 */
using TalroTix.Station;

namespace TalroTix.LOT
{
    public class QueuedMessage
    {
        public string Topic { get; }
        public string Payload { get; private set; }
        public string ClientId { get; set; }
        public bool Retain { get; set; }
        public int Qos { get; set; }
        public bool toPublish { get; set; }

        /// <summary>
        /// By default the message has no client id, is not retained, uses QoS 0 and is marked for
        /// publishing.
        /// </summary>
        public QueuedMessage(string topic, string payload, string clientId = "", bool retain = false, int qos = 0, bool toPublish = true)
        {
            Topic = topic;
            Payload = payload;
            ClientId = clientId;
            Retain = retain;
            Qos = qos;
            this.toPublish = toPublish;
        }

        public void UpdatePayload(string payload)
        {
            // A null payload throws here, since ToString is called on it.
            Payload = payload.ToString();
        }

        public void LogInfo(string message)
        {
            // Every entry is logged at information level as a success.
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, $"LOT Script", message, "");
        }
    }
}
