/*
 * Connects the agent route to the station's event, storage and monitoring hooks, and keeps its
 * running metrics and parsed configuration. Triggered events, REST stores and awaited stores each
 * resolve a session id, from the topic or from a "session_id" field in the JSON payload, and pass
 * the payload to ExecuteTaskAsync. Triggered events then publish the result or an error JSON to
 * that session's response topic. After each task, UpdateAgentMetrics folds the run into a
 * per-agent entry in a shared dictionary keyed by route name and publishes a retained snapshot.
 * PublishCapabilitiesToSystemTopics does the same for the config-derived feature list, and
 * GetAgentConfig builds that config from the route's AGENT_CONFIG block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MQTTnet;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog.Events;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using TalroTix.Rules;

namespace TalroTix.Routes.AI
{
    public partial class AgentRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IStorableRoute
    {
        // ============================================================
        //  STATIC
        // ============================================================

        private static readonly Regex s_hubActionDeployedMessage = new Regex(
            @"^Action '(?<name>[^']*)' added successfully\.$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Anchored pattern for the reply text "Deployed N panel(s): ...". It requires at least one
        /// digit, and group 1 captures everything after the colon and any following whitespace.
        /// </summary>
        private static readonly Regex s_hubMultiPanelDeployedMessage = new Regex(
            @"^Deployed \d+ panel\(s\):\s*(.+)$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Case-insensitive whitelist of broker tool names. Lookups match regardless of the casing
        /// a model sends.
        /// </summary>
        private static readonly HashSet<string> InsightModeAllowedBrokerTools = new(StringComparer.OrdinalIgnoreCase)
        {
            "load_skill", "get_route_template", "list_topics", "get_topic_payload", "list_routes", "list_actions",
            "list_models", "list_rules", "capture_image", "action_errors", "action_trace", "trace", "show_code",
            "show_option_list", "show_progress", "create_artifact", "get_panel_code", "refresh_visu", "add_panel"
        };
        /// <summary>
        /// Route types listed here are compared case-insensitively, so "agent" and "Mcp_Server"
        /// match as well.
        /// </summary>
        private static readonly HashSet<string> ExcludedRouteTypes = new(StringComparer.OrdinalIgnoreCase)
            { "AGENT", "LLM", "MCP", "MCP_SERVER" };

        /// <summary>
        /// Drops the stored history for one session, and only that session. The log line is written
        /// even when the session had no history.
        /// </summary>
        public void ClearConversationHistory(string sessionId = "default")
        {
            // The discarded out value means callers cannot tell whether anything was removed.
            _conversationHistories.TryRemove(sessionId, out _);
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(AgentRoute),
                nameof(ClearConversationHistory), $"Cleared conversation history for session '{sessionId}'");
        }

        // ============================================================
        //  METRICS
        // ============================================================

        private void UpdateAgentMetrics(long latencyMs, bool success, int toolCalls, int iterations, string error = "")
        {
            // The first call for this agent seeds an entry in which min, max and average all equal
            // this run's latency and FirstExecuted is set. Later calls go through the update
            // delegate and never touch FirstExecuted.
            var metrics = _agentMetrics.AddOrUpdate(Name,
                new AgentMetrics
                {
                    AgentName = Name,
                    TaskCount = 1,
                    AverageLatencyMs = latencyMs,
                    MinLatencyMs = latencyMs,
                    MaxLatencyMs = latencyMs,
                    SuccessCount = success ? 1 : 0,
                    FailureCount = success ? 0 : 1,
                    TotalToolCalls = toolCalls,
                    TotalIterations = iterations,
                    LastExecuted = DateTime.UtcNow,
                    FirstExecuted = DateTime.UtcNow,
                    LastError = error
                },
                (key, existing) =>
                {
                    // TaskCount is incremented first, so TaskCount - 1 in the next line is the
                    // count the old average was taken over.
                    existing.TaskCount++;
                    // Incremental mean. With an average of 100 over 2 tasks and a new latency of
                    // 160, TaskCount becomes 3 and (100*2 + 160) / 3 = 120.
                    existing.AverageLatencyMs = (existing.AverageLatencyMs * (existing.TaskCount - 1) + latencyMs) /
                                                existing.TaskCount;
                    existing.MinLatencyMs = Math.Min(existing.MinLatencyMs, latencyMs);
                    existing.MaxLatencyMs = Math.Max(existing.MaxLatencyMs, latencyMs);
                    existing.TotalToolCalls += toolCalls;
                    existing.TotalIterations += iterations;
                    existing.LastExecuted = DateTime.UtcNow;
                    // LastError changes only on failure. A later success keeps the most recent
                    // error text visible.
                    if (success) existing.SuccessCount++;
                    else
                    {
                        existing.FailureCount++;
                        existing.LastError = error;
                    }

                    // The same instance stays in the dictionary, mutated in place, and is also
                    // captured below for publishing.
                    return existing;
                });

            // Publish to $SYS/Calrorel/Agents/{Name}/Metrics (fire-and-forget)
            _ = Task.Run(async () =>
            {
                // Runs on a pool thread that nobody awaits. Serialization or publish failures are
                // only logged as warnings and never reach the task that produced the metrics.
                try
                {
                    // averageToolCallsPerTask is guarded by TaskCount > 0 to avoid a division by
                    // zero. For example, 7 tool calls over 3 tasks gives 2.33.
                    var payload = JsonConvert.SerializeObject(new
                    {
                        agentName = Name,
                        taskCount = metrics.TaskCount,
                        averageLatencyMs = Math.Round(metrics.AverageLatencyMs, 2),
                        successCount = metrics.SuccessCount,
                        failureCount = metrics.FailureCount,
                        successRate = Math.Round(metrics.SuccessRate, 2),
                        totalToolCalls = metrics.TotalToolCalls,
                        totalIterations = metrics.TotalIterations,
                        averageToolCallsPerTask = metrics.TaskCount > 0
                            ? Math.Round((double)metrics.TotalToolCalls / metrics.TaskCount, 2)
                            : 0,
                        performanceRating = metrics.PerformanceRating,
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    }, Formatting.Indented);
                    StationRuntime.SendPublishOfTopic($"$SYS/Calrorel/Agents/{Name}/Metrics", payload,
                        nameof(AgentRoute), 0, true);
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(AgentRoute),
                        nameof(UpdateAgentMetrics), $"Error publishing metrics: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Both parameters default to a validated model and an empty model list. Callers that skip
        /// model discovery still publish a complete document.
        /// </summary>
        private async Task PublishCapabilitiesToSystemTopics(bool modelValidated = true,
            List<string>? availableModels = null)
        {
            try
            {
                // Exactly one of the two history capabilities is listed. Any HistoryMode other
                // than the exact string "tokens" counts as message-based.
                var capabilities = new List<string>
                {
                    "autonomous_tool_calling", "multi_step_workflows", "mcp_tool_integration",
                    _config.HistoryMode == "tokens" ? "token_based_history" : "message_based_history"
                };
                // Broker tools add two capabilities together. Disabling them removes both.
                if (_config.BrokerToolsEnabled)
                {
                    capabilities.Add("broker_tools");
                    capabilities.Add("topic_read_write");
                }

                // Route discovery and session cancellation are listed regardless of config.
                capabilities.Add("route_auto_discovery");
                capabilities.Add("session_cancellation");
                // Interactive mode is matched case-insensitively. Any other mode, including
                // "autonomous", adds neither interaction capability.
                if (_config.InteractionMode.Equals("interactive", StringComparison.OrdinalIgnoreCase))
                {
                    capabilities.Add("human_in_the_loop");
                    capabilities.Add("ask_user");
                }

                if (_config.ToolExecutionMode.Equals("confirm", StringComparison.OrdinalIgnoreCase))
                    capabilities.Add("tool_confirmation");

                // Build tool names for discoverability
                var toolNames = new List<string>();
                // Tool names come from the "default" session's tool list. Each tool is serialized
                // and the name is read from function.name. Tools without that path yield "" and
                // are filtered out, and any exception leaves the list empty so the capabilities
                // document is still published.
                try
                {
                    var tools = GetRouteTools("default");
                    toolNames.AddRange(tools.Select(t =>
                            JObject.Parse(JsonConvert.SerializeObject(t))["function"]?["name"]?.ToString() ?? "")
                        .Where(n => !string.IsNullOrEmpty(n)));
                }
                catch
                {
                }

                // The document mixes raw config values with the derived capabilities and tool
                // names. Consumers see the effective settings, including defaults filled in by
                // GetAgentConfig.
                var payload = JsonConvert.SerializeObject(new
                {
                    agentName = Name,
                    type = "AGENT",
                    provider = _config.Provider,
                    model = _config.Model,
                    modelValidated,
                    availableModels = availableModels ?? new List<string>(),
                    temperature = _config.Temperature,
                    maxIterations = _config.MaxIterations,
                    historyMode = _config.HistoryMode,
                    maxHistoryMessages = _config.MaxHistoryMessages,
                    maxHistoryTokens = _config.MaxHistoryTokens,
                    toolExecutionMode = _config.ToolExecutionMode,
                    interactionMode = _config.InteractionMode,
                    interactionTopic = _config.InteractionTopic,
                    interactionTimeout = _config.InteractionTimeout,
                    brokerToolsEnabled = _config.BrokerToolsEnabled,
                    mcpRoutes = _config.McpRoutes,
                    tools = toolNames,
                    vectorStore = _config.VectorStore,
                    capabilities,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                }, Formatting.Indented);

                // Retained like the metrics topic, so the latest capabilities persist for late
                // subscribers.
                StationRuntime.SendPublishOfTopic($"$SYS/Calrorel/Agents/{Name}/Capabilities", payload,
                    nameof(AgentRoute), 0, true);
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown. A capability publish never fails the
                // caller.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(AgentRoute),
                    nameof(PublishCapabilitiesToSystemTopics), $"Error publishing capabilities: {ex.Message}");
            }
        }

        // ============================================================
        //  IEVENTBASEDROUTE — Action Engine entry point
        // ============================================================

        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> context)
        {
            // Everything runs inside one try, so a failure in session resolution, task execution
            // or publishing ends in the error branch, which answers on the response topic.
            try
            {
                // A missing key or a null value both become "", so payload and topic are never
                // null below.
                var payload = context.TryGetValue("payload", out var p) ? p?.ToString() ?? "" : "";
                var sourceTopic = context.TryGetValue("topic", out var t) ? t?.ToString() ?? "" : "";
                LogDebug("ExecuteEventAsync",
                    $">>> Event '{eventName}' received — sourceTopic='{sourceTopic}', payloadLength={payload?.Length ?? 0}");

                // Resolve session ID from source topic:
                // If source topic starts with our interaction topic, extract session subtopic
                var sessionId = "default";
                // Session from topic. With InteractionTopic "x/interact" and source
                // "x/interact/s42/input", rest is "s42/input", slashIdx is 3 and the session is
                // "s42". "x/interact/s42" yields "s42". A rest starting with '/' has slashIdx 0,
                // so the whole rest is used.
                if (!string.IsNullOrEmpty(sourceTopic) && !string.IsNullOrEmpty(_config.InteractionTopic))
                {
                    // The trailing slash ensures a topic that merely starts with the same
                    // characters, such as "x/interactive", is not treated as a session topic.
                    var prefix = _config.InteractionTopic + "/";
                    if (sourceTopic.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        var rest = sourceTopic.Substring(prefix.Length);
                        var slashIdx = rest.IndexOf('/');
                        sessionId = slashIdx > 0 ? rest.Substring(0, slashIdx) : rest;
                    }
                }

                // Fallback: try to extract session_id from payload JSON
                if (sessionId == "default" && !string.IsNullOrEmpty(payload))
                {
                    // The payload is consulted only when the topic gave nothing other than
                    // "default". Non-object and malformed JSON are ignored silently and the
                    // session stays "default".
                    try
                    {
                        if (payload.TrimStart().StartsWith("{"))
                        {
                            var payloadObj = JObject.Parse(payload);
                            if (payloadObj["session_id"] != null)
                                sessionId = payloadObj["session_id"]!.ToString();
                        }
                    }
                    catch
                    {
                    }
                }

                LogDebug("ExecuteEventAsync", $"Resolved sessionId='{sessionId}' from topic/payload");
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(AgentRoute),
                    nameof(ExecuteEventAsync), $"Event '{eventName}' triggered on topic '{sourceTopic}' for session '{sessionId}'");

                // payload was already coalesced to "" above, so the null-forgiving operator only
                // silences the compiler.
                var result = await ExecuteTaskAsync(payload!, sessionId, streaming: true);

                // Per-session response topic
                var responseTopic = GetSessionTopic(sessionId, "response");
                LogDebug("ExecuteEventAsync",
                    $"<<< Publishing result to '{responseTopic}', resultLength={result?.Length ?? 0}");
                // Responses are not retained, so only subscribers present at publish time receive
                // them.
                StationRuntime.SendPublishOfTopic(responseTopic, result, $"Agent_{Name}", 0, retain: false);
            }
            catch (Exception ex)
            {
                // The full stack trace goes only to the debug log. The error JSON published below
                // carries just the message.
                LogDebug("ExecuteEventAsync", $"EXCEPTION: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
                // The error is counted before any publishing. A failure while reporting it cannot
                // skip the count.
                Status.RecordError();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(AgentRoute),
                    nameof(ExecuteEventAsync), $"Error executing event '{eventName}': {ex.Message}");

                // Resolve session for error reporting
                try
                {
                    // This repeats the topic rule from the success path but not the payload
                    // fallback. A session named only in the payload JSON reports its error under
                    // "default".
                    var sourceTopic = context.TryGetValue("topic", out var t2) ? t2?.ToString() ?? "" : "";
                    var sessionId = "default";
                    if (!string.IsNullOrEmpty(sourceTopic) && !string.IsNullOrEmpty(_config.InteractionTopic))
                    {
                        var prefix = _config.InteractionTopic + "/";
                        if (sourceTopic.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        {
                            var rest = sourceTopic.Substring(prefix.Length);
                            var slashIdx = rest.IndexOf('/');
                            sessionId = slashIdx > 0 ? rest.Substring(0, slashIdx) : rest;
                        }
                    }

                    var responseTopic = GetSessionTopic(sessionId, "response");
                    var errorJson = JsonConvert.SerializeObject(new
                        { success = false, agentName = Name, sessionId, error = ex.Message, timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") });
                    // The error JSON has success = false so clients can tell it apart from a
                    // normal result. A stream "error" update is also sent, so streaming listeners
                    // see the failure too.
                    StationRuntime.SendPublishOfTopic(responseTopic, errorJson, $"Agent_{Name}", 0, false);
                    PublishStreamUpdate("error", ex.Message, sessionId, null);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns the live values of the event store, not a copy.
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents()
        {
            return _events.Values;
        }

        /// <summary>
        /// Removing an absent name is harmless if _events is a standard dictionary.
        /// </summary>
        public void RemoveEvent(string eventName)
        {
            _events.Remove(eventName);
        }

        /// <summary>
        /// Keyed by event name. Adding an event with an existing name replaces the earlier one.
        /// </summary>
        public void AddEvent(DatabaseEvent dbEvent)
        {
            _events[dbEvent.Name] = dbEvent;
        }

        // ============================================================
        //  ISTORABLEROUTE — Store (REST API entry point)
        // ============================================================

        public void Store(string targetName, string payload,
            Dictionary<string, ModelProvider.ModelField> fields = null)
        {
            // Fire-and-forget: don't block the HTTP server thread while waiting for LLM tool execution.
            _ = Task.Run(async () =>
            {
                // Success and error are recorded only after ExecuteTaskAsync completes or throws.
                // Store itself has already returned, so the HTTP caller never sees either outcome.
                try
                {
                    // Session comes from the payload only. Stores have no topic, so non-JSON
                    // payloads always run in "default".
                    var sessionId = ParseSessionIdFromPayload(payload);
                    await ExecuteTaskAsync(payload, sessionId, streaming: true);
                    Status.RecordSuccess();
                }
                catch (Exception ex)
                {
                    Status.RecordError();
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(AgentRoute), nameof(Store),
                        $"Error: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Awaited counterpart of Store. The caller waits for the whole agent run, but exceptions
        /// are still caught and logged rather than propagated.
        /// </summary>
        public async Task StoreAsync(string targetName, string payload,
            Dictionary<string, ModelProvider.ModelField> fields = null)
        {
            try
            {
                var sessionId = ParseSessionIdFromPayload(payload);
                await ExecuteTaskAsync(payload, sessionId, streaming: true);
                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                Status.RecordError();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(AgentRoute), nameof(StoreAsync),
                    $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns "default" for an empty payload, one not starting with '{', malformed JSON, or
        /// JSON without a "session_id" key.
        /// </summary>
        private static string ParseSessionIdFromPayload(string payload)
        {
            // Try JSON with "session_id" field
            try
            {
                // TrimStart lets leading whitespace through. JSON arrays and plain text are
                // skipped without throwing.
                if (!string.IsNullOrEmpty(payload) && payload.TrimStart().StartsWith("{"))
                {
                    var obj = JObject.Parse(payload);
                    if (obj["session_id"] != null)
                        return obj["session_id"]!.ToString();
                }
            }
            catch
            {
            }

            return "default";
        }

        // ============================================================
        //  CONFIG PARSING
        // ============================================================

        public static AgentConfig GetAgentConfig(RouteProvider route)
        {
            // The first AGENT_CONFIG block wins, matched case-insensitively. A route without one
            // cannot be configured and throws.
            var agentConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("AGENT_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (agentConfig == null) throw new ArgumentException("Missing AGENT_CONFIG block");

            // String settings fall back to the shown defaults via GetResolvedSetting. Numeric and
            // list settings below keep AgentConfig's own initial values when missing or
            // unparsable.
            var config = new AgentConfig
            {
                BaseUrl = RouteHandler.GetResolvedSetting(agentConfig.Settings, "BASE_URL", "http://localhost:11434"),
                Model = RouteHandler.GetResolvedSetting(agentConfig.Settings, "MODEL", "llama3.2"),
                SystemPrompt = RouteHandler.GetResolvedSetting(agentConfig.Settings, "SYSTEM_PROMPT",
                    "You are a helpful autonomous agent."),
                HistoryMode = RouteHandler.GetResolvedSetting(agentConfig.Settings, "HISTORY_MODE", "messages"),
                ToolExecutionMode = RouteHandler.GetResolvedSetting(agentConfig.Settings, "TOOL_EXECUTION_MODE", "auto"),
                ConfirmTopic = RouteHandler.GetResolvedSetting(agentConfig.Settings, "CONFIRM_TOPIC", ""),
                VectorStore = RouteHandler.GetResolvedSetting(agentConfig.Settings, "VECTOR_STORE", "")
            };

            // Parsed with the invariant culture, so "0.7" is read the same on every system locale.
            // "0,7" fails to parse and leaves the default.
            if (agentConfig.Settings.TryGetValue("TEMPERATURE", out var tempStr))
                if (double.TryParse(RouteHandler.ResolveConfigValue(tempStr), NumberStyles.Float, CultureInfo.InvariantCulture, out var temp))
                    config.Temperature = temp;

            // Nested ifs: only a present and parsable value overwrites the default. "ten" is
            // ignored silently.
            if (agentConfig.Settings.TryGetValue("MAX_ITERATIONS", out var iterStr))
                if (int.TryParse(RouteHandler.ResolveConfigValue(iterStr), out var iter))
                    config.MaxIterations = iter;

            if (agentConfig.Settings.TryGetValue("MAX_HISTORY_MESSAGES", out var maxMsgStr))
                if (int.TryParse(RouteHandler.ResolveConfigValue(maxMsgStr), out var maxMsg))
                    config.MaxHistoryMessages = maxMsg;

            if (agentConfig.Settings.TryGetValue("MAX_HISTORY_TOKENS", out var maxTokStr))
                if (int.TryParse(RouteHandler.ResolveConfigValue(maxTokStr), out var maxTok))
                    config.MaxHistoryTokens = maxTok;

            // The emptiness check is on the raw setting. The resolved value is split on commas
            // with empty entries dropped and each entry trimmed, so "a, b" and ",a,,b" both yield
            // ["a","b"].
            if (agentConfig.Settings.TryGetValue("MCP_ROUTES", out var mcpStr) &&
                !string.IsNullOrEmpty(mcpStr))
                config.McpRoutes = RouteHandler.ResolveConfigValue(mcpStr).Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(r => r.Trim()).ToList();

            if (agentConfig.Settings.TryGetValue("ACTIONS", out var actStr) && !string.IsNullOrEmpty(actStr))
                config.Actions = RouteHandler.ResolveConfigValue(actStr).Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(a => a.Trim()).ToList();

            if (agentConfig.Settings.TryGetValue("MODELS", out var modStr) && !string.IsNullOrEmpty(modStr))
                config.Models = RouteHandler.ResolveConfigValue(modStr).Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(m => m.Trim()).ToList();

            // Once the key is present, only "true" in any casing enables broker tools, and any
            // other value disables them. An absent key leaves the default.
            if (agentConfig.Settings.TryGetValue("BROKER_TOOLS", out var bkStr))
                config.BrokerToolsEnabled =
                    RouteHandler.ResolveConfigValue(bkStr).Equals("true", StringComparison.OrdinalIgnoreCase);

            // Read after the earlier settings, but nothing else in this method depends on its
            // value.
            config.AgentMode = RouteHandler.GetResolvedSetting(agentConfig.Settings, "AGENT_MODE", "agent");

            // Interactive colloquium settings
            config.InteractionMode = RouteHandler.GetResolvedSetting(agentConfig.Settings, "INTERACTION_MODE", "autonomous");
            // Must run after InteractionMode is read. The next check fills a default topic only
            // for interactive mode with no topic configured.
            config.InteractionTopic = RouteHandler.GetResolvedSetting(agentConfig.Settings, "INTERACTION_TOPIC", "");
            // The default interaction topic is built from the route name, for example
            // "$SYS/Calrorel/Agents/Helper/interact". ExecuteEventAsync then extracts sessions
            // from topics under it.
            if (config.InteractionMode.Equals("interactive", StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrEmpty(config.InteractionTopic))
                config.InteractionTopic = $"$SYS/Calrorel/Agents/{route.Name}/interact";
            // Both conditions must hold. A present but non-numeric timeout leaves the default.
            if (agentConfig.Settings.TryGetValue("INTERACTION_TIMEOUT", out var toStr) &&
                int.TryParse(RouteHandler.ResolveConfigValue(toStr), out var toVal))
                config.InteractionTimeout = toVal;

            // Tool mode: "consolidated" (default) or "atomic"
            config.ToolMode = RouteHandler.GetResolvedSetting(agentConfig.Settings, "TOOL_MODE", "consolidated");
            // PROVIDER and API_KEY are resolved like the other settings, so they can come from the
            // same indirection RouteHandler supports.
            config.Provider = RouteHandler.GetResolvedSetting(agentConfig.Settings, "PROVIDER", "ollama");
            config.ApiKey = RouteHandler.GetResolvedSetting(agentConfig.Settings, "API_KEY", "");

            // This is the response token limit, separate from MAX_HISTORY_TOKENS above. The
            // variable names carry a 2 only to avoid clashing with those locals.
            if (agentConfig.Settings.TryGetValue("MAX_TOKENS", out var maxTokStr2))
                if (int.TryParse(RouteHandler.ResolveConfigValue(maxTokStr2), out var maxTok2))
                    config.MaxTokens = maxTok2;

            // Any string is accepted. It is not checked against known formats.
            config.ArtifactFormat = RouteHandler.GetResolvedSetting(agentConfig.Settings, "ARTIFACT_FORMAT", "standard");

            // Debug/Trace settings
            var debugStr = RouteHandler.GetResolvedSetting(agentConfig.Settings, "DEBUG", "false");
            // Only "true" in any casing enables debug output. "1" or "yes" leave it off.
            config.Debug = debugStr.Equals("true", StringComparison.OrdinalIgnoreCase);
            var traceStr = RouteHandler.GetResolvedSetting(agentConfig.Settings, "TRACE", "false");
            // Trace follows the same "true"-only rule as Debug.
            config.Trace = traceStr.Equals("true", StringComparison.OrdinalIgnoreCase);
            // An empty trace topic is kept as "". No fallback topic is derived here, unlike the
            // interaction topic.
            config.TraceTopic = RouteHandler.GetResolvedSetting(agentConfig.Settings, "TRACE_TOPIC", "");

            // The returned config is complete. Every field has either a parsed value or a default.
            return config;
        }

        // ============================================================
        //  NESTED TYPES
        // ============================================================

        private sealed class PendingApprovedEdit
        {
            /// <summary>
            /// Init-only properties. An approved edit's id, code, language and approval time cannot
            /// change after construction.
            /// </summary>
            public string ApprovalId { get; init; }
            public string Code { get; init; }
            public string Language { get; init; }
            public DateTime ApprovedAt { get; init; }
        }
    }
}
