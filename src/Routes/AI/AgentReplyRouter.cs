using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace TalroTix.Routes.AI
{
    public static class AgentReplyRouter
    {
        /// <summary>
        /// Keyed by reply topic, so a second registration on the same topic replaces the earlier
        /// waiter, and that earlier waiter is never completed from here.
        /// </summary>
        private static readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _pending = new();

        /// <summary>True if there is at least one Tools/Call in flight whose reply we haven't yet seen.</summary>
        public static bool HasPendingReplies => _pending.Count > 0;

        /// <summary>Called by AgentRoute.ExecuteMcpToolAsync right after publishing Tools/Call.</summary>
        public static void RegisterPendingReply(string replyTopic, TaskCompletionSource<string> tcs)
            => _pending[replyTopic] = tcs;

        /// <summary>Called by AgentRoute.ExecuteMcpToolAsync in its finally block to avoid leaks.</summary>
        public static void RemovePendingReply(string replyTopic) => _pending.TryRemove(replyTopic, out _);

        /// <summary>
        /// Called from RouteEventController. Returns true if the topic was a Tools/CallResult and we delivered it.
        /// The payload is the JSON string the browser posted (kept verbatim, no re-serialisation).
        /// </summary>
        public static bool TryDeliverReply(string topic, string payload)
        {
            // TryRemove makes delivery one-shot: a duplicate reply on the same topic finds no
            // entry and returns false.
            if (_pending.TryRemove(topic, out var tcs))
            {
                // TrySetResult does nothing if the waiter was already completed or cancelled, so a
                // late reply cannot throw here.
                tcs.TrySetResult(payload);
                return true;
            }
            return false;
        }
    }
}
