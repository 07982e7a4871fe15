/*
 * Bridges station events and Kafka in both directions. Outbound events go through
 * ExecuteEventAsync or TriggerAsync, which build a key and payload from the event and its
 * parameters and pass them to ProduceAsync on one shared producer. Inbound events are indexed by
 * their Kafka source topic. A background loop started by StartAsync reads those topics and
 * republishes each message on the event's destination topic, committing the offset only after that
 * publish succeeds. StartAsync must run before anything is produced, and StopAsync cancels the
 * loop, closes the consumer and flushes the producer. Static helpers turn configuration strings
 * into client settings and run a one-shot connection probe.
 */
using TalroTix.Routes.Base;
using TalroTix.Station;
using Confluent.Kafka;
using System.Collections.Concurrent;
using System.Linq;
using static TalroTix.Station.StationRuntime;

namespace TalroTix.Routes.Streaming
{
    /// <summary>
    /// Kafka as a northbound route (producer + optional consumer).
    /// Producer: events with Direction = Out (data goes OUT to Kafka).
    /// Consumer: events with Direction = In (data comes IN from Kafka, then is published to MQTT).
    /// </summary>
    public class KafkaClient : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute
    {
        private readonly KafkaConfig _config;
        /// <summary>
        /// All events keyed by event name, case-insensitively, so "Temp" and "temp" are the same
        /// entry and the later AddEvent wins.
        /// </summary>
        private readonly ConcurrentDictionary<string, DatabaseEvent> _events = new ConcurrentDictionary<string, DatabaseEvent>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Index of inbound events keyed by their Kafka source topic, case-insensitively. It holds
        /// one event per source topic. StartAsync subscribes to exactly these keys, and
        /// ProcessConsumeResultAsync looks up each consumed record's topic here to find where to
        /// republish it.
        /// </summary>
        private readonly ConcurrentDictionary<string, DatabaseEvent> _consumeEventsByKafkaTopic = new ConcurrentDictionary<string, DatabaseEvent>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Created by StartAsync and disposed and nulled by StopAsync; ProduceAsync refuses to run
        /// while it is null.
        /// </summary>
        private IProducer<string, string> _producer;
        /// <summary>
        /// Exists only while running, and only if consume events were registered when StartAsync
        /// ran.
        /// </summary>
        private IConsumer<Ignore, string> _consumer;
        private CancellationTokenSource _cts;
        private Task _consumeTask;
        /// <summary>
        /// Guards only the _isRunning flag, so concurrent StartAsync or StopAsync calls cannot both
        /// pass the running check.
        /// </summary>
        private readonly object _lock = new object();
        private bool _isRunning;
        /// <summary>
        /// Last diagnostic text and when it was logged, used by LogKafkaDiagnostic to drop repeats
        /// of the same message within 15 seconds.
        /// </summary>
        private string _lastLoggedDiagnostic;
        private DateTime _lastLoggedDiagnosticUtc = DateTime.MinValue;

        public string Name { get; }
        public RouteStatus Status { get; } = new RouteStatus(20);

        public KafkaClient(KafkaConfig config, string name)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        public static ProducerConfig BuildProducerConfig(KafkaConfig config)
        {
            // Unset ACKS defaults to all replicas, and unset compression yields null, which leaves
            // the library default in place.
            var c = new ProducerConfig
            {
                BootstrapServers = config.BrokerAddress,
                Acks = ParseAcks(config.Acks),
                LingerMs = config.LingerMs,
                BatchSize = config.BatchSize,
                CompressionType = ParseCompressionType(config.CompressionType),
            };
            // Security settings are applied after the base settings and can throw for a SASL
            // protocol with a missing or unknown mechanism.
            ApplySecuritySettings(c, config);
            return c;
        }

        public static ConsumerConfig BuildConsumerConfig(KafkaConfig config)
        {
            var c = new ConsumerConfig
            {
                BootstrapServers = config.BrokerAddress,
                GroupId = string.IsNullOrWhiteSpace(config.GroupId) ? $"calrorel-{Guid.NewGuid():N}" : config.GroupId,
                AutoOffsetReset = ParseAutoOffsetReset(config.AutoOffsetReset),
                EnableAutoCommit = config.EnableAutoCommit,
                FetchMaxBytes = config.FetchMaxBytes,
                QueuedMaxMessagesKbytes = config.QueuedMaxMessagesKb,
            };
            ApplySecuritySettings(c, config);
            return c;
        }

