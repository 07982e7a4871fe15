/*
 * Keeps one outbound link per route name alive, and holds the data that could not be sent while a
 * link is down. RegisterConnection fills every per-route dictionary, starts a repeating
 * health-check timer and makes a first TryConnect. A failed connect raises the failure counts and
 * arms a one-shot retry timer whose delay comes from CalculateAdaptiveBackoff, and that timer
 * calls TryConnect again. SendData writes through the route's IConnectionHandler; when that fails
 * it queues the item in a bounded per-route cache, which ProcessCachedData drains after the next
 * successful connect. TryConnect, SendData and the timer callbacks look up the route's state first
 * and stop when it has been unregistered.
 */
using System.Collections.Concurrent;
using TalroTix.Station;

namespace TalroTix.Routes
{
    /// <summary>
    /// Tracks one outbound link per route name, with every per-route dictionary keyed by that name.
    /// Timer callbacks and callers share these dictionaries and caches, so they are concurrent
    /// ones.
    /// </summary>
    public class ConnectionManager
    {
        /// <summary>
        /// The handler that does the actual connect, probe and send for each route.
        /// </summary>
        private readonly ConcurrentDictionary<string, IConnectionHandler> _connectionHandlers = new();
        /// <summary>
        /// Items whose send failed, in arrival order, replayed on reconnect; capped at
        /// MaxCacheSize, with the oldest dropped first.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentQueue<object>> _dataCache = new();
        /// <summary>
        /// Pending one-shot reconnect timers; SendData reads the presence of an entry as a retry
        /// already being scheduled.
        /// </summary>
        private readonly ConcurrentDictionary<string, Timer> _retryTimers = new();
        /// <summary>
        /// Repeating timers, one per route, firing every HealthCheckIntervalMs.
        /// </summary>
        private readonly ConcurrentDictionary<string, Timer> _healthCheckTimers = new();
        private readonly ConcurrentDictionary<string, ConnectionState> _connectionStates = new();
        /// <summary>
        /// UTC time of the latest failed connect, read for recovery-time statistics and for the
        /// adaptive factor in the backoff.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _lastFailureTimes = new();
        /// <summary>
        /// Reset to 0 by a successful connect or send, and used as the exponent of the backoff.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _consecutiveFailures = new();
        /// <summary>
        /// Last delay chosen by CalculateAdaptiveBackoff, reset to MinBackoffMs on a successful
        /// connect and reported by GetConnectionStatus.
        /// </summary>
        private readonly ConcurrentDictionary<string, TimeSpan> _currentBackoff = new();
        
        private const int MaxCacheSize = 100;
        /// <summary>
        /// Caps the backoff exponent: 1.5^10 is about 57.7, so the base delay stops growing near
        /// 57665 ms before jitter and the adaptive factor are applied.
        /// </summary>
        private const int MaxConsecutiveFailures = 10;
        private const int HealthCheckIntervalMs = 30000; // 30 seconds
        private const int MinBackoffMs = 1000; // Start with 1 second
        private const int MaxBackoffMs = 300000; // Cap at 5 minutes
        private const double BackoffMultiplier = 1.5;

        /// <summary>
        /// Mutable per-route record, shared by reference and updated in place by timer callbacks
        /// and by callers.
        /// </summary>
        private class ConnectionState
        {
            public bool IsConnected { get; set; }
            public DateTime LastSuccessfulConnection { get; set; }
            public DateTime LastHealthCheck { get; set; }
            public int TotalFailures { get; set; }
            /// <summary>
            /// Incremented on every successful connect, including the first one.
            /// </summary>
            public int SuccessfulRecoveries { get; set; }
            /// <summary>
            /// Running mean of recovery times, updated only once SuccessfulRecoveries is above
            /// zero.
            /// </summary>
            public TimeSpan AverageRecoveryTime { get; set; } = TimeSpan.Zero;
        }

        /// <summary>
        /// Overwrites any earlier entries for the name with fresh ones, so the cache, failure count
        /// and backoff all start empty or at their minimum.
        /// </summary>
        public void RegisterConnection(string routeName, IConnectionHandler handler)
        {
            _connectionHandlers[routeName] = handler;
            _dataCache[routeName] = new ConcurrentQueue<object>();
            _connectionStates[routeName] = new ConnectionState();
            _consecutiveFailures[routeName] = 0;
            _currentBackoff[routeName] = TimeSpan.FromMilliseconds(MinBackoffMs);
            
            // Start health monitoring
            StartHealthMonitoring(routeName);
            // Not awaited; the task is dropped, and a failure here schedules its own retry inside
            // TryConnect.
            TryConnect(routeName);
        }

