/*
 * Keeps registries of actions keyed by exact topic, by compiled wildcard pattern, by time schedule
 * and by custom event name, and runs them when a matching topic, timer pass or named event is
 * dispatched. The registration methods fill these registries, and topic registration also tells
 * ScriptManager which topics are allowed. Each dispatch method works from one topic snapshot
 * shared by all the actions it picks. Route triggers go to RouteEventController, and every other
 * action goes through ExecuteAndTraceAction, which wraps ExecuteAction in a diagnostic trace. The
 * resulting tasks are then awaited together. Timed actions carry their own next-run timestamp,
 * computed by CalculateNextExecutionTimestamp from the trigger condition, and ClearAllEvents
 * resets the registries while keeping route-trigger actions.
 */
using TalroTix.LOT;
using TalroTix.Actions;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using TalroTix.Station;
using TalroTix.Routes;

namespace TalroTix.Events
{
    public static partial class EventController
    {
        /// <summary>
        /// Exact-topic registry mapping a topic string to the bag of actions registered for it;
        /// DispatchTopicEvent finds entries by a plain key match on the incoming topic.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConcurrentBag<ActionNode>> exactTopicEventActions = new();
        /// <summary>
        /// Wildcard registry for subscriptions containing + or #, one entry per distinct regex
        /// pattern; it is a plain List, so every read and write of it in this class happens under
        /// _wildcardLock.
        /// </summary>
        private static readonly List<(Regex Pattern, ConcurrentBag<ActionNode> Actions)> wildcardTopicEventActions = new();
        /// <summary>
        /// Guards wildcardTopicEventActions only; the dictionary registries rely on their own
        /// concurrent collections.
        /// </summary>
        private static readonly object _wildcardLock = new object();

        /// <summary>
        /// Maps a schedule string to actions; the key only groups them, since whether an action
        /// fires is decided by its own NextExecutionTimestamp.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConcurrentBag<ActionNode>> timeEventActions = new();
        /// <summary>
        /// Maps a custom event name to actions; ClearAllEvents empties it completely, with no route
        /// actions kept.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConcurrentBag<ActionNode>> customEventActions = new();

        // ---------------------------------------------------------
        // REGISTRATION METHODS
        // ---------------------------------------------------------

        public static void RegisterTopicEvent(string topic, ActionNode action)
        {
            // A + or # anywhere in the string sends the subscription to the wildcard registry; all
            // other topics go to the exact registry.
            if (topic.Contains('+') || topic.Contains('#'))
            {
                var wildcardRegex = BuildCompiledRegex(topic);
                lock (_wildcardLock)
                {
                    // Entries are compared by generated pattern text, so registering the same
                    // wildcard string twice adds the second action to the existing bag;
                    // FirstOrDefault yields the default tuple (null pattern, null bag) when
                    // nothing matches, which the next check detects.
                    var existing = wildcardTopicEventActions.FirstOrDefault(t => t.Pattern.ToString() == wildcardRegex.ToString());
                    if (existing == default)
                    {
                        wildcardTopicEventActions.Add((wildcardRegex, new ConcurrentBag<ActionNode> { action }));
                        ScriptManager.AddAllowedTopic(topic); // <- allow it
                    }
                    else
                    {
                        // The topic was already passed to AddAllowedTopic when the pattern was
                        // first added, so only the action is appended here.
                        existing.Actions.Add(action);
                    }
                }
            }
            else
            {
                // GetOrAdd creates the bag on a topic's first registration and later calls append
                // to it, so one topic can hold many actions, including the same action more than
                // once.
                exactTopicEventActions.GetOrAdd(topic, _ => new ConcurrentBag<ActionNode>())
                                       .Add(action);
                ScriptManager.AddAllowedTopic(topic);     // <- allow it
            }
        }
    

