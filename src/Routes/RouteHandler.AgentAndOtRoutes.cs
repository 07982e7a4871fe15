/*
 * Builds, registers and starts route objects for an agent route and for four industrial-protocol
 * clients (Modbus, Siemens S7, EtherNet/IP, OPC UA) from parsed route definitions. Each
 * initializer parses its config from the RouteProvider, constructs the client and registers it
 * with RouteEventController, the shared _triggerableRoutes and _storableRoutes collections and the
 * monitored-route registry. It then turns each mapping into either a TAG group with a scheduled
 * event, a legacy continuous poll, or an MQTT topic-triggered event, and only after that calls
 * StartAsync. Every async logging and start call is blocked on with Wait(). Only the Modbus path
 * validates mappings through ValidateOTMappingUsesTagSystem and rethrows failures; the other
 * initializers log errors and return.
 */
using System;
using System.Collections.Generic;
using TalroTix.LOT;
using TalroTix.Routes.AI;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Routes.OT;
using TalroTix.Services;
using TalroTix.Station;
using MQTTnet;
using MQTTnet.Server;

namespace TalroTix.Routes;

public static partial class RouteHandler
{
    /// <summary>
    /// Creates the AgentRoute and registers it under route.Name. Every mapping becomes a Triggered
    /// event, and a wildcard session event is added when an interaction topic is configured; the
    /// route is started last. Any exception is logged and swallowed, so the caller carries on
    /// without this route.
    /// </summary>
    private static void InitializeAgentRoute(RouteProvider route)
    {
        try
        {
            // The config is parsed before anything is registered, so a parse failure leaves no
            // trace of this route in the registries.
            var agentConfig = AgentRoute.GetAgentConfig(route);
            var agentRoute = new AgentRoute(agentConfig, route.Name);

            // The same instance is stored under route.Name in the event controller, both route
            // collections and the monitor, so all of them refer to one object.
            RouteEventController.RegisterRoute(route.Name, agentRoute);
            _triggerableRoutes[route.Name] = agentRoute;
            _storableRoutes[route.Name] = agentRoute;

            RegisterMonitoredRoute(route.Name, agentRoute);

            // Register each mapping as a triggered event
            foreach (var mapping in route.Mappings)
            {
                // Each mapping becomes a Triggered event whatever its settings. Query falls back
                // to "{}", and the topics stay null when absent. Parameters is a new dictionary
                // filled with the mapping's settings, so adding or removing entries on the event
                // leaves mapping.Settings unchanged.
                var mappingEvent = new DatabaseEvent
                {
                    Name = mapping.Name,
                    Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                    SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                    DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                    Type = EventType.Triggered,
                    Parameters = new Dictionary<string, string>(mapping.Settings)
                };
                // The event is attached to the route even when it has no SOURCE_TOPIC; only the
                // topic registration below depends on that setting.
                agentRoute.AddEvent(mappingEvent);

                // If mapping has SOURCE_TOPIC, register it for MQTT triggering
                if (!string.IsNullOrEmpty(mappingEvent.SourceTopic))
                {
                    // Links the mapping's SourceTopic to this route and mapping name, so a message
                    // on that topic triggers the event.
                    RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, mappingEvent);
                }
            }

            // Register wildcard listener for session-based multi-client support
            if (!string.IsNullOrEmpty(agentConfig.InteractionTopic))
            {
                // "+" is the MQTT single-level wildcard. For example, InteractionTopic
                // "agents/helper" gives "agents/helper/+/ask", which matches
                // "agents/helper/s42/ask" but not "agents/helper/s42/x/ask". This gives one
                // listener for every session segment.
                var wildcardSubmitTopic = agentConfig.InteractionTopic + "/+/ask";
                // The fixed name "_session_ask" is used both for the route event and for the
                // controller registration. This event has no Query and no DestinationTopic, and
                // its Parameters start empty.
                var wildcardEvent = new DatabaseEvent
                {
                    Name = "_session_ask",
                    SourceTopic = wildcardSubmitTopic,
                    Type = EventType.Triggered,
                    Parameters = new Dictionary<string, string>()
                };
                // The event is added to the route before the topic is registered, in the same
                // order used for regular mappings above.
                agentRoute.AddEvent(wildcardEvent);
                RouteEventController.RegisterTopicTriggeredRoute(route.Name, "_session_ask", wildcardEvent);
                Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                    "AGENT Route", "Startup",
                    $"Registered session-based wildcard topic '{wildcardSubmitTopic}' for agent '{route.Name}'").Wait();
            }