        /// <summary>
        /// Disposes the route's timers before removing its entries, so no new checks or retries
        /// start for it; a callback already running finds the state gone and returns.
        /// </summary>
        public void UnregisterConnection(string routeName)
        {
            // Clean up timers
            if (_retryTimers.TryGetValue(routeName, out var retryTimer))
            {
                retryTimer.Dispose();
                _retryTimers.TryRemove(routeName, out _);
            }

            if (_healthCheckTimers.TryGetValue(routeName, out var healthTimer))
            {
                healthTimer.Dispose();
                _healthCheckTimers.TryRemove(routeName, out _);
            }

            // Clean up all per-connection state
            _connectionHandlers.TryRemove(routeName, out _);
            _dataCache.TryRemove(routeName, out _);
            _connectionStates.TryRemove(routeName, out _);
            _lastFailureTimes.TryRemove(routeName, out _);
            _consecutiveFailures.TryRemove(routeName, out _);
            _currentBackoff.TryRemove(routeName, out _);
        }

        private void StartHealthMonitoring(string routeName)
        {
            // The first tick comes after one full interval rather than immediately, because
            // RegisterConnection already makes the first attempt.
            var healthTimer = new Timer(async _ => await PerformHealthCheck(routeName), 
                null, HealthCheckIntervalMs, HealthCheckIntervalMs);
            _healthCheckTimers[routeName] = healthTimer;
        }

