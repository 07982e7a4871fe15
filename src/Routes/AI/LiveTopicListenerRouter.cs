using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// One-way listeners waiting for the next publish on a topic (broker.get_topic_payload's live
    /// window). Same pattern as AgentReplyRouter.
    /// </summary>
    public static class LiveTopicListenerRouter
    {
        /// <summary>
        /// Keyed by topic, so a second registration on the same topic replaces the earlier listener.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _listeners = new();

        /// <summary>True if at least one listener is waiting for a publish.</summary>
        public static bool HasListeners => _listeners.Count > 0;

        /// <summary>Called by AgentRoute's broker.get_topic_payload before it starts waiting.</summary>
        public static void RegisterListener(string topic, TaskCompletionSource<string> tcs)
            => _listeners[topic] = tcs;

        /// <summary>Called by AgentRoute's broker.get_topic_payload in its finally block.</summary>
        public static void RemoveListener(string topic) => _listeners.TryRemove(topic, out _);

        /// <summary>
        /// Called for each MQTT publish. Returns true if a listener waited on the topic and got the payload.
        /// The publish itself goes on as usual.
        /// </summary>
        public static bool TryDeliver(string topic, string payload)
        {
            if (_listeners.TryRemove(topic, out var tcs))
            {
                tcs.TrySetResult(payload);
                return true;
            }
            return false;
        }
    }
}
