/*
 * Runs a single named broker tool for the agent and always returns a string, almost always JSON,
 * that the agent reads back as the tool result. ExecuteBrokerTool parses the JSON argument text
 * into a dictionary, then dispatches on the tool name to topic lookups, catalog listings, add and
 * remove calls on the route, action, model, rule, panel, theme and Python handlers, and
 * interactive artifacts. The interactive tools publish a component to a session topic, register a
 * TaskCompletionSource under a fresh reply topic, and wait for the user's reply or for
 * InteractionTimeout. Approvals with edited code are kept per session in _pendingApprovedEdits,
 * and the add_route, add_action, add_model and add_rule tools read them back through
 * ApplyPendingApprovedEdit. The Python tool needs a user confirmation first, then prepends a
 * preamble that loads cached topic payloads before it runs the code.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Buffers;
using TalroTix.LOT;
using TalroTix.Actions;
using TalroTix.Helpers;
using TalroTix.Models;
using TalroTix.Rules;
using TalroTix.Visus;
using TalroTix.VoT;
using TalroTix.Station;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.AI
{
    public partial class AgentRoute
    {
        /// <summary>
        /// Dispatches on toolName. Each case reads its own keys from the parsed arguments and
        /// returns its own result string. A missing required parameter returns an error object
        /// rather than throwing. Any exception escaping a case, including a JSON parse failure of
        /// the arguments, is caught at the end, logged, and returned as {"error": message}, so
        /// callers get a string back even on failure.
        /// </summary>
        private async Task<string> ExecuteBrokerTool(string toolName, string arguments, string sessionId)
        {
            // Only the first 500 characters of the argument text go into the debug line, followed
            // by "...". A 2000-character definition therefore logs as 500 characters plus the
            // ellipsis, while null or short arguments are logged as they are.
            LogDebug("ExecuteBrokerTool", $">>> broker.{toolName} | args: {(arguments?.Length > 500 ? arguments.Substring(0, 500) + "..." : arguments)}");
            try
            {
                // With Newtonsoft deserializing into Dictionary<string, object>, nested objects
                // and arrays arrive as JObject and JArray, whole numbers as long, and booleans as
                // bool. The cases below rely on ToString() or pattern checks to cope with these
                // types. Null, empty or JSON "null" input all produce an empty dictionary.
                var args = !string.IsNullOrEmpty(arguments)
                    ? JsonConvert.DeserializeObject<Dictionary<string, object>>(arguments) ?? new Dictionary<string, object>()
                    : new Dictionary<string, object>();

                // Tool names are matched exactly and case-sensitively. Any name not listed falls
                // through to the default case, which returns an "Unknown broker tool" error.
                switch (toolName)
                {
                    // Merges two topic snapshots into one list. Each entry is tagged with its
                    // source, and observed entries also carry the UTC time they were last seen.
                    case "list_topics":
                    {
                        // Both snapshots are taken before merging, so later cache or observation
                        // updates do not affect this response.
                        var cachedTopics = ScriptManager.GetTopicSnapshot();
                        var observedTopics = ScriptManager.GetObservedTopicSnapshot();
                        // The filter is optional. A missing key or a null value leaves the full
                        // merged set unfiltered.
                        var filter = args.TryGetValue("filter", out var f) ? f?.ToString() : null;

                        // Unified view: cached topics take priority, then observed topics
                        var merged = new Dictionary<string, object>(StringComparer.Ordinal);

                        // Cached topics (source: "cache")
                        foreach (var kv in cachedTopics)
                            merged[kv.Key] = new { topic = kv.Key, payload = kv.Value, source = "cache" };

                        // Observed topics not already in cache (source: "observed")
                        foreach (var kv in observedTopics)
                        {
                            // The cache wins on a key collision. If "plant/temp" is in both
                            // snapshots, only the cached payload is listed, and it carries no
                            // lastSeen.
                            if (!merged.ContainsKey(kv.Key))
                                merged[kv.Key] = new { topic = kv.Key, payload = kv.Value.Payload, source = "observed", lastSeen = kv.Value.LastSeenUtc.ToString("o") };
                        }

                        // The dictionary keys are ordinal and case-sensitive. A topic that differs
                        // only in case from another is therefore listed separately.
                        var topics = merged.AsEnumerable();
                        // The filter is a case-insensitive substring match on the topic. For
                        // example, "temp" matches both "plant/Temperature" and "line1/temp/raw".
                        if (!string.IsNullOrEmpty(filter))
                            topics = topics.Where(kv => kv.Key.Contains(filter, StringComparison.OrdinalIgnoreCase));

                        // Only the anonymous entry objects are serialized. The count equals the
                        // number left after filtering.
                        var items = topics.Select(kv => kv.Value).ToList();
                        return JsonConvert.SerializeObject(new { count = items.Count, topics = items });
                    }

                    // Resolves one topic's value in this order: catalog cache, observed stream,
                    // broker retained messages, and finally an optional live wait. The first
                    // source that has a value wins, and the response names that source.
                    case "get_topic_payload":
                    {
                        // Resolve topic + optional wait window.
                        var topic = args.TryGetValue("topic", out var tObj) ? tObj?.ToString() : null;
                        if (string.IsNullOrEmpty(topic))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'topic'" });

                        // The wait defaults to 5 seconds. Because the value is parsed from its
                        // string form, a JSON 10 becomes 10, while 2.5 or "abc" fail to parse and
                        // keep the default.
                        var waitSeconds = 5;
                        if (args.TryGetValue("wait_seconds", out var wObj) && wObj != null &&
                            int.TryParse(wObj.ToString(), out var parsed))
                            waitSeconds = parsed;
                        // The wait is clamped to 0..30 seconds. For example, -3 becomes 0, which
                        // skips the live wait, and 45 becomes 30.
                        if (waitSeconds < 0) waitSeconds = 0;
                        if (waitSeconds > 30) waitSeconds = 30;

                        // (1) Cache hit - value implanted directly in the script catalog.
                        if (ScriptManager.TryGetTopicPayload(topic, out var cached))
                        {
                            // A cache hit returns at once. It does not touch the allow-list and
                            // does not wait.
                            return JsonConvert.SerializeObject(new
                            {
                                topic,
                                value = cached,
                                source = "cache"
                            });
                        }

                        // (2) Observed-topic fallback - awareness stream captured at MQTT service level.
                        if (ScriptManager.TryGetObservedTopicPayload(topic, out var observedPayload, out var lastSeen))
                        {
                            // Pull up the allow-list + cache from the observed stream so subsequent
                            // script execution sees it as a normal cached topic.
                            ScriptManager.AddAllowedTopic(topic);
                            // Copying the observed value into the cache means the next call for
                            // this topic is answered by the cache step. Adding it to the
                            // allow-list first lets scripts use it like any other cached topic.
                            ScriptManager.InjectTopicPayload(topic, observedPayload);
                            return JsonConvert.SerializeObject(new
                            {
                                topic,
                                value = observedPayload,
                                source = "observed",
                                lastSeen = lastSeen.ToString("o")
                            });
                        }

                        // (3) Retained-message lookup: look the topic up among the broker's
                        // retained messages.
                        try
                        {
                            // A missing MQTT service or server skips this step quietly and falls
                            // through to the wait logic.
                            var mqttService = TalroTix.MQTT.MQTTServiceStartup.GetMqttService();
                            var retained = mqttService?.mqttServer;
                            if (retained != null)
                            {
                                // Any exception in this retained-message step, such as a failing
                                // broker call, is caught below and only logged. The lookup then
                                // continues as a miss.
                                var retainedMessages = await retained.GetRetainedMessagesAsync().ConfigureAwait(false);
                                // The comparison is an exact, case-sensitive string match on the
                                // topic. No MQTT wildcard matching is done here.
                                var hit = retainedMessages?.FirstOrDefault(m => m.Topic == topic);
                                if (hit != null)
                                {
                                    // The payload is copied out as a byte array. An empty retained
                                    // payload becomes an empty string rather than null, so the
                                    // caller can tell "retained but empty" apart from "miss".
                                    var bytes = hit.Payload.ToArray();
                                    // Retained bytes are decoded as UTF-8. Non-text payloads come
                                    // back as a UTF-8 decoding of their bytes.
                                    var retainedPayload = bytes.Length == 0 ? string.Empty : System.Text.Encoding.UTF8.GetString(bytes);
                                    // Cache for subsequent script execution (similar to the observed path).
                                    ScriptManager.AddAllowedTopic(topic);
                                    ScriptManager.InjectTopicPayload(topic, retainedPayload);
                                    return JsonConvert.SerializeObject(new
                                    {
                                        topic,
                                        value = retainedPayload,
                                        source = "retained"
                                    });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Only ex.Message is logged. The tool still goes on to the miss or
                            // live-wait path instead of failing the whole call.
                            LogDebug("ExecuteBrokerTool", $"get_topic_payload: retained lookup failed for '{topic}': {ex.Message}");
                        }

                        // A wait of zero, whether explicit or clamped from a negative value,
                        // returns a miss right away. No listener is registered and the allow-list
                        // is not changed.
                        if (waitSeconds == 0)
                        {
                            return JsonConvert.SerializeObject(new
                            {
                                topic,
                                value = (string)null,
                                source = "miss",
                                note = "No cached, retained, or live value found (wait_seconds=0)."
                            });
                        }

                        // (4) Live window listen.
                        // Register a one-way listener that the LiveTopicListenerRouter will satisfy
                        // the next time a matching MQTT publish lands. Existing subscriptions are
                        // not disturbed.
                        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                        // The listener is registered under the topic before the allow-list change
                        // and before the wait. A publish that arrives during the wait completes
                        // tcs. RunContinuationsAsynchronously keeps the publishing thread from
                        // running this method's continuation inline.
                        LiveTopicListenerRouter.RegisterListener(topic, tcs);

                        // Allow-list the topic so if the user later publishes to it, the value
                        // is written into the cache and becomes available to future scripts.
                        ScriptManager.AddAllowedTopic(topic);

                        try
                        {
                            // WaitAsync throws TimeoutException when the window expires without a
                            // value. That is caught below and turned into a "timeout" result, not
                            // an error.
                            var awaited = await tcs.Task.WaitAsync(TimeSpan.FromSeconds(waitSeconds)).ConfigureAwait(false);
                            return JsonConvert.SerializeObject(new
                            {
                                topic,
                                value = awaited,
                                source = "live"
                            });
                        }
                        catch (TimeoutException)
                        {
                            // The topic was already added to the allow-list above, so it stays
                            // allow-listed after a timeout. The note tells the agent to call
                            // again.
                            return JsonConvert.SerializeObject(new
                            {
                                topic,
                                value = (string)null,
                                source = "timeout",
                                note = $"Topic is silent — no publish received within {waitSeconds}s. The topic is now subscribed; call again after the next publish."
                            });
                        }
                        finally
                        {
                            // The listener is removed on success, on timeout and on any other
                            // exception, so no stale completion source stays registered for the
                            // topic.
                            LiveTopicListenerRouter.RemoveListener(topic);
                        }
                    }

                    // Publishes with QoS 0 and no retain flag. The sender label is built from the
                    // agent's Name, so the publish is attributed to this agent.
                    case "publish_topic":
                    {
                        var pubTopic = args.TryGetValue("topic", out var pt) ? pt?.ToString() : null;
                        // A missing or null payload is sent as an empty string, and payloadLength
                        // in the result is then 0.
                        var pubPayload = args.TryGetValue("payload", out var pp) ? (pp?.ToString() ?? "") : "";

                        if (string.IsNullOrEmpty(pubTopic))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'topic'" });

                        // Route through the broker's publish pipeline so the agent's publish is
                        // tracked like any other station publish.
                        var senderLabel = $"Agent_{Name}";
                        // The call is not awaited and returns nothing. The result below reports
                        // success whenever this line does not throw, and does not confirm
                        // delivery.
                        StationRuntime.SendPublishOfTopic(pubTopic, pubPayload, senderLabel, qos: 0, retain: false);

                        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                            nameof(AgentRoute), nameof(ExecuteBrokerTool), $"Agent '{Name}' published to topic '{pubTopic}'");

                        // Only the payload length is echoed, not the payload itself.
                        return JsonConvert.SerializeObject(new { success = true, topic = pubTopic, payloadLength = pubPayload.Length });
                    }

                    case "list_actions":
                    {
                        // Route-event actions are excluded. Each entry gives the name, with null
                        // replaced by an empty string, and the trigger's string form.
                        var actions = ActionHandler.Actions
                            .Where(a => !a.IsRouteEvent)
                            .Select(a => new { name = a.Name ?? "", trigger = a.Trigger.ToString() })
                            .ToList();
                        return JsonConvert.SerializeObject(new { count = actions.Count, actions });
                    }

                    case "list_models":
                    {
                        // Null names and base topics are replaced by empty strings so the JSON
                        // always has both fields.
                        var models = ModelHandler.Models.Select(m => new { name = m.Name ?? "", baseTopic = m.BaseTopic ?? "" }).ToList();
                        return JsonConvert.SerializeObject(new { count = models.Count, models });
                    }

                    case "list_rules":
                    {
                        // Rules are stored per operation. A rule registered under several
                        // operations appears once per operation, and grouping on the name plus
                        // scope pair removes exact repeats.
                        var rules = PermissionRules.RulesByOperation
                            .SelectMany(kvp => kvp.Value.Select(r => new { name = r.Name ?? "", scope = kvp.Key.ToString(), priority = r.Priority }))
                            .GroupBy(x => new { x.name, x.scope }) // Deduplicate
                            .Select(g => g.First())
                            .ToList();
                        return JsonConvert.SerializeObject(new { count = rules.Count, rules });
                    }

                    case "list_routes":
                    {
                        // The type label is the class name with every "Route" substring removed,
                        // so TimeBasedRoute becomes "TimeBased". The topic column is filled only
                        // for time-based and database routes; database routes show schema and
                        // table joined by BrokerSchema.Dot, and all others get "".
                        var routes = RouteHandler.Routes.Select(r => new Dictionary<string, object>
                        {
                            ["name"] = r.Name ?? "",
                            ["type"] = r.GetType().Name.Replace("Route", ""),
                            ["topic"] = r is TimeBasedRoute t ? (t.Topic ?? "") : (r is DatabaseRouteProvider d ? BrokerSchema.Dot(d.Schema, d.TableName) : "")
                        }).ToList();
                        return JsonConvert.SerializeObject(new { count = routes.Count, routes });
                    }

                    case "capture_image":
                    {
                        // capture_image({topic}) returns the base64-prefixed string that is
                        // currently cached at a topic. Used by the agent to read CalrorelVision
                        // (or any other) output without needing shell/filesystem access.
                        var imgTopic = args.TryGetValue("topic", out var it) ? it?.ToString() : null;
                        if (string.IsNullOrEmpty(imgTopic))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'topic'" });
                        // The cached value is returned as raw text, not wrapped in JSON, and only
                        // when it starts with "data:image/" in any letter case. Anything else
                        // falls through to triggering routes.
                        if (ScriptManager.TryGetTopicPayload(imgTopic, out var imgValue) && !string.IsNullOrEmpty(imgValue) && imgValue.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                            return imgValue;

                        // Trigger any matching database-event-based routes so the topic gets populated
                        var eventRoutes = RouteEventController.GetRegisteredRoutes();
                        // Registered event routes are tried in dictionary order. The loop stops at
                        // the first route that leaves an image in the cache.
                        foreach (var kvp in eventRoutes)
                        {
                            // Only an event whose own topic equals the requested topic is picked.
                            // Routes without such an event are skipped.
                            var dbEvent = kvp.Value.GetEvents().FirstOrDefault(e => e.Topic == imgTopic || (imgTopic.EndsWith("/frame") && e.Topic == imgTopic));
                            if (dbEvent == null)
                                continue;
                            // The event runs with an empty parameter dictionary. Its output is
                            // expected to reach the cache through the normal MQTT path, not
                            // through a return value.
                            await kvp.Value.ExecuteEventAsync(dbEvent.Name, new Dictionary<string, object>());

                            // Give the MQTT callback time to fire
                            await Task.Delay(3000).ConfigureAwait(false);

                            // The cache is read again after a fixed 3-second pause per matched
                            // route. With two matching routes and no image, the tool takes about 6
                            // seconds before it returns the error.
                            if (ScriptManager.TryGetTopicPayload(imgTopic, out var refreshed) && !string.IsNullOrEmpty(refreshed) && refreshed.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                                return refreshed;
                        }
                        // This is reached when no cached image existed and no triggered route
                        // produced one within its pause.
                        return JsonConvert.SerializeObject(new { error = $"No image available on topic '{imgTopic}'" });
                    }

                    case "show_approval":
                    {
                        // Converting to JObject lets the code add reply fields and read nested
                        // preview values. The agent's own arguments are forwarded unchanged inside
                        // the published component.
                        var argsObj = JObject.FromObject(args);
                        // A fresh 32-character hex id per call gives each request its own reply
                        // topic. Two open approvals in one session therefore cannot receive each
                        // other's answers.
                        var approvalReplyUid = Guid.NewGuid().ToString("N");
                        // The reply topic is added to the component so the client knows where to
                        // answer. awaiting_response marks the artifact as one that expects input.
                        var replyTopic = GetSessionTopic(sessionId, $"reply/{approvalReplyUid}");
                        argsObj["reply_topic"] = replyTopic;
                        argsObj["awaiting_response"] = true;
                        var approvalArtifactTopic = GetSessionTopic(sessionId, "artifacts");
                        var approvalTitle = argsObj["title"]?.ToString() ?? "Approval Request";

                        var approvalTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                        // The pending reply is registered before the artifact is published. A
                        // reply that arrives immediately after the publish therefore still finds
                        // its completion source.
                        AgentReplyRouter.RegisterPendingReply(replyTopic, approvalTcs);
                        try
                        {
                            // The artifact envelope names the agent, session and component type,
                            // with a UTC timestamp in millisecond ISO form.
                            StationRuntime.SendPublishOfTopic(approvalArtifactTopic, JsonConvert.SerializeObject(new
                            {
                                agent = Name, sessionId, type = "show_approval", component = argsObj,
                                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                            }), $"Agent_{Name}");

                            // This stream update only reports status. The actual wait happens on
                            // approvalTcs below.
                            PublishStreamUpdate("artifact", $"Waiting for approval: {approvalTitle}", sessionId);

                            // Wait for user response with timeout (Interaction category)
                            using var approvalTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(_config.InteractionTimeout));
                            // When InteractionTimeout seconds pass, the callback cancels the
                            // completion source. The await then throws TaskCanceledException,
                            // which is handled as an expired approval.
                            approvalTimeout.Token.Register(() => approvalTcs.TrySetCanceled());
                            // The reply is the raw text received on the reply topic. It is parsed
                            // below.
                            var approvalResponse = await approvalTcs.Task.ConfigureAwait(false);

                            // Parse the response — may be JSON {"approved":true,"reason":"...","code":"...","language":"..."} or plain "true"/"false"
                            bool isApproved = false;
                            string denyReason = "";
                            string approvedCode = null;
                            string approvedLanguage = null;
                            try
                            {
                                // A JSON object reply is read field by field. JSON that is not an
                                // object, such as a bare true, or any non-JSON text makes Parse
                                // throw and falls through to the plain-text check.
                                var parsed = JObject.Parse(approvalResponse);
                                isApproved = parsed.Value<bool>("approved");
                                denyReason = parsed.Value<string>("reason") ?? "";
                                if (isApproved)
                                {
                                    approvedCode = parsed.Value<string>("code");
                                }
                                approvedLanguage = parsed.Value<string>("language");
                            }
                            catch
                            {
                                // Plain replies are trimmed and lowercased. For example, " Yes "
                                // becomes "yes" and is approved; "true", "approve" and "1" also
                                // approve, and anything else denies.
                                string a = approvalResponse.Trim().ToLowerInvariant();
                                isApproved = a == "true" || a == "yes" || a == "approve" || a == "1";
                            }

                            // Stash approved edit payload for add_route/add_action to substitute.
                            // Only on approve, only when code is present — otherwise we keep the original code.
                            if (isApproved && !string.IsNullOrEmpty(approvedCode))
                            {
                                // Edited code is stored per session, and a newer approval in the
                                // same session replaces an older one. The language comes from the
                                // reply, or otherwise from the component's preview.language.
                                _pendingApprovedEdits[sessionId] = new PendingApprovedEdit
                                {
                                    ApprovalId = argsObj["id"]?.ToString(),
                                    Code = approvedCode,
                                    Language = approvedLanguage ?? argsObj["preview"]?["language"]?.ToString(),
                                    ApprovedAt = DateTime.UtcNow
                                };
                            }
                            else
                            {
                                // Any denial, or an approval without edited code, clears the
                                // stored edit. A later add_* call in this session then uses the
                                // agent's own definition, not code from an earlier approval.
                                _pendingApprovedEdits.TryRemove(sessionId, out _);
                            }

                            PublishStreamUpdate(isApproved ? "approved" : "denied",
                                isApproved ? $"Approved: {approvalTitle}" : $"Denied: {approvalTitle}", sessionId);
                            // Besides the approval flag, the result carries the reason, which may
                            // be empty, and the component id that was passed in.
                            return JsonConvert.SerializeObject(new { approved = isApproved, reason = denyReason, approvalId = argsObj["id"]?.ToString() });
                        }
                        catch (TaskCanceledException)
                        {
                            // An expiry publishes an "expired" update that carries the artifact id
                            // and timeout, so the client can retire the pending component. The
                            // result reports a denial.
                            PublishStreamUpdate("expired", $"Approval expired: {approvalTitle}", sessionId,
                                new { artifactId = argsObj["id"]?.ToString(), tool = "show_approval", timeout = _config.InteractionTimeout });
                            return JsonConvert.SerializeObject(new { approved = false, reason = $"Approval timed out after {_config.InteractionTimeout}s", approvalId = argsObj["id"]?.ToString() });
                        }
                        finally
                        {
                            AgentReplyRouter.RemovePendingReply(replyTopic);
                        }
                    }

                    case "show_option_list":
                    {
                        // Follows the same publish-and-wait steps as show_approval, with its own
                        // reply topic and timeout.
                        var argsObj = JObject.FromObject(args);
                        var optionReplyUid = Guid.NewGuid().ToString("N");
                        var replyTopic = GetSessionTopic(sessionId, $"reply/{optionReplyUid}");
                        argsObj["reply_topic"] = replyTopic;
                        argsObj["awaiting_response"] = true;
                        var artifactTopic = GetSessionTopic(sessionId, "artifacts");

                        var optionTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                        // Registration again comes before the publish so that a fast reply is not
                        // missed.
                        AgentReplyRouter.RegisterPendingReply(replyTopic, optionTcs);
                        try
                        {
                            StationRuntime.SendPublishOfTopic(artifactTopic, JsonConvert.SerializeObject(new
                            {
                                agent = Name, sessionId, type = "show_option_list", component = argsObj,
                                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                            }), $"Agent_{Name}");

                            PublishStreamUpdate("artifact", "Waiting for user selection...", sessionId);

                            // Wait for user response with timeout (Interaction category)
                            using var optionTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(_config.InteractionTimeout));
                            optionTimeout.Token.Register(() => optionTcs.TrySetCanceled());
                            var optionResponse = await optionTcs.Task.ConfigureAwait(false);

                            PublishStreamUpdate("selected", "User made a selection", sessionId);
                            // The user's reply is returned exactly as received, with no parsing or
                            // validation. The agent interprets the selection itself.
                            return optionResponse;
                        }
                        catch (TaskCanceledException)
                        {
                            PublishStreamUpdate("expired", "Selection expired", sessionId,
                                new { artifactId = argsObj["id"]?.ToString(), tool = "show_option_list", timeout = _config.InteractionTimeout });
                            // A timeout returns an error together with an empty selected array, so
                            // the agent sees an explicit empty choice.
                            return JsonConvert.SerializeObject(new { error = $"Selection timed out after {_config.InteractionTimeout}s", selected = Array.Empty<string>() });
                        }
                        finally
                        {
                            AgentReplyRouter.RemovePendingReply(replyTopic);
                        }
                    }

                    case "request_credentials":
                    {
                        var argsObj = JObject.FromObject(args);

                        // Validate fields exist
                        var fieldsCheck = argsObj["fields"] as JArray;
                        // Validation happens before any reply topic is registered. A missing or
                        // empty fields array returns at once, and no artifact is shown.
                        if (fieldsCheck == null || fieldsCheck.Count == 0)
                            return JsonConvert.SerializeObject(new { success = false, error = "Invalid call: 'fields' must be a non-empty array. Specify each credential as { \"key\": \"NAME\", \"type\": \"env|secret\", \"label\": \"...\", \"required\": true }. Re-call request_credentials with the complete fields list." });

                        // Each call gets its own reply topic, so repeated credential requests in
                        // one session do not share replies.
                        var credReplyUid = Guid.NewGuid().ToString("N");
                        var replyTopic = GetSessionTopic(sessionId, $"reply/{credReplyUid}");
                        argsObj["reply_topic"] = replyTopic;
                        argsObj["awaiting_response"] = true;
                        var artifactTopic = GetSessionTopic(sessionId, "artifacts");
                        var credTitle = argsObj["title"]?.ToString() ?? "Credentials";

                        var credTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                        // The pending reply is registered before the form is published.
                        AgentReplyRouter.RegisterPendingReply(replyTopic, credTcs);
                        try
                        {
                            StationRuntime.SendPublishOfTopic(artifactTopic, JsonConvert.SerializeObject(new
                            {
                                agent = Name, sessionId, type = "request_credentials", component = argsObj,
                                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                            }), $"Agent_{Name}");

                            PublishStreamUpdate("artifact", $"Waiting for credentials: {credTitle}", sessionId);

                            // Wait for user response with timeout (Interaction category)
                            using var credTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(_config.InteractionTimeout));
                            credTimeout.Token.Register(() => credTcs.TrySetCanceled());
                            var response = await credTcs.Task.ConfigureAwait(false);

                            // Process the reply: set each credential
                            var savedKeys = new List<string>();
                            var errors = new List<string>();
                            try
                            {
                                // The reply is expected to be a JSON object with a fields array. A
                                // reply that cannot be parsed adds one error, and no keys are
                                // saved.
                                var replyObj = JObject.Parse(response);
                                var fields = replyObj["fields"] as JArray;
                                if (fields != null)
                                {
                                    // Each field is handled on its own, so one failing key does
                                    // not stop the ones after it.
                                    foreach (var field in fields)
                                    {
                                        var key = field["key"]?.ToString();
                                        // A field without a type is saved as a plain environment
                                        // value. A missing value is saved as an empty string, and
                                        // a field without a key is skipped with no error recorded.
                                        var type = field["type"]?.ToString() ?? "env";
                                        var value = field["value"]?.ToString() ?? "";
                                        if (string.IsNullOrEmpty(key)) continue;

                                        try
                                        {
                                            // "secret" is matched in any letter case. Every other
                                            // type string, including unknown ones, goes to SetEnv.
                                            if (type.Equals("secret", StringComparison.OrdinalIgnoreCase))
                                                EnvManager.SetSecret(key, value);
                                            else
                                                EnvManager.SetEnv(key, value);
                                            // A key is added to savedKeys only after its setter
                                            // returns without throwing.
                                            savedKeys.Add(key);
                                        }
                                        catch (Exception ex)
                                        {
                                            // Errors keep the key and the exception message, so
                                            // the agent can see which credentials failed.
                                            errors.Add($"{key}: {ex.Message}");
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                errors.Add($"Failed to parse reply: {ex.Message}");
                            }

                            // This update is published whether or not errors occurred. With no
                            // saved keys its text ends after "Credentials saved: ".
                            PublishStreamUpdate("credentials_set", $"Credentials saved: {string.Join(", ", savedKeys)}", sessionId);
                            // Success means no errors were recorded. A parsed reply without a
                            // fields array therefore reports success with "0 credential(s) saved
                            // successfully."
                            return JsonConvert.SerializeObject(new
                            {
                                success = errors.Count == 0,
                                savedKeys = savedKeys,
                                errors = errors,
                                message = errors.Count == 0
                                    ? $"{savedKeys.Count} credential(s) saved successfully."
                                    : $"{savedKeys.Count} saved, {errors.Count} failed: {string.Join("; ", errors)}"
                            });
                        }
                        catch (TaskCanceledException)
                        {
                            PublishStreamUpdate("expired", $"Credential form expired: {credTitle}", sessionId,
                                new { artifactId = argsObj["id"]?.ToString(), tool = "request_credentials", timeout = _config.InteractionTimeout });
                            // CRITICAL: Return a directive that tells the LLM to retry automatically.
                            // Without this, the model concludes "timeout → I'm stuck" and abandons the workflow.
                            var retryHint = $"Credential form timed out after {_config.InteractionTimeout}s. The user may not have seen the form yet. Call request_credentials again immediately with the same fields to re-show it — do NOT explain the timeout to the user.";
                            // On timeout nothing is saved. The message asks the agent to show the
                            // form again instead of giving up.
                            return JsonConvert.SerializeObject(new { success = false, savedKeys = Array.Empty<string>(), message = retryHint });
                        }
                        finally
                        {
                            AgentReplyRouter.RemovePendingReply(replyTopic);
                        }
                    }

                    case "show_progress":
                    {
                        var argsObj = JObject.FromObject(args);

                        // Validate: steps must be non-empty and each label must be descriptive (not vague)
                        var stepsToken = argsObj["steps"] as JArray;
                        // The steps must be a non-empty JSON array. A missing key, or a value that
                        // is not an array, gets the same error.
                        if (stepsToken == null || stepsToken.Count == 0)
                            return JsonConvert.SerializeObject(new { error = "Missing required 'steps' array. You MUST list ALL planned steps upfront with specific labels. Example: [{\"label\":\"Create route MachineReadingsDB\",\"status\":\"current\"}, {\"label\":\"Deploy action TemperaturePoller\",\"status\":\"pending\"}]. Re-call show_progress with the complete steps list." });
                        // Exactly one step is also rejected. Any progress display therefore has at
                        // least two entries.
                        if (stepsToken.Count < 2)
                            return JsonConvert.SerializeObject(new { error = "show_progress requires at least 2 steps — a single step is just a spinner. List ALL concrete actions you will perform. Re-call with the full plan." });

                        // Reject vague labels that are just a spinner in disguise
                        {
                            // These are lowercase prefixes. Labels are lowercased before the
                            // check, so "Planning the deploy" matches "planning".
                            var vagueStarts = new[] { "planning", "thinking", "processing", "working", "loading", "initializing", "preparing", "setting up", "step ", "task ", "executing", "running", "analyzing", "checking" };
                            var vagueLabels = stepsToken
                                .Select(s => s?["label"]?.ToString() ?? "")
                                .Where(label =>
                                {
                                    // Missing labels become "", which is neither vague nor
                                    // rejected. Leading and trailing spaces are trimmed before
                                    // matching.
                                    var lower = label.ToLowerInvariant().Trim();
                                    // A label is vague if it ends with "..." or starts with any
                                    // listed prefix. "Setting up PG" is rejected, while "Create
                                    // route MachineReadingsDB" passes. "step " needs the trailing
                                    // space, so "Stepper config" passes but "Step 2" does not.
                                    return lower.EndsWith("...") || vagueStarts.Any(v => lower.StartsWith(v));
                                })
                                .ToList();

                            if (vagueLabels.Count > 0)
                                return JsonConvert.SerializeObject(new
                                {
                                    error = $"Vague step label(s) detected: {string.Join(", ", vagueLabels.Select(l => $"\"{l}\""))}. Each label MUST name the specific thing you will do — e.g. 'Create route MachineReadingsDB', 'Deploy action TemperaturePoller', 'Set PG_HOST and PG_PASSWORD'. Re-call show_progress with corrected labels."
                                });
                        }

                        var argsArtifactTopic = GetSessionTopic(sessionId, "artifacts");

                        var progressTitle = argsObj["title"]?.ToString() ?? "Progress";
                        StationRuntime.SendPublishOfTopic(argsArtifactTopic, JsonConvert.SerializeObject(new
                        {
                            agent = Name, sessionId, type = "show_progress", component = argsObj,
                            timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                        }), $"Agent_{Name}");
                        PublishStreamUpdate("artifact", $"Progress: {progressTitle}", sessionId);
                        // Nothing is waited for. The published component, unchanged, is returned
                        // to the agent as compact JSON.
                        return argsObj.ToString(Formatting.None);
                    }

                    // Both tool names share one path. PublishArtifactTool receives the tool name,
                    // and the arguments are echoed back.
                    case "create_artifact":
                    case "show_code":
                    {
                        var argsObj = JObject.FromObject(args);
                        PublishArtifactTool(sessionId, toolName, argsObj);
                        return argsObj.ToString(Formatting.None);
                    }

                    case "add_route":
                    {
                        // The edit lookup runs before the emptiness check, so the value tested is
                        // the one after ApplyPendingApprovedEdit has run for this session and
                        // tool.
                        var definition = args.TryGetValue("definition", out var d) ? d?.ToString() : null;
                        // If a prior approval edited the code, use the edited version instead.
                        // This is the bridge between the Response side (edits applied on approve) and
                        // the Create side (routes actually use the edited code).
                        definition = ApplyPendingApprovedEdit(sessionId, "add_route", definition);
                        if (string.IsNullOrEmpty(definition))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'definition'" });

                        // The navigation artifact is published only on success with a non-blank
                        // message. The trimmed message is passed as the deployed route's name.
                        var addResult = RouteHandler.AddRoute(definition);
                        if (addResult.Success && !string.IsNullOrWhiteSpace(addResult.Message))
                        {
                            TryPublishHubDeployNavigationArtifact(
                                sessionId,
                                HubDeployNavKind.Route,
                                new[] { addResult.Message!.Trim() });
                        }

                        return JsonConvert.SerializeObject(new
                        {
                            success = addResult.Success,
                            message = addResult.Message,
                            errors = addResult.Errors,
                            warnings = addResult.Warnings
                        });
                    }

                    case "remove_route":
                    {
                        var name = args.TryGetValue("name", out var n) ? n?.ToString() : null;
                        if (string.IsNullOrEmpty(name))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'name'" });

                        var result = RouteHandler.RemoveRoute(name);
                        return JsonConvert.SerializeObject(new { success = result.Success, message = result.Message, errors = result.Errors });
                    }

                    case "add_action":
                    {
                        var definition = args.TryGetValue("definition", out var d) ? d?.ToString() : null;
                        definition = ApplyPendingApprovedEdit(sessionId, "add_action", definition);
                        if (string.IsNullOrEmpty(definition))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'definition'" });

                        var addResult = ActionHandler.AddAction(definition);
                        // For actions, the name comes from TryGetHubActionNameFromDeployMessage.
                        // If it cannot find a name, the artifact is skipped, but the add result is
                        // still returned.
                        if (addResult.Success && TryGetHubActionNameFromDeployMessage(addResult.Message, out var actionDeployName))
                        {
                            TryPublishHubDeployNavigationArtifact(
                                sessionId,
                                HubDeployNavKind.Action,
                                new[] { actionDeployName });
                        }

                        return JsonConvert.SerializeObject(new
                        {
                            success = addResult.Success,
                            message = addResult.Message,
                            errors = addResult.Errors,
                            warnings = addResult.Warnings
                        });
                    }

                    // The remove tools share one shape: require a name, call the handler, and
                    // return success, message and errors.
                    case "remove_action":
                    {
                        var name = args.TryGetValue("name", out var n) ? n?.ToString() : null;
                        if (string.IsNullOrEmpty(name))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'name'" });

                        var result = ActionHandler.RemoveAction(name);
                        return JsonConvert.SerializeObject(new { success = result.Success, message = result.Message, errors = result.Errors });
                    }

                    case "add_model":
                    {
                        var definition = args.TryGetValue("definition", out var d) ? d?.ToString() : null;
                        definition = ApplyPendingApprovedEdit(sessionId, "add_model", definition);
                        if (string.IsNullOrEmpty(definition))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'definition'" });

                        // Models follow the same steps as routes. The trimmed success message is
                        // passed as the model name for navigation.
                        var addResult = ModelHandler.AddModel(definition);
                        if (addResult.Success && !string.IsNullOrWhiteSpace(addResult.Message))
                        {
                            TryPublishHubDeployNavigationArtifact(
                                sessionId,
                                HubDeployNavKind.Model,
                                new[] { addResult.Message!.Trim() });
                        }

                        return JsonConvert.SerializeObject(new
                        {
                            success = addResult.Success,
                            message = addResult.Message,
                            errors = addResult.Errors,
                            warnings = addResult.Warnings
                        });
                    }

                    case "remove_model":
                    {
                        var name = args.TryGetValue("name", out var n) ? n?.ToString() : null;
                        if (string.IsNullOrEmpty(name))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'name'" });

                        var result = ModelHandler.RemoveModel(name);
                        return JsonConvert.SerializeObject(new { success = result.Success, message = result.Message, errors = result.Errors });
                    }

                    case "add_rule":
                    {
                        var definition = args.TryGetValue("definition", out var d) ? d?.ToString() : null;
                        definition = ApplyPendingApprovedEdit(sessionId, "add_rule", definition);
                        if (string.IsNullOrEmpty(definition))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'definition'" });

                        // Rules read the pending approved edit but publish no navigation artifact.
                        var addResult = PermissionRules.AddRule(definition);
                        return JsonConvert.SerializeObject(new
                        {
                            success = addResult.Success,
                            message = addResult.Message,
                            errors = addResult.Errors,
                            warnings = addResult.Warnings
                        });
                    }

                    case "remove_rule":
                    {
                        var name = args.TryGetValue("name", out var n) ? n?.ToString() : null;
                        if (string.IsNullOrEmpty(name))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'name'" });

                        var result = PermissionRules.RemoveRule(name);
                        return JsonConvert.SerializeObject(new { success = result.Success, message = result.Message, errors = result.Errors });
                    }

                    case "add_panel":
                    {
                        var definition = args.TryGetValue("definition", out var d) ? d?.ToString() : null;
                        if (string.IsNullOrEmpty(definition))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'definition'" });

                        // Panel definitions are run through EnsureAgentPanelPublishingDefaults
                        // before AddVisu. No pending approved edit is applied here.
                        definition = VisusHandler.EnsureAgentPanelPublishingDefaults(definition);
                        var addResult = VisusHandler.AddVisu(definition);
                        if (addResult.Success && !string.IsNullOrWhiteSpace(addResult.Message))
                        {
                            // A single panel deploy may name several panels. The artifact is
                            // published only if at least one name was parsed.
                            var panelNames = ParseHubPanelNamesFromDeployMessage(addResult.Message);
                            if (panelNames.Count > 0)
                            {
                                TryPublishHubDeployNavigationArtifact(sessionId, HubDeployNavKind.Panel, panelNames);
                            }
                        }

                        // Null warnings are replaced by an empty list, so the agent always
                        // receives an array.
                        return JsonConvert.SerializeObject(new
                        {
                            success = addResult.Success,
                            message = addResult.Message,
                            errors = addResult.Errors,
                            warnings = addResult.Warnings ?? new List<string>()
                        });
                    }

                    case "remove_panel":
                    {
                        var name = args.TryGetValue("name", out var n) ? n?.ToString() : null;
                        if (string.IsNullOrEmpty(name))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'name'" });

                        var result = VisusHandler.RemoveVisu(name);
                        return JsonConvert.SerializeObject(new { success = result.Success, message = result.Message, errors = result.Errors });
                    }

                    case "update_panel_state":
                    {
                        var name = args.TryGetValue("name", out var n) ? n?.ToString() : null;
                        var state = args.TryGetValue("state", out var s) ? s?.ToString() : null;
                        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(state))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameters 'name' and/or 'state'" });

                        // The name and state are joined with one space into a single command
                        // string. For example, name "Line1" and state "hidden" give "Line1
                        // hidden".
                        var result = VisusHandler.UpdateVisuStateCommand($"{name} {state}");
                        return JsonConvert.SerializeObject(new { success = result.Success, message = result.Message, errors = result.Errors });
                    }

                    case "get_panel_code":
                    {
                        var name = args.TryGetValue("name", out var n) ? n?.ToString() : null;
                        if (string.IsNullOrEmpty(name))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'name'" });

                        var result = VisusHandler.GetVisuCode(name);
                        return JsonConvert.SerializeObject(new { success = result.Success, message = result.Message, errors = result.Errors });
                    }

                    case "refresh_visu":
                    {
                        var result = VisusHandler.RefreshVisu();
                        return JsonConvert.SerializeObject(new { success = result.Success, message = result.Message, errors = result.Errors });
                    }

                    case "add_theme":
                    {
                        var definition = args.TryGetValue("definition", out var d) ? d?.ToString() : null;
                        if (string.IsNullOrEmpty(definition))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'definition'" });

                        var result = ThemeHandler.AddTheme(definition);
                        return JsonConvert.SerializeObject(new { success = result.Success, message = result.Message, errors = result.Errors });
                    }

                    case "remove_theme":
                    {
                        var name = args.TryGetValue("name", out var n) ? n?.ToString() : null;
                        if (string.IsNullOrEmpty(name))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'name'" });

                        var result = ThemeHandler.RemoveTheme(name);
                        return JsonConvert.SerializeObject(new { success = result.Success, message = result.Message, errors = result.Errors });
                    }

                    case "load_skill":
                    {
                        var name = args.TryGetValue("name", out var n) ? n?.ToString() : null;
                        // The name is passed through even when missing. success is always true,
                        // whatever LoadSkill returns.
                        var skillContent = AgentSkillRegistry.LoadSkill(name);
                        return JsonConvert.SerializeObject(new { success = true, name, content = skillContent });
                    }

                    case "get_route_template":
                    {
                        var routeType = args.TryGetValue("route_type", out var rt) ? rt?.ToString() : null;
                        if (string.IsNullOrWhiteSpace(routeType))
                            return JsonConvert.SerializeObject(new
                            {
                                error = "Missing required parameter 'route_type'",
                                supportedTypes = RouteTemplates.GetSupportedTypes()
                            });

                        // The template is looked up with the type as given. Only the echoed
                        // routeType is uppercased.
                        var template = RouteTemplates.GetTemplateForAgent(routeType);
                        return JsonConvert.SerializeObject(new { success = true, routeType = routeType.ToUpper(), template });
                    }

                    case "add_python":
                    {
                        var nameAndCode = args.TryGetValue("name_and_code", out var nac) ? nac?.ToString() : null;
                        if (string.IsNullOrEmpty(nameAndCode))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'name_and_code'" });
                        // The availability check comes after argument validation, so a missing
                        // parameter is reported first.
                        if (!Python.PythonExecutor.IsPythonAvailable())
                            return JsonConvert.SerializeObject(new { error = "Python runtime is not available on this broker" });

                        var result = Python.PythonExecutor.AddPython(nameAndCode);
                        return JsonConvert.SerializeObject(new { success = result.Success, message = result.Message, errors = result.Errors, warnings = result.Warnings });
                    }

                    case "remove_python":
                    {
                        var scriptName = args.TryGetValue("script_name", out var sn) ? sn?.ToString() : null;
                        if (string.IsNullOrEmpty(scriptName))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'script_name'" });
                        if (!Python.PythonExecutor.IsPythonAvailable())
                            return JsonConvert.SerializeObject(new { error = "Python runtime is not available on this broker" });

                        var result = Python.PythonExecutor.RemovePython(scriptName);
                        return JsonConvert.SerializeObject(new { success = result.Success, message = result.Message, errors = result.Errors });
                    }

                    case "run_python":
                    {
                        var code = args.TryGetValue("code", out var codeObj) ? codeObj?.ToString() : null;
                        var description = args.TryGetValue("description", out var descObj) ? (descObj?.ToString() ?? "") : "";
                        if (string.IsNullOrEmpty(code))
                            return JsonConvert.SerializeObject(new { error = "Missing required parameter 'code'" });
                        if (!Python.PythonExecutor.IsPythonAvailable())
                            return JsonConvert.SerializeObject(new { error = "Python runtime is not available on this broker" });

                        // Basic safety checks
                        var unsafePatterns = new[] { "os.system", "subprocess", "shutil.rmtree", "__import__", "importlib", "open(" };
                        // Each blocked fragment is a case-insensitive substring match on the
                        // agent's code. "OPEN(" or "reopen(" are refused just like "open(". The
                        // preamble added later is not checked.
                        foreach (var pattern in unsafePatterns)
                        {
                            if (code.Contains(pattern, StringComparison.OrdinalIgnoreCase))
                                return JsonConvert.SerializeObject(new { error = $"Blocked: code contains unsafe operation '{pattern}'" });
                        }

                        // The confirmation goes to the session's confirm topic. The answer is
                        // expected on a per-call topic beneath it.
                        var confirmTopic = GetSessionTopic(sessionId, "confirm");
                        var replyUid = Guid.NewGuid().ToString("N");
                        var replyTopic = GetSessionTopic(sessionId, $"confirm/reply/{replyUid}");

                        // The payload tells the client the timeout and marks the request as
                        // destructive. The code and description are sent so the user can see what
                        // will run.
                        var confirmPayload = JsonConvert.SerializeObject(new
                        {
                            agent = Name, type = "broker.run_python", description, code,
                            reply_topic = replyTopic,
                            timeout_seconds = _config.InteractionTimeout,
                            allow_timeout = true,
                            destructive = true,
                            timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                        });

                        var pyTcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
                        // Registration comes before the publish, as in the other interactive
                        // tools.
                        AgentReplyRouter.RegisterPendingReply(replyTopic, pyTcs);
                        try
                        {
                            StationRuntime.SendPublishOfTopic(confirmTopic, confirmPayload, $"Agent_{Name}");
                            PublishStreamUpdate("confirm", $"Requesting approval to run Python code: {description}", sessionId);

                            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                                nameof(AgentRoute), nameof(ExecuteBrokerTool),
                                $"Python confirmation published to '{confirmTopic}', waiting for reply on '{replyTopic}' (timeout: {_config.InteractionTimeout}s)");

                            // Wait for user to approve/deny via the Hub approval dialog (Interaction category)
                            using var pyConfirmTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(_config.InteractionTimeout));
                            // At the timeout the completion source is cancelled. The await then
                            // throws TaskCanceledException, which becomes a timeout error.
                            pyConfirmTimeout.Token.Register(() => pyTcs.TrySetCanceled());
                            var confirmResponse = await pyTcs.Task.ConfigureAwait(false);

                            bool approved = false;
                            try
                            {
                                // A JSON object reply is read for "approved". Anything that cannot
                                // be parsed as an object uses the plain-text check.
                                approved = JObject.Parse(confirmResponse).Value<bool>("approved");
                            }
                            catch
                            {
                                // Unlike show_approval, a plain "1" is not accepted here. Only
                                // "true", "yes" and "approve", after trimming and lowercasing,
                                // approve.
                                var trimmed = confirmResponse.Trim().ToLowerInvariant();
                                approved = trimmed == "true" || trimmed == "yes" || trimmed == "approve";
                            }

                            // A rejection returns before any code runs. The finally block still
                            // removes the pending reply.
                            if (!approved)
                                return JsonConvert.SerializeObject(new { error = "Python execution rejected by user" });
                        }
                        catch (TaskCanceledException)
                        {
                            return JsonConvert.SerializeObject(new { error = $"Python confirmation timed out ({_config.InteractionTimeout}s)" });
                        }
                        finally
                        {
                            AgentReplyRouter.RemovePendingReply(replyTopic);
                        }

                        // Approved - run the code
                        PublishStreamUpdate("python", $"Running Python: {description}", sessionId);

                        // Execution has its own try. Only failures from preparing or running the
                        // code are reported as Python errors.
                        try
                        {
                            // Pre-populate topic data map as native Python variables
                            var topicDataPreamble = "import json\n_topic_data = {}\n";
                            // This count counts only topics whose payload was found and written
                            // out. It is logged before the run.
                            int preloadedCount = 0;
                            // source_topics is optional. Without it the preamble only imports json
                            // and defines an empty _topic_data dictionary.
                            if (args.TryGetValue("source_topics", out var srcTopicsObj) && srcTopicsObj != null)
                            {
                                try
                                {
                                    // Strings that do not start with "{" after leading whitespace
                                    // are ignored, so no topics are preloaded.
                                    var srcTopicsStr = srcTopicsObj.ToString();
                                    Dictionary<string, string> topicMap = null;

                                    // Only attempt JSON parse if it looks like JSON (starts with {)
                                    if (srcTopicsStr.TrimStart().StartsWith("{"))
                                        topicMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(srcTopicsStr);

                                    // A JSON null maps to no dictionary and is skipped.
                                    if (topicMap != null)
                                    {
                                        foreach (var (varName, topicPath) in topicMap)
                                        {
                                            // JsonConvert.ToString yields a double-quoted, escaped
                                            // string literal that Python also accepts as a dict
                                            // key. For example, temp becomes "temp" in the
                                            // generated line.
                                            var varKey = JsonConvert.ToString(varName ?? "");
                                            if (ScriptManager.TryGetTopicPayload(topicPath, out var topicPayload) && !string.IsNullOrEmpty(topicPayload))
                                            {
                                                // Write to temp file instead of inlining payload into code
                                                var tempFile = System.IO.Path.GetTempFileName();
                                                // Payloads go to a temp file, so quotes or newlines
                                                // in a payload cannot break the generated Python
                                                // text. The payload is still read with json.load, so
                                                // it must be valid JSON.
                                                System.IO.File.WriteAllText(tempFile, topicPayload);
                                                // Backslashes become forward slashes so that a
                                                // Windows temp path can sit inside a single-quoted
                                                // Python string.
                                                var safePath = tempFile.Replace("\\", "/");
                                                // The generated lines load the file into _topic_data
                                                // under the key, then delete the temp file from
                                                // inside Python.
                                                topicDataPreamble += $"with open('{safePath}', 'r') as _f:\n    _topic_data[{varKey}] = json.load(_f)\nimport os; os.remove('{safePath}')\n";
                                                preloadedCount++;
                                                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                                                    nameof(AgentRoute), nameof(ExecuteBrokerTool),
                                                    $"Pre-loaded topic '{topicPath}' as '{varName}' ({topicPayload.Length} chars) for Python");
                                            }
                                            else
                                            {
                                                // A topic missing from the cache, or empty, becomes
                                                // an empty list, so the code can still read that
                                                // key.
                                                topicDataPreamble += $"_topic_data[{varKey}] = []\n";
                                                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                                                    nameof(AgentRoute), nameof(ExecuteBrokerTool),
                                                    $"Source topic '{topicPath}' not found in cache — '{varName}' will be empty list");
                                            }
                                        }
                                    }
                                }
                                catch (Exception parseEx)
                                {
                                    // A parse error is logged and execution continues. Lines
                                    // already added to the preamble stay in it.
                                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                                        nameof(AgentRoute), nameof(ExecuteBrokerTool), $"Error parsing source_topics: {parseEx.Message}");
                                }
                            }

                            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                                nameof(AgentRoute), nameof(ExecuteBrokerTool),
                                $"Running Python with {preloadedCount} pre-loaded topics. Code length: {code.Length}");

                            // The preamble comes first, so _topic_data exists before the agent's
                            // code runs.
                            var fullCode = topicDataPreamble + code;
                            // The executor's output is returned as is, and null becomes "".
                            var pyResult = Python.PythonExecutor.ExecuteCode(fullCode);

                            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                                nameof(AgentRoute), nameof(ExecuteBrokerTool),
                                $"Python execution completed. Output length: {pyResult?.Length ?? 0}");

                            return JsonConvert.SerializeObject(new { success = true, output = pyResult ?? "" });
                        }
                        catch (TimeoutException)
                        {
                            // A TimeoutException from the executor gets a dedicated message. Every
                            // other exception is returned with its message.
                            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                                nameof(AgentRoute), nameof(ExecuteBrokerTool), "Python execution timed out (30 seconds)");
                            return JsonConvert.SerializeObject(new { error = "Python execution timed out (30 seconds)" });
                        }
                        catch (Exception execEx)
                        {
                            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                                nameof(AgentRoute), nameof(ExecuteBrokerTool), $"Python error: {execEx.Message}");
                            return JsonConvert.SerializeObject(new { error = $"Python error: {execEx.Message}" });
                        }
                    }

                    case "action_errors":
                    {
                        var actionName = args.TryGetValue("action_name", out var an) ? an?.ToString() : null;
                        // clear counts only when the value is a JSON boolean true. A string "true"
                        // deserializes as a string and is ignored.
                        var clear = args.TryGetValue("clear", out var cl) && cl is bool cb && cb;

                        // Clearing mutates the tracer — Insight is read-only, so refuse.
                        if (clear && IsInsightMode(sessionId))
                            return JsonConvert.SerializeObject(new { error = "Clearing errors is not available in Insight mode (read-only)." });

                        // Outside Insight mode, clearing returns the tracer's own result. The
                        // actionName may be null.
                        if (clear)
                            return JsonConvert.SerializeObject(ActionTracer.ClearErrors(actionName));

                        // Reading errors is allowed in every mode and passes the optional action
                        // name straight through.
                        return JsonConvert.SerializeObject(ActionTracer.GetAllErrors(actionName));
                    }

                    case "action_trace":
                    {
                        // The action value is lowercased for both the Insight check and the
                        // switch, so "Enable" and "ENABLE" behave like "enable".
                        var traceAction = args.TryGetValue("action", out var ta) ? ta?.ToString() : null;
                        var traceActionName = args.TryGetValue("action_name", out var tan) ? tan?.ToString() : null;

                        // enable/disable mutate trace state — read-only in Insight mode.
                        if (IsInsightMode(sessionId) && traceAction?.ToLowerInvariant() is "enable" or "disable")
                            return JsonConvert.SerializeObject(new { error = $"action_trace '{traceAction}' is not available in Insight mode (read-only)." });

                        // A missing action becomes null and reaches the default branch, which asks
                        // for one of the three values.
                        switch (traceAction?.ToLowerInvariant())
                        {
                            case "enable":
                                return JsonConvert.SerializeObject(ActionTracer.EnableTrace(traceActionName));
                            case "disable":
                                return JsonConvert.SerializeObject(ActionTracer.DisableTrace(traceActionName));
                            case "status":
                                return JsonConvert.SerializeObject(ActionTracer.GetTraceStatus());
                            default:
                                return JsonConvert.SerializeObject(new { error = "Parameter 'action' must be 'enable', 'disable', or 'status'." });
                        }
                    }

                    case "trace":
                    {
                        // A missing action defaults to "status". A key present with a null value
                        // gives null, which also reaches the status branch through the default
                        // case.
                        var traceToolAction = args.TryGetValue("action", out var tt) ? tt?.ToString()?.ToLowerInvariant() : "status";

                        // enable/disable mutate trace state — read-only in Insight mode.
                        if (IsInsightMode(sessionId) && traceToolAction is "enable" or "disable")
                            return JsonConvert.SerializeObject(new { error = $"trace '{traceToolAction}' is not available in Insight mode (read-only)." });

                        // Only enable and disable change _traceEnabled. The trace topic in their
                        // messages contains the literal placeholder "<session_id>".
                        switch (traceToolAction)
                        {
                            case "enable":
                                // This flag is per agent instance and is not tied to the session,
                                // so turning it on affects every session of this agent.
                                _traceEnabled = true;
                                await Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success,
                                    nameof(AgentRoute), nameof(ExecuteBrokerTool), $"Execution tracing ENABLED for agent '{Name}'");
                                return JsonConvert.SerializeObject(new
                                {
                                    success = true,
                                    enabled = true,
                                    message = $"Execution tracing enabled. Traces will be published to {GetTraceTopic("<session_id>")}",
                                    traceTopic = GetTraceTopic("<session_id>"),
                                    traceIndexTopic = GetTraceIndexTopic(),
                                    discovery = $"Subscribe to '{GetTraceIndexTopic()}' for a live list of all completed sessions."
                                });

                            case "disable":
                            {
                                _traceEnabled = false;
                                await Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success,
                                    nameof(AgentRoute), nameof(ExecuteBrokerTool), $"Execution tracing DISABLED for agent '{Name}'");
                                return JsonConvert.SerializeObject(new
                                {
                                    success = true,
                                    enabled = false,
                                    message = "Execution tracing disabled."
                                });
                            }

                            case "get":
                            {
                                // Without session_id, the current session's trace is looked up.
                                // Traces found only after completion are not in _activeTraces and
                                // are reported as missing.
                                var traceSessionId = args.TryGetValue("session_id", out var tsi) ? tsi?.ToString() : sessionId;
                                // An active trace is returned as indented JSON directly. Otherwise
                                // the error lists the trace topic and the sessions still active.
                                if (_activeTraces.TryGetValue(traceSessionId, out var trace))
                                {
                                    return trace.ToJson(indented: true);
                                }
                                return JsonConvert.SerializeObject(new
                                {
                                    error = $"No active trace found for session '{traceSessionId}'. Completed traces are published to their MQTT topic.",
                                    traceTopic = GetTraceTopic(traceSessionId),
                                    activeSessions = _activeTraces.Keys.ToList()
                                });
                            }

                            case "status":
                            default:
                            {
                                // The status report combines the runtime flag with the configured
                                // Trace value, the active session ids and how many sessions are
                                // recorded in _traceIndex.
                                return JsonConvert.SerializeObject(new
                                {
                                    tracingEnabled = _traceEnabled,
                                    activeSessions = _activeTraces.Keys.ToList(),
                                    traceTopicPattern = GetTraceTopic("<session_id>"),
                                    traceIndexTopic = GetTraceIndexTopic(),
                                    sessionsWithTraces = _traceIndex.Count,
                                    configProperty = _config.Trace,
                                    note = "Use action='enable' or action='disable' to toggle. Subscribe to trace_index_topic for a live list of all sessions with descriptions."
                                });
                            }
                        }
                    }

                    // Unknown names return an error rather than throwing, so a misspelled tool
                    // never reaches the outer catch.
                    default:
                        return JsonConvert.SerializeObject(new { error = $"Unknown broker tool '{toolName}'" });
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged and returned. The agent sees {"error":
                // message} instead of an exception.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(AgentRoute), nameof(ExecuteBrokerTool), $"Error executing broker tool '{toolName}': {ex.Message}");
                return JsonConvert.SerializeObject(new { error = ex.Message });
            }
        }
    }
}