        // Build a compiled Regex for a subscription string that may contain MQTT wildcards '+' and '#'.
        // We translate MQTT wildcard semantics to .NET regex:
        // - '+' matches exactly one level: [^/]+
        // - '#' matches rest of the topic: .*
        private static Regex BuildCompiledRegex(string mqttWildcard)
        {
            // Simple conversion assumes '#' only appears as last char, e.g. "a/b/#" -> "a/b/.*"
            // And '+' appears as a full level between slashes or at level boundaries.

            var pattern = MqttWildcardToRegexPattern(mqttWildcard);
            // RegexOptions.Compiled makes construction at registration slower in exchange for
            // faster IsMatch calls on every dispatched topic.
            return new Regex(pattern, RegexOptions.Compiled);
        }

        /// <summary>
        /// Example: once escaped, "a/+/c" becomes ^a/[^/]+/c$, so "a/x/c" matches while "a/x/y/c"
        /// does not because [^/]+ cannot cross a slash; "a/#" becomes ^a/.*$, matching any deeper
        /// topic under "a/".
        /// </summary>
        private static string MqttWildcardToRegexPattern(string mqttWildcard)
        {
            // Escape the subscription, leaving the MQTT wildcards in place
            string escaped = EscapeRegexExceptMQTT(mqttWildcard);

            // Replace '+' with [^/]+ and '#' with .*
            string regex = escaped.Replace("+", "[^/]+")
                                  .Replace("#", ".*");

            // Anchor the pattern (full topic match)
            regex = "^" + regex + "$";

            // The ^ and $ anchors force a whole-topic match, so a pattern built from "a/+" does
            // not match "x/a/b".
            return regex;
        }



        /// <summary>
        /// An action whose NextExecutionTimestamp is 0 is treated as unscheduled and gets its first
        /// run time computed from the current UTC second; a non-zero value is left as it is, so a
        /// caller can preset the first run.
        /// </summary>
        public static void RegisterTimeEvent(string schedule, ActionNode action)
        {
            var actions = timeEventActions.GetOrAdd(schedule, _ => new ConcurrentBag<ActionNode>());
            // Set the initial next execution timestamp if not already set.
            if (action.NextExecutionTimestamp == 0)
            {
                long nowUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // For a CYCLIC "10 seconds" action registered at second 1000, the first run is due
                // at 1010, not immediately.
                action.NextExecutionTimestamp = CalculateNextExecutionTimestamp(action, nowUnix);
            }
            // The action is added only after its timestamp is set, so a concurrent
            // DispatchTimeEvents does not pick it up with the 0 placeholder, which would make it
            // due at once.
            actions.Add(action);
        }

        public static void RegisterCustomEvent(string eventName, ActionNode action)
        {
            // The name is stored exactly as given; DispatchCustomEvent trims its input before
            // lookup, so a name registered with surrounding spaces would not be found.
            customEventActions.GetOrAdd(eventName, _ => new ConcurrentBag<ActionNode>()).Add(action);
        }

        // ---------------------------------------------------------
        // DISPATCH METHODS
        // ---------------------------------------------------------

        public static async Task DispatchTimeEvents()
        {
            // The clock is read once per pass, so every action in the pass is compared against,
            // and rescheduled from, the same second.
            long currentTimestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var tasks = new List<Task>();
            // One topic snapshot is shared by all actions fired in this pass.
            var snapshot = ScriptManager.GetTopicSnapshot();

            foreach (var kvp in timeEventActions)
            {
                string schedule = kvp.Key;
                foreach (var action in kvp.Value)
                {
                    // An action is due once the current second reaches its stored time;
                    // ROUTE_QUERY_TRIGGER actions hold the timestamp of DateTime.MaxValue and so
                    // never become due here.
                    if (currentTimestamp >= action.NextExecutionTimestamp)
                    {
                        Guid guid = Diagnostic.GenerateEventTrace(action.Name ?? "");
                        
                        // Check if this is a ROUTE_TIME_TRIGGER
                        if (action.Trigger == triggerType.ROUTE_TIME_TRIGGER && action.RouteMetadata != null)
                        {
                            // Use RouteEventController's method instead of regular ExecuteAction
                            string routename = action.RouteMetadata.RouteName;
                            string eventName = action.RouteMetadata.EventName;
                            // Route time triggers are run by RouteEventController using the route
                            // and event names from RouteMetadata, not through a compiled action
                            // script.
                            tasks.Add(RouteEventController.ExecuteTimeTriggeredEvent(routename, eventName));
                        }
                        else
                        {
                            tasks.Add(ExecuteAndTraceAction(action, snapshot, "", guid));
                        }

                        // Rescheduling happens as soon as the task is queued, not when it
                        // finishes, and the next time is counted from this pass's second rather
                        // than from the old due time: an action with a "1 minute" condition due at
                        // 600 but reached by a pass at 605 is next due at 665.
                        action.LastExecutionTimestamp = currentTimestamp;
                        action.NextExecutionTimestamp = CalculateNextExecutionTimestamp(action, currentTimestamp);
                    }
                }
            }

            // The method completes only after every action fired in this pass has finished.
            await Task.WhenAll(tasks);
        }