        public static Acks ParseAcks(string value)
        {
            // Blank input means all replicas must acknowledge. Other input is matched after
            // trimming and upper-casing, so " all " becomes "ALL" and maps to Acks.All.
            if (string.IsNullOrWhiteSpace(value)) return Acks.All;
            switch (value.Trim().ToUpperInvariant())
            {
                case "0": return Acks.None;
                case "1": return Acks.Leader;
                case "ALL": return Acks.All;
                default: throw new ArgumentException($"Invalid ACKS '{value}'. Allowed: 0, 1, all.");
            }
        }

        /// <summary>
        /// The Try variants below wrap the throwing parsers for validation. On failure they return
        /// false with a fixed fallback value, so callers must check the bool before using the out
        /// value.
        /// </summary>
        public static bool TryParseAcks(string value, out Acks acks)
        {
            try
            {
                acks = ParseAcks(value);
                return true;
            }
            catch (ArgumentException)
            {
                acks = Acks.All;
                return false;
            }
        }

        public static CompressionType? ParseCompressionType(string value)
        {
            // Null means no explicit setting, which differs from "none". Matching is
            // case-insensitive after trimming, so "GZip" maps to Gzip.
            if (string.IsNullOrWhiteSpace(value)) return null;
            switch (value.Trim().ToLowerInvariant())
            {
                case "none": return CompressionType.None;
                case "gzip": return CompressionType.Gzip;
                case "snappy": return CompressionType.Snappy;
                case "lz4": return CompressionType.Lz4;
                case "zstd": return CompressionType.Zstd;
                default: throw new ArgumentException($"Invalid COMPRESSION_TYPE '{value}'. Allowed: none, gzip, snappy, lz4, zstd.");
            }
        }

        public static bool TryParseCompressionType(string value, out CompressionType? compressionType)
        {
            try
            {
                compressionType = ParseCompressionType(value);
                return true;
            }
            catch (ArgumentException)
            {
                compressionType = null;
                return false;
            }
        }

        public static void ApplySecuritySettings(ClientConfig target, KafkaConfig config)
        {
            // A missing target or config leaves the target untouched.
            if (target == null || config == null)
            {
                return;
            }

            // Throws on an unknown protocol name. Blank input yields plaintext, in which case
            // neither the TLS nor the SASL block below runs.
            SecurityProtocol protocol = ParseSecurityProtocol(config.SecurityProtocol);
            target.SecurityProtocol = protocol;

            // TLS file paths and the key password are copied only for SSL and SASL_SSL; for
            // other protocols they are ignored even if configured.
            if (RequiresTls(protocol))
            {
                target.SslCaLocation = config.SslCaLocation;
                target.SslCertificateLocation = config.SslCertificateLocation;
                target.SslKeyLocation = config.SslKeyLocation;
                target.SslKeyPassword = config.SslKeystorePassword;
            }

            if (RequiresSasl(protocol))
            {
                // Only the SASL protocols need a mechanism, and ParseSaslMechanism throws when it
                // is blank. SASL_SSL passes through both this block and the TLS block above.
                target.SaslMechanism = ParseSaslMechanism(config.SaslMechanism);
                target.SaslUsername = config.SaslUsername;
                target.SaslPassword = config.SaslPassword;
            }
        }

        public static SecurityProtocol ParseSecurityProtocol(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return SecurityProtocol.Plaintext;
            // Dashes become underscores before matching, so "sasl-ssl" normalises to "SASL_SSL".
            string normalized = value.Trim().Replace('-', '_').ToUpperInvariant();
            switch (normalized)
            {
                case "PLAINTEXT": return SecurityProtocol.Plaintext;
                case "SSL": return SecurityProtocol.Ssl;
                case "SASL_PLAINTEXT": return SecurityProtocol.SaslPlaintext;
                case "SASL_SSL": return SecurityProtocol.SaslSsl;
                default:
                    throw new ArgumentException(
                        $"Invalid SECURITY_PROTOCOL '{value}'. Allowed: PLAINTEXT, SSL, SASL_PLAINTEXT, SASL_SSL.");
            }
        }

