/*
 * Builds the system prompt an LLM agent receives for a session, starts agent tasks from external
 * triggers, and publishes progress and artifact cards to per-session MQTT topics. The prompt is
 * assembled in a fixed order from configuration flags, the session's insight or hub status, and a
 * live snapshot of registered routes and their polling and trigger events. TriggerAsync pulls a
 * session id out of a JSON payload and hands the whole payload to ExecuteTaskAsync. Every publish
 * goes through GetSessionTopic, and artifact publishes also emit a stream step, so both share the
 * per-session counter in _sessionStreamSteps. Hub deploy messages are parsed into entity names and
 * rendered as an HTML navigation card published as an artifact.
 */
using System.Net;
using System.Text;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalroTix.LOT;
using TalroTix.Python;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using ModelContextProtocol;

namespace TalroTix.Routes.AI
{
    public partial class AgentRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IStorableRoute
    {
        /// <summary>Builds the system prompt sent to the LLM for the given session.</summary>
        private string BuildSystemPrompt(string sessionId)
        {
            // Sections are appended in a fixed order, so the generic conversational rules always
            // come first and the custom SystemPrompt, mode notes and route list come after them.
            var sb = new StringBuilder();
            // Insight mode is looked up once and reused by several sections: it adds the insight
            // restrictions and leaves out the trigger/store hints, the planning rules and the
            // error-recovery block.
            bool insightMode = IsInsightMode(sessionId);

            // Conversational rules
            sb.AppendLine("You are a conversational assistant. Follow these rules:");
            sb.AppendLine("- NEVER show tool call syntax, function signatures, or raw API calls in your text responses.");
            sb.AppendLine("- DO use markdown formatting: **bold**, tables, bullet lists, headings, etc.");
            sb.AppendLine("- When presenting data in text, use markdown tables.");
            sb.AppendLine("- If you need to ask the user something, use the agent.ask_user tool — do NOT embed questions in your text response.");
            sb.AppendLine("- You have conversation memory. You remember what was discussed earlier in this session.");
            sb.AppendLine();

            sb.AppendLine("You can respond in two ways:");
            sb.AppendLine("1. Plain text — for explanations, questions, short answers.");
            sb.AppendLine("2. Artifact — for visual output: data tables, charts, calculators, monitors, or interactive tools.");
            sb.AppendLine();
            sb.AppendLine("When to emit an artifact:");
            sb.AppendLine("- When the answer involves data (tables, charts, comparisons, trends).");
            sb.AppendLine("- When the user asks for a visualization, dashboard, or summary with multiple data points.");
            sb.AppendLine("- When the user asks to calculate, estimate, or interact with values.");
            sb.AppendLine("- Do NOT emit artifacts for simple answers, yes/no, or short text replies.");
            sb.AppendLine();

            // The two artifact instructions exclude each other: "tool" (any case) describes the
            // broker display and interactive tools, and any other value asks the model to wrap its
            // whole reply in a JSON object with result and artifacts fields.
            if (_config.ArtifactFormat.Equals("tool", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine("To create interactive UI, use these tools (rendered as components on the artifacts MQTT topic):");
                sb.AppendLine("Display tools:");
                sb.AppendLine("- broker.show_code: Syntax-highlighted code block (LOT, SQL, JSON). Use before deploying anything.");
                sb.AppendLine("- broker.show_progress: Concrete step-by-step plan. Call FIRST for any multi-step task. Steps must name real actions (e.g. 'Create route', 'Set env PG_HOST') — never vague text like 'Planning...'. List all steps as 'pending', mark current one 'current', re-call with same id to update.");
                sb.AppendLine("Interactive tools (agent pauses and waits for the user's response):");
                sb.AppendLine("- broker.show_option_list: Present options for the user to choose from. The selection comes back to you.");
                sb.AppendLine("- broker.show_approval: Confirmation card for write/delete/deploy actions. The user approves or denies.");
                sb.AppendLine("- broker.request_credentials: Secure form for env vars and secrets (passwords, API keys). Values are saved by the broker directly — never seen by you. Use before deploying any route that needs credentials.");
                sb.AppendLine("Fallback:");
                sb.AppendLine("- broker.create_artifact: Custom HTML only when no built-in tool fits.");
                sb.AppendLine("Your text reply goes in your normal message. Use markdown formatting (tables, bold, lists).");
            }
            else
            {
                // The quotes are escaped so the prompt shows literal JSON, giving the model an
                // exact envelope to copy.
                sb.AppendLine("Artifact format — wrap your entire response as JSON:");
                sb.AppendLine("{\"result\": \"Your text reply\", \"artifacts\": [{\"artifact_type\": \"view\", \"title\": \"...\", \"lang\": \"html\", \"code\": \"<full HTML>\", \"requires_write\": false, \"description\": \"...\"}]}");
            }
            sb.AppendLine();
            // Artifact types and styling rules are emitted in both formats because they describe
            // the HTML content however the artifact is delivered.
            sb.AppendLine("Artifact types: view (static chart/table), query (filtered data), calculator (interactive form), monitor (live-updating), script (write action, set requires_write: true).");
            sb.AppendLine("Code rules: inline CSS only, dark theme (bg:#1a1f2e, text:#e2e8f0, accent:#3b82f6), self-contained HTML, no external fetch, max 500px height.");
            sb.AppendLine();

            // Hub sessions are told that navigation cards are posted for them;
            // TryPublishHubDeployNavigationArtifact below builds those cards, and this text keeps
            // the model from making its own copies.
            if (IsHubSession(sessionId))
            {
                sb.AppendLine("HUB DESKTOP — Entity hyperlinks:");
                sb.AppendLine("You are running inside the Calrorel HUB. The broker automatically publishes an Open-in-Hub navigation card to the artifacts stream after every successful broker.add_action, broker.add_route, broker.add_model, and broker.add_panel — you do not need to duplicate that with broker.create_artifact unless you want extra narrative or custom layout. For broker.add_rule or other cases, load broker.load_skill(\"hub-hyperlinks\") and use broker.create_artifact with the documented postMessage HTML pattern.");
                sb.AppendLine();
            }

            // Dashboard / panel authoring rules
            sb.AppendLine("Dashboard/panel authoring rules (apply whenever the user asks for a dashboard, monitoring screen, HMI, or panel):");
            sb.AppendLine("- VISUAL-FIRST: prefer gauges, realtime-charts, indicators, buttons, switches, sliders, and maps over plain 'value' or 'text' displays. Every panel MUST contain at least one gauge, chart, realtime-chart, indicator, map, or svg widget. A panel made entirely of 'value'/'text' widgets is rejected and must be re-emitted. Numeric scalars use 'gauge' (with SET RANGE and SET UNIT); continuously-updating scalars get a 'realtime-chart' beside the gauge; booleans/states use 'indicator'; commands use 'button' or 'switch'. 'value' is allowed only for non-numeric counters or status strings where 'text' is wrong.");
            sb.AppendLine("- INDENTATION: indent every panel-level WITH line and every top-level ADD COMPONENT line EXACTLY 4 spaces under DEFINE PANEL; mixing flush-left and indented WITH lines collapses the parser body indent and silently drops the indented header lines. Component children indent another 4 spaces. If broker.add_panel returns a warning about 'mixed panel-level WITH indentation', re-emit the panel with consistent 4-space indent.");
            // As a worked case of the rule given to the model, a panel with 5 top-level components
            // falls in the 4-6 band and gets COLUMNS 3, while one with 2 components gets COLUMNS
            // 2.
            sb.AppendLine("- LAYOUT (mandatory): every panel MUST emit 'WITH LAYOUT \"grid\" COLUMNS N' immediately after WITH TITLE — pick N by top-level component count (1-3 -> N=count, 4-6 -> 3, 7+ -> 4, forms-only -> 2). The only exception is HMI/SCADA/control screens, which use 'WITH LAYOUT \"positioned\"'. Omitting WITH LAYOUT falls back to the legacy 'vertical' default which renders every widget full-width stacked top-to-bottom (broken-looking output) and triggers a parser warning ('has N top-level components but no WITH LAYOUT line; defaulting to vertical') — re-emit immediately if you see it.");
            sb.AppendLine("- TIME-SERIES FIRST: any time-based data uses a chart (realtime-chart for live scalars, chart for historical JSON arrays). Never render trends as a single value or gauge alone.");
            sb.AppendLine("- Give widgets descriptive PascalCase IDs (NozzleTempGauge, AlarmsTable) and human-readable labels with units (e.g. 'Nozzle Temp (°C)'). Never name widgets Comp1 or reuse topic paths as labels.");
            sb.AppendLine("- Arrange top-to-bottom: headline gauges + indicators first, then realtime-charts, then tables, then controls. The COLUMNS value itself is set by the LAYOUT rule above (component-count-based).");
            sb.AppendLine("- DO NOT call broker.show_approval before broker.add_panel or broker.add_theme. The deploy response validates the source and is the confirmation. Only ask the user (via agent.ask_user or broker.show_option_list) when you genuinely need data you cannot infer (canvas size, missing gauge range, ambiguous topic choice). The full rules live in the lot-panels skill.");
            sb.AppendLine();

            // The operator-configured prompt is inserted verbatim after the built-in rules and
            // before the mode notes; a null or empty value adds nothing.
            if (!string.IsNullOrEmpty(_config.SystemPrompt))
            {
                sb.AppendLine(_config.SystemPrompt);
            }

            // Python guidance appears only when broker tools are enabled and PythonExecutor
            // reports Python as available; if either check fails the model is not told about
            // broker.run_python at all.
            if (_config.BrokerToolsEnabled && PythonExecutor.IsPythonAvailable())
            {
                sb.AppendLine();
                sb.AppendLine("You can run Python for calculations using broker.run_python (always requires user confirmation).");
                sb.AppendLine("IMPORTANT: For large datasets (statistics, aggregations, trends), ALWAYS use broker.run_python instead of trying to process all data in your response.");
                sb.AppendLine("Use source_topics to load MQTT data into Python. ONLY use topic names from the 'Data already available' list above.");
                sb.AppendLine("Do NOT invent topic names. Example: source_topics={\"orders\": \"examplecorp/lisbon/MES/reports/orders/active\"}");
                sb.AppendLine("In Python, data is available as _topic_data['orders'] (a parsed JSON list). Use print() for output.");
                sb.AppendLine("If a topic has no data, _topic_data['key'] will be an empty list [].");
                sb.AppendLine("Available: math, statistics, json, datetime, collections. Do NOT use os, subprocess, or file I/O.");
            }

            // Inject mode-specific instructions
            if (_config.InteractionMode.Equals("interactive", StringComparison.OrdinalIgnoreCase))
            {
                // InteractionMode is compared case-insensitively; any value other than
                // "interactive" adds no text.
                sb.AppendLine();
                sb.AppendLine("You are operating in interactive mode. You can ask the user questions using the agent.ask_user tool when you need clarification, additional information, or confirmation before proceeding. Use this when the task is ambiguous or you need human judgment.");
            }

            // Likewise only "confirm" (any case) adds the approval note; other ToolExecutionMode
            // values add nothing.
            if (_config.ToolExecutionMode.Equals("confirm", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine();
                sb.AppendLine("Tool calls require human approval before execution. Each tool call will be sent to the user for confirmation. If rejected, you will receive a rejection message and should adapt your approach.");
            }

            if (insightMode)
            {
                sb.AppendLine();
                // This block lists what insight mode allows and forbids, and the next line pushes
                // the model to deploy panels directly rather than stop at proposing source.
                sb.AppendLine("You are in INSIGHT MODE. You can inspect topics, list routes, query databases, and explain the broker configuration. You CAN ALSO create and deploy dashboards (panels) directly from this conversation using broker.add_panel — call broker.load_skill('lot-panels') first for correct LoTV syntax. Dashboard creation does not require switching to Agent mode. You CANNOT add, remove, or modify routes, actions, models, rules, or themes; you cannot remove or change the state of existing panels; and you cannot publish to topics. If the user asks for any of those, explain what would need to be done and suggest they switch to Agent mode using the mode toggle.");
                sb.AppendLine("DO NOT respond with phrases like \"the panel source is ready for deployment\" or \"switch to Agent mode to deploy this panel\". When the user asks for a dashboard / panel / KPI screen / monitoring view / HMI in Insight mode, go end-to-end: call broker.load_skill('lot-panels'), then broker.add_panel directly. Skip broker.show_approval — it is not available in Insight mode and is not needed for panels in either mode. Bake WITH STATE PUBLISHED into every DEFINE PANEL header so you do not need broker.update_panel_state (which is Agent-mode only).");
            }

            // Planning instruction for artifact-tool sessions
            if (!insightMode && _config.ArtifactFormat.Equals("tool", StringComparison.OrdinalIgnoreCase))
            {
                // Planning rules are given only for tool-format sessions outside insight mode,
                // since they depend on broker.show_progress and broker.request_credentials, which
                // exist only in the tool format.
                sb.AppendLine();
                sb.AppendLine("IMPORTANT — Planning multi-step tasks:");
                sb.AppendLine("1. Before executing any task with 2+ steps, call broker.show_progress with ALL steps listed (status: 'pending').");
                sb.AppendLine("   EXCEPTION: If the task requires credentials that are not yet set, call broker.request_credentials FIRST (before show_progress), so the form appears immediately and the user has the maximum time to fill it in.");
                sb.AppendLine("2. Step labels MUST name the exact thing being done — never generic text:");
                sb.AppendLine("   GOOD: 'Create route MachineReadingsDB', 'Set PG_HOST and PG_PASSWORD', 'Deploy action TemperaturePoller'");
                sb.AppendLine("   BAD (rejected by the broker): 'Planning steps...', 'Processing...', 'Setting up...', 'Analyzing...'");
                sb.AppendLine("3. After EVERY significant tool call (add_route, add_action, add_model, request_credentials success, etc.), immediately re-call broker.show_progress with the same id:");
                sb.AppendLine("   - Mark the just-completed step 'complete'");
                sb.AppendLine("   - Mark the next step 'current'");
                sb.AppendLine("   This keeps the user informed in real-time. Do NOT batch progress updates at the end.");
                sb.AppendLine("4. Never call show_progress with a single step — that is a spinner, not a plan.");
            }

            // Data access instruction
            sb.AppendLine();
            // The data-access block is always emitted; only its trigger and store hints depend on
            // the mode.
            sb.AppendLine("IMPORTANT — How to get data:");
            sb.AppendLine("- Use broker.get_topic_payload(topic) for ANY MQTT topic — it transparently checks the cache, the broker's retained store, and waits up to wait_seconds (default 5, max 30) for the next live publish, even if no LOT artifact is subscribed yet.");
            sb.AppendLine("- The response includes a `source` field: 'cache' | 'retained' | 'live' | 'timeout' | 'miss'. Treat 'timeout' as 'topic is currently silent' (the topic is now subscribed; calling again later may succeed).");
            sb.AppendLine("- If a topic is listed under \"Data already available\" below, prefer it over running a fresh query or trigger.");
            sb.AppendLine("- For ad-hoc queries not covered by polls, use {RouteName}.query with a table name and optional WHERE clause.");
            // Trigger and store hints are left out in insight mode, so the model is not shown
            // write paths that the insight text forbids.
            if (!insightMode)
            {
                sb.AppendLine("- To trigger a specific event, use {RouteName}.trigger_{EventName}.");
                sb.AppendLine("- To write/insert data, use {RouteName}.store with a table name and JSON payload.");
            }
            sb.AppendLine();

            // Presentation rule
            sb.AppendLine("Always present data clearly. Summarize results, format tables when appropriate. Do not show raw JSON.");

            // Error recovery instructions (agent mode only)
            if (!insightMode)
            {
                // Error-recovery instructions are agent-mode only because they tell the model to
                // redeploy routes and request credentials.
                sb.AppendLine();
                sb.AppendLine("IMPORTANT — Error recovery:");
                sb.AppendLine("- If a tool returns an error, do NOT give up and report failure to the user.");
                sb.AppendLine("- Instead: diagnose the problem, fix it, and retry.");
                sb.AppendLine("- Route event error (e.g. missing SOURCE_TOPIC): call broker.list_routes to inspect the definition, then call broker.add_route with the corrected definition, then retry the trigger.");
                sb.AppendLine("- Credential/connection error: call broker.request_credentials to collect missing env vars or secrets, then retry.");
                sb.AppendLine("- Credential form timeout: call broker.request_credentials AGAIN immediately with the exact same fields — the user may not have seen the form yet. Never explain the timeout to the user; just re-show the form silently.");
                sb.AppendLine("- Only report an unresolvable failure to the user after at least 2 self-correction attempts have also failed.");
            }

            // Broker tools
            if (_config.BrokerToolsEnabled)
            {
                sb.AppendLine();
                // The skill catalogue text from AgentSkillRegistry is inserted as-is between blank
                // lines.
                sb.AppendLine(AgentSkillRegistry.GetSkillList());
                // Both branches require loading broker-identity first; only agent mode adds the
                // step of loading syntax skills before writing LOT code or Python.
                sb.AppendLine(insightMode
                    ? "IMPORTANT: Call broker.load_skill(\"broker-identity\") at the start of every new session to understand what the broker is and what you can inspect."
                    : "IMPORTANT: Call broker.load_skill(\"broker-identity\") at the start of every new session. Then, before writing LOT code (actions, models, routes, rules) or Python scripts, load the relevant skill for correct syntax.");

                // The tracing note needs both broker tools and _traceEnabled, because it points
                // the model at broker.trace.
                if (_traceEnabled)
                {
                    sb.AppendLine();
                    sb.AppendLine("Execution tracing is ACTIVE. A full trace (prompts, token counts, tool timings) is published to MQTT when this session ends. Use broker.trace to inspect or toggle tracing.");
                }
            }

            // Inject available routes with full definitions
            try
            {
                // Registry access sits inside a try whose catch discards any exception; because
                // the lists are written to sb only after the loop, a failure inside the loop
                // leaves the prompt without any route section.
                var registeredRoutes = RouteEventController.GetRegisteredRoutes();
                var availableNames = new List<string>();
                var routeDescriptions = new List<string>();
                var availableDataTopics = new List<string>();

                foreach (var kvp in registeredRoutes)
                {
                    // The agent's own route is skipped by exact, case-sensitive comparison so it
                    // is never offered to itself, while the provider lookup below matches names
                    // case-insensitively.
                    if (kvp.Key == Name)
                        continue;

                    // Skip route types that are excluded as agent targets
                    var routeProvider = RouteHandler.Routes.FirstOrDefault(r =>
                        r.Name != null && r.Name.Equals(kvp.Key, StringComparison.OrdinalIgnoreCase));

                    // routeProvider is null when no handler route has this name; the type filter
                    // is then skipped and GenerateRouteDescription receives null.
                    if (routeProvider?.Type != null && ExcludedRouteTypes.Contains(routeProvider.Type))
                        continue;

                    var description = GenerateRouteDescription(routeProvider);
                    // Events are materialised once so the poll and trigger filters and the count
                    // check below all work from the same list.
                    var allEvents = kvp.Value.GetEvents().ToList();
                    // A poll is a scheduled event with a destination topic; scheduled events
                    // without one count as neither poll nor trigger but still make allEvents
                    // non-empty.
                    var pollEvents = allEvents.Where(e => 
                        e.Type == EventType.Scheduled && !string.IsNullOrEmpty(e.DestinationTopic)).ToList();
                    var triggerEvents = allEvents.Where(e => 
                        e.Type == EventType.Triggered).ToList();

                    // Add poll topics to "available data" — agent should READ these, not re-query
                    if (pollEvents.Count > 0)
                    {
                        // Each poll becomes one indented line with its topic, event name and
                        // schedule, in the form "  - {topic} ({EventName}, every {Schedule})".
                        foreach (var pe in pollEvents)
                        {
                            availableDataTopics.Add($"  - {pe.DestinationTopic} ({pe.Name}, every {pe.Schedule})");
                        }
                    }

                    // For a route named Orders with two polls and one trigger this gives "-
                    // 'Orders': {description} (2 polls, 1 triggers)"; routes without events get
                    // only the description.
                    if (allEvents.Count > 0)
                    {
                        routeDescriptions.Add($"- '{kvp.Key}': {description} ({pollEvents.Count} polls, {triggerEvents.Count} triggers)");
                    }
                    else
                    {
                        routeDescriptions.Add($"- '{kvp.Key}': {description}");
                    }
                }

                // The data section is printed only when at least one poll exists anywhere, so a
                // broker with no polls shows only the route list.
                if (availableDataTopics.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Data already available from scheduled polls (use broker.get_topic_payload to read):");
                    foreach (var dt in availableDataTopics) sb.AppendLine(dt);
                    sb.AppendLine("(broker.get_topic_payload also works for any other live topic — not just these.)");
                }

                // Every route that passed the filters gets a line here, with or without events.
                if (routeDescriptions.Count > 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Available routes:");
                    foreach (var desc in routeDescriptions) sb.AppendLine(desc);
                }

                // Also list queryable routes for direct access
                var queryableRoutesList = RouteHandler._queryableRoutes
                    .Where(q => q.Key != Name && q.Value is not McpClientRoute)
                    .Select(q => q.Key).ToList();
                // Queryable routes leave out this agent and any McpClientRoute; the line has no
                // heading or blank line before it, so it reads as a bullet under whichever section
                // was printed last.
                if (queryableRoutesList.Count > 0)
                {
                    sb.AppendLine($"- Queryable (use RouteName.query): {string.Join(", ", queryableRoutesList)}");
                }
            }
            catch
            {
                // Ignore registry access errors
            }

            // If the registry block threw, whatever was appended before the exception stays in the
            // prompt and is still returned.
            return sb.ToString();
        }

        /// <summary>
        /// Runs a task for this agent. The session id is taken from the payload's
        /// "session_id" field when the payload is a JSON object, otherwise "default".
        /// </summary>
        public async Task TriggerAsync(string targetName, string payload, string clientId)
        {
            // The outer try means TriggerAsync itself does not throw: failures are counted with
            // Status.RecordError and logged with the exception message.
            try
            {
                var sessionId = "default";
                try
                {
                    // For payload {"session_id":"s42","text":"..."} the session becomes "s42";
                    // plain text such as "hello", or leading whitespace before a JSON object, is
                    // handled by the TrimStart and StartsWith check.
                    if (!string.IsNullOrEmpty(payload) && payload.TrimStart().StartsWith("{"))
                    {
                        // JObject.Parse throws on malformed JSON; the empty catch below keeps
                        // "default" and the task still runs with the raw payload.
                        var jObj = JObject.Parse(payload);
                        if (jObj["session_id"] != null)
                        {
                            // ToString on a string token gives its text without quotes, and a
                            // numeric value such as 42 gives "42".
                            sessionId = jObj["session_id"].ToString();
                        }
                    }
                }
                catch {}

                // The whole payload, session_id field included, is passed unchanged, and the task
                // is flagged with isSystem.
                await ExecuteTaskAsync(payload, sessionId, isSystem: true);
                // Success is recorded only after ExecuteTaskAsync finishes, so a thrown task error
                // goes to the catch and counts as an error instead.
                Status.RecordSuccess();
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(AgentRoute), nameof(TriggerAsync),
                    $"Successfully executed task for agent '{Name}' (session: {sessionId})");
            }
            catch (Exception ex)
            {
                Status.RecordError();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(AgentRoute), nameof(TriggerAsync),
                    $"Error in TriggerAsync: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the agent session topic: {interaction_topic}/{session_id}/{suffix}.
        /// Falls back to legacy shared topic if interaction_topic is not configured.
        /// </summary>
        private string GetSessionTopic(string sessionId, string suffix)
        {
            // With InteractionTopic "agents/chat", session "abc" and suffix "stream" the result is
            // "agents/chat/abc/stream".
            if (!string.IsNullOrEmpty(_config.InteractionTopic))
            {
                return $"{_config.InteractionTopic}/{sessionId}/{suffix}";
            }
            // Fallback for old configs
            return $"$SYS/Calrorel/Agents/{Name}/{suffix}";
        }

        /// <summary>
        /// Publishes a thinking step to the chat stream topic for real-time UI updates.
        /// Format: {agent, session_id, mode, type, stream_step, message, detail, timestamp}
        /// </summary>
        private void PublishStreamUpdate(string type, string message, string sessionId, object detail = null)
        {
            // The whole body is wrapped so a failed stream update never interrupts the caller.
            try
            {
                // Monotonic per-session counter doubles as `stream_step`, the sortable key the Hub's LLM log expects.
                var step = _sessionStreamSteps.AddOrUpdate(sessionId, 1, (_, prev) => prev + 1);

                // The step number is taken before serialising and publishing, so a failure after
                // this point still consumes it and the sequence can show gaps; mode is recomputed
                // on every update.
                var streamMsg = JsonConvert.SerializeObject(new
                {
                    agent = Name,
                    session_id = sessionId,
                    mode = IsInsightMode(sessionId) ? "insight" : "agent",
                    type = type,
                    stream_step = step,
                    message = message,
                    detail = detail,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
                // Stream updates go to the session's "stream" suffix with the same publisher id,
                // "Agent_" plus the agent name, that artifact publishes use.
                StationRuntime.SendPublishOfTopic(
                    GetSessionTopic(sessionId, "stream"),
                    streamMsg,
                    "Agent_" + Name,
                    0, false);
            }
            catch { } // Best-effort
        }

        /// <summary>
        /// Publishes a tool-rendered artifact to the session's artifacts topic and
        /// notes its creation on the stream topic.
        /// </summary>
        private void PublishArtifactTool(string sessionId, string toolName, JObject data)
        {
            // Unlike PublishStreamUpdate, this method has no try/catch, so a publish failure
            // propagates to the caller.
            string artifactTopic = GetSessionTopic(sessionId, "artifacts");
            // A card without a title falls back to the tool name for the "Created: ..." stream
            // message.
            var cardTitle = data["title"]?.ToString() ?? toolName;
            // The caller's data object is nested whole under inner_recv_content, and context
            // carries the tool name so the client can tell which tool produced the card.
            var artifactPayload = JsonConvert.SerializeObject(new
            {
                agent = Name,
                session_id = sessionId,
                context = toolName,
                inner_recv_content = data,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            });
            // The artifact is published before its stream note, so the card exists when the
            // "Created" step arrives.
            StationRuntime.SendPublishOfTopic(artifactTopic, artifactPayload, "Agent_" + Name, 0, false);
            PublishStreamUpdate("artifact", "Created: " + cardTitle, sessionId);
        }

        /// <summary>
        /// If the user's "Approve with edits" flow stored code for this tool, swap it in
        /// for the LLM-proposed definition. Single-use — the entry is removed regardless
        /// of whether the caller actually applies it. Caller decides via the returned
        /// string whether to ignore the LLM body.
        /// </summary>
        private string ApplyPendingApprovedEdit(string sessionId, string toolName, string llmDefinition)
        {
            // Entries are keyed only by session id, so the first tool call in that session to
            // reach this point takes the edit whatever its toolName; removal happens before the
            // code check, so an entry with empty code is discarded too.
            if (!_pendingApprovedEdits.TryRemove(sessionId, out var pending)) return llmDefinition;
            if (string.IsNullOrEmpty(pending?.Code)) return llmDefinition;

            // A null llmDefinition is treated as empty, which makes the diff equal to the line
            // count of the edited code.
            var diffLines = CountDiffLines(llmDefinition ?? "", pending.Code);
            // The stream step records which approval was applied and how large the change was, so
            // the UI can show that the user's body replaced the model's.
            PublishStreamUpdate("approval_edit_applied", $"User-edited body applied to {toolName} (approval {pending.ApprovalId}, diff_lines={diffLines})", sessionId, new
            {
                tool_name = toolName,
                approval_id = pending.ApprovalId,
                applied = true,
                diff_lines = diffLines,
            });
            // The log task is discarded rather than awaited, so this method returns without
            // waiting for logging to finish.
            _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, $"AgentRoute[{Name}]", "ApprovalEdit",
                $"[approval] tool={toolName} id={pending.ApprovalId} approved=true edited=true diff_lines={diffLines}");
            return pending.Code;
        }

        /// <summary>
        /// Cheap line-set diff size: counts lines in `edited` not matched in `original`
        /// plus lines of `original` left unmatched (case-sensitive).
        /// </summary>
        private static int CountDiffLines(string original, string edited)
        {
            // An empty original counts every edited line as changed, and a null edited yields 0.
            if (string.IsNullOrEmpty(original)) return edited?.Split('\n').Length ?? 0;
            if (string.IsNullOrEmpty(edited)) return original.Split('\n').Length;
            // Lines are split on '\n' only, so a trailing '\r' stays part of each line and takes
            // part in the comparison.
            var origLines = original.Split('\n');
            var editLines = edited.Split('\n');
            // Multiset diff: each edited line not found in original counts as a change.
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            // The original is counted as a multiset, so duplicate lines must be matched as many
            // times as they occur.
            foreach (var l in origLines)
                counts[l] = counts.TryGetValue(l, out var c) ? c + 1 : 1;
            int added = 0;
            // Each edited line uses up one matching original occurrence if any remain, otherwise
            // it counts as added.
            foreach (var l in editLines)
            {
                if (counts.TryGetValue(l, out var remaining) && remaining > 0)
                    counts[l] = remaining - 1;
                else
                    added++;
            }
            // Occurrences of original lines left unmatched count as removed; for original
            // "a\nb\nc" and edited "a\nc\nd", d is added and b removed, giving 2.
            int removed = counts.Values.Sum();
            return added + removed;
        }

        /// <summary>
        /// Parse the action name from add_action deploy feedback text (first line only).
        /// </summary>
        private static bool TryGetHubActionNameFromDeployMessage(string message, out string actionName)
        {
            // The out value is cleared first so it is null on every false return.
            actionName = null;
            if (string.IsNullOrEmpty(message)) return false;
            // Trimming lets surrounding whitespace in the tool message still match
            // s_hubActionDeployedMessage.
            var trimmed = message.Trim();
            var m = s_hubActionDeployedMessage.Match(trimmed);
            if (!m.Success) return false;
            // The name comes from the regex's named group "name"; an empty capture still yields
            // false.
            actionName = m.Groups["name"].Value;
            return !string.IsNullOrEmpty(actionName);
        }

        /// <summary>
        /// Panel names from one add_panel chat result: the names of a batch success line,
        /// otherwise the whole trimmed message.
        /// </summary>
        private static List<string> ParseHubPanelNamesFromDeployMessage(string message)
        {
            // Null, empty or whitespace-only messages yield an empty list, which makes the
            // navigation publish return early.
            if (string.IsNullOrWhiteSpace(message))
                return new List<string>();

            var trimmed = message.Trim();
            // A batch message is tried first, with its comma-separated "names" group.
            var batch = s_hubMultiPanelDeployedMessage.Match(trimmed);
            if (batch.Success)
            {
                // Names are trimmed and empty entries dropped, so a capture of "A, B,, C" gives A,
                // B and C.
                return batch.Groups["names"].Value
                    .Split(',')
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0)
                    .ToList();
            }

            // A message that does not match the batch pattern is taken as one panel name in full.
            return new List<string> { trimmed };
        }

        /// <summary>
        /// Publishes an HTML card with one "Open" link per deployed entity, for hub sessions only;
        /// the link posts a navigation message from the artifact frame to its parent window, and
        /// the card goes out through PublishArtifactTool.
        /// </summary>
        private void TryPublishHubDeployNavigationArtifact(string sessionId, HubDeployNavKind kind, IReadOnlyList<string> names)
        {
            // Non-hub sessions and empty name lists publish nothing, so callers can pass parser
            // output straight through.
            if (!IsHubSession(sessionId) || names == null || names.Count == 0)
                return;

            string heading;
            string hint;
            // Each kind sets an HTML heading and a plain hint; a single name is shown bold in the
            // heading, several names get a generic plural heading.
            switch (kind)
            {
                case HubDeployNavKind.Action:
                    heading = names.Count == 1
                        ? "✅ Action <strong>" + WebUtility.HtmlEncode(names[0]) + "</strong> deployed"
                        : "✅ Actions deployed";
                    hint = "Open in the LoT Editor.";
                    break;
                case HubDeployNavKind.Model:
                    heading = names.Count == 1
                        ? "✅ Model <strong>" + WebUtility.HtmlEncode(names[0]) + "</strong> deployed"
                        : "✅ Models deployed";
                    hint = "Open in the LoT Editor.";
                    break;
                case HubDeployNavKind.Route:
                    heading = names.Count == 1
                        ? "✅ Route <strong>" + WebUtility.HtmlEncode(names[0]) + "</strong> deployed"
                        : "✅ Routes deployed";
                    hint = "Open route configuration.";
                    break;
                case HubDeployNavKind.Panel:
                    heading = names.Count == 1
                        ? "✅ Panel <strong>" + WebUtility.HtmlEncode(names[0]) + "</strong> is live"
                        : $"✅ {names.Count} panels deployed";
                    hint = "Open in the Hub.";
                    break;
                default:
                    // Only the four listed kinds are handled; any other value throws before
                    // anything is published.
                    throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
            }

            // The container reuses the dark palette that the prompt requires for artifacts, so the
            // card matches model-made ones.
            var sb = new StringBuilder();
            sb.Append("<div style=\"padding:14px;font-family:system-ui,sans-serif;color:#e2e8f0;background:#1a1f2e;max-width:520px;\">");
            // The heading is appended without encoding because it carries the strong markup; the
            // entity name inside it was already HTML-encoded.
            sb.Append("<div style=\"font-size:16px;font-weight:700;margin-bottom:10px;\">").Append(heading).Append("</div>");
            // The hint is plain text and is encoded as it is appended.
            sb.Append("<div style=\"font-size:12px;color:#94a3b8;margin-bottom:12px;\">")
              .Append(WebUtility.HtmlEncode(hint)).Append("</div>");
            // Render one row per name, each with its own clickable "Open" link
            // carrying the navigation message for that entity.
            foreach (var nm in names)
            {
                // Null or empty names get no row, but the headings above still count them in
                // names.Count.
                if (string.IsNullOrEmpty(nm)) continue;
                // The payload type decides which Hub navigation runs: actions and models open as
                // LoT entities with an entity_type, routes open their configuration.
                object payloadObj = kind switch
                {
                    HubDeployNavKind.Action => new { type = "open-lot-entity", name = nm, entity_type = "action" },
                    HubDeployNavKind.Model => new { type = "open-lot-entity", name = nm, entity_type = "model" },
                    HubDeployNavKind.Route => new { type = "open-route-config", name = nm },
                    // open-panel asks the Hub to open that panel.
                    HubDeployNavKind.Panel => new { type = "open-panel", name = nm },
                    _ => null
                };
                // Only reached through the default arm, which cannot occur once the switch above
                // has accepted the kind.
                if (payloadObj == null) continue;
                // The JSON is HTML-encoded so its quotes survive inside the double-quoted
                // data-hub-nav attribute; the browser decodes it again before the script reads the
                // attribute.
                var jsonInAttr = WebUtility.HtmlEncode(JsonConvert.SerializeObject(payloadObj));
                sb.Append("<div style=\"font-size:13px;line-height:1.6;margin-bottom:8px;\">");
                sb.Append("<span>").Append(WebUtility.HtmlEncode(nm)).Append("</span> — ");
                // The href is "#" and the click handler cancels navigation, so only the posted
                // message acts.
                sb.Append("<a href=\"#\" class=\"calrorel-hub-nav\" data-hub-nav=\"").Append(jsonInAttr)
                  .Append("\" style=\"color:#c084fc;text-decoration:underline;cursor:pointer;font-size:13px;\">Open</a>");
                sb.Append("</div>");
            }
            sb.Append("</div>");
            // The script finds the card through previousElementSibling, so it must be appended
            // directly after the closing container div; each click parses that link's JSON and
            // posts it to the parent window, and parse errors are ignored.
            sb.Append("<script>(function(){var d=document.currentScript.previousElementSibling;if(!d)return;d.querySelectorAll(\"a.calrorel-hub-nav\").forEach(function(a){a.onclick=function(e){e.preventDefault();try{var p=JSON.parse(a.getAttribute(\"data-hub-nav\"));window.parent.postMessage(p,\"*\");}catch(x){}return false;};});})();</script>");

            // A plain-text title without markup is built separately because it becomes the card
            // title and the "Created: ..." stream text.
            var headingPlain = kind switch
            {
                HubDeployNavKind.Action => names.Count == 1 ? names[0] + " deployed" : "Actions deployed",
                HubDeployNavKind.Model => names.Count == 1 ? names[0] + " deployed" : "Models deployed",
                HubDeployNavKind.Route => names.Count == 1 ? names[0] + " deployed" : "Routes deployed",
                HubDeployNavKind.Panel => names.Count == 1 ? names[0] + " deployed" : $"{names.Count} panels deployed",
                _ => "Deployed"
            }; 
            // The card is sent as an html artifact, matching the shape the prompt asks the model
            // to use with create_artifact.
            var data = new JObject
            {
                ["title"] = headingPlain,
                ["description"] = hint,
                ["code"] = sb.ToString(),
                ["lang"] = "html"
            };
            // Using "create_artifact" as the tool name makes this card carry the same context as a
            // model-created artifact.
            PublishArtifactTool(sessionId, "create_artifact", data);
        }
    }
}