        public static async Task DispatchCustomEvent(string eventName)
        {
            // Surrounding whitespace is removed before the lookup; otherwise the name must match a
            // registered key exactly, with the dictionary's default case-sensitive comparison.
            eventName = eventName.Trim();
            var tasks = new List<Task>();
            var snapshot = ScriptManager.GetTopicSnapshot();

            if (customEventActions.TryGetValue(eventName, out var actions))
            {
                foreach (var action in actions)
                {
                    // The try covers trace creation and the synchronous start of each task, so one
                    // failing action is logged and the loop continues; errors inside the script
                    // itself are logged by ExecuteAction.
                    try
                    {
                        Guid guid = Diagnostic.GenerateEventTrace(action.Name);
                        tasks.Add(ExecuteAndTraceAction(action, snapshot, "", guid));
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Error,
                            Logger.Outcome.Fail,
                            nameof(DispatchCustomEvent),
                            $"Error invoking action {action.Name}: {ex.Message}",
                            ex.Message);
                    }
                }
            }
            else
            {
                // An unknown event name is logged as a warning and nothing runs; the empty task
                // list then completes at once.
                await Logger.LogEventAsync(Logger.Level.Warning,
                            Logger.Outcome.Fail,
                            nameof(DispatchCustomEvent),
                            $"No actions found for event '{eventName}'",
                            eventName);
            }

            await Task.WhenAll(tasks);
        }

// Clears actions across broker scripts but PRESERVES RouteEventController actions
public static void ClearAllEvents()
{
    // Clear WILDCARD events but keep route actions
    lock (_wildcardLock)
    {
        // A wildcard entry is removed only when no action in its bag has a route trigger; an entry
        // holding even one route action is kept with its whole bag, non-route actions included.
        wildcardTopicEventActions.RemoveAll(tuple => 
            tuple.Item2.All(action => 
                action.Trigger != triggerType.ROUTE_QUERY_TRIGGER && 
                action.Trigger != triggerType.ROUTE_TIME_TRIGGER));
    }
    
    // Topics left with no route actions are gathered here and removed after the scan.
    var keysToRemoveExact = new List<string>();

    // Clear EXACT topic events but preserve route actions
    foreach (var kvp in exactTopicEventActions)
    {
        var topic = kvp.Key;
        // ToList copies the route actions before the bag is cleared; the lazy Where over the bag
        // would otherwise yield nothing once the bag is emptied.
        var routeActions = kvp.Value.Where(action => 
                action.Trigger == triggerType.ROUTE_QUERY_TRIGGER || 
                action.Trigger == triggerType.ROUTE_TIME_TRIGGER).ToList();
        
        if (routeActions.Count == 0)
        {
            keysToRemoveExact.Add(topic);
        }
        else
        {
            // Clear the bag and re-add only route actions
            kvp.Value.Clear();
            // Re-adding into the same bag instance keeps the dictionary entry for the topic in
            // place rather than replacing it.
            foreach (var routeAction in routeActions)
            {
                kvp.Value.Add(routeAction);
            }
        }
    }
ConcurrentBag<ActionNode> _;

    foreach (var topic in keysToRemoveExact)
    {
        // TryRemove simply returns false for a topic that is already gone.
        exactTopicEventActions.TryRemove(topic, out _);
    }

    // Clear TIME events but preserve route actions  
    var keysToRemoveTime = new List<string>();
    foreach (var kvp in timeEventActions)
    {
        var schedule = kvp.Key;
        // Unlike the exact-topic registry, only ROUTE_TIME_TRIGGER actions survive here; any other
        // action on a schedule, a route query trigger included, is dropped.
        var routeTimeActions = kvp.Value.Where(action => 
                action.Trigger == triggerType.ROUTE_TIME_TRIGGER).ToList();
        
        if (routeTimeActions.Count == 0)
        {
            keysToRemoveTime.Add(schedule);
        }
        else
        {
            // Clear the bag and re-add only route time actions
            kvp.Value.Clear();
            foreach (var routeAction in routeTimeActions)
            {
                kvp.Value.Add(routeAction);
            }
        }
    }
    
    foreach (var schedule in keysToRemoveTime)
    {
        timeEventActions.TryRemove(schedule, out _);
    }

    // Clear CUSTOM events completely (these are typically not route-related)
    customEventActions.Clear();
}