        public static bool TryParseSecurityProtocol(string value, out SecurityProtocol protocol)
        {
            try
            {
                protocol = ParseSecurityProtocol(value);
                return true;
            }
            catch (ArgumentException)
            {
                protocol = SecurityProtocol.Plaintext;
                return false;
            }
        }

        public static SaslMechanism ParseSaslMechanism(string value)
        {
            // There is no default mechanism: blank input always throws. TryParseSaslMechanism
            // therefore returns false for blank input.
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ArgumentException("SASL_MECHANISM is required for SASL_PLAINTEXT and SASL_SSL.");
            }

            // The reverse of the protocol normalisation: underscores become dashes, so
            // "scram_sha_256" matches "SCRAM-SHA-256".
            string normalized = value.Trim().Replace('_', '-').ToUpperInvariant();
            switch (normalized)
            {
                case "PLAIN": return SaslMechanism.Plain;
                case "SCRAM-SHA-256": return SaslMechanism.ScramSha256;
                case "SCRAM-SHA-512": return SaslMechanism.ScramSha512;
                default:
                    throw new ArgumentException(
                        $"Invalid SASL_MECHANISM '{value}'. Allowed: PLAIN, SCRAM-SHA-256, SCRAM-SHA-512.");
            }
        }

        public static bool TryParseSaslMechanism(string value, out SaslMechanism mechanism)
        {
            try
            {
                mechanism = ParseSaslMechanism(value);
                return true;
            }
            catch (ArgumentException)
            {
                mechanism = SaslMechanism.Plain;
                return false;
            }
        }

        public static bool RequiresTls(SecurityProtocol protocol)
            => protocol == SecurityProtocol.Ssl || protocol == SecurityProtocol.SaslSsl;

        public static bool RequiresSasl(SecurityProtocol protocol)
            => protocol == SecurityProtocol.SaslPlaintext || protocol == SecurityProtocol.SaslSsl;

        /// <summary>
        /// Unlike the other parsers, this one never throws. Blank or unrecognised values quietly
        /// fall back to Earliest, and matching is by enum name, ignoring case.
        /// </summary>
        private static AutoOffsetReset ParseAutoOffsetReset(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return AutoOffsetReset.Earliest;
            if (!Enum.TryParse<AutoOffsetReset>(value, ignoreCase: true, out var result))
            {
                return AutoOffsetReset.Earliest;
            }

            return result;
        }

        /// <summary>One-shot Kafka probe for station diagnostics (does not keep the client).</summary>
        public static Task<(bool Success, string Message)> TryConnectOnceAsync(KafkaConfig config, TimeSpan timeout)
            => TryConnectOnceAsync(config, timeout, null);

