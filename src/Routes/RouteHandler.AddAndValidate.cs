/*
 * Loads route definitions from text into the shared Routes collection, and adds single routes at
 * runtime, checking each one against tier and action-slot limits. ParseRoutes splits the whole
 * text into blocks with SplitRoutesText. It then runs ValidateTotalActionCapacity over every
 * block, so a shortfall loads nothing at all. Next it parses each block again, applies the
 * route-count, advanced-type and per-route event checks, and rebuilds the topic routing map.
 * AddRoute takes one definition through lexing, parsing, name, type, duplicate and tier checks,
 * per-type configuration validation and an event-capacity check, then saves and initializes it.
 * Every step reports into a CommandResult whose Success flag the per-type validators set and
 * AddRoute reads.
 */
using System.Text.RegularExpressions;
using TalroTix.Actions;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
  {
        /// <summary>
        /// Replaces the whole route collection with the routes found in routesText. Blocks that
        /// fail to parse, or fail a limit check, are skipped one by one. A failed total-capacity
        /// check leaves the collection empty.
        /// </summary>
        public static void ParseRoutes(string routesText)
        {
            // This call sits outside any try block, so a null routesText throws out of ParseRoutes
            // from string.Split instead of being logged.
            var routeBlocks = SplitRoutesText(routesText);
            // The collection is cleared before the capacity check, so when validation fails the
            // early return below leaves no routes loaded, not the previous set.
            Routes.Clear();

            // First, validate if we can load ALL routes
            bool canLoadAllRoutes = ValidateTotalActionCapacity(routesText);

            // On this early return the topic routing map is not rebuilt, because the final
            // RebuildTopicRoutingMap call is skipped.
            if (!canLoadAllRoutes)
            {
                // Blocks on the logger task with Wait, so the failure entry is written before
                // ParseRoutes returns.
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, nameof(ParseRoutes), "Skipping route loading due to action capacity validation failure", "Startup validation failed").Wait();
                return; // Early return - don't load any routes
            }

            // Counts every block that parses successfully, including ones whose result is not a
            // RouteProvider, because the increment happens right after Parse. With a RouteLimit of
            // 5, the sixth successfully parsed block and every block after it are skipped with the
            // route-limit message.
            int loadedRouteCount = 0;            foreach (var block in routeBlocks)
            {
                try
                {
                    var lexer = new LOT.Lexer();
                    var astParser = new LOT.ASTParser(lexer.Tokenize(block));
                    // Each block is parsed again here, even though ValidateTotalActionCapacity
                    // already parsed it, because the validation pass keeps only event counts and
                    // names.
                    var scriptData = astParser.Parse(block, LOT.ParseType.Route);
                    loadedRouteCount++;

                    // Parse results that are not a RouteProvider are silently ignored, but they
                    // still count toward the route limit above.
                    if (scriptData.RunActions is LOT.RouteProvider route)
                    {
                        // Still check cumulative route limit for safety
                        if (loadedRouteCount > LOT.TierLimits.RouteLimit)
                        {
                            // The log task is discarded rather than awaited, so the loop moves on
                            // without waiting for this entry to be written.
                            _ = Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, nameof(ParseRoutes), "Tier of Broker limited. Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel.example</a>", "Route limit reached");
                            continue;
                        }

                        // Check if route type is available in current tier
                        if (AdvancedRouteTypes.Contains(route.Type) && !LOT.TierLimits.AdvancedRoutesEnabled)
                        {
                            // The skipped route's name and type go into the message, so the
                            // operator can see which definition was dropped.
                            _ = Station.Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail, nameof(ParseRoutes), $"Route '{route.Name}' (type '{route.Type}') requires Growth or Enterprise license. Skipping.", "Advanced route blocked by Community Edition tier.");
                            continue;
                        }

                        // Check if route events would exceed action limit
                        int routeEvents = CountRouteEvents(route);
                        // Routes with no QUERY mappings need no action slots, so the capacity call
                        // is made only when at least one event is counted.
                        if (routeEvents > 0 && !RouteEventController.CanAddRouteEvents(routeEvents))
                        {
                            // The current action count and the remaining slots are read only to
                            // build the message; the decision was already made by
                            // CanAddRouteEvents.
                            int currentActions = Actions.ActionHandler.Actions?.Count ?? 0;
                            int remainingSlots = RouteEventController.GetRemainingActionSlots();
                            Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, nameof(ParseRoutes), 
                                $"Cannot load route '{route.Name}': Action limit exceeded. " +
                                $"Route requires {routeEvents} events, but only {remainingSlots} action slots remain. " +
                                $"Current actions: {currentActions}, Limit: {LOT.TierLimits.ActionLimit}. " +
                                "Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel.example</a>", 
                                $"Action limit exceeded for route {route.Name}").Wait();
                            continue;
                        }

                        // Reached only after all three checks pass, so Routes holds just the
                        // routes that fit the tier and slot limits.
                        Routes.Add(route);
                    }
                }
                catch (Exception ex)
                {
                    // A parse or lexing failure in one block is written to the console and does
                    // not stop the loop, so later blocks still load.
                    Console.WriteLine("Error parsing route: " + ex.Message);
                }
            }
                       
            // Rebuilt once after the loop, so the topic routing map reflects the final set of
            // loaded routes.
            LOT.ScriptManager.RebuildTopicRoutingMap();
        }

        /// <summary>
        /// Counts the number of route events in a route.
        /// </summary>
        private static int CountRouteEvents(LOT.RouteProvider route)
        {
            // Each mapping whose settings contain a QUERY key counts as one route event. For
            // example, three mappings of which two carry QUERY give a count of 2.
            int count = 0;
            // The key lookup follows whatever comparer the Settings dictionary was built with, so
            // its case rules decide whether a lowercase "query" also counts.
            foreach (var mapping in route.Mappings)
            {
                if (mapping.Settings.ContainsKey("QUERY"))
                    count++;
            }
            return count;
        }

        /// <summary>
        /// Validates total action capacity before loading any routes during startup.
        /// Returns false if ANY route would exceed action limits.
        /// </summary>
        private static bool ValidateTotalActionCapacity(string routesText)
        {
            // Any exception not caught by the per-block handler ends up in the outer catch, which
            // returns false and so blocks all route loading.
            try
            {
                // Split routes into individual blocks
                var routeBlocks = SplitRoutesText(routesText);
                
                // Count total events across all routes (without initializing them)
                int totalEventsNeeded = 0;
                // Only routes that need at least one event are recorded, for the breakdown written
                // when the check fails.
                var routeEventCounts = new List<(string Name, int Events)>();
                
                // Uses the same block split as ParseRoutes, so both passes see the same list of
                // definitions.
                foreach (var routeBlock in routeBlocks)
                {
                    try
                    {
                        // A fresh lexer is made for each block, the same way as in the main
                        // loading pass.
                        var lexer = new LOT.Lexer();
                        var astParser = new LOT.ASTParser(lexer.Tokenize(routeBlock));
                        var scriptData = astParser.Parse(routeBlock, LOT.ParseType.Route);
                        
                        // Non-route parse results add nothing to the total.
                        if (scriptData.RunActions is LOT.RouteProvider route)
                        {
                            // The events are counted from the parsed route without initializing
                            // it, so this pass has no side effects beyond logging.
                            int routeEvents = CountRouteEvents(route);
                            totalEventsNeeded += routeEvents;
                            
                            // Track individual route requirements for detailed error message
                            if (routeEvents > 0)
                            {
                                // Routes with no events are left out of the breakdown but have
                                // already added zero to the total.
                                routeEventCounts.Add((route.Name, routeEvents));
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Skip invalid routes during validation - they'll be caught in main processing
                        continue;
                    }
                }
                
                // Check if the total would exceed limits
                int currentActions = Actions.ActionHandler.Actions?.Count ?? 0;
                // Remaining slots are the tier's action limit minus the actions that already
                // exist. With a limit of 100 and 90 actions present, 10 slots remain.
                int actionLimit = LOT.TierLimits.ActionLimit;
                // If existing actions already exceed the limit, this goes negative, so any route
                // needing one or more events fails the check.
                int remainingSlots = actionLimit - currentActions;
                
                // The comparison is over the sum of all routes. For example, with 10 slots left
                // and routes needing 4 and 8 events, 12 > 10 fails the check and no route is
                // loaded, even though either route would fit alone.
                if (totalEventsNeeded > remainingSlots)
                {
                    string errorMessage = $"Action limit exceeded during startup. " +
                        $"Total events needed: {totalEventsNeeded}, " +
                        $"Current actions: {currentActions}, " +
                        $"Action limit: {actionLimit}, " +
                        $"Remaining slots: {remainingSlots}. " +
                        "Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel.example</a>";
                        
                    // Logged under the ParseRoutes name so the entry appears to come from the
                    // loading call that triggered it.
                    Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, 
                        nameof(ParseRoutes), errorMessage, "Startup action capacity validation failed").Wait();
                    
                    // Also log the event breakdown for debugging
                    var breakdown = new System.Text.StringBuilder();
                    // The breakdown is written as a second log entry, with one indented line per
                    // route that needs events.
                    breakdown.AppendLine("Route Event Breakdown:");
                    foreach (var (name, events) in routeEventCounts)
                    {
                        breakdown.AppendLine($"  - {name}: {events} events");
                    }
                    Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, 
                        nameof(ParseRoutes), breakdown.ToString(), "Route event breakdown").Wait();
                    
                    // False makes ParseRoutes return before loading any block.
                    return false; // Indicate validation failed
                }
                
                return true; // Validation passed
            }
            catch (Exception ex)
            {
                // A validation crash is treated the same as a capacity failure, so nothing is
                // loaded.
                Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, 
                    nameof(ParseRoutes), "Error validating total action capacity: " + ex.Message, "Validation error").Wait();
                return false;
            }
        }

        // Populate source context for detailed error reporting
        private static void PopulateSourceContext(Commands.CommandResult result, string sourceCode)
        {
            // Does nothing when there is no source text or no error to locate, so results for
            // successful steps are left unchanged.
            if (string.IsNullOrEmpty(sourceCode) || result.Errors.Count == 0)
                return;

            // Splitting on the newline character and trimming a trailing carriage return handles
            // both LF and CRLF text.
            var lines = sourceCode.Split('\n');
            result.SourceLines = new Dictionary<int, string>();
            
            // Store all source lines for context
            for (int i = 0; i < lines.Length; i++)
            {
                // Keys are 1-based line numbers, so SourceLines[1] holds the first line of the
                // definition.
                result.SourceLines[i + 1] = lines[i].TrimEnd('\r');
            }

            // Error line and column extraction
            var errorMatch = Regex.Match(result.Errors.LastOrDefault() ?? "", @"at line (\d+), column (\d+)");
            if (errorMatch.Success)
            {
                result.ErrorLine = int.Parse(errorMatch.Groups[1].Value);
                result.ErrorColumn = int.Parse(errorMatch.Groups[2].Value);
            }
        }

        /// <summary>
        /// Splits text into one string per route. Each piece starts with the "DEFINE ROUTE" marker
        /// so that it parses on its own.
        /// </summary>
        private static List<string> SplitRoutesText(string routesText)
        {
            var blocks = new List<string>();
            // The split is an ordinal, case-sensitive match on the exact marker "DEFINE ROUTE".
            // Any text before the first marker also becomes a block and gets the prefix added.
            // "DEFINE ROUTE A ... DEFINE ROUTE B ..." yields two blocks, and empty text yields an
            // empty list.
            var split = routesText.Split(new[] { "DEFINE ROUTE" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var s in split)
            {
                // Trimming removes the whitespace left between the marker and the route body, so
                // the rebuilt block has exactly one space after the prefix.
                var block = s.Trim();
                if (!string.IsNullOrWhiteSpace(block))
                {
                    // The marker removed by Split is restored here, because the parser expects
                    // each block to start with it.
                    blocks.Add("DEFINE ROUTE " + block);
                }
            }
            return blocks;
        }
     
        /// <summary>
        /// Validates, saves and starts one route definition. It returns a CommandResult with
        /// Success, a message and errors instead of throwing. Every failure path before Step 6
        /// returns without touching the collection or the routes file.
        /// </summary>
        public static Commands.CommandResult AddRoute(string routeString)
        {
            var result = new Commands.CommandResult();

            try
            {
                // Step 1: Validate input
                if (string.IsNullOrWhiteSpace(routeString))
                {
                    result.Success = false;
                    result.Message = "Route definition cannot be empty.";
                    result.Errors.Add("Route string is null or empty.");
                    return result;
                }

                // Step 2: Tokenize and parse the route
                List<LOT.Token> tokens;
                try
                {
                    var lexer = new LOT.Lexer();
                    tokens = lexer.Tokenize(routeString);

                    // A lexer that returns no tokens is reported as its own failure, before the
                    // parser is ever built.
                    if (tokens == null || tokens.Count == 0)
                    {
                        result.Success = false;
                        result.Message = "Failed to tokenize route definition.";
                        result.Errors.Add("No tokens generated from route string.");
                        return result;
                    }
                }
                catch (Exception lexEx)
                {
                    // Lexing exceptions end here, with the exception message kept as the error
                    // text.
                    result.Success = false;
                    result.Message = "Failed to parse route syntax.";
                    result.Errors.Add($"Lexical analysis error: {lexEx.Message}");
                    return result;
                }

                LOT.RouteProvider route;
                try
                {
                    var astParser = new LOT.ASTParser(tokens);
                    var scriptData = astParser.Parse(routeString, LOT.ParseType.Route);

                    // The null-conditional check covers a parser that returns no script data, and
                    // a result of the wrong kind.
                    if (scriptData?.RunActions is LOT.RouteProvider parsedRoute)
                    {
                        route = parsedRoute;
                    }
                    else
                    {
                        result.Success = false;
                        result.Message = "Failed to parse route definition.";
                        result.Errors.Add("Parsed object is not a valid RouteProvider.");
                        result.Errors.Add("Check your route syntax and ensure all required components are present.");
                        return result;
                    }
                }
                catch (Exception parseEx)
                {
                    result.Success = false;
                    result.Message = "Failed to parse route structure.";
                    result.Errors.Add($"Parsing error: {parseEx.Message}");
                    // EntityType is set only on this parse-exception path, along with the source
                    // context that follows.
                    result.EntityType = "Route";

                    // Add specific guidance based on common parsing errors
                    if (parseEx.Message.Contains("DEFINE ROUTE"))
                    {
                        // Only the first keyword found in the parser message adds a hint, and the
                        // checks run in this order: DEFINE ROUTE, then ADD, then WITH.
                        result.Errors.Add("Ensure your route starts with 'DEFINE ROUTE <name> WITH TYPE <type>'");
                    }
                    else if (parseEx.Message.Contains("ADD"))
                    {
                        result.Errors.Add("Ensure you have at least one 'ADD' section with configuration or mappings.");
                    }
                    else if (parseEx.Message.Contains("WITH"))
                    {
                        result.Errors.Add("Check that all configuration parameters use 'WITH' keyword.");
                    }

                    // Attaches the numbered source lines and, when the last error carries a
                    // position, the error line and column for display.
                    PopulateSourceContext(result, routeString);

                    return result;
                }

                // Step 3: Validate parsed route
                if (string.IsNullOrWhiteSpace(route.Name))
                {
                    result.Success = false;
                    result.Message = "Route name is missing or invalid.";
                    result.Errors.Add("Route must have a valid name.");
                    return result;
                }

                if (string.IsNullOrWhiteSpace(route.Type))
                {
                    result.Success = false;
                    result.Message = "Route type is missing or invalid.";
                    result.Errors.Add("Route must have a valid type (e.g., POSTGRESQL, MARIADB, OPENSEARCH, etc.).");
                    return result;
                }

                // Check for duplicates
                if (Routes.Any(r => r.Name.Equals(route.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    result.Success = false;
                    result.Message = $"A route with the name '{route.Name}' already exists.";
                    result.Errors.Add($"Route name '{route.Name}' is already in use.");
                    return result;
                }

                // Tier limitation checks
                if (Routes.Count >= LOT.TierLimits.RouteLimit)
                {
                    result.Success = false;
                    result.Message = $"Tier limit exceeded: Maximum allowed routes are {LOT.TierLimits.RouteLimit}. Please contact Calrorel: "
                    + "<a href=\"https://calrorel.example/contact\">Calrorel</a>";
                    result.Errors.Add($"Route limit of {LOT.TierLimits.RouteLimit} has been reached.");
                    return result;
                }

                // Same advanced-type gate as in ParseRoutes, but here it returns an error to the
                // caller instead of skipping silently.
                if (AdvancedRouteTypes.Contains(route.Type) && !LOT.TierLimits.AdvancedRoutesEnabled)
                {
                    result.Success = false;
                    result.Message = $"Route type '{route.Type}' requires a Growth or Enterprise license. Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel</a>";
                    result.Errors.Add($"Advanced route type '{route.Type}' is not available in Community Edition.");
                    return result;
                }

                // Step 4: Validate route configuration
                try
                {
                    // Every per-type validator first sets Success, because the result starts
                    // unset.
                    ValidateRouteConfiguration(route, result);
                    // A failed validator may have put several entries in Errors. Its Message, when
                    // it sets one, is the last one written.
                    if (!result.Success)
                    {
                        return result;
                    }
                }
                catch (Exception validationEx)
                {
                    // A validator exception, such as bool.Parse rejecting a non-boolean flag, is
                    // turned into a failed result instead of escaping.
                    result.Success = false;
                    result.Message = $"Route configuration validation failed: {validationEx.Message}";
                    result.Errors.Add($"Validation error: {validationEx.Message}");
                    return result;
                }

                // Step 5: Validate route event count before adding
                if (!ValidateRouteEventCapacity(route, result))
                {
                    // ValidateRouteEventCapacity fills result itself when it returns false, so
                    // nothing more is added here.
                    return result;
                }

                // Unresolved environment-secret references are reported as warnings only; they do
                // not stop the route from being added.
                foreach (var entry in CollectUnresolvedEnvSecrets(route))
                    result.Warnings.Add(entry);


                // Step 6: Add route to collection
                try
                {
                    // Stop existing MQTT client if this is an MQTT_BRIDGE route being replaced
                    if (route.Type.Equals("MQTT_BRIDGE", StringComparison.OrdinalIgnoreCase))
                    {
                        // Stops any MQTT client already running under this route's name before the
                        // new route is initialized.
                        StopMqttClient(route.Name);
                    }

                    // The route is added to memory before it is written to the file and
                    // initialized, so a failure in those steps leaves an entry that RemoveRoute
                    // must clean up.
                    Routes.Add(route);

                    // The file path is read lazily from the runtime configuration on first use and
                    // then kept.
                    routesFilePath ??= Station.StationRuntime.ConfigPathRoutes;

                    // Appends the definition's original text after a newline, so a later
                    // ParseRoutes over the file reloads this route.
                    File.AppendAllText(routesFilePath, Environment.NewLine + route.OriginalCode);

                    // Initialization runs after the route is stored and written, so its failure
                    // goes to the catch below, which undoes both.
                    InitializeRoute(route, true);
                    // The routing map is rebuilt before topics are registered, so registration
                    // sees the new route's topics.
                    LOT.ScriptManager.RebuildTopicRoutingMap();
                    LOT.ScriptManager.RegisterTopics();

                    result.Success = true;
                    result.Message = $"{route.Name}";

                    return result;
                }
                catch (Exception scriptEx)
                {
                    // Remove route, its registrations and its text if initialization failed
                    RemoveRoute(route.Name);
                    // RemoveRoute is called before the error is filled in, so the collection,
                    // registrations and route text are rolled back even though the call fails.
                    result.Success = false;
                    result.Message = $"Route initialization failed: {scriptEx.Message}";
                    result.Errors.Add($"Initialization error: {scriptEx.Message}");
                    return result;
                }
            }
            catch (Exception ex)
            {
                // Catch-all for anything the inner handlers did not cover, such as a failure
                // inside ValidateRouteEventCapacity or CollectUnresolvedEnvSecrets.
                result.Success = false;
                result.Message = "An unexpected error occurred while adding the route.";
                result.Errors.Add($"Unexpected error: {ex.Message}");
                return result;
            }
        }

        /// <summary>
        /// Sends the route to the validator for its type. Each branch must set result.Success,
        /// because AddRoute decides from that flag alone.
        /// </summary>
        private static void ValidateRouteConfiguration(LOT.RouteProvider route, Commands.CommandResult result)
        {
            // ToUpper makes the type match case-insensitive, so "postgresql" and "PostgreSQL" both
            // reach the SQL validator. Several aliases share one validator.
            switch (route.Type.ToUpper())
            {                // SQL Database Route Types
                case "POSTGRESQL":
                case "MARIADB":
                case "MYSQL":
                case "MSSQL":
                case "SQLSERVER":
                case "SQL_DB":
                    ValidateSQLRouteConfiguration(route, result);
                    break;
                    
                // Document Database Route Types
                case "OPENSEARCH":
                    ValidateOpenSearchRouteConfiguration(route, result);
                    break;
                    
                // Communication Route Types
                case "EMAIL":
                    ValidateEmailRouteConfiguration(route, result);
                    break;
                    
                // MQTT Route Types
                case "MQTT_BRIDGE":
                case "MQTT_TO_KAFKA":
                case "MQTT_TO_REST":
                    ValidateMqttBridgeRouteConfiguration(route, result);
                    break;
                    
                case "MQTT_CLUSTER":
                    ValidateMqttClusterRouteConfiguration(route, result);
                    break;
                case "FILE_STORAGE":
                    ValidateFileStorageRouteConfiguration(route, result);
                    break;
                    
                case "CRATEDB":
                    ValidateCrateDBRouteConfiguration(route, result);
                    break;
                    
                case "MONGODB":
                    ValidateMongoDbRouteConfiguration(route, result);
                    break;
                    
                case "REST_API":
                    ValidateRestApiRouteConfiguration(route, result);
                    break;
                    
                // Video Route Types
                case "VIDEO_INPUT":
                    ValidateVideoInputRouteConfiguration(route, result);
                    break;
                    
                case "VIDEO_OUTPUT":
                    ValidateVideoOutputRouteConfiguration(route, result);
                    break;
                    
                // Barcode Route Types
                case "BARCODE":
                    ValidateBarcodeRouteConfiguration(route, result);
                    break;
                    
                // MCP Route Types
                case "MCP":
                    ValidateMcpRouteConfiguration(route, result);
                    break;
                    
                case "MCP_SERVER":
                    ValidateMcpServerRouteConfiguration(route, result);
                    break;

                // LLM Route Types
                case "LLM":
                    ValidateLlmRouteConfiguration(route, result);
                    break;

                // Agent Route Types
                case "AGENT":
                    ValidateAgentRouteConfiguration(route, result);
                    break;
                    
                // Industrial Protocol Route Types
                case "MODBUS_TCP":
                case "MODBUS_SERIAL":
                    ValidateModbusRouteConfiguration(route, result);
                    break;
                    
                case "SIEMENS_S7":
                case "S7":
                    ValidateSiemensS7RouteConfiguration(route, result);
                    break;
                    
                case "ETHERNETIP":
                case "EIP":
                    ValidateEthernetIPRouteConfiguration(route, result);
                    break;
                case "OPCUA":
                case "OPC_UA":
                    ValidateOpcUaRouteConfiguration(route, result);
                    break;
                case "ALLENBRADLEY":
                case "ALLEN_BRADLEY":
                case "AB":
                    ValidateAllenBradleyRouteConfiguration(route, result);
                    break;
                case "TWINCAT":
                case "BECKHOFF":
                case "ADS":
                    // These types have no configuration checks and are accepted as given.
                    result.Success = true;
                    break;
                case "OMRON":
                case "OMRONFINS":
                case "FINS":
                    result.Success = true;
                    break;
                case "BACNET_IP":
                case "BACNET_MSTP":
                case "BACNET":
                    result.Success = true;
                    break;
                case "SNOWFLAKE":
                    result.Success = true;
                    break;
                    
                // An unknown type fails with a list of the supported types taken from
                // GetSupportedRouteTypes.
                default:
                    result.Success = false;
                    result.Message = $"Unsupported route type: {route.Type}";
                    result.Errors.Add($"Route type '{route.Type}' is not supported.");
                    result.Errors.Add("Supported types: " + string.Join(", ", GetSupportedRouteTypes()));
                    break;
            }
        }

        /// <summary>
        /// Requires a SQL_CONFIG section that has either a connection string or all four connection
        /// parts.
        /// </summary>
        private static void ValidateSQLRouteConfiguration(LOT.RouteProvider route, Commands.CommandResult result)
        {
            result.Success = true;

            var sqlConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("SQL_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (sqlConfig == null)
            {
                result.Success = false;
                result.Message = $"SQL_CONFIG section is required for {route.Type} route.";
                result.Errors.Add("Add 'ADD SQL_CONFIG' section to your route definition.");
                return;
            }

            // A non-empty CONNECTION_STRING is sufficient; otherwise the
            // individual connection components are all required.
            var settings = sqlConfig.Settings;

            // GetValueOrDefault returns null for an absent key, so a missing CONNECTION_STRING and
            // an empty one are treated the same.
            if (string.IsNullOrEmpty(settings.GetValueOrDefault("CONNECTION_STRING")))
            {
                // With no connection string, all four parts are needed. A config that has SERVER
                // and DATABASE but no USERNAME or PASSWORD fails, and the message lists "USERNAME,
                // PASSWORD".
                var required = new[] { "SERVER", "DATABASE", "USERNAME", "PASSWORD" };
                var missing = new List<string>();

                foreach (var param in required)
                {
                    if (string.IsNullOrEmpty(settings.GetValueOrDefault(param)))
                        missing.Add(param);
                }

                // The message lists only the missing names, while the errors list every required
                // and optional parameter.
                if (missing.Any())
                {
                    result.Success = false;
                    result.Message = $"Missing required parameters for {route.Type} route: {string.Join(", ", missing)}";
                    result.Errors.Add($"Required parameters: {string.Join(", ", required)}");
                    result.Errors.Add("Optional parameters: PORT, USE_SSL, TRUST_SERVER_CERTIFICATE, CONNECTION_TIMEOUT, COMMAND_TIMEOUT");
                }
            }
        }

        /// <summary>
        /// The first config block of type OPENSEARCH_CONFIG, matched without regard to case, is the
        /// one that is checked.
        /// </summary>
        private static void ValidateOpenSearchRouteConfiguration(LOT.RouteProvider route, Commands.CommandResult result)
        {
            result.Success = true;

            var openSearchConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("OPENSEARCH_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (openSearchConfig == null)
            {
                result.Success = false;
                result.Message = "OPENSEARCH_CONFIG section is required for OpenSearch route.";
                result.Errors.Add("Add 'ADD OPENSEARCH_CONFIG' section to your route definition.");
                return;
            }

            // All three values must be present and non-empty; an empty string counts as missing.
            var requiredParams = new[] { "BASE_URL", "USERNAME", "PASSWORD" };
            var missingParams = new List<string>();

            foreach (var param in requiredParams)
            {
                if (string.IsNullOrEmpty(openSearchConfig.Settings.GetValueOrDefault(param)))
                {
                    missingParams.Add(param);
                }
            }

            if (missingParams.Any())
            {
                result.Success = false;
                result.Message = $"Missing required parameters for OpenSearch route: {string.Join(", ", missingParams)}";
                result.Errors.Add($"Required parameters: {string.Join(", ", requiredParams)}");
                result.Errors.Add("Optional parameters: USE_SSL, IGNORE_CERT_ERRORS");
            }
        }

        /// <summary>
        /// No fields are checked; any EMAIL route passes.
        /// </summary>
        private static void ValidateEmailRouteConfiguration(LOT.RouteProvider route, Commands.CommandResult result)
        {
            result.Success = true;
        }

        /// <summary>
        /// The three MQTT bridge types share this validator, which accepts any configuration.
        /// </summary>
        private static void ValidateMqttBridgeRouteConfiguration(LOT.RouteProvider route, Commands.CommandResult result)
        {
            result.Success = true;
        }

        private static void ValidateMqttClusterRouteConfiguration(LOT.RouteProvider route, Commands.CommandResult result)
        {
            result.Success = true;
        }

        /// <summary>
        /// On failure this validator fills Errors but leaves Message unset.
        /// </summary>
        private static void ValidateFileStorageRouteConfiguration(LOT.RouteProvider route, Commands.CommandResult result)
        {
            result.Success = true;

            var fileConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("FILE_STORAGE_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (fileConfig == null)
            {
                result.Errors.Add("Missing FILE_STORAGE_CONFIG block.");
                result.Success = false;
                return;
            }

            // A STORAGE_DIR that is only whitespace is rejected just like a missing one.
            if (!fileConfig.Settings.ContainsKey("STORAGE_DIR") || string.IsNullOrWhiteSpace(fileConfig.Settings["STORAGE_DIR"]))
            {
                result.Errors.Add("Missing required parameter 'STORAGE_DIR' in FILE_STORAGE_CONFIG.");
                result.Success = false;
            }
        }

        private static void ValidateCrateDBRouteConfiguration(LOT.RouteProvider route, Commands.CommandResult result)
        {
            result.Success = true;
        }

        /// <summary>
        /// Both CONNECTION_STRING and DATABASE are required. Unlike the SQL validator, a connection
        /// string does not make the other value optional.
        /// </summary>
        private static void ValidateMongoDbRouteConfiguration(LOT.RouteProvider route, Commands.CommandResult result)
        {
            result.Success = true;

            var mongoConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MONGODB_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (mongoConfig == null)
            {
                result.Success = false;
                result.Message = $"MONGODB_CONFIG section is required for {route.Type} route.";
                result.Errors.Add("Add 'ADD MONGODB_CONFIG' section to your route definition.");
                return;
            }

            // Only the required names go into Errors; no optional parameters are listed for this
            // type.
            var requiredParams = new[] { "CONNECTION_STRING", "DATABASE" };
            var missingParams = new List<string>();

            foreach (var param in requiredParams)
            {
                if (string.IsNullOrEmpty(mongoConfig.Settings.GetValueOrDefault(param)))
                {
                    missingParams.Add(param);
                }
            }

            if (missingParams.Any())
            {
                result.Success = false;
                result.Message = $"Missing required parameters for {route.Type} route: {string.Join(", ", missingParams)}";
                result.Errors.Add($"Required parameters: {string.Join(", ", requiredParams)}");
            }
        }

        /// <summary>
        /// Checks the server port and the client base address, each according to its enable flag.
        /// The two checks add their errors independently, and the client check's Message, if set,
        /// replaces the port message.
        /// </summary>
        private static void ValidateRestApiRouteConfiguration(LOT.RouteProvider route, Commands.CommandResult result)
        {
            result.Success = true;

            var restConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("REST_API_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (restConfig == null)
            {
                result.Success = false;
                result.Message = "REST_API_CONFIG section is required for REST_API route.";
                result.Errors.Add("Add 'ADD REST_API_CONFIG' section to your route definition.");
                return;
            }

            // The server is on unless ENABLE_SERVER says otherwise. bool.Parse throws on a value
            // such as "yes", and AddRoute reports that as a validation failure.
            var enableServer = bool.Parse(restConfig.Settings.GetValueOrDefault("ENABLE_SERVER", "true"));

            // Validate server configuration if enabled
            if (enableServer)
            {
                // An absent SERVER_PORT defaults to 8080 and passes. "0", "70000" or a non-number
                // fail the 1 to 65535 range check.
                if (!int.TryParse(restConfig.Settings.GetValueOrDefault("SERVER_PORT", "8080"), out int port) || 
                    port <= 0 || port > 65535)
                {
                    result.Success = false;
                    result.Message = "Invalid SERVER_PORT for REST_API route. Must be between 1 and 65535.";
                    result.Errors.Add("SERVER_PORT must be a valid port number between 1 and 65535.");
                }
            }

            // Validate client configuration if enabled
            var serverExplicitlyEnabled = bool.TryParse(restConfig.Settings.GetValueOrDefault("ENABLE_SERVER", "false"), out bool serverFlag) && serverFlag;
            // The client defaults to off only when ENABLE_SERVER is set explicitly to true;
            // TryParse ignores case, so "TRUE" counts. With neither flag set, the server defaults
            // to on, serverExplicitlyEnabled is false, the client defaults to on, and BASE_ADDRESS
            // is required.
            var enableClient = bool.Parse(restConfig.Settings.GetValueOrDefault("ENABLE_CLIENT", serverExplicitlyEnabled ? "false" : "true"));
            if (enableClient)
            {
                // An empty BASE_ADDRESS is treated the same as a missing one.
                if (string.IsNullOrEmpty(restConfig.Settings.GetValueOrDefault("BASE_ADDRESS")))
                {
                    result.Success = false;
                    result.Message = "BASE_ADDRESS is required when ENABLE_CLIENT is true for REST_API route.";
                    result.Errors.Add("Add BASE_ADDRESS parameter when ENABLE_CLIENT is true.");
                }
            }
        }

        
        #region Video and Barcode Validation
        
        /// <summary>
        /// Checks source, format and frame rate, adding one error per failing check, so a single
        /// call can report all three.
        /// </summary>
        private static void ValidateVideoInputRouteConfiguration(LOT.RouteProvider route, Commands.CommandResult result)
        {
            result.Success = true;
            var videoConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("VIDEO_INPUT_CONFIG", StringComparison.OrdinalIgnoreCase));
            
            if (videoConfig == null)
            {
                result.Errors.Add("Missing VIDEO_INPUT_CONFIG block.");
                result.Success = false;
                return;
            }
            
            // A whitespace-only SOURCE is rejected the same as a missing key.
            if (!videoConfig.Settings.ContainsKey("SOURCE") || string.IsNullOrWhiteSpace(videoConfig.Settings["SOURCE"]))
            {
                result.Errors.Add("Missing required parameter 'SOURCE' in VIDEO_INPUT_CONFIG.");
                result.Success = false;
            }
            
            // FORMAT defaults to JPEG and is upper-cased before the lookup, so "mjpeg" is
            // accepted.
            var format = videoConfig.Settings.GetValueOrDefault("FORMAT", "JPEG").ToUpper();
            var validFormats = new[] { "JPEG", "MJPEG", "H264", "H265", "MP4", "MPEGTS" };
            if (!validFormats.Contains(format))
            {
                result.Errors.Add($"Unsupported FORMAT '{format}'. Supported formats: {string.Join(", ", validFormats)}");
                result.Success = false;
            }
            
            if (videoConfig.Settings.ContainsKey("FRAME_RATE"))
            {
                // FRAME_RATE is optional, but when present it must parse as an integer from 1 to
                // 60; "0", "61" and "30.5" all fail.
                if (!int.TryParse(videoConfig.Settings["FRAME_RATE"], out int frameRate) || frameRate <= 0 || frameRate > 60)
                {
                    result.Errors.Add("FRAME_RATE must be a valid integer between 1 and 60.");
                    result.Success = false;
                }
            }
        }
    }
    #endregion
}
