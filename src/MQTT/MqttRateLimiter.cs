using System.Collections.Concurrent;

namespace TalroTix.MQTT;

/// <summary>
/// Rate limiter to prevent abuse by limiting message frequency per client/endpoint
/// Protects edge nodes from overload due to publishing floods
/// </summary>
public class MqttRateLimiter
{
    private readonly ConcurrentDictionary<string, (int Count, DateTime WindowStart)> _messageAttempts = new();
    private readonly ConcurrentDictionary<string, DateTime> _lastCleanup = new();
    private readonly ConcurrentDictionary<string, bool> _limitExceededLogged = new();
    private readonly int _maxMessagesPerWindow;
    private readonly TimeSpan _windowDuration;

    /// <param name="maxMessagesPerWindow">
    /// Maximum messages allowed per window (including publish and subscribe).
    /// Default 0 = disabled (no rate limiting).
    /// </param>
    public MqttRateLimiter(int maxMessagesPerWindow = 0, int windowSeconds = 60)
    {
        _maxMessagesPerWindow = maxMessagesPerWindow;
        _windowDuration = TimeSpan.FromSeconds(windowSeconds);
    }

    /// <summary>
    /// Returns true when rate limiting is enabled (limit greater than 0)
    /// </summary>
    public bool IsEnabled => _maxMessagesPerWindow > 0;

    /// <summary>
    /// Check if a message should be allowed based on rate limits.
    /// Returns true immediately when the limiter is disabled (limit = 0).
    /// </summary>
    public bool CheckRateLimit(string clientId, string endpoint, out string blockReason)
    {
        // Set before any return so callers always get a value; empty means the message was
        // allowed.
        blockReason = string.Empty;

        // Limit of 0 = disabled — always allow
        if (_maxMessagesPerWindow == 0)
            return true;

        var now = DateTime.UtcNow;
        // One counter per client/endpoint pair, so the same client on two endpoints is limited
        // separately for each.
        var key = $"{clientId}_{endpoint}";
        
        // Periodic cleanup of old entries (every 5 minutes)
        if (_lastCleanup.TryGetValue("global", out var lastCleanup))
        {
            if ((now - lastCleanup).TotalMinutes >= 5)
            {
                CleanupOldEntries(now);
                _lastCleanup["global"] = now;
            }
        }
        else
        {
            // The first call only records the time, so the first cleanup runs at least 5 minutes
            // later.
            _lastCleanup["global"] = now;
        }

        // Get or create entry for this client/endpoint
        var entry = _messageAttempts.GetOrAdd(key, _ => (0, now));
        
        // Check if we're in a new window
        if ((now - entry.WindowStart) >= _windowDuration)
        {
            // Reset window
            _messageAttempts[key] = (1, now);
            _limitExceededLogged.TryRemove(key, out _); // Clear logged flag for new window
            // A fresh window counts this message as its first, so the count starts at 1, not 0.
            return true;
        }

        // Check if limit exceeded
        if (entry.Count >= _maxMessagesPerWindow)
        {
            // With a limit of 100 and a 60-second window, the text ends "(max: 100/60s)".
            blockReason = $"Rate limit exceeded: {entry.Count} messages in {(now - entry.WindowStart).TotalSeconds:F1}s (max: {_maxMessagesPerWindow}/{_windowDuration.TotalSeconds}s)";
            
            // Log only once per window per client (avoid log spam)
            if (!_limitExceededLogged.ContainsKey(key))
            {
                _limitExceededLogged[key] = true;
                Station.Logger.LogEventAsync(
                    Station.Logger.Level.Warning,
                    Station.Logger.Outcome.Fail,
                    "RateLimiter",
                    $"Rate limit exceeded for client {clientId} from {endpoint}",
                    blockReason);
            }
            
            // Refused attempts are not counted, so the count stays at the limit until the window
            // ends.
            return false;
        }

        // Increment counter
        _messageAttempts[key] = (entry.Count + 1, entry.WindowStart);
        return true;
    }

    /// <summary>
    /// Periodic cleanup of old entries to prevent memory growth
    /// </summary>
    private void CleanupOldEntries(DateTime now)
    {
        // Entries whose window began over 10 minutes ago are dropped. Because cleanup runs at most
        // every 5 minutes, an idle entry can stay for up to about 15 minutes.
        var keysToRemove = _messageAttempts
            .Where(kvp => (now - kvp.Value.WindowStart) > TimeSpan.FromMinutes(10))
            .Select(kvp => kvp.Key)
            .ToList();

        foreach (var key in keysToRemove)
        {
            _messageAttempts.TryRemove(key, out _);
            // The warning flag goes with its counter, so a client that comes back later can be
            // warned again.
            _limitExceededLogged.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Get current statistics for monitoring
    /// </summary>
    public string GetStatistics()
    {
        if (_maxMessagesPerWindow == 0)
            return "Rate limiting: Disabled";

        return $"Tracked clients: {_messageAttempts.Count}, Window: {_windowDuration.TotalSeconds}s, Max: {_maxMessagesPerWindow} msg/window";
    }
}
