using System.Collections.Concurrent;
using System.Threading.Tasks;
namespace TalroTix.Routes.Structural;


/// <summary>
/// Routes MQTT reply messages back to waiting HTTP request/reply callers.
/// </summary>
public static class RestApiReplyRouter
{
    /// <summary>
    /// Keyed by reply topic alone, so only one caller can wait on a given topic at a time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, TaskCompletionSource<string>> _pending = new();

    public static bool HasPendingReplies => !_pending.IsEmpty;

    public static void RegisterPendingReply(string replyTopic, string requestId, TaskCompletionSource<string> tcs)
    {
        // A second registration on the same topic replaces the first waiter, which then only
        // completes through its own timeout.
        _pending[replyTopic] = tcs;
    }

    public static void RemovePendingReply(string replyTopic)
    {
        _pending.TryRemove(replyTopic, out _);
    }

    /// <summary>
    /// If the topic matches a pending REST reply, resolve the TCS.
    /// </summary>
    public static bool TryDeliverReply(string topic, string payload)
    {
        // Removing before completing means a reply is delivered at most once; later messages on
        // the topic return false.
        if (_pending.TryRemove(topic, out var tcs))
        {
            tcs.TrySetResult(payload);
            return true;
        }
        return false;
    }
}
