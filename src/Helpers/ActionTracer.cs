using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TalroTix.Commands;
using TalroTix.Station;

namespace TalroTix.Helpers
{
    /// <summary>
    /// Global action execution trace system.
    ///
    /// IMPLEMENTATION:
    ///   - Global disable by default
    ///   - Process-wide trace flag (short-lived, auto-expiring after MaxTraceDuration, 5 minutes)
    ///   - Per-action timestamp (expires silently)
    ///   - Background timer purges expired entries
    ///   - Last error per action is recorded and published regardless of tracing
    /// </summary>
    public static class ActionTracer
    {
        // ── State ────────────────────────────────────────────────
        private static readonly ConcurrentDictionary<string, DateTime> _tracedActions = new();
        private static readonly ConcurrentDictionary<string, string> _lastErrors = new();
        /// <summary>
        /// A nullable DateTime is not read or written atomically. Callers from several threads must
        /// accept that this value can change between the HasValue check and the use of Value.
        /// </summary>
        private static DateTime? _traceAllExpiry;
        private static readonly TimeSpan MaxTraceDuration = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Held in a static field so the timer is not garbage-collected while the process runs.
        /// </summary>
        private static readonly System.Threading.Timer _expiryTimer;

        // ── Static Constructor ──────────────────────────────────
        static ActionTracer()
        {
            // Purging every 15 s only frees memory and clears IsTraceEnabled. ShouldTrace compares
            // expiry times itself, so tracing stops on time even between purges.
            _expiryTimer = new System.Threading.Timer(PurgeExpired, null,
                TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15));
        }

        // ── Public Query ────────────────────────────────────────

        /// <summary>
        /// Returns true if the given action should be traced right now.
        /// </summary>
        public static bool IsTraceEnabled => _traceAllExpiry.HasValue || !_tracedActions.IsEmpty;

        public static bool ShouldTrace(string actionName)
        {
            // Trace-all takes precedence; a per-action entry is checked only when trace-all is off
            // or expired.
            var traceAllExpiry = _traceAllExpiry;
            if (traceAllExpiry.HasValue && DateTime.UtcNow < traceAllExpiry.Value)
                return true;

            // Action names match case-sensitively here, unlike "all", "off" and "remove", which
            // match ignoring case.
            return _tracedActions.TryGetValue(actionName, out var expiry) && DateTime.UtcNow < expiry;
        }

        // ── Control Interface ───────────────────────────────────

