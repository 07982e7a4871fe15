using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using TalroTix.Routes.Base;
using TalroTix.Station;
using TalroTix.Helpers;
using TalroTix.MQTT;
using TalroTix.Routes.Persistence;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Shared base for OT EndPoints that act as a protocol server (e.g. OPC‑UA, Modbus, S7).
    /// Holds the common OT mapping state (tags per mapping, topic→data-point map, wildcard mappings) and
    /// the IEventBasedRoute lifecycle.
    /// </summary>
    public abstract class OTServerRouteBase : IEventBasedRoute, TalroTix.Routes.Base.IMonitoredRoute
    {
        public string Name { get; }
        public RouteStatus Status { get; } = new RouteStatus(20);

        protected readonly Dictionary<string, DatabaseEvent> _events = new();

        // Tags per logical mapping name.
        protected readonly Dictionary<string, List<OTTag>> _mappingTags = new();

        // MQTT topic -> data point (single-tag mappings addressed by their MQTT Topic).
        protected readonly ConcurrentDictionary<string, OTTag> _topicToTag = new();

        // logical mapping name -> wildcard MQTT filter (for array bindings).
        protected readonly ConcurrentDictionary<string, string> _wildcardMappings = new();

        protected volatile bool _isRunning;

        // Self-round-trip suppression: a value this route publishes (server -> broker -> server)
        // is recognized here so it isn't re-applied locally. Tracked by value+time.
        // The TTL is short enough that a genuine remote write of the same value (arriving later) is applied.
        private static readonly TimeSpan SelfPublishTtl = TimeSpan.FromSeconds(2);
        private readonly ConcurrentDictionary<string, (string Value, DateTime When)> _selfPublished = new();

        protected OTServerRouteBase(string name)
        {
            Name = name;
        }

        protected string GetLogName() => GetType().Name + " (" + Name + ")";

        #region Route persistence (last-known-value snapshot)

        /// <summary>The OT server port this route listens on - the base claims it globally (one route owns a port at a time).</summary>
        protected abstract int ServerPort { get; }

        // Port -> owning route name, so no two OT servers bind the same port. Static = shared across all routes in this broker.
        private static readonly ConcurrentDictionary<int, string> _claimedPorts = new();

        private bool _persistenceEnabled;
        private RoutePersistenceStore? _persistStore;
        private RoutePersistenceWriter? _persistWriter;
        private readonly HashSet<string> _persistedTopics = new();          // data points with persistence on
        private readonly HashSet<string> _restoredAuthoritativeTopics = new(); // don't reseed these from retained
        protected IReadOnlyCollection<string> RestoredAuthoritativeTopics => _restoredAuthoritativeTopics;

        /// <summary>
        /// Registers mapping tags and builds the MQTT topic lookup.
        /// 
        /// `mappingPersistOverride` is the mapping's persistence override (default inherits). When persistence is
        /// enabled, a data point is snapshotted if the persistence policy resolves to persist for it.
        /// </summary>
        public virtual void AddTagsToMapping(string mappingName, List<OTTag> tags, bool? mappingPersistOverride = null)
        {
            // Replaces this mapping's tag list. Topics from a previous list for the same name stay
            // in _topicToTag and _persistedTopics.
            _mappingTags[mappingName] = tags;
            // Tags without a SourceTopic are kept in the mapping, but messages can never reach
            // them and the fingerprint leaves them out.
            foreach (var tag in tags.Where(t => !string.IsNullOrEmpty(t.SourceTopic)))
            {
                // If two tags share a topic, the one added last receives its messages.
                _topicToTag[tag.SourceTopic!] = tag;
                // Persistence is decided here, at registration time, so EnablePersistence must run
                // before this; tags added earlier are never snapshotted.
                if (_persistenceEnabled && PersistencePolicy.ShouldPersist(true, mappingPersistOverride, tag.PersistOverride, GetPersistenceOwnership(tag)))
                    _persistedTopics.Add(tag.SourceTopic!);
            }
        }

        /// <summary>
        /// Ownership class for persistence defaults: writable points are Master-Writable, read points broker-fed.
        /// </summary>
        protected virtual PersistenceOwnership GetPersistenceOwnership(OTTag tag)
            => tag.Writable ? PersistenceOwnership.MasterWritable : PersistenceOwnership.BrokerFed;

        /// <summary>
        /// Enable value-state persistence. Idempotent. Snapshots are recorded for persisted data points, restored on startup.
        /// </summary>
        public void EnablePersistence(RoutePersistenceStore store)
        {
            // Repeat calls and a null store are ignored, so the first store given stays in use.
            if (_persistenceEnabled || store == null) return;
            _persistStore = store;
            _persistenceEnabled = true;
            _persistWriter = new RoutePersistenceWriter((e) => _persistStore.Upsert(Name, e));
        }

        public virtual void AddWildcardMapping(string mappingName, string wildcardTopic)
        {
            // Reusing a mapping name replaces its filter.
            _wildcardMappings[mappingName] = wildcardTopic;
        }

        public IEnumerable<OTTag> GetAllTags() => _mappingTags.Values.SelectMany(t => t);

        #endregion

        #region IEventBasedRoute base

        /// <inheritdoc />
        public virtual async Task ExecuteEventAsync(string eventName, Dictionary<string, object>? parameters = null)
        {
            // Messages arriving before start or after stop are dropped. Retained ones are picked
            // up again by seeding at start.
            if (!_isRunning || parameters == null) return;
            var topic = parameters.TryGetValue("topic", out var t) ? t?.ToString() : null;
            var payload = parameters.TryGetValue("payload", out var p) ? p?.ToString() : null;
            // An empty payload still counts as a value; only a null payload is rejected.
            if (string.IsNullOrEmpty(topic) || payload is null) return;

            // Ignore getting back the same values this server is publishing
            if (ConsumeSelfPublished(topic, payload)) return;

            try
            {
                // Direct/single mapping - exact topic.
                if (_topicToTag.TryGetValue(topic, out var tag))
                {
                    // Applied before the snapshot is queued, so a value that fails to apply is
                    // never persisted.
                    await OnTagValueChangedAsync(tag, payload, topic);
                    RecordPersisted(topic, payload, SnapshotSource.Broker);
                    Status.RecordSuccess(); return;
                }
                // Wildcard (array) mapping - topic matches the filter.
                foreach (var kvp in _wildcardMappings)
                {
                    if (Helpers.Helpers.IsAllowedTopic(kvp.Value, topic))
                    {
                        // Wildcard messages are not snapshotted. A message matching no mapping
                        // records neither success nor error.
                        await OnWildcardTopicMessageAsync(kvp.Key, topic, payload);
                        Status.RecordSuccess(); return;
                    }
                }
            }
            catch (Exception ex)
            {
                Status.RecordError(); await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), nameof(ExecuteEventAsync), $"Failed to apply MQTT message on '{topic}' to data point: {ex.Message}");
            }
        }

        public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

        public void AddEvent(DatabaseEvent dbEvent)
        {
            if (dbEvent != null && !string.IsNullOrEmpty(dbEvent.Name)) _events[dbEvent.Name] = dbEvent;
        }

        public void RemoveEvent(string eventName)
        {
            if (!string.IsNullOrEmpty(eventName)) _events.Remove(eventName);
        }

        /// <inheritdoc />
        public virtual async Task StartAsync()
        {
            // A second start while running does nothing.
            if (_isRunning) return;

            Status.RecordConnecting();

            // Port safeguard: one route owns each OT port at a time. TryAdd = atomic claim.
            if (!_claimedPorts.TryAdd(ServerPort, Name))
            {
                // If the claim was released between TryAdd and this lookup, owner is null and
                // start fails as if another route held the port.
                _claimedPorts.TryGetValue(ServerPort, out var owner);
                if (owner != Name)
                {
                    Status.RecordError();
                    Status.RecordDisconnected();
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), nameof(StartAsync),$"Port {ServerPort} is already claimed by server route '{owner}'. Choose a different SERVER_PORT.");
                    return;
                }
                // Already held by this same route (stale claim from a previous start) - just reclaim it and start.
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, GetLogName(), nameof(StartAsync),$"Reclaiming port {ServerPort} from a stale claim by this route.");
            }

            try
            {
                await StartServerAsync();
                if (_persistenceEnabled && _persistWriter == null)
                    _persistWriter = new RoutePersistenceWriter((e) => _persistStore!.Upsert(Name, e));
                // Set only once the server exists, but before restore and seeding, so live
                // messages can interleave with them.
                _isRunning = true;
                Status.RecordConnected();
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), nameof(StartAsync),$"Server listening on port {ServerPort}");
                // Must run before seeding, because it fills the authoritative set that seeding
                // skips.
                await RestoreFromSnapshotAsync();
                // Seed every data point from the broker's retained values (restored points were
                // applied above and are skipped).
                await SeedFromRetainedMessagesAsync();
                if (this is TalroTix.Routes.Base.Certificates.ICertificateManagedRoute certRoute)
                    TalroTix.Routes.Base.Certificates.RouteCertificatePublisher.PublishSummary(Name, certRoute);
            }
            catch (Exception ex)
            {
                // Releasing the claim lets a later StartAsync retry the same port.
                _claimedPorts.TryRemove(ServerPort, out _);
                Status.RecordError(); Status.RecordDisconnected();
                // Joins the chain as "outer -> Type: inner -> Type: innermost" so the root socket
                // or bind error shows in one log line.
                var causeChain = ex.Message;
                for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                    causeChain += $" -> {inner.GetType().Name}: {inner.Message}";
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), nameof(StartAsync),$"Failed to start server on port {ServerPort}: {causeChain}");
            }
        }

        /// <inheritdoc />
        public virtual async Task StopAsync()
        {
            if (!_isRunning) return;
            // Cleared first so messages arriving during shutdown are ignored.
            _isRunning = false;
            try { await StopServerAsync(); }
            catch (Exception ex) { await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), nameof(StopAsync), $"Error stopping server: {ex.Message}"); }
            finally
            {
                if (_persistWriter != null)
                {
                    // Flush comes before dispose so queued snapshots are written.
                    try { await _persistWriter.FlushAsync(); await _persistWriter.DisposeAsync(); }
                    catch (Exception ex) { await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), nameof(StopAsync), $"Error flushing persistence: {ex.Message}"); }
                    _persistWriter = null;
                }
                // Runs in finally, so the port is released even if StopServerAsync threw.
                _claimedPorts.TryRemove(ServerPort, out _);
                Status.RecordDisconnected();
            }
        }

        #endregion

        #region Lifecycle helpers
        /// <summary>Starts the concrete protocol server (e.g. OPC‑UA host, Modbus TCP/RTU listener, S7 server).</summary>
        protected abstract Task StartServerAsync();
        /// <summary>Stops the concrete protocol server.</summary>
        protected abstract Task StopServerAsync();

        #endregion

        #region Inbound application contract

        // An external MQTT publish arrived for a tag bound to this route -> apply it to the local model
        protected abstract Task OnTagValueChangedAsync(OTTag tag, string payload, string topic);

        // An external MQTT publish arrived for a wildcard array mapping -> apply it per element
        protected abstract Task OnWildcardTopicMessageAsync(string mappingName, string topic, string payload);

        #endregion

        #region MQTT publish

        // Server -> broker: publish a value change on the tag's SourceTopic.
        // Records a snapshot if persisted.
        protected void PublishTagValue(OTTag tag, object? value)
        {
            var payload = FormatOutboundValue(tag, value);
            // Recorded before sending, so an echo that comes back quickly is already recognized.
            RecordSelfPublished(tag.SourceTopic!, payload);
            StationRuntime.SendPublishOfTopic(tag.SourceTopic!, payload, this.Name, 0, true);
            // Marked External because the value came from the server side, not from the broker.
            RecordPersisted(tag.SourceTopic!, payload, SnapshotSource.External);
            Status.RecordSuccess();
        }

        // Serialize a data point's value to publish on MQTT. Uses the declared OT type
        // so broker messages look like the converted model (numbers as numbers, arrays as JSON
        // arrays, structs as JSON objects) rather than raw protocol-native values.
        protected static string FormatOutboundValue(OTTag tag, object? value)
        {
            // A null value is published as an empty payload.
            if (value is null) return string.Empty;

            // Array point -> publish as a JSON array.
            if (tag.IsArray || tag.DataType == OTDataType.ARRAY)
                return JsonConvert.SerializeObject(value);

            // Struct point: a string passes through as-is, anything else is serialized as JSON.
            if (tag.DataType == OTDataType.STRUCT)
                return value is string s ? s : JsonConvert.SerializeObject(value);

            switch (tag.DataType)
            {
                case OTDataType.BOOL:
                    // Accept bool, numbers (0/1) and strings - published lowercase ("true"/"false").
                    return Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? "true" : "false";

                case OTDataType.NUMBER:
                case OTDataType.PACKED:
                    {
                        var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                        // Clamp into the tag's MinValue/MaxValue (when set) and round to its decimal places.
                        bool clamped = tag.MinValue.HasValue && d < tag.MinValue.Value;
                        if (clamped) d = tag.MinValue!.Value;
                        clamped = tag.MaxValue.HasValue && d > tag.MaxValue.Value;
                        if (clamped) d = tag.MaxValue!.Value;
                        // DecimalPlaces must be 0..15 or Math.Round throws. Midpoints round to
                        // even.
                        d = Math.Round(d, tag.DecimalPlaces);
                        return d.ToString(CultureInfo.InvariantCulture);
                    }

                default: // STRING
                    {
                        // Render formattable values locale-invariant, with the MinValue/MaxValue bounds
                        // (when set) applied first; everything else falls back to the object's own ToString.
                        if (value is IFormattable vf)
                        {
                            // Only out-of-range values are replaced by the bound; in-range values
                            // are not rounded. Example: bounds 0..10, 12 -> "10", 5.5 -> "5.5".
                            if (tag.MinValue != null || tag.MaxValue != null)
                            {
                                try
                                {
                                    var d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                                    if (tag.MinValue.HasValue && d < tag.MinValue.Value) return tag.MinValue.Value.ToString(CultureInfo.InvariantCulture);
                                    if (tag.MaxValue.HasValue && d > tag.MaxValue.Value) return tag.MaxValue.Value.ToString(CultureInfo.InvariantCulture);
                                }
                                catch { }
                            }
                            return vf.ToString(null, CultureInfo.InvariantCulture);
                        }
                        // Non-formattable values use their own ToString, which may depend on the
                        // current culture.
                        return value.ToString()!;
                    }
            }
        }
        #endregion

        #region Self-publish suppression + route persistence

        /// <summary>
        /// Only the latest payload per topic is remembered. An echo of an earlier value published
        /// within the window no longer matches and is applied.
        /// </summary>
        private void RecordSelfPublished(string topic, string payload) => _selfPublished[topic] = (payload, DateTime.UtcNow);

        private bool ConsumeSelfPublished(string topic, string payload)
        {
            if (_selfPublished.TryGetValue(topic, out var rec))
            {
                // Example: "42" published at t. An echo "42" at t+0.5s is suppressed, and "42"
                // again at t+3s is applied.
                if (DateTime.UtcNow - rec.When <= SelfPublishTtl && rec.Value == payload)
                {
                    // Removed on match, so each publish suppresses exactly one echo; an identical
                    // remote write right after it is applied.
                    _selfPublished.TryRemove(topic, out _); return true; // our own publish coming back - suppress
                }
                // A mismatching payload inside the window leaves the entry in place. Only expired
                // entries are dropped.
                if (DateTime.UtcNow - rec.When > SelfPublishTtl) _selfPublished.TryRemove(topic, out _);
            }
            return false;
        }

        /// <summary>
        /// Seeds every data point from the broker's retained messages. A data point restored
        /// from its snapshot wins outright; data points with no snapshot take the broker's retained value.
        /// Best effort.
        /// </summary>
        private async Task SeedFromRetainedMessagesAsync()
        {
            try
            {
                MQTTnet.Server.MqttServer? mqtt = TalroTix.MQTT.MQTTServiceStartup.GetMqttService()?.mqttServer;
                // Without a running MQTT service there is nothing to seed from, and start
                // continues.
                if (mqtt == null) return;
                var retained = await mqtt.GetRetainedMessagesAsync().ConfigureAwait(false);
                if (retained == null) return;
                foreach (var msg in retained)
                {
                    var topic = msg.Topic;
                    // Snapshot-restored points keep their restored value rather than the broker's.
                    if (_restoredAuthoritativeTopics.Contains(topic)) continue;
                    var payload = msg.Payload.Length == 0
                        ? string.Empty
                        : Encoding.UTF8.GetString(msg.Payload.ToArray());
                    // Per-message try, so one bad retained value doesn't stop the rest from
                    // seeding.
                    try
                    {
                        if (_topicToTag.TryGetValue(topic, out var tag))
                        {
                            // Seeded values are not snapshotted and do not pass through echo
                            // suppression.
                            await OnTagValueChangedAsync(tag, payload, topic);
                            continue;
                        }
                        foreach (var kvp in _wildcardMappings)
                        {
                            if (TalroTix.Helpers.Helpers.IsAllowedTopic(kvp.Value, topic))
                            {
                                await OnWildcardTopicMessageAsync(kvp.Key, topic, payload);
                                break;
                            }
                        }
                    }
                    catch (Exception ex) { await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "SeedFromRetainedMessages", $"Failed to seed data point from retained '{topic}': {ex.Message}"); }
                }
            }
            catch (Exception ex) { await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "SeedFromRetainedMessages", $"Could not read retained-message store: {ex.Message}"); }
        }


        /// <summary>Queue a snapshot of the data point's value as last seen. No-op when persistence is off or the point isn't persisted.</summary>
        protected void RecordPersisted(string topic, string payload, SnapshotSource source)
        {
            // Also a no-op for topics that were not persisted at registration time.
            if (!_persistenceEnabled || string.IsNullOrEmpty(topic) || !_persistedTopics.Contains(topic)) return;
            // After StopAsync the writer is null, so nothing is queued.
            _persistWriter?.Record(new SnapshotEntry
            {
                TagKey = topic,
                Payload = payload ?? string.Empty,
                UpdatedUtc = DateTime.UtcNow,
                Quality = "Good",
                Source = source, // External = server-originated value; Broker = taken from an MQTT publish
            });
        }

        /// <summary>
        /// Restore the last-known value of every persisted data point, as planned from the stored snapshot.
        /// </summary>
        private async Task RestoreFromSnapshotAsync()
        {
            if (!_persistenceEnabled) return;
            try
            {
                // The planner compares the current point set against the stored fingerprint to
                // decide which snapshot entries are still valid.
                var current = ComputeFingerprint(GetAllTags());
                var stored = _persistStore!.GetFingerprint(Name);
                var loaded = _persistStore.Load(Name);
                var plan = RestorePlanner.Plan(loaded, current, stored);
                int applied = 0;
                foreach (var e in plan.Apply)
                {
                    // Entries whose topic is no longer mapped are skipped. applied counts only
                    // successful restores.
                    if (_topicToTag.TryGetValue(e.TagKey, out var tag))
                    {
                        try { await OnTagValueChangedAsync(tag, e.Payload, e.TagKey); applied++; }
                        catch (Exception ex) { await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "RestoreFromSnapshot", $"Failed to restore '{e.TagKey}': {ex.Message}"); }
                    }
                }
                // Taken from the plan, not from what applied, so a point whose restore failed is
                // still skipped by seeding.
                foreach (var t in plan.AuthoritativeTopics) _restoredAuthoritativeTopics.Add(t);
                // Stored only after restoring, so the next start compares against this point set.
                // Any earlier exception leaves the old fingerprint.
                _persistStore.StoreFingerprint(Name, current);
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "RestoreFromSnapshot", $"Restored {applied} value(s) from snapshot ({plan.AuthoritativeTopics.Count} authoritative).");
            }
            catch (Exception ex) { await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "RestoreFromSnapshot", $"Could not restore snapshot: {ex.Message}"); }
        }

        /// <summary>
        /// Deterministic identity of the data point set. Changes only when a point is added, removed, or
        /// has its address / type / byte or word order / access changed.
        /// </summary>
        private static string ComputeFingerprint(IEnumerable<OTTag> tags)
        {
            var sb = new System.Text.StringBuilder();
            // Sorted by topic with ordinal comparison, so registration order and culture do not
            // change the hash.
            foreach (var t in tags.Where(t => !string.IsNullOrEmpty(t.SourceTopic)).OrderBy(t => t.SourceTopic, StringComparer.Ordinal))
            {
                // Each point adds "topic|address|addressType|dataType|byteOrder|wordOrder|1or0;".
                // Bounds, decimal places and persistence overrides are not part of it.
                sb.Append(t.SourceTopic).Append('|').Append(t.Address).Append('|').Append(t.AddressType)
                  .Append('|').Append((int)t.DataType).Append('|').Append((int)t.ByteOrder).Append('|')
                  .Append((int)t.WordOrder).Append('|').Append(t.Writable ? '1' : '0').Append(';');
            }
            // 64 uppercase hex characters.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString())));
        }
        #endregion
    }
}