        // ---------------------------------------------------------
        //  PROGRAMMABLE TIME EVENT HANDLER
        // ---------------------------------------------------------

        public static long CalculateNextExecutionTimestamp(ActionNode action, long lastExecutionTimestamp)
        {
            // Convert Unix timestamp to DateTime in UTC
            DateTime lastExecution = DateTimeOffset.FromUnixTimeSeconds(lastExecutionTimestamp).UtcDateTime;

            // Calculate the next execution time
            DateTime nextExecution = action.Trigger switch
            {
                triggerType.CYCLIC => CalculateNextForCyclicCondition(action.TriggerCondition!, lastExecution),
                triggerType.DATE_TIME => CalculateNextForDateTimeCondition(action.TriggerCondition!, lastExecution),
                triggerType.ROUTE_TIME_TRIGGER => CalculateNextForCyclicCondition(action.TriggerCondition!, lastExecution),
                // Route query triggers get a far future date so they never automatically execute
                triggerType.ROUTE_QUERY_TRIGGER => DateTime.MaxValue,
                _ => throw new Exception($"Unsupported trigger type: {action.Trigger}")
            };

            // Convert DateTime to Unix timestamp in UTC
            return nextExecution.ToUnixTimestamp();
        }

        /// <summary>
        /// Parses "&lt;integer&gt; &lt;unit&gt;": "15 minutes" splits into ["15", "minutes"], the
        /// unit becomes MINUTES, and the result is lastExecution plus 15 minutes. A wrong number of
        /// parts throws here, and a non-integer count makes int.Parse throw a FormatException.
        /// </summary>
        private static DateTime CalculateNextForCyclicCondition(string condition, DateTime lastExecution)
        {
            // RemoveEmptyEntries allows several spaces between the count and the unit.
            var components = condition.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (components.Length != 2)
                throw new Exception($"Invalid CYCLIC condition format: {condition}");

            int value = int.Parse(components[0]);
            // Upper-casing makes unit matching case-insensitive; both singular and plural forms
            // are accepted below.
            string unit = components[1].ToUpper();

            // WEEK is converted to days (value * 7), while MONTH and YEAR use calendar arithmetic,
            // so adding a month to the 31st lands on the last day of a shorter month.
            return unit switch
            {
                "SECOND" or "SECONDS" => lastExecution.AddSeconds(value),
                "MINUTE" or "MINUTES" => lastExecution.AddMinutes(value),
                "HOUR" or "HOURS" => lastExecution.AddHours(value),
                "DAYS" or "DAY" => lastExecution.AddDays(value),
                "WEEK" or "WEEKS" => lastExecution.AddDays(value * 7),
                "MONTHS" or "MONTH" => lastExecution.AddMonths(value),
                "YEAR" or "YEARS" => lastExecution.AddYears(value),
                _ => throw new Exception($"Unsupported time unit: {unit}"),
            };
        }

