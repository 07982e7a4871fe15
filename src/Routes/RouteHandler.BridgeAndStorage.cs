/*
 * Sets up MQTT bridge routes and MongoDB or file storage routes, then delivers messages, store
 * requests and triggers to them. A bridge route builds two MqttBridgeClient instances from the
 * route's SOURCE_CONFIG and DESTINATION_CONFIG. It registers a handler for each direction of each
 * mapping in the shared MappingHandler table, keyed by topic pattern. Messages from a bridge
 * client or from UpdateTopicPayload go through HandleMessage, which checks their size, matches
 * every registered pattern with MQTT "+" and "#" rules and calls each matching handler; the
 * handler rewrites the topic with ApplyTopicMapping and publishes it on the other side. Storage
 * routes turn mappings that have a QUERY into scheduled or triggered events and store the client
 * in _storableRoutes, where StoreFromModelAsync and Trigger later find it by connection name.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Threading.Tasks;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Routes.Structural;
using TalroTix.Routes.Streaming;
using TalroTix.Station;
using static TalroTix.LOT.ModelProvider;
using static TalroTix.Station.StationRuntime;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// Builds and starts one bridge route. Every failure is logged rather than thrown, so a
        /// broken bridge never stops the caller from initialising further routes.
        /// </summary>
        private static void InitializeMqttBridgeRoute(RouteProvider route)
        {
            try
            {
                // A null route also reaches here because route?.Name yields null. Wait blocks
                // until the error has been logged, and then the method returns.
                if (string.IsNullOrEmpty(route?.Name))
                {
                    LogEventAsync(Level.Error, Outcome.Fail, "MqttBridge", "Initialization failed", "Route name is null or empty").Wait();
                    return;
                }

                // Either lookup throws when its config section is missing, and bad numeric or
                // boolean text throws from int.Parse or bool.Parse. Both cases land in the outer
                // catch before anything has been registered.
                var sourceConfig = GetMqttConfig(route, "SOURCE_CONFIG");
                var destinationConfig = GetMqttConfig(route, "DESTINATION_CONFIG");
                var mappings = GetTopicMappings(route);

                // A Both mapping goes into both lists: the local client receives the outgoing
                // mappings and the remote client the incoming ones.
                var outMappings = mappings.Where(m => m.Direction == DirectionType.Out || m.Direction == DirectionType.Both).ToList();
                var inMappings = mappings.Where(m => m.Direction == DirectionType.In || m.Direction == DirectionType.Both).ToList();

                var localClient = new MqttBridgeClient(sourceConfig, outMappings, true);
                var remoteClient = new MqttBridgeClient(destinationConfig, inMappings, false);

                // This is an indexer assignment, so initialising a route again under the same name
                // replaces the earlier client pair. UpdateTopicPayload reads these keys to
                // recognise the route's own publications.
                _mqttBridgeRoutes[route.Name] = (localClient, remoteClient);

                // Only the remote client is registered for monitoring under the route name.
                RegisterMonitoredRoute(route.Name, remoteClient);

                // Handlers are registered before either client starts, so a message that arrives
                // right after connecting already finds its mapping.
                InitializeHandlers(mappings, localClient, remoteClient, route.Name);

                // A Self side gets no message handler and is never started here. The only other
                // way into HandleMessage in this code is UpdateTopicPayload.
                if (!localClient._config.Self) {
                    localClient.OnMessageReceived += (topic, payload) => HandleMessage(topic.AsSpan(), payload);
                }
                if (!remoteClient._config.Self) {
                    remoteClient.OnMessageReceived += (topic, payload) => HandleMessage(topic.AsSpan(), payload);
                }

                if (!localClient._config.Self) {
                    // Wait holds initialisation until the connection attempt ends. A failed first
                    // connection is only logged as a warning, and the clients stay in
                    // _mqttBridgeRoutes with their handlers still registered.
                    try { localClient.StartAsync().Wait(); }
                    catch (Exception ex) { LogEventAsync(Level.Warning, Outcome.Fail, "MqttBridge", "Initial connection failed (local)", $"Route '{route.Name}' local broker connection failed, will retry: {ex.Message}").Wait(); }
                }
                if (!remoteClient._config.Self) {
                    try { remoteClient.StartAsync().Wait(); }
                    catch (Exception ex) { LogEventAsync(Level.Warning, Outcome.Fail, "MqttBridge", "Initial connection failed (remote)", $"Route '{route.Name}' remote broker connection failed, will retry: {ex.Message}").Wait(); }
                }
            }
            catch (Exception ex)
            {
                // The discard starts the log write without waiting for it, unlike the Wait calls
                // above.
                _ = LogEventAsync(Level.Error, Outcome.Fail, "MqttBridge", "Error", ex.Message ?? "");
            }
        }

        /// <summary>
        /// For each mapping, registers up to two entries in the shared MappingHandler table. One is
        /// keyed by SourceTopic and forwards to the remote side; the other is keyed by
        /// DestinationTopic and forwards to the local side. A mapping whose key topic is empty gets
        /// no entry for that direction.
        /// </summary>
        private static void InitializeHandlers(List<TopicMapping> mappings, MqttBridgeClient localClient, MqttBridgeClient remoteClient, string routeName)
        {
            // foreach gives each iteration its own mapping variable, so each lambda below keeps
            // the mapping it was made for.
            foreach (var mapping in mappings)
            {
                if (mapping.Direction == DirectionType.Out || mapping.Direction == DirectionType.Both)
                {
                    if (!string.IsNullOrEmpty(mapping.SourceTopic))
                    {
                        // Keys are shared across all routes, so a later mapping or route with the
                        // same pattern replaces this handler. With Both and identical source and
                        // destination topics, the In handler written below replaces this one.
                        MappingHandler[mapping.SourceTopic] = (topic, payload) =>
                        {
                            // Rewrites the topic from the source pattern to the destination
                            // pattern. For example, source "plant/+/temp", destination "site/+/t"
                            // and topic "plant/line1/temp" give "site/line1/t".
                            string mappedTopic = RouteHandler.ApplyTopicMapping(
                                mapping.SourceTopic,
                                mapping.DestinationTopic,
                                new string(topic.AsSpan()));

                            // A Self remote side is served by publishing on the station's own
                            // broker as UTF-8 text under "route_" plus the route name.
                            // UpdateTopicPayload compares its clientId against that same form of
                            // name and ignores matches.
                            if (remoteClient._config.Self) {
                                string payloadStr = Encoding.UTF8.GetString(payload);
                                StationRuntime.SendPublishOfTopic(mappedTopic, payloadStr, $"route_{routeName}", 0, false);
                            } else {
                                remoteClient.Publish(mappedTopic, payload.ToArray());
                            }

                            return null;
                        };
                    }
                }

                if (mapping.Direction == DirectionType.In || mapping.Direction == DirectionType.Both)
                {
                    if (!string.IsNullOrEmpty(mapping.DestinationTopic))
                    {
                        // Mirrors the outgoing handler: it is keyed by DestinationTopic and maps
                        // back onto SourceTopic, so destination "site/+/t" with topic
                        // "site/line1/t" gives "plant/line1/temp".
                        MappingHandler[mapping.DestinationTopic] = (topic, payload) =>
                        {
                            string mappedTopic = RouteHandler.ApplyTopicMapping(
                                mapping.DestinationTopic,
                                mapping.SourceTopic,
                                new string(topic.AsSpan()));

                            // Uses the same Self split as the outgoing handler, applied here to
                            // the local side.
                            if (localClient._config.Self) {
                                string payloadStr = Encoding.UTF8.GetString(payload);
                                StationRuntime.SendPublishOfTopic(mappedTopic, payloadStr, $"route_{routeName}", 0, false);
                            } else {
                                localClient.Publish(mappedTopic, payload.ToArray());
                            }

                            return null;
                        };
                    }
                }
            }
        }

        /// <summary>
        /// Validates payload size before it is processed
        /// </summary>
        private static bool ValidatePayloadSecurity(byte[] payload, string topic, out string errorMessage)
        {
            // Assigned first so the out parameter has a value on every return path.
            errorMessage = string.Empty;

            try
            {
                // Size validation (max 1MB)
                if (payload.Length > 1_048_576) // 1MB
                {
                    // The limit is 1,048,576 bytes (1024 × 1024). A payload of exactly that length
                    // passes, and one byte more is rejected.
                    errorMessage = "Payload exceeds maximum size limit (1MB)";
                    // HandleMessage logs the rejection again, so a dropped message produces two
                    // log entries.
                    _ = LogEventAsync(Level.Warning, Outcome.Fail, "RouteHandler.Security",
                        $"Oversized payload rejected from topic: {topic}",
                        $"Size: {payload.Length} bytes");
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // A null payload ends up here through the exception from payload.Length, so the
                // method returns false instead of throwing.
                errorMessage = $"Security validation error: {ex.Message}";
                _ = LogEventAsync(Level.Error, Outcome.Fail, "RouteHandler.Security", "Validation exception", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Copies the spans into one array and one string up front, and every matching handler
        /// receives those same objects.
        /// </summary>
        private static void HandleMessage(ReadOnlySpan<char> topic, ReadOnlySpan<byte> payload)
        {
            try
            {
                // Validate payload before processing
                byte[] payloadBytes = payload.ToArray();
                string topicStr = new string(topic);

                // Oversized messages are dropped after logging, and no handler sees them.
                if (!ValidatePayloadSecurity(payloadBytes, topicStr, out string errorMsg))
                {
                    _ = LogEventAsync(Level.Warning, Outcome.Fail, "RouteHandler.HandleMessage",
                        $"Malicious payload blocked on topic {topicStr}", errorMsg);
                    return; // Drop message instead of processing
                }

                // Every key is tested, not only the first match, so one message can reach several
                // handlers, including those of other bridge routes. An exception in one handler
                // ends the loop, and the remaining handlers do not run for that message.
                foreach (var route in MappingHandler)
                {
                    if (IsWildcardMatch(route.Key, topicStr))
                    {
                        route.Value(topicStr, payloadBytes);
                    }
                }
            }
            catch (Exception ex)
            {
                _ = LogEventAsync(Level.Error, Outcome.Fail, "RouteHandler.HandleMessage", "Error handling message", ex.Message);
            }
        }

        /// <summary>
        /// Public way into HandleMessage. It returns at once when clientId equals "route_" followed
        /// by any bridge route name, ignoring case. That is the same name form the bridge handlers
        /// use when they publish on the station broker.
        /// </summary>
        public static void UpdateTopicPayload(ReadOnlySpan<char> applicationMessageTopic, ReadOnlySpan<byte> applicationMessagePayload, bool internalTrigger, string clientId)
        {
            foreach (var key in _mqttBridgeRoutes.Keys)
            {
                if ($"route_{key}".Equals(clientId, StringComparison.OrdinalIgnoreCase))
                    return;
            }

            // With no mapping handler registered (bridges, video outputs), the topic match is
            // skipped.
            if (!MappingHandler.IsEmpty) {
                HandleMessage(applicationMessageTopic, applicationMessagePayload);
            }
        }

        /// <summary>
        /// Matches one MQTT-style pattern against a topic level by level: "+" accepts any single
        /// level and "#" accepts everything below. "a/+/c" matches "a/b/c", and "a/#" matches
        /// "a/b/c" but not "a", because the length check runs before the "#" check. "a/b" does not
        /// match "a/b/c".
        /// </summary>
        private static bool IsWildcardMatch(string pattern, string topic)
        {
            var patternParts = pattern.Split('/');
            var topicParts = topic.Split('/');

            for (int i = 0; i < patternParts.Length; i++)
            {
                if (i >= topicParts.Length) return false;
                if (patternParts[i] == "#") return true; // Matches everything below
                if (patternParts[i] != "+" && patternParts[i] != topicParts[i]) return false;
            }

            // Reached only when no "#" ended the loop, so the topic must not have extra levels.
            return topicParts.Length == patternParts.Length;
        }

        /// <summary>
        /// Throws when no config of configType exists. If BROKER is SELF in any letter case, the
        /// result is marked Self with client id "selfBroker", and all other settings are ignored.
        /// Otherwise the port defaults to 1883, retries to 5 and both TLS switches to false.
        /// </summary>
        private static MqttConfig GetMqttConfig(RouteProvider route, string configType = "MQTT_CONFIG")
        {
            var config = route.Configs.FirstOrDefault(c => c.ConfigType == configType)
                ?? throw new Exception($"{configType} not found in route {route.Name}");

            // Check if this is a self-broker connection
            if (config.Settings.TryGetValue("BROKER", out var brokerValue) &&
                brokerValue.Equals("SELF", StringComparison.OrdinalIgnoreCase))
            {
                return new MqttConfig
                {
                    Self = true,
                    ClientId = "selfBroker"
                };
            }

            return new MqttConfig
            {
                BrokerAddress = GetResolvedSetting(config.Settings, "BROKER_ADDRESS"),
                BrokerPort = int.Parse(GetResolvedSetting(config.Settings, "BROKER_PORT", "1883")),
                ClientId = GetResolvedSetting(config.Settings, "CLIENT_ID"),
                Username = GetResolvedSetting(config.Settings, "USERNAME"),
                Password = GetResolvedSetting(config.Settings, "PASSWORD"),
                ReconnectionRetries = int.Parse(GetResolvedSetting(config.Settings, "RECONNECTION_RETRIES", "5")),
                UseTls = bool.Parse(GetResolvedSetting(config.Settings, "USE_TLS", "false")),
                AllowUntrustedCertificates = bool.Parse(GetResolvedSetting(config.Settings, "ALLOW_UNTRUSTED_CERTS", "false")),
                Certificates = LoadCertificates(GetResolvedSetting(config.Settings, "SERVER_CA_CERT_PATH")),
                ClientCertificatePath = GetResolvedSetting(config.Settings, "CLIENT_CERT_PATH"),
                ClientKeyPath = GetResolvedSetting(config.Settings, "CLIENT_KEY_PATH"),
                ClientKeyPassword = GetResolvedSetting(config.Settings, "CLIENT_CERT_PASS")
            };
        }

        /// <summary>
        /// Uses the same lookup and throw rule as GetMqttConfig. USE_SSL defaults to false and
        /// becomes SecurityProtocol "SSL" or "PLAINTEXT"; text that bool.Parse cannot read throws.
        /// </summary>
        private static KafkaConfig GetKafkaConfig(RouteProvider route)
        {
            var config = route.Configs.FirstOrDefault(c => c.ConfigType == "KAFKA_CONFIG")
                ?? throw new Exception($"KAFKA_CONFIG not found in route {route.Name}");

            return new KafkaConfig
            {
                BrokerAddress = GetResolvedSetting(config.Settings, "BROKER_ADDRESS"),
                GroupId = GetResolvedSetting(config.Settings, "GROUP_ID"),
                SecurityProtocol = bool.Parse(GetResolvedSetting(config.Settings, "USE_SSL", "false")) ? "SSL" : "PLAINTEXT",
                SslCaLocation = GetResolvedSetting(config.Settings, "SSL_CA_LOCATION"),
                SslCertificateLocation = GetResolvedSetting(config.Settings, "SSL_CERTIFICATE_LOCATION"),
                SslKeyLocation = GetResolvedSetting(config.Settings, "SSL_KEY_LOCATION"),
                SslKeystorePassword = GetResolvedSetting(config.Settings, "SSL_KEYSTORE_PASSWORD")
            };
        }

        /// <summary>
        /// Follows the same pattern for REST_API_CONFIG. Only USE_SSL is parsed, and the other
        /// settings pass through as resolved strings.
        /// </summary>
        private static RestApiConfig GetRestApiConfig(RouteProvider route)
        {
            var config = route.Configs.FirstOrDefault(c => c.ConfigType == "REST_API_CONFIG")
                ?? throw new Exception($"REST_API_CONFIG not found in route {route.Name}");

            return new RestApiConfig
            {
                BaseAddress = GetResolvedSetting(config.Settings, "BASE_ADDRESS"),
                UseSsl = bool.Parse(GetResolvedSetting(config.Settings, "USE_SSL", "false")),
                ClientCertificatePath = GetResolvedSetting(config.Settings, "CLIENT_CERTIFICATE_PATH"),
                ClientCertificatePassword = GetResolvedSetting(config.Settings, "CLIENT_CERTIFICATE_PASSWORD"),
                Username = GetResolvedSetting(config.Settings, "USERNAME"),
                Password = GetResolvedSetting(config.Settings, "PASSWORD")
            };
        }

        /// <summary>
        /// An empty path or a file that does not exist yields an empty list, so such a path leaves
        /// Certificates empty with no log entry.
        /// </summary>
        private static List<byte[]> LoadCertificates(string certPath)
        {
            if (!string.IsNullOrEmpty(certPath) && File.Exists(certPath))
            {
                return new List<byte[]> { File.ReadAllBytes(certPath) };
            }
            return new List<byte[]>();
        }

        private static List<TopicMapping> GetTopicMappings(RouteProvider route)
        {
            var mappings = new List<TopicMapping>();

            foreach (var mapping in route.Mappings)
            {
                // Settings keeps the raw dictionary, while the three topic fields hold resolved
                // values.
                var topicMapping = new TopicMapping
                {
                    Name = mapping.Name,
                    SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC"),
                    DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC"),
                    DestinationEndpoint = GetResolvedSetting(mapping.Settings, "DESTINATION_ENDPOINT"),
                    Settings = mapping.Settings
                };

                // DIRECTION defaults to "both" and is parsed ignoring case, so "out" and "OUT"
                // agree. Any text TryParse rejects also falls back to Both, and Enum.TryParse also
                // accepts numeric text.
                if (Enum.TryParse<DirectionType>(GetResolvedSetting(mapping.Settings, "DIRECTION", "both"), true, out var direction))
                {
                    topicMapping.Direction = direction;
                }
                else
                {
                    topicMapping.Direction = DirectionType.Both;
                }

                mappings.Add(topicMapping);
            }

            return mappings;
        }

        /// <summary>
        /// Rewrites actualTopic, which matched sourcePattern, into destinationPattern. It collects
        /// what each source wildcard captured and places those values into the destination's
        /// wildcards in order.
        /// </summary>
        public static string ApplyTopicMapping(string sourcePattern, string destinationPattern, string actualTopic)
        {
            // When the destination has no wildcard, the result is the destination as written,
            // whatever the actual topic.
            if (!destinationPattern.Contains("+") && !destinationPattern.Contains("#"))
            {
                return destinationPattern;
            }

            var sourceParts = sourcePattern.Split('/');
            var actualParts = actualTopic.Split('/');
            var destParts = destinationPattern.Split('/');

            var wildcardValues = new List<string>();

            // A "+" captures the level at its position, or an empty string when the topic is
            // shorter. A "#" captures all remaining levels joined with "/" and stops the scan, so
            // source "a/+/#" with topic "a/x/y/z" gives ["x", "y/z"].
            for (int i = 0; i < sourceParts.Length; i++)
            {
                if (sourceParts[i] == "+")
                {
                    if (i < actualParts.Length)
                    {
                        wildcardValues.Add(actualParts[i]);
                    }
                    else
                    {
                        wildcardValues.Add(string.Empty);
                    }
                }
                else if (sourceParts[i] == "#")
                {
                    var remainingParts = string.Join("/", actualParts.Skip(i));
                    wildcardValues.Add(remainingParts);
                    break;
                }
            }

            int wildcardIndex = 0;
            // Each destination "+" takes the next captured value, or empty text when none is left.
            // For example, source "a/+", destination "b/+/+" and topic "a/x" give "b/x/".
            for (int i = 0; i < destParts.Length; i++)
            {
                if (destParts[i] == "+")
                {
                    if (wildcardIndex < wildcardValues.Count)
                    {
                        destParts[i] = wildcardValues[wildcardIndex];
                        wildcardIndex++;
                    }
                    else
                    {
                        destParts[i] = string.Empty;
                    }
                }
                else if (destParts[i] == "#")
                {
                    // A "#" takes every remaining captured value joined with "/" and drops any
                    // destination levels after it, so source "a/+/+", destination "b/#/c" and
                    // topic "a/x/y" give "b/x/y". With no value left the loop stops and "#" stays
                    // in the result, so "b/+/#" from one value "x" gives "b/x/#".
                    if (wildcardIndex < wildcardValues.Count)
                    {
                        var remaining = wildcardValues.Skip(wildcardIndex);
                        destParts = destParts.Take(i).Concat(new[] { string.Join("/", remaining) }).ToArray();
                        break;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            return string.Join("/", destParts);
        }

        /// <summary>
        /// Because the method is async void, the caller cannot await it or observe failures, so
        /// every exception, including one thrown after an await, is caught and logged here. A
        /// triggerable route takes precedence over a storable route with the same name.
        /// </summary>
        public static async void Trigger(string connectionName, string mappingName, object payload)
        {
            try
            {
                // Check triggerable routes first
                if (_triggerableRoutes.TryGetValue(connectionName, out var triggerableRoute))
                {
                    // The dynamic conversion works only when payload is a string at run time. Any
                    // other type throws, and the catch below logs the failure.
                    string json = (dynamic)payload;
                    await triggerableRoute.TriggerAsync("", json, mappingName);
                    return;
                }
                
                // Check storable routes that may also be event-based
                if (_storableRoutes.TryGetValue(connectionName, out var storableRoute))
                {
                    // A storable route that is not event-based falls through to the not-found
                    // warning.
                    if (storableRoute is IEventBasedRoute eventRoute)
                    {
                        // For event-based routes, we can pass the payload as parameters
                        var eventParameters = new Dictionary<string, object>();
                        
                        // If payload is a dictionary, extract its entries
                        if (payload != null)
                        {
                            // A dictionary payload is copied into a new dictionary, and a null
                            // payload leaves the parameters empty.
                            if (payload is IDictionary<string, object> dict)
                            {
                                eventParameters = new Dictionary<string, object>(dict);
                            }
                            else
                            {
                                // Add payload as a single parameter
                                eventParameters["value"] = payload;
                            }
                        }
                        
                        await eventRoute.ExecuteEventAsync(mappingName, eventParameters);
                        return;
                    }
                }
                
                // Neither found
                await LogEventAsync(
                    Level.Warning,
                    Outcome.Fail,
                    "Route Trigger",
                    "Trigger not found",
                    $"No triggerable route found for connection '{connectionName}'."
                );
            }
            catch (Exception ex)
            {
                await LogEventAsync(
                    Level.Error,
                    Outcome.Fail,
                    "Route Trigger",
                    "Trigger execution failed",
                    $"Error triggering route '{connectionName}': {ex.Message}"
                );
            }
        }



        /// <summary>
        /// Turns every mapping that has a QUERY into a database event. The event is Scheduled when
        /// EVERY is present and Triggered otherwise. A topic-triggered event with no
        /// SOURCE_TOPIC is added to the client but registered with no trigger. One invalid mapping
        /// aborts the whole route, and the error is logged and rethrown to the caller.
        /// </summary>
        private static void InitializeFileStorageRoute(RouteProvider route)
        {
            try
            {
                // A failure reading the config or creating the client goes to the catch at the
                // end.
                var fileConfig = FileStorageClient.GetFileStorageConfig(route);
                var fileClient = new FileStorageClient(fileConfig, route.Name);

                // Register FileStorageClient for time-triggered and confirmation events
                RouteEventController.RegisterRoute(route.Name, fileClient);

                // Initialize database events from mappings
                foreach (var mapping in route.Mappings)
                {
                    // Mappings without a QUERY key are ignored by this route.
                    if (mapping.Settings.ContainsKey("QUERY"))
                    {
                        // Determine event type first from EVERY clause presence
                        var eventType = mapping.Settings.ContainsKey("EVERY")
                            ? global::TalroTix.Routes.Base.EventType.Scheduled
                            : global::TalroTix.Routes.Base.EventType.Triggered;
                            
                        // The event type depends on whether the EVERY key exists, not on its
                        // value. An EVERY key that resolves to empty still makes a Scheduled
                        // event, which then fails the schedule check below.
                        var dbEvent = new Routes.Base.DatabaseEvent
                        {
                            Name = mapping.Name,
                            Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = eventType,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        // Validate scheduled events have a proper schedule
                        if (dbEvent.Type == global::TalroTix.Routes.Base.EventType.Scheduled)
                        {
                            // These checks run before AddEvent, so a rejected mapping is never
                            // added. Mappings handled earlier in the loop, and the RegisterRoute
                            // call above, stay in place.
                            if (string.IsNullOrEmpty(dbEvent.Schedule))
                            {
                                throw new Exception($"Scheduled event '{dbEvent.Name}' must have an EVERY clause");
                            }
                            
                            if (string.IsNullOrEmpty(dbEvent.DestinationTopic))
                            {
                                throw new Exception($"Scheduled event '{dbEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }
                        
                        // Add event to the client
                        fileClient.AddEvent(dbEvent);

                        // Register in event engine
                        if (dbEvent.Type == global::TalroTix.Routes.Base.EventType.Scheduled)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, dbEvent.Name, dbEvent);
                        }
                        else if (!string.IsNullOrEmpty(dbEvent.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, dbEvent.Name, dbEvent);
                        }
                    }
                }

                // Set only after every mapping has succeeded, so a route that failed is absent
                // from _storableRoutes and Trigger cannot reach it.
                _storableRoutes[route.Name] = fileClient;
                RegisterMonitoredRoute(route.Name, fileClient);
                // The folder is ready once the client is made; StartAsync, which would also record
                // this, would start the EVERY timers a second time beside the event engine's.
                fileClient.Status.RecordConnected();
            }
            catch (Exception ex)
            {
                _ = LogEventAsync(Level.Error, Outcome.Fail, "RouteInit", $"Failed to initialize FileStorage route '{route.Name}'", ex.Message);
                // The rethrow keeps the original exception as InnerException, unlike the bridge
                // and MongoDB initialisers, which only log.
                throw new Exception($"Failed to initialize FileStorage route: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Blocks the calling thread until the store task ends. As with any Task.Wait, a failure
        /// arrives wrapped in an AggregateException.
        /// </summary>
        public static void StoreFromModel(string connectionName, string tableName, string payload, Dictionary<string, ModelField> fields)
        {
            StoreFromModelAsync(connectionName, tableName, payload, fields).Wait();
        }

        /// <summary>
        /// An unknown connection name, or a storable route that is neither an SQLClient nor a
        /// MongoDBClient, yields a completed task with nothing stored or logged.
        /// </summary>
        public static Task StoreFromModelAsync(string connectionName, string tableName, string payload, Dictionary<string, ModelField> fields)
        {
            // Determine if this is a SQL or MongoDB client and route accordingly
            if (_storableRoutes.TryGetValue(connectionName, out var storableRoute))
            {
                if (storableRoute is SQLClient sqlClient)
                {
                    // SQL handling - queued through the connection manager
                    var sqlData = new SQLData
                    {
                        TableName = tableName,
                        Payload = payload,
                        Fields = fields
                    };
                    // SendData is addressed by connection name. For MongoDB routes,
                    // InitializeMongoDbRoute registers the matching handler under the route name.
                    return _connectionManager.SendData(connectionName, sqlData);
                }
                else if (storableRoute is MongoDBClient mongoClient)
                {
                    // MongoDB handling
                    var sqlData = new SQLData
                    {
                        TableName = tableName,
                        Payload = payload,
                        Fields = fields
                    };
                    // MongoDB requests use the same SQLData shape, so the two branches differ only
                    // in the type tested.
                    return _connectionManager.SendData(connectionName, sqlData);
                }
            }

            return Task.CompletedTask;
        }



        /// <summary>
        /// Sets up events the same way as InitializeFileStorageRoute, but a failure is only logged
        /// and not rethrown, so the caller carries on normally.
        /// </summary>
        private static void InitializeMongoDbRoute(RouteProvider route)
        {
            try
            {
                var mongoConfig = MongoDBClient.GetMongoConfig(route);
                var mongoClient = new MongoDBClient(mongoConfig, route.Name);

                // Register MongoDBClient for time-triggered and confirmation events
                RouteEventController.RegisterRoute(route.Name, mongoClient);

                // Initialize database events from mappings
                foreach (var mapping in route.Mappings)
                {
                    if (mapping.Settings.ContainsKey("QUERY"))
                    {
                        // Determine event type first from EVERY clause presence
                        var eventType = mapping.Settings.ContainsKey("EVERY")
                            ? global::TalroTix.Routes.Base.EventType.Scheduled
                            : global::TalroTix.Routes.Base.EventType.Triggered;
                            
                        var dbEvent = new Routes.Base.DatabaseEvent
                        {
                            Name = mapping.Name,
                            Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = eventType,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        // A failing check throws before AddEvent and skips everything below it,
                        // including _storableRoutes and the connection handler. RegisterRoute and
                        // events added earlier in the loop stay in place.
                        if (dbEvent.Type == global::TalroTix.Routes.Base.EventType.Scheduled)
                        {
                            if (string.IsNullOrEmpty(dbEvent.Schedule))
                            {
                                throw new Exception($"Scheduled event '{dbEvent.Name}' must have an EVERY clause");
                            }
                            
                            if (string.IsNullOrEmpty(dbEvent.DestinationTopic))
                            {
                                throw new Exception($"Scheduled event '{dbEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        mongoClient.AddEvent(dbEvent);

                        if (dbEvent.Type == global::TalroTix.Routes.Base.EventType.Scheduled)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, dbEvent.Name, dbEvent);
                        }
                        else if (!string.IsNullOrEmpty(dbEvent.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, dbEvent.Name, dbEvent);
                        }
                    }
                }

                // Store MongoDB client
                _storableRoutes[route.Name] = mongoClient;
                // The client is also kept in a second, MongoDB-only table besides _storableRoutes.
                _mongoDbClients[route.Name] = mongoClient;

                // Create and register MongoDB connection handler for queue processing
                var mongoConnectionHandler = new MongoConnectionHandler(mongoClient);
                // Registered under the same name that StoreFromModelAsync passes to SendData.
                _connectionManager.RegisterConnection(route.Name, mongoConnectionHandler);

                // Register route for monitoring
                RegisterMonitoredRoute(route.Name, mongoClient);

                // The log text says the connection will follow later; nothing in this method opens
                // it.
                LogEventAsync(Level.Information, Outcome.Success, "MongoDB Route", "Startup", 
                    $"MongoDB route '{route.Name}' registered for database '{mongoConfig.Database}'. Connection will be established automatically.").Wait();
            }
            catch (Exception ex)
            {
                string errorMessage = $"Failed to initialize MongoDB route '{route.Name}'. " +
                    $"The route will not be available until the issue is resolved. " +
                    $"Common causes: MongoDB server is not running, incorrect connection details, or network issues. " +
                    $"Error: {ex.Message}";

                // Wait blocks until the error has been written, and then control returns to the
                // caller normally.
                LogEventAsync(Level.Error, Outcome.Fail, "MongoDB Route", "Error initializing " + route.Name, errorMessage).Wait();
            }
        }
    }
}
