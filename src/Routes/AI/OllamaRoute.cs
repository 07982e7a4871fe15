/*
 * Connects a route to an Ollama server's HTTP chat API. It turns trigger and store payloads into
 * chat requests and publishes each JSON result on the "{Name}/llm/response" topic. StartAsync
 * probes /api/tags for the configured model and publishes a capabilities document under $SYS,
 * while StopAsync disposes the HttpClient and drops every session history. GenerateResponseAsync
 * is the shared path for all requests: it builds messages from an optional system prompt, stored
 * history and the new prompt, offers tools from the configured MCP client routes, runs one round
 * of tool calls and records per-model metrics. GetOllamaConfig builds an OllamaConfig from a
 * route's LLM_CONFIG block.
 */
using TalroTix.Routes.Base;
using TalroTix.Station;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

using static TalroTix.Station.Logger;
using TalroTix.LOT;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// Configuration for Ollama LLM integration
    /// </summary>
    public class OllamaConfig
    {
        /// <summary>
        /// Used as the HttpClient base address, so "/api/tags" and "/api/chat" resolve against it;
        /// a string that is not a valid absolute URI makes the constructor throw.
        /// </summary>
        public string BaseUrl { get; set; } = "http://localhost:11434";
        /// <summary>
        /// Compared with the server's model list in CheckOllamaAvailabilityAsync, ignoring case and
        /// any ":tag" suffix, and sent as the model field of every chat request.
        /// </summary>
        public string Model { get; set; } = "llama3.2";
        /// <summary>
        /// Sent unchanged as options.temperature on each chat request.
        /// </summary>
        public double Temperature { get; set; } = 0.7;
        /// <summary>
        /// Sent as options.num_predict, the Ollama option that caps how many tokens a reply may
        /// generate.
        /// </summary>
        public int MaxTokens { get; set; } = 2048;
        /// <summary>
        /// An empty value means no system message is sent unless a caller passes its own system
        /// prompt to GenerateResponseAsync.
        /// </summary>
        public string SystemPrompt { get; set; } = "";
        /// <summary>
        /// Names of McpClientRoute routes whose tools are offered to the model; names that do not
        /// resolve to such a route are skipped without a message.
        /// </summary>
        public List<string> McpRoutes { get; set; } = new List<string>();
    }

    /// <summary>
    /// Ollama LLM Route - Connects to local Ollama instance for LLM operations
    /// Supports in-memory conversation history per session
    /// </summary>
    public class OllamaRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IStorableRoute
    {
        #region Fields & Properties

        /// <summary>
        /// Read on every request, so settings are fixed once the route is built; the constructor
        /// rejects null.
        /// </summary>
        private readonly OllamaConfig _config;
        /// <summary>
        /// Guards StartAsync and StopAsync so that repeated calls to either one do nothing.
        /// </summary>
        private bool _isRunning;
        /// <summary>
        /// Set to null by StopAsync and created again by StartAsync, so a request that arrives
        /// after a stop and before the next start fails inside the catch blocks.
        /// </summary>
        private HttpClient _httpClient;
        /// <summary>
        /// Counts single messages rather than exchanges, so 20 keeps the last 10 user and assistant
        /// pairs of a session.
        /// </summary>
        private const int MaxHistoryMessages = 20;

        // Registered events by name
        private readonly Dictionary<string, DatabaseEvent> _events = new Dictionary<string, DatabaseEvent>();

        // Store model metrics and conversation history
        private readonly ConcurrentDictionary<string, ModelMetrics> _modelMetrics = new ConcurrentDictionary<string, ModelMetrics>();
        /// <summary>
        /// Keyed by session id; each list is locked while it is appended and trimmed in
        /// SaveConversationHistory.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<ChatMessage>> _conversationHistories = new ConcurrentDictionary<string, List<ChatMessage>>();

        /// <summary>
        /// Used in every topic this route publishes to and in the tool names it offers, as
        /// "{Name}.generate" and "{Name}/llm/response".
        /// </summary>
        public string Name { get; }
        public RouteStatus Status { get; } = new RouteStatus(20);

        #endregion

        #region Constructor

        /// <summary>
        /// Creates the HttpClient at once, so a route can send requests without StartAsync, which
        /// only recreates the client after a stop.
        /// </summary>
        public OllamaRoute(OllamaConfig config, string name)
        {
            // The null checks run before the HttpClient is created, so a null argument throws
            // ArgumentNullException rather than failing on config.BaseUrl.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            Name = name ?? throw new ArgumentNullException(nameof(name));
            _httpClient = new HttpClient { BaseAddress = new Uri(config.BaseUrl) };
            _httpClient.Timeout = TimeSpan.FromMinutes(5); // LLM responses can take time
        }

        #endregion

        #region Lifecycle

        /// <summary>
        /// Starts the Ollama route: validates connectivity and checks model availability.
        /// </summary>
        public async Task StartAsync()
        {
            // The flag is set before any network work, so a second StartAsync that runs during the
            // probe returns at once instead of probing twice.
            if (_isRunning) return;
            _isRunning = true;
            // Only true after StopAsync has disposed and cleared the client.
            if (_httpClient == null)
                _httpClient = new HttpClient { BaseAddress = new Uri(_config.BaseUrl), Timeout = TimeSpan.FromMinutes(5) };
            // Marked connected before the probe, so the status reads connected even when the
            // server cannot be reached.
            Status.RecordConnected();

            // Never throws; on any failure the tuple reports the server as unavailable with an
            // empty model list.
            var (isAvailable, modelFound, availableModels) = await CheckOllamaAvailabilityAsync();

            // Capabilities are published only when the server answered; if it did not, nothing is
            // published until the route is started again.
            if (isAvailable)
            {
                // A missing model only warns when the server listed other models; when it listed
                // none, the success message is logged although model_validated is published as
                // false.
                if (!modelFound && availableModels.Count > 0)
                {
                    await LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OllamaRoute", "StartAsync",
                        $"Model '{_config.Model}' not found on Ollama. " +
                        $"Route '{Name}' started but requests will fail until the model is available. " +
                        $"Available models: {string.Join(", ", availableModels)}");
                }
                else
                {
                    await LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OllamaRoute", "StartAsync", $"Ollama LLM route '{Name}' started successfully with model '{_config.Model}'");
                }
                await PublishCapabilitiesToSystemTopics(modelFound, availableModels);
            }
            else
            {
                await LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OllamaRoute", "StartAsync", $"Ollama server not available at {_config.BaseUrl}. Route '{Name}' will retry on first request.");
            }
        }


        /// <summary>
        /// Stops the Ollama route
        /// </summary>
        public async Task StopAsync()
        {
            // Returns early when the route is not running, so the client and histories are kept.
            if (!_isRunning) return;
            _isRunning = false;
            // Each state change on Status has a matching call in StartAsync, so start and stop
            // stay paired.
            Status.RecordDisconnected();

            // The HttpClient is released here and created again on the next start.
            _httpClient?.Dispose();
            // Nulling the field lets StartAsync see that a new client is needed.
            _httpClient = null;
            // All sessions lose their history on stop; metrics in _modelMetrics are kept.
            _conversationHistories.Clear();

            await LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OllamaRoute", "StopAsync", "Ollama LLM route '" + Name + "' stopped");
        }

        /// <summary>
        /// Checks if Ollama API is available and model exists
        /// </summary>
        private async Task<(bool isAvailable, bool modelFound, List<string> availableModels)> CheckOllamaAvailabilityAsync()
        {
            try
            {
                // Any exception here, such as a refused connection or a timeout, falls through to
                // the bare catch and reports the server as unavailable.
                var response = await _httpClient.GetAsync("/api/tags");
                if (!response.IsSuccessStatusCode)
                    return (false, false, new List<string>());

                var content = await response.Content.ReadAsStringAsync();
                var result = JObject.Parse(content);
                var models = new List<string>();

                // A reply without a "models" array is still treated as a reachable server with no
                // models.
                var modelsArray = result["models"] as JArray;
                if (modelsArray != null)
                {
                    // Entries without a "name" turn into empty strings and are dropped, so the
                    // list holds only real model names.
                    models = modelsArray.Select(m => m["name"]?.ToString() ?? "").Where(n => !string.IsNullOrEmpty(n)).ToList();
                }

                var configModel = _config.Model;
                // Matches an exact name, a listed name without its tag, or the configured name
                // without its tag: "llama3.2" matches a listed "llama3.2:latest" by the second
                // test, and "llama3.2:latest" matches a listed "llama3.2" by the third.
                var modelFound = models.Any(m =>
                    string.Equals(m, configModel, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(m.Split(':')[0], configModel, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(m, configModel.Split(':')[0], StringComparison.OrdinalIgnoreCase)
                );

                return (true, modelFound, models);
            }
            catch
            {
                return (false, false, new List<string>());
            }
        }

        #endregion

        #region Trigger Methods

        /// <summary>
        /// targetName and clientId do not affect the request: the prompt always goes to the
        /// "default" session, shared by every caller that asks for history.
        /// </summary>
        public async Task TriggerAsync(string targetName, string payload, string clientId)
        {
            try
            {
                // If the payload is not a JSON object, the whole payload is used as the prompt.
                var prompt = payload;
                var useHistory = false;

                try
                {
                    // Deserializing into a dictionary throws for plain text or a JSON string, and
                    // the catch below keeps the raw payload; a payload of "null" yields null and
                    // likewise keeps it.
                    var data = JsonConvert.DeserializeObject<Dictionary<string, object>>(payload);
                    if (data != null)
                    {
                        // A JSON null "prompt" value falls back to the whole payload.
                        prompt = data.GetValueOrDefault("prompt", payload)?.ToString() ?? payload;
                        // Works for a JSON boolean or a string: true becomes "True", then "true",
                        // while "yes" or 1 leave history off.
                        useHistory = data.GetValueOrDefault("use_history", false)?.ToString()?.ToLower() == "true";
                    }
                }
                catch { /* Not JSON, use as plain prompt */ }

                // The reply JSON is published like a STORE reply. GenerateResponseAsync catches its
                // own errors and returns success=false, so this path records success and logs
                // success even when generation failed.
                var response = await GenerateResponseAsync(prompt, useHistory);
                // The same topic is used by Store and StoreAsync, so subscribers cannot tell which
                // entry point produced a reply.
                StationRuntime.SendPublishOfTopic($"{Name}/llm/response", response, "OllamaRoute", 0, false);
                // Recorded on top of the RecordSuccess or RecordError that GenerateResponseAsync
                // already made for the same request.
                Status.RecordSuccess();
                await LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OllamaRoute", "TriggerAsync", "Successfully generated response for route '" + Name + "'");
            }
            catch (Exception ex)
            {
                // Reached only if publishing or logging throws, since GenerateResponseAsync does
                // not rethrow.
                Status.RecordError();
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OllamaRoute", "TriggerAsync", "Error in TriggerAsync: " + ex.Message);
            }
        }

        #endregion

        #region LLM Operations

        /// <summary>
        /// Sends prompt to Ollama and returns a JSON result with the response text,
        /// or a JSON error result on failure.
        /// </summary>
        public async Task<string> GenerateResponseAsync(string prompt, bool useHistory = false, string systemPrompt = null, string sessionId = "default")
        {
            // Started before the request is built, so the measured time includes tool discovery,
            // any tool calls and the second request.
            var stopwatch = Stopwatch.StartNew();

            try
            {
                // Typed as object so that ChatMessage values, the raw assistant JObject and
                // anonymous tool replies can share one list.
                var messages = new List<object>();

                // A null systemPrompt uses the configured one, while an empty string passed by the
                // caller suppresses the system message.
                var effectiveSystemPrompt = systemPrompt ?? _config.SystemPrompt;
                if (!string.IsNullOrEmpty(effectiveSystemPrompt))
                {
                    // Order matters to the model: system message first, then stored history, then
                    // the new user message.
                    messages.Add(new ChatMessage { Role = "system", Content = effectiveSystemPrompt });
                }

                if (useHistory)
                {
                    // Works on a copy of the stored list, so saving the new exchange later does
                    // not change the list being sent.
                    var history = LoadConversationHistory(sessionId);
                    messages.AddRange(history);
                }

                var userMessage = new ChatMessage { Role = "user", Content = prompt };
                messages.Add(userMessage);

                // Looked up on every request, so tools of MCP routes that appear or disappear are
                // reflected without a restart.
                var availableTools = GetAvailableMcpTools();
                object requestData;

                // The tools field is left out entirely when no tools exist, rather than sent as an
                // empty array.
                if (availableTools.Any())
                {
                    // Holds a reference to the messages list, so messages added after this point
                    // are part of any later serialization of requestData.
                    requestData = new
                    {
                        model = _config.Model,
                        messages = messages,
                        tools = availableTools,
                        stream = false,
                        options = new { temperature = _config.Temperature, num_predict = _config.MaxTokens }
                    };
                }
                else
                {
                    requestData = new
                    {
                        model = _config.Model,
                        messages = messages,
                        stream = false,
                        options = new { temperature = _config.Temperature, num_predict = _config.MaxTokens }
                    };
                }

                var json = JsonConvert.SerializeObject(requestData);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync("/api/chat", content);
                // A non-success status throws here and goes to the catch, which returns a
                // success=false result.
                response.EnsureSuccessStatusCode();

                var responseJson = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<JObject>(responseJson);

                // Tool calls of the reply run on their MCP routes; their results go back to the
                // model in one more request, whose reply is the answer.
                if (result?["message"]?["tool_calls"] is JArray toolCalls && toolCalls.Count > 0)
                {
                    // The assistant message with its tool_calls goes back to the model first, so
                    // each tool reply that follows answers a call it made.
                    messages.Add(result["message"]!);
                    foreach (var toolCall in toolCalls)
                    {
                        // System.Text.Json turns object values into JsonElement instances, and
                        // those are what the MCP route receives; calls whose arguments are not an
                        // object get an empty dictionary.
                        var arguments = toolCall["function"]?["arguments"] is JObject argumentsObject
                            ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(argumentsObject.ToString())!
                            : new Dictionary<string, object>();
                        // A call without a function name passes an empty string, which
                        // ExecuteMcpTool rejects with an error object sent back as the tool reply.
                        messages.Add(new { role = "tool", content = await ExecuteMcpTool(toolCall["function"]?["name"]?.ToString() ?? "", arguments) });
                    }

                    // Re-serializing requestData picks up the assistant and tool messages added
                    // above, because the anonymous object shares the messages list.
                    json = JsonConvert.SerializeObject(requestData);
                    response = await _httpClient.PostAsync("/api/chat", new StringContent(json, Encoding.UTF8, "application/json"));
                    response.EnsureSuccessStatusCode();
                    // Only one round of tool calls runs; if this second reply asks for tools
                    // again, its content, possibly empty, is used as the answer.
                    result = JsonConvert.DeserializeObject<JObject>(await response.Content.ReadAsStringAsync());
                }

                // A reply without message.content becomes an empty response rather than an error.
                var assistantResponse = result?["message"]?["content"]?.ToString() ?? "";

                stopwatch.Stop();

                // Only the user prompt and the final answer are stored; system prompts, tool calls
                // and tool replies are never kept in history.
                if (useHistory)
                {
                    SaveConversationHistory(sessionId, userMessage, new ChatMessage { Role = "assistant", Content = assistantResponse });
                }

                Status.RecordSuccess();
                // The two counts are string lengths in characters of the prompt and the answer.
                UpdateModelMetrics(_config.Model, stopwatch.ElapsedMilliseconds, true, prompt.Length, assistantResponse.Length);

                var historyCount = 0;
                // Read after the save, so the count includes the new pair; for example a new
                // session reports 2.
                if (useHistory && _conversationHistories.TryGetValue(sessionId, out var hist))
                {
                    historyCount = hist.Count;
                }

                // The success shape adds session_id, use_history and history_count, which the
                // error shape below does not carry.
                return JsonConvert.SerializeObject(new
                {
                    success = true,
                    model = _config.Model,
                    route = Name,
                    session_id = sessionId,
                    prompt = prompt,
                    response = assistantResponse,
                    use_history = useHistory,
                    history_count = historyCount,
                    response_time_ms = stopwatch.ElapsedMilliseconds,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                Status.RecordError();
                // prompt may be null here, which is why its length is guarded while the success
                // path reads it directly.
                UpdateModelMetrics(_config.Model, stopwatch.ElapsedMilliseconds, false, prompt?.Length ?? 0, 0, ex.Message);

                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OllamaRoute", "GenerateResponseAsync", "Error generating response: " + ex.Message);

                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    model = _config.Model,
                    route = Name,
                    prompt = prompt,
                    error = ex.Message,
                    response_time_ms = stopwatch.ElapsedMilliseconds,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
            }
        }

        /// <summary>
        /// Clears conversation history for a session
        /// </summary>
        public void ClearConversationHistory(string sessionId = "default")
        {
            // Removing a session that does not exist does nothing, and the message below is logged
            // either way.
            _conversationHistories.TryRemove(sessionId, out _);
            // The log task is not awaited, so the method returns before logging finishes.
            LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OllamaRoute", "ClearConversationHistory", $"Cleared conversation history for session '{sessionId}'");
        }

        private List<ChatMessage> LoadConversationHistory(string sessionId)
        {
            if (_conversationHistories.TryGetValue(sessionId, out var history))
            {
                // Returns a copy so callers can extend the list without touching the stored
                // history.
                return new List<ChatMessage>(history);
            }
            // A session with no stored history, including one just cleared, starts from an empty
            // list.
            return new List<ChatMessage>();
        }

        private void SaveConversationHistory(string sessionId, ChatMessage userMessage, ChatMessage assistantMessage)
        {
            // GetOrAdd gives each session one shared list, and the lock below keeps concurrent
            // saves for the same session from interleaving.
            var history = _conversationHistories.GetOrAdd(sessionId, _ => new List<ChatMessage>());

            lock (history)
            {
                history.Add(userMessage);
                history.Add(assistantMessage);

                // Trim to max size
                if (history.Count > MaxHistoryMessages)
                {
                    // Drops the oldest entries: at 22 messages, RemoveRange(0, 2) removes the
                    // first user and assistant pair, and since pairs are added together the list
                    // still starts with a user message.
                    history.RemoveRange(0, history.Count - MaxHistoryMessages);
                }
            }

            // Reads history.Count outside the lock, so another save on the same session may
            // already have changed the number logged.
            LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OllamaRoute", "SaveConversationHistory", $"Saved conversation for session '{sessionId}'. Total messages: {history.Count}");
        }

        /// <summary>
        /// Gets MCP tools available for LLM integration
        /// </summary>
        private List<object> GetAvailableMcpTools()
        {
            var tools = new List<object>();
            // An empty McpRoutes list yields no tools, and GenerateResponseAsync then leaves the
            // tools field out.
            foreach (var mcpRouteName in _config.McpRoutes)
            {
                // Routes of any other type under a listed name are skipped.
                if (RouteHandler.TryGetStorableRoute(mcpRouteName, out var route) && route is McpClientRoute mcpRoute)
                {
                    var mcpTools = mcpRoute.GetAvailableTools();
                    foreach (var tool in mcpTools)
                    {
                        try
                        {
                            // Description and Parameters are read dynamically, so a value without
                            // them throws and is handled by the catch below.
                            var toolInfo = (dynamic)tool.Value;
                            // The name is the MCP route name, a dot and the tool key, which
                            // ExecuteMcpTool splits at the first dot to find the route again.
                            var toolDefinition = new
                            {
                                type = "function",
                                function = new
                                {
                                    name = mcpRouteName + "." + tool.Key,
                                    description = (object)toolInfo?.Description?.ToString() ?? "",
                                    parameters = new
                                    {
                                        type = "object",
                                        properties = (object)toolInfo?.Parameters ?? new Dictionary<string, object>(),
                                        required = new string[0]
                                    }
                                }
                            };

                            // A tool that failed to convert is left out, while the remaining tools
                            // are still offered.
                            tools.Add(toolDefinition);
                        }
                        catch (Exception ex)
                        {
                            // The warning is not awaited, so the loop continues at once.
                            LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OllamaRoute", "GetAvailableMcpTools", "Error converting MCP tool to Ollama format: " + ex.Message);
                        }
                    }
                }
            }

            return tools;
        }

        /// <summary>
        /// Executes an MCP tool (called by the LLM)
        /// </summary>
        private async Task<string> ExecuteMcpTool(string toolCall, Dictionary<string, object> arguments)
        {
            try
            {
                // Splitting into at most two parts keeps dots in the tool name: "files.read.text"
                // gives route "files" and tool "read.text".
                var parts = toolCall.Split('.', 2);
                // The route name ends at the first dot, and the tool name may hold more dots. A
                // name without a dot returns an error object rather than throwing.
                if (parts.Length != 2)
                {
                    // Errors are returned as JSON strings rather than thrown, so the model
                    // receives them as the tool's reply.
                    return JsonConvert.SerializeObject(new { error = "Invalid tool call format" });
                }

                var mcpRouteName = parts[0];
                var toolName = parts[1];

                // The route is looked up again at call time, so a route removed since the tool
                // list was built yields the "not found" reply.
                if (RouteHandler.TryGetStorableRoute(mcpRouteName, out var route) && route is McpClientRoute mcpRoute)
                {
                    var result = await mcpRoute.ExecuteToolAsync(toolName, arguments);
                    return result;
                }

                return JsonConvert.SerializeObject(new { error = "MCP route '" + mcpRouteName + "' not found" });
            }
            catch (Exception ex)
            {
                // Any exception from the MCP route is also returned as the tool's reply instead of
                // failing the whole chat request.
                return JsonConvert.SerializeObject(new { error = ex.Message });
            }
        }

        /// <summary>
        /// Updates model metrics
        /// </summary>
        private void UpdateModelMetrics(string model, long latencyMs, bool success, int promptTokens, int completionTokens, string error = "")
        {
            // The first call for a model stores the new entry, and later calls change the existing
            // entry in place through the update function.
            var metrics = _modelMetrics.AddOrUpdate(model,
                new ModelMetrics
                {
                    ModelName = model,
                    RequestCount = 1,
                    AverageLatencyMs = latencyMs,
                    MinLatencyMs = latencyMs,
                    MaxLatencyMs = latencyMs,
                    SuccessCount = success ? 1 : 0,
                    FailureCount = success ? 0 : 1,
                    TotalPromptTokens = promptTokens,
                    TotalCompletionTokens = completionTokens,
                    LastExecuted = DateTime.UtcNow,
                    FirstExecuted = DateTime.UtcNow,
                    LastError = error
                },
                (key, existing) =>
                {
                    existing.RequestCount++;
                    // Computes the running mean from the old mean: after one request of 100 ms, a
                    // second of 300 ms gives (100 × 1 + 300) / 2 = 200.
                    existing.AverageLatencyMs = (existing.AverageLatencyMs * (existing.RequestCount - 1) + latencyMs) / existing.RequestCount;
                    existing.MinLatencyMs = Math.Min(existing.MinLatencyMs, latencyMs);
                    existing.MaxLatencyMs = Math.Max(existing.MaxLatencyMs, latencyMs);
                    existing.TotalPromptTokens += promptTokens;
                    existing.TotalCompletionTokens += completionTokens;
                    existing.LastExecuted = DateTime.UtcNow;

                    // LastError is only overwritten on failure, so it keeps the most recent error
                    // across later successful requests.
                    if (success)
                        existing.SuccessCount++;
                    else
                    {
                        existing.FailureCount++;
                        existing.LastError = error;
                    }

                    return existing;
                });

            // Publish metrics to $SYS topics (fire-and-forget)
            _ = Task.Run(async () =>
            {
                try
                {
                    // Serialized when the background task runs, not when the update happened, so
                    // the values come from the shared entry at that moment.
                    var metricsData = JsonConvert.SerializeObject(new
                    {
                        model = model,
                        route = Name,
                        requestCount = metrics.RequestCount,
                        averageLatencyMs = Math.Round(metrics.AverageLatencyMs, 2),
                        minLatencyMs = metrics.MinLatencyMs,
                        maxLatencyMs = metrics.MaxLatencyMs,
                        successCount = metrics.SuccessCount,
                        failureCount = metrics.FailureCount,
                        successRate = Math.Round(metrics.SuccessRate, 2),
                        totalPromptTokens = metrics.TotalPromptTokens,
                        totalCompletionTokens = metrics.TotalCompletionTokens,
                        totalTokensUsed = metrics.TotalPromptTokens + metrics.TotalCompletionTokens,
                        performanceRating = metrics.PerformanceRating,
                        firstExecuted = metrics.FirstExecuted.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        lastExecuted = metrics.LastExecuted.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        lastError = metrics.LastError,
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    }, Formatting.Indented);

                    // Published on the same $SYS route prefix as the capabilities document, under
                    // "Metrics".
                    StationRuntime.SendPublishOfTopic($"$SYS/Calrorel/Routes/{Name}/Metrics", metricsData, "OllamaRoute", 0, true);
                }
                catch (Exception ex)
                {
                    // Publishing errors are only logged; they never reach the request that
                    // produced the metrics.
                    await LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "OllamaRoute", "UpdateModelMetrics", "Error publishing metrics: " + ex.Message);
                }
            });
        }


        #endregion

        #region System Topics Publication

        /// <summary>
        /// Publishes capabilities to $SYS topics
        /// </summary>
        private async Task PublishCapabilitiesToSystemTopics(bool modelValidated = true, List<string> availableModels = null)
        {
            try
            {
                // The method_signatures strings are examples of how callers address this route and
                // are published as text; nothing here parses them.
                var capabilities = new
                {
                    route_name = Name,
                    capability_type = "LLM",
                    provider = "Ollama",
                    base_url = _config.BaseUrl,
                    configured_model = _config.Model,
                    model_validated = modelValidated,
                    available_models = availableModels ?? new List<string>(),
                    temperature = _config.Temperature,
                    max_tokens = _config.MaxTokens,
                    system_prompt = _config.SystemPrompt,
                    supported_operations = new[]
                    {
                        "text_generation",
                        "conversation_history",
                        "system_prompts",
                        "streaming_support"
                    },
                    method_signatures = new
                    {
                        generate = "CALL LLM \"" + Name + ".generate\" WITH (prompt = \"Hello!\") RETURN AS {response}",
                        chat = "CALL LLM \"" + Name + ".chat\" WITH (prompt = \"Continue conversation\", use_history = \"true\") RETURN AS {response}",
                        clear_history = "CALL LLM \"" + Name + ".clear_history\" WITH () RETURN AS {result}"
                    },
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                };

                var capabilitiesJson = JsonConvert.SerializeObject(capabilities, Formatting.Indented);
                // Runs only from StartAsync when the server answered, so a route whose server was
                // unreachable at start publishes no capabilities.
                StationRuntime.SendPublishOfTopic($"$SYS/Calrorel/Routes/{Name}/Capabilities", capabilitiesJson, "OllamaRoute", 0, true);
            }
            catch (Exception ex)
            {
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OllamaRoute", "PublishCapabilitiesToSystemTopics", "Error publishing capabilities: " + ex.Message);
            }
        }

        #endregion

        #region IEventBasedRoute Implementation

        /// <summary>
        /// Only logs the event name; the context dictionary is not read.
        /// </summary>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> context)
        {
            await LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OllamaRoute", "ExecuteEventAsync", "Event '" + eventName + "' executed");
        }

        public IEnumerable<DatabaseEvent> GetEvents() => _events.Values;
        public void RemoveEvent(string eventName) => _events.Remove(eventName);
        /// <summary>
        /// Adding an event with an existing name replaces the earlier one.
        /// </summary>
        public void AddEvent(DatabaseEvent dbEvent) => _events[dbEvent.Name] = dbEvent;

        #endregion

        #region IStorableRoute Implementation

        /// <summary>
        /// Store method implementation for IStorableRoute interface.
        /// Enables programmatic LLM text generation through the standard StoreData call pattern.
        /// For async operations, consider using StoreAsync instead.
        /// </summary>
        public void Store(string targetName, string payload, Dictionary<string, LOT.ModelProvider.ModelField> fields = null)
        {
            // Fire and forget for sync Store method
            _ = Task.Run(async () =>
            {
                // Runs on a background task, so Store returns before the request is sent and any
                // error is only logged.
                try
                {
                    // A targetName of exactly "chat" turns on the default session's history; any
                    // other target generates without history.
                    var response = await GenerateResponseAsync(payload, targetName == "chat", null);

                    // Publish response to output topic
                    var outputTopic = $"{Name}/llm/response";
                    StationRuntime.SendPublishOfTopic(outputTopic, response, "OllamaRoute", 0, false);
                }
                catch (Exception ex)
                {
                    // Since GenerateResponseAsync does not rethrow, this catch only sees failures
                    // while publishing.
                    Status.RecordError();
                    await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OllamaRoute", "Store", "Error: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Async store method for proper async LLM operations.
        /// </summary>
        public async Task StoreAsync(string targetName, string payload, Dictionary<string, LOT.ModelProvider.ModelField> fields = null)
        {
            try
            {
                // Same behaviour as Store, but awaited, so the caller resumes only after the reply
                // has been published.
                var response = await GenerateResponseAsync(payload, targetName == "chat", null);

                var outputTopic = $"{Name}/llm/response";
                StationRuntime.SendPublishOfTopic(outputTopic, response, "OllamaRoute", 0, false);
            }
            catch (Exception ex)
            {
                Status.RecordError();
                await LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OllamaRoute", "StoreAsync", "Error: " + ex.Message);
            }
        }

        #endregion

        #region Public API Methods

        /// <summary>
        /// Gets performance metrics for this route
        /// </summary>
        public Dictionary<string, ModelMetrics> GetModelMetrics()
        {
            // Copies the dictionary, so later models added to _modelMetrics do not appear in the
            // returned one.
            return new Dictionary<string, ModelMetrics>(_modelMetrics);
        }

        #endregion


        #region Configuration Parsing Helper

        /// <summary>
        /// Parses the route's LLM_CONFIG block and creates OllamaConfig
        /// </summary>
        public static OllamaConfig GetOllamaConfig(RouteProvider route)
        {
            // Block types are compared without regard to case, and only the first LLM_CONFIG block
            // is used.
            var llmBlock = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("LLM_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (llmBlock == null)
                throw new ArgumentException("Missing LLM_CONFIG block");

            // The three string settings go through GetResolvedSetting with the same defaults as
            // OllamaConfig.
            var config = new OllamaConfig
            {
                BaseUrl = RouteHandler.GetResolvedSetting(llmBlock.Settings, "BASE_URL", "http://localhost:11434"),
                Model = RouteHandler.GetResolvedSetting(llmBlock.Settings, "MODEL", "llama3.2"),
                SystemPrompt = RouteHandler.GetResolvedSetting(llmBlock.Settings, "SYSTEM_PROMPT", "")
            };

            // A TEMPERATURE or MAX_TOKENS value that does not parse leaves the default in place.
            // The double is parsed with the invariant culture's number format.
            if (llmBlock.Settings.TryGetValue("TEMPERATURE", out var tempStr) && double.TryParse(RouteHandler.ResolveConfigValue(tempStr), NumberStyles.Float, CultureInfo.InvariantCulture, out double temp))
                config.Temperature = temp;

            // Parsed with the current culture's settings, unlike TEMPERATURE.
            if (llmBlock.Settings.TryGetValue("MAX_TOKENS", out var maxTokensStr) && int.TryParse(RouteHandler.ResolveConfigValue(maxTokensStr), out int maxTokens))
                config.MaxTokens = maxTokens;

            // The raw value is checked for emptiness before it is resolved, so an entry that
            // resolves to an empty string gives an empty route list.
            if (llmBlock.Settings.TryGetValue("MCP_ROUTES", out var mcpRoutesStr) && !string.IsNullOrEmpty(mcpRoutesStr))
            {
                // Entries are split on commas and trimmed: "mcpA, mcpB,," yields "mcpA" and
                // "mcpB".
                config.McpRoutes = RouteHandler.ResolveConfigValue(mcpRoutesStr).Split(',', StringSplitOptions.RemoveEmptyEntries)
                                               .Select(r => r.Trim()).ToList();
            }


            return config;
        }

        #endregion

    }

    /// <summary>
    /// Chat message structure for conversation history
    /// </summary>
    public class ChatMessage
    {
        /// <summary>
        /// The lowercase names match the role and content fields of Ollama chat messages, so these
        /// objects serialize straight into requests.
        /// </summary>
        [JsonProperty("role")]
        public string Role { get; set; } = "";

        [JsonProperty("content")]
        public string Content { get; set; } = "";
    }
}
