/*
 * Handles startup, shutdown and session control for an agent route that talks to an LLM provider
 * (Ollama, Anthropic, or an OpenAI-style API such as OpenAI or Mistral) through one shared
 * HttpClient. StartAsync probes the provider's model list via CheckProviderAndModelAsync, logs
 * whether the configured model was found, and publishes capabilities when the provider answers.
 * StopAsync undoes this: it disposes the client, clears the session dictionaries and cancels every
 * session token. Per-session state lives in concurrent dictionaries keyed by session id, which
 * allow concurrent readers and writers. Cancellation arrives either as a direct CancelSession call
 * or as an MQTT topic parsed by TryHandleCancelTopic, and finished traces go out through
 * PublishTrace as retained messages plus a rolling index.
 */
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace TalroTix.Routes.AI
{
    public partial class AgentRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IStorableRoute
    {
        public string Name { get; }
        private readonly AgentConfig _config;
        private readonly Dictionary<string, DatabaseEvent> _events = new();
        /// <summary>
        /// Run flag checked first by StartAsync and StopAsync, so a repeated call with the flag
        /// already in the wanted state returns without doing anything.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Created once in the constructor with the provider's base address and auth headers. Every
        /// provider request in this file goes through it, and StopAsync disposes it.
        /// </summary>
        private readonly HttpClient _httpClient;

        // Conversation history storage per session
        private readonly ConcurrentDictionary<string, List<AgentMessage>> _conversationHistories = new();
        private readonly ConcurrentDictionary<string, int> _sessionStreamSteps = new();

        // Session lifecycle management
        private readonly ConcurrentDictionary<string, DateTime> _activeSessions = new();
        /// <summary>
        /// One cancellation source per in-flight session. CancelSession only signals it, while
        /// StopAsync signals, disposes and then drops all of them.
        /// </summary>
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _sessionCancellations = new();

        // Per-session mode override
        private readonly ConcurrentDictionary<string, string> _sessionMode = new();

        // ── Approval-gate state (approved-edit mode) ───────────────────────────
        private readonly ConcurrentDictionary<string, PendingApprovedEdit> _pendingApprovedEdits = new();

        // ── Agent trace / metrics ──────────────────────────────────────────────
        private readonly ConcurrentDictionary<string, AgentMetrics> _agentMetrics = new();
        private readonly ConcurrentDictionary<string, AgentTraceCollector> _activeTraces = new();
        /// <summary>
        /// Read on other threads, so volatile makes sure a change to the flag is seen without a
        /// lock. It starts from config.Trace.
        /// </summary>
        private volatile bool _traceEnabled;

        // Trace index — rolling list of recent traces for the frontend
        private readonly ConcurrentQueue<TraceListEntry> _traceIndex = new();
        /// <summary>
        /// Cap on the rolling trace index. PublishTrace dequeues the oldest entries until the count
        /// is back at this value.
        /// </summary>
        private const int TraceIndexMaxEntries = 100;

        // Upper bound on the base64-encoded PDF content placed in the conversation history.
        private const int MaxPdfBase64Chars = 15_000_000;

        public RouteStatus Status { get; } = new RouteStatus(20);

        /// <summary>
        /// Both arguments are required and throw ArgumentNullException when null. new Uri also
        /// throws if config.BaseUrl is not an absolute URI, so a bad base URL stops construction.
        /// </summary>
        public AgentRoute(AgentConfig config, string name)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            Name = name ?? throw new ArgumentNullException(nameof(name));

            // Initialize HTTP client for LLM provider
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(config.BaseUrl),
                Timeout = TimeSpan.FromMinutes(10)
            };

            // Sets the trace flag from configuration.
            _traceEnabled = config.Trace;

            // Set up authentication if API key is provided
            if (!string.IsNullOrEmpty(config.ApiKey))
            {
                // Auth headers are added only when an API key is set, so a keyless provider such
                // as a local Ollama gets no auth header at all. The provider name is compared in
                // lower case, so "Anthropic" and "anthropic" take the same branch.
                var providerName = config.Provider.ToLowerInvariant();
                if (providerName == "anthropic")
                {
                    _httpClient.DefaultRequestHeaders.Add("x-api-key", config.ApiKey);
                    _httpClient.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
                }
                else
                {
                    // Every provider other than "anthropic" gets a Bearer token in the standard
                    // Authorization header.
                    _httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {config.ApiKey}");
                }
            }
        }

        /// <summary>
        /// Whether a session (or route default) is running in Insight mode.
        /// </summary>
        private bool IsInsightMode(string sessionId)
        {
            // A per-session override wins over the route default. For example, a session stored as
            // "Insight" returns true even if AgentMode is "agent". Both comparisons ignore case.
            if (_sessionMode.TryGetValue(sessionId, out var mode))
                return mode.Equals("insight", StringComparison.OrdinalIgnoreCase);
            return _config.AgentMode.Equals("insight", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Whether this session belongs to the built-in hub (session id prefixed with "hub-").
        /// </summary>
        private static bool IsHubSession(string sessionId)
            => !string.IsNullOrEmpty(sessionId) && sessionId.StartsWith("hub-", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Log a diagnostic message at Information level when debug mode is enabled.
        /// </summary>
        private void LogDebug(string method, string message)
        {
            // With Debug off this returns at once, so callers can log freely. The returned logging
            // task is not awaited, so logging never blocks the caller.
            if (!_config.Debug) return;
            Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                $"AgentRoute[{Name}]",
                $"[DEBUG] {method}",
                message).ConfigureAwait(false);
        }

        /// <summary>
        /// Resolve the MQTT topic for publishing trace data.
        /// </summary>
        private string GetTraceTopic(string sessionId)
        {
            // Precedence: an explicit TraceTopic, then InteractionTopic, then a per-agent system
            // path. For example, TraceTopic "agents/trace" and session "s1" give
            // "agents/trace/s1", while InteractionTopic "chat" alone gives "chat/s1/trace".
            if (!string.IsNullOrEmpty(_config.TraceTopic))
                return $"{_config.TraceTopic}/{sessionId}";
            if (!string.IsNullOrEmpty(_config.InteractionTopic))
                return $"{_config.InteractionTopic}/{sessionId}/trace";
            // The fallback topic is built from the route Name, so each agent gets its own trace
            // tree.
            return $"$SYS/Calrorel/Agents/{Name}/trace/{sessionId}";
        }

        /// <summary>
        /// Publish a completed trace to its dedicated topic and update the trace index.
        /// </summary>
        private void PublishTrace(AgentTraceCollector collector)
        {
            // Any exception here is caught and logged as a warning, not rethrown, so a failed
            // publish never breaks the agent loop that finished the trace.
            try
            {
                // 1) Publish the full trace to its unique topic (QoS 0, retained)
                var traceTopic = GetTraceTopic(collector.SessionId);
                // Compact JSON keeps the retained payload small. Publishing it retained lets a
                // subscriber that connects later still get the last trace for this session.
                var traceJson  = collector.ToJson(indented: false);

                StationRuntime.SendPublishOfTopic(
                    traceTopic, traceJson,
                    $"Agent_{Name}", qos: 0, retain: true);

                LogDebug("PublishTrace", $"Trace published to '{traceTopic}' ({traceJson.Length} chars)");

                // 2) Update the trace index (rolling list, QoS 0, retained)
                var listEntry = collector.ToListEntry();
                // Enqueue first and trim afterwards. With 100 entries already stored, the 101st
                // pushes the count to 101 and one loop pass drops the oldest.
                _traceIndex.Enqueue(listEntry);

                // Trim to max entries
                while (_traceIndex.Count > TraceIndexMaxEntries)
                    _traceIndex.TryDequeue(out _);

                // The index topic follows the same precedence as the per-session topic, but
                // without the session id. With TraceTopic set, the index is published on
                // TraceTopic itself.
                var indexTopic = GetTraceIndexTopic();
                // The queue holds oldest first, so the snapshot is reversed to list the newest
                // trace first. Null fields of the entries are left out of the JSON.
                var indexPayload = JsonConvert.SerializeObject(new
                {
                    agent = Name,
                    count = _traceIndex.Count,
                    traces = _traceIndex.ToArray().Reverse()  // newest first
                }, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                StationRuntime.SendPublishOfTopic(
                    indexTopic, indexPayload,
                    $"Agent_{Name}", qos: 0, retain: true);

                LogDebug("PublishTrace", $"Trace index updated at '{indexTopic}' ({_traceIndex.Count} entries)");
            }
            catch (Exception ex)
            {
                // The warning only carries the exception message, and the logging task is not
                // awaited.
                Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "AgentRoute",
                    "PublishTrace",
                    $"Failed to publish trace: {ex.Message}").ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Resolve the MQTT topic for the rolling trace index.
        /// </summary>
        private string GetTraceIndexTopic()
        {
            // Mirrors GetTraceTopic. For example, InteractionTopic "chat" gives "chat/traces", and
            // with nothing configured it falls back to the agent's system traces path.
            if (!string.IsNullOrEmpty(_config.TraceTopic))
                return _config.TraceTopic;
            if (!string.IsNullOrEmpty(_config.InteractionTopic))
                return $"{_config.InteractionTopic}/traces";
            return $"$SYS/Calrorel/Agents/{Name}/traces";
        }

        /// <summary>
        /// Extracts token usage from provider-specific response formats.
        /// </summary>
        private TraceTokenUsage ExtractTokenUsage(JObject? response)
        {
            // A missing response yields an all-zero usage record instead of an exception, so trace
            // code can always add the result.
            if (response == null) return new TraceTokenUsage();

            var provider = _config.Provider.ToLowerInvariant();

            // OpenAI and Mistral report prompt_tokens and completion_tokens under "usage". For
            // example, 120 and 30 give Prompt 120, Completion 30, Total 150. Any missing count
            // reads as 0.
            if (provider == "openai" || provider == "mistral")
            {
                var usage = response["usage"];
                if (usage != null)
                {
                    var p = usage["prompt_tokens"]?.Value<int>() ?? 0;
                    var c = usage["completion_tokens"]?.Value<int>() ?? 0;
                    return new TraceTokenUsage { Prompt = p, Completion = c, Total = p + c };
                }
            }
            else if (provider == "anthropic")
            {
                // Anthropic uses input_tokens and output_tokens under "usage". If "usage" is
                // absent, control falls through to the zero record at the end.
                var usage = response["usage"];
                if (usage != null)
                {
                    var p = usage["input_tokens"]?.Value<int>() ?? 0;
                    var c = usage["output_tokens"]?.Value<int>() ?? 0;
                    return new TraceTokenUsage { Prompt = p, Completion = c, Total = p + c };
                }
            }
            else // ollama
            {
                // Any provider name not matched above is read as Ollama-style, with
                // prompt_eval_count and eval_count at the top level of the response. This branch
                // returns even when both counts are absent, giving 0/0/0.
                var p = response["prompt_eval_count"]?.Value<int>() ?? 0;
                var c = response["eval_count"]?.Value<int>() ?? 0;
                return new TraceTokenUsage { Prompt = p, Completion = c, Total = p + c };
            }

            // Reached only when an OpenAI, Mistral or Anthropic response has no "usage" object.
            return new TraceTokenUsage();
        }

        public async Task StartAsync()
        {
            // Calling StartAsync again while running does nothing. The flag and the connected
            // status are set before the provider probe, so the route counts as running even if the
            // provider is down.
            if (_isRunning) return;

            _isRunning = true;
            Status.RecordConnected();

            // Log debug mode status
            if (_config.Debug)
            {
                LogDebug("StartAsync", $"DEBUG MODE ENABLED — Config dump: " +
                    $"Provider={_config.Provider}, Model={_config.Model}, BaseUrl={_config.BaseUrl}, " +
                    $"Temperature={_config.Temperature}, MaxTokens={_config.MaxTokens}, MaxIterations={_config.MaxIterations}, " +
                    $"InteractionMode={_config.InteractionMode}, InteractionTopic={_config.InteractionTopic}, " +
                    $"InteractionTimeout={_config.InteractionTimeout}s, ToolMode={_config.ToolMode}, " +
                    $"ToolExecutionMode={_config.ToolExecutionMode}, BrokerTools={_config.BrokerToolsEnabled}, " +
                    $"ArtifactFormat={_config.ArtifactFormat}, HistoryMode={_config.HistoryMode}, " +
                    $"MaxHistoryMessages={_config.MaxHistoryMessages}, MaxHistoryTokens={_config.MaxHistoryTokens}, " +
                    $"McpRoutes=[{string.Join(", ", _config.McpRoutes)}], " +
                    $"Actions=[{string.Join(", ", _config.Actions)}], Models=[{string.Join(", ", _config.Models)}]");
            }

            // Check provider capabilities and validate configured model
            var (providerAvailable, modelFound, availableModels) = await CheckProviderAndModelAsync();

            // A provider that does not answer is not fatal. Only a warning is logged, capabilities
            // are not published, and the route stays started.
            if (providerAvailable)
            {
                // The missing-model warning fires only when a model list was actually retrieved.
                // An empty list, such as the Anthropic fallback in CheckProviderAndModelAsync,
                // goes to the success log instead. Either way, capabilities are then published
                // with the probe's result.
                if (!modelFound && availableModels.Count > 0)
                {
                    await Logger.LogEventAsync(
                        Logger.Level.Warning,
                        Logger.Outcome.Fail,
                        "AgentRoute",
                        "StartAsync",
                        $"Model '{_config.Model}' not found on provider '{_config.Provider}'. " +
                        $"Agent '{Name}' started but requests will fail until the model is available. " +
                        $"Available models: {string.Join(", ", availableModels)}");
                }
                else
                {
                    await Logger.LogEventAsync(
                        Logger.Level.Information,
                        Logger.Outcome.Success,
                        "AgentRoute",
                        "StartAsync",
                        $"Agent route '{Name}' started successfully with provider '{_config.Provider}', " +
                        $"model '{_config.Model}' and {_config.McpRoutes.Count} MCP routes");
                }

                // Publish capabilities to system topics
                await PublishCapabilitiesToSystemTopics(modelFound, availableModels);

            }
            else
            {
                // Startup still completes here, with no retry scheduled in this method.
                await Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "AgentRoute",
                    "StartAsync",
                    $"LLM provider '{_config.Provider}' not available at {_config.BaseUrl}. Agent '{Name}' will retry on first request.");
            }
        }

        public async Task StopAsync()
        {
            // Idempotent: a second StopAsync (double-click Stop, or Stop immediately
            // followed by a config change that triggers another Stop) must not dispose
            // _httpClient twice or re-clear populated dictionaries. Bail early.
            if (!_isRunning) return;

            // The flag is cleared before any teardown, so a concurrent second StopAsync returns
            // early at the guard.
            _isRunning = false;
            Status.RecordDisconnected();

            // Disposing releases the client's connections. Conversation histories, active sessions
            // and stream step counters are then cleared, so a session id seen after a restart
            // starts with no history.
            _httpClient?.Dispose();
            _conversationHistories.Clear();
            _activeSessions.Clear();
            _sessionStreamSteps.Clear();

            // Cancel all in-flight sessions
            foreach (var cts in _sessionCancellations.Values)
            {
                // Each source is cancelled and then disposed. Any exception is swallowed, so one
                // faulty source cannot stop the others from being cancelled.
                try { cts.Cancel(); cts.Dispose(); } catch { }
            }
            _sessionCancellations.Clear();

            await Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "AgentRoute",
                "StopAsync",
                $"Agent route '{Name}' stopped");
        }

        /// <summary>
        /// Cancel a specific in-flight session. Returns true if the session was found and cancelled.
        /// </summary>
        public bool CancelSession(string sessionId)
        {
            // Only signals the token and leaves the entry in the dictionary. It returns true
            // whenever an entry exists, even if that session was already cancelled.
            if (_sessionCancellations.TryGetValue(sessionId, out var cts))
            {
                // Code running the session must watch this token for the cancel to have any
                // effect.
                cts.Cancel();
                LogDebug("CancelSession", $"Cancellation signalled for session '{sessionId}'");
                return true;
            }
            LogDebug("CancelSession", $"No active session '{sessionId}' to cancel");
            return false;
        }

        /// <summary>
        /// Check if a topic is a cancel topic for this agent.
        /// Matches: $SYS/Calrorel/Agents/{name}/cancel/{sessionId} or {interactionTopic}/{sessionId}/cancel
        /// </summary>
        public bool TryHandleCancelTopic(string topic)
        {
            // A cheap early exit: any topic without "/cancel" in it is not a cancel topic for
            // either form below.
            if (!topic.Contains("/cancel")) return false;

            // $SYS/Calrorel/Agents/{name}/cancel/{sessionId}
            var systemCancelPrefix = $"$SYS/Calrorel/Agents/{Name}/cancel/";
            if (topic.StartsWith(systemCancelPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // Everything after the system prefix is taken as the session id. The prefix match
                // ignores case, so a differently cased agent name still matches.
                var sessionId = topic.Substring(systemCancelPrefix.Length);
                if (!string.IsNullOrEmpty(sessionId))
                    return CancelSession(sessionId);
            }

            // {interactionTopic}/{sessionId}/cancel
            if (!string.IsNullOrEmpty(_config.InteractionTopic) &&
                topic.StartsWith(_config.InteractionTopic, StringComparison.OrdinalIgnoreCase))
            {
                // For example, with InteractionTopic "chat", the topic "chat/abc/cancel" leaves
                // "/abc/cancel". Trimming the leading slash and removing "/cancel" gives the
                // session id "abc".
                var rest = topic.Substring(_config.InteractionTopic.Length);
                if (rest.EndsWith("/cancel", StringComparison.OrdinalIgnoreCase))
                {
                    // An empty result, as for "chat/cancel", is rejected below and the method
                    // returns false.
                    var sessionId = rest.TrimStart('/').Replace("/cancel", "");
                    if (!string.IsNullOrEmpty(sessionId))
                        return CancelSession(sessionId);
                }
            }

            return false;
        }

        private async Task<(bool providerAvailable, bool modelFound, List<string> availableModels)> CheckProviderAndModelAsync()
        {
            try
            {
                // The provider name picks both the health endpoint and the JSON shape of the model
                // list parsed after it.
                var provider = _config.Provider.ToLowerInvariant();
                string jsonContent;

                if (provider == "ollama")
                {
                    // Ollama health check
                    var response = await _httpClient.GetAsync("/api/tags");
                    if (!response.IsSuccessStatusCode)
                        return (false, false, new List<string>());

                    jsonContent = await response.Content.ReadAsStringAsync();
                }
                else if (provider == "anthropic")
                {
                    // Anthropic check requires an API key
                    if (string.IsNullOrEmpty(_config.ApiKey))
                        return (false, false, new List<string>());

                    // If the model list cannot be fetched, assume the provider is up
                    var response = await _httpClient.GetAsync("/v1/models");
                    // For Anthropic, a failed model list is read as "up, model present", returning
                    // an empty list. A failed list for Ollama or an OpenAI-style API means
                    // unavailable.
                    if (!response.IsSuccessStatusCode)
                        return (true, true, new List<string>()); // Assume model exists

                    jsonContent = await response.Content.ReadAsStringAsync();
                }
                else
                {
                    // OpenAI/Mistral health check
                    var response = await _httpClient.GetAsync("/v1/models");
                    if (!response.IsSuccessStatusCode)
                        return (false, false, new List<string>());

                    jsonContent = await response.Content.ReadAsStringAsync();
                }

                // Malformed JSON throws here and lands in the catch below, which reports the
                // provider as unavailable.
                var json = JObject.Parse(jsonContent);
                var availableModels = new List<string>();

                if (provider == "ollama")
                {
                    var models = json["models"] as JArray;
                    if (models != null)
                    {
                        // Ollama lists models under "models" by "name". Entries without a name are
                        // dropped.
                        availableModels = models
                            .Select(m => m["name"]?.ToString() ?? "")
                            .Where(n => !string.IsNullOrEmpty(n))
                            .ToList();
                    }
                }
                else
                {
                    // OpenAI-style and Anthropic responses list models under "data" by "id". If
                    // "data" is absent, the list stays empty.
                    var dataArray = json["data"] as JArray;
                    if (dataArray != null)
                    {
                        availableModels = dataArray
                            .Select(m => m["id"]?.ToString() ?? "")
                            .Where(n => !string.IsNullOrEmpty(n))
                            .ToList();
                    }
                }

                // Check if configured model is available
                var configModel = _config.Model;
                bool modelFound;

                // For Ollama, the tag after ':' may differ. Configured "llama3" matches available
                // "llama3:latest" through the second test, and configured "llama3:8b" matches
                // available "llama3" through the third.
                if (provider == "ollama")
                {
                    // Ollama may have tag variants — check for prefix match
                    modelFound = availableModels.Any(m =>
                        m.Equals(configModel, StringComparison.OrdinalIgnoreCase) ||
                        m.Split(':')[0].Equals(configModel, StringComparison.OrdinalIgnoreCase) ||
                        m.Equals(configModel.Split(':')[0], StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    // Other providers need an exact id match, ignoring case only.
                    modelFound = availableModels.Any(m =>
                        m.Equals(configModel, StringComparison.OrdinalIgnoreCase));
                }

                return (true, modelFound, availableModels);
            }
            catch
            {
                // Any failure, including network errors, timeouts and parse errors, is treated as
                // "provider unavailable", so StartAsync logs a warning instead of failing.
                return (false, false, new List<string>());
            }
        }
    }
}