        /// <summary>
        /// Single entry point for plain-string trace control (e.g. via -actionTrace or CLI):
        ///   "status-resource"              → trace specific action
        ///   "all"                          → trace all actions
        ///   "off" / "false"                → stop all tracing
        ///   "remove status-resource"       → stop tracing for specific action
        ///   "remove all"                   → stop all tracing
        /// </summary>
        public static CommandResult ChangeTrace(string argument)
        {
            var result = new CommandResult();

            if (string.IsNullOrWhiteSpace(argument))
            {
                result.Success = false;
                result.Message = "Usage: -actionTrace <actionName|all|off|remove actionName>";
                return result;
            }

            string normalized = argument.Trim();

            // ── off / false — disable all tracing ────────
            if (normalized.Equals("off", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("false", StringComparison.OrdinalIgnoreCase))
            {
                _traceAllExpiry = null;
                _tracedActions.Clear();
                result.Success = true;
                result.Message = "Action tracing disabled.";
                return result;
            }

            // ── remove <action> — disable tracing for specific action ──
            if (normalized.StartsWith("remove ", StringComparison.OrdinalIgnoreCase))
            {
                // 7 is the length of "remove ". An empty remainder is treated the same as "remove
                // all".
                string actionName = normalized.Substring(7).Trim();

                if (string.IsNullOrEmpty(actionName) || actionName.Equals("all", StringComparison.OrdinalIgnoreCase))
                {
                    _traceAllExpiry = null;
                    _tracedActions.Clear();
                    result.Success = true;
                    result.Message = "All action traces removed.";
                }
                else
                {
                    _tracedActions.TryRemove(actionName, out _);
                    result.Success = true;
                    result.Message = $"Trace removed for action '{actionName}'.";
                }
                return result;
            }

            // ── all — trace every action ────────────────────────
            if (normalized.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                // Calling "all" again restarts the 5 minutes; there is no way to extend beyond one
                // MaxTraceDuration from the last call.
                _traceAllExpiry = DateTime.UtcNow.Add(MaxTraceDuration);
                result.Success = true;
                result.Message = $"Tracing enabled for all actions (auto-expires in {MaxTraceDuration.TotalMinutes} min).";
                return result;
            }

            // ── <action-name> — trace specific action ─────────────
            _tracedActions[normalized] = DateTime.UtcNow.Add(MaxTraceDuration);
            result.Success = true;
            result.Message = $"Tracing enabled for action '{normalized}' (auto-expires in {MaxTraceDuration.TotalMinutes} min).";
            return result;
        }

        public static object EnableTrace(string actionName)
        {
            var expiry = DateTime.UtcNow.Add(MaxTraceDuration);
            // A blank name enables trace-all, unlike ChangeTrace, which rejects blank input.
            if (string.IsNullOrWhiteSpace(actionName) || actionName.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                _traceAllExpiry = expiry;
                return new { success = true, message = $"Tracing enabled for all actions (auto-expires in {MaxTraceDuration.TotalMinutes} min).", expiresAt = expiry.ToString("o") };
            }

            _tracedActions[actionName] = expiry;
            return new { success = true, message = $"Tracing enabled for action '{actionName}' (auto-expires in {MaxTraceDuration.TotalMinutes} min).", actionName, expiresAt = expiry.ToString("o") };
        }

        public static object DisableTrace(string actionName)
        {
            // A blank name also disables everything here.
            if (string.IsNullOrWhiteSpace(actionName) || actionName.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                _traceAllExpiry = null;
                _tracedActions.Clear();
                return new { success = true, message = "All action traces disabled." };
            }

            _tracedActions.TryRemove(actionName, out _);
            return new { success = true, message = $"Trace disabled for action '{actionName}'." };
        }

        public static object GetTraceStatus()
        {
            var now = DateTime.UtcNow;
            var active = new List<object>();

            var traceAllExpiry = _traceAllExpiry;
            if (traceAllExpiry.HasValue && now < traceAllExpiry.Value)
                active.Add(new { action = "*", expiresAt = traceAllExpiry.Value.ToString("o"), ttlSeconds = (int)(traceAllExpiry.Value - now).TotalSeconds });

            foreach (var kvp in _tracedActions)
            {
                if (now < kvp.Value)
                    active.Add(new { action = kvp.Key, expiresAt = kvp.Value.ToString("o"), ttlSeconds = (int)(kvp.Value - now).TotalSeconds });
            }

            return new { traceEnabled = (active.Count > 0), active };
        }

        /// <summary>Background timer — purges expired trace entries silently.</summary>
        private static void PurgeExpired(object? state)
        {
            var now = DateTime.UtcNow;

            var traceAllExpiry = _traceAllExpiry;
            if (traceAllExpiry.HasValue && now >= traceAllExpiry.Value)
                _traceAllExpiry = null;

            // Removing entries while enumerating is allowed by ConcurrentDictionary, and the
            // enumeration does not throw.
            foreach (var kvp in _tracedActions)
            {
                if (now >= kvp.Value)
                    _tracedActions.TryRemove(kvp.Key, out _);
            }
        }

        // ── Error Publishing ─────────────────────────────
        //
        // ERROR OUTPUT (ALWAYS ACTIVE — no flag needed):
        //   Topic:  $SYS/Calrorel/Actions/<action-name>/Error (retained)
        //   Format: structured JSON
        //   Scope:  Last error per action since last restart
        //
        // TRACE OUTPUT (FLAG-CONTROLLED — only when enabled):
        //   Topic:  $SYS/Calrorel/Actions/<action-name>/Trace
        //   Format: structured JSON trace envelope

        /// <summary>
        /// Publishes an error event for an action. ALWAYS active — no flag check.
        /// Errors are the primary feedback channel for runtime issues.
        /// </summary>
        public static void RecordError(string actionName, string errorMessage, string triggeredTopic, string clientId)
        {
            var error = JsonSerializer.Serialize(new {
                ts = DateTime.UtcNow.ToString("o"),
                action = actionName,
                error = errorMessage,
                context = new { triggeredTopic = triggeredTopic ?? "", clientId = clientId ?? "" }
            });

            // Only the latest error per action is kept; a new error replaces the previous one.
            _lastErrors[actionName] = error;

            TalroTix.Station.StationRuntime.SendPublishOfTopic(
                $"$SYS/Calrorel/Actions/{actionName}/Error", error, "TraceService", 0, true);
        }

        /// <summary>Returns the last error for a specific action, or null.</summary>
        public static string? GetLastError(string actionName)
        {
            return _lastErrors.TryGetValue(actionName, out var error) ? error : null;
        }

        /// <summary>Returns all error JSON entries as parsed objects.</summary>
        public static object GetAllErrors(string? filterAction = null)
        {
            var errors = new List<object>();
            foreach (var kvp in _lastErrors)
            {
                if (string.IsNullOrEmpty(filterAction) || kvp.Key.Equals(filterAction, StringComparison.OrdinalIgnoreCase))
                {
                    // If the stored text cannot be parsed as JSON, it is returned as a raw string
                    // instead of failing the whole list.
                    try { errors.Add(new { action = kvp.Key, error = JsonSerializer.Deserialize<JsonElement>(kvp.Value) }); }
                    catch { errors.Add(new { action = kvp.Key, error = kvp.Value }); }
                }
            }
            return new { count = errors.Count, errors };
        }

        /// <summary>Clears the error for a specific action and publishes empty retained cleanup.</summary>
        public static void ClearError(string actionName)
        {
            // The empty retained publish only happens when an entry was actually removed, so
            // clearing an unknown action publishes nothing.
            if (_lastErrors.TryRemove(actionName, out _))
            {
                TalroTix.Station.StationRuntime.SendPublishOfTopic(
                    $"$SYS/Calrorel/Actions/{actionName}/Error", "", "TraceService", 0, true);
            }
        }

        /// <summary>
        /// Clears errors — single action or all.
        /// </summary>
        public static object ClearErrors(string? actionName = null)
        {
            if (string.IsNullOrWhiteSpace(actionName) || actionName.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                // Keys are copied first because ClearError removes entries while the loop runs.
                var keys = _lastErrors.Keys.ToList();
                foreach (var key in keys)
                    ClearError(key);
                return new { success = true, message = $"Cleared errors for {keys.Count} action(s)." };
            }
            else
            {
                ClearError(actionName);
                return new { success = true, message = $"Cleared error for action '{actionName}'." };
            }
        }

        // ── Action Trace Publishing ──────────────────────────────

        /// <summary>
        /// Publishes a structured trace for a completed action invocation.
        /// Topic: $SYS/Calrorel/Actions/&lt;actionName&gt;/Trace
        /// ONLY called when ShouldTrace(actionName) is true.
        /// </summary>
        public static void PublishTrace(
            string actionName,
            string triggeredTopic,
            string triggerPayload,
            string clientId,
            long durationMs,
            DateTime startUtc,
            DateTime endUtc,
            List<TracePublishRecord>? publishedMessages,
            bool success,
            string? error = null)
        {
            var trace = new
            {
                action = actionName,
                ts = endUtc.ToString("o"),
                trigger = new { topic = triggeredTopic ?? "", payload = TruncateForTrace(triggerPayload, 512), clientId = clientId ?? "" },
                timing = new { start = startUtc.ToString("o"), end = endUtc.ToString("o"), durationMs },
                published = publishedMessages ?? new List<TracePublishRecord>(),
                result = success ? "success" : "error",
                error
            };

            TalroTix.Station.StationRuntime.SendPublishOfTopic(
                $"$SYS/Calrorel/Actions/{actionName}/Trace",
                JsonSerializer.Serialize(trace),
                "TraceService", 0, false);
        }

        internal static string TruncateForTrace(string value, int maxLen)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (value.Length > maxLen)
                return string.Concat(value.AsSpan(0, maxLen), "...[truncated]".AsSpan());
            return value;
        }
    }

    // ── Trace Data Structures ─────────────────────────────────────

    public class TracePublishRecord
    {
        public string topic { get; set; }
        public string payload { get; set; }
    }
}
