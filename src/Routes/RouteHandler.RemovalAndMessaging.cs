/*
 * Removes routes from a running station and builds the MQTT-to-Kafka, MQTT-to-REST and MQTT
 * cluster routes, with a config check for Allen Bradley routes. All of it works on shared static
 * state: the Routes list, the triggerable, storable and queryable maps, and per-route client maps
 * for MQTT bridge, cluster, Kafka, REST and database handlers, each keyed by route name.
 * RemoveRoute tears down one route and then cuts its DEFINE ROUTE block out of the routes file.
 * RemoveAllRoutes stops everything, empties the file and calls Initialize. The Initialize methods
 * record each client under its route name, and the removal paths later look up that name to stop
 * and drop the client.
 */
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Routes.Structural;
using TalroTix.Routes.Streaming;
using TalroTix.Station;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using static TalroTix.LOT.ScriptManager;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// Checks every setting instead of stopping at the first bad one, so a caller gets all
        /// problems in result.Errors at once. Only a missing config block returns early, because no
        /// later check can run without it.
        /// </summary>
        private static void ValidateAllenBradleyRouteConfiguration(RouteProvider route, CommandResult result)
        {
            // Validate the Allen Bradley route configuration. Accept both ALLEN_BRADLEY_CONFIG and AB_CONFIG.
            result.Success = true;
            // The first block whose type matches either name, ignoring case, is used; any further
            // matching block is not checked.
            var abConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("ALLEN_BRADLEY_CONFIG", StringComparison.OrdinalIgnoreCase) ||
                c.ConfigType.Equals("AB_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (abConfig == null)
            {
                result.Errors.Add("Missing ALLEN_BRADLEY_CONFIG (or AB_CONFIG) block.");
                result.Success = false;
                return;
            }

            // Validate required parameters
            if (!abConfig.Settings.ContainsKey("IP") || string.IsNullOrWhiteSpace(abConfig.Settings["IP"]))
            {
                result.Errors.Add("Missing required parameter 'IP' in ALLEN_BRADLEY_CONFIG.");
                result.Success = false;
            }

            // Validate DEVICE_FAMILY if present
            if (abConfig.Settings.TryGetValue("DEVICE_FAMILY", out var deviceFamily))
            {
                // The range is inclusive, so "0" and "6" pass while "7", "-1" or "abc" fail. The
                // check runs only when the key exists, so an absent DEVICE_FAMILY is accepted.
                if (!int.TryParse(deviceFamily, out int family) || family < 0 || family > 6)
                {
                    result.Errors.Add("DEVICE_FAMILY must be 0 (ControlLogix), 1 (PLC5), 2 (SLC500), 3 (ControlLogixPLC5), 4 (Micro800), 5 (MicroLogix), or 6 (Omron).");
                    result.Success = false;
                }
            }

            // Validate PORT if present
            if (abConfig.Settings.TryGetValue("PORT", out var port))
            {
                // "0", "65536" and non-numbers fail. A missing PORT key is accepted, as are the
                // other optional keys below.
                if (!int.TryParse(port, out int portNum) || portNum < 1 || portNum > 65535)
                {
                    result.Errors.Add("PORT must be a valid port number (1-65535).");
                    result.Success = false;
                }
            }

            // Validate SLOT if present
            if (abConfig.Settings.TryGetValue("SLOT", out var slot))
            {
                // There is no upper bound, so "0" and "12" both pass and only negative or
                // non-numeric text fails.
                if (!int.TryParse(slot, out int slotNum) || slotNum < 0)
                {
                    result.Errors.Add("SLOT must be a non-negative integer.");
                    result.Success = false;
                }
            }

            // Validate TIMEOUT if present
            if (abConfig.Settings.TryGetValue("TIMEOUT", out var timeout))
            {
                // The value is read as milliseconds, so "500" fails and "1000" is the smallest
                // accepted value.
                if (!int.TryParse(timeout, out int timeoutNum) || timeoutNum < 1000)
                {
                    result.Errors.Add("TIMEOUT must be at least 1000 milliseconds.");
                    result.Success = false;
                }
            }
        }

        /// <summary>
        /// Builds a new array on each call. Several entries name the same kind of route under
        /// different spellings, such as "S7" and "SIEMENS_S7" or "AB" and "ALLENBRADLEY", so each
        /// spelling has to be listed on its own.
        /// </summary>
        private static string[] GetSupportedRouteTypes()
        {
            return new[]
            {
                "POSTGRESQL", "MARIADB", "MYSQL", "SQLSERVER", "MSSQL", "OPENSEARCH", 
                "EMAIL", "MQTT_BRIDGE", "MQTT_CLUSTER", "FILE_STORAGE", "CRATEDB", 
                "MQTT_TO_KAFKA", "MQTT_TO_REST", "MONGODB", "REST_API",

                // MLOps routes
                "VIDEO_INPUT", "VIDEO_OUTPUT", "BARCODE", "MCP", "LLM", "AGENT",

                // Industrial PLC routes
                "MODBUS_TCP", "MODBUS_SERIAL", "SIEMENS_S7", "S7", "ETHERNETIP", "EIP",
                "OPCUA", "OPC_UA", "ALLEN_BRADLEY", "AB", "ALLENBRADLEY",
                "ADS", "BECKHOFF", "TWINCAT", "FINS", "OMRON", "OMRONFINS",
                "BACNET", "BACNET_IP", "BACNET_MSTP", "SNOWFLAKE"
            };
        }

        /// <summary>
        /// Tears down every route in two phases: per-route cleanup inside its own try, so one
        /// failing route does not stop the rest, then a bulk clear of all client maps, the routes
        /// file and the in-memory route collections. Any exception outside the per-route loop turns
        /// the whole result into a failure.
        /// </summary>
        public static CommandResult RemoveAllRoutes()
        {
            var result = new CommandResult();
            try
            {
                // A snapshot is taken because Routes is cleared later in this method; iterating
                // the copy keeps the loop independent of that change, and its Count is used in the
                // final log message.
                var routesToRemove = Routes.ToList();

                foreach (var route in routesToRemove)
                {
                    try
                    {
                        _connectionManager.UnregisterConnection(route.Name);
                        UnregisterMonitoredRoute(route.Name);
                        if (_triggerableRoutes.TryGetValue(route.Name, out var triggerableRoute))
                        {
                            if (triggerableRoute is IEventBasedRoute eventBasedRoute)
                            {
                                // StopAsync runs in the background and is not awaited, so the loop
                                // goes on to the next route at once. A stop failure is only logged
                                // from inside the task and never reaches the result.
                                _ = Task.Run(async () => {
                                    try
                                    {
                                        await eventBasedRoute.StopAsync();
                                        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Route Management", "Remove All Routes", 
                                            $"Route '{route.Name}' stopped successfully.");
                                    }
                                    catch (Exception ex)
                                    {
                                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Management", "Remove All Routes", 
                                            $"Error stopping route '{route.Name}': {ex.Message}");
                                    }
                                });
                            }
                        }
                        RouteEventController.UnregisterRoute(route.Name);
                        // StopMqttClient removes the entry itself when it succeeds; the Remove
                        // after it also drops the entry when StopMqttClient caught an error before
                        // reaching its own Remove.
                        if (_mqttBridgeRoutes.ContainsKey(route.Name))
                        {
                            StopMqttClient(route.Name);
                            _mqttBridgeRoutes.Remove(route.Name);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Wait blocks until the log call completes, so the warning is written
                        // before the loop moves to the next route.
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Management", "Remove All Routes", 
                            $"Error cleaning up route '{route.Name}': {ex.Message}").Wait();
                    }
                }

                // A 100 ms pause gives the background stop tasks a short start before the shared
                // collections are cleared; it does not wait for them to finish.
                Thread.Sleep(100);

                // Stops and clears the bridge routes, bridge clients and cluster clients in one
                // pass, so those three maps are not cleared again here.
                StopAllMqttBridgeClients();
                MappingHandler.Clear();
                // Each route can hold several Kafka clients, so the lists are flattened and every
                // client is stopped one at a time with a blocking Wait before the map is cleared.
                foreach (var kafkaClient in _kafkaClients.Values.SelectMany(clients => clients))
                    kafkaClient.StopAsync().Wait();
                _kafkaClients.Clear();
                foreach (var restApiClient in _restApiClients.Values.SelectMany(clients => clients))
                    restApiClient.Dispose();
                _restApiClients.Clear();
                _openSearchConnections.Clear();
                _crateDbHandlers.Clear();
                _mongoDbClients.Clear();
                _restApiDbClients.Clear();

                // The file path is filled in lazily from the runtime config only when it has not
                // been set yet.
                if (routesFilePath == null)
                {
                    routesFilePath = StationRuntime.ConfigPathRoutes;
                }
                    
                // The file is truncated rather than deleted, so every route definition on disk is
                // gone and later reads find an empty file.
                File.WriteAllText(routesFilePath, string.Empty);

                Routes.Clear();
                _triggerableRoutes.Clear();
                _storableRoutes.Clear();
                _queryableRoutes.Clear();

                // Initialize and the topic map rebuild run only after the file and all route
                // collections are empty, so both see a station with no routes.
                Initialize();
                ScriptManager.RebuildTopicRoutingMap();

                result.Success = true;
                result.Message = "All routes removed successfully.";
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Route Management", "Remove All Routes", 
                    $"All routes removed successfully. Cleaned up {routesToRemove.Count} routes.").Wait();
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "An error occurred while removing all routes.";
                result.Errors.Add(ex.Message);
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Route Management", "Remove All Routes", ex.Message).Wait();
            }
            return result;
        }
        /// <summary>
        /// Removes one route by name, using the same kind of cleanup as RemoveAllRoutes but for
        /// that route's entries only, then deletes its block from the routes file. On success,
        /// result.Message holds the stored name, which may differ in case or spacing from the
        /// input; on failure it quotes the untouched input.
        /// </summary>
        public static CommandResult RemoveRoute(string routeName)
        {
            var result = new CommandResult();

            try
            {
                // The name is trimmed before lookup, and stored names are trimmed during
                // comparison, so " Line1 " finds "line1". A null name takes the empty-name path
                // rather than throwing.
                // CLICommands passes "name Argument0", so only the first word is the name.
                var trimmedRouteName = routeName?.Trim().Split(' ')[0];

                if (string.IsNullOrWhiteSpace(trimmedRouteName))
                {
                    result.Success = false;
                    result.Message = "Route name cannot be null or empty.";
                    result.Errors.Add("Route name is required.");
                    return result;
                }

                // Only the first match is removed; if two stored names differ only by case or
                // surrounding spaces, the later one stays.
                var route = Routes.FirstOrDefault(r => r.Name.Trim().Equals(trimmedRouteName, StringComparison.OrdinalIgnoreCase));

                if (route == null)
                {
                    result.Success = false;
                    result.Message = $"Route '{trimmedRouteName}' not found.";
                    result.Errors.Add($"No route with name '{trimmedRouteName}' exists.");
                    return result;
                }

                _connectionManager.UnregisterConnection(route.Name);
                UnregisterMonitoredRoute(route.Name);

                if (_triggerableRoutes.TryGetValue(route.Name, out var triggerableRoute))
                {
                    if (triggerableRoute is IEventBasedRoute eventBasedRoute)
                    {
                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Route Management", "Stop Route", 
                            $"Stopping route '{route.Name}'...").Wait();
                        // The stop is fire-and-forget; only the start of stopping is logged and
                        // awaited here, and the outcome is logged later from inside the task.
                        _ = Task.Run(async () => {
                            try
                            {
                                await eventBasedRoute.StopAsync();
                                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Route Management", "Stop Route", 
                                    $"Route '{route.Name}' stopped successfully in background.");
                            }
                            catch (Exception ex)
                            {
                                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Management", "Stop Route", 
                                    $"Error stopping route '{route.Name}' in background: {ex.Message}");
                            }
                        });

                        // This 100 ms pause happens only for event-based routes, giving the
                        // background stop a short start before the route's maps are cleared below.
                        Thread.Sleep(100);
                    }
                }
                
                RouteEventController.UnregisterRoute(route.Name);

                // A failed rebuild is logged as a warning and removal continues, so a routing-map
                // error does not leave the route half removed.
                try
                {
                    ScriptManager.RebuildTopicRoutingMap();
                    ScriptManager.RegisterTopics();
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Route Management", "Remove Route", 
                        $"Topic routing map rebuilt after removing route '{route.Name}'.").Wait();
                }
                catch (Exception ex)
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "Route Management", "Remove Route", 
                        $"Failed to rebuild topic routing map: {ex.Message}").Wait();
                }

                // From here on the route is dropped from every map keyed by its stored name, not
                // by the trimmed input.
                Routes.Remove(route);
                _storableRoutes.Remove(route.Name);
                _queryableRoutes.Remove(route.Name);
                _triggerableRoutes.Remove(route.Name);

                if (_mqttClusterClients.TryGetValue(route.Name, out var clusterClients))
                {
                    // Each client's stop is blocked on and any exception is swallowed, so one
                    // client failing to stop does not keep the others running or the entry in the
                    // map.
                    foreach (var clusterClient in clusterClients)
                    {
                        try
                        {
                            clusterClient.StopAsync().Wait();
                        }
                        catch { }
                    }
                    _mqttClusterClients.Remove(route.Name);
                }

                if (_mqttBridgeClients.TryGetValue(route.Name, out var bridgeClients))
                {
                    foreach (var bridgeClient in bridgeClients)
                    {
                        try
                        {
                            bridgeClient.StopAsync().Wait();
                        }
                        catch { }
                    }
                    _mqttBridgeClients.Remove(route.Name);
                }

                // Kafka stops are blocking and not wrapped, so a failing StopAsync throws out to
                // the outer catch and the steps after it are skipped.
                if (_kafkaClients.TryGetValue(route.Name, out var kafkaClients))
                    kafkaClients.ForEach(kafkaClient => kafkaClient.StopAsync().Wait());
                _kafkaClients.Remove(route.Name);
                if (_restApiClients.TryGetValue(route.Name, out var restApiClients))
                    restApiClients.ForEach(restApiClient => restApiClient.Dispose());
                _restApiClients.Remove(route.Name);
                _openSearchConnections.Remove(route.Name);
                _crateDbHandlers.Remove(route.Name);
                _mongoDbClients.Remove(route.Name);
                _restApiDbClients.Remove(route.Name);

                // Runs after the maps are cleared; it takes the route object, so it does not
                // depend on the maps removed above.
                RemoveHandlersForRoute(route);
                if (_mqttBridgeRoutes.ContainsKey(route.Name))
                {
                    StopMqttClient(route.Name);
                    _mqttBridgeRoutes.Remove(route.Name);
                }

                if (routesFilePath == null)
                {
                    routesFilePath = StationRuntime.ConfigPathRoutes;
                }

                // If the file rewrite fails, its InvalidOperationException reaches the outer catch
                // and the result reports failure, even though the route has by then left the
                // in-memory collections.
                RemoveRouteFromFile(routesFilePath, route.Name);

                result.Success = true;
                result.Message = route.Name;
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Route Management", "Remove Route", 
                    $"Route '{route.Name}' removed successfully.").Wait();
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Failed to remove route '{routeName}'.";
                result.Errors.Add(ex.Message);
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Route Management", $"Remove Route {routeName}", 
                    $"{ex.Message}").Wait();

            }

            return result;
        }
        /// <summary>
        /// Rewrites the file without the named route's block. A block starts at a line beginning
        /// "DEFINE ROUTE &lt;name&gt; WITH TYPE" and runs until the next line that begins "DEFINE
        /// ROUTE". Example: with lines "DEFINE ROUTE A WITH TYPE X", "  ADD MAPPING", "DEFINE ROUTE
        /// B WITH TYPE Y", removing A keeps only the third line. The trailing " WITH TYPE" stops
        /// name A from matching route AB.
        /// </summary>
        private static void RemoveRouteFromFile(string filePath, string routeName)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("File path cannot be null or empty.", nameof(filePath));

            if (string.IsNullOrWhiteSpace(routeName))
                throw new ArgumentException("Route name cannot be null or empty.", nameof(routeName));

            // The name is trimmed so " A " builds the same prefix as "A"; the prefix expects
            // single spaces between words, so a line written with other spacing is not matched.
            var routeNameTrimmed = routeName.Trim();

            try
            {
                var lines = File.ReadAllLines(filePath).ToList();

                var insideRoute = false;
                var newLines = new List<string>();
                var routeDefinition = $"DEFINE ROUTE {routeNameTrimmed} WITH TYPE";

                foreach (var line in lines)
                {
                    // Every DEFINE ROUTE line resets the flag, so a block ends exactly where the
                    // next route begins, and lines before the first definition are always kept.
                    if (line.TrimStart().StartsWith("DEFINE ROUTE", StringComparison.OrdinalIgnoreCase))
                    {
                        // The match ignores case and is not limited to one occurrence, so every
                        // block defined under this name is dropped.
                        if (line.TrimStart().StartsWith(routeDefinition, StringComparison.OrdinalIgnoreCase))
                        {
                            insideRoute = true;
                            continue;
                        }
                        insideRoute = false;
                    }

                    if (!insideRoute)
                    {
                        newLines.Add(line);
                    }
                }

                File.WriteAllLines(filePath, newLines);
            }
            catch (Exception ex)
            {
                // Any read or write error is wrapped with the route name, and the original
                // exception is kept as the inner exception.
                throw new InvalidOperationException($"Failed to remove route '{routeName}' from the file.", ex);
            }
        }

        /// <summary>
        /// Stops every MQTT bridge route, bridge client and cluster client, then clears all three
        /// maps, so RemoveAllRoutes can treat MQTT cleanup as a single step. stoppedCount adds one
        /// for each bridge route in the first loop and one for each client whose StopAsync returned
        /// without throwing.
        /// </summary>
        private static void StopAllMqttBridgeClients()
        {
            try
            {
                int stoppedCount = 0;
                
                // The keys are copied into a list because StopMqttClient removes entries from
                // _mqttBridgeRoutes while this loop runs.
                var mqttBridgeRouteNames = new List<string>(_mqttBridgeRoutes.Keys);
                foreach (var routeName in mqttBridgeRouteNames)
                {
                    StopMqttClient(routeName);
                    stoppedCount++;
                }

                foreach (var kvp in _mqttBridgeClients)
                {
                    foreach (var client in kvp.Value)
                    {
                        try
                        {
                            // Each client is stopped with a blocking Wait inside its own try, so a
                            // failure is logged against its route and the loop carries on.
                            client.StopAsync().Wait();
                            stoppedCount++;
                        }
                        catch (Exception ex)
                        {
                            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RouteHandler", "StopMqttBridgeClient", 
                                $"Error stopping MQTT bridge client for route '{kvp.Key}': {ex.Message}").Wait();
                        }
                    }
                }

      
                foreach (var kvp in _mqttClusterClients)
                {
                    foreach (var client in kvp.Value)
                    {
                        try
                        {
                            client.StopAsync().Wait();
                            stoppedCount++;
                        }
                        catch (Exception ex)
                        {
                            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "RouteHandler", "StopMqttClusterClient", 
                                $"Error stopping MQTT cluster client for route '{kvp.Key}': {ex.Message}").Wait();
                        }
                    }
                }

                // The maps are cleared even when some clients failed to stop, so no stopped or
                // failed client stays listed.
                _mqttBridgeRoutes.Clear();
                _mqttBridgeClients.Clear();
                _mqttClusterClients.Clear();
                
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "RouteHandler", "StopAllMqttBridgeClients", 
                    $"Stopped and cleared all existing MQTT bridge/cluster clients. Total clients stopped: {stoppedCount}").Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "RouteHandler", "StopAllMqttBridgeClients", 
                    $"Error stopping MQTT bridge clients: {ex.Message}").Wait();
            }
        }

        /// <summary>
        /// Stops the local and destination clients of one bridge route together and drops the
        /// route's entry. A side whose config has Self set is left running; if both have it,
        /// nothing is stopped but the entry is still removed.
        /// </summary>
        private static void StopMqttClient(string routeName)
        {
            try
            {
                string routeNameTrimmed = routeName.Trim();
                
                if (_mqttBridgeRoutes.TryGetValue(routeNameTrimmed, out var clients))
                {
                    var stopTasks = new List<Task>();
                    
                    if (!clients.local._config.Self)
                    {
                        stopTasks.Add(clients.local.StopAsync());
                    }
                    
                    if (!clients.destination._config.Self)
                    {
                        stopTasks.Add(clients.destination.StopAsync());
                    }
                    
                    if (stopTasks.Count > 0)
                    {
                        // WaitAll gives up after 10 seconds without throwing, so a slow stop does
                        // not block removal; an exception from a stop does reach the catch, and
                        // then the entry is not removed here.
                        Task.WaitAll(stopTasks.ToArray(), TimeSpan.FromSeconds(10));
                    }
                    
                    _mqttBridgeRoutes.Remove(routeNameTrimmed);
                    
                    // These log calls are not awaited or waited on, so the method returns without
                    // waiting for the log write.
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Stop Connection", "Mqtt Clients", 
                        $"Successfully stopped clients for route '{routeName}'.");
                }
                else
                {
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Stop Connection", "Mqtt Clients", 
                        $"Route '{routeName}' not found in MQTT bridge routes (may already be stopped).");
                }
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Stop Connection", "Mqtt Clients", 
                    $"Error stopping MQTT clients for route '{routeName}': {ex.Message}");
                
            }
        }

        /// <summary>
        /// Only MQTT_BRIDGE routes, compared by exact case, have entries removed from
        /// MappingHandler; for any other type the mappings are read and nothing is changed.
        /// </summary>
        private static void RemoveHandlersForRoute(RouteProvider route)
        {
            var topicMappings = GetTopicMappings(route);

            if (route.Type == "MQTT_BRIDGE")
            {
                foreach (var mapping in topicMappings)
                {
                    // Both the source and the destination topic keys are removed for each mapping,
                    // and a missing key is skipped by TryRemove without error.
                    MappingHandler.TryRemove(mapping.SourceTopic, out _);
                    MappingHandler.TryRemove(mapping.DestinationTopic, out _);
                }
            }
        }
        /// <summary>
        /// Builds and starts one cluster client, then records it under the route name and registers
        /// it for monitoring. A config or start error is caught and logged, and in that case
        /// nothing is recorded, so the route has no client entry.
        /// </summary>
        private static void InitializeMqttClusterRoute(RouteProvider route)
        {
            try
            {
                var config = GetMqttClusterConfig(route);
                var client = new MqttClusterClient(config, route.Name);
                // The client is started before being stored, so only a client whose start
                // completed is ever placed in _mqttClusterClients.
                client.StartAsync().Wait();
                
                if (!_mqttClusterClients.ContainsKey(route.Name))
                {
                    // The list is created on first use so a route name can collect more than one
                    // cluster client across calls.
                    _mqttClusterClients[route.Name] = new List<MqttClusterClient>();
                }
                _mqttClusterClients[route.Name].Add(client);
                RegisterMonitoredRoute(route.Name, client);
                // A route added at run time needs the loop as well; a running loop is kept.
                StartClusterProcessing();
                Console.WriteLine($"[INFO] MQTT_CLUSTER route '{route.Name}' initialized.");
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "InitializeMqttClusterRoute", $"Error in {route.Name}", $"{ex.Message}");
            }
        }

        /// <summary>
        /// Reads CLUSTER_CONFIG, matched by exact case, unlike the Allen Bradley check. Missing
        /// keys fall back to the given defaults: port 1883, validity 30 seconds, 20 retries, TLS
        /// and untrusted certificates off. A non-numeric port or a value like "yes" for USE_TLS
        /// makes Parse throw, and InitializeMqttClusterRoute's catch logs it.
        /// </summary>
        private static MqttClusterConfig GetMqttClusterConfig(RouteProvider route)
        {
            var clusterConfig = route.Configs.FirstOrDefault(c => c.ConfigType == "CLUSTER_CONFIG");
            if (clusterConfig == null)
                throw new Exception("CLUSTER_CONFIG not found in route " + route.Name);

            return new MqttClusterConfig
            {
                BrokerAddress = GetResolvedSetting(clusterConfig.Settings, "BROKER_ADDRESS", null),
                BrokerPort = int.Parse(GetResolvedSetting(clusterConfig.Settings, "BROKER_PORT", "1883")),
                ClientId = GetResolvedSetting(clusterConfig.Settings, "CLIENT_ID", null),
                Username = GetResolvedSetting(clusterConfig.Settings, "USERNAME", null),
                Password = GetResolvedSetting(clusterConfig.Settings, "PASSWORD", null),
                SecretKey = GetResolvedSetting(clusterConfig.Settings, "SECRET_KEY", null),
                UseTls = bool.Parse(GetResolvedSetting(clusterConfig.Settings, "USE_TLS", "false")),
                MessageValiditySeconds = int.Parse(GetResolvedSetting(clusterConfig.Settings, "MESSAGE_VALIDITY_SEC", "30")),
                ReconnectionRetries = int.Parse(GetResolvedSetting(clusterConfig.Settings, "RECONNECTION_RETRIES", "20")),
                AllowUntrustedCertificates = bool.Parse(GetResolvedSetting(clusterConfig.Settings, "ALLOW_UNTRUSTED_CERTS", "false")),
                Certificates = LoadCertificates(GetResolvedSetting(clusterConfig.Settings, "SERVER_CA_CERT_PATH", null)),
                ClientCertificatePath = GetResolvedSetting(clusterConfig.Settings, "CLIENT_CERT_PATH", null),
                ClientKeyPath = GetResolvedSetting(clusterConfig.Settings, "CLIENT_KEY_PATH", null),
                ClientKeyPassword = GetResolvedSetting(clusterConfig.Settings, "CLIENT_CERT_PASS", null)
            };
        }

        /// <summary>
        /// Wires an MQTT bridge client to a Kafka client: each message on a mapped source topic is
        /// produced to that mapping's destination topic. Both clients are recorded under the route
        /// name before anything starts, so the removal paths can find them even if the first
        /// connection fails.
        /// </summary>
        private static void InitializeMqttToKafkaRoute(RouteProvider route)
        {
            if (string.IsNullOrEmpty(route?.Name))
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MqttToKafka", "Initialization failed", 
                    "Route name is null or empty").Wait();
                return;
            }

            var mqttConfig = GetMqttConfig(route, "MQTT_CONFIG");
            var kafkaConfig = GetKafkaConfig(route);
            var mappings = GetTopicMappings(route);

            // The same mappings list is handed to the MQTT client and read again by the handler
            // below.
            var mqttClient = new MqttBridgeClient(mqttConfig, mappings, true);
            var kafkaClient = new KafkaClient(kafkaConfig, route.Name);

            if (!_mqttBridgeClients.ContainsKey(route.Name))
            {
                _mqttBridgeClients[route.Name] = new List<MqttBridgeClient>();
            }
            _mqttBridgeClients[route.Name].Add(mqttClient);

            if (!_kafkaClients.ContainsKey(route.Name))
            {
                _kafkaClients[route.Name] = new List<KafkaClient>();
            }
            _kafkaClients[route.Name].Add(kafkaClient);
            // The Kafka client, not the MQTT client, is registered for monitoring on this route
            // type.
            RegisterMonitoredRoute(route.Name, kafkaClient);

            mqttClient.OnMessageReceived += async (topic, payload) =>
            {
                // Only the first mapping whose source pattern allows the topic is used; a message
                // that matches no mapping is dropped without a log.
                var mapping = mappings.FirstOrDefault(m => TalroTix.Helpers.Helpers.IsAllowedTopic(m.SourceTopic, topic));
                if (mapping != null)
                {
                    var destinationTopic = mapping.DestinationTopic;
                    // The payload is decoded as UTF-8 and sent to Kafka as text.
                    var message = Encoding.UTF8.GetString(payload);
                    // ProduceAsync counts the failure in the route status; it is logged here, as
                    // an exception would end the station from this async void handler.
                    try { await kafkaClient.ProduceAsync(destinationTopic, message); }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MqttToKafka", $"Delivery failed on route '{route.Name}'", ex.Message);
                    }
                }
            };

            try
            {
                // The handler is attached before the client starts, so messages that arrive after
                // connecting are not missed. A failed first connection is logged as a warning and
                // the route stays registered.
                mqttClient.StartAsync().Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "MqttToKafka", "Initial connection failed", 
                    $"Route '{route.Name}' initial connection failed, will retry: {ex.Message}").Wait();
            }

            // Kafka start is neither awaited nor waited on, so this method returns without waiting
            // for Kafka to connect.
            kafkaClient.StartAsync();
        }

        /// <summary>
        /// Wires an MQTT bridge client to a REST client: each message on a mapped source topic is
        /// checked, then sent as a request to the mapping's endpoint. The MQTT client is the one
        /// registered for monitoring, and the handler records success or error on its status.
        /// </summary>
        private static void InitializeMqttToRestRoute(RouteProvider route)
        {
            if (string.IsNullOrEmpty(route?.Name))
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MqttToRest", "Initialization failed", 
                    "Route name is null or empty").Wait();
                return;
            }

            var mqttConfig = GetMqttConfig(route, "MQTT_CONFIG");
            var restConfig = GetRestApiConfig(route);
            var mappings = GetTopicMappings(route);

            var mqttClient = new MqttBridgeClient(mqttConfig, mappings, true);
            var restApiClient = new RestApiClient(restConfig);
            
            if (!_mqttBridgeClients.ContainsKey(route.Name))
            {
                _mqttBridgeClients[route.Name] = new List<MqttBridgeClient>();
            }
            _mqttBridgeClients[route.Name].Add(mqttClient);

            if (!_restApiClients.ContainsKey(route.Name))
            {
                _restApiClients[route.Name] = new List<RestApiClient>();
            }
            _restApiClients[route.Name].Add(restApiClient);
            RegisterMonitoredRoute(route.Name, mqttClient);

            mqttClient.OnMessageReceived += async (topic, payload) =>
            {
                // The payload is checked before any mapping lookup, so a rejected message is never
                // sent, and it is logged without being counted in the status.
                if (!ValidatePayloadSecurity(payload, topic, out var reason))
                {
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "MqttToRest",
                        $"Malicious payload blocked on topic {topic}", reason);
                    return;
                }

                var mapping = mappings.FirstOrDefault(m => TalroTix.Helpers.Helpers.IsAllowedTopic(m.SourceTopic, topic));
                if (mapping != null)
                {
                    // The method comes from the mapping's METHOD setting and defaults to POST; the
                    // content type is always application/json whatever the payload holds.
                    var request = new RestApiRequest
                    {
                        Method = mapping.Settings.GetValueOrDefault("METHOD", "POST"),
                        Endpoint = mapping.DestinationEndpoint,
                        Content = Encoding.UTF8.GetString(payload),
                        ContentType = "application/json"
                    };
                    
                    // SendRequestAsync logs a failed request; it is counted here, as an exception
                    // would end the station from this async void handler.
                    try
                    {
                        await restApiClient.SendRequestAsync(request);
                        // Success is recorded only after the request completes; a message with no
                        // matching mapping records neither success nor error.
                        mqttClient.Status.RecordSuccess();
                    }
                    catch { mqttClient.Status.RecordError(); }
                }
            };

            try
            {
                // The first connection is blocked on, and its failure is logged as a warning
                // without removing the route or its recorded clients.
                mqttClient.StartAsync().Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "MqttToRest", "Initial connection failed", 
                    $"Route '{route.Name}' initial connection failed, will retry: {ex.Message}").Wait();
            }
        }
    }
}
