/*
 * Turns the registered routes into function-tool definitions for the LLM and runs the
 * human-in-the-loop exchanges behind them. GetRouteTools builds trigger, query and store tools per
 * route, taking their text from GenerateRouteDescription and BuildEventDescription.
 * ResolveEventByIntent asks the LLM a second time to map a free-text intent onto one of a route's
 * events. ExecuteAskUser and ExecuteToolWithConfirmation follow one pattern: register a
 * TaskCompletionSource with AgentReplyRouter under a per-request reply topic, publish an envelope,
 * await the reply or a timeout, then unregister in a finally. Per-session history lives in
 * _conversationHistories, keeps only user and assistant text, and is pruned by message count or by
 * estimated tokens.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TalroTix.Helpers;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;

namespace TalroTix.Routes.AI;

public partial class AgentRoute
{
    // ================================================================
    //  ROUTE INTEGRATION — auto-discover routes, expose as tools
    // ================================================================

    /// <summary>Builds a descriptive name for a route from its settings.</summary>
    internal static string GenerateRouteDescription(RouteProvider rp)
    {
        // GetRouteTools passes the result of a FirstOrDefault lookup here, which is null when a
        // registered route has no RouteProvider with a matching name, so null gives a fixed text
        // instead of failing.
        if (rp == null) return "unknown route";

        // Upper-casing makes the type match case-insensitive; a null Type becomes "" and falls to
        // the default arm, giving " route".
        string type = (rp.Type ?? "").ToUpperInvariant();

        // Each arm fills missing settings with "?" or the protocol's usual port, so a PostgreSQL
        // route with only DATABASE=plant reads "PostgreSQL database 'plant' at ?:5432". For
        // REST_API, BASE_ADDRESS wins over BASE_URL; with neither, a SERVER_PORT turns it into a
        // server description, otherwise the plain "REST API route" is used.
        return type switch
        {
            "POSTGRESQL" => $"PostgreSQL database '{GetSetting(rp, "DATABASE", "?")}' at {GetSetting(rp, "SERVER", "?")}:{GetSetting(rp, "PORT", "5432")}",
            "MYSQL" or "MARIADB" => $"MySQL/MariaDB database '{GetSetting(rp, "DATABASE", "?")}' at {GetSetting(rp, "SERVER", "?")}:{GetSetting(rp, "PORT", "3306")}",
            "MSSQL" or "SQLSERVER" or "SQL_DB" => $"SQL Server database '{GetSetting(rp, "DATABASE", "?")}' at {GetSetting(rp, "SERVER", "?")}:{GetSetting(rp, "PORT", "1433")}",
            "MONGODB" => $"MongoDB database '{GetSetting(rp, "DATABASE", "?")}'",
            "OPENSEARCH" => $"OpenSearch at {GetSetting(rp, "BASE_URL", "?")}",
            "CRATEDB" => $"CrateDB database '{GetSetting(rp, "DATABASE", "?")}' at {GetSetting(rp, "HOST", "?")}:{GetSetting(rp, "PORT", "5432")}",
            "FILE_STORAGE" => $"File storage in '{GetSetting(rp, "STORAGE_DIR", "?")}' ({GetSetting(rp, "FORMAT", "JSON")} format)",

            "MODBUS_TCP" => $"Modbus TCP device at {GetSetting(rp, "IP", "?")}:{GetSetting(rp, "PORT", "502")} slave {GetSetting(rp, "SLAVE_ID", "1")}",
            "MODBUS_SERIAL" => $"Modbus Serial on {GetSetting(rp, "COM_PORT", "?")} slave {GetSetting(rp, "SLAVE_ID", "1")}",
            "SIEMENS_S7" or "S7" => $"Siemens S7 ({GetSetting(rp, "CPU_TYPE", "?")}) at {GetSetting(rp, "IP", "?")}",
            "ETHERNETIP" or "EIP" => $"EtherNet/IP device at {GetSetting(rp, "IP", "?")}:{GetSetting(rp, "PORT", "44818")}",
            "OPCUA" or "OPC_UA" => $"OPC UA server at {GetSetting(rp, "ENDPOINT_URL", "?")}",
            "TWINCAT" or "ADS" or "BECKHOFF" => $"Beckhoff ADS/TwinCAT device at {GetSetting(rp, "AMS_NET_ID", "?")}",
            "OMRON" or "OMRONFINS" or "FINS" => $"Omron FINS device at {GetSetting(rp, "IP", "?")}",
            "ALLENBRADLEY" or "ALLEN_BRADLEY" or "AB" => $"Allen Bradley PLC at {GetSetting(rp, "IP", "?")}",

            "REST_API" => GetSetting(rp, "BASE_ADDRESS", GetSetting(rp, "BASE_URL", "")) is var baseUrl && !string.IsNullOrEmpty(baseUrl)
                ? $"REST API client for {baseUrl}"
                : GetSetting(rp, "SERVER_PORT", "") is var port && !string.IsNullOrEmpty(port)
                    ? $"REST API server on port {port}" : "REST API route",
            "EMAIL" => $"Email via SMTP {GetSetting(rp, "HOST", "?")}:{GetSetting(rp, "PORT", "587")}",
            "MQTT_BRIDGE" => $"MQTT bridge",
            "MQTT_CLUSTER" => $"MQTT cluster",

            "BARCODE" => $"Barcode scanner",
            "VIDEO_INPUT" => $"Video input source",
            "VIDEO_OUTPUT" => $"Video output stream",
            _ => $"{type} route"
        };
    }

    /// <summary>Helper to read a setting from a route's Configs by key name.</summary>
    private static string GetSetting(RouteProvider rp, string key, string fallback = "")
    {
        // A null route or null Configs yields the fallback, so callers can pass an unmatched
        // (null) RouteProvider straight in.
        if (rp?.Configs == null) return fallback;
        // Configs entries are searched in order and the first one holding a non-empty value for
        // the key wins; an empty string counts as absent, so a later entry or the fallback is used
        // instead.
        foreach (var setting in rp.Configs)
        {
            if (setting.Settings != null && setting.Settings.TryGetValue(key, out string val) && !string.IsNullOrEmpty(val))
                return val;
        }
        return fallback;
    }

    /// <summary>Builds a human-readable description from an event's metadata.</summary>
    private static string BuildEventDescription(string routeName, string routeDesc, DatabaseEvent dbEvent)
    {
        // Parts are appended in a fixed order, each optional one led by ". ", e.g. "Trigger event
        // 'X' on <route description>. Executes: <query>. HTTP GET <endpoint>".
        var sb = new StringBuilder();
        sb.Append($"Trigger event '{dbEvent.Name}' on {routeDesc}");

        // The schedule text appears only for scheduled events that actually have a schedule
        // string.
        if (dbEvent.Type == EventType.Scheduled && !string.IsNullOrEmpty(dbEvent.Schedule))
            sb.Append($" (scheduled every {dbEvent.Schedule})");

        // The full query text goes into the tool description, unlike the 120-character preview
        // used in ResolveEventByIntent's catalog.
        if (!string.IsNullOrEmpty(dbEvent.Query))
            sb.Append($". Executes: {dbEvent.Query}");

        // Add method/endpoint info for REST API events
        if (dbEvent.Parameters != null && dbEvent.Parameters.TryGetValue("METHOD", out string method) && !string.IsNullOrEmpty(method))
        {
            // A METHOD without an ENDPOINT parameter still yields "HTTP <method> " with an empty
            // endpoint.
            string endpoint = dbEvent.Parameters.TryGetValue("ENDPOINT", out string ep) ? ep : "";
            sb.Append($". HTTP {method} {endpoint}");
        }

        // Only events with a DestinationTopic get the note naming the MQTT topic.
        if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
            sb.Append($". Results returned directly (also published to MQTT topic '{dbEvent.DestinationTopic}')");

        return sb.ToString();
    }

    /// <summary>
    /// Uses the LLM to resolve a user's intent to a specific event name.
    /// Sends the intent + list of available events, and asks the LLM to pick the best match.
    /// </summary>
    private async Task<string> ResolveEventByIntent(string routeName, string intent, List<DatabaseEvent> events, string sessionId)
    {
        // Any exception, including one from the LLM call, is logged as a warning and turned into a
        // null return, so callers handle a single "no event found" result.
        try
        {
            // Posts a progress update to the session before the LLM round trip.
            PublishStreamUpdate("resolving", $"Finding the right event for: \"{intent}\" on {routeName}", sessionId);

            // Build a compact event catalog for the LLM
            var catalog = new StringBuilder();
            // One line per event: name, optional poll schedule, a query preview and an optional
            // destination topic, e.g. "- EventName (polls every S): SELECT ... -> topic".
            foreach (var evt in events)
            {
                catalog.Append($"- {evt.Name}");
                if (evt.Type == EventType.Scheduled && !string.IsNullOrEmpty(evt.Schedule))
                    catalog.Append($" (polls every {evt.Schedule})");
                if (!string.IsNullOrEmpty(evt.Query))
                {
                    // Queries longer than 120 characters are cut to their first 120 plus "...",
                    // which keeps the prompt compact when events carry long SQL.
                    string queryPreview = evt.Query.Length > 120 ? evt.Query.Substring(0, 120) + "..." : evt.Query;
                    catalog.Append($": {queryPreview}");
                }
                if (!string.IsNullOrEmpty(evt.DestinationTopic))
                    catalog.Append($" -> {evt.DestinationTopic}");
                catalog.AppendLine();
            }

            // Ask the LLM to match the intent
            var resolveMessages = new List<object>
            {
                new { role = "system", content = $"You are an event matcher. Given a user intent and a list of available events on route '{routeName}', respond with ONLY the exact event name that best matches. No explanation, no punctuation, just the event name." },
                new { role = "user", content = $"Intent: \"{intent}\"\n\nAvailable events:\n{catalog}\nWhich event name matches this intent? Reply with just the name." }
            };

            // No tools — simple single-turn
            var result = await CallLlmWithTools(resolveMessages, new List<object>());
            // The reply is trimmed of whitespace and then of quotes, apostrophes, periods, spaces
            // and newlines, so an answer of "ReadAlarms." in quotes becomes ReadAlarms before
            // matching.
            string resolved = ExtractFinalAnswer(result).Trim();

            // Clean up common LLM artifacts
            resolved = resolved.Trim('"', '\'', '.', ' ', '\n', '\r');

            // Verify the resolved name actually exists
            var match = events.FirstOrDefault(e =>
                e.Name.Equals(resolved, StringComparison.OrdinalIgnoreCase));

            // An exact case-insensitive name match is tried first; if several names differ only in
            // case, the first in list order wins.
            if (match != null)
            {
                PublishStreamUpdate("resolved", $"Matched to event: {match.Name}", sessionId);
                // Only the exact-match path publishes a "resolved" stream update; the
                // partial-match path below only logs.
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    "AgentRoute", "ResolveEventByIntent",
                    $"Resolved intent '{intent}' to event '{match.Name}' on route '{routeName}'");
                // The event's own Name is returned rather than the LLM's spelling, so casing
                // matches the registered event.
                return match.Name;
            }

            // Fuzzy fallback: check if LLM returned something close
            match = string.IsNullOrWhiteSpace(resolved) ? null : events.FirstOrDefault(e =>
                e.Name.Contains(resolved, StringComparison.OrdinalIgnoreCase) ||
                resolved.Contains(e.Name, StringComparison.OrdinalIgnoreCase));

            // The fuzzy check runs only on a non-blank answer, because an empty string is
            // contained in every name and would match the first event. Containment works both
            // ways: the answer "Alarms" matches an event "ReadAlarms", and "ReadAlarmsNow" matches
            // "ReadAlarms". The first event in list order that fits is chosen.
            if (match != null)
            {
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    "AgentRoute", "ResolveEventByIntent",
                    $"Partial match: intent '{intent}' -> event '{match.Name}' on route '{routeName}'");
                return match.Name;
            }

            // Neither check matched; the cleaned answer is logged to show what the model actually
            // returned.
            await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                "AgentRoute", "ResolveEventByIntent",
                $"Could not resolve intent '{intent}' to any event on route '{routeName}'. LLM returned: '{resolved}'");
            // Null tells the caller that no event could be chosen.
            return null;
        }
        catch (Exception ex)
        {
            await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                "AgentRoute", "ResolveEventByIntent",
                $"Error resolving event intent: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Build tool definitions from all registered routes.
    /// Each route becomes one or more tools the LLM can call.
    /// </summary>
    private List<object> GetRouteTools(string sessionId)
    {
        // Tools are collected here as discovery proceeds; if it throws partway, the catch below
        // keeps whatever was already added.
        var tools = new List<object>();
        // In insight mode only query tools are offered: trigger tools are skipped inside the first
        // loop and the whole store section is skipped.
        bool insightMode = IsInsightMode(sessionId);

        try
        {
            // 1. Per-event tools for ALL routes (IEventBasedRoute)
            var allRoutes = RouteEventController.GetRegisteredRoutes();
            // "expanded" in any case gives one tool per event; any other value gives one
            // intent-driven tool per route.
            bool fullMode = _config.ToolMode.Equals("expanded", StringComparison.OrdinalIgnoreCase);

            foreach (var kvp in allRoutes)
            {
                string routeName = kvp.Key;
                var route = kvp.Value;
                // A registered name equal to this route's Name is skipped, so the agent never
                // lists itself as a tool here.
                if (routeName == Name) continue;

                // rp stays null when no provider matches by name; GenerateRouteDescription then
                // returns "unknown route", and the exclusion check below does not apply.
                var rp = RouteHandler.Routes.FirstOrDefault(r =>
                    r.Name != null && r.Name.Equals(routeName, StringComparison.OrdinalIgnoreCase));

                // Routes whose Type is in ExcludedRouteTypes get no trigger tools; the check needs
                // a known provider with a Type.
                if (rp != null && rp.Type != null && ExcludedRouteTypes.Contains(rp.Type))
                    continue;

                string routeDesc = GenerateRouteDescription(rp);
                // Events are materialised once so they can be counted, joined and iterated without
                // calling GetEvents again.
                var events = route.GetEvents().ToList();

                // A route without events has nothing to trigger and is left out.
                if (events.Count == 0) continue;

                // This check comes after the event lookup, so in insight mode every route is still
                // visited and GetEvents is still called, but no trigger tool is added.
                if (insightMode) continue;

                if (fullMode)
                {
                    // Expanded mode: individual tool per event
                    foreach (var dbEvent in events)
                    {
                        // Tool names take the form "<route>.trigger_<event>", so route Plant with
                        // event ReadAlarms gives "Plant.trigger_ReadAlarms". The payload is
                        // optional, as the required list is empty.
                        string toolDesc = BuildEventDescription(routeName, routeDesc, dbEvent);
                        tools.Add(new
                        {
                            type = "function",
                            function = new
                            {
                                name = $"{routeName}.trigger_{dbEvent.Name}",
                                description = toolDesc,
                                parameters = new
                                {
                                    type = "object",
                                    properties = new Dictionary<string, object>
                                    {
                                        ["payload"] = new
                                        {
                                            type = "string",
                                            description = "Optional payload for the event."
                                        }
                                    },
                                    required = new string[] { }
                                }
                            }
                        });
                    }
                }
                else
                {
                    // Default mode: one tool per route, LLM resolves intent to event
                    string eventNames = string.Join(", ", events.Select(e => e.Name));

                    // The single "<route>.trigger" tool lists every event name in its description
                    // and requires an intent, the free text that ResolveEventByIntent is built to
                    // map to one event.
                    tools.Add(new
                    {
                        type = "function",
                        function = new
                        {
                            name = $"{routeName}.trigger",
                            description = $"Get data from or trigger an action on {routeDesc}. " +
                                          $"Describe what you need and the system will find the right event. " +
                                          $"Available events: {eventNames}.",
                            parameters = new
                            {
                                type = "object",
                                properties = new Dictionary<string, object>
                                {
                                    ["intent"] = new
                                    {
                                        type = "string",
                                        description = "Describe what data you need or what action to perform (e.g. 'get all machines', 'show active alarms', 'list production orders')."
                                    },
                                    ["payload"] = new
                                    {
                                        type = "string",
                                        description = "Optional payload for the event."
                                    }
                                },
                                required = new[] { "intent" }
                            }
                        }
                    });
                }
            }

            // 2. Generic query tool for ALL queryable routes
            foreach (var kvp in RouteHandler._queryableRoutes)
            {
                // Query tools come from RouteHandler._queryableRoutes, independently of events, so
                // one route can get both trigger and query tools.
                string routeName = kvp.Key;
                if (routeName == Name) continue;

                var rp = RouteHandler.Routes.FirstOrDefault(r =>
                    r.Name != null && r.Name.Equals(routeName, StringComparison.OrdinalIgnoreCase));

                // The same exclusion rule as the trigger section applies to query tools.
                if (rp != null && rp.Type != null && ExcludedRouteTypes.Contains(rp.Type))
                    continue;

                string routeDesc = GenerateRouteDescription(rp);

                // Each queryable route gets "<route>.query" with a required table name and an
                // optional WHERE string.
                tools.Add(new
                {
                    type = "function",
                    function = new
                    {
                        name = $"{routeName}.query",
                        description = $"Query data from {routeDesc}. Returns data from the specified table with optional WHERE filtering.",
                        parameters = new
                        {
                            type = "object",
                            properties = new Dictionary<string, object>
                            {
                                ["table"] = new
                                {
                                    type = "string",
                                    description = "Table or collection name to query."
                                },
                                ["where"] = new
                                {
                                    type = "string",
                                    description = "Optional WHERE clause (e.g. \"status = 'active'\")."
                                }
                            },
                            required = new[] { "table" }
                        }
                    }
                });
            }

            // 3. Generic store tool for ALL storable routes
            if (!insightMode)
            {
                // Store tools are built only outside insight mode and require both a table and a
                // JSON payload string.
                foreach (var kvp in RouteHandler._storableRoutes)
                {
                    string routeName = kvp.Key;
                    if (routeName == Name) continue;

                    // Skip agents, MCP clients and Ollama routes
                    if (kvp.Value is McpClientRoute || kvp.Value is AgentRoute || kvp.Value is OllamaRoute)
                        continue;

                    // In this section only the route-class check above filters entries;
                    // ExcludedRouteTypes is not consulted here.
                    var rp = RouteHandler.Routes.FirstOrDefault(r =>
                        r.Name != null && r.Name.Equals(routeName, StringComparison.OrdinalIgnoreCase));
                    string routeDesc = GenerateRouteDescription(rp);

                    tools.Add(new
                    {
                        type = "function",
                        function = new
                        {
                            name = $"{routeName}.store",
                            description = $"Store/insert data into {routeDesc}.",
                            parameters = new
                            {
                                type = "object",
                                properties = new Dictionary<string, object>
                                {
                                    ["table"] = new
                                    {
                                        type = "string",
                                        description = "Target table or collection name."
                                    },
                                    ["payload"] = new
                                    {
                                        type = "string",
                                        description = "JSON payload to store."
                                    }
                                },
                                required = new[] { "table", "payload" }
                            }
                        }
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // The log call is not awaited, which keeps this method synchronous; tools gathered
            // before the error are still returned.
            _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                "AgentRoute", "GetRouteTools", $"Error discovering route tools: {ex.Message}");
        }

        return tools;
    }

    /// <summary>
    /// Human interaction tools: ask_user.
    /// </summary>
    private List<object> GetInteractionTools()
    {
        // Builds the fixed ask_user tool, whose calls ExecuteAskUser handles only when an
        // INTERACTION_TOPIC is configured.
        var tools = new List<object>();

        // Always available: ask the user a question
        tools.Add(new
        {
            type = "function",
            function = new
            {
                name = "agent.ask_user",
                description = "Ask the human user a question and wait for their response. Use this when you need clarification, additional information, a decision, or confirmation before proceeding.",
                parameters = new
                {
                    type = "object",
                    properties = new Dictionary<string, object>
                    {
                        ["question"] = new
                        {
                            type = "string",
                            description = "The question to ask the user."
                        },
                        ["context"] = new
                        {
                            type = "string",
                            description = "Optional context to help the user understand why this question is being asked."
                        }
                    },
                    required = new[] { "question" }
                }
            }
        });

        return tools;
    }

    /// <summary>
    /// Handles the agent.ask_user tool call: publishes a question to the interaction topic,
    /// blocks until the user replies on the session-scoped reply topic (or timeout).
    /// </summary>
    private async Task<string> ExecuteAskUser(string arguments, string sessionId)
    {
        // Without an interaction topic, the tool fails at once with an error JSON instead of
        // waiting for a reply.
        if (string.IsNullOrEmpty(_config.InteractionTopic))
            return JsonConvert.SerializeObject(new { error = "No INTERACTION_TOPIC configured for this agent" });

        try
        {
            // Arguments arrive as the LLM's JSON string. Empty text or the literal null gives an
            // empty dictionary, while malformed JSON throws and is reported by the outer catch.
            Dictionary<string, object> args = !string.IsNullOrEmpty(arguments)
                ? JsonConvert.DeserializeObject<Dictionary<string, object>>(arguments) ?? new Dictionary<string, object>()
                : new Dictionary<string, object>();

            // A missing or null question becomes "", which is rejected below; context may stay
            // null and is then serialized as null.
            string question = args.TryGetValue("question", out var q) ? q?.ToString() ?? "" : "";
            string context = args.TryGetValue("context", out var c) ? c?.ToString() : null;

            if (string.IsNullOrEmpty(question))
                return JsonConvert.SerializeObject(new { error = "Missing required parameter 'question'" });

            // The "N" format gives 32 hex digits without dashes, used as one segment of the reply
            // topic.
            var requestId = Guid.NewGuid().ToString("N");
            // Each question gets its own reply topic under the session, so replies to concurrent
            // questions are told apart by topic.
            var replyTopic = GetSessionTopic(sessionId, $"reply/{requestId}");

            // Build the question envelope
            var envelope = new
            {
                agentId = Name,
                sessionId = sessionId,
                requestId = requestId,
                question = question,
                context = context,
                replyTopic = replyTopic,
                timeout = _config.InteractionTimeout,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };

            var questionPayload = JsonConvert.SerializeObject(envelope);

            // Register a pending reply BEFORE publishing so we never miss the response
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // RunContinuationsAsynchronously keeps the thread that completes the task from running
            // this method's continuation inline.
            AgentReplyRouter.RegisterPendingReply(replyTopic, tcs);

            try
            {
                // Publish the question
                StationRuntime.SendPublishOfTopic(
                    GetSessionTopic(sessionId, "ask_user"),
                    questionPayload,
                    $"Agent_{Name}");

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    "AgentRoute", "ExecuteAskUser",
                    $"Agent '{Name}' asked user: '{question}'. Waiting on '{replyTopic}'");

                // Wait for reply with cancellation/timeout
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(_config.InteractionTimeout));
                // When the timeout fires, the pending task is cancelled, so the await below throws
                // TaskCanceledException and the timeout branch runs; TrySetCanceled does nothing
                // if a reply already completed the task.
                cts.Token.Register(() => { tcs.TrySetCanceled(); });

                // ConfigureAwait(false) lets the rest of the method continue on any thread.
                string replyPayload = await tcs.Task.ConfigureAwait(false);

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    "AgentRoute", "ExecuteAskUser",
                    $"Agent '{Name}' received user reply for request '{requestId}'");

                // The raw reply text is wrapped as {"response": ...}, so the LLM receives it as a
                // JSON string whatever format the user sent.
                return JsonConvert.SerializeObject(new { response = replyPayload });
            }
            catch (TaskCanceledException)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "AgentRoute", "ExecuteAskUser",
                    $"Agent '{Name}' timed out waiting for user reply (request '{requestId}', {_config.InteractionTimeout}s)");

                // A timeout is returned as an ordinary result string rather than an exception.
                return JsonConvert.SerializeObject(new
                {
                    status = "timeout",
                    error = $"No user response received within {_config.InteractionTimeout} seconds"
                });
            }
            finally
            {
                // Runs on reply, timeout and any exception alike, so the pending entry for this
                // reply topic is always removed.
                AgentReplyRouter.RemovePendingReply(replyTopic);
            }
        }
        catch (Exception ex)
        {
            // Errors outside the wait, such as bad argument JSON or a failed publish, end here as
            // an error JSON; the inner finally has already unregistered the reply topic if it was
            // registered.
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                "AgentRoute", "ExecuteAskUser", $"Error in ask_user: {ex.Message}");
            return JsonConvert.SerializeObject(new { error = ex.Message });
        }
    }

    /// <summary>
    /// Publishes a confirmation request before executing a tool and blocks until user approves/rejects.
    /// Returns null if approved (proceed with execution), or a JSON string if rejected/timeout/error.
    /// </summary>
    private async Task<string> ExecuteToolWithConfirmation(ToolCall toolCall, string sessionId)
    {
        // With INTERACTION_TOPIC set, requests go to the session-scoped "confirm" topic and
        // CONFIRM_TOPIC is ignored; otherwise the shared CONFIRM_TOPIC is used.
        string confirmTopic = !string.IsNullOrEmpty(_config.InteractionTopic)
            ? GetSessionTopic(sessionId, "confirm")
            : _config.ConfirmTopic;

        // An error JSON is returned here rather than null, because null is this method's signal
        // for approval.
        if (string.IsNullOrEmpty(confirmTopic))
            return JsonConvert.SerializeObject(new { error = "No confirm topic configured (set INTERACTION_TOPIC or CONFIRM_TOPIC)" });

        // The LLM's own tool-call id is the correlation token.
        var requestId = toolCall.Id ?? Guid.NewGuid().ToString("N");
        // With no interaction topic, CONFIRM_TOPIC "ops/confirm" and tool-call id "call_7", the
        // reply is awaited on "ops/confirm/reply/call_7"; a fresh GUID stands in only when the
        // call has no id.
        var replyTopic = !string.IsNullOrEmpty(_config.InteractionTopic)
            ? GetSessionTopic(sessionId, $"confirm/reply/{requestId}")
            : $"{_config.ConfirmTopic}/reply/{requestId}";

        // The envelope carries the tool name and its raw argument string, so the approver sees the
        // exact call being approved.
        var confirmEnvelope = new
        {
            agentId = Name,
            toolName = toolCall.Function.Name,
            arguments = toolCall.Function.Arguments,
            requestId = requestId,
            replyTopic = replyTopic,
            timeout = _config.InteractionTimeout,
            isInfrastructureConfirmation = true,
            timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
        };

        var confirmPayload = JsonConvert.SerializeObject(confirmEnvelope);

        // Register pending reply before publishing
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        AgentReplyRouter.RegisterPendingReply(replyTopic, tcs);

        // Only TaskCanceledException is caught here; other exceptions, such as a failed publish,
        // propagate to the caller after the finally unregisters the reply topic.
        try
        {
            // Publish confirmation request
            StationRuntime.SendPublishOfTopic(
                confirmTopic,
                confirmPayload,
                $"Agent_{Name}");

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "AgentRoute", "ExecuteToolWithConfirmation",
                $"Agent '{Name}' requesting confirmation for tool '{toolCall.Function.Name}'. Waiting on '{replyTopic}'");

            // Wait for reply
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(_config.InteractionTimeout));
            // Same timeout mechanism as ExecuteAskUser: cancelling the task makes the await throw
            // TaskCanceledException.
            cts.Token.Register(() => { tcs.TrySetCanceled(); });

            string replyPayload = await tcs.Task.ConfigureAwait(false);

            // Parse the boolean answer: a JSON envelope `{"approved": ...}` or a bare keyword.
            bool approved = false;
            try
            {
                // A JSON object is read for its "approved" field, so {"approved": true} approves
                // and {"approved": false} rejects.
                approved = JObject.Parse(replyPayload).Value<bool>("approved");
            }
            catch
            {
                // Not JSON — treat as a bare keyword.
                var normalised = replyPayload.Trim().ToLowerInvariant();
                // Any parse or conversion failure lands here, including a bare true, because that
                // is not a JSON object. Matching is on trimmed, lower-cased text, so " YES "
                // approves, while "no" or any other free text rejects.
                approved = normalised == "true" || normalised == "yes" || normalised == "approve" || normalised == "1";
            }

            if (approved)
            {
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    "AgentRoute", "ExecuteToolWithConfirmation",
                    $"Tool '{toolCall.Function.Name}' approved by user, executing");
                return null; // Proceed with execution
            }
            else
            {
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    "AgentRoute", "ExecuteToolWithConfirmation",
                    $"Tool '{toolCall.Function.Name}' rejected by user");

                // The whole reply text is returned as declineReason, so a free-text refusal
                // reaches the LLM as the reason.
                var declineResult = new Dictionary<string, object>
                {
                    { "status", "rejected" },
                    { "error", $"Tool '{toolCall.Function.Name}' was rejected by the user" },
                    { "declineReason", replyPayload },
                };
                return JsonConvert.SerializeObject(declineResult);
            }
        }
        catch (TaskCanceledException)
        {
            await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                "AgentRoute", "ExecuteToolWithConfirmation",
                $"Confirmation timeout for tool '{toolCall.Function.Name}' ({_config.InteractionTimeout}s)");

            // A timeout is returned as a non-null JSON result, so it counts as not approved.
            return JsonConvert.SerializeObject(new
            {
                status = "timeout",
                error = $"No confirmation received within {_config.InteractionTimeout} seconds for tool '{toolCall.Function.Name}'"
            });
        }
        finally
        {
            AgentReplyRouter.RemovePendingReply(replyTopic);
        }
    }

    /// <summary>
    /// Loads conversation history for a session.
    /// </summary>
    private List<AgentMessage> LoadConversationHistory(string sessionId)
    {
        // Returns a copy, so the caller can add to it without changing the stored history until
        // SaveConversationHistory replaces it.
        if (_conversationHistories.TryGetValue(sessionId, out var history))
        {
            return new List<AgentMessage>(history);
        }

        // A session with no stored history starts from an empty list.
        return new List<AgentMessage>();
    }

    /// <summary>
    /// Saves conversation history for a session.
    /// </summary>
    private void SaveConversationHistory(string sessionId, List<object> messages)
    {
        // Extract user/assistant messages from the full conversation
        var agentMessages = new List<AgentMessage>();
        foreach (var msg in messages)
        {
            // Messages that fail to serialize or parse are skipped silently.
            try
            {
                // Messages may be anonymous or typed objects, so each one is round-tripped through
                // JSON to read its role and content the same way.
                var jObj = JObject.Parse(JsonConvert.SerializeObject(msg));
                var role = jObj["role"]?.ToString();
                // System and tool messages are dropped; only user and assistant turns remain.
                if (role != "user" && role != "assistant") continue;

                // Skip tool call messages for history
                if (role == "assistant" && jObj["tool_calls"]?.HasValues == true) continue;

                // A missing or null content becomes "", and non-string content is kept as its JSON
                // text.
                var agentMsg = new AgentMessage
                {
                    Role = role,
                    Content = jObj["content"]?.ToString() ?? ""
                };
                agentMessages.Add(agentMsg);
            }
            catch { }

        }

        // The new list replaces any earlier history for the session, so earlier turns survive only
        // if they are among the messages passed in.
        _conversationHistories[sessionId] = agentMessages;

        // Prune history if configured
        PruneHistory(sessionId);
    }

    /// <summary>
    /// Prunes conversation history based on configured limits.
    /// </summary>
    private void PruneHistory(string sessionId)
    {
        // Both pruning methods edit the stored list in place, so the dictionary entry reflects the
        // result without being reassigned.
        if (!_conversationHistories.TryGetValue(sessionId, out var messages)) return;

        // The comparison is exact and case-sensitive: only "tokens" selects token pruning, and any
        // other value prunes by count.
        if (_config.HistoryMode == "tokens")
        {
            PruneHistoryByTokens(messages);
        }
        else
        {
            PruneHistoryByMessages(messages);
        }
    }

    /// <summary>
    /// Prunes history by message count.
    /// </summary>
    private void PruneHistoryByMessages(List<AgentMessage> messages)
    {
        // Keeps the newest MaxHistoryMessages: with 25 messages and a limit of 20, the 5 oldest
        // are removed from the front.
        if (messages.Count > _config.MaxHistoryMessages)
        {
            var removeCount = messages.Count - _config.MaxHistoryMessages;
            messages.RemoveRange(0, removeCount);
        }
    }

    /// <summary>
    /// Prunes history by token estimation.
    /// </summary>
    private void PruneHistoryByTokens(List<AgentMessage> messages)
    {
        // Walks backward from the newest message and stops at the first one that would exceed
        // MaxHistoryTokens, so every older message is dropped even if it is small.
        int totalTokens = 0;
        var keepMessages = new List<AgentMessage>();

        // Iterate from newest to oldest, keep messages until token limit reached
        for (int i = messages.Count - 1; i >= 0; i--)
        {
            int msgTokens = EstimateTokens(messages[i].Content ?? "");
            // With a limit of 100 and newest messages costing 40, 50 and 30 tokens, the first two
            // are kept (90), and the third would make 120 and ends the loop. If the newest message
            // alone exceeds the limit, the history becomes empty.
            if (totalTokens + msgTokens > _config.MaxHistoryTokens)
                break;

            totalTokens += msgTokens;
            // Inserting at the front keeps the kept messages in their original chronological
            // order.
            keepMessages.Insert(0, messages[i]);
        }

        // Clearing and refilling the same list, rather than assigning a new one, keeps the
        // reference stored in _conversationHistories current.
        messages.Clear();
        messages.AddRange(keepMessages);
    }

    /// <summary>
    /// Estimates token count for text (rough approximation).
    /// </summary>
    private int EstimateTokens(string text)
    {
        // Empty split entries are ignored, and the product is truncated toward zero: 10 words give
        // 13, while 3 words give 3.9 and therefore 3.
        if (string.IsNullOrEmpty(text)) return 0;
        // Roughly 1.3 tokens per whitespace-separated word
        return (int)(text.Split(new char[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries).Length * 1.3);
    }
}