        /// <summary>
        /// A connected route is probed with IsConnectedAsync, and is marked down and reconnected if
        /// the probe fails; a route that is already down gets another TryConnect. Reconnects are
        /// not awaited, so LastHealthCheck records when the check ran, not its outcome.
        /// </summary>
        private async Task PerformHealthCheck(string routeName)
        {
            if (!_connectionStates.TryGetValue(routeName, out var state))
            {
                // Connection was unregistered while health check was queued
                return;
            }
            try
            {
                if (state.IsConnected)
                {
                    // Verify connection is still alive
                    var isStillConnected = await _connectionHandlers[routeName].IsConnectedAsync();
                    if (!isStillConnected)
                    {
                        state.IsConnected = false;
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Connection",
                            $"Health check failed for {routeName}", "Connection lost during health check").Wait();
                        _ = TryConnect(routeName);
                    }
                }
                else
                {
                    // Attempt recovery
                    _ = TryConnect(routeName);
                }

                state.LastHealthCheck = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Connection",
                    $"Health check error for {routeName}", ex.Message).Wait();
            }
        }

        /// <summary>
        /// Returns true only when the handler connects and the route is still registered
        /// afterwards. Success resets the failure count and backoff, cancels any pending retry,
        /// updates the recovery statistics and replays the cache. A false result or an exception
        /// falls through to the failure accounting below, which arms a retry.
        /// </summary>
        public async Task<bool> TryConnect(string routeName)
        {
            if (!_connectionHandlers.TryGetValue(routeName, out var handler) ||
                !_connectionStates.TryGetValue(routeName, out var state))
            {
                return false;
            }

            try
            {
                var success = await handler.ConnectAsync();
                if (success)
                {
                    // Re-check: the link may have been unregistered while we were awaiting
                    if (!_connectionStates.ContainsKey(routeName))
                    {
                        return false;
                    }

                    state.IsConnected = true;
                    state.LastSuccessfulConnection = DateTime.UtcNow;
                    state.TotalFailures = 0;
                    _consecutiveFailures[routeName] = 0;
                    _currentBackoff[routeName] = TimeSpan.FromMilliseconds(MinBackoffMs);
                    // Removing the entry before disposing the timer means SendData no longer sees
                    // a pending retry.
                    if (_retryTimers.TryRemove(routeName, out var retryTimer))
                    {
                        retryTimer.Dispose();
                    }

                    // Update recovery statistics
                    if (state.SuccessfulRecoveries > 0)
                    {
                        // The first success only starts the count; each later one feeds the time
                        // since the last failure into the mean. Example: with SuccessfulRecoveries
                        // 2, an average of 4000 ms and a recovery of 10000 ms, the new average is
                        // (4000*1 + 10000)/2 = 7000 ms. When no failure is recorded, the default
                        // of now gives a recovery of about zero.
                        var recoveryTime = DateTime.UtcNow - _lastFailureTimes.GetValueOrDefault(routeName, DateTime.UtcNow);
                        state.AverageRecoveryTime = TimeSpan.FromMilliseconds(
                            (state.AverageRecoveryTime.TotalMilliseconds * (state.SuccessfulRecoveries - 1) + 
                             recoveryTime.TotalMilliseconds) / state.SuccessfulRecoveries);
                    }
                    state.SuccessfulRecoveries++;

                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                        "Connection", "Connect", $"Successfully connected to {routeName}").Wait();

                    // Process cached data
                    await ProcessCachedData(routeName);
                    // True is returned only after the cache replay has finished, whether or not
                    // every item went out.
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Connection",
                    $"Connect to {routeName}", ex.Message).Wait();
            }

            // Same guard for the failure-accounting path.
            if (!_connectionStates.ContainsKey(routeName))
            {
                return false;
            }

            // TotalFailures counts failures since the last successful connect, which resets it to
            // 0; the consecutive count is also cleared by a successful send.
            state.IsConnected = false;  
            state.TotalFailures++;
            // Starts at 1 if the entry is missing.
            _consecutiveFailures.AddOrUpdate(routeName, 1, (_, count) => count + 1);
            _lastFailureTimes[routeName] = DateTime.UtcNow;

            ScheduleAdaptiveRetry(routeName);
            return false;
        }

        /// <summary>
        /// Replaces any pending retry with a one-shot timer: Timeout.Infinite as the period makes
        /// it fire once, after the backoff. It calls TryConnect, and a failure there schedules the
        /// next timer, which forms the retry chain.
        /// </summary>
        private void ScheduleAdaptiveRetry(string routeName)
        {
            if (!_connectionStates.TryGetValue(routeName, out var state))
            {
                return;
            }

            var backoff = CalculateAdaptiveBackoff(routeName, state);

            if (_retryTimers.TryGetValue(routeName, out var existingTimer))
            {
                existingTimer.Dispose();
            }

            var retryTimer = new Timer(async _ => await TryConnect(routeName),
                null, (int)backoff.TotalMilliseconds, Timeout.Infinite);

            _retryTimers[routeName] = retryTimer;

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "Connection", $"Scheduling adaptive retry for {routeName}",
                $"Retry in {backoff.TotalSeconds:F1}s (failures: {_consecutiveFailures[routeName]}, total: {state.TotalFailures})").Wait();
        }

        /// <summary>
        /// Delay = MinBackoffMs × 1.5^min(failures, 10) × jitter × adaptive factor, clamped to
        /// 1–300 seconds and stored as the route's current backoff. Example: after 3 consecutive
        /// failures the base is 1000 × 3.375 = 3375 ms; a jitter of 1.0 with a factor of 1.0 keeps
        /// it at 3375 ms, and a factor of 0.7 gives about 2362 ms.
        /// </summary>
        private TimeSpan CalculateAdaptiveBackoff(string routeName, ConnectionState state)
        {
            var currentBackoff = _currentBackoff[routeName];
            var consecutiveFailures = _consecutiveFailures[routeName];

            // Exponential backoff with jitter
            var baseBackoff = TimeSpan.FromMilliseconds(
                MinBackoffMs * Math.Pow(BackoffMultiplier, Math.Min(consecutiveFailures, MaxConsecutiveFailures)));

            // Add jitter to prevent thundering herd
            var jitter = new Random().NextDouble() * 0.3 + 0.85; // 0.85 to 1.15
            
            // Adaptive factor based on network conditions
            var adaptiveFactor = 1.0;
            // The factor changes only once a mean recovery time exists. A failure more recent than
            // that mean lengthens the delay by 1.5, one older than twice the mean shortens it by
            // 0.7, and anything in between keeps 1.0.
            if (state.SuccessfulRecoveries > 0 && state.AverageRecoveryTime > TimeSpan.Zero)
            {
                var timeSinceLastFailure = DateTime.UtcNow - _lastFailureTimes[routeName];
                if (timeSinceLastFailure < state.AverageRecoveryTime)
                {
                    // Recent failure, use longer backoff
                    adaptiveFactor = BackoffMultiplier;
                }
                else if (timeSinceLastFailure > state.AverageRecoveryTime * 2)
                {
                    // Long gap since last failure, use shorter backoff
                    adaptiveFactor = 0.7;
                }
            }

            var finalBackoff = TimeSpan.FromMilliseconds(baseBackoff.TotalMilliseconds * jitter * adaptiveFactor);
            
            // Ensure bounds
            finalBackoff = TimeSpan.FromMilliseconds(Math.Max(MinBackoffMs,
                Math.Min(MaxBackoffMs, finalBackoff.TotalMilliseconds)));

            _currentBackoff[routeName] = finalBackoff;
            return finalBackoff;
        }

        /// <summary>
        /// Sends only when the state flag and a live IsConnectedAsync probe both agree. A false
        /// from either, a failed send or an exception marks the route down and caches the item.
        /// Unless a retry timer is already pending, it then starts a reconnect without awaiting it.
        /// Returns true only when the send is accepted.
        /// </summary>
        public async Task<bool> SendData(string routeName, object data)
        {
            if (!_connectionHandlers.TryGetValue(routeName, out var handler) ||
                !_connectionStates.TryGetValue(routeName, out var state))
            {
                return false;
            }

            try
            {
                if (state.IsConnected && await handler.IsConnectedAsync())
                {
                    var success = await handler.SendDataAsync(data);
                    if (success)
                    {
                        // A successful send also clears the consecutive-failure count that drives
                        // the backoff.
                        _consecutiveFailures[routeName] = 0;
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Connection",
                    $"Send data to {routeName}", ex.Message).Wait();
            }

            // Data transfer failed, mark as disconnected and cache data
            state.IsConnected = false;
            CacheData(routeName, data);
            
            // Trigger reconnection if not already in progress
            if (!_retryTimers.ContainsKey(routeName))
            {
                _ = TryConnect(routeName);
            }

            return false;
        }

        /// <summary>
        /// Does nothing for an unregistered route. Once more than 100 items are queued the oldest
        /// are dropped, so a long outage keeps only the latest 100.
        /// </summary>
        private void CacheData(string routeName, object data)
        {
            if (!_dataCache.TryGetValue(routeName, out var cache))
            {
                return;
            }

            cache.Enqueue(data);

            // Limit cache size
            while (cache.Count > MaxCacheSize)
            {
                cache.TryDequeue(out _);
            }

            // Logs at every tenth size; a full cache stays at 100, so each further item that
            // arrives while it is full is logged.
            if (cache.Count % 10 == 0 || cache.Count == MaxCacheSize)
            {
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    "Cache", $"Cached data for {routeName}", $"Cache size: {cache.Count}/{MaxCacheSize}").Wait();
            }
        }

        /// <summary>
        /// Replays queued items through the handler in order. A failed or throwing send puts the
        /// item back at the tail, behind the items queued after it. The third such failure ends the
        /// pass, and what remains waits for the next successful connect.
        /// </summary>
        private async Task ProcessCachedData(string routeName)
        {
            if (!_dataCache.TryGetValue(routeName, out var cache) || cache.Count == 0)
            {
                return;
            }

            var handler = _connectionHandlers[routeName];
            var processedCount = 0;
            var failedCount = 0;

            while (cache.Count > 0)
            {
                if (!cache.TryDequeue(out var data)) break;
                try
                {
                    if (await handler.SendDataAsync(data))
                    {
                        processedCount++;
                    }
                    else
                    {
                        // Put back in cache if send failed
                        cache.Enqueue(data);
                        failedCount++;
                        if (failedCount >= 3) break; // Prevent infinite loop
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Cache",
                        $"Process cached data for {routeName}", ex.Message).Wait();
                    // Put back in cache on exception
                    cache.Enqueue(data);
                    failedCount++;
                    if (failedCount >= 3) break; // Prevent infinite loop
                }
            }

            if (processedCount > 0)
            {
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    "Cache", $"Processed cached data for {routeName}", 
                    $"Processed {processedCount} items, {cache.Count} remaining").Wait();
            }
        }

        /// <summary>
        /// Builds a snapshot per registered route from its state record plus the cache, failure and
        /// backoff dictionaries, using 0 or zero for any missing entry. Each value is an anonymous
        /// object typed as object, so its properties can be reached only through reflection,
        /// dynamic or serialization.
        /// </summary>
        public Dictionary<string, object> GetConnectionStatus()
        {
            return _connectionStates.ToDictionary(
                kvp => kvp.Key,
                kvp => (object)new {
                    kvp.Value.IsConnected,
                    CachedItems = _dataCache.TryGetValue(kvp.Key, out var q) ? q.Count : 0,
                    kvp.Value.TotalFailures,
                    ConsecutiveFailures = _consecutiveFailures.GetValueOrDefault(kvp.Key, 0),
                    kvp.Value.SuccessfulRecoveries,
                    AverageRecoveryTime = kvp.Value.AverageRecoveryTime,
                    CurrentBackoff = _currentBackoff.GetValueOrDefault(kvp.Key, TimeSpan.Zero),
                    kvp.Value.LastSuccessfulConnection,
                    kvp.Value.LastHealthCheck
                });
        }
    }
}
