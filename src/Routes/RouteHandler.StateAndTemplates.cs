/*
 * Keeps the route handler's shared static registries of route clients, and builds the template
 * catalog and startup paths for several route types. GetAllRouteTemplatesJson walks every
 * supported template type. For each one it reads quoted values from the template's ADD METADATA
 * section with ExtractMetadataField, adds a display name from GetRouteTypeFriendlyName, and
 * returns the whole set as indented JSON inside a CommandResult. The ADS, BACnet and FINS
 * initializers each parse a config and build a client. They enter it under the route name in the
 * event controller and the triggerable, storable and monitored registries, wire each mapping as a
 * scheduled, polled or topic-triggered job, then start the client and block until it returns. The
 * BACnet and Allen-Bradley test methods only open and close a temporary adapter and report the
 * outcome as an anonymous object.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Routes.OT;
using TalroTix.Routes.Structural;
using TalroTix.Station;
using Docker.DotNet.Models;
using Opc.Ua;
using MongoDB.Bson;
using MongoDB.Driver;
using TalroTix.Routes.Streaming;
using MQTTnet.Protocol;
using NModbus;
using S7.Net;
using static TalroTix.Routes.ConnectionManager;
using System.Net.Mail;
using System.Threading.Channels;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
	    /// <summary>
	    /// Publicly readable list of route providers; only code inside this class can replace the
	    /// list itself, though callers holding it can still add or remove items.
	    /// </summary>
	    public static List<RouteProvider> Routes { get; private set; } = new();
		
		// Advanced route types
		private static readonly HashSet<string> AdvancedRouteTypes = new(StringComparer.OrdinalIgnoreCase)
		{
			"MQTT_BRIDGE",
			// CPS : MCP route
			"MCP",
			"MCP_SERVER",
			// CPS : LLM route
			"LLM",
			// CPS : AGENT route
			"AGENT",
			// CPS : CAMERA route (video streaming)
			"VIDEO_INPUT",
			"VIDEO_OUTPUT"
		};
		// Dictionary to store triggerable routes by ID
		private static readonly Dictionary<string, ITriggerableRoute> _triggerableRoutes = new();
		// Dictionary to store storable routes by ID
		internal static readonly Dictionary<string, IStorableRoute> _storableRoutes = new();
		// Dictionary to store queryable routes by ID
		internal static readonly Dictionary<string, IQueryableRoute> _queryableRoutes = new(); 
		
		/// <summary>
		/// Registry of routes for cluster-wide connection monitoring.
		/// </summary>
		private static readonly ConcurrentDictionary<string, IMonitoredRoute> _monitoredRoutes = new();
		
		
		/// <summary>
		/// Lists of MQTT cluster clients grouped under a string key, so one key can own several
		/// clients.
		/// </summary>
		private static Dictionary<string, List<MqttClusterClient>> _mqttClusterClients = new();
		// Dictionary to keep track of subscription-based clients
		private static Dictionary<string, List<MqttBridgeClient>> _mqttBridgeClients = new();
		
		private static Dictionary<string, List<KafkaClient>> _kafkaClients = new();
		
		/// <summary>
		/// REST API clients grouped per key as lists, unlike _restApiDbClients below, which holds
		/// one RESTApiClient per key.
		/// </summary>
		private static Dictionary<string, List<RestApiClient>> _restApiClients = new();
		
		private static Dictionary<string, OpenSearchClient> _openSearchConnections = new();
		private static Dictionary<string, MongoDBClient> _mongoDbClients = new();
		private static Dictionary<string, RESTApiClient> _restApiDbClients = new();
		/// <summary>
		/// Public, so code outside this class can read and change the CrateDB handlers by key.
		/// </summary>
		public static Dictionary<string, CrateDBHandler> _crateDbHandlers = new();
		/// <summary>
		/// Thread-safe map from a string key to a function that turns a string and a byte array
		/// into an object.
		/// </summary>
		private static readonly ConcurrentDictionary<string, Func<string, byte[], object>> MappingHandler = new();
		// Dictionary to keep local and destinations clients for load balancing checks on MQTT BRIDGES
		private static Dictionary<string, (MqttBridgeClient local, MqttBridgeClient destination)> _mqttBridgeRoutes = new();
        /// <summary>
        /// Starts false; public and writable, so any caller can read or reset it.
        /// </summary>
        public static bool _routesInitialized = false;
        
        /// <summary>
        /// Unbounded queue of cluster items, so writes never wait for space; SingleReader promises
        /// the channel that only one consumer reads at a time, while any number of writers may add
        /// items.
        /// </summary>
        private static readonly Channel<MqttClusterQueueItem> _clusterChannel = Channel.CreateUnbounded<MqttClusterQueueItem>(new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });
        /// <summary>
        /// Not readonly, so the field can be swapped for a new token source; a source that has been
        /// cancelled cannot be reset.
        /// </summary>
        private static CancellationTokenSource _clusterCts = new();
        /// <summary>
        /// One ConnectionManager instance shared by all static members of this class.
        /// </summary>
        private static readonly ConnectionManager _connectionManager = new ConnectionManager();

		/// <summary>
		/// Builds a JSON object keyed by route type, each entry holding the raw template text plus
		/// metadata; success or failure is reported through the returned CommandResult rather than
		/// thrown. With no supported types the result is still a success carrying "{}".
		/// </summary>
		public static CommandResult GetAllRouteTemplatesJson(string _unused)
        {
            var result = new CommandResult();
            
            try
            {
                var types = RouteTemplates.GetSupportedTypes();
                // Keys are compared case-sensitively, and a repeated identical type overwrites the
                // earlier entry.
                var templates = new Dictionary<string, object>();
                
                foreach (var type in types)
                {
                    var template = RouteTemplates.GetTemplate(type);
                    // Types whose template is null are left out of the JSON entirely rather than
                    // appearing with a null template.
                    if (template != null)
                    {
                        // Extract metadata from template if available
                        var friendlyName = GetRouteTypeFriendlyName(type);
                        
                        // Extract image, status, and description from template metadata
                        var image = ExtractMetadataField(template, "IMAGE");
                        // A missing field comes back as an empty string, so every entry still
                        // carries all metadata properties.
                        var status = ExtractMetadataField(template, "STATUS");
                        var description = ExtractMetadataField(template, "DESCRIPTION");
                        var docLink = ExtractMetadataField(template, "DOCLINK");
                        templates[type] = new
                        {
                            type = type,
                            template = template,
                            metadata = new
                            {
                                friendlyName = friendlyName,
                                image = image,
                                status = status,
                                description = description,
                                docLink = docLink
                            }
                        };
                    }
                }
                
                string jsonString = System.Text.Json.JsonSerializer.Serialize(templates, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true,
                    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping
                });;
                result.Success = true;
                // On success the JSON text itself is the message, so callers read the payload from
                // Message.
                result.Message = jsonString;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Error getting route templates: " + ex.Message;
                result.Errors.Add(ex.ToString());
            }
            
            return result;
        }
        
        /// <summary>
        /// Maps a route type to a display name with a case-insensitive lookup, falling back to the
        /// input unchanged: "opc_ua" gives "OPC UA" while an unknown "FOO" comes back as "FOO".
        /// Several aliases share one name, such as "AB", "ALLENBRADLEY" and "ALLEN_BRADLEY".
        /// </summary>
        private static string GetRouteTypeFriendlyName(string routeType)
        {
            // The dictionary is rebuilt on every call; a null routeType makes TryGetValue throw
            // ArgumentNullException.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // Database Types
                { "POSTGRESQL", "PostgreSQL" },
                { "MARIADB", "MariaDB" },
                { "MYSQL", "MySQL" },
                { "SQLSERVER", "SQL Server" },
                { "MSSQL", "SQL Server" },
                { "MONGODB", "MongoDB" },
                { "OPENSEARCH", "OpenSearch" },
                { "EMAIL", "Email" },
                // MQTT Types
                { "MQTT_BRIDGE", "MQTT Bridge" },
                { "MQTT_CLUSTER", "MQTT Cluster" },
                { "REST_API", "REST API" },
                { "FILE_STORAGE", "File Storage" },
                { "CRATEDB", "CrateDB" },
                // CPS Types
                { "MCP", "Model Context Protocol" },
                { "LLM", "Large Language Model" },
                { "AGENT", "Agent" },
                { "BARCODE", "Barcode" },
                { "VIDEO_INPUT", "Video Input" },
                { "VIDEO_OUTPUT", "Video Output" },
                // OT Protocol Types
                { "MODBUS_TCP", "Modbus TCP" },
                { "MODBUS_SERIAL", "Modbus Serial" },
                { "SIEMENS_S7", "Siemens S7" },
                { "S7", "Siemens S7" },
                { "ETHERNETIP", "EtherNet/IP" },
                { "EIP", "EtherNet/IP" },
                { "OPCUA", "OPC UA" },
                { "OPC_UA", "OPC UA" },
                { "ADS", "Beckhoff ADS" },
                { "BECKHOFF", "Beckhoff ADS" },
                { "TWINCAT", "Beckhoff TwinCAT" },
                { "ALLEN_BRADLEY", "Allen-Bradley" },
                { "AB", "Allen-Bradley" },
                { "ALLENBRADLEY", "Allen-Bradley" },
                { "FINS", "OMRON FINS" },
                { "OMRON", "OMRON FINS" },
                { "OMRONFINS", "OMRON FINS" },
                { "BACNET", "BACnet" },
                { "BACNET_IP", "BACnet/IP" },
                { "BACNET_MSTP", "BACnet/MSTP" },
                // Connectors
                { "SNOWFLAKE", "Snowflake" },
                { "MQTT_TO_KAFKA", "MQTT to Kafka" },
                { "MQTT_TO_REST", "MQTT to REST" }
            }.TryGetValue(routeType, out var name) ? name : routeType;
        }
        
        /// <summary>
        /// Reads one quoted value from the template's metadata section, returning an empty string
        /// whenever the section, the field, the opening quote or the closing quote is missing. For
        /// ADD METADATA WITH STATUS "Beta", the pattern "WITH STATUS " is found after the section
        /// start, the next quote opens the value and the next unescaped quote closes it, giving
        /// Beta.
        /// </summary>
        private static string ExtractMetadataField(string template, string fieldName)
        {
            try
            {
                // Find the METADATA section
                int metadataStart = template.IndexOf("ADD METADATA", StringComparison.OrdinalIgnoreCase);
                // The field search starts at the metadata section, so a matching WITH clause
                // earlier in the template is ignored.
                if (metadataStart == -1) return "";
                
                // Find the specific field
                string searchPattern = $"WITH {fieldName} ";
                // The trailing space in the pattern keeps STATUS from matching a longer name such
                // as STATUS_CODE.
                int fieldStart = template.IndexOf(searchPattern, metadataStart, StringComparison.OrdinalIgnoreCase);
                if (fieldStart == -1) return "";
                
                // Find the opening quote
                int quoteStart = template.IndexOf('"', fieldStart + searchPattern.Length);
                // The opening quote is the first one anywhere after the pattern, not only on the
                // same line.
                if (quoteStart == -1) return "";
                
                // Find the closing quote, skipping quotes preceded by a backslash
                int quoteEnd = quoteStart + 1;
                // Starting one past the opening quote keeps quoteEnd - 1 in range for the
                // backslash check.
                while (quoteEnd < template.Length)
                {
                    // A quote right after a backslash counts as part of the value and the
                    // backslash is kept, so a value written as a \"b\" is returned with its
                    // escapes intact.
                    if (template[quoteEnd] == '"' && template[quoteEnd - 1] != '\\')
                        break;
                    quoteEnd++;
                }
                
                // Reaching the end without a closing quote means an unterminated value, reported
                // as empty.
                if (quoteEnd >= template.Length) return "";
                
                // Extract the value
                return template.Substring(quoteStart + 1, quoteEnd - quoteStart - 1);
            }
            catch
            {
                // Any exception, such as one from a null template, also yields an empty string, so
                // callers never see a failure from this helper.
                return "";
            }
        }
        
            /// <summary>
            /// Starts a Beckhoff ADS route from its definition; errors are logged and swallowed, so
            /// the caller gets no signal that the route failed to start.
            /// </summary>
            private static void InitializeAdsRoute(RouteProvider route)
            {
                try
                {
                    // Each log call is waited on, so startup runs strictly in order and blocks
                    // while logging.
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "ADS Route", "InitializeAdsRoute", $"Starting initialization of ADS route '{route.Name}'...").Wait();
                    
                    var adsConfig = AdsClient.GetAdsConfig(route);
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "ADS Route", "InitializeAdsRoute", $"ADS Config parsed: TargetIP={adsConfig.TargetIp}, TargetPort={adsConfig.TargetPort}").Wait();

                    var client = new AdsClient(adsConfig, route.Name);

                    // The client is entered in the event controller and the three registries under
                    // the route name before any mapping is processed, so an exception later in
                    // this method leaves it registered but not started. A second route with the
                    // same name replaces the earlier dictionary entries.
                    RouteEventController.RegisterRoute(route.Name, client);
                    _triggerableRoutes[route.Name] = client;
                    _storableRoutes[route.Name] = client;
                RegisterMonitoredRoute(route.Name, client);

                // Setup mappings and schedule
                foreach (var mapping in route.Mappings)
                    {
                        // Each mapping takes the first matching branch: tags present, else an
                        // EVERY schedule, else a QUERY with a SOURCE_TOPIC. A mapping matching
                        // none is skipped without a log entry.
                        if (mapping.Tags != null && mapping.Tags.Count > 0)
                        {
                            var sourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                            if (!string.IsNullOrEmpty(sourceTopic))
                            {
                                foreach (var tag in mapping.Tags)
                                {
                                    // Only tags without their own topic get a default, and the tag
                                    // objects are changed in place; with SOURCE_TOPIC
                                    // "plant/line1" and a tag named Temp the topic becomes
                                    // plant/line1/Temp.
                                    if (string.IsNullOrEmpty(tag.SourceTopic))
                                    {
                                        tag.SourceTopic = sourceTopic + "/" + tag.Name;
                                    }
                                }
                            }

                            client.AddTagsToMapping(mapping.Name, mapping.Tags);

                            // Tags without an EVERY setting are still added to the client but get
                            // no scheduled event here.
                            if (mapping.Settings.ContainsKey("EVERY"))
                            {
                                // The parsed interval is used only in the log line; the event
                                // keeps the raw EVERY text as its schedule.
                                var interval = AdsClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                                var evt = new DatabaseEvent
                                {
                                    Name = mapping.Name,
                                    Type = EventType.Scheduled,
                                    Schedule = mapping.Settings["EVERY"]
                                };
                                client.AddEvent(evt);
                                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "ADS Route", "InitializeAdsRoute", $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {interval}ms").Wait();
                            }
                        }
                        else if (mapping.Settings.ContainsKey("EVERY"))
                        {
                            // Untagged polling uses QUERY, defaulting to "{}", and needs a
                            // destination topic.
                            var interval = AdsClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                            var query = GetResolvedSetting(mapping.Settings, "QUERY", "{}");
                            var destinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");

                            // An empty DESTINATION_TOPIC skips polling for this mapping without
                            // any log entry.
                            if (!string.IsNullOrEmpty(destinationTopic))
                            {
                                client.StartContinuousPolling(mapping.Name, query, destinationTopic, interval);
                                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "ADS Route", "InitializeAdsRoute", $"Started continuous polling for mapping '{mapping.Name}' with interval {interval}ms").Wait();
                            }
                        }
                        else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                        {
                            // Parameters is a new dictionary built from the settings, so later
                            // additions to the mapping's settings do not reach the event.
                            var evt = new DatabaseEvent
                            {
                                Name = mapping.Name,
                                Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                                SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                                DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                                Type = EventType.Triggered,
                                Parameters = new Dictionary<string, string>(mapping.Settings)
                            };
                            client.AddEvent(evt);
                            // Registering with the event controller lets messages on the source
                            // topic trigger this mapping by name.
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, evt);
                        }
                    }

                    // Start runs after every mapping is set up; waiting on the task wraps any
                    // failure in an AggregateException, whose message is what the catch logs.
                    client.StartAsync().Wait();
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "ADS Route", "Startup", $"ADS route '{route.Name}' initialized successfully.").Wait();
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "ADS Route", $"Error initializing {route.Name}", ex.Message).Wait();
                }
            }
        
            /// <summary>
            /// Starts a BACnet route like the ADS initializer. It also validates each mapping with
            /// the tag-system check, configures subscriptions over all tags, and checks the alarm
            /// settings before start.
            /// </summary>
            private static void InitializeBACnetRoute(RouteProvider route)
            {
                try
                {
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute", $"Starting initialization of BACnet route '{route.Name}'...").Wait();

                    var config = BACnetClient.GetBACnetConfig(route);
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute", $"BACnet Config parsed: Transport={config.Transport}, IP={config.IP}, Port={config.Port}, DeviceId={config.DeviceId}").Wait();

                    var client = new BACnetClient(config, route.Name);

                    RouteEventController.RegisterRoute(route.Name, client);
                    _triggerableRoutes[route.Name] = client;
                    _storableRoutes[route.Name] = client;
                RegisterMonitoredRoute(route.Name, client);

                    // Collects tags from every tagged mapping so subscriptions are configured once
                    // for the whole route.
                    var allTags = new List<OTTag>();

                    foreach (var mapping in route.Mappings)
                    {
                        // Runs for every mapping before the branch is chosen, tagged or not.
                        ValidateOTMappingUsesTagSystem(mapping, route.Name, "BACNET");

                        if (mapping.Tags != null && mapping.Tags.Count > 0)
                        {
                            var sourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                            if (!string.IsNullOrEmpty(sourceTopic))
                            {
                                foreach (var tag in mapping.Tags)
                                {
                                    if (string.IsNullOrEmpty(tag.SourceTopic))
                                    {
                                        tag.SourceTopic = sourceTopic + "/" + tag.Name;
                                    }
                                }
                            }

                            // Tags are gathered whether or not the mapping has a schedule, so
                            // COV-only mappings still reach ConfigureSubscriptions.
                            allTags.AddRange(mapping.Tags);
                            client.AddTagsToMapping(mapping.Name, mapping.Tags);

                            if (mapping.Settings.ContainsKey("EVERY"))
                            {
                                var interval = BACnetClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                                var evt = new DatabaseEvent
                                {
                                    Name = mapping.Name,
                                    Type = EventType.Scheduled,
                                    Schedule = mapping.Settings["EVERY"]
                                };
                                client.AddEvent(evt);
                                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute", $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {interval}ms").Wait();
                            }
                            else if (mapping.Tags.All(t => t.EnableCov))
                            {
                                // A mapping without EVERY whose tags all have EnableCov gets no
                                // event, only this log line; its values depend on the
                                // subscriptions set up before start. Mixed tags without EVERY get
                                // neither an event nor a log entry.
                                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute", $"Registered COV-only mapping '{mapping.Name}' with {mapping.Tags.Count} tag(s)").Wait();
                            }
                        }
                        else if (mapping.Settings.ContainsKey("EVERY"))
                        {
                            // Untagged mappings follow the same polling and triggered branches as
                            // the ADS route.
                            var interval = BACnetClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                            var query = GetResolvedSetting(mapping.Settings, "QUERY", "{}");
                            var destinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");

                            if (!string.IsNullOrEmpty(destinationTopic))
                            {
                                client.StartContinuousPolling(mapping.Name, query, destinationTopic, interval);
                                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute", $"Started continuous polling for mapping '{mapping.Name}' with interval {interval}ms").Wait();
                            }
                        }
                        else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                        {
                            var evt = new DatabaseEvent
                            {
                                Name = mapping.Name,
                                Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                                SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                                DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                                Type = EventType.Triggered,
                                Parameters = new Dictionary<string, string>(mapping.Settings)
                            };
                            client.AddEvent(evt);
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, evt);
                        }
                    }

                    // BACnet-specific health checks
                    if (config.AlarmsEnabled && config.LocalDeviceId == 0)
                    {
                        // Only a warning; initialization continues with LocalDeviceId 0.
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "BACnet Route", "InitializeBACnetRoute", $"Route '{route.Name}' has ALARMS enabled but LOCAL_DEVICE_ID is 0 — set LOCAL_DEVICE_ID for event delivery.").Wait();
                    }
                    // Derives an alarm topic only when alarms are on and none is set. The first
                    // mapping with a non-empty SOURCE_TOPIC supplies it, so "bldg/ahu" becomes
                    // bldg/ahu/alarms; with no such mapping the topic stays empty.
                    if (string.IsNullOrEmpty(config.AlarmTopic) && config.AlarmsEnabled)
                    {
                        var sourceTopic = route.Mappings.Select(m => GetResolvedSetting(m.Settings, "SOURCE_TOPIC", "")).FirstOrDefault(s => !string.IsNullOrEmpty(s));
                        if (!string.IsNullOrEmpty(sourceTopic))
                        {
                            config.AlarmTopic = sourceTopic + "/alarms";
                        }
                    }

                    // Subscriptions are configured after the alarm topic is settled and before
                    // start, once for the tags of all mappings.
                    client.ConfigureSubscriptions(allTags);
                    client.StartAsync().Wait();
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "BACnet Route", "InitializeBACnetRoute", $"BACnet route '{route.Name}' initialized successfully.").Wait();
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "BACnet Route", $"Error initializing {route.Name}", ex.Message).Wait();
                }
            }

            /// <summary>
            /// Checks that the configured BACnet device can be reached through a temporary adapter
            /// and reports the result as an anonymous object; the route is not registered or
            /// started.
            /// </summary>
            private static object TestBACnetConnection(RouteProvider route)
            {
                try
                {
                    var config = BACnetClient.GetBACnetConfig(route);
                    var tempClient = new BACnetAdapter(config, route.Name);
                    // Blocks on the connect task; a failure inside it surfaces as an
                    // AggregateException and lands in the catch.
                    if (tempClient.ConnectAsync().Result)
                    {
                        // The adapter exists only for this test, so it is closed straight after a
                        // successful connect.
                        tempClient.DisconnectAsync().Wait();
                        return new { success = true, routeName = route.Name, routeType = route.Type, message = $"Successfully connected to BACnet device {config.DeviceId} at {config.IP}:{config.Port}", connectionInfo = new { transport = config.Transport.ToString(), ip = config.IP, port = config.Port, deviceId = config.DeviceId } };
                    }

                    // A false connect still returns the parsed connection details, so the caller
                    // can see which device and address were tried.
                    return new { success = false, routeName = route.Name, routeType = route.Type, message = $"Could not discover BACnet device {config.DeviceId}. Ensure the device is online and reachable.", connectionInfo = new { transport = config.Transport.ToString(), ip = config.IP, port = config.Port, deviceId = config.DeviceId } };
                }
                catch (Exception ex)
                {
                    // No parsed config is available here, so connectionInfo is an empty object.
                    return new { success = false, routeName = route.Name, routeType = route.Type, message = $"BACnet connection test failed: {ex.Message}", connectionInfo = new { } };
                }
            }

            /// <summary>
            /// Registers an EtherNet/IP session with the Allen-Bradley PLC through a temporary
            /// adapter and reports whether it succeeded. It never registers or starts the route.
            /// </summary>
            private static object TestAllenBradleyConnection(RouteProvider route)
            {
                try
                {
                    // Config parsing sits inside the try, so an exception from a bad route
                    // definition is reported as a failed test instead of thrown.
                    var config = AllenBradleyClient.GetAllenBradleyConfig(route);
                    var adapter = new AllenBradleyAdapter(config, route.Name);
                    // Built before connecting so the success and failure replies report the same
                    // target; DeviceFamily is turned into text for output.
                    var connectionInfo = new { ip = config.IP, port = config.Port, deviceFamily = config.DeviceFamily.ToString(), path = config.Path };
                    if (adapter.ConnectAsync().Result)
                    {
                        adapter.DisconnectAsync().Wait();
                        return new { success = true, routeName = route.Name, routeType = route.Type, message = $"Allen-Bradley connection successful: session registered with {config.DeviceFamily} PLC at {config.IP}:{config.Port}.", connectionInfo };
                    }

                    return new { success = false, routeName = route.Name, routeType = route.Type, message = $"Allen-Bradley connection failed: no EtherNet/IP session with {config.IP}:{config.Port}.", connectionInfo };
                }
                catch (Exception ex)
                {
                    // Exceptions from parsing, connecting or disconnecting all end here with an
                    // empty connectionInfo.
                    return new { success = false, routeName = route.Name, routeType = route.Type, message = $"Allen-Bradley connection test failed: {ex.Message}", connectionInfo = new { } };
                }
            }

            /// <summary>
            /// Starts an OMRON FINS route with the same registration, three-way mapping choice and
            /// blocking start as the ADS initializer, using FinsClient for config parsing and
            /// schedule intervals.
            /// </summary>
            private static void InitializeFinsRoute(RouteProvider route)
            {
                try
                {
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FINS Route", "InitializeFinsRoute", $"Starting initialization of OMRON FINS route '{route.Name}'...").Wait();

                    var finsConfig = FinsClient.GetFinsConfig(route);
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FINS Route", "InitializeFinsRoute", $"FINS Config parsed: IP={finsConfig.IP}, Port={finsConfig.Port}, Protocol={finsConfig.Protocol}").Wait();

                    var client = new FinsClient(finsConfig, route.Name);

                    // As with ADS, registration by route name comes before mapping setup, so a
                    // later exception leaves the client registered but not started.
                    RouteEventController.RegisterRoute(route.Name, client);
                    _triggerableRoutes[route.Name] = client;
                    _storableRoutes[route.Name] = client;
                RegisterMonitoredRoute(route.Name, client);

                // Setup mappings and schedule
                foreach (var mapping in route.Mappings)
                    {
                        if (mapping.Tags != null && mapping.Tags.Count > 0)
                        {
                            var sourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                            if (!string.IsNullOrEmpty(sourceTopic))
                            {
                                foreach (var tag in mapping.Tags)
                                {
                                    if (string.IsNullOrEmpty(tag.SourceTopic))
                                    {
                                        // Same default as the other OT routes: SOURCE_TOPIC plus
                                        // "/" plus the tag name, only for tags without a topic.
                                        tag.SourceTopic = sourceTopic + "/" + tag.Name;
                                    }
                                }
                            }

                            client.AddTagsToMapping(mapping.Name, mapping.Tags);

                            if (mapping.Settings.ContainsKey("EVERY"))
                            {
                                // The interval is parsed for the log only; the event stores the
                                // raw EVERY text.
                                var interval = FinsClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                                var evt = new DatabaseEvent
                                {
                                    Name = mapping.Name,
                                    Type = EventType.Scheduled,
                                    Schedule = mapping.Settings["EVERY"]
                                };
                                client.AddEvent(evt);
                                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FINS Route", "InitializeFinsRoute", $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {interval}ms").Wait();
                            }
                        }
                        else if (mapping.Settings.ContainsKey("EVERY"))
                        {
                            var interval = FinsClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                            var query = GetResolvedSetting(mapping.Settings, "QUERY", "{}");
                            var destinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");

                            if (!string.IsNullOrEmpty(destinationTopic))
                            {
                                // Polling begins here during mapping setup, before StartAsync is
                                // called.
                                client.StartContinuousPolling(mapping.Name, query, destinationTopic, interval);
                                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FINS Route", "InitializeFinsRoute", $"Started continuous polling for mapping '{mapping.Name}' with interval {interval}ms").Wait();
                            }
                        }
                        else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                        {
                            // Built only when both QUERY and SOURCE_TOPIC are present; a missing
                            // DESTINATION_TOPIC falls back to the null default passed in.
                            var evt = new DatabaseEvent
                            {
                                Name = mapping.Name,
                                Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                                SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                                DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                                Type = EventType.Triggered,
                                Parameters = new Dictionary<string, string>(mapping.Settings)
                            };
                            client.AddEvent(evt);
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, evt);
                        }
                    }

                    // The caller is blocked until start completes.
                    client.StartAsync().Wait();
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "FINS Route", "InitializeFinsRoute", $"OMRON FINS route '{route.Name}' initialized successfully.").Wait();
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, and the method returns normally.
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "FINS Route", $"Error initializing {route.Name}", ex.Message).Wait();
                }
            }
    }
}
