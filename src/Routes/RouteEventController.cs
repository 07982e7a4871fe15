/*
 * Keeps track of event-driven routes and their database events, enforces the tier's action quota
 * when registering them, and dispatches time- and topic-triggered executions back to the owning
 * route. Routes are stored by name in one map, and their events under a "route.event" key in
 * either the scheduled or the topic map. Each Execute method runs an event only when both the
 * route and its event entry are present, so RegisterRoute and one of the Register...TriggeredRoute
 * calls must both have happened. Each registration also adds an ActionNode to
 * ActionHandler.Actions and hands it to EventController, and those nodes are what count against
 * TierLimits.ActionLimit. UnregisterRoute clears all three layers by route name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TalroTix.Actions;
using TalroTix.Commands;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;

namespace TalroTix.Routes;

public static class RouteEventController
{
    /// <summary>
    /// Route implementations keyed by plain route name; RegisterRoute overwrites any existing
    /// entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IEventBasedRoute> _routeEvents =
        new();

    /// <summary>
    /// Time-triggered events keyed by "routeName.eventName", for example "Tank.Fill".
    /// </summary>
    private static readonly ConcurrentDictionary<string, DatabaseEvent> _scheduledEvents =
        new();

    /// <summary>
    /// Topic-triggered events, keyed the same way as the scheduled map.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DatabaseEvent> _topicTriggeredEvents = new();

    /// <summary>
    /// Checks if adding new route events would exceed the action limit
    /// </summary>
    public static bool CanAddRouteEvents(int requiredSlots = 1)
    {
        // A null action list counts as zero actions. With a limit of 10 and 9 existing actions,
        // one requested slot gives 10 <= 10 and is allowed, while two slots gives 11 and is
        // refused.
        int currentActions = Actions.ActionHandler.Actions?.Count ?? 0;
        return currentActions + requiredSlots <= TierLimits.ActionLimit;
    }

    /// <summary>
    /// Gets the remaining available action slots
    /// </summary>
    public static int GetRemainingActionSlots()
    {
        int currentActions = Actions.ActionHandler.Actions?.Count ?? 0;
        // Clamped at zero, so 12 actions against a limit of 10 reports 0 rather than -2.
        return Math.Max(0, TierLimits.ActionLimit - currentActions);
    }

    /// <summary>
    /// Gets a summary report of action usage by event type
    /// </summary>
    public static CommandResult GetActionUsageReport()
    {
        var result = new CommandResult();

        try
        {
            int totalActions = Actions.ActionHandler.Actions?.Count ?? 0;
            // Regular actions are whatever is left after subtracting the nodes flagged as route
            // events.
            int routeEventActions = Actions.ActionHandler.Actions?.Count(a => a.IsRouteEvent) ?? 0;
            int regularActions = totalActions - routeEventActions;
            int limit = TierLimits.ActionLimit;
            int remaining = GetRemainingActionSlots();

            var report = new System.Text.StringBuilder();
            report.AppendLine("Action Usage Report");
            report.AppendLine("==================");
            report.AppendLine($"Total Actions: {totalActions}/{limit}");
            report.AppendLine($"  - Regular Actions: {regularActions}");
            report.AppendLine($"  - Route Events: {routeEventActions}");
            report.AppendLine($"Remaining Slots: {remaining}");
            // Percentage of the limit in use, with one decimal place; for example, 7 actions
            // against a limit of 10 prints 70.0%.
            report.AppendLine($"Usage Percentage: {((double)totalActions / limit * 100):F1}%");

            if (routeEventActions > 0)
            {
                report.AppendLine();
                report.AppendLine("Route Events Breakdown:");
                // Route-event nodes are grouped by their route name. Nodes without metadata fall
                // into a single "Unknown" group, and the groups are printed in key order.
                var routeEvents = Actions.ActionHandler.Actions?.Where(a => a.IsRouteEvent).GroupBy(a => a.RouteMetadata?.RouteName ?? "Unknown");
                if (routeEvents != null)
                {
                    foreach (var group in routeEvents.OrderBy(g => g.Key))
                    {
                        report.AppendLine($"  - {group.Key}: {group.Count()} events");
                    }
                }
            }

            // Zero remaining slots gives the hard warning. One or two remaining slots gives the
            // softer warning, and three or more adds nothing.
            if (remaining == 0)
            {
                report.AppendLine();
                report.AppendLine("⚠️  WARNING: Action limit reached! No more actions can be added.");
                report.AppendLine("   Please contact Calrorel to upgrade your license: https://vendor.example/contact");
            }
            else if (remaining <= 2)
            {
                report.AppendLine();
                report.AppendLine("⚠️  WARNING: Action limit nearly reached! Only a few slots remaining.");
            }

            result.Success = true;
            result.Message = report.ToString();
        }
        catch (Exception ex)
        {
            // Failures are reported through the result instead of being thrown; the full exception
            // text goes into Errors.
            result.Success = false;
            result.Message = $"Error generating action usage report: {ex.Message}";
            result.Errors.Add(ex.ToString());
        }

        return result;
    }

    public static void RegisterTimeTriggeredRoute(
        string routeName,
        string eventName,
        DatabaseEvent dbEvent
    )
    {
        // Check action limit before registering
        if (!CanAddRouteEvents())
        {
            // Recounted only for the log message; nothing has been stored at this point.
            int currentActions = Actions.ActionHandler.Actions?.Count ?? 0;
            // Wait blocks until the log entry is written, so it is recorded before the exception
            // below leaves the method.
            Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                nameof(RouteEventController),
                nameof(RegisterTimeTriggeredRoute),
                $"Cannot register route event '{eventName}' for route '{routeName}': " +
                $"Action limit of {TierLimits.ActionLimit} has been reached. " +
                $"Current actions: {currentActions}. " +
                "Please contact Calrorel: <a href=\"https://vendor.example/contact\">vendor.example</a>"
            ).Wait();

            // The quota is checked before anything is stored, so a refused registration leaves
            // both maps and Actions unchanged.
            throw new InvalidOperationException(
                $"Action limit exceeded. Cannot register route event '{eventName}' for route '{routeName}'."
            );
        }

        string key = $"{routeName}.{eventName}";
        // Indexer assignment replaces any event already stored under the same key.
        _scheduledEvents[key] = dbEvent;

        // Create an ActionNode for this event with DependentTopic if applicable
        var actionNode = new ActionNode
        {
            Name = $"Route_{routeName}_{eventName}",
            Trigger = triggerType.ROUTE_TIME_TRIGGER,
            TriggerCondition = dbEvent.Schedule,
            Topic = dbEvent.SourceTopic,
            IsRouteEvent = true,
            RouteMetadata = new RouteEventMetadata { RouteName = routeName, EventName = eventName, RouteType = "TimeTriggered" },
            Body = new List<ASTNode>()
        };

        // Add dependent topic so EventCache knows to watch this topic for time triggers
        if (!string.IsNullOrEmpty(dbEvent.SourceTopic))
        {
            // Set only when a source topic exists; otherwise DependentTopics keeps the ActionNode
            // default.
            actionNode.DependentTopics = new List<DependentTopic>
            {
                new DependentTopic(dbEvent.SourceTopic, true)
            };
        }

        // From here the node counts toward the action quota used by CanAddRouteEvents.
        ActionHandler.Actions.Add(actionNode);
        // The node is handed to EventController together with the event's schedule.
        EventController.RegisterTimeEvent(dbEvent.Schedule, actionNode);
    }

    public static void RegisterTopicTriggeredRoute(
        string routeName,
        string eventName,
        DatabaseEvent dbEvent
    )
    {
        // Check action limit before registering
        if (!CanAddRouteEvents())
        {
            // Same quota guard as the time-triggered path: log, then throw before anything is
            // stored.
            int currentActions = Actions.ActionHandler.Actions?.Count ?? 0;
            Logger.LogEventAsync(
                Logger.Level.Error,
                Logger.Outcome.Fail,
                nameof(RouteEventController),
                nameof(RegisterTopicTriggeredRoute),
                $"Cannot register route event '{eventName}' for route '{routeName}': " +
                $"Action limit of {TierLimits.ActionLimit} has been reached. " +
                $"Current actions: {currentActions}. " +
                "Please contact Calrorel: <a href=\"https://vendor.example/contact\">vendor.example</a>"
            ).Wait();

            throw new InvalidOperationException(
                $"Action limit exceeded. Cannot register route event '{eventName}' for route '{routeName}'."
            );
        }

        string key = $"{routeName}.{eventName}";

        // Check if already registered
        if (_topicTriggeredEvents.ContainsKey(key))
        {
            // A key already in the topic map is skipped with a warning and no exception. The quota
            // check above has already run even for this duplicate case.
            Logger.LogEventAsync(
                Logger.Level.Warning,
                Logger.Outcome.Fail,
                nameof(RouteEventController),
                nameof(RegisterTopicTriggeredRoute),
                $"Topic-triggered event '{eventName}' for route '{routeName}' is already registered. Skipping duplicate registration."
            ).Wait();
            return;
        }

        // Debug logging for registration tracking
        Logger.LogEventAsync(
            Logger.Level.Information,
            Logger.Outcome.Success,
            nameof(RouteEventController),
            nameof(RegisterTopicTriggeredRoute),
            $"Registering topic-triggered event '{eventName}' for route '{routeName}' on topic '{dbEvent.SourceTopic}'"
        ).Wait();

        Logger.LogEventAsync(
            Logger.Level.Information,
            Logger.Outcome.Success,
            nameof(RouteEventController),
            nameof(RegisterTopicTriggeredRoute),
            $"Before registration - Total routes: {_routeEvents.Count}, Total topic events: {_topicTriggeredEvents.Count}"
        ).Wait();

        // The event is stored before the node checks below, so the Execute methods can find it
        // even when the duplicate-node guard returns early.
        _topicTriggeredEvents[key] = dbEvent;

        // Create an ActionNode for the route event
        var actionNode = new ActionNode
        {
            Name = $"Route_{routeName}_{eventName}",
            Trigger = triggerType.ROUTE_QUERY_TRIGGER,
            Topic = dbEvent.SourceTopic,
            IsRouteEvent = true,
            RouteMetadata = new RouteEventMetadata { RouteName = routeName, EventName = eventName, RouteType = "QueryTriggered" },
            Body = new List<ASTNode>()
        };

        // Add dependent topic to the action node
        if (!string.IsNullOrEmpty(dbEvent.SourceTopic))
        {
            actionNode.DependentTopics = new List<DependentTopic>
            {
                new DependentTopic(dbEvent.SourceTopic, true)
            };
        }

        // Check if already registered to prevent duplicates
        var existingAction = Actions.ActionHandler.Actions.FirstOrDefault(a =>
            a.IsRouteEvent &&
            a.RouteMetadata?.RouteName == routeName &&
            a.RouteMetadata?.EventName == eventName);

        // Looks for any route-event node with the same route and event names, including one
        // created by the time-triggered path. If one exists, no second node is added or registered
        // for dispatch.
        if (existingAction != null)
        {
            Logger.LogEventAsync(
                Logger.Level.Warning,
                Logger.Outcome.Fail,
                nameof(RouteEventController),
                nameof(RegisterTopicTriggeredRoute),
                $"ActionNode for route '{routeName}' event '{eventName}' already exists. Skipping duplicate ActionNode creation."
            ).Wait();
            return;
        }

        // Added to Actions before being registered for its source topic on the next step.
        Actions.ActionHandler.Actions.Add(actionNode);

        // Register the topic event
        EventController.RegisterTopicEvent(dbEvent.SourceTopic, actionNode);

        Logger.LogEventAsync(
            Logger.Level.Information,
            Logger.Outcome.Success,
            nameof(RouteEventController),
            nameof(RegisterTopicTriggeredRoute),
            $"Successfully registered topic-triggered event '{eventName}' for route '{routeName}'. Key: '{key}', Topic: '{dbEvent.SourceTopic}'"
        ).Wait();

        Logger.LogEventAsync(
            Logger.Level.Information,
            Logger.Outcome.Success,
            nameof(RouteEventController),
            nameof(RegisterTopicTriggeredRoute),
            $"After registration - Total routes: {_routeEvents.Count}, Total topic events: {_topicTriggeredEvents.Count}"
        ).Wait();
    }

    public static void RegisterRoute(string routeName, IEventBasedRoute route)
    {
        // Overwrites any route already registered under this name; the event maps are left
        // untouched.
        _routeEvents[routeName] = route;
    }

    /// <summary>
    /// Removes the route, its entries in both event maps, and every route-event action node
    /// carrying this route name, from Actions (freeing those quota slots) and from the topic and
    /// time dispatch.
    /// </summary>
    public static void UnregisterRoute(string routeName)
    {
        // Remove all events for this route
        _routeEvents.TryRemove(routeName, out _);

        // Remove scheduled and topic-triggered events
        var eventsToRemove = new List<string>();
        foreach (var kvp in _scheduledEvents)
        {
            // The trailing dot makes route "Pump" match "Pump.Start" but not "Pumps.Start".
            if (kvp.Key.StartsWith($"{routeName}."))
            {
                eventsToRemove.Add(kvp.Key);
            }
        }

        foreach (var kvp in _topicTriggeredEvents)
        {
            if (kvp.Key.StartsWith($"{routeName}."))
            {
                eventsToRemove.Add(kvp.Key);
            }
        }

        // Every collected key is removed from both maps; TryRemove on an absent key simply returns
        // false.
        foreach (var key in eventsToRemove)
        {
            _scheduledEvents.TryRemove(key, out _);
            _topicTriggeredEvents.TryRemove(key, out _);
        }

        // Remove action nodes registered from route events
        var actionsToRemove = new List<ActionNode>();
        // Matching nodes are collected first and removed in a second pass, not during this
        // enumeration of Actions.
        foreach (var actionNode in Actions.ActionHandler.Actions)
        {
            if (actionNode.IsRouteEvent && actionNode.RouteMetadata?.RouteName == routeName) // Mark these for removal
            {
                actionsToRemove.Add(actionNode);
            }
        }
        foreach (var actionNode in actionsToRemove)
        {
            Actions.ActionHandler.Actions.Remove(actionNode);
            // Dispatch is removed by node name, which has the form "Route_{route}_{event}".
            EventController.UnregisterAction(actionNode.Name);
        }
    }

    public static async Task ExecuteTimeTriggeredEvent(string routeName, string eventName)
    {
        string key = $"{routeName}.{eventName}";
        // If either the route or the scheduled entry is missing, the method returns without doing
        // anything and without logging.
        if (
            _routeEvents.TryGetValue(routeName, out IEventBasedRoute? route)
            && _scheduledEvents.TryGetValue(key, out DatabaseEvent? dbEvent)
        )
        {
            try
            {
                // Time-triggered runs pass no parameters, unlike the topic and manual paths.
                await route.ExecuteEventAsync(eventName);
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the scheduler calling this never sees an
                // exception.
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    nameof(RouteEventController),
                    nameof(ExecuteTimeTriggeredEvent),
                    $"Failed to execute time-triggered event '{eventName}' for route '{routeName}': {ex.Message}"
                );
            }
        }
    }

    public static async Task ExecuteTopicTriggeredEvent(
        string routeName,
        string eventName,
        string topic,
        string payload
    )
    {
        string key = $"{routeName}.{eventName}";
        if (
            _routeEvents.TryGetValue(routeName, out IEventBasedRoute? route)
            && _topicTriggeredEvents.TryGetValue(key, out DatabaseEvent? dbEvent)
        )
        {
            try
            {
                // Create parameters from the topic and payload
                var parameters = Routes.Base.ParameterReplacer.CreateStandardParameters(
                    payload,
                    topic
                );

                await route.ExecuteEventAsync(eventName, parameters);

                // Also execute the mapping if destination topic is specified
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    // Runs only when the route's event completed without throwing and a
                    // destination is configured. It takes the stored source and destination
                    // patterns together with the actual incoming topic.
                    Routes.Base.TopicMapper.MapTopicWithMultipleWildcards(
                        dbEvent.SourceTopic,
                        dbEvent.DestinationTopic,
                        topic
                    );
                }
            }
            catch (Exception ex)
            {
                // Failures in either the event or the mapping end up here and are logged, not
                // rethrown.
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    nameof(RouteEventController),
                    nameof(ExecuteTopicTriggeredEvent),
                    $"Failed to execute topic-triggered event '{eventName}' for route '{routeName}' on topic '{topic}': {ex.Message}"
                );
            }
        }
        else
        {
            // Unlike the time-triggered path, a missing route or topic entry is logged as a
            // warning.
            await Logger.LogEventAsync(
                Logger.Level.Warning,
                Logger.Outcome.Fail,
                nameof(RouteEventController),
                nameof(ExecuteTopicTriggeredEvent),
                $"Route '{routeName}' or event '{eventName}' not found for topic '{topic}'"
            );
        }
    }

    public static Dictionary<string, IEventBasedRoute> GetRegisteredRoutes()
    {
        // Returns a new dictionary holding the entries present at the time of the call, so callers
        // cannot change the internal map through it.
        return new Dictionary<string, IEventBasedRoute>(_routeEvents);
    }

    public static Dictionary<string, DatabaseEvent> GetScheduledEvents()
    {
        return new Dictionary<string, DatabaseEvent>(_scheduledEvents);
    }

    public static Dictionary<string, DatabaseEvent> GetTopicTriggeredEvents()
    {
        return new Dictionary<string, DatabaseEvent>(_topicTriggeredEvents);
    }

    public static void ExecuteEvent(string routeName, string eventName, Dictionary<string, object> parameters)
    {
        string key = $"{routeName}.{eventName}";
        if (_routeEvents.TryGetValue(routeName, out var route))
        {
            // A manual run is allowed when the key exists in either event map.
            if (_topicTriggeredEvents.TryGetValue(key, out _) || _scheduledEvents.TryGetValue(key, out _))
            {
                // fire and forget
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The caller's parameters are passed through unchanged.
                        await route.ExecuteEventAsync(eventName, parameters);
                    }
                    catch (Exception ex)
                    {
                        Station.Logger.LogEventAsync(
                            Station.Logger.Level.Error,
                            Station.Logger.Outcome.Fail,
                            nameof(RouteEventController),
                            nameof(ExecuteEvent),
                            $"Event '{eventName}' failed on route '{routeName}': {ex.Message}");
                    }
                });
                // Returns as soon as the task is queued. The event runs on the thread pool, and
                // its errors are logged inside the task, never reaching the caller.
                return;
            }
        }

        // Reached when the route is unknown or the key is in neither event map.
        Station.Logger.LogEventAsync(
            Station.Logger.Level.Warning,
            Station.Logger.Outcome.Fail,
            nameof(RouteEventController),
            nameof(ExecuteEvent),
            $"Route '{routeName}' or event '{eventName}' not found (key='{key}').");
    }
}
