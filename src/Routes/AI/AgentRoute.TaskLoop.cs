// ═══════════════════════════════════════════════════════════════════════════════
// AgentRoute — AI Agent Route
// ═══════════════════════════════════════════════════════════════════════════════
// Generic AI agent that can use ALL available tools:
//   - MCP tools
//   - Cylelix tools (any route's APIs)
//   - Learned SQL knowledge
//   - MCP resources
//
// The agent loop: Task → LLM → Tool Calls → Execute → LLM → ... → Answer
// Uses OpenAI function calling protocol (compatible with Anthropic, Ollama, etc.)
//
// Message topics:
//   In:  $SYS/Calrorel/Agents/<agentName>/exec
//   Out: $SYS/Calrorel/Agents/<agentName>/exec/output
//
// System Topics:
//   $SYS/Calrorel/Agents/<agentName>/api/Status
//   $SYS/Calrorel/Agents/<agentName>/api/Metrics
//   $SYS/Calrorel/Agents/<agentName>/api/Config
//   $SYS/Calrorel/Agents/<agentName>/api/Providers
//   $SYS/Calrorel/Agents/<agentName>/api/Models
// ═══════════════════════════════════════════════════════════════════════════════

using TalroTix.Routes.Base;
using TalroTix.LOT;
using TalroTix.Station;
using System.Collections.Concurrent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ModelContextProtocol;
using ModelContextProtocol.Client;

namespace TalroTix.Routes.AI;

