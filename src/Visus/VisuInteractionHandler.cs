using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Models;
using TalroTix.Routes;
using TalroTix.Rules;
using TalroTix.Station;
using TalroTix.Users;
using MQTTnet.Server;

namespace TalroTix.Visus
{
    /// <summary>
    /// Dual-layer handler that intercepts MQTT publishes in the VISU topic namespace:
    ///
    /// 1) Interaction channel  — <c>$Visu/{Public|Users/&lt;u&gt;|Groups/&lt;g&gt;}/&lt;PanelId&gt;/Interact/&lt;ComponentId&gt;</c>.
    ///    Only accepted from clients subscribed to the panel's view.
    ///    Drives component EventHandlers (CLICK / CHANGE / TOGGLE / SCAN).
    ///
    /// 2) System channel (mail-slot) — broker-authored topics:
    ///    <c>$SYS/Calrorel/Actions/{Name}/Run</c>  and
    ///    <c>$SYS/Calrorel/Routes/{Name}/Events/{Event}/Trigger</c>.
    ///    A publish on these topics is consumed once the broker has handled it.
    /// </summary>
    public static class VisuInteractionHandler
    {
        /// <summary>
        /// Used as the sender id and log source for publishes and log entries that this handler
        /// makes itself.
        /// </summary>
        private const string ClientId = nameof(VisuInteractionHandler);

        // ─────────────────────────────────────────────────────────────────────
        // Panel-view subscription registry
        // ─────────────────────────────────────────────────────────────────────
        //
        // Tracks which panel views each visu session has subscribed to. An Interact publish is silently
        // dropped unless its view topic (e.g. $Visu/Public/&lt;PanelId&gt;) was registered for the
        // sending client. This prevents other browsers from probing or automating actions on panels they
        // are not currently displaying.
        //
        // Process-local, in-memory. Cleared on broker restart, which is fine — visu clients reconnect
        // and re-subscribe.

        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _panelViewSubscriptions =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Mark that <paramref name="clientId"/> has subscribed to <paramref name="viewTopic"/>, e.g.
        /// <c>$Visu/Public/MyPanel</c> or <c>$Visu/Users/operator/MyPanel</c>.
        /// </summary>
        public static void RegisterPanelViewSubscription(string clientId, string viewTopic)
        {
            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(viewTopic)) return;
            if (!TryParsePanelViewTopic(viewTopic, out _)) return; // not a top-level panel view

