/*
 * Turns a tool call chosen by the model into an action and returns a JSON string that is fed back
 * to the model, and builds the tool list offered to the model. ExecuteToolCall splits the called
 * name into a route part and a tool part, applies the read-only Insight filter, and then tries
 * each dispatch path in a fixed order, so the first matching path wins. MCP tools are offered as
 * "route__tool" by GetAvailableMcpTools and mapped back by ResolveMcpToolName. The two must stay
 * in step, or the model's calls stop resolving. Errors, including thrown exceptions, become an
 * error object rather than escaping to the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Docker.DotNet;
using Docker.DotNet.Models;
using ModelContextProtocol.Client;
using Newtonsoft.Json;

namespace TalroTix.Routes.AI
{
    public partial class AgentRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IStorableRoute
    {
        /// <summary>
        /// Executes a tool call from the model. Execution path (highest priority first):
        ///   1. agent.ask_user          — asks the operator (interactive mode only)
        ///   2. agent.cancel_session    — cancels a running session
        ///   3. Write-approval gate     — if ToolExecutionMode == "confirm"
        ///   4. broker.*                — built-in broker work-tools (BrokerToolsEnabled)
        ///   5. {route}.trigger         — fires an event, optionally with a payload
        ///   6. {route}.query           — reads from a queryable route
        ///   7. {route}.store           — persists a payload entry
        ///   8. {route}.{tool}          — forwards to a tool on the target MCP client route
        /// </summary>
        private async Task<string> ExecuteToolCall(ToolCall toolCall, string sessionId)
        {
            try
            {
                var functionName = toolCall.Function.Name;
                var arguments    = toolCall.Function.Arguments;

                // Only the debug line is cut short: an 800-character argument string logs its
                // first 500 characters plus "...". The event log on the next line keeps the full
                // text.
                LogDebug("ExecuteToolCall", $">>> Dispatching tool: {functionName} | args: {(arguments?.Length > 500 ? arguments[..500] + "..." : arguments)}");
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AgentRoute", "ExecuteToolCall", $"Executing tool: {functionName} with arguments: {arguments}");

                // MCP tools are resolved first (see ResolveMcpToolName). Other names pass only
                // with exactly one dot. "a.b.c" and names with no dot are rejected here, so every
                // later path can rely on a route part and a tool part.
                var nameParts = ResolveMcpToolName(functionName) ?? functionName.Split('.');
                // An MCP tool whose own name holds dots still passes here, because
                // ResolveMcpToolName always returns exactly two parts. Only names from the plain
                // split can fail this check.
                if (nameParts.Length != 2)
                {
                    LogDebug("ExecuteToolCall", $"Invalid tool name format: '{functionName}' — expected 'RouteName.toolName'");
                    return JsonConvert.SerializeObject(new { error = "Invalid function name format. Expected 'RouteName.toolName'." });
                }

                var routeName = nameParts[0];
                var toolName  = nameParts[1];

                // ── Insight mode (read-only) filter ────────────────────────────────────────
                // When SessionMode == "insight", block broker write-tools and per-route
                // trigger/store tools. Reads (broker.list_routes, broker.get_general_context,
                // broker.get_recent_logs) and the engine's query path stay available.
                if (IsInsightMode(sessionId))
                {
                    // Broker tools not listed in InsightModeAllowedBrokerTools are refused,
                    // whatever BrokerToolsEnabled says. agent.cancel_session and agent.ask_user
                    // are not filtered in this block.
                    if (routeName == "broker" && !InsightModeAllowedBrokerTools.Contains(toolName))
                        return JsonConvert.SerializeObject(new { error = $"broker.{toolName} is not available in Insight mode (read-only)." });

                    // This check ignores the route part, so a tool named "store" or "trigger" on
                    // an MCP route is refused too. Queries and other MCP tools continue to the
                    // later paths.
                    if (toolName == "trigger" || toolName.StartsWith("trigger_") || toolName == "store")
                        return JsonConvert.SerializeObject(new { error = $"{routeName}.{toolName} is not available in Insight mode (read-only)." });
                }

                // ── 1. agent.ask_user — interactive only ────────────────────────────────────
                if (routeName == "agent" && toolName == "ask_user" && _config.InteractionMode.Equals("interactive", StringComparison.OrdinalIgnoreCase))
                {
                    // In non-interactive mode agent.ask_user does not stop here. It falls through
                    // to the later paths and ends in the not-found error unless one of them
                    // matches a route named "agent".
                    LogDebug("ExecuteToolCall", "Dispatching to ask_user (interactive mode)");
                    return await ExecuteAskUser(arguments, sessionId);
                }

                // ── 2. agent.cancel_session — cancels a running session ─────────────────────
                if (routeName == "agent" && toolName == "cancel_session")
                {
                    // Empty arguments, or JSON that deserializes to null, give an empty
                    // dictionary. Malformed JSON throws and is reported by the catch block at the
                    // end.
                    var args = !string.IsNullOrEmpty(arguments)
                        ? JsonConvert.DeserializeObject<Dictionary<string, object>>(arguments) ?? new Dictionary<string, object>()
                        : new Dictionary<string, object>();
                    // The value is turned into a string, so a numeric session_id such as 42 is
                    // looked up as "42".
                    var targetId = args.TryGetValue("session_id", out var sid) ? sid?.ToString() : null;
                    if (string.IsNullOrEmpty(targetId))
                        return JsonConvert.SerializeObject(new { success = false, error = "Missing required parameter 'session_id'" });
                    // CancelSession reports whether a session was found; that result becomes the
                    // success flag, so an unknown ID is not an error object.
                    bool cancelled = CancelSession(targetId);
                    return JsonConvert.SerializeObject(new { success = cancelled, session_id = targetId, message = cancelled ? "Cancellation signalled" : "No active session found with that ID" });
                }

                // ── 3. Write-approval gate ──────────────────────────────────────────────────
                if (_config.ToolExecutionMode.Equals("confirm", StringComparison.OrdinalIgnoreCase))
                {
                    // This gate sits after ask_user and cancel_session, so those two never need
                    // approval. Every later path, reads included, waits for it in confirm mode.
                    LogDebug("ExecuteToolCall", $"Requesting human confirmation for {functionName}");
                    var approvalResult = await ExecuteToolWithConfirmation(toolCall, sessionId);
                    // A null result means approved and dispatch goes on. Any other string, such as
                    // a rejection or a timeout, is handed back to the model as the tool's result.
                    if (approvalResult != null)
                    {
                        LogDebug("ExecuteToolCall", $"Tool {functionName} was rejected/timed out by confirmation");
                        return approvalResult;
                    }
                    LogDebug("ExecuteToolCall", $"Tool {functionName} approved by human confirmation");
                }

                // ── 4. broker.* — built-in broker work-tools ────────────────────────────────
                if (routeName == "broker" && _config.BrokerToolsEnabled)
                {
                    // With BrokerToolsEnabled off, "broker.x" is not refused here. It continues
                    // down the paths like any other route name.
                    LogDebug("ExecuteToolCall", $"Dispatching to broker tool: {toolName}");
                    return await ExecuteBrokerTool(toolName, arguments, sessionId);
                }

                // ── 5. {route}.trigger — fires event with an optional payload ───────────────
                // Publishes to the event's source topic when it has one, otherwise executes the
                // event directly. Returns the destination topic result so the agent can confirm
                // the action succeeded.
                if (toolName == "trigger")
                {
                    var evt = !string.IsNullOrEmpty(arguments)
                        ? JsonConvert.DeserializeObject<Dictionary<string, object>>(arguments) ?? new Dictionary<string, object>()
                        : new Dictionary<string, object>();

                    // Look up the registered event route
                    if (!RouteEventController.GetRegisteredRoutes().TryGetValue(routeName, out var eventRoute))
                        return JsonConvert.SerializeObject(new { error = $"Route '{routeName}' not found" });

                    // The list is materialised once, because it is searched up to three times
                    // below: the name check, the intent lookup and FirstOrDefault.
                    var allEvents = eventRoute.GetEvents().ToList();

                    if (allEvents.Count == 0)
                        return JsonConvert.SerializeObject(new { error = $"Route '{routeName}' has no events" });

                    // Resolve event name: explicit event_name, or intent-based lookup
                    var eventName = evt.TryGetValue("event_name", out var en) ? en?.ToString() : null;

                    // Event names match without regard to case. If event_name is missing or
                    // matches no event, intent is used. When there is no intent key, the unmatched
                    // event_name itself becomes the intent; for example, event_name "restart" with
                    // no such event is resolved as intent "restart".
                    if (string.IsNullOrEmpty(eventName) || !allEvents.Any(e => e.Name.Equals(eventName, StringComparison.OrdinalIgnoreCase)))
                    {
                        var intent = evt.TryGetValue("intent", out var intObj) ? intObj?.ToString() : eventName;
                        if (string.IsNullOrEmpty(intent))
                            return JsonConvert.SerializeObject(new { error = "Missing 'intent' or 'event_name' parameter" });
                        // ResolveEventByIntent may yield null or empty, which the next check turns
                        // into an error rather than firing some event.
                        eventName = await ResolveEventByIntent(routeName, intent, allEvents, sessionId);
                    }

                    if (string.IsNullOrEmpty(eventName))
                        return JsonConvert.SerializeObject(new { error = $"Could not determine which event to trigger on route '{routeName}'" });

                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                        "AgentRoute", "ExecuteToolCall", $"Resolved trigger on '{routeName}' to event '{eventName}'");

                    // Newtonsoft leaves a nested JSON object as a JObject inside the dictionary.
                    // Its ToString gives the JSON text, so an object payload is passed on as a
                    // JSON string. A missing or null payload becomes "".
                    var payload = evt.TryGetValue("payload", out var p) && p != null ? p.ToString() : "";
                    // dbEvent can be null when the resolver returns a name not in the list. That
                    // case goes to direct execution, and the result wait is skipped.
                    var dbEvent = allEvents.FirstOrDefault(e => e.Name.Equals(eventName, StringComparison.OrdinalIgnoreCase));

                    if (dbEvent != null && !string.IsNullOrEmpty(dbEvent.SourceTopic))
                    {
                        // Publishing to the source topic hands the payload to whatever listens on
                        // that topic, tagged with this agent's name as sender. The event is not
                        // also executed directly.
                        StationRuntime.SendPublishOfTopic(dbEvent.SourceTopic, payload!, $"Agent_{Name}");
                        LogDebug("ExecuteToolCall", $"Trigger: published to SOURCE_TOPIC '{dbEvent.SourceTopic}' for event '{eventName}'");
                    }
                    else
                    {
                        // Only the payload is forwarded. Other keys the model sent, such as intent
                        // or event_name, are not given to the event, unlike on the compat path
                        // below.
                        var eventArgs = new Dictionary<string, object>();
                        if (!string.IsNullOrEmpty(payload))
                            eventArgs["payload"] = payload!;
                        await eventRoute.ExecuteEventAsync(eventName, eventArgs);
                    }

                    // Wait for destination topic result and return it
                    if (dbEvent != null && !string.IsNullOrEmpty(dbEvent.DestinationTopic))
                    {
                        // A fixed two-second wait, then a single read of the destination topic. If
                        // nothing is there, or the payload is empty, the call still reports
                        // success, just without a result field.
                        await Task.Delay(2000).ConfigureAwait(false);
                        if (ScriptManager.TryGetTopicPayload(dbEvent.DestinationTopic, out var resultPayload) &&
                            !string.IsNullOrEmpty(resultPayload))
                        {
                            return JsonConvert.SerializeObject(new { success = true, route = routeName, @event = eventName, result = resultPayload });
                        }
                    }

                    return JsonConvert.SerializeObject(new { success = true, route = routeName, @event = eventName });
                }

                // ── 5b. {route}.trigger_{eventname} — compat alias for old per-event tool name ──
                if (toolName.StartsWith("trigger_", StringComparison.Ordinal)
                    && RouteEventController.GetRegisteredRoutes().TryGetValue(routeName, out var compatRoute))
                {
                    // The event name is the suffix: "trigger_restart_pump" gives "restart_pump".
                    // There is no intent fallback here, and a name no event matches goes to direct
                    // execution with that name.
                    var evtName = toolName["trigger_".Length..];
                    var argsJson = !string.IsNullOrEmpty(arguments)
                        ? JsonConvert.DeserializeObject<Dictionary<string, object>>(arguments) ?? new Dictionary<string, object>()
                        : new Dictionary<string, object>();

                    // As on the main trigger path, an object payload arrives as a JObject, and
                    // ToString gives its JSON text.
                    var p = argsJson.TryGetValue("payload", out var pObj) && pObj != null ? pObj.ToString() : "";
                    var dbEvt = compatRoute.GetEvents().FirstOrDefault(e => e.Name.Equals(evtName, StringComparison.OrdinalIgnoreCase));

                    if (dbEvt != null && !string.IsNullOrEmpty(dbEvt.SourceTopic))
                    {
                        StationRuntime.SendPublishOfTopic(dbEvt.SourceTopic, p!, $"Agent_{Name}");
                        LogDebug("ExecuteToolCall", $"Trigger (compat): published to SOURCE_TOPIC '{dbEvt.SourceTopic}' for event '{evtName}'");
                    }
                    else
                    {
                        var a = new Dictionary<string, object>();
                        // Every argument key is copied into the event arguments, payload included,
                        // and not only the payload as on the main trigger path.
                        foreach (var kv in argsJson) a[kv.Key] = kv.Value;
                        await compatRoute.ExecuteEventAsync(evtName, a);
                    }

                    if (dbEvt != null && !string.IsNullOrEmpty(dbEvt.DestinationTopic))
                    {
                        // This uses the same two-second wait and single read as the main trigger
                        // path, with the same success-without-result outcome.
                        await Task.Delay(2000).ConfigureAwait(false);
                        if (ScriptManager.TryGetTopicPayload(dbEvt.DestinationTopic, out var resultPayload) &&
                            !string.IsNullOrEmpty(resultPayload))
                        {
                            return JsonConvert.SerializeObject(new { success = true, route = routeName, @event = evtName, result = resultPayload });
                        }
                    }

                    return JsonConvert.SerializeObject(new { success = true, route = routeName, @event = evtName });
                }

                // ── 6. {route}.query — read from an IQueryableRoute table ───────────────────
                if (toolName == "query" && RouteHandler.TryGetQueryableRoute(routeName, out var queryableRoute))
                {
                    // A "query" call on a route that is not queryable skips this block. It can
                    // then only match the MCP forwarding path.
                    var qArgs = !string.IsNullOrEmpty(arguments)
                        ? JsonConvert.DeserializeObject<Dictionary<string, object>>(arguments) ?? new Dictionary<string, object>()
                        : new Dictionary<string, object>();

                    var qTable   = qArgs.TryGetValue("table", out var qt) ? qt?.ToString() ?? "" : "";
                    var qPayload = qArgs.TryGetValue("where", out var qw) ? qw?.ToString() ?? "" : "";

                    // The empty first argument and the "where" text are passed to the route as
                    // given. The route's own string reply is returned unchanged, not wrapped in a
                    // success object.
                    return await queryableRoute.QueryDataAsync("", qTable, qPayload);
                }

                // ── 7. {route}.store — persists a payload ───────────────────────────────────
                if (toolName == "store" && RouteHandler.TryGetStorableRoute(routeName, out var storableRoute)
                    && storableRoute is not McpClientRoute and not AgentRoute)
                {
                    // MCP and agent routes are excluded above, so "store" on an MCP route reaches
                    // the forwarding path as that server's own tool. On an agent route it ends in
                    // not-found.
                    var sArgs = !string.IsNullOrEmpty(arguments)
                        ? JsonConvert.DeserializeObject<Dictionary<string, object>>(arguments) ?? new Dictionary<string, object>()
                        : new Dictionary<string, object>();

                    var sTable   = sArgs.TryGetValue("table",   out var storeT) ? storeT?.ToString() ?? "" : "";
                    var sPayload = sArgs.TryGetValue("payload", out var storeP) ? storeP?.ToString() ?? "" : "";

                    // Success is reported once StoreAsync completes. Any exception it throws goes
                    // to the catch block instead.
                    await storableRoute.StoreAsync(sTable, sPayload);
                    return JsonConvert.SerializeObject(new { success = true, route = routeName, table = sTable });
                }

                // ── 8. Other routes — forwards to the matching MCP route ─────────────
                if (RouteHandler.TryGetStorableRoute(routeName, out var mcpRouteInstance)
                    && mcpRouteInstance is McpClientRoute targetMcpRoute)
                {
                    LogDebug("ExecuteToolCall", $"Dispatching to MCP route: {routeName}.{toolName}");
                    // Unlike the Newtonsoft parsing above, System.Text.Json leaves the values as
                    // JsonElement, and they reach the MCP route in that form.
                    var parameters = string.IsNullOrEmpty(arguments)
                        ? new Dictionary<string, object>()
                        : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(arguments)!;

                    var mcpResult = await targetMcpRoute.ExecuteToolAsync(toolName, parameters);
                    LogDebug("ExecuteToolCall", $"MCP tool {routeName}.{toolName} returned {mcpResult?.Length ?? 0} chars");
                    // The MCP route's reply is returned as is, with no success wrapper around it.
                    return mcpResult!;
                }

                LogDebug("ExecuteToolCall", $"Tool '{functionName}' not found in any dispatch path");
                return JsonConvert.SerializeObject(new { error = $"Tool '{functionName}' not found or not accessible" });
            }
            catch (Exception ex)
            {
                LogDebug("ExecuteToolCall", $"EXCEPTION executing tool: {ex.GetType().Name}: {ex.Message}");
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AgentRoute", "ExecuteToolCall", $"Error executing tool: {ex.Message}");

                // A KeyNotFoundException gets a hint about missing route or event fields. Every
                // other exception passes its own message to the model.
                var hint = ex is System.Collections.Generic.KeyNotFoundException
                    ? $"Configuration error: a required field is missing in the route or event definition. " +
                      $"Check that the event has WITH SOURCE_TOPIC set. Detail: {ex.Message}"
                    : ex.Message;
                // The note steers the model to inspect and repair the route with broker tools and
                // then retry, instead of ending the session.
                return JsonConvert.SerializeObject(new { error = hint, note = "Do not give up. Inspect the route definition with broker.list_routes, identify what is missing, fix it with broker.add_route, then retry." });
            }
        }

        /// <summary>
        /// Builds the tool definitions offered to the model, in this order: MCP tools, broker
        /// tools, per-route tools, the ask_user tool in interactive mode, and agent.cancel_session.
        /// The names built here are the ones ExecuteToolCall must be able to take apart.
        /// </summary>
        private List<object> GetAllAvailableTools(string sessionId)
        {
            var tools = new List<object>();

            // 1. MCP client routes configured for this agent
            tools.AddRange(GetAvailableMcpTools());

            // 2. Built-in broker work-tools
            if (_config.BrokerToolsEnabled)
                tools.AddRange(GetBuiltInBrokerTools(sessionId));

            // 3. Other local routes — trigger + store tools
            tools.AddRange(GetRouteTools(sessionId));

            // 4. Interactive mode tools — inject ask_user (not available in autonomous)
            if (_config.InteractionMode.Equals("interactive", StringComparison.OrdinalIgnoreCase))
                tools.AddRange(GetInteractionTools());

            // 5. System tools — always available, cannot be disabled
            tools.Add(new
            {
                type = "function",
                function = new
                {
                    name = "agent.cancel_session",
                    description = "Cancel a currently running agent session by its session ID. Use this to abort long-running or stuck requests.",
                    parameters = new
                    {
                        type = "object",
                        properties = new Dictionary<string, object>
                        {
                            ["session_id"] = new
                            {
                                type        = "string",
                                description = "The session ID to cancel."
                            }
                        },
                        required = new[] { "session_id" }
                    }
                }
            });

            return tools;
        }

        /// <summary>
        /// Walks the configured MCP route names. Names with no registered route, or whose route is
        /// not an MCP client, are skipped without a message.
        /// </summary>
        private List<object> GetAvailableMcpTools()
        {
            var tools = new List<object>();

            foreach (var routeName in _config.McpRoutes)
            {
                if (RouteHandler.TryGetStorableRoute(routeName, out var targetRoute))
                {
                    if (targetRoute is McpClientRoute mcpRoute)
                    {
                        var routeTools = mcpRoute.GetAvailableTools();
                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AgentRoute", "GetAvailableMcpTools", $"MCP route '{routeName}' has {routeTools.Count} tools available");

                        foreach (var tool in routeTools)
                        {
                            try
                            {
                                var toolName            = tool.Key;
                                // The details are read dynamically. A missing member throws a
                                // runtime binder exception, which the catch below turns into a
                                // warning, so only that tool is dropped. A Parameters or Required
                                // value of another type falls back to empty.
                                dynamic toolDetails     = tool.Value;

                                var parameters = toolDetails?.Parameters as Dictionary<string, object> ?? new Dictionary<string, object>();
                                var required   = toolDetails?.Required as string[] ?? Array.Empty<string>();

                                // Sanitize array parameters — Ollama rejects array params without items
                                var sanitized = SanitizeArrayParameters(parameters);

                                // The "route__tool" name is the form ResolveMcpToolName reverses.
                                // Changing the separator here means changing it there too.
                                tools.Add(new
                                {
                                    type     = "function",
                                    function = new
                                    {
                                        name        = $"{routeName}__{toolName}",
                                        description = toolDetails?.Description?.ToString() ?? $"Execute {toolName} tool",
                                        parameters  = new
                                        {
                                            type       = "object",
                                            properties = sanitized,
                                            required   = required
                                        }
                                    }
                                });
                            }
                            catch (Exception ex)
                            {
                                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "AgentRoute", "GetAvailableMcpTools", $"Error converting MCP tool to Ollama format: {ex.Message}");
                            }
                        }
                    }
                }
            }

            return tools;
        }

        /// <summary>
        /// Finds the MCP route and tool behind a tool name the model called. MCP tools are offered
        /// as "route__tool"; Ollama hands that name back as is, the other providers after
        /// RestoreToolName turned every "__" into ".", and the tool's own name may hold "." or
        /// "__". Both sides are therefore compared in that restored form. Returns null for a name
        /// that is no MCP tool of this agent.
        /// </summary>
        private string[]? ResolveMcpToolName(string functionName)
        {
            // Both sides are compared in restored form, so a name the model sends back in either
            // form matches. Only the route prefix and the restored tool name have to agree.
            var restored = RestoreToolName(functionName);
            foreach (var routeName in _config.McpRoutes)
            {
                var prefix = RestoreToolName(routeName) + ".";
                // The first configured route whose restored prefix matches and that is a
                // registered MCP client is searched. If none of its tools match, the loop goes on
                // to the next route rather than failing.
                if (!restored.StartsWith(prefix, StringComparison.Ordinal)
                    || !RouteHandler.TryGetStorableRoute(routeName, out var route) || route is not McpClientRoute mcpRoute)
                    continue;
                // The MCP server's own tool name is returned, not the sanitized one, so forwarding
                // calls the tool by the name the server knows.
                foreach (var toolName in mcpRoute.GetAvailableTools().Keys)
                    if (RestoreToolName(SanitizeToolName(toolName)) == restored[prefix.Length..])
                        return new[] { routeName, toolName };
            }
            return null;
        }

        /// <summary>
        /// Ensures all array-type parameters have an "items" field, as required by Ollama.
        /// If an array parameter lacks "items", defaults to {"type": "string"}.
        /// </summary>
        private static Dictionary<string, object> SanitizeArrayParameters(Dictionary<string, object> parameters)
        {
            // A null input gives a new empty dictionary, and an empty input is returned as it is.
            if (parameters == null || parameters.Count == 0)
                return parameters ?? new Dictionary<string, object>();

            // Results go into a new dictionary, so the MCP route's own parameter dictionary is
            // never modified.
            var sanitized = new Dictionary<string, object>(parameters.Count);
            foreach (var kvp in parameters)
            {
                var param = kvp.Value;
                if (param == null)
                {
                    sanitized[kvp.Key] = kvp.Value;
                    continue;
                }

                // Use reflection to read the parameter descriptor's properties
                var paramType  = param.GetType().GetProperty("type")?.GetValue(param)?.ToString();
                var paramItems = param.GetType().GetProperty("items")?.GetValue(param);

                if (string.Equals(paramType, "array", StringComparison.OrdinalIgnoreCase) && paramItems == null)
                {
                    // Patch by rebuilding as a generic object preserving type and description
                    var desc = param.GetType().GetProperty("description")?.GetValue(param)?.ToString() ?? "";
                    // A descriptor {type = "array", description = "ids"} becomes an array of
                    // strings with the same description. Any other fields the descriptor held are
                    // not carried over.
                    sanitized[kvp.Key] = new { type = "array", description = desc, items = new { type = "string" } };
                }
                else
                {
                    sanitized[kvp.Key] = kvp.Value;
                }
            }
            return sanitized;
        }
    }
}