        /// <summary>
        /// Bootstrap metadata check, then optional consumer group join on <paramref name="consumeTopics"/>
        /// (covers <c>group.authorization.failed</c>).
        /// </summary>
        public static async Task<(bool Success, string Message)> TryConnectOnceAsync(
            KafkaConfig config,
            TimeSpan timeout,
            IReadOnlyList<string> consumeTopics)
        {
            // Reports a missing broker address as a failure result rather than throwing.
            if (config == null || string.IsNullOrWhiteSpace(config.BrokerAddress))
            {
                return (false, "BROKER_ADDRESS is not configured.");
            }

            var adminConfig = new AdminClientConfig
            {
                BootstrapServers = config.BrokerAddress,
            };
            // Runs outside the try block, so an invalid security protocol or SASL mechanism
            // surfaces as an ArgumentException from this method instead of as a failure tuple.
            ApplySecuritySettings(adminConfig, config);

            try
            {
                using IAdminClient admin = new AdminClientBuilder(adminConfig).Build();
                // GetMetadata blocks for up to its own 10 seconds, so it runs on the thread pool
                // and races against the caller's timeout. With a 3 second timeout and an
                // unreachable broker, the probe returns the timeout failure after about 3 seconds.
                var metadataTask = Task.Run(() => admin.GetMetadata(TimeSpan.FromSeconds(10)));
                var completed = await Task.WhenAny(metadataTask, Task.Delay(timeout)).ConfigureAwait(false);
                if (completed != metadataTask)
                {
                    return (false, KafkaConnectionDiagnostics.FormatFailure(
                        config, $"Timed out connecting to Kafka at {config.BrokerAddress}.", null, context: "metadata"));
                }

                Metadata metadata = await metadataTask.ConfigureAwait(false);
                // A null metadata object or broker list counts as zero brokers and is reported as
                // a failure.
                int brokerCount = metadata?.Brokers?.Count ?? 0;
                if (brokerCount == 0)
                {
                    return (false, KafkaConnectionDiagnostics.FormatFailure(
                        config, $"No brokers returned from {config.BrokerAddress}.", metadata, context: "metadata"));
                }

                // Without consume topics only bootstrap reachability is checked, which is all a
                // producer-only route needs.
                if (consumeTopics == null || consumeTopics.Count == 0)
                {
                    return (true,
                        $"Connected to Kafka ({brokerCount} broker(s)) at {config.BrokerAddress}. "
                        + "Producer path only (no consume topics to verify group coordinator).");
                }

                var groupProbe = await TryConsumerGroupJoinAsync(config, consumeTopics, timeout, metadata)
                    .ConfigureAwait(false);
                if (!groupProbe.Success)
                {
                    // A group-join failure classed as operational, such as a topic being
                    // unavailable, still reports success, with a topic-specific message. Any other
                    // join failure reports failure and includes the broker count.
                    if (KafkaConnectionDiagnostics.IsOperationalIssue(groupProbe.Message))
                    {
                        return (true, KafkaConnectionDiagnostics.FormatTopicUnavailable(
                            config, consumeTopics, groupProbe.Message));
                    }

                    return (false, KafkaConnectionDiagnostics.FormatFailure(config,
                        $"Bootstrap reachable ({brokerCount} broker(s) at {config.BrokerAddress}), but consumer group join failed: {groupProbe.Message}",
                        metadata, context: "consumer"));
                }

                return (true,
                    $"Connected to Kafka ({brokerCount} broker(s)) at {config.BrokerAddress}; consumer group join OK.");
            }
            catch (Exception ex)
            {
                // Any exception from building the admin client or fetching metadata becomes a
                // failure result tagged with the metadata context.
                return (false, KafkaConnectionDiagnostics.FormatFailure(config, ex.Message, null, context: "metadata"));
            }
        }

        private static async Task<(bool Success, string Message)> TryConsumerGroupJoinAsync(
            KafkaConfig config,
            IReadOnlyList<string> topics,
            TimeSpan timeout,
            Metadata metadata)
        {
            // Uses a one-off group id so the probe never joins or rebalances the group the running
            // route uses.
            ConsumerConfig consumerConfig = BuildConsumerConfig(config);
            consumerConfig.GroupId = $"calrorel-probe-{Guid.NewGuid():N}";

            bool assigned = false;
            string lastError = null;
            using IConsumer<Ignore, string> consumer = new ConsumerBuilder<Ignore, string>(consumerConfig)
                .SetErrorHandler((_, e) => lastError = e.Reason)
                .SetPartitionsAssignedHandler((_, _) => assigned = true)
                .Build();

            consumer.Subscribe(topics);
            await Task.Run(() =>
            {
                // Polls in 500 ms slices so the assignment flag is rechecked regularly. A 5 second
                // timeout allows about ten polls. Any message read during the probe is discarded.
                DateTime deadline = DateTime.UtcNow + timeout;
                while (!assigned && DateTime.UtcNow < deadline)
                {
                    try
                    {
                        consumer.Consume(TimeSpan.FromMilliseconds(500));
                    }
                    catch (ConsumeException ce)
                    {
                        lastError = ce.Error.Reason;
                    }
                }
            }).ConfigureAwait(false);

            if (assigned)
            {
                return (true, null);
            }

            // An assignment that never arrives reports the last broker or consume error if one was
            // seen, otherwise a plain timeout.
            string reason = lastError ?? "Timed out waiting for partition assignment.";
            return (false, KafkaConnectionDiagnostics.FormatFailure(config, reason, metadata, context: "consumer"));
        }

        public bool IsConsumeEvent(DatabaseEvent dbEvent) => dbEvent != null && dbEvent.Direction == DirectionType.In;