            // The inner dictionary acts as a set and its byte value is never read. Client ids and
            // view topics are both keyed ignoring case.
            var views = _panelViewSubscriptions.GetOrAdd(clientId, _ => new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase));
            // Registering the same view again is a no-op.
            views[viewTopic] = 0;
        }

        /// <summary>Drop a single view subscription for <paramref name="clientId"/>.</summary>
        public static void UnregisterPanelViewSubscription(string clientId, string viewTopic)
        {
            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(viewTopic)) return;
            if (_panelViewSubscriptions.TryGetValue(clientId, out var views))
            {
                views.TryRemove(viewTopic, out _);
                // Removing a client's last view also drops the client entry, so the outer map
                // holds no empty sets.
                if (views.IsEmpty) _panelViewSubscriptions.TryRemove(clientId, out _);
            }
        }

        /// <summary>Must be called on client disconnect / session cleanup to avoid leaking subscription state.</summary>
        public static void ClearClientSubscriptions(string clientId)
        {
            if (string.IsNullOrWhiteSpace(clientId)) return;
            // Drops every view of the client at once. A client that was never registered is
            // ignored.
            _panelViewSubscriptions.TryRemove(clientId, out _);
        }

        /// <summary>True when the client has subscribed to the given view topic.</summary>
        internal static bool HasPanelViewSubscription(string clientId, string viewTopic)
        {
            if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(viewTopic)) return false;
            return _panelViewSubscriptions.TryGetValue(clientId, out var views) && views.ContainsKey(viewTopic);
        }

        /// <summary>
        /// Dispatcher entry point. Returns <c>true</c> if the publish was handled (caller should bypass the
        /// normal authorization flow and NOT store/route the message).
        /// </summary>
        public static bool TryHandlePublish(InterceptingPublishEventArgs context, MQTTUser user)
        {
            var topic = context.ApplicationMessage.Topic;
            if (string.IsNullOrEmpty(topic)) return false;

            // Materialise once — the broker's ReadOnlySequence<byte> may be non-contiguous.
            var payloadBytes = context.ApplicationMessage.Payload.ToArray();
            // An empty payload becomes the empty string. Anything else is decoded as UTF-8 and
            // passed unchanged to the mail-slot handlers.
            var payloadText = payloadBytes.Length == 0 ? string.Empty : Encoding.UTF8.GetString(payloadBytes);

            // 1. Action invoke (mail-slot)
            if (TryParseActionInvokeTopic(topic, out var actionName))
                return HandleActionInvoke(actionName, payloadText, user, context.ClientId);

            // 2. Route event trigger (mail-slot)
            if (TryParseRouteTriggerTopic(topic, out var routeName, out var eventName))
                return HandleRouteTrigger(routeName, eventName, payloadText, user, context.ClientId);

            // 3. Component interaction (must live under $Visu/...)
            if (topic.StartsWith("$Visu/", StringComparison.OrdinalIgnoreCase) &&
                topic.Contains("/Interact/", StringComparison.OrdinalIgnoreCase) &&
                TryHandleInteractPublish(topic, payloadBytes, user, context.ClientId)) return true;

            // False means the topic is not one of ours, and the publish goes through normal
            // authorization and routing.
            return false;
        }

        /// <summary>Process a visu Interact publish (CLICK / CHANGE / …).</summary>
        public static bool TryHandleInteractPublish(string topic, ReadOnlySpan<byte> payload, MQTTUser user, string clientId)
        {
            // Only a malformed topic returns false. From here on every branch returns true, so a
            // well-formed Interact publish is always consumed, even when it is silently dropped.
            if (!TryParseInteractTopic(topic, out var info)) return false;

            // Panel-subscription proof: only accept an Interact publish if this client is currently
            // subscribed to the panel's view (Public, Users/<u>, or Groups/<g>). Otherwise a
            // bystander could replay publishes to drive someone else's open panel.
            if (!HasPanelViewSubscription(clientId, info.ViewTopic)) return true;

            // Re-resolve the component from the compiled panel (authoritative config).
            if (!VisusHandler.CompiledPanels.TryGetValue(info.PanelId, out var meta) || meta?.Definition == null) return true;

            // Component ids match ignoring case. The first match wins.
            ComponentDefinition comp = null;
            foreach (var c in meta.Definition.Components)
            {
                if (string.Equals(c.Id, info.ComponentId, StringComparison.OrdinalIgnoreCase)) { comp = c; break; }
            }
            if (comp == null) return true;

            // A payload that is not valid JSON for the envelope is consumed and dropped.
            if (!TryParseInteractPayload(payload, out var dto)) return true;

            // Interact-scope permission (plain JSON — broker-side only). Source of truth for who can fire events.
            if (!IsInteractAllowed(comp, user))
            {
                // Only publish the DENIED ack when the component opts in and the browser set `session` on its
                // envelope; otherwise the publish is dropped silently.
                if (comp.DenyMode == InteractDenyMode.Notify && !string.IsNullOrWhiteSpace(dto.Session))
                    PublishDenied(info.PanelId, info.ComponentId, dto.Session);
                return true;
            }

            // Map UI action → event name.
            var eventName = MapPayloadActionToEvent(dto.Action);
            // Null only for a blank action. Unknown keywords still pass through as event names.
            if (eventName == null) return true;

            // Only the first handler bound to the event runs. Later handlers for the same event
            // are never reached.
            VisuEventHandler binding = null;
            foreach (var h in comp.EventHandlers)
            {
                if (string.Equals(h.Event, eventName, StringComparison.OrdinalIgnoreCase)) { binding = h; break; }
            }
            if (binding == null) return true;

            // Null and absent values become the empty string, which is what {{VALUE}} receives.
            var interactionValue = FormatInteractionValue(dto.Value);
            ExecuteActions(binding.Actions, interactionValue, clientId);
            return true;
        }

        // ─────────────────────────────────────────────────────────────────────
        // Shared action executors
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>Execute a flat action list, honouring if/else nesting.</summary>
        internal static void ExecuteActions(IReadOnlyList<VisuAction> actions, string interactionValue, string clientId)
        {
            // Actions run in list order and synchronously. A null or empty list does nothing.
            if (actions == null || actions.Count == 0) return;
            foreach (var action in actions) ExecuteAction(action, interactionValue, clientId);
        }

        private static void ExecuteAction(VisuAction action, string interactionValue, string clientId)
        {
            // Kinds without a case here are ignored.
            switch (action.Kind)
            {
                case ActionKind.SetModelField:
                    ExecuteSetModelField(action, interactionValue, clientId);
                    break;

                case ActionKind.Publish:
                    if (!string.IsNullOrWhiteSpace(action.Topic))
                    {
                        var publishValue = ResolveActionValue(action.PublishValue, interactionValue);
                        // Publish actions always go out with QoS 1, unretained, under the
                        // interacting client's id.
                        StationRuntime.SendPublishOfTopic(action.Topic, publishValue, clientId, 1, false);
                    }
                    break;

                case ActionKind.InvokeLotAction:
                    // The action gets the resolved WITH parameters as a JSON object, or the
                    // interaction value when it has none, as its trigger payload.
                    if (!string.IsNullOrWhiteSpace(action.ActionName))
                        ActionHandler.RunActionFromVisuInvoke(action.ActionName, action.ActionParameters.Count > 0
                            ? JsonSerializer.Serialize(ResolveParameters(action.ActionParameters, interactionValue))
                            : interactionValue, clientId);
                    break;

                case ActionKind.TriggerRouteEvent:
                    if (!string.IsNullOrWhiteSpace(action.RouteName) && !string.IsNullOrWhiteSpace(action.EventName))
                    {
                        var parameters = ResolveParameters(action.RouteParameters, interactionValue);
                        RouteEventController.ExecuteEvent(action.RouteName, action.EventName, parameters);
                    }
                    break;

                case ActionKind.Conditional:
                    // Nested lists run recursively with the same interaction value. A false
                    // condition with no else list does nothing.
                    if (EvaluateCondition(action, interactionValue))
                        ExecuteActions(action.ThenActions, interactionValue, clientId);
                    else if (action.ElseActions?.Count > 0)
                        ExecuteActions(action.ElseActions, interactionValue, clientId);
                    break;
            }
        }

        /// <summary>
        /// Resolve <c>SET MODEL &lt;ModelName&gt;.&lt;FieldPath&gt; = &lt;Value&gt;</c> by publishing to the model
        /// field's write topic.
        /// </summary>
        private static void ExecuteSetModelField(VisuAction action, string interactionValue, string clientId)
        {
            // Splits at the first dot only, so the rest stays as a nested field path, e.g.
            // "Tank.Level.Max" gives model "Tank" and field "Level.Max".
            var segments = (action.ModelPath ?? "").Split('.', 2);
            var modelName = segments.Length > 0 ? segments[0] : action.ModelPath;
            var fieldPath = segments.Length > 1 ? segments[1] : "";
            // Both a model and a field are required. A bare model name is rejected.
            if (string.IsNullOrWhiteSpace(modelName) || string.IsNullOrWhiteSpace(fieldPath)) return;

            if (!ModelHandler.TryResolveFieldWriteTopic(modelName, fieldPath, out var publishTopic, out var model))
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, ClientId, "SetModelField",
                    $"Cannot resolve write topic for model '{modelName}' field '{fieldPath}'.");
                return;
            }
            // Collapsed models publish one JSON document, so there is no single field topic to
            // write to.
            if (model.Behaviour == ModelProvider.ModelTypeBehaviour.Collapsed)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, ClientId, "SetModelField",
                    $"SET MODEL on collapsed model '{modelName}' is not supported yet.");
                return;
            }

            var publishValue = ResolveActionValue(action.ModelValue, interactionValue);
            // Unlike Publish actions, this uses the model's own QoS and retain flag.
            StationRuntime.SendPublishOfTopic(publishTopic, publishValue, clientId, model.Qos, model.Retain);
        }

        /// <summary>Permission evaluation using plain-JSON interact scope on the component.</summary>
        internal static bool IsInteractAllowed(ComponentDefinition comp, MQTTUser user)
        {
            if (comp == null) return false;
            // None and Public allow anyone, including a null user. ForUser matches the user name
            // and ForGroup needs any shared group, both ignoring case. Unknown scopes deny.
            return comp.Interact.Scope switch
            {
                InteractScope.None => true,
                InteractScope.Public => true,
                InteractScope.ForUser => user != null && ContainsIgnoreCase(comp.Interact.Users, user.UserName),
                InteractScope.ForGroup => user?.Groups != null && comp.Interact.Groups.Exists(g => ContainsIgnoreCase(user.Groups, g)),
                _ => false,
            };
        }

        private static bool ContainsIgnoreCase(IReadOnlyList<string> items, string value)
        {
            if (items == null || value == null) return false;
            foreach (var item in items)
                if (string.Equals(item, value, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        // ─────────────────────────────────────────────────────────────────────
        // Topic parsing helpers (internal)
        // ─────────────────────────────────────────────────────────────────────
        internal readonly struct InteractTopicInfo
        {
            /// <summary>The panel id (last segment of the view head).</summary>
            public string PanelId { get; init; }
            /// <summary>The component id (last segment of the interact tail).</summary>
            public string ComponentId { get; init; }
            /// <summary>The full view topic, e.g. <c>$Visu/Users/operator/MyPanel</c> or <c>$Visu/Public/MyPanel</c>.</summary>
            public string ViewTopic { get; init; }
        }

        /// <summary>Parse <c>$Visu/{Public|Users/&lt;u&gt;|Groups/&lt;g&gt;}/&lt;PanelId&gt;/Interact/&lt;ComponentId&gt;</c>.</summary>
        internal static bool TryParseInteractTopic(string topic, out InteractTopicInfo info)
        {
            info = default;
            if (string.IsNullOrWhiteSpace(topic)) return false;

            // Example: "$Visu/Users/op/P1/Interact/Btn" has 6 parts with Interact at index 4,
            // giving panel "P1" and view "$Visu/Users/op/P1".
            var parts = topic.Split('/');
            // Minimal valid form: $Visu/Public/<panelId>/Interact/<componentId> → 5 segments.
            // Users/<u>/<panelId>/Interact/<componentId> → 6 segments.
            if (parts.Length < 5 || !parts[0].Equals("$Visu", StringComparison.OrdinalIgnoreCase)) return false;

            var intPos = Array.FindIndex(parts, p => p.Equals("Interact", StringComparison.OrdinalIgnoreCase));
            // Interact must be the second-to-last segment, so the component id is always exactly
            // one segment.
            if (intPos < 0 || intPos != parts.Length - 2) return false;

            var componentId = parts[^1];
            if (string.IsNullOrWhiteSpace(componentId)) return false;

            string panelId;
            string viewTopic;
            // The scope decides where Interact must sit: index 3 for Public and index 4 for Users
            // or Groups. Any other layout is rejected.
            if (parts[1].Equals("Public", StringComparison.OrdinalIgnoreCase) && intPos == 3)
            {
                panelId = parts[2];
                // The first three segments, e.g. "$Visu/Public/P1", must equal a registered view
                // topic (ignoring case) for the publish to be accepted.
                viewTopic = string.Join("/", parts[..3]);
            }
            else if ((parts[1].Equals("Users", StringComparison.OrdinalIgnoreCase) ||
                      parts[1].Equals("Groups", StringComparison.OrdinalIgnoreCase)) && intPos == 4)
            {
                panelId = parts[3];
                viewTopic = string.Join("/", parts[..4]);
            }
            else
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(panelId)) return false;

            info = new InteractTopicInfo { PanelId = panelId, ComponentId = componentId, ViewTopic = viewTopic };
            return true;
        }

        /// <summary>
        /// Parse a view subscription filter <c>$Visu/{Public|Users/&lt;u&gt;|Groups/&lt;g&gt;}/&lt;PanelId&gt;</c>.
        /// Any other shape (deeper topics, unknown scopes) is rejected.
        /// </summary>
        internal static bool TryParsePanelViewTopic(string topic, out string panelId)
        {
            panelId = null;
            if (string.IsNullOrWhiteSpace(topic)) return false;

            var parts = topic.Split('/');
            // Only exact depths are accepted: 3 segments for Public and 4 for Users or Groups.
            // Deeper subscriptions never count as panel views.
            if (parts.Length < 3 || !parts[0].Equals("$Visu", StringComparison.OrdinalIgnoreCase)) return false;

            if (parts[1].Equals("Public", StringComparison.OrdinalIgnoreCase) && parts.Length == 3)
            {
                panelId = parts[2];
                return !string.IsNullOrWhiteSpace(panelId);
            }
            if ((parts[1].Equals("Users", StringComparison.OrdinalIgnoreCase) ||
                 parts[1].Equals("Groups", StringComparison.OrdinalIgnoreCase)) && parts.Length == 4)
            {
                panelId = parts[3];
                return !string.IsNullOrWhiteSpace(panelId);
            }
            return false;
        }

        /// <summary>Parse <c>$SYS/Calrorel/Actions/{Name}/Run</c> or <c>.../Invoke</c>.</summary>
        internal static bool TryParseActionInvokeTopic(string topic, out string actionName)
        {
            actionName = null;
            if (string.IsNullOrEmpty(topic)) return false;
            var match = ActionInvokeTopic.Match(topic);
            if (!match.Success) return false;
            // The [^/]+ group keeps the name to a single topic segment. Run and Invoke both match.
            actionName = match.Groups[1].Value;
            return !string.IsNullOrWhiteSpace(actionName);
        }

        /// <summary>Parse <c>$SYS/Calrorel/Routes/{Name}/Events/{Event}/Trigger</c>.</summary>
        internal static bool TryParseRouteTriggerTopic(string topic, out string routeName, out string eventName)
        {
            routeName = null;
            eventName = null;
            if (string.IsNullOrEmpty(topic)) return false;
            var match = RouteTriggerTopic.Match(topic);
            if (!match.Success) return false;
            routeName = match.Groups[1].Value;
            eventName = match.Groups[2].Value;
            return !string.IsNullOrWhiteSpace(routeName) && !string.IsNullOrWhiteSpace(eventName);
        }

        // ─────────────────────────────────────────────────────────────────────
        // Payload helpers
        // ─────────────────────────────────────────────────────────────────────
        private sealed class InteractPayloadDto
        {
            public string              Action  { get; set; }
            public JsonElement?        Value   { get; set; }
            /// <summary>
            /// Session id echoed by the browser on interact publishes; used to address the
            /// <c>$Visu/Session/&lt;id&gt;/Denied</c> ack.
            /// </summary>
            public string              Session { get; set; }
        }

        private static bool TryParseInteractPayload(ReadOnlySpan<byte> payload, out InteractPayloadDto dto)
        {
            dto = null;
            try
            {
                var text = Encoding.UTF8.GetString(payload);
                // Property names match ignoring case, so "action" and "ACTION" both bind. Unknown
                // properties are ignored.
                dto = JsonSerializer.Deserialize<InteractPayloadDto>(text,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                return dto != null;
            }
            catch
            {
                // Any failure, including invalid UTF-8 or JSON, is treated as an unparseable
                // payload.
                return false;
            }
        }

        /// <summary>Browser toolkit action keyword → canonical VISU Action-Event name.</summary>
        internal static string MapPayloadActionToEvent(string action)
        {
            if (string.IsNullOrWhiteSpace(action)) return null;
            // SUBMIT and SELECT fold into CHANGE, so components bind them through a single CHANGE
            // handler.
            return action.Trim().ToUpperInvariant() switch
            {
                "CLICK" => "CLICK",
                "CHANGE" => "CHANGE",
                "TOGGLE" => "TOGGLE",
                "SUBMIT" => "CHANGE",
                "SELECT" => "CHANGE",
                "SCAN" => "SCAN",
                "DOUBLE_CLICK" => "DOUBLE_CLICK",
                "LONG_PRESS" => "LONG_PRESS",
                "RIGHT_CLICK" => "RIGHT_CLICK",
                "KEY_PRESS" => "KEY_PRESS",
                "DROP" => "DROP",
                "DRAG_START" => "DRAG_START",
                "DRAG_END" => "DRAG_END",
                "FOCUS" => "FOCUS",
                "BLUR" => "BLUR",
                // Any other keyword is passed through upper-cased as the event name.
                _ => action.Trim().ToUpperInvariant(),
            };
        }

        /// <summary>Render a JsonElement as the string that replaces {{VALUE}} in bound actions.</summary>
        internal static string FormatInteractionValue(JsonElement? value)
        {
            // Both a missing value and an explicit JSON null yield the empty string.
            if (!value.HasValue || value.Value.ValueKind == JsonValueKind.Null) return string.Empty;
            var el = value.Value;
            return el.ValueKind switch
            {
                JsonValueKind.String => el.GetString() ?? string.Empty,
                JsonValueKind.Number => el.GetRawText(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                JsonValueKind.Null => string.Empty,
                _ => el.GetRawText(),
            };
        }

        /// <summary>
        /// Resolve a raw action value via substitution variables:
        /// {{VALUE}} / {{STATE}} / {{PAYLOAD}} for event value; {{TIMESTAMP}}; {{TRUE}} / {{FALSE}}.
        /// Anything else is returned verbatim as a literal.
        /// </summary>
        internal static string ResolveActionValue(string raw, string interactionValue)
        {
            // An empty raw value means "use the interaction value as is".
            if (string.IsNullOrEmpty(raw)) return interactionValue ?? string.Empty;
            // Only the first placeholder kind found is replaced. With value 5,
            // "{{VALUE}}-{{STATE}}" gives "5-{{STATE}}".
            if (raw.Contains("{{VALUE}}", StringComparison.Ordinal))
                return raw.Replace("{{VALUE}}", interactionValue ?? string.Empty, StringComparison.Ordinal);
            if (raw.Contains("{{STATE}}", StringComparison.Ordinal))
                return raw.Replace("{{STATE}}", interactionValue ?? string.Empty, StringComparison.Ordinal);
            if (raw.Contains("{{PAYLOAD}}", StringComparison.Ordinal))
                return raw.Replace("{{PAYLOAD}}", interactionValue ?? string.Empty, StringComparison.Ordinal);
            // Bare keywords must match the whole string, ignoring case. TIMESTAMP is UTC in
            // round-trip ISO 8601 form.
            return raw.ToUpperInvariant() switch
            {
                "VALUE"     => interactionValue ?? string.Empty,
                "STATE"     => interactionValue ?? string.Empty,
                "PAYLOAD"   => interactionValue ?? string.Empty,
                "TIMESTAMP" => DateTime.UtcNow.ToString("o"),
                "TRUE"      => "true",
                "FALSE"     => "false",
                _           => raw, // literal
            };
        }

        private static Dictionary<string, object> ResolveParameters(Dictionary<string, string> raw, string interactionValue)
        {
            // Keys compare ignoring case. If two raw keys differ only by case, the later one wins.
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (raw == null) return result;
            foreach (var kvp in raw) result[kvp.Key] = ResolveActionValue(kvp.Value, interactionValue);
            return result;
        }

        private static bool EvaluateCondition(VisuAction action, string interactionValue)
        {
            // Without a condition topic the result is false, so the else branch runs.
            if (string.IsNullOrWhiteSpace(action.ConditionTopic)) return false;
            // A topic with no known payload compares as the empty string.
            var current = ScriptManager.TryGetTopicPayload(action.ConditionTopic, out var payload) ? payload : string.Empty;
            var expected = ResolveActionValue(action.ConditionValue, interactionValue);
            // Defaults to EQUALS, and unknown operators also fall back to EQUALS. Equality trims
            // both sides, but CONTAINS does not trim.
            var op = (action.ConditionOperator ?? "EQUALS").ToUpperInvariant();
            return op switch
            {
                "EQUALS" or "==" or "=" => string.Equals(current.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase),
                "NOT_EQUALS" or "!=" => !string.Equals(current.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase),
                "CONTAINS" => current.Contains(expected, StringComparison.OrdinalIgnoreCase),
                _ => string.Equals(current.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase),
            };
        }

        /// <summary>Emit a DENIED ack for a gated Interact attempt (opt-in, see InteractDenyMode).</summary>
        private static void PublishDenied(string panelId, string componentId, string sessionId)
        {
            // QoS 0 and unretained: the ack is best effort and is not kept for later subscribers.
            var payload = JsonSerializer.Serialize(new { panelId, componentId, reason = "no_permission" });
            StationRuntime.SendPublishOfTopic(
                $"$Visu/Session/{sessionId}/Denied",
                payload, ClientId, 0, false);
        }

        // ─────────────────────────────────────────────────────────────────────
        // Regex definitions
        // ─────────────────────────────────────────────────────────────────────
        private static readonly Regex ActionInvokeTopic = new(
            @"^\$SYS/Calrorel/Actions/([^/]+)/(Run|Invoke)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex RouteTriggerTopic = new(
            @"^\$SYS/Calrorel/Routes/([^/]+)/Events/([^/]+)/Trigger$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // ─────────────────────────────────────────────────────────────────────
        // Mail-slot dispatch
        // ─────────────────────────────────────────────────────────────────────

        /// <summary>
        /// A browser invoking a server action via its mail-slot. Returns <c>true</c> so the publish is
        /// always consumed here, whether or not the action ran.
        /// </summary>
        private static bool HandleActionInvoke(string actionName, string payload, MQTTUser user, string clientId)
        {
            // Require action run management rights, either globally or via publish rights on the
            // action's Invoke topic.
            var triggerTopic = $"$SYS/Calrorel/Actions/{actionName}/Invoke";
            // Either permission is enough. The permission check always uses the Invoke topic, even
            // when the publish came in on Run.
            bool allowed =
                PermissionRules.CheckPermission(OperationType.ActionManagementRun, user, null, clientId) ||
                PermissionRules.CheckPermission(OperationType.Publish, user, triggerTopic, clientId);

            if (!allowed)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, ClientId, nameof(HandleActionInvoke),
                    $"Permission denied for user '{user?.UserName}' to invoke action '{actionName}'.",
                    "User: {User}, Action: {Action}", user?.UserName ?? "unknown", actionName);
                // Denied invokes are consumed as well, so the mail-slot topic never holds a
                // message.
                return true; // consume — do not let MQTT store it
            }

            // The raw payload text goes to the action. A failure is only logged, and the publish
            // is still consumed.
            var result = ActionHandler.RunActionFromVisuInvoke(actionName, payload, clientId);
            if (!result.Success)
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, ClientId, nameof(HandleActionInvoke),
                    $"Failed to invoke action '{actionName}': {result.Message}", "Action: {Action}", actionName);

            return true;
        }

        private static bool HandleRouteTrigger(string routeName, string eventName, string payload, MQTTUser user, string clientId)
        {
            // Require publish rights on the route event's Trigger topic.
            var triggerTopic = $"$SYS/Calrorel/Routes/{routeName}/Events/{eventName}/Trigger";
            if (!PermissionRules.CheckPermission(OperationType.Publish, user, triggerTopic, clientId))
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, ClientId, nameof(HandleRouteTrigger),
                    $"Permission denied for user '{user?.UserName}' to trigger event '{eventName}' on route '{routeName}'.",
                    "User: {User}, Route: {Route}, Event: {Event}", user?.UserName ?? "unknown", routeName, eventName);
                return true; // consume — do not let MQTT store it
            }

            // A non-JSON or non-object payload yields an empty parameter set, and the event still
            // fires.
            var parameters = ParseJsonParameters(payload);
            RouteEventController.ExecuteEvent(routeName, eventName, parameters);
            return true;
        }

        internal static Dictionary<string, object> ParseJsonParameters(string payload)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(payload)) return result;
            try
            {
                using var doc = JsonDocument.Parse(payload);
                // Only a JSON object supplies parameters. Arrays and scalars yield an empty set.
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return result;
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    // Integral numbers become long and others become double ("3" gives 3L, "3.5"
                    // gives 3.5). Objects and arrays stay as raw JSON text. Duplicate names
                    // ignoring case: the last one wins.
                    result[prop.Name] = prop.Value.ValueKind switch
                    {
                        JsonValueKind.String => prop.Value.GetString(),
                        JsonValueKind.Number => prop.Value.TryGetInt64(out var l) ? (object)l : prop.Value.GetDouble(),
                        JsonValueKind.True => true,
                        JsonValueKind.False => false,
                        JsonValueKind.Null => null,
                        _ => prop.Value.GetRawText(),
                    };
                }
            }
            catch (JsonException)
            {
                // malformed payloads keep whatever was parsed so far
            }
            return result;
        }
    }
}