public partial class AgentRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IStorableRoute
{
    /// <summary>
    /// Runs one agent request for a session. It parses the raw payload and builds a message list
    /// from the system prompt, the saved history and the new user message. It then alternates
    /// between a tool-aware LLM call and running the tool calls the model asks for, until the model
    /// answers without tools or the iteration limit is reached. Tool results are appended as tool
    /// messages so the next LLM call sees them, and oversized non-image, non-PDF results are
    /// replaced by a reference to a broker topic. Progress goes out as stream updates and, when
    /// enabled, into a trace, and the per-session activity, cancellation and mode entries are
    /// removed on each of the four return paths. Every outcome (answer, iteration limit,
    /// cancellation or another exception) is returned as a JSON string rather than thrown.
    /// </summary>
    public async Task<string> ExecuteTaskAsync(string? task, string sessionId = "default", bool useHistory = true, bool streaming = false, bool isSystem = false)
    {
        // Times the whole request; its elapsed time feeds the complete event, the metrics and each
        // of the returned JSON results.
        var sessionStopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Only LLM rounds that requested tools increment iteration; the round that yields the
        // final answer does not, so an answer given with no tool use reports iterations = 0.
        var iteration = 0;
        var toolCallsMade = 0;

        LogDebug("ExecuteTaskAsync", $">>> ENTRY — sessionId={sessionId}, rawPayloadLength={task?.Length ?? 0}");

        // Parse task input — may be JSON with {text, session_id} or plain text
        var actualTask = task;
        // actualTask is the text used for logs, the trace and the returned question, while
        // userContent is what the model receives as the user message; the two differ only when a
        // JSON payload carries an image or pdf field.
        var userContent = task;
        try
        {
            // Only payloads whose first non-blank character is '{' are tried as JSON, and a parse
            // error falls to the empty catch so the raw text is used unchanged. Example:
            // {"text":"list tables","session_id":"s7","mode":"insight"} gives actualTask "list
            // tables", sessionId "s7" and stores insight mode for s7.
            if (task.TrimStart().StartsWith("{"))
            {
                var jInput = JObject.Parse(task);
                // 'text' is preferred over 'message'; if neither exists, the whole JSON string
                // becomes the task.
                actualTask = jInput["text"]?.ToString() ?? jInput["message"]?.ToString() ?? task;
                // A payload with an image or PDF stays whole in the user message, where
                // ConvertMessagesForProvider builds the provider's vision or document form.
                if (jInput["image"] == null && jInput["pdf"] == null)
                    userContent = actualTask;
                // A session_id in the payload replaces the sessionId argument, so every dictionary
                // entry, topic and history lookup below uses the payload's value.
                if (jInput["session_id"] != null)
                    sessionId = jInput["session_id"].ToString()!;

                // Handle mode from JSON payload — "insight" or "agent"
                var modeFromPayload = jInput["mode"]?.ToString();
                // The mode is written before IsInsightMode is read below, so a payload can switch
                // the session for this request; an empty or missing mode leaves any earlier entry
                // in place.
                if (!string.IsNullOrEmpty(modeFromPayload))
                    _sessionMode[sessionId] = modeFromPayload;
            }
        }
        catch { /* not JSON, use as-is */ }

        // mode is fixed here for the returned JSON, whereas the per-iteration log re-reads
        // IsInsightMode on each round.
        var mode = IsInsightMode(sessionId) ? "insight" : "agent";
        LogDebug("ExecuteTaskAsync", $"Parsed task: \"{(actualTask?.Length > 300 ? actualTask[..300] + "..." : actualTask)}\" | sessionId={sessionId} | mode={mode}");

        // Start trace
        AgentTraceCollector? trace = null;
        // When tracing is on, the collector stays registered under the session in _activeTraces
        // until one of the exit paths removes and publishes it.
        if (_traceEnabled)
        {
            trace = new AgentTraceCollector(Name, sessionId, _config.Model, _config.Provider, _config.Temperature);
            trace.SetTask(actualTask);
            _activeTraces[sessionId] = trace;
            LogDebug("ExecuteTaskAsync", $"Trace started — id={trace.TraceId}");
        }

        // The token source is stored per session in _sessionCancellations, so it can be reached by
        // session id from outside this method. It is checked at the top of each iteration and
        // before each tool call, passed to the LLM call, and disposed in the finally block.
        var cts = new CancellationTokenSource();
        _sessionCancellations[sessionId] = cts;
        var ct = cts.Token;

        try
        {
            // Resets the session's stream step counter and marks the session active with its start
            // time before the 'start' update is published.
            _sessionStreamSteps[sessionId] = 0;
            _activeSessions[sessionId] = DateTime.UtcNow;
            LogDebug("ExecuteTaskAsync", $"Active sessions: [{string.Join(", ", _activeSessions.Keys)}]");
            PublishStreamUpdate("start", $"Processing: {actualTask}", sessionId, null);
            // Phase 1: Build conversation
            var messages = new List<object>();

            // A null or empty prompt adds no system message, so messages[0] is then a history or
            // user message.
            var systemPrompt = BuildSystemPrompt(sessionId);
            if (!string.IsNullOrEmpty(systemPrompt))
            {
                messages.Add(new { role = "system", content = systemPrompt });
                LogDebug("ExecuteTaskAsync", $"System prompt length: {systemPrompt.Length} chars");
            }

            // Add conversation history
            var history = LoadConversationHistory(sessionId);
            // History is placed between the system prompt and the new user message, which keeps
            // the conversation in chronological order for the model.
            if (history.Count > 0)
            {
                messages.AddRange(history);
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    "AgentRoute", "ExecuteTaskAsync", $"Loaded {history.Count} messages from session '{sessionId}'");
                LogDebug("ExecuteTaskAsync", $"Conversation history: {history.Count} messages loaded for session '{sessionId}'");
            }
            else
            {
                LogDebug("ExecuteTaskAsync", $"No conversation history for session '{sessionId}'");
            }

            // Add current user task
            messages.Add(new { role = "user", content = userContent });
            LogDebug("ExecuteTaskAsync", $"Messages assembled: {messages.Count} total (system + history + user)");

            // Phase 2: Get available tools (MCP + non-MCP + ALL dynamic routes)
            while (iteration < _config.MaxIterations)
            {
                // Cancellation is observed here and between tool calls; a cancelled run leaves
                // through the OperationCanceledException handler below.
                ct.ThrowIfCancellationRequested();

            // The tool list is fetched again on every round, so each LLM call gets whatever
            // GetAllAvailableTools returns for this session at that moment.
            var allTools = GetAllAvailableTools(sessionId);
            LogDebug("ExecuteTaskAsync", $"--- Iteration {iteration + 1}/{_config.MaxIterations} — {allTools.Count} tools available, {messages.Count} messages in context (mode={(IsInsightMode(sessionId) ? "insight" : "agent")})");
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "AgentRoute", "ExecuteTaskAsync", $"Iteration {iteration + 1}: Found {allTools.Count} available tools (MCP + broker + routes)");

            // Phase 3: Call LLM with tool definitions
            trace?.BeginIteration(iteration + 1);
            PublishStreamUpdate("thinking",
                iteration == 0 ? "Analyzing your request..." : "Thinking about the results...",
                sessionId, null);
            LogDebug("ExecuteTaskAsync", $"Calling LLM ({_config.Provider}/{_config.Model})...");
            var llmStopwatch = System.Diagnostics.Stopwatch.StartNew();
            // The request is serialized before the call only so its size can be recorded in the
            // trace.
            var llmReqJson = JsonConvert.SerializeObject(messages);
            var completion = await CallLlmWithTools(messages, allTools, ct);
            llmStopwatch.Stop();
            LogDebug("ExecuteTaskAsync", $"LLM responded in {llmStopwatch.ElapsedMilliseconds}ms");

            // Record LLM call
            if (trace != null)
            {
                var llmResJson = completion?.ToString(Formatting.None) ?? "";
                // Takes the content length of the first message, which is the system prompt when
                // one was added; the (int?) cast lets the ?? fall back to 0 when content is
                // missing.
                var sysPromptLen = messages.Count > 0 ? (int?)JObject.FromObject(messages[0])["content"]?.ToString()?.Length ?? 0 : 0;
                trace.RecordLlmCall(messages.Count, allTools.Count, llmReqJson.Length, sysPromptLen, llmStopwatch.ElapsedMilliseconds, llmResJson.Length, ExtractTokenUsage(completion!));
            }

            // Phase 4: Check for tool calls
            var toolCalls = ExtractToolCalls(completion!);
            // A non-empty tool call list means another round, and the assistant message carrying
            // the calls is appended before any result so each tool message follows the call it
            // answers by tool_call_id. Otherwise the completion is the final answer and the method
            // returns from inside the loop.
            if (toolCalls != null && toolCalls.Any())
            {
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    "AgentRoute", "ExecuteTaskAsync",
                    $"AI requested {toolCalls.Count} tool call(s) in iteration {iteration + 1}");
                LogDebug("ExecuteTaskAsync", $"LLM requested {toolCalls.Count} tool call(s): [{string.Join(", ", toolCalls.Select(tc => tc.Function?.Name ?? "?"))}]");

                // Add assistant's response with tool calls to conversation
                messages.Add(ExtractAssistantMessage(completion!));

                // Execute each tool call
                foreach (var toolCall in toolCalls)
                {
                    // Tool calls run one after another in the order the model listed them, and
                    // each result is appended as a tool message with that call's id.
                    ct.ThrowIfCancellationRequested();

                    LogDebug("ExecuteTaskAsync", $"  Tool call: {toolCall.Function?.Name} (id={toolCall.Id}) args={toolCall.Function?.Arguments?[..Math.Min(toolCall.Function?.Arguments?.Length ?? 0, 500)]}{(toolCall.Function?.Arguments?.Length > 500 ? "..." : "")}");
                    PublishStreamUpdate("tool_call", $"Using tool: {toolCall.Function.Name}",
                        sessionId, new { tool = toolCall.Function.Name, args = toolCall.Function.Arguments });
                    var toolSw = System.Diagnostics.Stopwatch.StartNew();
                    var toolResult = await ExecuteToolCall(toolCall, sessionId);
                    toolSw.Stop();
                    LogDebug("ExecuteTaskAsync", $"  Tool result: {toolCall.Function?.Name} completed in {toolSw.ElapsedMilliseconds}ms, resultLength={toolResult?.Length ?? 0}");
                    // The error flag is a text test: the result must contain "error" in quotes and
                    // must not contain "success":true. The flag only affects the trace, and the
                    // trace receives this uncached result, so it keeps the full text even when the
                    // conversation later gets a reference.
                    var isError = toolResult?.Contains("\"error\"") == true && !toolResult.Contains("\"success\":true");
                    // Record tool call
                    trace?.RecordToolCall(toolCall.Id, RestoreToolName(toolCall.Function?.Name ?? ""), toolCall.Function?.Arguments ?? "{}", toolSw.ElapsedMilliseconds, toolResult ?? "", isError, false);

                    // Large result caching — if tool returned >40K chars, store at temp topic and send reference
                    if (toolResult.Length > 40000)
                    {
                        // Results over 40,000 characters are moved out of the conversation unless
                        // they are image or PDF data; those stay inline however large they are.
                        var imgCheck1 = IsImageData(toolResult, out _, out _);
                        var pdfCheck1 = IsPdfData(toolResult, out _);
                        if (!imgCheck1 && !pdfCheck1)
                        {
                        var originalSize = toolResult.Length;
                        // The temp topic is keyed by the tool call id, or by 12 hex characters of
                        // a fresh GUID when the id is null.
                        var tempTopic = $"$SYS/Calrorel/Agents/{this.Name}/temp/{toolCall.Id ?? Guid.NewGuid().ToString("N")[..12]}";
                        // The full text is injected at that topic, where the reference message
                        // tells the model to read it through source_topics in broker.run_python.
                        ScriptManager.InjectTopicPayload(tempTopic, toolResult);

                        // Count records if it's a JSON array
                        int recordCount = 0;
                        string sample = "";
                        try
                        {
                            // Rows are taken from a top-level array, or else from the first of
                            // result, rows or data that exists, which must itself be an array. A
                            // parse failure or a missing array leaves recordCount at 0 and selects
                            // the size-only message.
                            var parsed = JToken.Parse(toolResult);
                            JArray? arr = null;
                            if (parsed is JArray directArray) arr = directArray;
                            else if (parsed is JObject jObj) arr = (jObj["result"] ?? jObj["rows"] ?? jObj["data"]) as JArray;
                            if (arr != null)
                            {
                                recordCount = arr.Count;
                                // Only the first three rows are kept as a sample, serialized
                                // without indentation.
                                var sampleArr = new JArray(arr.Take(3));
                                sample = sampleArr.ToString(Formatting.None);
                            }
                        }
                        catch { }

                        // Example: a 52,345-character array of 900 rows yields _total_records 900
                        // plus three sample rows. A 52,345-character object with no recognized
                        // array, or an empty array, yields _size_chars 52345 and a message reading
                        // 52K, because originalSize / 1000 is integer division.
                        var refMsg = recordCount > 0
                            ? $"{{\"_cached\": true, \"_temp_topic\": \"{tempTopic}\", \"_total_records\": {recordCount}, \"_message\": \"Full {recordCount} records stored in broker cache. To analyze in Python use: source_topics={{\\\"data\\\": \\\"{tempTopic}\\\"}}\", \"_sample_3_rows\": {sample}}}"
                            : $"{{\"_cached\": true, \"_temp_topic\": \"{tempTopic}\", \"_size_chars\": {originalSize}, \"_message\": \"Full result ({originalSize / 1000}K chars) stored in broker cache. Use source_topics={{\\\"data\\\": \\\"{tempTopic}\\\"}} in broker.run_python.\"}}";

                        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                            "AgentRoute", "ExecuteTaskAsync",
                            $"Tool result from {toolCall.Function.Name} cached at '{tempTopic}': {originalSize} chars, {recordCount} records");
                        PublishStreamUpdate("cached", $"Large result ({recordCount} records) cached at temp topic. Use broker.run_python to analyze.",
                            sessionId, new { topic = tempTopic, records = recordCount });

                        // From here on, the conversation, the preview and the vision checks see
                        // only this reference, not the cached data.
                        toolResult = refMsg;
                        }
                    }

                    var summaryLen = toolResult.Length > 200 ? toolResult[..200] + "..." : toolResult;
                    PublishStreamUpdate("tool_result", $"Got result from {toolCall.Function.Name}",
                        sessionId, new { tool = toolCall.Function.Name, preview = summaryLen });

                    // Emit vision event when images/PDFs are detected in tool results
                    var isImageResult = IsImageData(toolResult, out var imgMime, out _);
                    var isPdfResult = IsPdfData(toolResult, out var pdfMime);
                    // Either a detected type or a data: URI anywhere in the text triggers the
                    // vision update. Images are checked first, so a result that matches both
                    // reports only the image.
                    if (isImageResult || toolResult.Contains("data:image/", StringComparison.OrdinalIgnoreCase))
                    {
                        PublishStreamUpdate("vision", $"Analyzing image from {toolCall.Function.Name}...",
                            sessionId, null);
                    }
                    else if (isPdfResult || toolResult.Contains("data:application/pdf", StringComparison.OrdinalIgnoreCase))
                    {
                        PublishStreamUpdate("vision", $"Analyzing PDF document from {toolCall.Function.Name}...",
                            sessionId, null);
                    }

                    // Add tool result to conversation
                    messages.Add(new
                    {
                        role = "tool",
                        content = toolResult,
                        tool_call_id = toolCall.Id
                    });

                    // toolCallsMade counts executed calls across all rounds, whereas iteration
                    // counts rounds.
                    toolCallsMade++;
                }