        /// <summary>
        /// Formats are tried in order: "dd-MM-yyyy HH:mm:ss" as a one-time UTC moment, then
        /// "HH:mm:ss", then "HH:mm" as a daily local wall-clock time, so "08:30" fails the first
        /// two and matches the last.
        /// </summary>
        private static DateTime CalculateNextForDateTimeCondition(string condition, DateTime lastExecution)
        {
            // Surrounding double quotes are stripped so a quoted condition parses like a bare one.
            // A one-time moment is read as UTC; once it is at or before lastExecution,
            // DateTime.MaxValue is returned, so the action never becomes due again.
            var cleanCondition = condition.Trim('"');
            
            // Check if it's a specific date (one-time execution)
            if (DateTime.TryParseExact(cleanCondition, "dd-MM-yyyy HH:mm:ss", 
                System.Globalization.CultureInfo.InvariantCulture, 
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime specificDate))
            {
                // One-time execution - return max value if already passed
                return specificDate <= lastExecution ? DateTime.MaxValue : specificDate;
            }
            
            // Check if it's a daily recurring time (HH:mm:ss or HH:mm)
            if (DateTime.TryParseExact(cleanCondition, "HH:mm:ss", 
                System.Globalization.CultureInfo.InvariantCulture, 
                System.Globalization.DateTimeStyles.None, out DateTime timeOnly))
            {
                // Daily recurring execution
                var today = DateTime.Now.Date;
                // The daily time is placed on today's local date and then converted to UTC, so it
                // follows the host's time zone: on a UTC+2 host, "08:30:00" becomes 06:30 UTC.
                var todayScheduled = today.Add(timeOnly.TimeOfDay);
                // If lastExecution is 09:00 UTC and today's slot is 06:30 UTC, the slot has passed
                // and tomorrow's 06:30 UTC is returned; a slot equal to lastExecution also moves
                // to tomorrow, so a run that just fired is not repeated.
                var todayScheduledUtc = todayScheduled.ToUniversalTime();
                
                // If today's time has passed, schedule for tomorrow
                return todayScheduledUtc <= lastExecution ? todayScheduledUtc.AddDays(1) : todayScheduledUtc;
            }
            
            // The short form follows the same daily rule, with seconds taken as zero.
            if (DateTime.TryParseExact(cleanCondition, "HH:mm", 
                System.Globalization.CultureInfo.InvariantCulture, 
                System.Globalization.DateTimeStyles.None, out DateTime timeOnlyShort))
            {
                // Daily recurring execution (shorter format)
                var today = DateTime.Now.Date;
                var todayScheduled = today.Add(timeOnlyShort.TimeOfDay);
                var todayScheduledUtc = todayScheduled.ToUniversalTime();
                
                // If today's time has passed, schedule for tomorrow
                return todayScheduledUtc <= lastExecution ? todayScheduledUtc.AddDays(1) : todayScheduledUtc;
            }
            
            // If no valid format matches, throw exception
            throw new Exception($"Invalid DATE_TIME format: {condition}. Expected formats: 'dd-MM-yyyy HH:mm:ss' (one-time) or 'HH:mm:ss'/'HH:mm' (daily recurring)");
        }




