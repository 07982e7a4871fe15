/*
 * Builds and tears down the configured routes and forwards MQTT traffic between cluster stations.
 * Initialize stops and unregisters what the last load started, reads the route definitions again,
 * logs any unset ENV:/SECRET: references, and hands each route to the initializer for its type.
 * Each initializer fills the shared static registries (triggerable, storable, queryable, monitored
 * and per-type client maps) that the lookup helpers at the end read. For the cluster,
 * EnqueueClusterMessage puts local messages on a channel, and a single background loop publishes
 * them through each cluster route's client. Envelopes that arrive from other stations are unpacked
 * and published locally, and a hash-keyed echo set stops them from being sent back out.
 */
using System.Collections.Concurrent;
using System.Buffers;
using TalroTix.Routes.Functional;
using TalroTix.Routes.Structural;
using MQTTnet;
using TalroTix.Routes.DB;
using TalroTix.LOT;
using TalroTix.Station;
using System.Threading.Channels;
using ModelContextProtocol;
using ModelContextProtocol.Server;
using TalroTix.Routes.Base;
using System.Threading.Tasks;
using Coravel;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// Set from StationRuntime.ConfigPathRoutes on every Initialize call, just before the file
        /// is loaded, so a changed path is picked up on reload.
        /// </summary>
        private static string routesFilePath;
        /// <summary>
        /// The running consumer loop, or null before the first start and after
        /// StopClusterProcessing. While it is set and not completed, StartClusterProcessing does
        /// not start a second reader on the channel.
        /// </summary>
        private static Task _clusterProcessingTask;

        /// <summary>
        /// The indexer overwrites an existing entry with the same name instead of failing, so
        /// re-initializing a route replaces its old monitor.
        /// </summary>
        public static void RegisterMonitoredRoute(string name, IMonitoredRoute route)
        {
            _monitoredRoutes[name] = route;
        }

        public static void UnregisterMonitoredRoute(string name)
        {
            // Removing a name that was never registered is a no-op.
            _monitoredRoutes.TryRemove(name, out _);
        }

        public static string GetRouteStatusJson(string routeName)
        {
            // Gives null when the name has no monitor, even if a route of that name is configured.
            if (_monitoredRoutes.TryGetValue(routeName, out var monitor))
            {
                // Exact, case-sensitive name match against the loaded routes. When nothing
                // matches, the type is passed on as null.
                var routeProvider = Routes.Find(r => r.Name == routeName);
                return monitor.Status.ToJsonPayload(routeName, routeProvider?.Type);
            }
            return null;
        }

        /// <summary>
        /// Hands out the live dictionary through a read-only interface, so callers see later
        /// registrations and removals.
        /// </summary>
        public static IReadOnlyDictionary<string, IMonitoredRoute> MonitoredRoutes => _monitoredRoutes;

        /// <summary>
        /// Registers a CalrorelSharp handler for a specific MQTT topic.
        /// </summary>
        public static void RegisterTopicHandler(string topic, Action<string, byte[]> handler)
        {
            // TryAdd keeps the first handler for a topic and silently ignores a second
            // registration. The wrapper adapts the Action to the function shape MappingHandler
            // stores, always yielding null because the Action has no result.
            MappingHandler.TryAdd(topic, (receivedTopic, payload) =>
            {
                handler(receivedTopic, payload);
                return null;
            });
        }

        /// <summary>
        /// Unregisters a topic handler.
        /// </summary>
        public static void UnregisterTopicHandler(string topic)
        {
            // Removes whatever handler is stored for the topic, whoever registered it.
            MappingHandler.TryRemove(topic, out _);
        }

        /// <summary>
        /// Resolves a config value that may contain an ENV: or SECRET: prefix.
        /// - ENV:VAR_NAME → reads from the global environment variable store
        /// - SECRET:NAME  → reads from the global secret vault
        /// - Anything else → returned as-is (backward compatible with inline values)
        /// </summary>
        public static string ResolveConfigValue(string value)
        {
            // Null and empty values come back unchanged, so GetResolvedSetting can still fall back
            // to its default on a null.
            if (string.IsNullOrEmpty(value)) return value;

            // The prefix match ignores case, so "env:DB_HOST" also resolves. Substring(4) drops
            // only the prefix and looks up "DB_HOST". An unset variable yields an empty string,
            // never null.
            if (value.StartsWith("ENV:", StringComparison.OrdinalIgnoreCase))
                return EnvManager.GetEnv(value.Substring(4)) ?? string.Empty;

            // Substring(7) strips the seven prefix characters, so "SECRET:API_KEY" looks up
            // "API_KEY". An unset secret yields an empty string.
            if (value.StartsWith("SECRET:", StringComparison.OrdinalIgnoreCase))
                return EnvManager.GetSecret(value.Substring(7)) ?? string.Empty;

            return value;
        }

        /// <summary>
        /// Resolves a config value, returning defaultValue when the key is missing or the resolved result is null.
        /// </summary>
        public static string GetResolvedSetting(Dictionary<string, string> settings, string key,
                                                 string defaultValue = null)
        {
            // A null dictionary or a missing key gives defaultValue.
            if (settings == null || !settings.TryGetValue(key, out var raw)) return defaultValue;
            // ResolveConfigValue returns null only for a null stored value. A key holding "ENV:X"
            // with X unset therefore returns "", not defaultValue.
            return ResolveConfigValue(raw) ?? defaultValue;
        }

        /// <summary>
        /// Teardown must come first because it walks Routes before LoadRoutesFromFile is called.
        /// Route setup must finish before ScriptManager rebuilds its topic map.
        /// </summary>
        public static void Initialize()
        {
            // Disconnect any existing MQTT client connections before initializing
            StopAllMqttBridgeClients();

            // The routes started before are stopped and unregistered, as RemoveAllRoutes does, so
            // a reload does not run them twice. Each stop is waited for, so a route that listens on
            // a port has freed it before it starts again.
            foreach (var route in Routes)
            {
                // Drops the route's connection from the connection manager under the same name it
                // was stored with.
                _connectionManager.UnregisterConnection(route.Name);
                UnregisterMonitoredRoute(route.Name);
                // Only routes held in _triggerableRoutes that also implement IEventBasedRoute are
                // stopped. Stop errors are swallowed so that one failing route does not halt the
                // teardown of the rest.
                if (_triggerableRoutes.TryGetValue(route.Name, out var triggerableRoute) && triggerableRoute is IEventBasedRoute eventBasedRoute)
                    try { eventBasedRoute.StopAsync().Wait(); } catch { }
                RouteEventController.UnregisterRoute(route.Name);
            }
            // The registries are cleared only after the loop above, because the loop reads
            // _triggerableRoutes to find which routes to stop.
            _triggerableRoutes.Clear();
            _storableRoutes.Clear();
            _queryableRoutes.Clear();
            // Kafka clients are kept as lists per key, and each one is stopped synchronously.
            // There is no try here, so an exception from StopAsync ends Initialize before the
            // reload.
            foreach (var kafkaClient in _kafkaClients.Values.SelectMany(clients => clients))
                kafkaClient.StopAsync().Wait();
            _kafkaClients.Clear();
            // REST API clients are disposed rather than stopped, then their map is emptied.
            foreach (var restApiClient in _restApiClients.Values.SelectMany(clients => clients))
                restApiClient.Dispose();
            _restApiClients.Clear();

            routesFilePath = StationRuntime.ConfigPathRoutes;
            LoadRoutesFromFile(routesFilePath);

            // Records whether the new definitions include any MQTT_CLUSTER route, which decides
            // whether the cluster loop is started below.
            bool hasMqttClusterRoute = false;

            foreach (var route in Routes)
            {
                if (route.Type.Equals("MQTT_CLUSTER", StringComparison.OrdinalIgnoreCase))
                    hasMqttClusterRoute = true;

                // Warn about unset ENV/SECRET references before initializing the route
                foreach (var warning in CollectUnresolvedEnvSecrets(route))
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                        "RouteHandler", $"Route '{route.Name}' has unresolved reference", warning).Wait();

                // Called without rethrow, so a route that fails is logged and the remaining routes
                // still start.
                InitializeRoute(route);
            }

            // Rebuilt only after every route is initialized, then the topics are registered from
            // the fresh map.
            ScriptManager.RebuildTopicRoutingMap();
            ScriptManager.RegisterTopics();

            // Nothing here stops a loop that is already running when the reloaded file has no
            // cluster route.
            if (hasMqttClusterRoute)
                StartClusterProcessing();
        }

        private static void StartClusterProcessing()
        {
            // A completed task, including one ended by an error, is replaced. A running one is
            // left alone.
            if (_clusterProcessingTask != null && !_clusterProcessingTask.IsCompleted)
                return;

            // Uses the token of the current _clusterCts, which StopClusterProcessing replaces
            // after each stop.
            _clusterProcessingTask = Task.Run(async () => await ProcessClusterMessages(_clusterCts.Token));
        }

        public static void StopClusterProcessing()
        {
            try
            {
                // Cancelling makes WaitToReadAsync throw, so the loop exits through its
                // OperationCanceledException branch.
                _clusterCts.Cancel();
                // Any exception from waiting on the task is swallowed, so stopping always reaches
                // the token swap below.
                _clusterProcessingTask?.Wait();
            }
            catch { }

            // The token source is disposed only after the loop has finished. A fresh one is
            // created so that a later StartClusterProcessing gets an uncancelled token.
            _clusterCts.Dispose();
            _clusterCts = new CancellationTokenSource();

            _clusterProcessingTask = null;
        }

        /// <summary>
        /// WaitToReadAsync returns false once the channel writer is completed, which ends the loop
        /// without an error. If TryRead finds nothing, the loop simply waits again.
        /// </summary>
        private static async Task ProcessClusterMessages(CancellationToken ct)
        {
            try
            {
                while (await _clusterChannel.Reader.WaitToReadAsync(ct))
                {
                    if (_clusterChannel.Reader.TryRead(out var queueItem))
                    {
                        try
                        {
                            // Each queue item names its route. Only that route's first cluster
                            // client publishes it, and an item whose route has no client is logged
                            // and dropped.
                            if (TryGetClusterClient(queueItem.RouteName, out var client))
                            {
                                var payload = queueItem.Message.Payload;
                                // Copies the payload into a standalone array of exactly its
                                // length, because a byte array is what gets passed on.
                                var payloadData = new byte[payload.Length];    // allocate once
                                payload.CopyTo(payloadData);                  // copy into byte[]

                                // Awaited inside the loop, so messages are published one at a time
                                // in channel order.
                                await client.PublishClusterMessage(
                                    queueItem.Message.Topic,
                                    payloadData,
                                    queueItem.Message.QualityOfServiceLevel,
                                    queueItem.Message.Retain
                                );
                            }
                            else
                            {
                                Console.WriteLine($"No cluster client for route '{queueItem.RouteName}' found.");
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failure for one message is logged, and the loop moves on to the
                            // next.
                            Console.WriteLine($"[ERROR] Failed to publish cluster message: {ex.Message}");
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // normal shutdown
            }
            catch (Exception e)
            {
                // Any other exception ends the loop. Because the task is then completed, a later
                // StartClusterProcessing can start a new one.
                Console.WriteLine($"[FATAL] ClusterProcessing loop failed: {e}");
            }
            finally
            {
                Console.WriteLine("[INFO] Cluster processing loop ended.");
            }
        }


        /// <summary>
        /// Returns false when the route has no entry or its list is empty. Otherwise it returns
        /// only the first client in the list.
        /// </summary>
        public static bool TryGetClusterClient(string routeName, out MqttClusterClient client)
        {
            client = null;
            if (_mqttClusterClients.TryGetValue(routeName, out var clients))
            {
                client = clients.FirstOrDefault();
                return client != null;
            }
            return false;
        }

        /// <summary>
        /// Any message whose topic starts with this ordinal prefix is treated as an incoming
        /// envelope from another station, not as local traffic.
        /// </summary>
        private const string ClusterTopicPrefix = "$SYS/Calrorel/Routes/Cluster/";

        /// <summary>
        /// Messages this station republished from the cluster. Each comes back once through
        /// EnqueueClusterMessage and is not sent to the cluster again, so two stations do not
        /// pass a message back and forth.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte> _clusterEchoes = new();

        /// <summary>
        /// The key is the topic, a newline, then the hex SHA-256 of the payload bytes. Two messages
        /// match only when both their topic and their payload bytes are identical, whatever arrays
        /// they live in.
        /// </summary>
        private static string ClusterEchoKey(string topic, byte[] payload) =>
            topic + "\n" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(payload));

        /// <summary>
        /// Unpacks the envelope MqttClusterClient.BuildClusterPayload writes (16-byte id, expiry
        /// as UTC ticks, QoS, retain, then topic and payload each after a little-endian length)
        /// and publishes the message on this station, unless it has expired.
        /// </summary>
        private static void RepublishClusterMessage(byte[] envelope)
        {
            var span = envelope.AsSpan();
            // Bytes 0-15 hold the id and bytes 16-23 the expiry in UTC ticks. A message whose
            // expiry has passed is dropped without logging.
            if (DateTime.UtcNow.Ticks > System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(span.Slice(16, 8)))
                return;
            // Byte 24 is QoS, byte 25 is retain, and bytes 26-29 hold the topic length. For the
            // topic "a/b" (length 3), the topic fills bytes 30-32, its payload length sits at
            // 33-36, and the payload starts at 37. A short envelope makes a slice throw, which the
            // caller catches and logs.
            int topicLength = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(span.Slice(26, 4));
            string topic = System.Text.Encoding.UTF8.GetString(span.Slice(30, topicLength));
            int payloadLength = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(span.Slice(30 + topicLength, 4));
            byte[] payload = span.Slice(34 + topicLength, payloadLength).ToArray();
            // The echo is recorded before publishing, so the local publish is recognised when it
            // comes back through EnqueueClusterMessage.
            _clusterEchoes[ClusterEchoKey(topic, payload)] = 0;
            // The QoS byte is passed as read. Retain is true only when its byte equals 1.
            StationRuntime.SendPublishOfTopic(topic, payload, "route_cluster", span[24], span[25] == 1);
        }

        public static void EnqueueClusterMessage(MqttApplicationMessage message)
        {
            // A cluster envelope from another station is unpacked here and never forwarded.
            if (message.Topic.StartsWith(ClusterTopicPrefix, StringComparison.Ordinal))
            {
                try
                {
                    // Envelopes are unpacked only while at least one MQTT_CLUSTER route is
                    // configured. Otherwise they are dropped.
                    if (Routes.Any(r => r.Type.Equals("MQTT_CLUSTER", StringComparison.OrdinalIgnoreCase)))
                        RepublishClusterMessage(message.Payload.ToArray());
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[ERROR] Failed to decode cluster message on '{message.Topic}': {ex.Message}");
                }
                // Envelopes always return here, so they are never queued for forwarding, whether
                // or not they decoded.
                return;
            }
            // The IsEmpty check skips hashing when no echo is pending. TryRemove consumes the
            // entry, so only the first matching message is suppressed and later identical ones are
            // forwarded.
            if (!_clusterEchoes.IsEmpty && _clusterEchoes.TryRemove(ClusterEchoKey(message.Topic, message.Payload.ToArray()), out _))
                return;

            foreach (var route in Routes)
            {
                if (route.Type.Equals("MQTT_CLUSTER", StringComparison.OrdinalIgnoreCase))
                {
                    // Each cluster route gets its own queue item, all pointing at the same message
                    // object.
                    _clusterChannel.Writer.TryWrite(new MqttClusterQueueItem(route.Name, message));
                }
            }
        }

        /// <summary>
        /// Eagerly resolves all ENV:/SECRET: references in config and mapping settings at load time.
        /// This ensures every connector receives plain connection strings, credentials, etc.
        /// Values without a prefix pass through unchanged.
        /// </summary>
        private static void ResolveAllRouteSettings(RouteProvider route)
        {
            // Values are overwritten in place, so after this runs the route object no longer holds
            // the ENV:/SECRET: text. An unset reference stays stored as an empty string.
            foreach (var config in route.Configs)
                ResolveSettingsDictionary(config.Settings);

            foreach (var mapping in route.Mappings)
                ResolveSettingsDictionary(mapping.Settings);
        }

        private static void ResolveSettingsDictionary(Dictionary<string, string> settings)
        {
            if (settings == null) return;
            // Loops over a copy of the keys so the dictionary can be written inside the loop.
            var keys = new List<string>(settings.Keys);
            foreach (var key in keys)
            {
                var value = settings[key];
                if (string.IsNullOrEmpty(value)) continue;
                var resolved = ResolveConfigValue(value);
                // Only changed values are written back. Values without a prefix come back equal
                // and are left untouched.
                if (resolved != value)
                    settings[key] = resolved;
            }
        }

        /// <summary>
        /// Scans a route's config and mapping settings for ENV/SECRET references that are not
        /// currently set and returns a list of human-readable warnings.
        /// Call this before InitializeRoute() so warnings appear in the log before any runtime errors.
        /// </summary>
        public static List<string> CollectUnresolvedEnvSecrets(RouteProvider route)
        {
            var warnings = new List<string>();

            // The local function adds to the warnings list captured from the enclosing method.
            void ScanSettings(Dictionary<string, string> settings, string context)
            {
                if (settings == null) return;
                foreach (var kvp in settings)
                {
                    var raw = kvp.Value;
                    if (string.IsNullOrEmpty(raw)) continue;

                    // Uses the same case-insensitive prefixes and the same offsets as
                    // ResolveConfigValue. For "ENV:DB_HOST" under key HOST, it warns that
                    // "DB_HOST" (used for HOST) is not set.
                    if (raw.StartsWith("ENV:", StringComparison.OrdinalIgnoreCase))
                    {
                        var varName = raw.Substring(4);
                        if (!EnvManager.IsEnvSet(varName))
                            warnings.Add($"[{context}] ENV variable \"{varName}\" (used for {kvp.Key}) is not set. " +
                                         $"Run: KEEP ENV \"{varName}\" WITH \"<value>\"");
                    }
                    else if (raw.StartsWith("SECRET:", StringComparison.OrdinalIgnoreCase))
                    {
                        var secName = raw.Substring(7);
                        if (!EnvManager.IsSecretSet(secName))
                            warnings.Add($"[{context}] SECRET \"{secName}\" (used for {kvp.Key}) is not set. " +
                                         $"Run: KEEP SECRET \"{secName}\" WITH \"<value>\"");
                    }
                }
            }

            // A null route gives an empty list.
            if (route == null) return warnings;
            // The context reads as route name and config type, for example
            // "plant1.REST_API_CONFIG". Mappings use the mapping name instead.
            foreach (var config  in route.Configs)  ScanSettings(config.Settings,  $"{route.Name}.{config.ConfigType}");
            foreach (var mapping in route.Mappings) ScanSettings(mapping.Settings, $"{route.Name}.{mapping.Name}");

            return warnings;
        }

        private static void InitializeRoute(RouteProvider route, bool rethrow = false)
        {
            // Settings are resolved before the tier check and the type switch, so every
            // initializer receives plain values. A blocked route is resolved too.
            ResolveAllRouteSettings(route);

            // A blocked route is logged and skipped without registering anything. Because this
            // return sits outside the try, no exception is raised even when rethrow is true.
            if (AdvancedRouteTypes.Contains(route.Type) && !TierLimits.AdvancedRoutesEnabled)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "InitializeRoute",
                    $"Route '{route.Name}' (type '{route.Type}') requires Growth or Enterprise license and will not be initialized.",
                    "Advanced route blocked by Community Edition tier.").Wait();
                return;
            }

            try
            {
                // The type is upper-cased before matching, so "mqtt_bridge" works. Grouped labels
                // are aliases that share one initializer.
                switch (route.Type.ToUpper())
                {
                    case "EMAIL":
                        InitializeEmailRoute(route);
                        break;
                    case "MQTT_TO_KAFKA":
                        InitializeMqttToKafkaRoute(route);
                        break;
                    case "MQTT_TO_REST":
                        InitializeMqttToRestRoute(route);
                        break;
                    case "MQTT_BRIDGE":
                        InitializeMqttBridgeRoute(route);
                        break;
                    case "OPENSEARCH":
                        InitializeOpenSearchConnection(route);
                        break;
                    case "MQTT_CLUSTER":
                        InitializeMqttClusterRoute(route);
                        break;
                    case "FILE_STORAGE":
                        InitializeFileStorageRoute(route);
                        break;
                    case "CRATEDB":
                        CrateDBHandler.InitializeCrateDBBridgeRoute(route);
                        // The route is monitored only if the CrateDB initializer placed a handler
                        // in _crateDbHandlers under this name.
                        if (_crateDbHandlers.TryGetValue(route.Name, out var crateHandler))
                            RegisterMonitoredRoute(route.Name, crateHandler);
                        break;
                    case "MYSQL":
                    case "MSSQL":
                    case "POSTGRESQL":
                    case "MARIADB":
                    case "SQL_DB":          // Legacy support
                    case "SQLSERVER":       // Legacy alias
                        InitializeSQLRoute(route);
                        break;
                    case "SNOWFLAKE":
                        InitializeSnowflakeRoute(route);
                        break;
                    case "MONGODB":
                        InitializeMongoDbRoute(route);
                        break;
                    case "REST_API":
                        var cfg = route.Configs.FirstOrDefault(c =>
                            c.ConfigType.Equals("REST_API_CONFIG", StringComparison.OrdinalIgnoreCase));
                        // Server mode applies only when a REST_API_CONFIG config exists and its
                        // ENABLE_SERVER parses as true; bool.TryParse accepts "True" in any case.
                        // A missing, unparsable or "false" value picks the client initializer.
                        if (cfg?.Settings != null && bool.TryParse(cfg.Settings.GetValueOrDefault("ENABLE_SERVER", "false"), out bool enableServer) && enableServer)
                        {
                            InitializeGlobalRestApiRoute(route);
                        }
                        else
                        {
                            InitializeRestApiRoute(route);
                        }
                        break;
                    case "VIDEO_INPUT":
                        InitializeVideoInputRoute(route);
                        break;
                    case "VIDEO_OUTPUT":
                        InitializeVideoOutputRoute(route);
                        break;
                    case "BARCODE":
                        InitializeBarcodeRoute(route);
                        break;
                    case "MCP":
                        InitializeMcpRoute(route);
                        break;
                    case "MCP_SERVER":
                        InitializeMcpServerRoute(route);
                        break;
                    case "LLM":
                        InitializeLlmRoute(route);
                        break;
                    case "AGENT":
                        InitializeAgentRoute(route);
                        break;
                    case "MODBUS_SERIAL":
                    case "MODBUS_TCP":
                        InitializeModbusRoute(route);
                        break;
                    case "SIEMENS_S7":
                    case "S7":
                        InitializeSiemensS7Route(route);
                        break;
                    case "ETHERNETIP":
                    case "EIP":
                        InitializeEthernetIPRoute(route);
                        break;
                    case "OPCUA":
                    case "OPC_UA":
                        InitializeOpcUaRoute(route);
                        break;
                    case "ALLEN_BRADLEY":
                    case "ALLENBRADLEY":
                    case "AB":
                        InitializeAllenBradleyRoute(route);
                        break;
                    case "TWINCAT":
                    case "BECKHOFF":
                    case "ADS":
                        InitializeAdsRoute(route);
                        break;
                    case "OMRON":
                    case "OMRONFINS":
                    case "FINS":
                        InitializeFinsRoute(route);
                        break;
                    case "BACNET_MSTP":
                    case "BACNET":
                    case "BACNET_IP":
                        InitializeBACnetRoute(route);
                        break;
                    default:
                        // An unknown type is only written to the console and raises nothing, so
                        // AddRoute with rethrow accepts it.
                        Console.WriteLine($"Unsupported route type: {route.Type}");
                        break;
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged, not the stack trace.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "RouteHandler", $"Failed to initialize route '{route.Name}'", e.Message).Wait();
                // AddRoute refuses a route that fails to start; a start from the file goes on.
                if (rethrow) throw;
            }
        }

        /// <summary>
        /// Errors are logged here and not rethrown, so InitializeRoute's rethrow never sees a
        /// failing EMAIL route.
        /// </summary>
        private static void InitializeEmailRoute(RouteProvider route)
        {
            try
            {
                var emailClient = new EmailRouteClient(EmailRouteClient.GetEmailConfig(route), route.Name);
                // The client is registered with the event controller before its events are added
                // and triggers registered.
                RouteEventController.RegisterRoute(route.Name, emailClient);

                // Each mapping is one e-mail. SUBJECT, RECIPIENT, TEMPLATE_PATH and
                // EMBEDDED_RESOURCES fill its EmailConfig; a mapping with a QUERY keeps the query form.
                foreach (var mapping in route.Mappings)
                {
                    // The mere presence of an EVERY key makes the event scheduled, even when its
                    // value is empty. A missing QUERY resolves to "" and TemplatePath to null.
                    var emailEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", ""),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                        Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                        Schedule = GetResolvedSetting(mapping.Settings, "EVERY", ""),
                        EmailConfig = mapping.Settings.ContainsKey("QUERY") ? null : new EmailEventConfig
                        {
                            Name = mapping.Name,
                            Subject = GetResolvedSetting(mapping.Settings, "SUBJECT", ""),
                            Recipient = GetResolvedSetting(mapping.Settings, "RECIPIENT", ""),
                            TemplatePath = GetResolvedSetting(mapping.Settings, "TEMPLATE_PATH"),
                            EmbeddedResources = mapping.Blocks.GetValueOrDefault("EMBEDDED_RESOURCES") ?? new List<string>()
                        }
                    };
                    emailClient.AddEvent(emailEvent);
                    // A triggered event without a SOURCE_TOPIC is still added to the client but
                    // gets no trigger registration.
                    if (emailEvent.Type == EventType.Scheduled)
                        RouteEventController.RegisterTimeTriggeredRoute(route.Name, emailEvent.Name, emailEvent);
                    else if (!string.IsNullOrEmpty(emailEvent.SourceTopic))
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, emailEvent.Name, emailEvent);
                }
                // The same client object is stored as both triggerable and storable under the
                // route name, which Initialize uses to stop it on reload.
                _triggerableRoutes[route.Name] = (ITriggerableRoute)emailClient;
                _storableRoutes[route.Name] = (IStorableRoute)emailClient;
                RegisterMonitoredRoute(route.Name, emailClient);
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Email Route", "Startup", $"EMAIL route '{route.Name}' initialized successfully.").Wait();
            }
            catch (Exception e)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Email Route", $"Error initializing {route.Name}", e.Message).Wait();
            }
        }

        /// <summary>
        /// Unlike EMAIL, failures are rethrown, so InitializeRoute logs them a second time and
        /// AddRoute can refuse the route.
        /// </summary>
        private static void InitializeOpenSearchConnection(RouteProvider route)
        {
            try
            {
                var openSearchClient = new OpenSearchClient(
                    OpenSearchClient.GetOpenSearchConfig(route),
                    route.Name);
                RouteEventController.RegisterRoute(route.Name, openSearchClient);

                // Parse and register events from mappings
                foreach (var mapping in route.Mappings)
                {
                    // Mappings without a QUERY key are skipped entirely.
                    if (mapping.Settings.ContainsKey("QUERY"))
                    {
                        var databaseEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        if (databaseEvent.Type == EventType.Scheduled)
                        {
                            // A scheduled event needs a non-empty EVERY and DESTINATION_TOPIC. A
                            // violation aborts the whole route after earlier mappings were already
                            // added, leaving the client registered with RouteEventController but
                            // absent from the maps below.
                            if (string.IsNullOrEmpty(databaseEvent.Schedule))
                                throw new Exception($"Scheduled event '{databaseEvent.Name}' must have an EVERY clause");
                            if (string.IsNullOrEmpty(databaseEvent.DestinationTopic))
                                throw new Exception($"Scheduled event '{databaseEvent.Name}' must have a DESTINATION_TOPIC");
                        }

                        openSearchClient.AddEvent(databaseEvent);

                        // Register events with RouteEventController
                        if (databaseEvent.Type == EventType.Scheduled)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, databaseEvent.Name, databaseEvent);
                        }
                        else if (!string.IsNullOrEmpty(databaseEvent.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, databaseEvent.Name, databaseEvent);
                        }
                    }
                }

                // Stored only after every mapping has been accepted. GetRouteType and
                // StoreDataInOpenSearchAsync look it up here.
                _openSearchConnections[route.Name] = openSearchClient;
                _storableRoutes[route.Name] = (IStorableRoute)openSearchClient;

                RegisterMonitoredRoute(route.Name, openSearchClient);
            }
            catch (Exception e)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OpenSearch Route", $"Error initializing {route.Name}", e.Message).Wait();
                throw;
            }
        }

        /// <summary>
        /// Checks run in order: the per-type client maps first, then the storable registry by
        /// runtime type. Anything unmatched is "UNKNOWN".
        /// </summary>
        public static string GetRouteType(string routeName)
        {
            if (_openSearchConnections.ContainsKey(routeName)) return "OPENSEARCH";
            if (_mongoDbClients.ContainsKey(routeName)) return "MONGODB";
            if (_restApiDbClients.ContainsKey(routeName)) return "REST_API";

            if (_storableRoutes.TryGetValue(routeName, out var storable))
            {
                if (storable is CrateDBHandler) return "CRATEDB";
                if (storable is FileStorageClient) return "FILE_STORAGE";
                if (storable is SQLClient)
                {
                    var trimmedRouteName = routeName?.Trim();
                    // Unlike GetRouteStatusJson, this lookup trims names and ignores case. The SQL
                    // type comes from the config's DatabaseType upper-cased, and is "SQL_DB" when
                    // no type is found.
                    var routeConfig = SQLClient.GetSQLConfig(Routes.FirstOrDefault(r => r.Name.Trim().Equals(trimmedRouteName, StringComparison.OrdinalIgnoreCase)));
                    return routeConfig?.DatabaseType?.ToUpper() ?? "SQL_DB";
                }
            }

            return "UNKNOWN";
        }

        public static void StoreDataInOpenSearch(string connectionName, string indexName, string payload)
        {
            // Blocks the caller until the store finishes. An unknown connection name returns at
            // once.
            StoreDataInOpenSearchAsync(connectionName, indexName, payload).Wait();
        }

        public static Task StoreDataInOpenSearchAsync(string connectionName, string indexName, string payload)
        {
            // An unknown connection name yields a completed task, and nothing is stored.
            if (_openSearchConnections.TryGetValue(connectionName, out var client))
            {
                // client.Store runs on the thread pool, so the caller's thread is not held while
                // it runs.
                return Task.Run(() => client.Store(indexName, payload));
            }
            return Task.CompletedTask;
        }

        public static bool TryGetStorableRoute(string routeName, out IStorableRoute route)
        {
            return _storableRoutes.TryGetValue(routeName, out route);
        }

        public static bool TryGetQueryableRoute(string routeName, out IQueryableRoute route)
        {
            return _queryableRoutes.TryGetValue(routeName, out route);
        }

        public static async Task<bool> StoreDataViaConnectionManager (string routeName, object data)
        {
            // Passes the route name and data to the same _connectionManager that Initialize
            // unregisters routes from, and returns its result.
            return await _connectionManager.SendData(routeName, data);
        }
    }
}
