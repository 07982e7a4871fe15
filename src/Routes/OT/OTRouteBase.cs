using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Base class for OT (Operational Technology) protocol routes
    /// Supports TAG-based reading with batch optimization and MQTT publishing
    /// </summary>
    public abstract class OTRouteBase : IEventBasedRoute, IMonitoredRoute, IStorableRoute, ITriggerableRoute
    {
        protected readonly System.Collections.Generic.Dictionary<string, DatabaseEvent> _events = new();
        protected readonly ConcurrentDictionary<string, Timer> _scheduledTimers = new();
        protected readonly Dictionary<string, List<OTTag>> _mappingTags = new(); // Store TAGs per mapping
        protected volatile bool _isRunning;
        private volatile bool _isReconnecting = false; // Prevent duplicate reconnection attempts
        private Task? _reconnectionMonitorTask = null; // Background reconnection monitor task
        private DateTime _lastReconnectAttempt = DateTime.MinValue;
        private readonly TimeSpan _reconnectInterval = TimeSpan.FromSeconds(2);
        protected readonly IOTAdapter _adapter;

        protected readonly ConcurrentDictionary<string, Task> _fastPollingTasks = new();
        protected CancellationTokenSource _cancellationTokenSource = new();

        protected bool _disableBatching = false;

        // Smart error handling and backoff tracking
        private const int MAX_BACKOFF_SECONDS = 30;
        private readonly ConcurrentDictionary<string, int> _consecutiveErrors = new();
        private readonly ConcurrentDictionary<string, DateTime> _nextAllowedReadTime = new();

        // Log parsing errors only once until connection is lost to prevent flooding
        private readonly ConcurrentDictionary<string, bool> _hasLoggedConnectionError = new();

        // Per-mapping guard against overlapping timer-driven reads
        private readonly ConcurrentDictionary<string, int> _mappingExecuting = new();

        // Read/Ready lifecycle status. Shared by every OT protocol (drivers inherit this base), so the
        // Connected -> Reconnecting -> Connected / Disconnected path is truthful for all of them.
        public RouteStatus Status { get; } = new RouteStatus(20);

        protected OTRouteBase(IOTAdapter adapter, string name)
        {
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        #region IRoute Implementation

        public string Name { get; }
        public bool IsConnected => _adapter?.IsConnected ?? false;
        public bool IsRunning => _isRunning;

        /// <summary>
        /// Identifies whether an exception indicates a connection failure to the external device.
        /// Extends type-based checks with deep-walk string matching to capture custom third-party
        /// exception types that wrap low-level connection failures.
        /// </summary>
        /// <param name="ex">The exception to evaluate.</param>
        /// <returns>True if the exception represents a connection error; otherwise, false.</returns>

        public static bool IsConnectionError(System.Exception ex)
        {
            // Null is not a connection error.
            if (ex == null) return false;

            // 1. Type-based checks for common network/stream exceptions
            if (ex is TimeoutException) return true;
            if (ex is System.Net.Sockets.SocketException) return true;
            if (ex is System.IO.IOException) return true;

            // 2. Deep-walk keyword string checks for wrapped/custom exception types
            string[] connectionKeywords = {
                "BadConnectionClosed",
                "BadSecureChannelClosed",
                "BadSessionClosed",
                "BadSessionIdInvalid",
                "BadSessionNotActivated",
                "BadSessionIdInvalidForUser",
                "BadSecurityChecksFailed",
                "BadInvalidState",
                "BadServerNotConnected",
                "BadServerHalted",
                "BadCommunicationError",
                "BadNoCommunication",
                "BadTcpInternalError",
                "BadTcpEndpointUrlInvalid",
                "BadTcpServerTooBusy",
                "BadDisconnect",
                "BadConnectionRejected",
                "BadNotConnected",
                "BadTimeout",
                "BadRequestTimeout",
                "BadSecureChannelIdInvalid",
                "BadSecureChannelTokenUnknown",
                "not connected",
                "notconnected",
                "connection",
                "channel disconnect",
                "socket was closed",
                "timed out",
                "timeout"
            };

            // Walks the whole InnerException chain. Any message containing a keyword,
            // case-insensitively, counts as a connection error; the broad "connection" and
            // "timeout" match many unrelated messages.
            var current = ex;
            while (current != null)
            {
                string? msg = current.Message;
                if (!string.IsNullOrEmpty(msg))
                {
                    foreach (var keyword in connectionKeywords)
                    {
                        if (msg.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
                current = current.InnerException;
            }

            return false;
        }

        /// <summary>
        /// Execute an event by name
        /// </summary>
        public virtual async Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null)
        {
            // Unknown event names throw before the try, so this path is not logged here.
            if (!_events.TryGetValue(eventName, out var dbEvent))
            {
                throw new Exception($"Event '{eventName}' not found in route '{Name}'");
            }

            try
            {
                // Check if this is a write request (event ends with _Write)
                if (eventName.EndsWith("_Write"))
                {
                    // Extract tag name from event (e.g., "Setpoint_HLT_Write" -> "Setpoint_HLT")
                    string tagName = eventName.Substring(0, eventName.Length - 6); // Remove "_Write"

                    // Find the tag
                    OTTag? tag = null;
                    // The first tag with that name in any mapping wins. Order follows Dictionary
                    // enumeration.
                    foreach (var tags in _mappingTags.Values)
                    {
                        tag = tags.FirstOrDefault(t => t.Name == tagName);
                        if (tag != null) break;
                    }

                    // If no tag matches, the write event falls through to the read or legacy
                    // branch below.
                    if (tag != null)
                    {
                        // Extract payload from parameters
                        string? payload = parameters?.GetValueOrDefault("payload")?.ToString() ?? parameters?.GetValueOrDefault("value")?.ToString() ?? "";
                        await HandleTagWrite(tag, payload);
                        return;
                    }
                }

                // Check if this is a TAG-based read mapping
                if (_mappingTags.ContainsKey(eventName))
                {
                    // Read and publish TAGs
                    await ReadAndPublishTags(_mappingTags[eventName]);
                }
                else
                {
                    // Legacy query execution (for backward compatibility)
                    await ExecuteLegacyQuery(dbEvent, parameters);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(OTRouteBase), nameof(ExecuteEventAsync),
                    $"Failed to execute event '{eventName}' in route '{Name}': {ex.Message}");
                // Rethrown after logging. TriggerAsync catches it and logs it again.
                throw;
            }
        }

        /// <summary>
        /// Get all events in this route
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents()
        {
            return _events.Values;
        }

        /// <summary>
        /// Add an event to this route
        /// </summary>
        public void AddEvent(DatabaseEvent dbEvent)
        {
            _events[dbEvent.Name] = dbEvent;
        }

        /// <summary>
        /// Remove an event from this route
        /// </summary>
        public void RemoveEvent(string eventName)
        {
            if (_events.Remove(eventName))
            {
                // Timers are disposed only when the event existed. Fast-poll tasks are not touched
                // here.
                if (_scheduledTimers.TryRemove(eventName, out var timer))
                {
                    timer?.Dispose();
                }
            }
        }

        /// <summary>
        /// Trigger route execution (IEventBasedRoute implementation)
        /// </summary>
        public virtual async Task TriggerAsync(string topic, string payload, string mappingName)
        {
            try
            {
                var parameters = ParameterReplacer.CreateStandardParameters(payload, topic, null);
                await ExecuteEventAsync(mappingName, parameters);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(OTRouteBase), nameof(TriggerAsync),
                    $"Error in TriggerAsync: {ex.Message}");
            }
        }

        /// <summary>
        /// Store data in the target protocol (IStorableRoute implementation)
        /// </summary>
        public virtual void Store(string targetName, string payload, Dictionary<string, LOT.ModelProvider.ModelField>? fields = null)
        {
            // Fire-and-forget: the caller returns before the work runs, and failures only reach
            // the log.
            System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await ExecuteLegacyQuery(payload);
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(OTRouteBase), nameof(Store),
                        $"Error: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Store data in the target protocol asynchronously (IStorableRoute implementation)
        /// </summary>
        public virtual async Task StoreAsync(string targetName, string payload, Dictionary<string, LOT.ModelProvider.ModelField>? fields = null)
        {
            try
            {
                await ExecuteLegacyQuery(payload);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(OTRouteBase), nameof(StoreAsync),
                    $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Execute TAG polling at scheduled interval - ZERO database access
        /// Optimized for ultra-fast polling (1ms) using high-priority background task
        /// </summary>
        protected async Task ExecuteTagPolling(string mappingName, List<OTTag> tags, int intervalMs)
        {
            _mappingTags[mappingName] = tags; // Store for reference

            // At or below 100ms, use a background task instead of System.Threading.Timer for precision
            if (intervalMs <= 100)
            {
                // Ultra-fast polling: use do-while loop on background task
                var targetIntervalMs = Math.Max(intervalMs, 1);

                var fastTask = Task.Run(async () =>
                {
                    var sw = new Stopwatch();

                    try
                    {
                        while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            try
                            {
                                sw.Restart();
                                await ReadAndPublishTags(tags);
                                sw.Stop();

                                var elapsedMs = (int)sw.ElapsedMilliseconds;

                                // Delay only if we have time remaining
                                // If read took longer than target, skip delay (immediate next cycle)
                                await Task.Delay(Math.Max(1, targetIntervalMs - elapsedMs), _cancellationTokenSource.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                // Expected when running is stopped
                                break;
                            }
                            catch (ObjectDisposedException)
                            {
                                break;
                            }
                            catch (Exception ex)
                            {
                                // Log but continue - transient errors shouldn't stop polling
                                if (_isRunning)
                                {
                                    await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(OTRouteBase), "FastTagPolling",
                                        $"Error in fast TAG polling for mapping '{mappingName}': {ex.Message}");
                                    // Brief delay on error to prevent tight loop
                                    await Task.Delay(1000, _cancellationTokenSource.Token);
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Expected when running is stopped
                    }
                    finally
                    {
                        await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(OTRouteBase), "FastTagPolling",
                            $"Fast polling task for mapping '{mappingName}' has exited");
                    }
                }, _cancellationTokenSource.Token);

                // Replaces any previous task under the same mapping name without stopping it.
                _fastPollingTasks[mappingName] = fastTask;
            }
            else
            {
                // Regular polling: use System.Threading.Timer for intervals > 100ms
                var timer = new Timer(async _ =>
                {
                    if (!_isRunning) return;
                    if (_cancellationTokenSource?.IsCancellationRequested == true) return;
                    // Cycles run while disconnected too, so ReadAndPublishTags marks the tags BAD
                    // and triggers the reconnect, as in the fast loop.
                    if (_adapter == null) return;

                    // Per-mapping overlap guard: a read that outlasts the interval must not
                    // stack overlapping reads on the device.
                    if (!_mappingExecuting.TryAdd(mappingName, 1)) return;
                    try
                    {
                        try
                        {
                            await ReadAndPublishTags(tags);
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                        catch (ObjectDisposedException)
                        {
                            return;
                        }
                        catch (Exception ex)
                        {
                            if (_isRunning)
                            {
                                await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(OTRouteBase), "TagPolling",
                                    $"Error in TAG polling for mapping '{mappingName}': {ex.Message}");
                            }
                        }
                    }
                    finally
                    {
                        _mappingExecuting.TryRemove(mappingName, out int _);
                    }
                }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(intervalMs));

                // Timers start immediately (due time zero) and are disposed in StopAsync or
                // RemoveEvent.
                _scheduledTimers[mappingName] = timer;
            }
        }

        /// <summary>
        /// Read TAGs from adapter, parse, scale, publish to MQTT - ZERO database access
        /// Optimized with batch reads to minimize communication overhead
        /// </summary>
        protected virtual async Task ReadAndPublishTags(List<OTTag> tags)
        {
            if (!_isRunning || _cancellationTokenSource?.IsCancellationRequested == true)
            {
                return;
            }

            // Critical check: verify adapter is still connected
            string mappingId = tags.FirstOrDefault()?.SourceTopic ?? "unknown";
            
            if (!_adapter.IsConnected)
            {
                // Connection lost - try to reconnect in background immediately
                if (Status.ConnectionState == RouteConnectionState.Connected)
                {
                    Status.RecordReconnecting();
                }
                // Starts at most one reconnect per 2-second window. The flag is checked again
                // inside the task because the monitor loop can start its own attempt meanwhile.
                if (!_isReconnecting && (DateTime.UtcNow - _lastReconnectAttempt) > _reconnectInterval)
                {
                    _lastReconnectAttempt = DateTime.UtcNow;
                    _ = Task.Run(async () =>
                    {
                        if (_isReconnecting) return; // Already reconnecting
                        _isReconnecting = true;
                        Status.RecordReconnecting();
                        try
                        {
                            await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), "BackgroundReconnect",
                                $"Route '{Name}': Adapter disconnected. Attempting to reconnect in background...");

                            bool success = await _adapter.ConnectAsync();
                            if (success)
                            {
                                Status.RecordConnected();
                                await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(OTRouteBase), "BackgroundReconnect",
                                    $"Route '{Name}': Successfully reconnected to {_adapter.ProtocolName} device");
                                // After a reconnect, all backoff windows and log-once flags are
                                // cleared, so every mapping reads and logs again right away.
                                _consecutiveErrors.Clear();
                                _nextAllowedReadTime.Clear();
                                _hasLoggedConnectionError.Clear();
                            }
                            else
                            {
                                await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), "BackgroundReconnect",
                                    $"Route '{Name}': Failed to reconnect to {_adapter.ProtocolName} device, will retry in {_reconnectInterval.TotalSeconds} seconds");
                            }
                        }
                        catch (Exception ex)
                        {
                            await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(OTRouteBase), "BackgroundReconnect",
                                $"Route '{Name}': Exception during reconnection: {ex.Message}");
                        }
                        finally
                        {
                            _isReconnecting = false;
                        }
                    });
                }

                // Publish bad quality
                foreach (var tag in tags)
                {
                    tag.Quality = OTQuality.BAD;
                    PublishTag(tag, tag.LastValue);
                }
                return;
            }

            // Smart per-device backoff: check if reads are allowed (backing off due to consecutive errors)
            if (_nextAllowedReadTime.TryGetValue(mappingId, out var nextAllowed) && DateTime.UtcNow < nextAllowed)
            {
                return; // Skip this cycle, backoff in effect
            }
            
            var batches = OptimizeBatchReads(tags);
            bool hadError = false;

            // BULK READ: with batching disabled, the per-tag batches are handed to the adapter
            // in a single ReadManyAsync call. Each batch keeps its own Start/Length/AddressType.
            if (_disableBatching && batches.Count > 1)
            {
                hadError = await BulkReadAndPublish(batches, mappingId);
                await ApplyBackoffOrReset(hadError, mappingId);
                return;
            }

            foreach (var batch in batches)
            {
                try
                {
                    // Read batch of TAGs
                    // Note: ReadAsync signature: (address, length, addressType)
                    var rawData = await _adapter.ReadAsync(batch.StartAddress, batch.Length, batch.AddressType);

                    // Process each TAG in batch
                    foreach (var tag in batch.Tags)
                    {
                        // Apply per-tag post-processing (e.g. SwapEndian32 for Modbus)
                        var processed = await PostProcessReadAsync(rawData, tag);

                        // Extract TAG data from batch
                        var tagData = ExtractTagData(processed, tag, batch);

                        // Parse data type
                        var rawValue = ParseTagValue(tagData, tag);

                        // Apply scaling (for ARRAY/CHAR/STRING, use raw value; for others, apply scaling)
                        var scaledValue = (tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR || 
                                        tag.DataType == OTDataType.ARRAY || tag.DataType == OTDataType.STRUCT ||
                                        tag.DataType == OTDataType.DATETIME || tag.DataType == OTDataType.DATE ||
                                        tag.DataType == OTDataType.TOD || tag.DataType == OTDataType.WORD ||
                                        tag.DataType == OTDataType.DWORD || tag.DataType == OTDataType.LWORD)
                            ? rawValue
                            : ApplyScaling(rawValue, tag);

                        // Update quality
                        tag.Quality = OTQuality.GOOD;

                        // Check if value changed (deadband)
                        var shouldPublish = ShouldPublish(tag, scaledValue);

                        if (shouldPublish)
                        {
                            tag.LastValue = scaledValue;
                            tag.LastPublished = DateTime.UtcNow;

                            // Publish to MQTT
                            PublishTag(tag, scaledValue);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Silent exit during shutdown
                    return;
                }
                catch (ObjectDisposedException)
                {
                    // Silent exit during shutdown
                    return;
                }
                catch (Exception ex)
                {
                    // One failed batch marks only its own tags BAD, and the remaining batches are
                    // still read. One failure anywhere in the cycle counts the whole cycle as a
                    // failure for backoff.
                    hadError = true;
                    // Log error but continue with other batches
                    foreach (var tag in batch.Tags)
                    {
                        tag.Quality = OTQuality.BAD;
                        PublishTag(tag, tag.LastValue); // Publish last known value with bad quality
                    }

                    if (_isRunning)
                    {
                        // Log errors only once per mapping until connection is restored
                        if (IsConnectionError(ex))
                        {
                            // Logs the connection loss once per mapping. The flag is cleared by
                            // the next successful cycle, where "restored" is logged, or by a
                            // reconnect.
                            if (!_hasLoggedConnectionError.GetOrAdd(mappingId, false))
                            {
                                _hasLoggedConnectionError[mappingId] = true;
                                await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), nameof(ReadAndPublishTags),
                                    $"Route '{Name}': Connection lost for mapping '{mappingId}'. Automatic reconnection in progress...");
                            }
                        }
                        else
                        {
                            // Detect NModbus response-parsing failures (unexpected function code byte from wire).
                            // The inner exception "Function code X is not supported" means the device returned
                            // a response whose FC byte doesn't match the request — upstream corruption, not an
                            // unsupported request. Log with actionable context so the root cause is identifiable.
                            var msg = ex.Message;
                            var innerMsg = ex.InnerException?.Message;
                            // Both the outer message and the immediate inner message are checked
                            // for the pair "Function code" and "not supported". Deeper inner
                            // exceptions are not inspected.
                            bool isResponseParsingFailure =
                                (msg != null && msg.Contains("Function code", StringComparison.OrdinalIgnoreCase)
                                    && msg.Contains("not supported", StringComparison.OrdinalIgnoreCase))
                                || (innerMsg != null && innerMsg.Contains("Function code", StringComparison.OrdinalIgnoreCase)
                                    && innerMsg.Contains("not supported", StringComparison.OrdinalIgnoreCase));
                            if (isResponseParsingFailure)
                            {
                                await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), nameof(ReadAndPublishTags),
                                    $"Response parsing / device response issue: NModbus received an unexpected response byte " +
                                    $"(possible serial corruption or device format mismatch). " +
                                    $"Request was correct: address={batch.StartAddress}, length={batch.Length}, addressType={batch.AddressType}. Details: {ex.Message}");
                            }
                            else
                            {
                                await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), nameof(ReadAndPublishTags),
                                    $"Error reading batch at address {batch.StartAddress}: {ex.Message}");
                            }
                        }
                    }
                }
            }

            await ApplyBackoffOrReset(hadError, mappingId);
        }

        /// <summary>
        /// Shared backoff handling for the single-batch and bulk paths. On a failing cycle the
        /// consecutive error count grows and the next read is delayed exponentially (capped at
        /// MAX_BACKOFF_SECONDS); on a successful cycle the error tracking is reset.
        /// </summary>
        private async Task ApplyBackoffOrReset(bool hadError, string mappingId)
        {
            if (hadError)
            {
                // Track telemetry
                Status.RecordError();

                // Increment consecutive errors for this device
                var consecutiveErrors = _consecutiveErrors.AddOrUpdate(mappingId, 1, (key, oldValue) => oldValue + 1);

                // Exponential backoff: 1s, 2s, 4s, 8s, 16s, 30s max
                int backoffSeconds = Math.Min(consecutiveErrors, MAX_BACKOFF_SECONDS);
                // Exponential wait per consecutive failing cycle: 1 -> 1s, 2 -> 2s, 3 -> 4s, 4 ->
                // 8s, 5 -> 16s, 6 and above -> 32 capped to 30s. Capping the exponent at
                // MAX_BACKOFF_SECONDS first keeps 2^(n-1) within int range (at most 2^29), so the
                // cast cannot overflow however long the device stays down.
                int waitTime = Math.Min((int)Math.Pow(2, backoffSeconds - 1), MAX_BACKOFF_SECONDS);

                // Reads for this mapping are skipped until this UTC instant. The check near the
                // top of ReadAndPublishTags enforces it, and a successful cycle or a reconnect
                // removes it.
                _nextAllowedReadTime[mappingId] = DateTime.UtcNow.AddSeconds(waitTime);

                // Log backoff warning (sparingly to avoid spam)
                if (consecutiveErrors == 1 || (consecutiveErrors % 5 == 0))
                {
                    await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), nameof(ReadAndPublishTags),
                        $"Consecutive errors ({consecutiveErrors}) for mapping '{mappingId}'. Backing off for {waitTime} seconds to reduce system load.");
                }
            }
            else
            {
                Status.RecordSuccess();

                // If we recovered from a logged connection error, log it as restored
                if (_hasLoggedConnectionError.TryRemove(mappingId, out bool wasLogged) && wasLogged)
                {
                    await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(OTRouteBase), nameof(ReadAndPublishTags),
                        $"Route '{Name}': Connection restored for mapping '{mappingId}'. Reads are successful.");
                }

                // Reset errors and backoff
                _consecutiveErrors.TryRemove(mappingId, out _);
                _nextAllowedReadTime.TryRemove(mappingId, out _);
            }
        }

        /// <summary>
        /// Reads all batches of the cycle with a single ReadManyAsync call on the adapter. Each batch
        /// carries its own (Start, Length, AddressType).
        ///
        /// Returns true when the read threw, a batch came back without data, or a tag failed to
        /// parse/publish, so the caller can apply the backoff.
        /// </summary>
        private async Task<bool> BulkReadAndPublish(List<TagBatch> batches, string mappingId)
        {
            const string BulkName = nameof(BulkReadAndPublish);

            byte[][]? rawResults = null;
            Exception? readEx = null;
            var batchSpecs = new List<(string Start, int Length, string AddressType)>(batches.Count);
            foreach (var b in batches) batchSpecs.Add((b.StartAddress, b.Length, b.AddressType));
            try
            {
                rawResults = await _adapter.ReadManyAsync(batchSpecs);
            }
            catch (OperationCanceledException)
            {
                // Silent exit during shutdown — same contract as the single-batch path.
                return false;
            }
            catch (ObjectDisposedException)
            {
                return false; // Silent exit during shutdown
            }
            catch (Exception rxEx)
            {
                readEx = rxEx;
            }

            // A throwing bulk call fails every tag in the cycle, since no per-batch results exist.
            if (readEx != null)
            {
                foreach (var batch in batches)
                    foreach (var tag in batch.Tags)
                    {
                        tag.Quality = OTQuality.BAD;
                        PublishTag(tag, tag.LastValue);
                    }
                if (_isRunning)
                {
                    var rxEx = readEx;
                    if (IsConnectionError(rxEx))
                    {
                        if (!_hasLoggedConnectionError.GetOrAdd(mappingId, false))
                        {
                            _hasLoggedConnectionError[mappingId] = true;
                            await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), BulkName,
                                $"Route '{Name}': Connection lost for mapping '{mappingId}' during bulk read. Automatic reconnection in progress.");
                        }
                    }
                    else
                    {
                        await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), BulkName,
                            $"Bulk read failed for mapping '{mappingId}': {rxEx.Message}");
                    }
                }
                // Caller's hadError==true ensures the backoff fires on the failure cycle.
                return true;
            }

            // rawResults non-null from here. A batch without data counts as a cycle error.
            bool hadCycleError = false;
            for (int i = 0; i < batches.Count; i++)
            {
                var batch = batches[i];
                // The adapter may return fewer arrays than batches requested. Missing or null
                // entries mark that batch BAD and count as a cycle error, without failing the
                // other batches.
                var rawData = (i < rawResults!.Length) ? rawResults[i] : null;
                if (rawData == null)
                {
                    foreach (var tag in batch.Tags)
                    {
                        tag.Quality = OTQuality.BAD;
                        PublishTag(tag, tag.LastValue);
                    }
                    hadCycleError = true;
                    continue;
                }
                foreach (var tag in batch.Tags)
                {
                    // Errors are handled per tag here, unlike the single-batch loop, so one bad
                    // tag does not mark its batch BAD.
                    try
                    {
                        var processed = await PostProcessReadAsync(rawData, tag);
                        var tagData = ExtractTagData(processed, tag, batch);
                        var rawValue = ParseTagValue(tagData, tag);
                        var scaledValue = (tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR ||
                                           tag.DataType == OTDataType.ARRAY || tag.DataType == OTDataType.STRUCT ||
                                           tag.DataType == OTDataType.DATETIME || tag.DataType == OTDataType.DATE ||
                                           tag.DataType == OTDataType.TOD || tag.DataType == OTDataType.WORD ||
                                           tag.DataType == OTDataType.DWORD || tag.DataType == OTDataType.LWORD)
                            ? rawValue
                            : ApplyScaling(rawValue, tag);
                        tag.Quality = OTQuality.GOOD;
                        if (ShouldPublish(tag, scaledValue))
                        {
                            tag.LastValue = scaledValue;
                            tag.LastPublished = DateTime.UtcNow;
                            PublishTag(tag, scaledValue);
                        }
                    }
                    catch (Exception txEx)
                    {
                        // Tag-level error: mark BAD, publish last value, log, and count it as a cycle error.
                        hadCycleError = true;
                        tag.Quality = OTQuality.BAD;
                        PublishTag(tag, tag.LastValue);
                        if (_isRunning)
                        {
                            await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), BulkName,
                                $"Failed to parse/publish tag '{tag.Name}': {txEx.Message}");
                        }
                    }
                }
            }

            return hadCycleError;
        }

        /// <summary>
        /// Optimize batch reads by grouping contiguous or near-contiguous TAGs
        /// Minimizes communication round-trips. When <see cref="_disableBatching"/>
        /// is true, each TAG becomes its own batch — useful when an individual TAG's
        /// read occasionally fails and a single bad sibling should not drop every
        /// other TAG sharing the same wire op.
        /// </summary>
        protected virtual List<TagBatch> OptimizeBatchReads(List<OTTag> tags)
        {
            // With batching disabled, each tag is its own batch and keeps its own address string
            // and length, so one failing tag cannot take down its neighbours.
            if (_disableBatching)
            {
                var singleBatch = new List<TagBatch>();
                foreach (var tag in tags)
                {
                    var addressNumeric = ParseAddressNumeric(tag.Address);
                    var sizeInAddressUnits = GetTagSizeInAddressUnits(tag);
                    singleBatch.Add(new TagBatch
                    {
                        StartAddress = tag.Address,
                        StartAddressNumeric = addressNumeric,
                        AddressType = tag.AddressType,
                        Length = sizeInAddressUnits,
                        Tags = new List<OTTag> { tag }
                    });
                }
                return singleBatch;
            }

            // Group TAGs by address type (HR, IR, COIL, DISCRETE_INPUT)
            var grouped = tags.GroupBy(t => t.AddressType);
            var batches = new List<TagBatch>();

            foreach (var group in grouped)
            {
                // Sort by numeric address
                var sortedTags = group.OrderBy(t => ParseAddressNumeric(t.Address)).ToList();

                TagBatch? currentBatch = null;

                foreach (var tag in sortedTags)
                {
                    var addressNumeric = ParseAddressNumeric(tag.Address);
                    var sizeInAddressUnits = GetTagSizeInAddressUnits(tag);

                    // Gap 10 and size 100 are the batching limits. Unused addresses inside a gap
                    // are read as well, which costs fewer round-trips than a separate request.
                    if (currentBatch == null || !CanAddToBatch(currentBatch, addressNumeric, sizeInAddressUnits, 10, 100))
                    {
                        // Start new batch
                        currentBatch = new TagBatch
                        {
                            StartAddress = tag.Address,
                            StartAddressNumeric = addressNumeric,
                            AddressType = tag.AddressType,
                            Length = sizeInAddressUnits,
                            Tags = new List<OTTag> { tag }
                        };
                        batches.Add(currentBatch);
                    }
                    else
                    {
                        // Add to current batch
                        currentBatch.Tags.Add(tag);
                        // Length only grows, so a tag that lies fully inside the current span
                        // leaves the batch unchanged.
                        UpdateBatchBounds(currentBatch, addressNumeric, sizeInAddressUnits);
                    }
                }
            }

            return batches;
        }

        /// <summary>
        /// Parse numeric part of address by keeping only its digits (e.g., "HR100" -> 100, or "00030" -> 30)
        /// </summary>
        protected virtual int ParseAddressNumeric(string address)
        {
            // Remove all non-digit characters and parse
            var numericPart = new string(address.Where(char.IsDigit).ToArray());
            // Every digit in the address is kept and joined in order. An address with no digits
            // maps to 0, and a digit run beyond int range makes int.Parse throw.
            return string.IsNullOrEmpty(numericPart) ? 0 : int.Parse(numericPart);
        }

        /// <summary>
        /// Calculate the span (in adapter address units) of a tag, used for batch planning.
        /// 16-bit types occupy one unit, 32-bit types two, 64-bit types four; strings use
        /// their declared length (256 by default).
        /// </summary>
        protected virtual int GetTagSizeInAddressUnits(OTTag tag)
        {
            return tag.DataType switch
            {
                OTDataType.BOOL => 1,
                OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,
                OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WCHAR or OTDataType.DATE or OTDataType.WORD => 1,
                OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.TIME or OTDataType.TOD or OTDataType.DWORD => 2,
                OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 4,
                OTDataType.STRING => tag.Length > 1 ? tag.Length : 256, // Default string length
                _ => 1
            };
        }

        /// <summary>
        /// Check if tag can be added to existing batch
        /// </summary>
        protected virtual bool CanAddToBatch(TagBatch batch, int tagAddress, int tagSize, int maxGap, int maxBatchSize)
        {
            var batchEndAddress = batch.StartAddressNumeric + batch.Length;
            var gapFromBatch = tagAddress - batchEndAddress;
            var newBatchEndAddress = tagAddress + tagSize;
            var newBatchSize = newBatchEndAddress - batch.StartAddressNumeric;

            // A tag joins the batch only if it starts at or after the batch end, within maxGap
            // units of it, and the grown batch stays within maxBatchSize units. Example: batch
            // 100..101 (Length 2, end 102); a FLOAT at 105 gives gap 3 and new size 7, so it
            // joins. An overlapping tag gives a negative gap and starts a new batch.
            return (gapFromBatch >= 0 && gapFromBatch <= maxGap) && (newBatchSize <= maxBatchSize);
        }

        /// <summary>
        /// Update batch bounds when adding a tag
        /// </summary>
        protected virtual void UpdateBatchBounds(TagBatch batch, int tagAddress, int tagSize)
        {
            var tagEndAddress = tagAddress + tagSize;
            var batchEndAddress = batch.StartAddressNumeric + batch.Length;

            if (tagEndAddress > batchEndAddress)
            {
                batch.Length = tagEndAddress - batch.StartAddressNumeric;
            }
        }

        /// <summary>
        /// Extract TAG data from batch-read bytes.
        /// </summary>
        /// <remarks>
        /// For BOOL tags on bit-packed addresses (COIL / DISCRETE_INPUT) the batch buffer
        /// holds one byte per 8 bits, LSB-first: bit N of the buffer is
        /// <c>(buffer[N / 8] &gt;&gt; (N % 8)) &amp; 1</c>; the result is a single byte 0 or 1.
        ///
        /// <para>All other tags are extracted as whole registers: the byte offset is
        /// <c>(tagAddress - batchStart) * 2</c> and the length is the tag size in
        /// address units times 2.</para>
        /// </remarks>
        protected virtual byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            var tagAddress = ParseAddressNumeric(tag.Address);
            if ((tag.AddressType.ToUpper() == "COIL" || tag.AddressType.ToUpper() == "COILS" ||
                 tag.AddressType.ToUpper() == "DISCRETE_INPUT" || tag.AddressType.ToUpper() == "DISCRETE_INPUTS") &&
                tag.DataType == OTDataType.BOOL)
            {
                // Bit-packed convention: bit N of buffer is (buffer[N>>3] >> (N&7)) & 1.
                int bitIndex = tagAddress - batch.StartAddressNumeric;
                int byteIndex = bitIndex >> 3;
                int bit = bitIndex & 0x07;
                if (byteIndex >= batchData.Length)
                    throw new IndexOutOfRangeException($"Tag {tag.Name} data exceeds batch bounds");
                bool value = (batchData[byteIndex] & (1 << bit)) != 0;
                return new byte[] { (byte)(value ? 1 : 0) };
            }

            // Generic register-based byte extraction
            var byteOffset = (tagAddress - batch.StartAddressNumeric) * 2;
            var dataSize = GetTagSizeInAddressUnits(tag) * 2;
            // A slice that runs past the buffer throws. In the read loops this marks the tag, or
            // the whole batch in the single-batch path, as BAD.
            if (byteOffset + dataSize > batchData.Length)
                throw new IndexOutOfRangeException($"Tag {tag.Name} data exceeds batch bounds");
            var tagData = new byte[dataSize];
            Array.Copy(batchData, byteOffset, tagData, 0, dataSize);
            return tagData;
        }

        /// <summary>
        /// Optional per-tag post-processing of raw read bytes before parsing.
        /// Override in protocol adapters that need byte/word-swap corrections
        /// (e.g. Modbus float32 BE→LE double-word swap for real hardware compat).
        /// </summary>
        protected virtual Task<byte[]> PostProcessReadAsync(byte[] rawData, OTTag tag) =>
            Task.FromResult(rawData);

        /// <summary>
        /// Parse tag value based on data type.
        /// </summary>
        /// <remarks>
        /// <para><paramref name="data"/> is the slice of the batch read buffer for this one tag,
        /// as returned by <see cref="ExtractTagData"/>. Byte order and word order are applied
        /// first; if the slice is shorter than the data type requires, a warning is logged and
        /// 0 is returned.</para>
        ///
        /// <para>WORD, DWORD and LWORD values are returned as IEC hex strings
        /// (e.g. <c>16#ABCD</c>, <c>16#0001_FFFF</c>).</para>
        /// </remarks>
        protected virtual object ParseTagValue(byte[] data, OTTag tag)
        {
            // Apply byte order if needed
            // Convert to little-endian (x86/ARM processes are little-endian)
            if (tag.ByteOrder == ByteOrder.LittleEndian && !BitConverter.IsLittleEndian)
            {
                Array.Reverse(data); // Big-endian to little-endian only if CPU is big-endian
            }
            else if (tag.ByteOrder == ByteOrder.BigEndian && BitConverter.IsLittleEndian)
            {
                Array.Reverse(data); // Little-endian to big-endian only if CPU is little-endian
            }

            // Word order handling for multi-word values (32-bit and 64-bit)
            // Current state: data is in little-endian byte order (from above conversion)
            // Word order affects how 16-bit words are arranged within the value
            //
            // For LittleEndian word ordering: swap 16-bit words to correct big-endian PLC data
            // For BigEndian word ordering: data is already in correct order (no action needed)
            // ONLY for 32-bit and 64-bit data types
            if (data.Length >= 4 && tag.WordOrder == WordOrder.LittleEndian)
            {
                if (data.Length == 4)
                {
                    // 32-bit value: swap the two 16-bit words
                    // Input: [W0_high][W0_low][W1_high][W1_low] = [A][B][C][D]
                    // Output: [W1_low][W1_high][W0_low][W0_high] = [C][D][A][B]
                    var swappedData = new byte[4];
                    Array.Copy(data, 2, swappedData, 0, 2); // Move last word to first position
                    Array.Copy(data, 0, swappedData, 2, 2); // Move first word to second position
                    data = swappedData;
                }
                else if (data.Length == 8)
                {
                    // 64-bit value: swap the four 16-bit words
                    // Input: [W0_H][W0_L][W1_H][W1_L][W2_H][W2_L][W3_H][W3_L]
                    // Output: [W3_L][W3_H][W2_L][W2_H][W1_L][W1_H][W0_L][W0_H]
                    var swappedData = new byte[8];
                    Array.Copy(data, 6, swappedData, 0, 2); // W3 to position 0
                    Array.Copy(data, 4, swappedData, 2, 2); // W2 to position 1
                    Array.Copy(data, 2, swappedData, 4, 2); // W1 to position 2
                    Array.Copy(data, 0, swappedData, 6, 2); // W0 to position 3
                    data = swappedData;
                }
            }
            // For BigEndian word ordering: data is already big-endian (as received from PLC)
            // No additional word swapping needed - the initial byte order conversion was sufficient

            // Validate that the slice is long enough for the data type
            var expectedSize = tag.DataType switch
            {
                OTDataType.BOOL or OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,
                OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WCHAR or OTDataType.DATE or OTDataType.WORD => 2,
                OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.TIME or OTDataType.TOD or OTDataType.DWORD => 4,
                OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                _ => 0
            };
            // A short slice yields 0 instead of throwing, so the tag is still published with GOOD
            // quality, carrying this placeholder value. Types outside the table (expectedSize 0)
            // skip the check.
            if (expectedSize > 0 && data.Length < expectedSize)
            {
                // The log call is not awaited, because this method is synchronous.
                Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), nameof(ParseTagValue),
                    $"Tag '{tag.Name}': expected {expectedSize} bytes for {tag.DataType} but received {data.Length} bytes. " +
                    "Verify DATA_TYPE matches the device attribute type.");
                return 0;
            }

            // Parse the data type
            object rawValue = tag.DataType switch
            {
                OTDataType.BOOL => ParseBoolTag(data, tag),
                OTDataType.INT8 => ParseInt8Tag(data, tag),
                OTDataType.UINT8 => ParseUint8Tag(data, tag),
                OTDataType.INT16 => ParseInt16Tag(data, tag),
                OTDataType.UINT16 => ParseUint16Tag(data, tag),
                OTDataType.INT32 => ParseInt32Tag(data, tag),
                OTDataType.UINT32 => ParseUint32Tag(data, tag),
                OTDataType.INT64 => ParseInt64Tag(data, tag),
                OTDataType.UINT64 => ParseUint64Tag(data, tag),

                OTDataType.WORD => ParseWordTag(data, tag),
                OTDataType.DWORD => ParseDwordTag(data, tag),
                OTDataType.LWORD => ParseLwordTag(data, tag),

                OTDataType.FLOAT => ParseFloatTag(data, tag),
                OTDataType.DOUBLE => ParseDoubleTag(data, tag),

                OTDataType.STRING => ParseStringTag(data),
                OTDataType.CHAR => ParseCharTag(data),
                OTDataType.WCHAR => ParseWcharTag(data),

                OTDataType.TIME => ParseTimeTag(data),
                OTDataType.DATE => ParseDateTag(data),
                OTDataType.TOD => ParseTodTag(data),

                _ => 0 // ARRAY, STRUCT and other types are not decoded here
            };

            return rawValue;
        }

        // ---------------------------------------------------------------
        // Parse tag helpers, one per data type.
        // ---------------------------------------------------------------

        private object ParseBoolTag(byte[] data, OTTag tag)
            => data[0] != 0;

        private object ParseInt8Tag(byte[] data, OTTag tag)
            => (sbyte)data[0];

        private object ParseUint8Tag(byte[] data, OTTag tag)
            => data[0];

        private object ParseInt16Tag(byte[] data, OTTag tag)
            => BitConverter.ToInt16(data, 0);

        private object ParseUint16Tag(byte[] data, OTTag tag)
            => BitConverter.ToUInt16(data, 0);

        private object ParseInt32Tag(byte[] data, OTTag tag)
            => BitConverter.ToInt32(data, 0);

        private object ParseUint32Tag(byte[] data, OTTag tag)
            => BitConverter.ToUInt32(data, 0);

        private object ParseInt64Tag(byte[] data, OTTag tag)
            => BitConverter.ToInt64(data, 0);

        private object ParseUint64Tag(byte[] data, OTTag tag)
            => BitConverter.ToUInt64(data, 0);

        private object ParseWordTag(byte[] data, OTTag tag)
        {
            // IEC hex format: 16#XXXX
            var word = BitConverter.ToUInt16(data, 0);
            return $"16#{word:X4}";
        }

        private object ParseDwordTag(byte[] data, OTTag tag)
        {
            // IEC hex format: 16#XXXX_XXXX
            var dword = BitConverter.ToUInt32(data, 0);
            // Split into high and low 16-bit halves. Example: 0x0001FFFF -> "16#0001_FFFF".
            return $"16#{(dword >> 16):X4}_{(dword & 0xFFFFu):X4}";
        }

        private object ParseLwordTag(byte[] data, OTTag tag)
        {
            // IEC hex format: 16#XXXX_XXXX_XXXX_XXXX
            var lword = BitConverter.ToUInt64(data, 0);
            // Four 16-bit groups from most to least significant, each four hex digits wide.
            return $"16#{(lword >> 48):X4}_{((lword >> 32) & 0xFFFFUL):X4}_{((lword >> 16) & 0xFFFFUL):X4}_{(lword & 0xFFFFUL):X4}";
        }

        private object ParseFloatTag(byte[] data, OTTag tag)
            => BitConverter.ToSingle(data, 0);

        private object ParseDoubleTag(byte[] data, OTTag tag)
            => BitConverter.ToDouble(data, 0);

        private object ParseStringTag(byte[] data)
            => System.Text.Encoding.ASCII.GetString(data).TrimEnd('\0');

        private object ParseCharTag(byte[] data)
            => ((char)data[0]).ToString();

        private object ParseWcharTag(byte[] data)
            => System.Text.Encoding.Unicode.GetString(data, 0, 2);

        private object ParseTimeTag(byte[] data)
            => BitConverter.ToInt32(data, 0);

        private object ParseDateTag(byte[] data)
            => BitConverter.ToUInt16(data, 0);

        /// <summary>
        /// Parse TOD (Time of Day) - S7 format: milliseconds since midnight for current day.
        /// This is the S7 IEC_TOD format that resets at midnight each day.
        /// For elapsed-time semantics (cascading days), use DateTime type instead.
        /// </summary>
        private object ParseTodTag(byte[] data)
        {
            // S7 TOD: milliseconds since midnight (resets each day)
            var ms = BitConverter.ToUInt32(data, 0);
            var timeSpan = TimeSpan.FromMilliseconds(ms);
            // The format shows hours, minutes, seconds and milliseconds only. Example: 3723004 ms
            // -> "01:02:03.004". Whole days in the value do not appear.
            return timeSpan.ToString(@"hh\:mm\:ss\.fff");
        }

        /// <summary>
        /// Apply scaling: value * scaling + offset, clamped to MinValue/MaxValue.
        /// Without any scaling configured, the raw value is returned as double
        /// (rounded only for FLOAT/DOUBLE tags).
        /// </summary>
        protected virtual double ApplyScaling(object rawValue, OTTag tag)
        {
            // No scaling configured — return as double
            if (tag.Scaling == 1.0 && tag.Offset == 0 && tag.MinValue == null && tag.MaxValue == null)
            {
                var raw = Convert.ToDouble(rawValue);
                // Round only floating-point types
                return (tag.DataType == OTDataType.FLOAT || tag.DataType == OTDataType.DOUBLE)
                    ? Math.Round(raw, tag.DecimalPlaces) : raw;
            }
            // Example: raw 1234, Scaling 0.1, Offset -20 -> 103.4, then clamped to
            // MinValue/MaxValue and rounded. HandleTagWrite inverts this through
            // ApplyReverseScaling.
            var scaledValue = Convert.ToDouble(rawValue) * tag.Scaling + tag.Offset;
            if (tag.MinValue.HasValue && scaledValue < tag.MinValue.Value) scaledValue = tag.MinValue.Value;
            if (tag.MaxValue.HasValue && scaledValue > tag.MaxValue.Value) scaledValue = tag.MaxValue.Value;
            return Math.Round(scaledValue, tag.DecimalPlaces);
        }

        /// <summary>
        /// Check if value should be published based on deadband
        /// </summary>
        protected virtual bool ShouldPublish(OTTag tag, object newValue)
        {
            // The first read after start, or any read while LastValue is still null, always
            // publishes.
            if (tag.LastValue == null) return true;
            // No deadband means every GOOD read is republished, even when the value is unchanged.
            if (tag.Deadband == 0) return true; // No deadband = always publish

            try
            {
                var oldDouble = Convert.ToDouble(tag.LastValue);
                var newDouble = Convert.ToDouble(newValue);
                var diff = Math.Abs(newDouble - oldDouble);
                // Example: deadband 0.5, last 10.0, new 10.4 -> not published. New 10.5 ->
                // published, and LastValue moves to 10.5, so the next comparison is against 10.5.
                return diff >= tag.Deadband;
            }
            catch
            {
                // Non-numeric values such as strings and IEC hex text cannot be compared. They
                // throw here and are always published.
                return true; // On conversion error, publish anyway
            }
        }

        /// <summary>
        /// Publish TAG value to MQTT, either as a plain string or as a JSON envelope.
        /// </summary>
        protected virtual void PublishTag(OTTag tag, object? value)
        {
            string payload;

            if (tag.PublishMode == OTPublishMode.VALUE_ONLY)
            {
                // Plain-string mode.
                // BOOL → "true"/"false" (not "1"/"0"); numerics → G15/G7 invariant culture.
                if (value == null)
                    payload = "";
                else if (tag.DataType == OTDataType.BOOL)
                {
                    var boolVal = value switch
                    {
                        bool b => b,
                        double d => d != 0.0,
                        float f => f != 0.0f,
                        int i => i != 0,
                        _ => false
                    };
                    payload = boolVal ? "true" : "false";
                }
                else if (value is double dVal)
                    payload = dVal.ToString("G15", System.Globalization.CultureInfo.InvariantCulture);
                else if (value is float fVal)
                    payload = fVal.ToString("G7", System.Globalization.CultureInfo.InvariantCulture);
                else
                    payload = value.ToString() ?? "";
            }
            else
            {
                // Envelope mode: JSON object with value, quality and metadata.
                //
                // BOOL normalization: scaled BOOL values arrive as 1.0/0.0; convert them back
                // to a real boolean so the envelope carries true/false.
                object? envelopeValue = value;
                if (tag.DataType == OTDataType.BOOL)
                {
                    envelopeValue = value switch
                    {
                        bool b => b,
                        double d => d != 0.0,
                        float f => f != 0.0f,
                        int i => i != 0,
                        _ => value
                    };
                }

                var envelope = new
                {
                    name = tag.Name,
                    value = envelopeValue,
                    unit = tag.Unit,
                    quality = tag.Quality.ToString(),
                    source = tag.Address,
                    type = tag.DataType.ToString(),
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                    description = tag.Description
                };
                payload = JsonConvert.SerializeObject(envelope);
            }

            StationRuntime.SendPublishOfTopic(tag.SourceTopic, payload, Name, 0, true);
        }

        /// <summary>
        /// Execute legacy database query (for backward compatibility with old JSON format)
        /// This method can be overridden by derived classes to restore database functionality
        /// </summary>
        protected virtual Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object>? parameters = null)
        {
            // Default: fail for TAG-based routes
            // Derived classes can override to support both TAG-based and SQL-based operations
            return Task.FromException(new NotSupportedException("Legacy query execution not implemented in base class"));
        }

        /// <summary>
        /// Execute legacy database query from string payload (for Store method)
        /// </summary>
        protected virtual Task ExecuteLegacyQuery(string payload)
        {
            return Task.FromException(new NotSupportedException("Legacy query execution not implemented in base class"));
        }
        #endregion

        #region Start/Stop with Disposal

        public virtual async Task StartAsync()
        {
            if (_isRunning) return;

            // A source cancelled by an earlier StopAsync is replaced so the loops run again.
            if (_cancellationTokenSource.IsCancellationRequested)
            {
                _cancellationTokenSource = new CancellationTokenSource();
            }

            // Set before connecting so that the monitor and polling loops started below see a
            // running route even when the first connect fails.
            _isRunning = true;

            // Record CONNECTING: route setup now begins (adapter connect + event scheduling).
            Status.RecordConnecting();

            try
            {
                var connected = await _adapter.ConnectAsync();
                if (connected)
                {
                    Status.RecordConnected();
                }
                // A failed initial connect does not fail StartAsync. The route starts in
                // Reconnecting and the monitor retries every 2 seconds.
                if (!connected)
                {
                    Status.RecordReconnecting();
                    await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), nameof(StartAsync),
                        $"Initial connection failed for route '{Name}'. Route will start and retry connection in background.");
                    // Don't throw - let the route start anyway and retry in background
                }

                // Start background reconnection monitor
                _reconnectionMonitorTask = Task.Run(async () =>
                {
                    await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(OTRouteBase), "ReconnectionMonitor",
                        $"Route '{Name}': Reconnection monitor started");

                    while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        try
                        {
                            await Task.Delay(2000, _cancellationTokenSource.Token);

                            // Check if adapter is disconnected
                            if (!_adapter.IsConnected && !_isReconnecting)
                            {
                                _isReconnecting = true;
                                _lastReconnectAttempt = DateTime.UtcNow;
                                Status.RecordReconnecting();

                                try
                                {
                                    await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), "ReconnectionMonitor",
                                        $"Route '{Name}': Connection lost detected. Attempting to reconnect to {_adapter.ProtocolName}...");

                                    var reconnected = await _adapter.ConnectAsync();
                                    if (reconnected)
                                    {
                                        Status.RecordConnected();
                                        await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(OTRouteBase), "ReconnectionMonitor",
                                            $"Route '{Name}': Successfully reconnected to {_adapter.ProtocolName} device");
                                        // Same reset as the read-path reconnect: backoff and
                                        // log-once state start fresh.
                                        _consecutiveErrors.Clear();
                                        _nextAllowedReadTime.Clear();
                                        _hasLoggedConnectionError.Clear();
                                    }
                                    else
                                    {
                                        await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), "ReconnectionMonitor",
                                            $"Route '{Name}': Reconnection returned false. Will retry in 2 seconds.");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), "ReconnectionMonitor",
                                        $"Route '{Name}': Reconnection attempt failed: {ex.Message}. Will retry in 2 seconds.");
                                }
                                finally
                                {
                                    _isReconnecting = false;
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            break;
                        }
                        catch (Exception ex)
                        {
                            await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(OTRouteBase), "ReconnectionMonitor",
                                $"Route '{Name}': Error in reconnection monitor: {ex.Message}");
                        }
                    }

                    await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(OTRouteBase), "ReconnectionMonitor",
                        $"Route '{Name}': Reconnection monitor stopped");
                }, _cancellationTokenSource.Token);

                // Create snapshot to avoid "Collection was modified" exception during iteration
                var eventsToSchedule = _events.ToList();
                foreach (var (eventName, dbEvent) in eventsToSchedule)
                {
                    if (dbEvent.Type == EventType.Scheduled && !string.IsNullOrEmpty(dbEvent.Schedule))
                    {
                        // For TAG-based polling
                        if (_mappingTags.ContainsKey(eventName))
                        {
                            // An unparseable schedule gives 0 ms, which goes to the fast loop and
                            // runs at 1 ms.
                            var interval = ParseScheduleToMilliseconds(dbEvent.Schedule);
                            await ExecuteTagPolling(eventName, _mappingTags[eventName], interval);

                            // ALSO: Register writable TAGs for subscription even for scheduled mappings
                            RegisterWritableTags(_mappingTags[eventName]);
                        }
                        else
                        {
                            // For legacy scheduled events (database queries)
                            var intervalSeconds = ParseScheduleToMilliseconds(dbEvent.Schedule) / 1000;
                            if (intervalSeconds <= 0) continue; // Skip invalid schedules
                            
                            var timer = new Timer(async _ =>
                            {
                                // Exceptions thrown from this async timer callback are not
                                // observed by the timer, so they are caught here.
                                try
                                {
                                    await ExecuteEventAsync(eventName);
                                }
                                catch (Exception ex)
                                {
                                    await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(OTRouteBase), nameof(StartAsync),
                                        $"Scheduled event '{eventName}' failed in route '{Name}': {ex.Message}");
                                }
                            }, null, TimeSpan.Zero, TimeSpan.FromSeconds(intervalSeconds));

                            _scheduledTimers[eventName] = timer;
                        }
                    }
                }

                // Register ALL TAG mappings that have writable tags, regardless of whether they're in _events
                // This handles cases where a mapping group has no scheduled polling but has writable tags
                foreach (var (mappingName, tags) in _mappingTags)
                {
                    // Skip if this was already registered as a scheduled event (avoid duplicate registration)
                    if (!_events.ContainsKey(mappingName) || _events[mappingName].Type != EventType.Scheduled)
                    {
                        // Register writable TAGs for this mapping group
                        RegisterWritableTags(tags);
                    }
                }

                // Rebuild topic routing map so TAG mapping is found at topic change
                ScriptManager.RebuildTopicRoutingMap();
                ScriptManager.RegisterTopics();

                await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(OTRouteBase), nameof(StartAsync),
                    $"{_adapter.ProtocolName} route '{Name}' started successfully");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(OTRouteBase), nameof(StartAsync),
                    $"Failed to start route '{Name}': {ex.Message}");
                // Failures after _isRunning was set leave it true, so a second StartAsync returns
                // early.
                throw;
            }
        }

        /// <summary>
        /// Register TAGs with WRITABLE=true for subscription
        /// </summary>
        protected virtual void RegisterWritableTags(List<OTTag> tags)
        {
            foreach (var tag in tags.Where(t => t.Writable))
            {
                if (string.IsNullOrEmpty(tag.DestinationTopic))
                {
                    // Not awaited. A writable tag with no destination topic gets no write event.
                    Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), nameof(RegisterWritableTags),
                        $"TAG '{tag.Name}' is WRITABLE but has no DESTINATION_TOPIC - skipping");
                    continue;
                }

                // Create internal event for writing this tag
                var writeEvent = new DatabaseEvent
                {
                    Name = tag.Name + "_Write",
                    Type = EventType.Triggered,
                    SourceTopic = tag.DestinationTopic,
                    DestinationTopic = "",
                    Query = ""
                };

                AddEvent(writeEvent);
                RouteEventController.RegisterTopicTriggeredRoute(Name, writeEvent.Name, writeEvent);

                Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(OTRouteBase), nameof(RegisterWritableTags),
                    $"TAG '{tag.Name}' configured as WRITABLE - subscribed to '{tag.DestinationTopic}'");
            }
        }

        /// <summary>
        /// Handle write request when TAG subscription receives message
        /// </summary>
        protected virtual async Task HandleTagWrite(OTTag tag, string payload)
        {
            try
            {
                // Check connection before writing
                if (!_adapter.IsConnected)
                {
                    await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(OTRouteBase), nameof(HandleTagWrite),
                        $"Cannot write to TAG '{tag.Name}' - adapter is disconnected. Background reconnection is in progress.");

                    // Try to reconnect immediately if cooldown expired
                    if (!_isReconnecting && (DateTime.UtcNow - _lastReconnectAttempt) > _reconnectInterval)
                    {
                        _lastReconnectAttempt = DateTime.UtcNow;
                        _ = Task.Run(async () =>
                        {
                            if (_isReconnecting) return;
                            _isReconnecting = true;
                            try
                            {
                                await _adapter.ConnectAsync();
                            }
                            finally
                            {
                                _isReconnecting = false;
                            }
                        });
                    }
                    return;
                }

                // Parse payload according to TAG data type
                var value = ParseIncomingValue(payload, tag.DataType);

                // Convert to bytes
                byte[] rawBytes;

                // Check data type first for string-like types (STRING, CHAR, ARRAY, STRUCT)
                // These should NOT have scaling applied
                if (tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR || 
                    tag.DataType == OTDataType.ARRAY || tag.DataType == OTDataType.STRUCT)
                {
                    // String-like types: convert directly from string, no scaling
                    rawBytes = ConvertStringToBytes(value?.ToString() ?? "", tag);
                }
                // Then check for hex bit-string types
                else if (tag.DataType == OTDataType.WORD || tag.DataType == OTDataType.DWORD || tag.DataType == OTDataType.LWORD)
                {
                    // Bit-string types: written as-is, no reverse scaling
                    if (value is ulong lword)
                    {
                        // Each 32-bit half is exact as a double, so the halves are converted apart in
                        // the route's byte layout and merged, keeping every bit
                        rawBytes = ConvertValueToBytes(lword & 0xFFFFFFFF00000000UL, tag)
                            .Zip(ConvertValueToBytes(lword & 0xFFFFFFFFUL, tag), (high, low) => (byte)(high | low)).ToArray();
                    }
                    else
                    {
                        rawBytes = ConvertValueToBytes(Convert.ToDouble(value), tag);
                    }
                }
                else if (tag.DataType == OTDataType.WCHAR && value is string wchar && wchar.Length == 1)
                {
                    // Wide character: written as its UTF-16 code unit, no reverse scaling
                    rawBytes = ConvertValueToBytes(wchar[0], tag);
                }
                else
                {
                    // Numeric types: apply reverse scaling: raw = (engineered - offset) / scaling
                    var processValue = ApplyReverseScaling(value, tag);
                    rawBytes = ConvertValueToBytes(processValue, tag);
                }

                // Write to adapter
                await _adapter.WriteAsync(tag.Address, rawBytes, GetWriteParameterForAdapter(tag));

                // Write succeeded - publish write result back
                PublishWriteResult(tag, true, payload, null);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(OTRouteBase), nameof(HandleTagWrite),
                    $"Failed to write to TAG '{tag.Name}': {ex.Message}");
                PublishWriteResult(tag, false, null, ex.Message);
            }
        }

        /// <summary>
        /// Override to return the write parameter that the adapter actually interprets.
        /// Default: return AddressType as-is.
        /// </summary>
        protected virtual string GetWriteParameterForAdapter(OTTag tag) => tag.AddressType;

        /// <summary>
        /// Publish write result to the tag's destination topic + "/result"
        /// Format: {"success":true, "route":"ROUTE", "type":"TAG_NAME", "address":"ADDRESS", "value":"Published_Value", "timestamp":"..."}
        /// </summary>
        private void PublishWriteResult(OTTag tag, bool success, string? value, string? error)
        {
            if (string.IsNullOrEmpty(tag.DestinationTopic)) return;

            // Trailing slashes are trimmed first. Example: "plant/sp/" -> "plant/sp/result".
            var resultTopic = tag.DestinationTopic.TrimEnd('/') + "/result";

            string resultPayload;
            if (success)
            {
                resultPayload = JsonConvert.SerializeObject(new
                {
                    success = true,
                    route = Name,
                    type = tag.Name,
                    address = tag.Address,
                    value = value,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
            }
            else
            {
                resultPayload = JsonConvert.SerializeObject(new
                {
                    success = false,
                    route = Name,
                    error = error ?? "Unknown error",
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
            }

            try
            {
                // Results are not retained, unlike tag values.
                StationRuntime.SendPublishOfTopic(resultTopic, resultPayload, Name, 0, false);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), nameof(PublishWriteResult),
                    $"Failed to publish write result to '{resultTopic}': {ex.Message}");
            }
        }

        /// <summary>
        /// Parse incoming MQTT payload into appropriate value based on data type
        /// Numeric inputs are engineering values (they travel through
        /// <see cref="ApplyReverseScaling"/> immediately after).
        /// </summary>
        protected virtual object ParseIncomingValue(string payload, OTDataType dataType)
        {
            // Leading and trailing whitespace is ignored for every type, including STRING.
            payload = payload.Trim();

            return dataType switch
            {
                OTDataType.BOOL => payload.ToLower() switch
                {
                    "true" or "1" => true,
                    "false" or "0" => false,
                    _ => throw new ArgumentException($"Invalid value for BOOL: expected true/false/1/0, got '{payload}'")
                },
                OTDataType.INT8 => ParseNumericValue(payload, sbyte.Parse, "INT8", "-128 to 127"),
                OTDataType.UINT8 => ParseNumericValue(payload, byte.Parse, "UINT8", "0-255"),
                OTDataType.INT16 => ParseNumericValue(payload, short.Parse, "INT16", "-32768 to 32767"),
                OTDataType.UINT16 => ParseNumericValue(payload, ushort.Parse, "UINT16", "0-65535"),
                OTDataType.INT32 => ParseNumericValue(payload, int.Parse, "INT32", "numeric value", "value out of range"),
                OTDataType.UINT32 => ParseNumericValue(payload, uint.Parse, "UINT32", "0 to 4294967295"),
                OTDataType.INT64 => ParseNumericValue(payload, long.Parse, "INT64", "numeric value", "value out of range"),
                OTDataType.UINT64 => ParseNumericValue(payload, ulong.Parse, "UINT64", "0 to 18446744073709551615"),
                // Float/Double accept decimal notation (invariant culture)
                OTDataType.FLOAT => float.TryParse(payload, System.Globalization.CultureInfo.InvariantCulture, out var floatVal) ? floatVal :
                    throw new ArgumentException($"Invalid value for FLOAT: expected numeric value, got '{payload}'"),
                OTDataType.DOUBLE => double.TryParse(payload, System.Globalization.CultureInfo.InvariantCulture, out var doubleVal) ? doubleVal :
                    throw new ArgumentException($"Invalid value for DOUBLE: expected numeric value, got '{payload}'"),
                OTDataType.WORD => ushort.TryParse(NormalizeHexInput(payload), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var wordVal) ? wordVal :
                    throw new ArgumentException($"Invalid value for WORD: expected hex (16#XXXX, 0xXXXX, or plain hex), got '{payload}'"),
                OTDataType.DWORD => uint.TryParse(NormalizeHexInput(payload), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var dwordVal) ? dwordVal :
                    throw new ArgumentException($"Invalid value for DWORD: expected hex (16#XXXX_XXXX, 0xXXXXXXXX, or plain hex), got '{payload}'"),
                OTDataType.LWORD => ulong.TryParse(NormalizeHexInput(payload), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var lwordVal) ? lwordVal :
                    throw new ArgumentException($"Invalid value for LWORD: expected hex (16#XXXX_XXXX_XXXX_XXXX, 0x..., or plain hex), got '{payload}'"),
                OTDataType.STRING => payload, // STRING is string
                OTDataType.CHAR => payload, // CHAR is string (single character)
                OTDataType.WCHAR => payload, // WCHAR is string (wide character)
                OTDataType.ARRAY => payload, // Return parsed string, arrays need special handling
                OTDataType.STRUCT => payload, // Return parsed string, structures need special handling
                OTDataType.TIME => payload.StartsWith("T#", StringComparison.OrdinalIgnoreCase)
                    ? ParseIecTime(payload)
                    : ParseNumericValue(payload, int.Parse, "TIME", "milliseconds or T# format"),
                OTDataType.DATE => ParseNumericValue(payload, ushort.Parse, "DATE", "numeric days value"),
                OTDataType.TOD => payload.Contains(":")
                    ? (TimeSpan.TryParse(payload, out var tod)
                        ? (uint)tod.TotalMilliseconds
                        : throw new ArgumentException($"Invalid TOD value: expected HH:mm:ss format, got '{payload}'"))
                    : ParseNumericValue(payload, uint.Parse, "TOD", "milliseconds or HH:mm:ss"),
                _ => double.TryParse(payload, System.Globalization.CultureInfo.InvariantCulture, out var numVal) ? numVal :
                    throw new ArgumentException($"Invalid value for {dataType}: expected numeric value, got '{payload}'")
            };
        }

        /// <summary>
        /// Parse a numeric value using the specified parser function, throwing
        /// a descriptive error on FormatException / OverflowException.
        /// </summary>
        private static T ParseNumericValue<T>(
            string payload,
            Func<string, System.Globalization.NumberStyles, IFormatProvider?, T> parser,
            string typeName, string rangeHint, string? overflowHint = null) where T : notnull
        {
            try
            {
                // Integer styles with invariant culture: surrounding whitespace and a leading sign
                // are allowed, decimals are not.
                return parser(payload, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (FormatException)
            {
                throw new ArgumentException($"Invalid value for {typeName}: expected {rangeHint}, got '{payload}'");
            }
            catch (OverflowException)
            {
                var detail = overflowHint ?? "expected " + rangeHint;
                throw new ArgumentException($"Invalid value for {typeName}: {detail}, got '{payload}'");
            }
        }

        /// <summary>
        /// Strip <c>16#</c> or <c>0x</c> prefix from hex input, also remove underscores.
        /// Returns the plain hex string for <see cref="ushort.Parse(string)"/> / <see cref="uint.Parse(string)"/> /
        /// <see cref="ulong.Parse(string)"/> with <see cref="System.Globalization.NumberStyles.HexNumber"/>.
        /// </summary>
        private static string NormalizeHexInput(string input)
        {
            input = input.Trim();
            if (input.StartsWith("16#", StringComparison.OrdinalIgnoreCase))
                input = input.Substring(3);
            else if (input.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                input = input.Substring(2);
            // Underscores are removed anywhere in the string, not only between groups.
            return input.Replace("_", "");
        }

        /// <summary>
        /// Parse an IEC T# duration (ms, s or m suffix, milliseconds without suffix) to milliseconds.
        /// </summary>
        private static int ParseIecTime(string payload)
        {
            var text = payload.Substring(2);
            var factor = 1;
            if (text.EndsWith("ms", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(0, text.Length - 2);
            }
            else if (text.EndsWith("s", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(0, text.Length - 1);
                factor = 1000;
            }
            else if (text.EndsWith("m", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(0, text.Length - 1);
                factor = 60000;
            }
            if (!int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var t))
                throw new ArgumentException($"Invalid TIME value: '{payload}'");
            return checked(t * factor);
        }

        /// <summary>
        /// JSON-escapes text (outer quotes cut off), so topic text put into a query stays inside its string value.
        /// </summary>
        protected static string EscapeJsonText(string text)
        {
            string quoted = JsonConvert.ToString(text ?? "");
            return quoted.Substring(1, quoted.Length - 2);
        }

        /// <summary>
        /// Reverse the order of the 16-bit words in a 32- or 64-bit value, mirroring the read-side word swap.
        /// </summary>
        protected static byte[] SwapWords(byte[] data)
        {
            var swapped = new byte[data.Length];
            for (int i = 0; i < data.Length; i += 2)
                Array.Copy(data, i, swapped, data.Length - 2 - i, 2);
            return swapped;
        }

        /// <summary>
        /// Apply reverse scaling: raw = (engineered - offset) / scaling
        /// Converts HMI-visible (engineered) values back to PLC-native (raw) values
        /// </summary>
        protected virtual double ApplyReverseScaling(object engineeredValue, OTTag tag)
        {
            var engineeredDouble = Convert.ToDouble(engineeredValue);
            // Inverse of ApplyScaling. Example: 103.4 with Offset -20 and Scaling 0.1 -> 1234. The
            // clamp is not inverted, and Scaling 0 divides by zero in double arithmetic, giving
            // infinity or NaN rather than an exception.
            return (engineeredDouble - tag.Offset) / tag.Scaling;
        }

        /// <summary>
        /// Convert string to byte array for ARRAY/CHAR/STRING types
        /// Strings are arrays of CHAR with padding/truncation at declared DATA_LENGTH.
        /// </summary>
        protected virtual byte[] ConvertStringToBytes(string value, OTTag tag)
        {
            // UTF-8 encode, then pad/truncate at DATA_LENGTH (or 256 default).
            var bytes = Encoding.UTF8.GetBytes(value);
            // Declared Length of 0 or less uses 256. The write always has exactly this many bytes,
            // so a UTF-8 multi-byte character may be cut at the end.
            var expectedLength = tag.Length > 0 ? tag.Length : 256;

            if (bytes.Length > expectedLength)
            {
                // Truncate to declared length
                var truncated = new byte[expectedLength];
                Array.Copy(bytes, 0, truncated, 0, expectedLength);
                return truncated;
            }
            else if (bytes.Length < expectedLength)
            {
                // Pad with zeros
                var padded = new byte[expectedLength];
                Array.Copy(bytes, 0, padded, 0, bytes.Length);
                return padded;
            }

            return bytes;
        }

        /// <summary>
        /// Convert value to byte array based on data type.
        /// </summary>
        protected virtual byte[] ConvertValueToBytes(double value, OTTag tag)
        {
            byte[] bytes;

            switch (tag.DataType)
            {
                case OTDataType.BOOL:
                    // Single-byte boolean: any non-zero value is true
                    bytes = BitConverter.GetBytes(value != 0);
                    break;

                case OTDataType.INT8:
                    // Double-to-integer casts truncate toward zero. Out-of-range values are not
                    // checked here.
                    bytes = new byte[] { (byte)(sbyte)value };
                    break;

                case OTDataType.UINT8:
                    bytes = new byte[] { (byte)value };
                    break;

                case OTDataType.INT16:
                    bytes = BitConverter.GetBytes((short)value);
                    break;

                case OTDataType.UINT16:
                case OTDataType.WORD:
                    bytes = BitConverter.GetBytes((ushort)value);
                    break;

                case OTDataType.INT32:
                    bytes = BitConverter.GetBytes((int)value);
                    break;

                case OTDataType.UINT32:
                case OTDataType.DWORD:
                    bytes = BitConverter.GetBytes((uint)value);
                    break;

                case OTDataType.INT64:
                    bytes = BitConverter.GetBytes((long)value);
                    break;

                case OTDataType.UINT64:
                case OTDataType.LWORD:
                    bytes = BitConverter.GetBytes((ulong)value);
                    break;

                case OTDataType.FLOAT:
                    bytes = BitConverter.GetBytes((float)value);
                    break;

                case OTDataType.DOUBLE:
                    bytes = BitConverter.GetBytes(value);
                    break;

                case OTDataType.WCHAR:
                    bytes = BitConverter.GetBytes((ushort)value);
                    break;

                case OTDataType.TIME:
                    bytes = BitConverter.GetBytes((int)value);
                    break;

                case OTDataType.DATE:
                    bytes = BitConverter.GetBytes((ushort)value);
                    break;

                case OTDataType.TOD:
                    bytes = BitConverter.GetBytes((uint)value);
                    break;

                // Unlisted types are written as 16 bits.
                default:
                    bytes = BitConverter.GetBytes((ushort)value);
                    break;
            }

            // Apply word order - swap 16-bit words for little-endian word order, as on read
            if (tag.WordOrder == WordOrder.LittleEndian && (bytes.Length == 4 || bytes.Length == 8))
            {
                bytes = SwapWords(bytes);
            }

            // Apply byte order - reverse for big-endian targets on little-endian CPUs
            if (tag.ByteOrder == ByteOrder.BigEndian && BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes); // Little-endian to big-endian
            }

            return bytes;
        }
        public virtual async Task StopAsync()
        {
            if (!_isRunning) return;

            await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(OTRouteBase), nameof(StopAsync),
                $"Stopping {_adapter.ProtocolName} route '{Name}'...");

            // Cleared first, so polling loops and timer callbacks stop starting new reads before
            // the timers are disposed.
            _isRunning = false;

            // Dispose timers
            var timerCount = _scheduledTimers.Count;
            foreach (var timer in _scheduledTimers.Values)
            {
                timer?.Dispose();
            }
            _scheduledTimers.Clear();

            if (timerCount > 0)
            {
                await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(OTRouteBase), nameof(StopAsync),
                    $"Disposed {timerCount} timer(s)");
            }

            // Record that the route is no longer ready, before blocking on the long disconnect.
            Status.RecordDisconnected();

            // Disconnect adapter with try-catch
            try
            {
                await _adapter.DisconnectAsync();
                await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(OTRouteBase), nameof(StopAsync),
                    "Adapter disconnected");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), nameof(StopAsync),
                    $"Error disconnecting adapter: {ex.Message}");
            }

            // Cancel all background tasks
            try
            {
                // Cancelled only after the disconnect. StartAsync replaces a cancelled source, so a
                // restarted route's loops run again.
                _cancellationTokenSource.Cancel();
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), nameof(StopAsync),
                    $"Error cancelling tasks: {ex.Message}");
            }

            // Wait for reconnection monitor to complete (with timeout)
            if (_reconnectionMonitorTask != null)
            {
                try
                {
                    // Shutdown waits at most 500 ms for the monitor and 100 ms for the fast loops,
                    // then continues whether or not they have finished.
                    var timeoutTask = Task.Delay(500); // 500ms timeout to avoid blocking shutdown
                    var monitorTask = _reconnectionMonitorTask;
                    var completedTask = await Task.WhenAny(monitorTask, timeoutTask);
                    if (completedTask != monitorTask)
                    {
                        await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), nameof(StopAsync),
                            "Reconnection monitor did not stop within timeout, continuing with shutdown");
                    }
                    else
                    {
                        await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(OTRouteBase), nameof(StopAsync),
                            "Reconnection monitor stopped successfully");
                    }
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), nameof(StopAsync),
                        $"Error waiting for reconnection monitor: {ex.Message}");
                }
            }

            // Wait briefly for all fast polling tasks
            if (_fastPollingTasks.Count > 0)
            {
                try
                {
                    var taskTimeout = Task.Delay(100); // 100ms timeout for the task group
                    await Task.WhenAny(Task.WhenAll(_fastPollingTasks.Values.ToArray()), taskTimeout);
                }
                catch
                {
                    // Expected when tasks are cancelled
                }
                // Fast-loop tasks are forgotten even if they are still running after the timeout.
                _fastPollingTasks.Clear();
            }

            // Clear tracking dictionaries to prevent memory leaks and stale state
            _consecutiveErrors.Clear();
            _nextAllowedReadTime.Clear();

            // Clear all topics with retained messages to remove stale offline data
            foreach (var tags in _mappingTags.Values)
            {
                foreach (var tag in tags)
                {
                    // Clear read topic if configured
                    if (!string.IsNullOrEmpty(tag.SourceTopic))
                    {
                        try
                        {
                            // An empty retained payload clears the retained value on each read
                            // topic, so subscribers do not see stale values while the route is
                            // stopped.
                            StationRuntime.SendPublishOfTopic(tag.SourceTopic, "", Name, 0, true);
                            await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(OTRouteBase), nameof(StopAsync),
                                $"Cleared topic '{tag.SourceTopic}' for tag '{tag.Name}'");
                        }
                        catch (Exception ex)
                        {
                            await Logger.LogEventAsync(Level.Warning, Outcome.Fail, nameof(OTRouteBase), nameof(StopAsync),
                                $"Failed to clear topic for tag '{tag.Name}': {ex.Message}");
                        }
                    }

                    // Clearing the DESTINATION topic is not needed for writable tags - they don't have retained messages
                    // Only read topics (scheduled polling) get retained messages from publisher
                    if (tag.Writable)
                    {
                        await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(OTRouteBase), nameof(StopAsync),
                            $"Cleaning up writable tag '{tag.Name}'");
                    }
                }
            }

            // Tag groups are dropped on stop. They must be added again with AddTagsToMapping
            // before the next StartAsync, or nothing will be polled.
            _mappingTags.Clear();

            await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(OTRouteBase), nameof(StopAsync),
                $"{_adapter.ProtocolName} route '{Name}' stopped successfully");
        }

        /// <summary>
        /// Parse schedule string to milliseconds with support for:
        /// "20 millisecond", "20 miliseconds", "2 second", "2 seconds", "1 minute", "10 hours", "2 days"
        /// </summary>
        /// <remarks>
        /// Accepts a misspelled <c>miliseconds</c> (single-letter) for schedule
        /// input.
        /// </remarks>
        public static int ParseScheduleToMilliseconds(string schedule)
        {
            if (string.IsNullOrWhiteSpace(schedule))
                return 0;

            // Exactly two space-separated parts are required: an integer and a unit. "1.5 seconds"
            // or "2s" gives 0.
            var parts = schedule.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2)
                return 0;

            if (!int.TryParse(parts[0], out var value))
                return 0;

            // The product is capped to the int range. Example: "25 days" exceeds int range and
            // gives int.MaxValue.
            return parts[1].ToLowerInvariant() switch
            {
                "millisecond" or "miliseconds" or "milliseconds" or "milisecond" => value,
                "second" or "seconds" => (int)Math.Clamp((long)value * 1000, int.MinValue, int.MaxValue),
                "minute" or "minutes" => (int)Math.Clamp((long)value * 60 * 1000, int.MinValue, int.MaxValue),
                "hour" or "hours" => (int)Math.Clamp((long)value * 3600 * 1000, int.MinValue, int.MaxValue),
                "days" or "day" => (int)Math.Clamp((long)value * 86400 * 1000, int.MinValue, int.MaxValue),
                _ => 0
            };
        }

        /// <summary>
        /// Add TAG group to mapping
        /// </summary>
        public void AddTagsToMapping(string mappingName, List<OTTag> tags)
        {
            // Replaces any existing group. A running route only starts polling the new group at
            // the next StartAsync.
            _mappingTags[mappingName] = tags;
        }

        /// <summary>
        /// Get TAGs for mapping
        /// </summary>
        public List<OTTag>? GetTagsForMapping(string mappingName)
        {
            return _mappingTags.TryGetValue(mappingName, out var tags) ? tags : null;
        }

        #endregion
    }
}