        public bool IsProduceEvent(DatabaseEvent dbEvent) => dbEvent != null && dbEvent.Direction == DirectionType.Out;

        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> parameters = null)
        {
            if (!_events.TryGetValue(eventName, out var evt))
            {
                throw new Exception($"Event '{eventName}' not found in Kafka route '{Name}'.");
            }

            if (IsConsumeEvent(evt))
            {
                throw new Exception($"Event '{eventName}' is a Kafka consume event and cannot be triggered from MQTT.");
            }

            // The body comes from the "payload" parameter, then "value", and is the empty string
            // if neither exists. A null parameters dictionary also yields an empty body.
            string payload = parameters?.GetValueOrDefault("payload")?.ToString()
                             ?? parameters?.GetValueOrDefault("value")?.ToString()
                             ?? string.Empty;

            // For produce events DESTINATION_TOPIC names the Kafka topic. For consume events the
            // same field names the topic messages are republished to.
            string kafkaTopic = evt.DestinationTopic;
            if (string.IsNullOrWhiteSpace(kafkaTopic))
            {
                throw new Exception($"Event '{eventName}' must have DESTINATION_TOPIC set to the Kafka topic name.");
            }

            // A non-blank Query is a template filled from the parameters to form the message key.
            // A blank Query gives a null key, leaving partition choice to the producer.
            string key = string.IsNullOrWhiteSpace(evt.Query)
                ? null
                : ParameterReplacer.ReplaceParameters(evt.Query, parameters ?? new Dictionary<string, object>());

            try
            {
                await ProduceAsync(kafkaTopic, payload, key).ConfigureAwait(false);
                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                // Failures are logged with formatted diagnostics and rethrown with that detail as
                // the message, keeping the original as the inner exception.
                Status.RecordError();
                string detail = KafkaConnectionDiagnostics.FormatFailure(_config, ex.Message, null, context: "produce");
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(KafkaClient), nameof(ExecuteEventAsync),
                    $"Failed to produce for event '{eventName}' on route '{Name}': {detail}").ConfigureAwait(false);
                throw new Exception(detail, ex);
            }
        }

        public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;

        public void AddEvent(DatabaseEvent dbEvent)
        {
            // Events with no name are ignored, since the name is the lookup key.
            if (dbEvent == null || string.IsNullOrWhiteSpace(dbEvent.Name))
            {
                return;
            }

            _events[dbEvent.Name] = dbEvent;
            if (IsConsumeEvent(dbEvent))
            {
                // Consume events are also indexed by source topic. A second consume event on the
                // same topic replaces the first in this index.
                _consumeEventsByKafkaTopic[dbEvent.SourceTopic] = dbEvent;
            }
        }

        public void RemoveEvent(string eventName)
        {
            // The topic index entry is removed first, using the stored event, because the event's
            // source topic is needed and the event is gone once removed from _events.
            if (_events.TryGetValue(eventName, out var evt) && IsConsumeEvent(evt))
            {
                _consumeEventsByKafkaTopic.TryRemove(evt.SourceTopic, out _);
            }

            _events.TryRemove(eventName, out _);
        }

        /// <summary>
        /// ITriggerableRoute bridge: runs the mapped event with the standard parameters built from the payload and topic.
        /// Consume events are rejected by ExecuteEventAsync.
        /// </summary>
        public async Task TriggerAsync(string topic, string payload, string mappingName)
        {
            // Unknown mapping names are ignored silently, whereas a direct ExecuteEventAsync call
            // throws for them.
            if (!_events.TryGetValue(mappingName, out _))
            {
                return;
            }

            await ExecuteEventAsync(mappingName, ParameterReplacer.CreateStandardParameters(payload, topic)).ConfigureAwait(false);
        }

        public async Task StartAsync()
        {
            // The flag is set before any setup, so a second concurrent call returns at once
            // instead of building a second producer.
            lock (_lock)
            {
                if (_isRunning) return;
                _isRunning = true;
            }

            Status.RecordConnecting();

            try
            {
                _producer = new ProducerBuilder<string, string>(BuildProducerConfig(_config))
                    .SetErrorHandler((_, e) => OnKafkaError(e))
                    .Build();

                // Only consume events registered by this point are subscribed. Whether a consumer
                // exists is decided here, once per start.
                bool hasConsume = _consumeEventsByKafkaTopic.Count > 0;
                if (hasConsume)
                {
                    _consumer = new ConsumerBuilder<Ignore, string>(BuildConsumerConfig(_config))
                        .SetErrorHandler((_, e) => OnKafkaError(e))
                        .SetPartitionsAssignedHandler((_, _) =>
                        {
                            // Assignment confirms the consumer has joined its group, so any
                            // earlier operational issue is cleared. Revocation marks the route as
                            // reconnecting until the next assignment.
                            Status.RecordConnected();
                            Status.ClearOperationalIssue();
                        })
                        .SetPartitionsRevokedHandler((_, _) => Status.RecordReconnecting())
                        .Build();

                    var topics = _consumeEventsByKafkaTopic.Keys.Distinct().ToList();
                    _consumer.Subscribe(topics);

                    // Producer is already up; the consumer may still be awaiting group assignment.
                    Status.RecordConnected();
                    _cts = new CancellationTokenSource();
                    // The consume loop runs on the thread pool because Consume blocks. StopAsync
                    // cancels it through _cts and awaits it.
                    _consumeTask = Task.Run(() => ConsumeLoopAsync(_cts.Token));
                }
                else
                {
                    Status.RecordConnected();
                }

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(KafkaClient), nameof(StartAsync),
                    hasConsume
                        ? $"Started Kafka route '{Name}' (producer up; consumer awaiting group assignment)."
                        : $"Started Kafka route '{Name}'.").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Resets the flag so a later StartAsync can retry. Anything already built before
                // the failure stays assigned to its field.
                lock (_lock) _isRunning = false;
                Status.RecordError();
                string detail = KafkaConnectionDiagnostics.FormatFailure(_config, ex.Message, null, context: "start");
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(KafkaClient), nameof(StartAsync),
                    $"Failed to start Kafka route '{Name}': {detail}").ConfigureAwait(false);
                throw;
            }
        }

        public async Task StopAsync()
        {
            // Clearing the flag first makes a repeated or concurrent stop return at once.
            lock (_lock)
            {
                if (!_isRunning) return;
                _isRunning = false;
            }

            try
            {
                // Order matters: the loop is cancelled and awaited before the consumer is closed
                // and disposed, so no Consume call runs against a disposed consumer.
                _cts?.Cancel();
                if (_consumeTask != null)
                {
                    try { await _consumeTask.ConfigureAwait(false); }
                    catch (OperationCanceledException) { /* expected */ }
                }

                // Close leaves the consumer group before Dispose releases the client.
                _consumer?.Close();
                _consumer?.Dispose();
                _consumer = null;

                if (_producer is not null)
                {
                    // Flush waits up to FlushTimeoutMs for queued messages and returns how many
                    // remain. For example, with 5000 ms and 3 messages still queued, it returns 3
                    // and the warning below is logged. Those messages are then dropped when the
                    // producer is disposed.
                    int outstanding = _producer.Flush(TimeSpan.FromMilliseconds(_config.FlushTimeoutMs));
                    if (outstanding > 0)
                    {
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(KafkaClient), nameof(StopAsync),
                            $"Route '{Name}': flush timed out after {_config.FlushTimeoutMs} ms with {outstanding} message(s) undelivered.").ConfigureAwait(false);
                    }
                }

                _producer?.Dispose();
                _producer = null;

                _cts?.Dispose();
                _cts = null;
                _consumeTask = null;

                Status.RecordDisconnected();

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(KafkaClient), nameof(StopAsync),
                    $"Stopped Kafka route '{Name}'.").ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Errors during stop are logged, not thrown. On this path the status is not set to
                // disconnected and the remaining fields may keep their old values.
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(KafkaClient), nameof(StopAsync),
                    $"Error stopping Kafka route '{Name}': {ex.Message}").ConfigureAwait(false);
            }
        }

        public async Task ProduceAsync(string kafkaTopic, string payload, string key = null, CancellationToken cancellationToken = default)
        {
            if (_producer is null)
            {
                throw new InvalidOperationException($"Kafka producer for route '{Name}' is not started.");
            }

            var message = new Message<string, string>
            {
                Key = string.IsNullOrEmpty(key) ? null : key,
                Value = payload ?? string.Empty,
            };

            try
            {
                var result = await _producer
                    .ProduceAsync(kafkaTopic, message, cancellationToken)
                    .ConfigureAwait(false);

                // A delivery that was not persisted is turned into a ProduceException with a local
                // timeout code, so the catch below handles it like any other delivery failure.
                if (result.Status == PersistenceStatus.NotPersisted)
                {
                    throw new ProduceException<string, string>(
                        new Error(ErrorCode.Local_MsgTimedOut),
                        result);
                }
            }
            catch (ProduceException<string, string> pex)
            {
                // Operational issues, such as an unavailable topic, are recorded as such rather
                // than as route errors. Other produce failures mark an error. Both are rethrown as
                // a plain Exception carrying formatted detail. Exceptions other than
                // ProduceException, including cancellation, pass through unwrapped.
                if (KafkaConnectionDiagnostics.IsOperationalIssue(pex.Error))
                {
                    string operational = KafkaConnectionDiagnostics.FormatTopicUnavailable(
                        _config, new[] { kafkaTopic }, pex.Error.Reason);
                    Status.RecordOperationalIssue(operational);
                    throw new Exception(operational, pex);
                }

                Status.RecordError();
                throw new Exception(KafkaConnectionDiagnostics.FormatFailure(
                    _config, pex.Error.Reason, null, context: "produce"), pex);
            }
        }

        private async Task ConsumeLoopAsync(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        // Blocks until a record arrives or the token is cancelled. Cancellation
                        // throws OperationCanceledException, which ends the loop through the outer
                        // catch.
                        var cr = _consumer.Consume(cancellationToken);
                        // A false result means the MQTT publish failed and the consumer was
                        // rewound. The 2 second pause keeps the same record from being retried in
                        // a tight loop.
                        if (!await ProcessConsumeResultAsync(
                                cr,
                                TryPublishToTopicAsync,
                                r => _consumer.Commit(r),
                                tpo => _consumer.Seek(tpo))
                            .ConfigureAwait(false))
                        {
                            await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
                        }
                    }
                    catch (ConsumeException ce)
                    {
                        // Operational consume errors update the status and go through the 15
                        // second throttled log, so a missing topic does not flood the log on each
                        // 2 second retry. Other consume errors are logged every time.
                        if (KafkaConnectionDiagnostics.IsOperationalIssue(ce.Error))
                        {
                            var topics = _consumeEventsByKafkaTopic.Keys.ToList();
                            string detail = KafkaConnectionDiagnostics.FormatTopicUnavailable(
                                _config, topics, ce.Error.Reason);
                            Status.RecordOperationalIssue(detail);
                            LogKafkaDiagnostic(Logger.Level.Warning, detail);
                            await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
                            continue;
                        }

                        Status.RecordError();
                        string consumeDetail = KafkaConnectionDiagnostics.FormatFailure(
                            _config, ce.Error.Reason, null, context: "consume");
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(KafkaClient), "ConsumeLoop",
                            $"Consume error on route '{Name}': {consumeDetail}").ConfigureAwait(false);
                        await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // Any other per-record failure is logged through the throttle and the loop
                        // keeps going after a 2 second pause.
                        Status.RecordError();
                        LogKafkaDiagnostic(Logger.Level.Warning,
                            KafkaConnectionDiagnostics.FormatFailure(_config, ex.Message, null, context: "consume"));
                        await Task.Delay(2000, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // expected on stop
            }
            catch (Exception ex)
            {
                // Reached only if something escapes the inner handlers. The loop then ends for
                // good, and only a stop and start creates a new one.
                Status.RecordError();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(KafkaClient), "ConsumeLoop",
                    $"Consumer loop failed on route '{Name}': {ex.Message}").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Called by the producer and consumer error handlers on their callback threads.
        /// Operational issues list every subscribed source topic and do not change the connection
        /// state.
        /// </summary>
        private void OnKafkaError(Error error)
        {
            if (KafkaConnectionDiagnostics.IsOperationalIssue(error))
            {
                var topics = _consumeEventsByKafkaTopic.Keys.ToList();
                string detail = KafkaConnectionDiagnostics.FormatTopicUnavailable(_config, topics, error.Reason);
                Status.RecordOperationalIssue(detail);
                LogKafkaDiagnostic(Logger.Level.Warning, detail);
                return;
            }

            Status.RecordError();
            // Fatal errors mark the route disconnected and log at Error level. Local and broker
            // errors mark it reconnecting. Anything else is only logged as a warning. The first
            // two paths always record an error first.
            string kind = error.IsFatal ? "fatal" : "broker";
            string detailLog = KafkaConnectionDiagnostics.FormatForLog(_config, error, kind);

            if (error.IsFatal)
            {
                Status.RecordDisconnected();
                LogKafkaDiagnostic(Logger.Level.Error, detailLog);
            }
            else if (error.IsLocalError || error.IsBrokerError)
            {
                Status.RecordReconnecting();
                LogKafkaDiagnostic(Logger.Level.Warning, detailLog);
            }
            else
            {
                LogKafkaDiagnostic(Logger.Level.Warning, detailLog);
            }
        }

        private void LogKafkaDiagnostic(Logger.Level level, string detail)
        {
            DateTime now = DateTime.UtcNow;
            // Identical text within 15 seconds is dropped. If the same detail arrives at 0, 10 and
            // 16 seconds, the first and third are logged. A different detail is always logged and
            // restarts the window.
            if (detail == _lastLoggedDiagnostic
                && (now - _lastLoggedDiagnosticUtc).TotalSeconds < 15)
            {
                return;
            }

            _lastLoggedDiagnostic = detail;
            _lastLoggedDiagnosticUtc = now;
            // The log call is not awaited, so this can be called from synchronous Kafka callbacks.
            _ = Logger.LogEventAsync(level, Logger.Outcome.Fail, nameof(KafkaClient), "KafkaConnection",
                $"Route '{Name}' (bootstrap {_config.BrokerAddress}): {detail}");
        }

        /// <summary>
        /// Publishing, committing and seeking come in as delegates, so the consume loop supplies
        /// the live consumer while other callers can substitute their own. Returns false only when
        /// the publish failed, which tells the loop to back off.
        /// </summary>
        public async Task<bool> ProcessConsumeResultAsync(
            ConsumeResult<Ignore, string> cr,
            Func<string, string, Task<bool>> publishAsync,
            Action<ConsumeResult<Ignore, string>> commit,
            Action<TopicPartitionOffset> seek)
        {
            // A record with no message, a topic with no registered event, or an event with no
            // destination is skipped with true and without a commit of its own.
            if (cr?.Message is null)
            {
                return true;
            }

            if (!_consumeEventsByKafkaTopic.TryGetValue(cr.Topic, out var evt))
            {
                return true;
            }

            string destinationTopic = evt.DestinationTopic;
            if (string.IsNullOrWhiteSpace(destinationTopic))
            {
                return true;
            }

            // A null Kafka value is republished as an empty string.
            string value = cr.Message.Value ?? string.Empty;
            bool publishOk = await publishAsync(destinationTopic, value).ConfigureAwait(false);
            if (!publishOk)
            {
                Status.RecordError();
                try
                {
                    // Rewinds to this record's own offset so the next Consume delivers it again.
                    // Delivery is at least once: nothing is committed until the publish succeeds.
                    seek(cr.TopicPartitionOffset);
                }
                catch (KafkaException seekEx)
                {
                    LogKafkaDiagnostic(Logger.Level.Warning,
                        $"Seek after failed MQTT publish failed ({seekEx.Error.Reason}); message will be redelivered from last commit.");
                }

                return false;
            }

            try
            {
                // Committing only after a successful publish means a crash between the two causes
                // redelivery, not loss. A failed commit is logged and treated as success, since
                // the message has already been published.
                commit(cr);
            }
            catch (KafkaException commitEx)
            {
                LogKafkaDiagnostic(Logger.Level.Warning,
                    $"Offset commit failed for {cr.TopicPartitionOffset} ({commitEx.Error.Reason}); continuing.");
            }

            Status.RecordSuccess();
            return true;
        }

        private async Task<bool> TryPublishToTopicAsync(string topic, string payload)
        {
            try
            {
                // Any exception from the station publish is logged and reported as false, which
                // triggers the rewind in ProcessConsumeResultAsync.
                StationRuntime.SendPublishOfTopic(topic, payload, "KafkaClient");
                return true;
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(KafkaClient), "PublishToTopic",
                    $"Failed to publish to topic '{topic}': {ex.Message}").ConfigureAwait(false);
                return false;
            }
        }
    }
}
