/*
 * Keeps a process-wide registry of script actions keyed by what triggers them (exact MQTT topics,
 * wildcard topic patterns, second-resolution schedules, millisecond schedules and named custom
 * events) and runs the matching actions when an event arrives. Registration methods add ActionNode
 * instances to concurrent collections and stamp a first due time. Dispatch methods take a topic
 * snapshot from ScriptManager, pick the due or matching actions, start each through
 * ExecuteAndTraceAction and await them together. Second-resolution schedules run only when outside
 * code calls DispatchTimeEvents, while millisecond schedules are driven by an internal 25 ms timer
 * that starts on the first millisecond registration. NextExecutionTimestamp holds Unix seconds on
 * the time path and Unix milliseconds on the millisecond path, so an action must stay in the
 * collection that matches its unit.
 */
using TalroTix.Helpers;
using TalroTix.LOT;
using TalroTix.Station;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TalroTix.Actions
{
    /// <summary>
    /// All state is static, so registrations are shared by every caller for the life of the process
    /// until UnregisterAction or ClearAllEvents rebuilds the collections.
    /// </summary>
    public static class EventController
    {
        // Dictionaries for event registration — separated for O(1) exact topic lookup
        // and compiled-regex evaluation for wildcard patterns (including MQTT '#')
        private static readonly ConcurrentDictionary<string, ConcurrentBag<ActionNode>> exactTopicEventActions = new();
        /// <summary>
        /// A plain List rather than a concurrent type, so every read and write goes through
        /// _wildcardLock; DispatchTopicEvent copies it under the lock before matching.
        /// </summary>
        private static readonly List<(Regex pattern, ConcurrentBag<ActionNode> actions)> wildcardTopicEventActions = new();
        /// <summary>
        /// Guards only the wildcard list; the dictionaries rely on ConcurrentDictionary for their
        /// own thread safety.
        /// </summary>
        private static readonly object _wildcardLock = new();
        /// <summary>
        /// Keyed by the schedule string exactly as written, so "10 SECOND" and "10 SECONDS" get
        /// separate bags; each action carries its own due time in Unix seconds.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConcurrentBag<ActionNode>> timeEventActions = new();
        /// <summary>
        /// DispatchCustomEvent looks a name up here after trimming it, while ExecuteEvent ignores
        /// the keys and scans every bag by route metadata.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConcurrentBag<ActionNode>> customEventActions = new();

        // Millisecond-resolution time events — schedule is stored as N in milliseconds (e.g. "MS 500")
        private static readonly ConcurrentDictionary<string, ConcurrentBag<ActionNode>> msTimeEventActions = new();
        /// <summary>
        /// Created lazily by EnsureMsTimerRunning and released by StopMsTimer, which ClearAllEvents
        /// calls once no millisecond actions remain.
        /// </summary>
        private static System.Threading.Timer? _msTimer;
        /// <summary>
        /// Sets the granularity of millisecond schedules: a "500 MS" action runs on the first tick
        /// at or after its due time, so it can start up to about one tick late, and intervals below
        /// 25 ms effectively run once per tick.
        /// </summary>
        private const int MS_TIMER_INTERVAL = 25;
        /// <summary>
        /// Re-entrancy flag for MsTimerCallback; when a dispatch outlasts a tick, the next callback
        /// sees true and skips that tick instead of overlapping it. volatile makes the flag's
        /// writes visible across thread-pool threads.
        /// </summary>
        private static volatile bool _msTimerRunning = false;

        /// <summary>
        /// Sends the action to the exact-topic dictionary or the wildcard list. The same action
        /// registered twice is stored twice, but DispatchTopicEvent still runs it once per message
        /// because of its name-and-trigger check.
        /// </summary>
        public static void RegisterTopicEvent(string topic, ActionNode action)
        {
            // '+' matches one topic level and '#' matches many; a topic containing either
            // character anywhere takes the regex path, e.g. "plant/+/temp", while
            // "plant/line1/temp" takes the dictionary path.
            if (!topic.Contains('+') && !topic.Contains('#'))
            {
                // Exact topic — dictionary lookup, no regex
                exactTopicEventActions.GetOrAdd(topic, _ => new ConcurrentBag<ActionNode>()).Add(action);
                // Registers the topic with ScriptManager on every exact registration, including
                // repeats of the same topic.
                ScriptManager.AddAllowedTopic(topic.AsSpan());
            }
            else
            {
                // Wildcard topic (+ or #) — compile to regex once and store
                var pattern = Helpers.Helpers.CompileMqttWildcard(topic);
                lock (_wildcardLock)
                {
                    // Patterns are compared by their regex source text, so repeated registrations
                    // of one wildcard share a single entry. On a list of value tuples,
                    // FirstOrDefault returns a default tuple with both fields null when nothing
                    // matches, which the next line tests.
                    var existing = wildcardTopicEventActions.FirstOrDefault(t => t.pattern.ToString() == pattern.ToString());
                    if (existing.pattern == null && existing.actions == null)
                    {
                        wildcardTopicEventActions.Add((pattern, new ConcurrentBag<ActionNode> { action }));
                        // The topic is passed to ScriptManager only when a new pattern entry is
                        // created, not when an action joins an existing one.
                        ScriptManager.AddAllowedTopic(topic.AsSpan());
                    }
                    else
                    {
                        // The bag already exists in the list, so adding to it updates the shared
                        // entry without replacing the tuple.
                        existing.actions.Add(action);
                    }
                }
            }
        }

        /// <summary>
        /// Used for CYCLIC, DATE_TIME and route time triggers. The bag key is the schedule string,
        /// but the due time comes from action.TriggerCondition through
        /// CalculateNextExecutionTimestamp.
        /// </summary>
        public static void RegisterTimeEvent(string schedule, ActionNode action)
        {
            var timeEvents = timeEventActions.GetOrAdd(schedule, _ => new ConcurrentBag<ActionNode>());

            // Initialize NextExecutionTimestamp if not set.
            // NextExecutionTimestamp is stored in Unix SECONDS for ExecuteModelAction compatibility.
            if (action.NextExecutionTimestamp == 0)
            {
                var currentUnixTimeInSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Zero means never scheduled; a nonzero value is kept, so re-registering an action
                // keeps its pending due time. Example: CYCLIC "30 SECOND" registered at Unix
                // second 1000 gets 1030.
                action.NextExecutionTimestamp = CalculateNextExecutionTimestamp(action, currentUnixTimeInSeconds);
            }

            // The action is added only after its due time is set, so DispatchTimeEvents cannot see
            // it with a timestamp of 0, which would make it due at once because every current time
            // is >= 0.
            timeEvents.Add(action);
        }

        /// <summary>
        /// Registers an action on a high-resolution millisecond timer.
        /// Schedule format: "N MS" (e.g. "500 MS", "100 MILLISECOND", "100 MILLISECONDS", "100 MILISECOND", "100 MILISECONDS").
        /// NextExecutionTimestamp is stored in Unix MILLISECONDS for this path.
        /// </summary>
        public static void RegisterMsTimeEvent(string schedule, ActionNode action)
        {
            // The schedule string is the key, and DispatchMsTimeEvents parses this key again on
            // every tick to get the interval.
            var msEvents = msTimeEventActions.GetOrAdd(schedule, _ => new ConcurrentBag<ActionNode>());

            // The first run comes one interval after registration: registered at 10,000 ms with
            // "500 MS", the action is due at 10,500.
            if (action.NextExecutionTimestamp == 0)
            {
                // NextExecutionTimestamp is stored in UTC milliseconds to match MsTimerCallback
                var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // ParseScheduleToMilliseconds reads only the number, so the unit text is not
                // checked here; IsMsSchedule is the separate test for the unit.
                action.NextExecutionTimestamp = nowMs + ParseScheduleToMilliseconds(schedule);
            }

            msEvents.Add(action);
            // The timer starts after the action is stored; when a timer already exists this call
            // does nothing.
            EnsureMsTimerRunning();
        }

        /// <summary>
        /// Returns true if the schedule uses the millisecond time unit format.
        /// e.g. "250 MS", "250 MILLISECOND", "250 MILLISECONDS", "250 MILISECOND", "250 MILISECONDS"
        /// </summary>
        public static bool IsMsSchedule(string schedule)
        {
            // Null, empty or whitespace-only schedules return false before Split is reached.
            if (string.IsNullOrWhiteSpace(schedule)) return false;
            // Empty entries are dropped, so "250   MS" still yields two tokens, while "250 MS
            // extra" yields three and is rejected on the next line.
            var parts = schedule.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return false;
            // Upper-casing makes "ms" and "Millisecond" match the accepted spellings; ToUpper uses
            // the current culture.
            var unit = parts[1].ToUpper();
            return unit == "MILLISECOND" || unit == "MILLISECONDS" || unit == "MILISECOND" ||
                   unit == "MILISECONDS" || unit == "MS";
        }

        /// <summary>
        /// Returns the first token as an int and falls back to 1000 when there are not exactly two
        /// tokens. int.Parse throws FormatException for text such as "abc MS", which propagates
        /// from RegisterMsTimeEvent or, during a tick, is logged by MsTimerCallback.
        /// </summary>
        private static int ParseScheduleToMilliseconds(string schedule)
        {
            var parts = schedule.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) return 1000;
            return int.Parse(parts[0]);
        }

        private static void EnsureMsTimerRunning()
        {
            // Only one timer is created while _msTimer is set; StopMsTimer resets it to null so a
            // later registration starts a fresh one.
            if (_msTimer == null)
            {
                // The first callback fires after 25 ms and then every 25 ms on a thread-pool
                // thread.
                _msTimer = new System.Threading.Timer(MsTimerCallback, null, MS_TIMER_INTERVAL, MS_TIMER_INTERVAL);
            }
        }

        private static void StopMsTimer()
        {
            // The null-conditional call skips Dispose when no timer exists.
            _msTimer?.Dispose();
            _msTimer = null;
        }

        private static void MsTimerCallback(object? state)
        {
            // Skips this tick when the previous dispatch has not finished yet.
            if (_msTimerRunning) return;
            _msTimerRunning = true;
            try
            {
                // Blocks the timer thread until every action due this tick has finished, which
                // keeps _msTimerRunning true for the whole dispatch so ticks do not overlap.
                DispatchMsTimeEvents().GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Errors inside a single action are caught in ExecuteAction, so this handler sees
                // dispatch-level failures such as an unparsable schedule key. The returned logging
                // task is not awaited.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, $"MsTimerCallback", $"Error in millisecond timer dispatch: {ex.Message}", "");
            }
            finally
            {
                // Reset in finally so that an exception does not block every later tick.
                _msTimerRunning = false;
            }
        }

        private static async Task DispatchMsTimeEvents()
        {
            // The clock is read once per tick, so every action in this pass is compared against
            // the same instant.
            var currentTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var tasks = new List<Task>();
            // One snapshot is shared by all actions started in this tick.
            var snapshot = ScriptManager.GetTopicSnapshot();
            foreach (var kvp in msTimeEventActions)
            {
                var scheduleMs = ParseScheduleToMilliseconds(kvp.Key);
                foreach (var action in kvp.Value)
                {
                    // The next due time is based on the tick time, not the previous due time, so a
                    // late run does not cause catch-up runs. Example: due at 10,500, run by the
                    // tick at 10,520 with "500 MS", next due 11,020.
                    if (currentTimeMs >= action.NextExecutionTimestamp)
                    {
                        var guid = Diagnostic.GenerateEventTrace(action.Name ?? "");
                        // The triggered topic is empty because no topic caused this run;
                        // ExecuteAndTraceAction ends the trace that was just opened.
                        tasks.Add(ExecuteAndTraceAction(action, snapshot, "", guid));
                        action.LastExecutionTimestamp = currentTimeMs;
                        // The timestamps are updated before the next tick reads them, so an action
                        // whose task is still running is not started again for the same due time.
                        action.NextExecutionTimestamp = currentTimeMs + scheduleMs;
                    }
                }
            }
            // Awaiting is skipped when nothing was due this tick.
            if (tasks.Count > 0)
                await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Runs the first custom action whose RouteMetadata matches both route and event name,
        /// searching every custom bag regardless of its key; no match does nothing and logs
        /// nothing. The "topic" parameter becomes the triggered topic, or "" when the key is
        /// absent. The returned task is not awaited, so this method returns once the action reaches
        /// its first incomplete await, and later errors are logged inside ExecuteAction.
        /// </summary>
        public static void ExecuteEvent(string routeName, string eventName, Dictionary<string, object> parameters)
        {
            var action = customEventActions.Values.SelectMany(kvp => kvp)
                .FirstOrDefault(a => a.RouteMetadata?.RouteName == routeName && a.RouteMetadata?.EventName == eventName);

            if (action != null)
            {
                var snapshot = ScriptManager.GetTopicSnapshot();
                var guid = Diagnostic.GenerateEventTrace(action.Name);
                ExecuteAndTraceAction(action, snapshot, parameters.GetValueOrDefault("topic", "").ToString()!, guid);
            }
        }

        public static void RegisterCustomEvent(string eventName, ActionNode action)
        {
            // Duplicates are kept, and DispatchCustomEvent runs every copy because it does no name
            // check.
            customEventActions.GetOrAdd(eventName, _ => new ConcurrentBag<ActionNode>()).Add(action);
        }

        /// <summary>
        /// Must be called periodically by outside code; second-resolution actions can run no more
        /// often than these calls. Due times are compared in Unix seconds.
        /// </summary>
        public static async Task DispatchTimeEvents()
        {
            var currentTimeInUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var tasks = new List<Task>();
            var snapshot = ScriptManager.GetTopicSnapshot();
            foreach (var timeSchedule in timeEventActions)
                foreach (var action in timeSchedule.Value)
                    if (currentTimeInUnix >= action.NextExecutionTimestamp)
                    {
                        var guid = Diagnostic.GenerateEventTrace(action.Name ?? "");
                        // Route time triggers are delegated to RouteEventController by route and
                        // event name instead of running a compiled script here.
                        if (action.Trigger == TalroTix.LOT.triggerType.ROUTE_TIME_TRIGGER && action.RouteMetadata != null)
                        {
                            var routeName = action.RouteMetadata.RouteName;
                            var eventName = action.RouteMetadata.EventName;
                            tasks.Add(Routes.RouteEventController.ExecuteTimeTriggeredEvent(routeName, eventName));
                        }
                        else
                        {
                            tasks.Add(ExecuteAndTraceAction(action, snapshot, "", guid));
                        }
                        action.LastExecutionTimestamp = currentTimeInUnix;
                        // Rescheduled from the current time: CYCLIC "5 MINUTE" run at second 1000
                        // becomes due at 1300. A one-time DATE_TIME already in the past gets
                        // DateTime.MaxValue and is effectively never due again.
                        action.NextExecutionTimestamp = CalculateNextExecutionTimestamp(action, currentTimeInUnix);
                    }
            // All actions started in this pass are awaited together, so the method completes only
            // after the slowest one finishes.
            await Task.WhenAll(tasks);
        }

        public static async Task DispatchCustomEvent(string eventName)
        {
            // Surrounding spaces are removed before the lookup, so " reset " finds the "reset"
            // entry.
            eventName = eventName.Trim();
            var tasks = new List<Task>();
            var snapshot = ScriptManager.GetTopicSnapshot();
            if (customEventActions.TryGetValue(eventName, out var actions))
            {
                foreach (var action in actions)
                {
                    // Catches synchronous failures while starting each action, so one bad action
                    // is logged and the rest still start.
                    try
                    {
                        var guid = Diagnostic.GenerateEventTrace(action.Name);
                        tasks.Add(ExecuteAndTraceAction(action, snapshot, "", guid));
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, $"DispatchCustomEvent", $"Error invoking action {action.Name}: {ex.Message}", ex.Message);
                    }
                }
            }
            else
            {
                // An unknown event name is logged as a warning; WhenAll on the empty list then
                // completes immediately.
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, $"DispatchCustomEvent", $"No actions found for event '{eventName}'", eventName);
            }
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Removes every action whose Name matches case-insensitively from all five collections; a
        /// bag left empty has its key or entry removed. The millisecond timer keeps running here
        /// even if its collection becomes empty.
        /// </summary>
        public static void UnregisterAction(string actionName)
        {
            // Remove from exact topic dictionary
            foreach (var topicKvp in exactTopicEventActions.Keys.ToList())
            {
                // The key list is a copy taken by ToList, so entries can be replaced or removed
                // during the loop; TryGetValue covers keys removed concurrently after the copy.
                if (exactTopicEventActions.TryGetValue(topicKvp, out var actions))
                {
                    // ConcurrentBag cannot remove a chosen item, so a filtered copy is built and
                    // written back over the old bag.
                    var updated = new ConcurrentBag<ActionNode>(actions.Where(a => !string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase)));
                    if (updated.IsEmpty)
                        exactTopicEventActions.TryRemove(topicKvp, out _);
                    else
                        exactTopicEventActions[topicKvp] = updated;
                }
            }

            // Remove from wildcard list
            lock (_wildcardLock)
            {
                // Iterates backwards so that RemoveAt does not shift entries not yet visited.
                for (int i = wildcardTopicEventActions.Count - 1; i >= 0; i--)
                {
                    var (pattern, actions) = wildcardTopicEventActions[i];
                    var updated = new ConcurrentBag<ActionNode>(actions.Where(a => !string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase)));
                    if (updated.IsEmpty)
                        wildcardTopicEventActions.RemoveAt(i);
                    else
                        wildcardTopicEventActions[i] = (pattern, updated);
                }
            }

            // Remove from time event dictionaries
            foreach (var timeKvp in timeEventActions.Keys.ToList())
            {
                // Same filter-and-replace step as for exact topics, applied to second-resolution
                // schedules.
                if (timeEventActions.TryGetValue(timeKvp, out var actions))
                {
                    var updated = new ConcurrentBag<ActionNode>(actions.Where(a => !string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase)));
                    if (updated.IsEmpty)
                        timeEventActions.TryRemove(timeKvp, out _);
                    else
                        timeEventActions[timeKvp] = updated;
                }
            }

            // Remove from ms time event dictionaries
            foreach (var msKvp in msTimeEventActions.Keys.ToList())
            {
                // Same filter-and-replace step, applied to millisecond schedules.
                if (msTimeEventActions.TryGetValue(msKvp, out var actions))
                {
                    var updated = new ConcurrentBag<ActionNode>(actions.Where(a => !string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase)));
                    if (updated.IsEmpty)
                        msTimeEventActions.TryRemove(msKvp, out _);
                    else
                        msTimeEventActions[msKvp] = updated;
                }
            }

            // Same filter-and-replace step, applied to custom events.
            foreach (var customKvp in customEventActions.Keys.ToList())
            {
                if (customEventActions.TryGetValue(customKvp, out var actions))
                {
                    var updated = new ConcurrentBag<ActionNode>(actions.Where(a => !string.Equals(a.Name, actionName, StringComparison.OrdinalIgnoreCase)));
                    if (updated.IsEmpty)
                        customEventActions.TryRemove(customKvp, out _);
                    else
                        customEventActions[customKvp] = updated;
                }
            }
        }

        /// <summary>
        /// Keeps only actions with IsRouteEvent set in the topic, time and millisecond collections,
        /// and empties the custom collection completely, route actions included. Topics already
        /// given to ScriptManager are left as they are.
        /// </summary>
        public static void ClearAllEvents()
        {
            lock (_wildcardLock)
            {
                // The filtered list is built before Clear and the whole swap happens under the
                // lock, so DispatchTopicEvent never copies a half-cleared list.
                var routeWildcardTopics = wildcardTopicEventActions
                    .Select(tuple => (tuple.pattern, new ConcurrentBag<ActionNode>(tuple.actions.Where(a => a.IsRouteEvent))))
                    .Where(tuple => !tuple.Item2.IsEmpty)
                    .ToList();
                wildcardTopicEventActions.Clear();
                wildcardTopicEventActions.AddRange(routeWildcardTopics);
            }

            foreach (var topicKvp in exactTopicEventActions.Keys.ToList())
            {
                if (exactTopicEventActions.TryGetValue(topicKvp, out var actions))
                {
                    var routeEvents = new ConcurrentBag<ActionNode>(actions.Where(a => a.IsRouteEvent));
                    if (routeEvents.IsEmpty)
                        exactTopicEventActions.TryRemove(topicKvp, out _);
                    else
                        exactTopicEventActions[topicKvp] = routeEvents;
                }
            }

            foreach (var timeKvp in timeEventActions.Keys.ToList())
            {
                if (timeEventActions.TryGetValue(timeKvp, out var actions))
                {
                    var routeEvents = new ConcurrentBag<ActionNode>(actions.Where(a => a.IsRouteEvent));
                    if (routeEvents.IsEmpty)
                        timeEventActions.TryRemove(timeKvp, out _);
                    else
                        timeEventActions[timeKvp] = routeEvents;
                }
            }

            // Unlike the other collections, custom events keep no route actions.
            customEventActions.Clear();

            foreach (var msKvp in msTimeEventActions.Keys.ToList())
            {
                if (msTimeEventActions.TryGetValue(msKvp, out var actions))
                {
                    var routeEvents = new ConcurrentBag<ActionNode>(actions.Where(a => a.IsRouteEvent));
                    if (routeEvents.IsEmpty)
                        msTimeEventActions.TryRemove(msKvp, out _);
                    else
                        msTimeEventActions[msKvp] = routeEvents;
                }
            }

            // If route actions remain on millisecond schedules, the timer keeps running for them.
            if (msTimeEventActions.IsEmpty)
                StopMsTimer();
        }

        /// <summary>
        /// Takes and returns Unix seconds. Trigger types not listed, such as TOPIC_PUBLISH or
        /// CALLED, throw, so only time-based actions should reach this method.
        /// </summary>
        public static long CalculateNextExecutionTimestamp(ActionNode action, long lastExecutionTimestamp)
        {
            // Converts the Unix seconds into a UTC DateTime, which the condition helpers compare
            // against.
            var lastExecution = DateTimeOffset.FromUnixTimeSeconds(lastExecutionTimestamp).UtcDateTime;
            return action.Trigger switch
            {
                triggerType.CYCLIC => CalculateNextForCyclicCondition(action.TriggerCondition, lastExecution).ToUnixTimestamp(),
                triggerType.DATE_TIME => CalculateNextForDateTimeCondition(action.TriggerCondition, lastExecution).ToUnixTimestamp(),
                // ROUTE_TIME_TRIGGER uses the same CYCLIC schedule format (N SECOND etc.)
                triggerType.ROUTE_TIME_TRIGGER => CalculateNextForCyclicCondition(action.TriggerCondition, lastExecution).ToUnixTimestamp(),
                // ROUTE_QUERY_TRIGGER is query driven; no periodic re-scheduling
                triggerType.ROUTE_QUERY_TRIGGER => DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc).ToUnixTimestamp(),
                _ => throw new Exception($"Unsupported trigger type: {action.Trigger}")
            };
        }

        /// <summary>
        /// Parses "value UNIT" with case-insensitive units, e.g. "15 MINUTES" after 12:00:00 gives
        /// 12:15:00. The result goes back through ToUnixTimestamp, which keeps whole seconds, so a
        /// "500 MS" step from second 1000 yields 1000.
        /// </summary>
        private static DateTime CalculateNextForCyclicCondition(string condition, DateTime lastExecution)
        {
            var parts = condition.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2) throw new Exception("Invalid CYCLIC condition format: " + condition);

            // int.Parse throws FormatException when the number is not numeric; that exception
            // leaves CalculateNextExecutionTimestamp.
            int value = int.Parse(parts[0]);
            string unit = parts[1].ToUpper();

            return unit switch
            {
                "MILLISECOND" or "MILISECONDS" or "MILLISECONDS" or "MILISECOND" or "MS" => lastExecution.AddMilliseconds(value),
                "SECOND" or "SECONDS" => lastExecution.AddSeconds(value),
                "MINUTE" or "MINUTES" => lastExecution.AddMinutes(value),
                "HOUR" or "HOURS" => lastExecution.AddHours(value),
                "DAYS" or "DAY" => lastExecution.AddDays(value),
                "WEEK" or "WEEKS" => lastExecution.AddDays(7 * value),
                "MONTHS" or "MONTH" => lastExecution.AddMonths(value),
                "YEAR" or "YEARS" => lastExecution.AddYears(value),
                _ => throw new Exception("Unsupported time unit: " + unit)
            };
        }

        /// <summary>
        /// Tries the formats in order: a full one-time date and time, daily "HH:mm:ss", daily
        /// "HH:mm", then "DAYNAME time"; anything else throws.
        /// </summary>
        private static DateTime CalculateNextForDateTimeCondition(string condition, DateTime lastExecution)
        {
            // Remove any quotes around the condition
            var cleanCondition = condition.Trim('"');

            // Try to parse as DateTime first (one-time execution)
            if (DateTime.TryParseExact(cleanCondition, "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var specificDateTime))
            {
                // Convert to UTC to match other recurring actions
                // If it's today and hasn't happened yet, schedule it
                // Otherwise, mark it as complete by not scheduling
                if (specificDateTime <= lastExecution)
                {
                    // Already executed, don't schedule again
                    return DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
                }
                // The date text is read as UTC because of AssumeUniversal with AdjustToUniversal.
                // A value at or before lastExecution has already passed, so MaxValue is returned
                // above.
                return specificDateTime;
            }
            // Check if it's a time-only format (HH:mm:ss or HH:mm)
            else if (DateTime.TryParseExact(cleanCondition, "HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var timeWithSeconds))
            {
                // Daily execution at specific time
                // Create today's execution time and convert to UTC to match other recurring actions
                var todayWithTime = DateTime.Now.Date.Add(timeWithSeconds.TimeOfDay);
                // The daily time is read in the host's local zone (today's local date plus the
                // time), then converted to UTC; on a UTC+2 host "08:00:00" becomes 06:00 UTC.
                var todayUtc = todayWithTime.ToUniversalTime();
                // lastExecution is the dispatch time, so once today's time has passed, the same
                // time tomorrow is returned.
                if (todayUtc <= lastExecution)
                {
                    // If time has passed today, schedule for tomorrow
                    return todayUtc.AddDays(1);
                }
                return todayUtc;
            }
            else if (DateTime.TryParseExact(cleanCondition, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var timeWithoutSeconds))
            {
                // Daily execution at specific time (HH:mm)
                // Create today's execution time and convert to UTC to match other recurring actions
                var todayWithTime = DateTime.Now.Date.Add(timeWithoutSeconds.TimeOfDay);
                // Same as the HH:mm:ss branch with seconds set to zero; it is tried only after
                // HH:mm:ss fails to parse.
                var todayUtc = todayWithTime.ToUniversalTime();
                if (todayUtc <= lastExecution)
                {
                    // If time has passed today, schedule for tomorrow
                    return todayUtc.AddDays(1);
                }
                return todayUtc;
            }
            else
            {
                // The split is limited to two parts, so "FRIDAY 18:30" yields ["FRIDAY", "18:30"]
                // and any further text stays in the time part.
                var parts = cleanCondition.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2)
                {
                    string dayPart = parts[0].ToUpper();
                    string timePart = parts[1];

                    // Only these nine specifiers are handed to the weekly helper; other two-word
                    // strings fall through to the exception.
                    bool isDayOfWeek = dayPart is "MONDAY" or "FRIDAY" or "SUNDAY" or "TUESDAY"
                                                 or "WEEKDAY" or "WEEKEND" or "WEDNESDAY" or "THURSDAY" or "SATURDAY";
                    if (isDayOfWeek)
                        return CalculateNextForDayOfWeekCondition(dayPart, timePart, lastExecution);
                }

                // If none of the above formats match
                throw new Exception($"Invalid DATE_TIME format: {condition}. Expected formats: 'dd-MM-yyyy HH:mm:ss' (one-time), 'HH:mm:ss'/'HH:mm' (daily), or 'DAYNAME HH:mm:ss' (weekly)");
            }
        }

        /// <summary>
        /// Accepts a single day or a WEEKDAY/WEEKEND group with HH:mm:ss or HH:mm, and returns the
        /// earliest matching moment after lastExecution, in UTC.
        /// </summary>
        private static DateTime CalculateNextForDayOfWeekCondition(string dayOrGroup, string timeStr, DateTime lastExecution)
        {
            // Parse the time part
            if (!DateTime.TryParseExact(timeStr, new[] { "HH:mm:ss", "HH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var timeParsed))
                throw new Exception($"Invalid time format '{timeStr}' in day-of-week schedule. Expected HH:mm:ss or HH:mm.");

            // Resolve the set of matching days
            DayOfWeek[] targetDays = dayOrGroup.ToUpper() switch
            {
                "MONDAY" => new[] { DayOfWeek.Monday },
                "TUESDAY" => new[] { DayOfWeek.Tuesday },
                "WEDNESDAY" => new[] { DayOfWeek.Wednesday },
                "THURSDAY" => new[] { DayOfWeek.Thursday },
                "FRIDAY" => new[] { DayOfWeek.Friday },
                "SATURDAY" => new[] { DayOfWeek.Saturday },
                "SUNDAY" => new[] { DayOfWeek.Sunday },
                "WEEKDAY" => new[] { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday,
                                     DayOfWeek.Thursday, DayOfWeek.Friday },
                "WEEKEND" => new[] { DayOfWeek.Saturday, DayOfWeek.Sunday },
                _ => throw new Exception($"Unknown day specifier '{dayOrGroup}'. Supported: MONDAY TUESDAY WEDNESDAY THURSDAY FRIDAY SATURDAY SUNDAY WEEKDAY WEEKEND")
            };

            // Walk forward up to 7 days to find the next execution that is strictly after lastExecution
            var candidate = DateTime.Now.Date.Add(timeParsed.TimeOfDay);
            // Checks today and the next seven days, eight candidates in all, so a single day whose
            // time has passed today is found a week later. Example: "MONDAY 09:00" on a Monday at
            // 10:00 local time rejects today, skips Tuesday to Sunday and returns next Monday at
            // 09:00.
            for (int i = 0; i <= 7; i++)
            {
                // Each local candidate is converted to UTC before being compared with
                // lastExecution, which is UTC.
                if (targetDays.Contains(candidate.DayOfWeek) && candidate.ToUniversalTime() > lastExecution)
                    return candidate.ToUniversalTime();
                candidate = candidate.AddDays(1);
            }

            // Thrown if none of the eight candidates is a target day after lastExecution.
            throw new Exception($"Could not calculate next execution for day specifier '{dayOrGroup}'.");
        }

        /// <summary>
        /// Parses the one-time format after removing quotes; ParseExact throws FormatException on
        /// other text. With AssumeUniversal and no AdjustToUniversal, .NET returns the instant
        /// converted to local time with Kind Local.
        /// </summary>
        private static DateTime ParseSpecificTimestamp(string condition)
        {
            return DateTime.ParseExact(condition.Trim('"'), "dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        }

        /// <summary>
        /// DateTimeOffset uses the DateTime's Kind: Utc gives a zero offset, while Local or
        /// Unspecified uses the host's local offset. Callers here pass UTC values, and sub-second
        /// parts are dropped.
        /// </summary>
        public static long ToUnixTimestamp(this DateTime dateTime)
        {
            return new DateTimeOffset(dateTime).ToUnixTimeSeconds();
        }

        /// <summary>
        /// ON CHANGE actions (TOPIC_PUBLISH_CHANGED) are skipped when <paramref name="changed"/> is
        /// false, that is when the payload equals the topic's previous one.
        /// </summary>
        public static async Task DispatchTopicEvent(string topic, Dictionary<string, string> snapshot, bool changed = true)
        {
            // Matching actions from the exact and wildcard paths are collected and awaited
            // together at the end.
            var tasks = new List<Task>();
            var executedActions = new HashSet<string>(); // Track executed actions to prevent double calls

            // O(1) exact-topic path — no regex allocation per message
            if (exactTopicEventActions.TryGetValue(topic, out var exactActions))
            {
                foreach (var action in exactActions)
                {
                    // The signature combines name and trigger, so an action registered on an exact
                    // topic and on a matching wildcard, or registered twice, runs once per
                    // message; two different actions sharing a name and trigger are also treated
                    // as one.
                    string actionSignature = $"{action.Name}_{action.Trigger}";
                    // When the payload has not changed, ON CHANGE actions are skipped before the
                    // duplicate check, so they record no signature.
                    if (!changed && action.Trigger == triggerType.TOPIC_PUBLISH_CHANGED)
                        continue;
                    if (!executedActions.Contains(actionSignature))
                    {
                        executedActions.Add(actionSignature);
                        var guid = Diagnostic.GenerateEventTrace(action.Name);
                        // Route query triggers are delegated with the topic's current payload from
                        // the snapshot, or "" when the snapshot has no entry for that topic.
                        if (action.Trigger == TalroTix.LOT.triggerType.ROUTE_QUERY_TRIGGER && action.RouteMetadata != null)
                        {
                            var routeName = action.RouteMetadata.RouteName;
                            var eventName = action.RouteMetadata.EventName;
                            snapshot.TryGetValue(topic, out var eventValue);
                            tasks.Add(Routes.RouteEventController.ExecuteTopicTriggeredEvent(routeName, eventName, topic, eventValue ?? ""));
                        }
                        else
                        {
                            // The triggered topic passed on is the actual incoming topic.
                            tasks.Add(ExecuteAndTraceAction(action, snapshot, topic, guid));
                        }
                    }
                }
            }

            // Wildcard topic path — compiled regex evaluation required (less common)
            List<(Regex pattern, ConcurrentBag<ActionNode> actions)> wildcardSnapshot;
            // The list is copied under the lock and matched outside it, so the regex work does not
            // hold up registrations.
            lock (_wildcardLock) { wildcardSnapshot = wildcardTopicEventActions.ToList(); }
            foreach (var (pattern, actions) in wildcardSnapshot)
            {
                // A topic can match several patterns; the signature set stops an action from
                // running once per matching pattern.
                if (pattern.IsMatch(topic))
                {
                    foreach (var action in actions)
                    {
                        string actionSignature = $"{action.Name}_{action.Trigger}";
                        if (!changed && action.Trigger == triggerType.TOPIC_PUBLISH_CHANGED)
                            continue;
                        if (!executedActions.Contains(actionSignature))
                        {
                            executedActions.Add(actionSignature);
                            var guid = Diagnostic.GenerateEventTrace(action.Name);
                            if (action.Trigger == TalroTix.LOT.triggerType.ROUTE_QUERY_TRIGGER && action.RouteMetadata != null)
                            {
                                var routeName = action.RouteMetadata.RouteName;
                                var eventName = action.RouteMetadata.EventName;
                                snapshot.TryGetValue(topic, out var eventValue);
                                tasks.Add(Routes.RouteEventController.ExecuteTopicTriggeredEvent(routeName, eventName, topic, eventValue ?? ""));
                            }
                            else
                            {
                                // The incoming topic is passed on, while ExecuteAction supplies
                                // the registered pattern from action.Topic as the schema.
                                tasks.Add(ExecuteAndTraceAction(action, snapshot, topic, guid));
                            }
                        }
                    }
                }
            }

            // Completes once every started action and route task has finished.
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// The finally block ends the trace even when ExecuteAction throws or returns early.
        /// </summary>
        private static async Task ExecuteAndTraceAction(ActionNode action, Dictionary<string, string> snapshot, string triggeredTopic, Guid guid)
        {
            try
            {
                await ExecuteAction(action, snapshot, triggeredTopic, guid);
            }
            finally
            {
                Diagnostic.EndEventTrace(guid);
            }
        }

        /// <summary>
        /// Looks up the compiled script by action name, builds LOTGlobals according to the trigger
        /// type and runs the script. Every exception is caught and logged, so the returned task
        /// does not fault and the dispatchers' WhenAll never sees action errors.
        /// </summary>
        private static async Task ExecuteAction(ActionNode action, Dictionary<string, string> snapshot, string TriggeredTopicSchema, Guid guid)
        {
            // Execute the action script
            try
            {
                // Get from compiled scripts, not original Script field
                if (!ActionHandler.CompiledActionScripts.TryGetValue(action.Name, out var compiledScript))
                {
                    // The action is logged as a warning and skipped without throwing.
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, $"ExecuteAction", $"Action script '{action.Name}' not found in compiled scripts. It may have been removed.", "ActionName: {ActionName}", action.Name);
                    return;
                }
                LOTGlobals globals;
                switch (action.Trigger)
                {
                    case triggerType.TOPIC_PUBLISH:
                    case triggerType.TOPIC_PUBLISH_CHANGED:
                        // For topic triggers, TriggeredTopic is the actual message topic and
                        // TriggeredTopicSchema is the registered pattern; registered
                        // "plant/+/temp" with a message on "plant/a/temp" gives TriggeredTopic
                        // "plant/a/temp" and schema "plant/+/temp".
                        globals = new LOTGlobals("ActionScript",
                            snapshot,
                            null,
                            action.Topic);
                        globals.Guid = guid;
                        globals.TriggeredTopic = TriggeredTopicSchema;
                        globals.TriggeredTopicSchema = action.Topic;
                        break;
                    case triggerType.CYCLIC:
                        globals = new LOTGlobals("ActionScript",
                           snapshot,
                           null,
                           null);
                        globals.Guid = guid;
                        break;
                    // LOTGlobals for the following types are considered similair to the one in CYCLIC
                    case triggerType.CALLED:
                        globals = new LOTGlobals("ActionScript",
                        snapshot,
                        null,
                        null);
                        // TopicSnapshot is assigned again after the switch for every branch, so
                        // this assignment repeats that one.
                        globals.TopicSnapshot = snapshot;
                        globals.Guid = guid;
                        break;
                    case triggerType.DATE_TIME:
                        globals = new LOTGlobals("ActionScript",
                        snapshot,
                        null,
                        null);
                        globals.Guid = guid;
                        break;
                    // ROUTE trigger types are handled by RouteEventController in DispatchTimeEvents —
                    // they should never reach this switch. Guard defensively.
                    case triggerType.ROUTE_TIME_TRIGGER:
                    case triggerType.ROUTE_QUERY_TRIGGER:
                        // Returns without running a script; ExecuteAndTraceAction still ends the
                        // trace.
                        return;
                    default:
                        // Other trigger types throw here; the catch below logs it, so no script
                        // runs.
                        throw new Exception("Unsupported event type for action: " + action.Name);
                }
                globals.TopicSnapshot = snapshot;
                // Runs synchronously on the calling thread, since no await follows in this method.
                compiledScript.RunModelOrAction(globals, false);
            }
            catch (Exception ex)
            {
                // Logs the failure instead of rethrowing, so one failing action does not stop the
                // others dispatched with it.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, $"ExecuteAction", $"Failed to execute action: {action.Name}. Error: {ex.Message}", "Error: {ex.Message}", ex.Message);
            }
        }
    }
}
