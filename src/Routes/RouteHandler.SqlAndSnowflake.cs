/*
 * Reports per-route connection health and wires SQL and Snowflake routes into the shared route
 * registries. GetConnectionStatus merges the connection manager's status entries with the
 * monitored routes into one text report. Each route initializer builds a client, registers it with
 * RouteEventController, lets AttachQueryEvents turn QUERY mappings into events with schedule or
 * topic triggers, then records the client in the shared dictionaries and the monitor.
 * LoadRoutesFromFile hands a route file's text to ParseRoutes, creating the file empty when it is
 * absent.
 */
using System;
using System.Linq;
using System.IO;
using TalroTix.Commands;
using TalroTix.Routes.Base;
using TalroTix.Station;
using TalroTix.Routes.DB;
using TalroTix.LOT;
using Snowflake.Data; 
using System.Text;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// Success is true both for the empty case and for a built report; it is false only when an
        /// exception is caught, with the short text in Message and the full exception in Errors.
        /// </summary>
        public static CommandResult GetConnectionStatus()
        {
            var result = new CommandResult();
            try
            {
                var status = _connectionManager.GetConnectionStatus();
                // The early return needs both sources empty; if either the connection manager or
                // the monitored routes has an entry, the full report is built.
                if (status.Count == 0 && _monitoredRoutes.IsEmpty)
                {
                    result.Success = true;
                    result.Message = "No active connections found.";
                    return result;
                }

                var sb = new StringBuilder();
                sb.AppendLine("Connection Status Report:");
                sb.AppendLine("========================");

                foreach (var kvp in status)
                {
                    var routeName = kvp.Key;
                    // The status values are read through dynamic, so the property names below are
                    // bound at runtime; a value lacking one throws a RuntimeBinderException, which
                    // the catch below turns into a failed result.
                    dynamic info = kvp.Value;

                    sb.AppendLine($"\nRoute: {routeName}");
                    sb.AppendLine($"  Connected: {info.IsConnected}");
                    sb.AppendLine($"  Cache Size: {info.CachedItems}");
                    sb.AppendLine($"  Total Failures: {info.TotalFailures}");
                    sb.AppendLine($"  Consecutive Failures: {info.ConsecutiveFailures}");
                    sb.AppendLine($"  Successful Recoveries: {info.SuccessfulRecoveries}");
                    sb.AppendLine($"  Average Recovery Time: {info.AverageRecoveryTime}");
                    sb.AppendLine($"  Current Backoff: {info.CurrentBackoff}");
                    sb.AppendLine($"  Last Successful Connection: {info.LastSuccessfulConnection}");
                    sb.AppendLine($"  Last Health Check: {info.LastHealthCheck}");
                    sb.AppendLine($"  Route Status: {GetRouteStatusJson(routeName)}");
                }

                // Routes without a managed connection report only the RouteStatus they keep.
                foreach (var routeName in _monitoredRoutes.Keys.Except(status.Keys))
                    sb.AppendLine($"\nRoute: {routeName}\n  Route Status: {GetRouteStatusJson(routeName)}");

                result.Success = true;
                result.Message = sb.ToString();
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Error retrieving connection status: {ex.Message}";
                result.Errors.Add(ex.ToString());
            }
            return result;
        }

        
        private static void LoadRoutesFromFile(string filePath)
        {
            // When the file is absent, content is an empty string, so the write below creates an
            // empty file and ParseRoutes still runs with empty input.
            var content = File.Exists(filePath) ? File.ReadAllText(filePath) : string.Empty;
            
            // Create file if it doesn't exist
            if (!File.Exists(filePath))
            {
                File.WriteAllText(filePath, content);
            }
            
            ParseRoutes(content);
        }

        /// <summary>
        /// Any exception is logged and rethrown; registrations made before the failing step, such
        /// as the RouteEventController entry, are not undone here.
        /// </summary>
        private static void InitializeSQLRoute(RouteProvider route)
        {
            try
            {
                var sqlConfig = SQLClient.GetSQLConfig(route);
                var dbClient = new SQLClient(sqlConfig, route.Name);
                
                // Register in the event controller
                RouteEventController.RegisterRoute(route.Name, dbClient);
                
                // Throws for a scheduled mapping that lacks EVERY or DESTINATION_TOPIC, in which
                // case the route never reaches _storableRoutes, _queryableRoutes or the connection
                // manager.
                AttachQueryEvents(route, dbClient.AddEvent);

                // Register handlers
                _storableRoutes[route.Name] = dbClient;
                _queryableRoutes[route.Name] = dbClient;
                // Register connection
                var connectionHandler = new SQLConnectionHandler(dbClient);
                // InitializeSnowflakeRoute registers no connection handler, so only SQL routes
                // reach the first loop of GetConnectionStatus from this file.
                _connectionManager.RegisterConnection(route.Name, connectionHandler);
                
                // Register monitored route
                RegisterMonitoredRoute(route.Name, dbClient);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "SQL Route",
                    $"Error initializing {route.Name}",
                    ex.Message).Wait();
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Attaches every mapping of a database route that has a QUERY as an event of its client
        /// (addEvent) and registers its trigger: EVERY makes it scheduled, SOURCE_TOPIC
        /// topic-triggered. A scheduled event without EVERY or DESTINATION_TOPIC throws.
        /// </summary>
        private static void AttachQueryEvents(RouteProvider route, Action<DatabaseEvent> addEvent)
        {
            foreach (var mapping in route.Mappings)
            {
                // Mappings without a QUERY key are skipped entirely and get no event.
                if (mapping.Settings.ContainsKey("QUERY"))
                {
                    var eventConfig = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", string.Empty),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", string.Empty),
                        Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                        Schedule = GetResolvedSetting(mapping.Settings, "EVERY", string.Empty)
                    };

                    if (eventConfig.Type == EventType.Scheduled)
                    {
                        if (string.IsNullOrEmpty(eventConfig.Schedule))
                        {
                            throw new Exception($"Scheduled event '{eventConfig.Name}' must have an EVERY clause");
                        }
                        if (string.IsNullOrEmpty(eventConfig.DestinationTopic))
                        {
                            throw new Exception($"Scheduled event '{eventConfig.Name}' must have a DESTINATION_TOPIC");
                        }
                    }
                
                     // Events are added one by one, so a throw on a later mapping leaves earlier
                     // events already added to the client.
                     addEvent(eventConfig);
                 
                     // Register event based on type
                     if (eventConfig.Type == EventType.Scheduled)
                     {
                         RouteEventController.RegisterTimeTriggeredRoute(route.Name, eventConfig.Name, eventConfig);
                     }
                     else if (!string.IsNullOrEmpty(eventConfig.SourceTopic))
                     {
                         RouteEventController.RegisterTopicTriggeredRoute(route.Name, eventConfig.Name, eventConfig);
                     }
                }
            }
        }

        /// <summary>
        /// Builds the Snowflake client of a route and attaches every mapping that has a QUERY as an
        /// event, as InitializeSQLRoute does, then registers the client as storable and monitored.
        /// </summary>
        private static void InitializeSnowflakeRoute(RouteProvider route)
        {
            // Unlike the SQL path there is no try/catch, so failures propagate without being
            // logged, and the client is not registered as queryable or with the connection
            // manager.
            var snowflakeClient = new SnowflakeClient(SnowflakeClient.GetSnowflakeConfig(route), route.Name);
            RouteEventController.RegisterRoute(route.Name, snowflakeClient);
            AttachQueryEvents(route, snowflakeClient.AddEvent);
            _storableRoutes[route.Name] = snowflakeClient;
            RegisterMonitoredRoute(route.Name, snowflakeClient);
        }
    }
}