        /// <summary>
        /// Strips surrounding quotes and accepts only the dd-MM-yyyy HH:mm:ss form, throwing a
        /// FormatException when the text does not match instead of returning a fallback value.
        /// </summary>
        private static DateTime ParseSpecificTimestamp(string condition)
        {
            string cleanCondition = condition.Trim('"');
            return DateTime.ParseExact(cleanCondition, "dd-MM-yyyy HH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal);
        }

        /// <summary>
        /// Extension used by CalculateNextExecutionTimestamp; DateTime.MaxValue, the "never"
        /// marker, maps to the second count of DateTimeOffset.MaxValue instead of going through an
        /// offset conversion that could fall outside the representable range.
        /// </summary>
        public static long ToUnixTimestamp(this DateTime dateTime)
        {
            if (dateTime == DateTime.MaxValue)
                return DateTimeOffset.MaxValue.ToUnixTimeSeconds();
            // A Utc-kind value gets offset zero, while a Local or Unspecified value is read with
            // the host's local offset before conversion to seconds.
            return new DateTimeOffset(dateTime).ToUnixTimeSeconds();
        }

        // ---------------------------------------------------------
        //  PROGRAMMABLE TOPIC EVENT HANDLER
        // ---------------------------------------------------------

        public static async Task DispatchTopicEvent(string topic, Dictionary<string, string> snapshot)
        {
            var tasks = new List<Task>();
            // Dedup keys combine action name and trigger type, so an action registered under both
            // an exact topic and a matching wildcard, or twice on one topic, runs once per
            // dispatch; exact matches are checked first.
            var seen = new HashSet<string>(); 

            // ----- EXACT MATCH -----
            if (exactTopicEventActions.TryGetValue(topic, out var exactActions))
            {
                foreach (var action in exactActions)
                {
                    var key = $"{action.Name}_{action.Trigger}";
                    if (!seen.Contains(key))
                    {
                        seen.Add(key);
                        Guid guid = Diagnostic.GenerateEventTrace(action.Name);
                        
                        // Check if this is a ROUTE_QUERY_TRIGGER event
                        if (action.Trigger == triggerType.ROUTE_QUERY_TRIGGER && action.RouteMetadata != null)
                        {
                            // Use RouteEventController's method instead of regular ExecuteAction
                            string routename = action.RouteMetadata.RouteName;
                            string eventName = action.RouteMetadata.EventName;
                            // Route handlers receive this topic's payload from the snapshot, or an
                            // empty string when the snapshot has no entry for it.
                            string topicPayload = snapshot.TryGetValue(topic, out var payload) ? payload : "";
                            
                            // Route query triggers go to RouteEventController by route and event
                            // name rather than through a compiled script.
                            tasks.Add(RouteEventController.ExecuteTopicTriggeredEvent(routename, eventName, topic, topicPayload));
                        }
                        else
                        {
                            tasks.Add(ExecuteAndTraceAction(action, snapshot, topic, guid));
                        }

                    }
                }
            }

            // ----- WILDCARD MATCH -----
            // Take a snapshot of wildcard patterns under a lock
            List<(Regex Pattern, ConcurrentBag<ActionNode> Actions)> wildcardListSnapshot;
            lock (_wildcardLock)
            {
                // Copying the list under the lock lets matching and script start-up run without
                // blocking registration, and keeps ClearAllEvents from changing the list
                // mid-iteration.
                wildcardListSnapshot = wildcardTopicEventActions.ToList();
            }

            // Now iterate the snapshot without holding the lock
            foreach (var (pattern, actions) in wildcardListSnapshot)
            {
                // Every wildcard pattern is tested, so one topic can fire actions from several
                // overlapping subscriptions such as "a/+" and "a/#".
                if (pattern.IsMatch(topic))
                {
                    foreach (var action in actions)
                    {
                        var key = $"{action.Name}_{action.Trigger}";
                        if (!seen.Contains(key))
                        {
                            seen.Add(key);
                            Guid guid = Diagnostic.GenerateEventTrace(action.Name);
                            
                            // Check if this is a ROUTE_QUERY_TRIGGER event
                            if (action.Trigger == triggerType.ROUTE_QUERY_TRIGGER && action.RouteMetadata != null)
                            {
                                // Use RouteEventController's method instead of regular ExecuteAction
                                string routename = action.RouteMetadata.RouteName;
                                string eventName = action.RouteMetadata.EventName;
                                string topicPayload = snapshot.TryGetValue(topic, out var payload) ? payload : "";
                                
                                tasks.Add(RouteEventController.ExecuteTopicTriggeredEvent(routename, eventName, topic, topicPayload));
                            }
                            else
                            {
                                // The concrete topic is passed here, while ExecuteAction takes the
                                // subscription pattern from action.Topic.
                                tasks.Add(ExecuteAndTraceAction(action, snapshot, topic, guid));
                            }
                        }
                    }
                }
            }

            // Execute all selected actions in parallel
            await Task.WhenAll(tasks);
        }


        // ---------------------------------------------------------
        //  GENERIC ACTION EXECUTOR
        // ---------------------------------------------------------
        private static async Task ExecuteAndTraceAction(
            ActionNode action,
            Dictionary<string, string> snapshot,
            string triggeredTopic,
            Guid guid)
        {
            try
            {
                await ExecuteAction(action, snapshot, triggeredTopic, guid);
            }
            finally
            {
                // Ends the trace opened by the caller's GenerateEventTrace even when ExecuteAction
                // throws or returns early.
                Diagnostic.EndEventTrace(guid);
            }
        }


        /// <summary>
        /// The TriggeredTopicSchema parameter receives the concrete topic that fired (empty for
        /// time and custom events) and is stored as globals.TriggeredTopic. Exceptions raised here,
        /// including an unsupported trigger, are caught and logged rather than passed to the
        /// caller.
        /// </summary>
        private static async Task ExecuteAction(ActionNode action, Dictionary<string, string> snapshot, string TriggeredTopicSchema, Guid guid)
        {
            try
            {
                // Scripts are looked up by action name at run time, so an action whose script is
                // gone is skipped with a warning instead of failing.
                if (!ActionHandler.CompiledActionScripts.TryGetValue(action.Name, out var compiledScript))
                {
                    await Logger.LogEventAsync(Logger.Level.Warning,
                        Logger.Outcome.Fail,
                        nameof(ExecuteAction),
                        $"Action script '{action.Name}' not found in compiled scripts. It may have been removed.",
                        "ActionName: {ActionName}",
                                action.Name);
                    return;
                }

                // ---- Build LOTGlobals for the trigger ----
                LOTGlobals globals;

                switch (action.Trigger)
                {
                    // Topic triggers get both the concrete topic and the registered subscription
                    // pattern, so a wildcard action can tell which topic fired it.
                    case triggerType.TOPIC_PUBLISH:
                    case triggerType.TOPIC_PUBLISH_CHANGED:
                        globals = new LOTGlobals(
                            scriptName: "ActionScript",
                            topicTable: snapshot,
                            actionName: null,
                            triggeredTopicSchema: action.Topic
                        );
                        globals.Guid = guid;
                        globals.TriggeredTopic = TriggeredTopicSchema;
                        globals.TriggeredTopicSchema = action.Topic;
                        break;

                    case triggerType.CYCLIC:
                        globals = new LOTGlobals(
                            scriptName: "ActionScript",
                            topicTable: snapshot,
                            actionName: null,
                            triggeredTopicSchema: null
                        );
                        globals.Guid = guid;
                        break;

                    case triggerType.CALLED:
                        globals = new LOTGlobals(
                            scriptName: "ActionScript",
                            topicTable: snapshot,
                            actionName: null,
                            triggeredTopicSchema: null
                        );
                        globals.TopicSnapshot = snapshot;
                        globals.Guid = guid;
                        break;

                    case triggerType.DATE_TIME:
                        globals = new LOTGlobals(
                            scriptName: "ActionScript",
                            topicTable: snapshot,
                            actionName: null,
                            triggeredTopicSchema: null
                        );
                        globals.Guid = guid;
                        break;

                    // Returning here skips the script run; DispatchTimeEvents and
                    // DispatchTopicEvent hand these triggers to RouteEventController when they
                    // carry RouteMetadata.
                    case triggerType.ROUTE_TIME_TRIGGER:
                    case triggerType.ROUTE_QUERY_TRIGGER:
                        // These trigger types are handled by RouteEventController, not by regular action execution
                        // They should not reach this code path, but return early as a safety measure
                        return;

                    // Any other trigger type throws, and the catch below logs it as a failed
                    // action.
                    default:
                        throw new Exception($"Unsupported event type for action: {action.Name}");
                }

                // Inject or update the topic snapshot here
                globals.TopicSnapshot = snapshot;

                // Execute it
                compiledScript.RunModelOrAction(globals, false);
            }
            catch (Exception ex)
            {
                // Only the exception message is passed to the logger.
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    nameof(ExecuteAction),
                    $"Failed to execute action: {action.Name}. Error: {ex.Message}",
                    "Error: {ex.Message}",
                            ex.Message
                );
            }
        }


    
    }
}