                // EndIteration(false) marks a round that ended in tool calls rather than an
                // answer.
                trace?.EndIteration(false);
                // Only tool rounds use up the limit. With MaxIterations at 0 or below the loop
                // never runs, and the method goes straight to the max-iterations result.
                iteration++;
            }
            else
            {
                // No tool calls — LLM returned final answer
                LogDebug("ExecuteTaskAsync", $"LLM returned final answer (no tool calls) after {iteration} iterations");
                var finalAnswer = ExtractFinalAnswer(completion!);
                LogDebug("ExecuteTaskAsync", $"Final answer length: {finalAnswer?.Length ?? 0} chars, preview: {(finalAnswer?.Length > 400 ? finalAnswer[..400] + "..." : finalAnswer)}");

                // Parse structured artifacts from the AI response
                // Supports two formats:
                // 1. JSON body: { "result": "text", "artifacts": [...] }
                // 2. ```artifact markdown blocks
                JArray? artifacts = null;
                // strippedAnswer starts as the full answer and is narrowed only when artifacts are
                // found; it is the text stored in history, traced and returned as result.
                var strippedAnswer = finalAnswer;
                try
                {
                    // The JSON form counts only when it has a non-empty artifacts array. JSON
                    // without one is returned verbatim, and a missing result field falls back to
                    // the whole answer.
                    if (finalAnswer.TrimStart().StartsWith("{"))
                    {
                        var jObj = JObject.Parse(finalAnswer);
                        var artArray = jObj["artifacts"] as JArray;
                        if (artArray != null && artArray.Count > 0)
                        {
                            strippedAnswer = jObj["result"]?.ToString() ?? finalAnswer;
                            artifacts = artArray;
                        }
                    }
                }
                catch { /* not valid JSON, treat as plain text */ }

                // Also parse ```artifact markdown blocks if no JSON format found
                if (artifacts == null && finalAnswer.Contains("```artifact"))
                {
                    try
                    {
                        // The pattern needs a newline after ```artifact and stops non-greedily at
                        // the next ```. Only the first block is used, and it must parse as a
                        // single JSON object or the catch leaves the answer untouched.
                        var match = System.Text.RegularExpressions.Regex.Match(finalAnswer, @"```artifact\s*\n([\s\S]*?)```");
                        if (match.Success)
                        {
                            var artJson = match.Groups[1].Value;
                            var artObj = JObject.Parse(artJson);
                            artifacts = new JArray { artObj };
                            // Everything from the block onward is dropped, so text after the
                            // artifact block does not appear in the stored or returned answer.
                            strippedAnswer = finalAnswer[..match.Index].Trim();
                        }
                    }
                    catch { /* invalid artifact format */ }
                }

                if (artifacts != null && artifacts.Count > 0)
                {
                    // Artifacts are published to the session's artifacts topic together with the
                    // agent, session, question and a UTC timestamp with milliseconds.
                    var artifactTopic = GetSessionTopic(sessionId, "artifacts");
                    var ednPayload = JsonConvert.SerializeObject(new
                    {
                        agent = Name,
                        sessionId = sessionId,
                        question = actualTask,
                        artifacts = artifacts,
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    });
                    StationRuntime.SendPublishOfTopic(artifactTopic, ednPayload, $"Agent_{Name}");

                    // Stream the artifact to UI
                    PublishStreamUpdate("artifact", $"Generated {artifacts.Count} artifact(s)",
                        sessionId, null);
                }

                // Phase 5: Save and return
                messages.Add(new { role = "assistant", content = strippedAnswer });
                // The saved list is the whole working conversation for this run: the system prompt
                // if any, the history, the assistant tool calls, the tool messages (with cache
                // references in place of large results) and the stripped answer.
                SaveConversationHistory(sessionId, messages);

                sessionStopwatch.Stop();
                PublishStreamUpdate("complete", "Done", sessionId,
                    new { elapsedMs = sessionStopwatch.ElapsedMilliseconds, toolCalls = toolCallsMade });

                // The trace is closed in order: the final round is marked as answered, then the
                // trace is completed, then it is removed from _activeTraces before it is
                // published.
                if (trace != null)
                {
                    trace.EndIteration(true, strippedAnswer);
                    trace.Complete(strippedAnswer);
                    _activeTraces.TryRemove(sessionId, out _);
                    PublishTrace(trace);
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                        "AgentRoute", "ExecuteTaskAsync",
                        $"Trace '{trace.TraceId}' published for session '{sessionId}' ({trace.Snapshot().Summary?.Tokens?.Total ?? 0} tokens, {trace.Snapshot().Summary?.TotalToolCalls ?? 0} tool calls)");
                }

                // Status counters change on completion, on the iteration limit and on unexpected
                // errors; cancellation updates the metrics but not Status.
                Status.RecordSuccess();
                UpdateAgentMetrics(sessionStopwatch.ElapsedMilliseconds, true, toolCallsMade, iteration, "");
                // Clears the three per-session entries set at the start; the same removal is
                // repeated on each other exit path.
                _activeSessions.TryRemove(sessionId, out _);
                _sessionCancellations.TryRemove(sessionId, out _);
                _sessionMode.TryRemove(sessionId, out _);
                LogDebug("ExecuteTaskAsync", $"<<< COMPLETED — session={sessionId}, iterations={iteration}, toolCalls={toolCallsMade}, elapsed={sessionStopwatch.ElapsedMilliseconds}ms, artifacts={artifacts?.Count ?? 0}");

                // artifacts is null when none were found, and result holds the answer without the
                // artifact JSON wrapper or block.
                return JsonConvert.SerializeObject(new {
                    success = true,
                    model = _config.Model,
                    agent = Name,
                    sessionId = sessionId,
                    mode = mode,
                    question = actualTask,
                    result = strippedAnswer,
                    artifacts,
                    toolCalls = toolCallsMade,
                    iterations = iteration,
                    elapsedMs = sessionStopwatch.ElapsedMilliseconds,
                    lastUpdated = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
            }
        }

            // Hit max iterations
            sessionStopwatch.Stop();
            // Reached only when MaxIterations rounds all ended in tool calls. History is not saved
            // on this path, so this run's tool rounds are not kept.
            _activeSessions.TryRemove(sessionId, out _);
            _sessionCancellations.TryRemove(sessionId, out _);
            _sessionMode.TryRemove(sessionId, out _);
            LogDebug("ExecuteTaskAsync", $"<<< MAX ITERATIONS REACHED — session={sessionId}, iterations={iteration}, toolCalls={toolCallsMade}, elapsed={sessionStopwatch.ElapsedMilliseconds}ms");
            Status.RecordError();
            UpdateAgentMetrics(sessionStopwatch.ElapsedMilliseconds, false, toolCallsMade, iteration, "Max iterations reached");

            if (trace != null)
            {
                trace.CompleteMaxIterations();
                _activeTraces.TryRemove(sessionId, out _);
                PublishTrace(trace);
            }

            // The limit result carries no question and no partial answer, only counters.
            return JsonConvert.SerializeObject(new {
                success = false,
                error = "Max iterations reached",
                agent = Name,
                sessionId = sessionId,
                mode = mode,
                iterations = iteration,
                toolCalls = toolCallsMade,
                elapsedMs = sessionStopwatch.ElapsedMilliseconds
            });
        }
        catch (OperationCanceledException)
        {
            // Because OperationCanceledException is caught before the general handler, any such
            // exception, whether from the checks here or from a call they wrap, is reported with
            // cancelled = true rather than as an error.
            sessionStopwatch.Stop();
            _activeSessions.TryRemove(sessionId, out _);
            _sessionCancellations.TryRemove(sessionId, out _);
            _sessionMode.TryRemove(sessionId, out _);
            UpdateAgentMetrics(sessionStopwatch.ElapsedMilliseconds, false, toolCallsMade, iteration, "Cancelled");
            if (trace != null) { trace.Complete(null, "Cancelled by user"); _activeTraces.TryRemove(sessionId, out _); PublishTrace(trace); }
            PublishStreamUpdate("cancelled", "Request cancelled", sessionId,
                new { elapsedMs = sessionStopwatch.ElapsedMilliseconds, toolCalls = toolCallsMade });
            // Cancellation is logged at Information level with a success outcome.
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "AgentRoute", "ExecuteTaskAsync",
                $"Session '{sessionId}' cancelled after {sessionStopwatch.ElapsedMilliseconds}ms, {toolCallsMade} tool calls");

            return JsonConvert.SerializeObject(new {
                success = false,
                cancelled = true,
                agent = Name,
                sessionId = sessionId,
                mode = mode,
                iterations = iteration,
                toolCalls = toolCallsMade,
                elapsedMs = sessionStopwatch.ElapsedMilliseconds,
                lastUpdated = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }
        catch (Exception ex)
        {
            // Any other exception escaping the loop ends the run here, with its message as the
            // error; no history is saved and no artifacts are returned.
            sessionStopwatch.Stop();
            _activeSessions.TryRemove(sessionId, out _);
            _sessionCancellations.TryRemove(sessionId, out _);
            _sessionMode.TryRemove(sessionId, out _);
            Status.RecordError();
            UpdateAgentMetrics(sessionStopwatch.ElapsedMilliseconds, false, toolCallsMade, iteration, ex.Message);
            if (trace != null) { trace.Complete(null, ex.Message); _activeTraces.TryRemove(sessionId, out _); PublishTrace(trace); }
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                "AgentRoute", "ExecuteTaskAsync", $"Error executing task: {ex.Message}");

            return JsonConvert.SerializeObject(new {
                success = false,
                agent = Name,
                sessionId = sessionId,
                mode = mode,
                error = ex.Message,
                elapsedMs = sessionStopwatch.ElapsedMilliseconds,
                lastUpdated = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }
        finally
        {
            // The token source is disposed after whichever return path ran, by which point its
            // _sessionCancellations entry has already been removed.
            cts.Dispose();
        }
    }
}