            // The route is started only after all events are added. A failure from Wait() surfaces
            // as an AggregateException, which the catch below logs.
            agentRoute.StartAsync().Wait();
            // The success log reports the model and the count of MCP routes from the parsed
            // config.
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "AGENT Route", "Startup", $"AGENT route '{route.Name}' initialized successfully with model '{agentConfig.Model}' and {agentConfig.McpRoutes.Count} MCP routes.").Wait();
        }
        catch (Exception ex)
        {
            // Only the exception message is logged. It is not rethrown, unlike the Modbus
            // initializer.
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                "AGENT Route", "Error initializing " + route.Name, ex.Message).Wait();
        }
    }

    /// <summary>
    /// Validates that OT route MAPPINGs use the TAG system instead of MAPPING + QUERY.
    /// Throws InvalidOperationException if invalid mapping is detected.
    /// </summary>
    private static void ValidateOTMappingUsesTagSystem(LOT.RouteMapping mapping, string routeName, string protocolName)
    {
        // Check for MAPPING + QUERY pattern (invalid)
        if (mapping.Settings.ContainsKey("EVERY") &&
            mapping.Settings.ContainsKey("QUERY"))
        {
            // First rule: a mapping that has both EVERY and QUERY is rejected even if it also
            // defines tags.
            var error = $"{protocolName} Route '{routeName}': MAPPING '{mapping.Name}' uses unsupported syntax. " +
                       "MAPPING + QUERY pattern is not allowed for continuous polling. " +
                       "MAPPINGs must use the TAG system (ADD TAG ...) to maintain consistency across all OT protocols. " +
                       "QUERY mode is ONLY supported for EVENTs (on-demand operations). " +
                       "Example: ADD MAPPING MyMapping WITH EVERY 1 SECONDS ADD TAG MyTag WITH ADDRESS \"100\" WITH ADDRESS_TYPE \"HOLDING_REGISTER\" WITH DATA_TYPE \"INT16\" WITH SOURCE_TOPIC \"data/topic\" " +
                       "See documentation: docs/routes/ot/MODBUS_SYNTAX_RULES.md or docs/routes/ot/README.md";

            // The error is logged here before throwing. InitializeModbusRoute catches it, logs the
            // message again and rethrows.
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                $"{protocolName} Route", "Validation Error - MAPPING + QUERY Not Allowed", error).Wait();

            // Throwing stops the mapping loop in the caller, so mappings after the bad one are
            // never registered.
            throw new InvalidOperationException(error);
        }

        // Check for MAPPING with EVERY but no TAGs (also invalid)
        if (mapping.Settings.ContainsKey("EVERY"))
        {
            // EVERY schedule with no tags = likely wrong syntax
            if (mapping.Tags == null || mapping.Tags.Count == 0)
            {
                // Second rule: EVERY with a null or empty Tags list is rejected. A mapping without
                // EVERY passes both checks, e.g. QUERY plus SOURCE_TOPIC, as does tags without
                // EVERY.
                var error = $"{protocolName} Route '{routeName}': MAPPING '{mapping.Name}' has EVERY clause but no TAGs defined. " +
                           "Continuous polling MAPPINGs must define at least one TAG using 'ADD TAG' syntax. " +
                           "Example: ADD MAPPING MyMapping WITH EVERY 1 SECONDS ADD TAG MyTag WITH ADDRESS \"100\" WITH ADDRESS_TYPE \"HOLDING_REGISTER\" WITH DATA_TYPE \"INT16\" WITH SOURCE_TOPIC \"data/topic\" " +
                           "See documentation: docs/routes/ot/TAG_SYSTEM_GUIDE.md";

                // The log title differs from the first rule so the two failures can be told apart
                // in the log.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    $"{protocolName} Route", "Validation Error - Missing TAGs", error).Wait();

                // The same exception type is used for both rules, so callers cannot tell them
                // apart by type.
                throw new InvalidOperationException(error);
            }
        }
    }

    /// <summary>
    /// Uses the same registration pattern as the other OT routes, but each mapping is validated
    /// first and any failure is rethrown. Because EVERY without tags is rejected, Modbus has no
    /// legacy continuous-polling branch. Mappings become either TAG groups or topic-triggered query
    /// events.
    /// </summary>
    private static void InitializeModbusRoute(RouteProvider route)
    {
        try
        {
            // Connection details come from the route definition. The ConnectionType read from here
            // appears in the final success log.
            var modbusConfig = ModbusClient.GetModbusConfig(route);
            var modbusRoute = new ModbusClient(modbusConfig, route.Name);

            // The route is registered before the mappings are processed. A later validation
            // failure throws after this point.
            RouteEventController.RegisterRoute(route.Name, modbusRoute);
            _triggerableRoutes[route.Name] = modbusRoute;
            _storableRoutes[route.Name] = modbusRoute;
            RegisterMonitoredRoute(route.Name, modbusRoute);

            // Register mappings as events
            foreach (var mapping in route.Mappings)
            {
                // Validate mapping syntax before adding
                ValidateOTMappingUsesTagSystem(mapping, route.Name, "MODBUS");

                // The TAG branch is taken only when at least one tag is defined.
                if (mapping.Tags != null && mapping.Tags.Count > 0)
                {
                    // Apply route-level SOURCE_TOPIC as default for tags without explicit SOURCE_TOPIC
                    var routeSourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                    if (!string.IsNullOrEmpty(routeSourceTopic))
                    {
                        foreach (var tag in mapping.Tags)
                        {
                            if (string.IsNullOrEmpty(tag.SourceTopic))
                            {
                                // For example, SOURCE_TOPIC "plant/line1" and tag "Temp" give
                                // "plant/line1/Temp". Tags with their own topic keep it. This
                                // changes the tag objects themselves before they are handed to the
                                // client.
                                tag.SourceTopic = routeSourceTopic + "/" + tag.Name;
                            }
                        }
                    }

                    // Map generic mapping to tags
                    modbusRoute.AddTagsToMapping(mapping.Name, mapping.Tags);

                    // If the mapping has a scheduled interval, create a scheduled event with the TAG-based mapping
                    if (mapping.Settings.ContainsKey("EVERY"))
                    {
                        // The parsed interval is used only in the log line; the event keeps the
                        // raw EVERY text in Schedule. The log labels 100 ms or less "FAST" and
                        // anything above "TIMER", e.g. 100 is FAST and 101 is TIMER. A parse
                        // failure throws and is rethrown below.
                        var intervalMs = ModbusClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);

                        // The event shares mapping.Name with the tag group added above. Its empty
                        // topics mean it is not registered with the controller and is driven by
                        // its schedule.
                        var scheduledEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Type = EventType.Scheduled,
                            Schedule = mapping.Settings["EVERY"],
                            Query = "", // Not used for TAG-based mappings
                            SourceTopic = "",
                            DestinationTopic = ""
                        };

                        // The scheduled event is added to the client, which is started only after
                        // the loop.
                        modbusRoute.AddEvent(scheduledEvent);
                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                            "MODBUS Route", "InitializeModbusRoute",
                            $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {intervalMs}ms (mode: {(intervalMs <= 100 ? "FAST" : "TIMER")})").Wait();
                    }
                }
                else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                {
                    // Legacy reactive mapping
                    var mEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                        Type = EventType.Triggered,
                        Parameters = new Dictionary<string, string>(mapping.Settings)
                    };
                    // This branch is reached only when there are no tags and no EVERY, since
                    // validation throws for EVERY without tags. It needs both QUERY and
                    // SOURCE_TOPIC. A mapping lacking either is skipped without any log.
                    modbusRoute.AddEvent(mEvent);
                    // Registers the triggered event under the route and mapping names so messages
                    // on its SourceTopic reach it.
                    RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, mEvent);
                }
            }

            // The client starts after every tag group and event is in place.
            modbusRoute.StartAsync().Wait();
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "MODBUS Route", "Startup", $"MODBUS route '{route.Name}' initialized successfully via {modbusConfig.ConnectionType}.").Wait();
        }
        catch (Exception ex)
        {
            // The log records the route name and the exception message before the rethrow below.
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                "MODBUS Route", "Error initializing " + route.Name, ex.Message).Wait();
            // A bare throw keeps the original stack trace for the caller.
            throw; // Re-throw to prevent route loading with broken configuration
        }
    }

    /// <summary>
    /// Follows the Modbus flow without validation and adds a third case: a mapping with EVERY but
    /// no tags starts legacy continuous polling. Exceptions are logged and swallowed.
    /// </summary>
    private static void InitializeSiemensS7Route(RouteProvider route)
    {
        try
        {
            // The progress logs before and after parsing show whether a failure came from config
            // parsing or from construction.
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "Siemens S7 Route", nameof(InitializeSiemensS7Route), $"Starting initialization of Siemens S7 route '{route.Name}'...").Wait();

            // If parsing throws, the catch logs it before anything is registered.
            var s7Config = SiemensS7Client.GetS7Config(route);

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "Siemens S7 Route", nameof(InitializeSiemensS7Route), $"S7 Config parsed: IP={s7Config.IP}, CPU={s7Config.CpuType}, Rack={s7Config.Rack}, Slot={s7Config.Slot}").Wait();

            // The client is created from the parsed config and the route name.
            var s7Route = new SiemensS7Client(s7Config, route.Name);

            // The route is registered before the mappings are processed, as in the other
            // initializers.
            RouteEventController.RegisterRoute(route.Name, s7Route);
            _triggerableRoutes[route.Name] = s7Route;
            _storableRoutes[route.Name] = s7Route;
            RegisterMonitoredRoute(route.Name, s7Route);

            // Register mappings - use TAG-based when tags are defined
            foreach (var mapping in route.Mappings)
            {
                // Tags take priority: a mapping with tags never reaches the legacy polling branch,
                // even if it has EVERY and QUERY.
                if (mapping.Tags != null && mapping.Tags.Count > 0)
                {
                    // Apply route-level SOURCE_TOPIC as default for tags without explicit SOURCE_TOPIC
                    var routeSourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                    if (!string.IsNullOrEmpty(routeSourceTopic))
                    {
                        foreach (var tag in mapping.Tags)
                        {
                            if (string.IsNullOrEmpty(tag.SourceTopic))
                            {
                                // This derives the same "<SOURCE_TOPIC>/<tag name>" default as the
                                // Modbus branch.
                                tag.SourceTopic = routeSourceTopic + "/" + tag.Name;
                            }
                        }
                    }

                    // The tags are attached under the mapping name whether or not EVERY is
                    // present.
                    s7Route.AddTagsToMapping(mapping.Name, mapping.Tags);

                    if (mapping.Settings.ContainsKey("EVERY"))
                    {
                        // The interval is parsed only for the log line; the event keeps the raw
                        // EVERY text.
                        var intervalMs = SiemensS7Client.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);

                        // The Query and topic fields are set to "" explicitly, as in the Modbus
                        // path.
                        var scheduledEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Type = EventType.Scheduled,
                            Schedule = mapping.Settings["EVERY"],
                            Query = "",
                            SourceTopic = "",
                            DestinationTopic = ""
                        };

                        // The scheduled event is added before the route is started.
                        s7Route.AddEvent(scheduledEvent);
                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                            "Siemens S7 Route", nameof(InitializeSiemensS7Route),
                            $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {intervalMs}ms (mode: {(intervalMs <= 100 ? "FAST" : "TIMER")})").Wait();
                    }
                }
                else if (mapping.Settings.ContainsKey("EVERY"))
                {
                    // Legacy continuous polling
                    var interval = SiemensS7Client.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                    // In the legacy path, QUERY defaults to "{}" and DESTINATION_TOPIC defaults to
                    // "".
                    var queryJson = GetResolvedSetting(mapping.Settings, "QUERY", "{}");
                    var destTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");

                    // Polling starts only when a destination topic exists. Otherwise the mapping
                    // is dropped without any log.
                    if (!string.IsNullOrEmpty(destTopic))
                    {
                        // Polling is started here, before StartAsync is called on the route.
                        s7Route.StartContinuousPolling(mapping.Name, queryJson, destTopic, interval);
                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                            "Siemens S7 Route", nameof(InitializeSiemensS7Route),
                            $"Started continuous polling for mapping '{mapping.Name}' with interval {interval}ms (mode: {(interval <= 100 ? "FAST" : "TIMER")})").Wait();
                    }
                }
                else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                {
                    var mEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                        Type = EventType.Triggered,
                        Parameters = new Dictionary<string, string>(mapping.Settings)
                    };
                    // This branch handles a query mapping with no tags and no EVERY, which is
                    // triggered by its SOURCE_TOPIC.
                    s7Route.AddEvent(mEvent);
                    // The event is registered with the controller under the route and mapping
                    // names.
                    RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, mEvent);
                }
            }

            // The route is started after all mappings are in place.
            s7Route.StartAsync().Wait();
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "Siemens S7 Route", "Startup",
                $"Siemens S7 route '{route.Name}' initialized successfully with PLC at {s7Config.IP} (CPU: {s7Config.CpuType}, Rack: {s7Config.Rack}, Slot: {s7Config.Slot}).").Wait();
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so a broken S7 route does not stop other
            // routes from loading.
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                "Siemens S7 Route", "Error initializing " + route.Name, ex.Message).Wait();
        }
    }

    /// <summary>
    /// Has the same three-way mapping handling as the S7 route. It parses intervals with
    /// OTRouteBase.ParseScheduleToMilliseconds instead of a client-specific parser. Exceptions are
    /// logged and swallowed.
    /// </summary>
    private static void InitializeEthernetIPRoute(RouteProvider route)
    {
        try
        {
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "EtherNet/IP Route", nameof(InitializeEthernetIPRoute), $"Starting initialization of EtherNet/IP route '{route.Name}'...").Wait();

            // If config parsing throws, the route is never registered.
            var eipConfig = EthernetIPClient.GetEIPConfig(route);

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "EtherNet/IP Route", nameof(InitializeEthernetIPRoute), $"EIP Config parsed: IP={eipConfig.IP}, Port={eipConfig.Port}").Wait();

            // The client is created from the parsed config and the route name.
            var eipRoute = new EthernetIPClient(eipConfig, route.Name);

            // The route is registered before the mapping loop.
            RouteEventController.RegisterRoute(route.Name, eipRoute);
            _triggerableRoutes[route.Name] = eipRoute;
            _storableRoutes[route.Name] = eipRoute;
            RegisterMonitoredRoute(route.Name, eipRoute);

            // Register mappings - use TAG-based when tags are defined
            foreach (var mapping in route.Mappings)
            {
                // Tags take priority over the legacy EVERY and QUERY branches.
                if (mapping.Tags != null && mapping.Tags.Count > 0)
                {
                    // Apply route-level SOURCE_TOPIC as default for tags without explicit SOURCE_TOPIC
                    var routeSourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                    if (!string.IsNullOrEmpty(routeSourceTopic))
                    {
                        foreach (var tag in mapping.Tags)
                        {
                            if (string.IsNullOrEmpty(tag.SourceTopic))
                            {
                                // This sets the same "<SOURCE_TOPIC>/<tag name>" default as the
                                // other OT routes.
                                tag.SourceTopic = routeSourceTopic + "/" + tag.Name;
                            }
                        }
                    }

                    // The tags are attached under the mapping name whether or not EVERY is
                    // present.
                    eipRoute.AddTagsToMapping(mapping.Name, mapping.Tags);

                    if (mapping.Settings.ContainsKey("EVERY"))
                    {
                        // The interval is parsed only for the log line.
                        var intervalMs = OTRouteBase.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);

                        // Only Name, Type and Schedule are set; Query and the topics keep whatever
                        // defaults DatabaseEvent gives them rather than "".
                        var scheduledEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Type = EventType.Scheduled,
                            Schedule = mapping.Settings["EVERY"]
                        };

                        // The scheduled event is added before the route is started.
                        eipRoute.AddEvent(scheduledEvent);
                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                            "EtherNet/IP Route", nameof(InitializeEthernetIPRoute),
                            $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {intervalMs}ms (mode: {(intervalMs <= 100 ? "FAST" : "TIMER")})").Wait();
                    }
                }
                else if (mapping.Settings.ContainsKey("EVERY"))
                {
                    // Legacy continuous polling
                    var interval = OTRouteBase.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                    // In the legacy path, QUERY defaults to "{}" and DESTINATION_TOPIC defaults to
                    // "".
                    var queryJson = GetResolvedSetting(mapping.Settings, "QUERY", "{}");
                    var destTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");

                    if (!string.IsNullOrEmpty(destTopic))
                    {
                        // Polling starts only when a destination topic exists, and before the
                        // route's StartAsync.
                        eipRoute.StartContinuousPolling(mapping.Name, queryJson, destTopic, interval);
                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                            "EtherNet/IP Route", nameof(InitializeEthernetIPRoute),
                            $"Started continuous polling for mapping '{mapping.Name}' with interval {interval}ms (mode: {(interval <= 100 ? "FAST" : "TIMER")})").Wait();
                    }
                }
                else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                {
                    var mEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                        Type = EventType.Triggered,
                        Parameters = new Dictionary<string, string>(mapping.Settings)
                    };
                    // A query mapping without tags or EVERY is added as a triggered event.
                    eipRoute.AddEvent(mEvent);
                    // The event is registered with the controller so its SOURCE_TOPIC can trigger
                    // it.
                    RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, mEvent);
                }
            }

            // The device connection is started after the mappings are set up.
            eipRoute.StartAsync().Wait();
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "EtherNet/IP Route", "Startup",
                $"EtherNet/IP route '{route.Name}' initialized successfully with device at {eipConfig.IP}:{eipConfig.Port}.").Wait();
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed, like the S7 and agent initializers.
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                "EtherNet/IP Route", "Error initializing " + route.Name, ex.Message).Wait();
        }
    }

    /// <summary>
    /// Has the same structure as the S7 and EtherNet/IP initializers. Its mapping logs omit the
    /// FAST/TIMER label. Exceptions are logged and swallowed.
    /// </summary>
    private static void InitializeOpcUaRoute(RouteProvider route)
    {
        try
        {
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "OPC UA Route", nameof(InitializeOpcUaRoute), $"Starting initialization of OPC UA route '{route.Name}'...").Wait();

            // Only EndpointUrl from the parsed config is used in the logs here.
            var opcConfig = OpcUaClient.GetOpcUaConfig(route);

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "OPC UA Route", nameof(InitializeOpcUaRoute), $"OPC UA Config parsed: EndpointUrl={opcConfig.EndpointUrl}").Wait();

            // The client is created from the parsed config and the route name.
            var opcRoute = new OpcUaClient(opcConfig, route.Name);

            // The route is registered before the mapping loop.
            RouteEventController.RegisterRoute(route.Name, opcRoute);
            _triggerableRoutes[route.Name] = opcRoute;
            _storableRoutes[route.Name] = opcRoute;
            RegisterMonitoredRoute(route.Name, opcRoute);

            // Register mappings - use TAG-based when tags are defined
            foreach (var mapping in route.Mappings)
            {
                // Tags take priority over the legacy branches.
                if (mapping.Tags != null && mapping.Tags.Count > 0)
                {
                    // Apply route-level SOURCE_TOPIC as default for tags without explicit SOURCE_TOPIC
                    var routeSourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", "");
                    if (!string.IsNullOrEmpty(routeSourceTopic))
                    {
                        foreach (var tag in mapping.Tags)
                        {
                            if (string.IsNullOrEmpty(tag.SourceTopic))
                            {
                                // This sets the same "<SOURCE_TOPIC>/<tag name>" default as the
                                // other OT routes.
                                tag.SourceTopic = routeSourceTopic + "/" + tag.Name;
                            }
                        }
                    }

                    // The tags are attached under the mapping name.
                    opcRoute.AddTagsToMapping(mapping.Name, mapping.Tags);

                    if (mapping.Settings.ContainsKey("EVERY"))
                    {
                        // The interval is parsed with the OPC UA client's own parser, for the log
                        // line only.
                        var intervalMs = OpcUaClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);

                        // As in the EtherNet/IP path, only Name, Type and Schedule are set.
                        var scheduledEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Type = EventType.Scheduled,
                            Schedule = mapping.Settings["EVERY"]
                        };

                        // The scheduled event is added before the route is started.
                        opcRoute.AddEvent(scheduledEvent);
                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                            "OPC UA Route", nameof(InitializeOpcUaRoute),
                            $"Registered TAG-based mapping '{mapping.Name}' with {mapping.Tags.Count} tags, interval {intervalMs}ms").Wait();
                    }
                }
                else if (mapping.Settings.ContainsKey("EVERY"))
                {
                    // Legacy continuous polling
                    var interval = OpcUaClient.ParseScheduleToMilliseconds(mapping.Settings["EVERY"]);
                    // The legacy polling defaults are "{}" for QUERY and "" for the destination
                    // topic.
                    var queryJson = GetResolvedSetting(mapping.Settings, "QUERY", "{}");
                    var destTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", "");

                    if (!string.IsNullOrEmpty(destTopic))
                    {
                        // Polling is skipped without any log when DESTINATION_TOPIC is empty.
                        opcRoute.StartContinuousPolling(mapping.Name, queryJson, destTopic, interval);
                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                            "OPC UA Route", nameof(InitializeOpcUaRoute),
                            $"Started continuous polling for mapping '{mapping.Name}' with interval {interval}ms").Wait();
                    }
                }
                else if (mapping.Settings.ContainsKey("QUERY") && mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                {
                    var mEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                        Type = EventType.Triggered,
                        Parameters = new Dictionary<string, string>(mapping.Settings)
                    };
                    // A query mapping without tags or EVERY becomes a triggered event.
                    opcRoute.AddEvent(mEvent);
                    // The event is registered under the route and mapping names.
                    RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, mEvent);
                }
            }

            // The connection is started after the mappings are set up.
            opcRoute.StartAsync().Wait();
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "OPC UA Route", "Startup",
                $"OPC UA route '{route.Name}' initialized successfully with server at {opcConfig.EndpointUrl}.").Wait();
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed, so loading continues with the other routes.
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                "OPC UA Route", "Error initializing " + route.Name, ex.Message).Wait();
        }
    }
}
