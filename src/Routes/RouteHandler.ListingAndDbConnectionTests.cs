/*
 * Sets up an Allen Bradley route and serves the command-line tools that list routes and test a
 * route's connection. Route setup builds one client from the route's settings and registers it in
 * the event controller, the triggerable and storable route tables and monitoring. Each mapping
 * then becomes either a scheduled tag-polling event or a topic-triggered query event, and the
 * client is started last. CheckRouteConnection finds a route, sends it by type to a tester, times
 * the test and returns the result as JSON. The SQL and MongoDB testers reuse the client stored
 * during setup, so they only report success for routes that set up without error.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Routes.OT;
using TalroTix.Routes.Structural;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes;

public static partial class RouteHandler
{
    /// <summary>
    /// Runs synchronously by blocking on each async call. Any exception, including one from
    /// StartAsync, is logged and swallowed. Registrations made before the failure are not undone
    /// here, so a half-set-up client can stay in the route tables.
    /// </summary>
    private static void InitializeAllenBradleyRoute(RouteProvider route)
    {
        try
        {
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Allen Bradley Route", "InitializeAllenBradleyRoute", $"Starting initialization of Allen Bradley route '{route.Name}'...").Wait();
            
            // Extract Allen Bradley configuration
            var allenBradleyConfig = AllenBradleyClient.GetAllenBradleyConfig(route);
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Allen Bradley Route", "InitializeAllenBradleyRoute", $"Allen Bradley Config parsed: IP={allenBradleyConfig.IP}, DeviceFamily={allenBradleyConfig.DeviceFamily}").Wait();

            // Create and register the Allen Bradley client
            var abClient = new AllenBradleyClient(allenBradleyConfig, route.Name);
            // The same client instance goes into the event controller and both tables under the
            // route name. The table indexers overwrite an existing entry with the same name
            // instead of throwing.
            RouteEventController.RegisterRoute(route.Name, abClient);
            _triggerableRoutes[route.Name] = abClient;
            _storableRoutes[route.Name] = abClient;

            RegisterMonitoredRoute(route.Name, abClient);

            // Process mappings
            foreach (var mapping in route.Mappings)
            {
                // A mapping with tags is always handled as tag-based, even if it also has QUERY
                // and SOURCE_TOPIC settings. Mappings that match neither branch are skipped
                // without a log entry.
                if (mapping.Tags != null && mapping.Tags.Count > 0)
                {
                    // SOURCE_TOPIC acts as a prefix here. With "plant/line1" and a tag named
                    // "Temp" that has no topic, the tag gets "plant/line1/Temp". Tags that already
                    // have a topic keep it. The tag objects themselves are changed, so the route's
                    // mapping data now holds the derived topics.
                    var referenceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                    if (!string.IsNullOrEmpty(referenceTopic))
                    {
                        foreach (var tag in mapping.Tags)
                        {
                            if (string.IsNullOrEmpty(tag.SourceTopic))
                            {
                                tag.SourceTopic = referenceTopic + "/" + tag.Name;
                            }
                        }
                    }
                    // Tags are added whether or not a schedule exists. Without EVERY, no scheduled
                    // event reads them.
                    abClient.AddTagsToMapping(mapping.Name, mapping.Tags);

                    // The EVERY value is copied raw as the schedule string. It does not go through
                    // GetResolvedSetting, unlike the other settings.
                    if (mapping.Settings.ContainsKey("EVERY"))
                    {
                        var dbEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Type = EventType.Scheduled,
                            Schedule = mapping.Settings["EVERY"]
                        };
                        abClient.AddEvent(dbEvent);
                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Allen Bradley Route", "InitializeAllenBradleyRoute", $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {mapping.Settings["EVERY"]}").Wait();
                    }
                }
                else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                {
                    // Only reached when both QUERY and SOURCE_TOPIC keys exist. If QUERY resolves
                    // to nothing, the query falls back to "{}". Parameters gets its own copy of
                    // the settings dictionary, so later edits to mapping.Settings do not reach the
                    // event.
                    var dbEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                        Type = EventType.Triggered,
                        Parameters = new Dictionary<string, string>(mapping.Settings)
                    };
                    abClient.AddEvent(dbEvent);
                    // The event is registered both on the client and with the controller under the
                    // route and mapping names, tying it to its source topic.
                    RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, dbEvent);
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Allen Bradley Route", "InitializeAllenBradleyRoute", $"Registered event '{mapping.Name}' with source topic '{dbEvent.SourceTopic}'").Wait();
                }
            }

            // Start the Allen Bradley client
            abClient.StartAsync().Wait();
            // This is logged only after StartAsync has completed. A start failure goes to the
            // catch block instead.
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "Allen Bradley Route", "Startup", $"Allen Bradley route '{route.Name}' initialized successfully with PLC at {allenBradleyConfig.IP}.").Wait();
        }
        catch (Exception ex)
        {
            // Only the exception message is logged. The stack trace is dropped.
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "Allen Bradley Route", $"Error initializing {route.Name}", ex.Message).Wait();
        }
    }

    /// <summary>
    /// Uses the first config whose type matches case-insensitively and throws if there is none.
    /// FORMAT defaults to "JPEG" and is lower-cased, so "JPEG" becomes "jpeg". SOURCE and
    /// DESTINATION_TOPIC default to null.
    /// </summary>
    private static VideoInputConfig GetVideoInputConfig(RouteProvider route)
    {
        var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("VIDEO_INPUT_CONFIG", StringComparison.OrdinalIgnoreCase));
        if (config == null)
        {
            throw new Exception($"VIDEO_INPUT_CONFIG not found in route {route.Name}");
        }

        return new VideoInputConfig
        {
            Source = GetResolvedSetting(config.Settings, "SOURCE", null),
            DestinationTopic = GetResolvedSetting(config.Settings, "DESTINATION_TOPIC", null),
            Format = GetResolvedSetting(config.Settings, "FORMAT", "JPEG").ToLower(),
            ExtraFfmpegArgs = ParseFfmpegArgs(config.Settings)
        };
    }

    /// <summary>
    /// Uses the same first-match, throw-if-missing lookup as the input config. None of the three
    /// values has a default other than null.
    /// </summary>
    private static VideoOutputConfig GetVideoOutputConfig(RouteProvider route)
    {
        var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("VIDEO_OUTPUT_CONFIG", StringComparison.OrdinalIgnoreCase));
        if (config == null)
        {
            throw new Exception($"VIDEO_OUTPUT_CONFIG not found in route {route.Name}");
        }

        return new VideoOutputConfig
        {
            SourceTopic = GetResolvedSetting(config.Settings, "SOURCE_TOPIC", null),
            OutputProtocol = GetResolvedSetting(config.Settings, "OUTPUT_PROTOCOL", null),
            OutputPath = GetResolvedSetting(config.Settings, "OUTPUT_PATH", null)
        };
    }

    /// <summary>
    /// Maps raw setting values straight to ffmpeg flags without GetResolvedSetting. WIDTH 1280 and
    /// HEIGHT 720 give "-video_size" "1280x720". If only one of the two is present, neither is
    /// used. Absent settings add no flag, so an empty dictionary is a valid result.
    /// </summary>
    private static Dictionary<string, string> ParseFfmpegArgs(Dictionary<string, string> settings)
    {
        var ffmpegArgs = new Dictionary<string, string>();

        if (settings.ContainsKey("FRAME_RATE"))
        {
            ffmpegArgs["-framerate"] = settings["FRAME_RATE"];
        }
        if (settings.ContainsKey("WIDTH") && settings.ContainsKey("HEIGHT"))
        {
            ffmpegArgs["-video_size"] = $"{settings["WIDTH"]}x{settings["HEIGHT"]}";
        }
        if (settings.ContainsKey("QUALITY"))
        {
            ffmpegArgs["-q:v"] = settings["QUALITY"];
        }

        return ffmpegArgs;
    }

    // === CLI API Methods ===

    /// <summary>
    /// List all routes and their connection status.
    /// </summary>
    public static CommandResult ListRoutes()
    {
        var result = new CommandResult();
        try
        {
            // A missing or empty route list counts as success with an informational message, not
            // as an error.
            if (Routes == null || Routes.Count == 0)
            {
                result.Success = true;
                result.Message = "No routes registered.";
                return result;
            }

            var output = new System.Text.StringBuilder();
            output.AppendLine($"Registered Routes ({Routes.Count}):");
            output.AppendLine("==================");

            // Sorted by type first and then by name, so routes of the same kind are listed
            // together.
            foreach (var route in Routes.OrderBy(r => r.Type).ThenBy(r => r.Name))
            {
                output.AppendLine($"  - {route.Name} (Type: {route.Type})");
            }

            result.Success = true;
            result.Message = output.ToString();
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Error listing routes: " + ex.Message;
            // Message carries only the short text. The full exception, with its stack trace, goes
            // into Errors.
            result.Errors.Add(ex.ToString());
        }

        return result;
    }

    /// <summary>
    /// Check connection status for a specific route.
    /// </summary>
    public static CommandResult CheckRouteConnection(string routeName)
    {
        var result = new CommandResult();
        var sw = new System.Diagnostics.Stopwatch();

        try
        {
            // Every exit path returns Message as a JSON object with a success field, including
            // this early one, so callers can always parse it.
            if (string.IsNullOrWhiteSpace(routeName))
            {
                result.Success = false;
                result.Message = JsonConvert.SerializeObject(new { success = false, error = "Route name cannot be empty." });
                return result;
            }

            // The name match ignores case and takes the first match if names differ only by case.
            var route = Routes.FirstOrDefault(r => r.Name.Equals(routeName, StringComparison.OrdinalIgnoreCase));
            if (route == null)
            {
                result.Success = false;
                result.Message = JsonConvert.SerializeObject(new 
                { 
                    success = false,
                    route = routeName,
                    error = $"Route '{routeName}' not found. Use -listRoutes to see available routes."
                });
                return result;
            }

            // Only the type-specific test is timed. The lookup above is not.
            sw.Start();

            // Test connection based on route type
            dynamic testResult = TestRouteConnectionByType(route);

            sw.Stop();

            // Converts the tester's anonymous object into a JObject so a field can be added.
            // connectionTime is rounded to two decimals, so 12.3456 ms becomes 12.35.
            dynamic response = JObject.FromObject(testResult);
            response["connectionTime"] = Math.Round(sw.Elapsed.TotalMilliseconds, 2);

            // Overall success comes from the tester's own success field. Every tester return
            // includes that field, so the cast has a value to read.
            result.Success = (bool)response["success"];
            result.Message = response.ToString(Formatting.Indented);
        }
        catch (Exception ex)
        {
            // Elapsed time here covers only the span up to the exception. If the exception came
            // before Start, it is 0.
            sw.Stop();
            result.Success = false;
            result.Message = JsonConvert.SerializeObject(new
            {
                success = false,
                route = routeName,
                error = "Error testing connection: " + ex.Message,
                connectionTime = Math.Round(sw.Elapsed.TotalMilliseconds, 2)
            }, Formatting.Indented);
            result.Errors.Add(ex.ToString());
        }

        return result;
    }

    /// <summary>
    /// Test connection for a specific route based on its type.
    /// </summary>
    private static dynamic TestRouteConnectionByType(RouteProvider route)
    {
        // Upper-casing makes the match ignore case, so "postgresql" and "PostgreSQL" both reach
        // the database tester.
        var routeType = route.Type.ToUpper();

        switch (routeType)
        {
            case "POSTGRESQL":
            case "MARIADB":
            case "MYSQL":
            case "MSSQL":
            case "SQLSERVER":
            case "SQL_DB":
                return TestDatabaseConnection(route);

            case "MONGODB":
                return TestMongoDBConnection(route);

            case "OPENSEARCH":
                return TestOpenSearchConnection(route);

            case "MODBUS_TCP":
            case "MODBUS_SERIAL":
                return TestModbusConnection(route);

            case "SIEMENS_S7":
            case "S7":
                return TestSiemensS7Connection(route);

            case "ETHERNETIP":
            case "EIP":
                return TestEtherNetIPConnection(route);

            case "OMRON":
            case "OMRONFINS":
            case "FINS":
                return TestFinsConnection(route);

            case "BACNET_IP":
            case "BACNET":
            case "BACNET_MSTP":
                return TestBACnetConnection(route);

            case "OPCUA":
            case "OPC_UA":
                return TestOpcUaConnection(route);

            case "TWINCAT":
            case "ADS":
            case "BECKHOFF":
                return TestAdsConnection(route);

            case "ALLEN_BRADLEY":
            case "ALLENBRADLEY":
            case "AB":
                return TestAllenBradleyConnection(route);

            case "REST_API":
                return TestRestApiConnection(route);

            case "EMAIL":
                return TestEmailConnection(route);

            case "MQTT_BRIDGE":
            case "MQTT_CLUSTER":
                return TestMqttConnection(route);

            // These types return success without contacting anything. Success here only means the
            // route is known, not that it can connect.
            case "MCP_SERVER":
            case "BARCODE":
            case "CRATEDB":
            case "AGENT":
            case "SNOWFLAKE":
            case "MQTT_TO_KAFKA":
            case "VIDEO_INPUT":
            case "LLM":
            case "MCP":
            case "FILE_STORAGE":
            case "VIDEO_OUTPUT":
            case "MQTT_TO_REST":
                return new
                {
                    success = true,
                    route = route.Name,
                    type = route.Type,
                    message = $"Connection testing not supported for {route.Type} route type. Route is configured and loaded.",
                    config = new { }
                };

            // An unrecognised type is reported as failure, with no exception thrown.
            default:
                return new
                {
                    success = false,
                    route = route.Name,
                    type = route.Type,
                    message = $"Unknown route type: {route.Type}",
                    config = new { }
                };
        }
    }

    #region Route Type Connection Testers

    private static dynamic TestDatabaseConnection(RouteProvider route)
    {
        try
        {
            var sqlConfig = route.Configs.FirstOrDefault(c => 
                c.ConfigType.Equals("SQL_CONFIG", StringComparison.OrdinalIgnoreCase));
            
            if (sqlConfig == null)
            {
                return new
                {
                    success = false,
                    route = route.Name,
                    type = route.Type,
                    message = "SQL_CONFIG not found in route configuration.",
                    config = new { }
                };
            }

            // SERVER wins over HOST. If neither is set, the server shows as empty. PASSWORD is not
            // read, so it never appears in the returned config.
            var server = sqlConfig.Settings.GetValueOrDefault("SERVER", 
                         sqlConfig.Settings.GetValueOrDefault("HOST", ""));
            var port = sqlConfig.Settings.GetValueOrDefault("PORT", "");
            var database = sqlConfig.Settings.GetValueOrDefault("DATABASE", "");
            var username = sqlConfig.Settings.GetValueOrDefault("USERNAME", "");

            // Works only when setup stored a SQLClient under this route name. Any other stored
            // client type, or none, falls through to the "not initialized" response.
            if (_storableRoutes.TryGetValue(route.Name, out var client))
            {
                if (client is SQLClient sqlClient)
                {
                    // The wait is capped at 10 seconds; a test still running then counts as failed.
                    var test = sqlClient.TestConnectionAsync();
                    // Wait returns false on timeout, and the short-circuit then skips reading
                    // Result. A faulted task makes Wait throw, and the catch below reports that
                    // exception's message.
                    bool connected = test.Wait(TimeSpan.FromSeconds(10)) && test.Result;
                    return new
                    {
                        success = connected,
                        route = route.Name,
                        type = route.Type,
                        message = connected ? "Database connection successful." : "Database connection failed.",
                        config = new { server, port, database, username }
                    };
                }
            }

            return new
            {
                success = false,
                route = route.Name,
                type = route.Type,
                message = "Route not initialized or SQL client not available.",
                config = new { server, port, database, username }
            };
        }
        catch (Exception ex)
        {
            return new
            {
                success = false,
                route = route.Name,
                type = route.Type,
                message = $"Database connection failed: {ex.Message}",
                config = new { }
            };
        }
    }

    private static dynamic TestMongoDBConnection(RouteProvider route)
    {
        try
        {
            var mongoConfig = route.Configs.FirstOrDefault(c => 
                c.ConfigType.Equals("MONGODB_CONFIG", StringComparison.OrdinalIgnoreCase));
            
            if (mongoConfig == null)
            {
                return new
                {
                    success = false,
                    route = route.Name,
                    type = route.Type,
                    message = "MONGODB_CONFIG not found in route configuration.",
                    config = new { }
                };
            }

            // The connection string is echoed in the result but cut to its first 50 characters. An
            // 80-character string shows as 50 characters followed by "...".
            var connectionString = mongoConfig.Settings.GetValueOrDefault("CONNECTION_STRING", "");
            var database = mongoConfig.Settings.GetValueOrDefault("DATABASE", "");

            if (_storableRoutes.TryGetValue(route.Name, out var client))
            {
                if (client is MongoDBClient mongoClient)
                {
                    // A test still running after 10 seconds counts as failed.
                    bool connected = mongoClient.TestConnectionAsync().Wait(TimeSpan.FromSeconds(10));
                    // Success here means only that the test task finished within the timeout. No
                    // value from the task is read. A faulted task throws from Wait and is reported
                    // by the catch block.
                    return new
                    {
                        success = connected,
                        route = route.Name,
                        type = route.Type,
                        message = connected ? "MongoDB connection successful." : "MongoDB connection failed.",
                        config = new 
                        { 
                            database,
                            connectionString = connectionString.Length > 50 ? 
                                connectionString.Substring(0, 50) + "..." : 
                                connectionString
                        }
                    };
                }
            }

            return new
            {
                success = false,
                route = route.Name,
                type = route.Type,
                message = "Route not initialized or MongoDB client not available.",
                config = new { database }
            };
        }
        catch (Exception ex)
        {
            return new
            {
                success = false,
                route = route.Name,
                type = route.Type,
                message = $"MongoDB connection failed: {ex.Message}",
                config = new { }
            };
        }
    }

    /// <summary>
    /// Unlike the database testers, this one ignores any stored client. It builds its own HTTP
    /// request from OPENSEARCH_CONFIG, so it works even if the route never set up.
    /// </summary>
    private static dynamic TestOpenSearchConnection(RouteProvider route)
    {
        try
        {
            var osConfig = route.Configs.FirstOrDefault(c => 
                c.ConfigType.Equals("OPENSEARCH_CONFIG", StringComparison.OrdinalIgnoreCase));
            
            if (osConfig == null)
            {
                return new
                {
                    success = false,
                    route = route.Name,
                    type = route.Type,
                    message = "OPENSEARCH_CONFIG not found in route configuration.",
                    config = new { }
                };
            }

            var baseUrl = osConfig.Settings.GetValueOrDefault("BASE_URL", "");
            var username = osConfig.Settings.GetValueOrDefault("USERNAME", "");
            var password = osConfig.Settings.GetValueOrDefault("PASSWORD", "");
            // bool.Parse accepts only "true" or "false", in any case. Any other value throws and
            // is reported as a failed connection.
            var ignoreCertErrors = bool.Parse(osConfig.Settings.GetValueOrDefault("IGNORE_CERT_ERRORS", "false"));

            // Try to verify OpenSearch server status
            var handler = new HttpClientHandler();

            if (ignoreCertErrors)
            {
                // With this flag set, every server certificate is accepted, whatever its
                // validation errors.
                handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) => true;
            }

            // Credentials are set only when both USERNAME and PASSWORD are non-empty.
            // PreAuthenticate sends them with the first request after the handler knows the
            // scheme.
            if (!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
            {
                handler.Credentials = new NetworkCredential(username, password);
                handler.PreAuthenticate = true;
            }

            // Disposing the HttpClient also disposes the handler, so nothing from this test lives
            // past the call.
            using (var httpClient = new HttpClient(handler))
            {
                // An empty or relative BASE_URL makes the Uri constructor throw. The catch block
                // reports it.
                httpClient.BaseAddress = new Uri(baseUrl);
                // When the timeout is hit, the blocking Result below throws, and the outcome is
                // reported as a failure with the exception message.
                httpClient.Timeout = TimeSpan.FromSeconds(10);

                var response = httpClient.GetAsync("/_cluster/health").Result;
                
                // Any 2xx status counts as success. The cluster health status in the response body
                // is not inspected.
                if (response.IsSuccessStatusCode)
                {
                    // The password is left out of the returned config, while the URL, the user
                    // name and the status code are included.
                    return new
                    {
                        success = true,
                        route = route.Name,
                        type = route.Type,
                        message = "OpenSearch connection successful.",
                        config = new { baseUrl, username, statusCode = (int)response.StatusCode }
                    };
                }
                else
                {
                    // The status appears as both number and name, such as "401 Unauthorized".
                    return new
                    {
                        success = false,
                        route = route.Name,
                        type = route.Type,
                        message = $"OpenSearch connection failed. Status: {(int)response.StatusCode} {response.StatusCode}",
                        config = new { baseUrl, username, statusCode = (int)response.StatusCode }
                    };
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the request, such as a timeout, arrive wrapped because of the
            // blocking Result. The message shown is that outer exception's message.
            return new
            {
                success = false,
                route = route.Name,
                type = route.Type,
                message = $"OpenSearch connection failed: {ex.Message}",
                config = new { }
            };
        }
    }

    #endregion

}
