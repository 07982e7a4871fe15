/*
 * Builds route objects for REST, global REST, video input, video output, barcode, MCP client, MCP
 * server and LLM route definitions, and wires each one into the shared event machinery. Each
 * initializer reads the route's configuration, builds the route object and registers it with
 * RouteEventController and the static route dictionaries. It then turns the route's mappings into
 * DatabaseEvent entries, registers scheduled events for timed firing and triggered events for
 * topic subscription, and starts the route. Failures are logged; the REST, global REST and video
 * initializers rethrow, while the barcode, MCP and LLM initializers do not.
 * ValidateRouteEventCapacity is a separate check that reports through a CommandResult whether the
 * route's events fit the remaining action limit.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TalroTix.LOT;
using TalroTix.Station;
using TalroTix.Routes.Structural;
using TalroTix.Routes.DB;
using TalroTix.Routes.Base;
using TalroTix.Routes.Functional;
using TalroTix.Routes.AI;

namespace TalroTix.Routes
{
    public static partial class RouteHandler
    {
        /// <summary>
        /// Sets up a REST API client route. Each mapping becomes either an HTTP event (it has a
        /// METHOD or method key) or a database event (it has QUERY but no method key), and the
        /// client is started only after all mappings are processed. Mappings with neither key are
        /// skipped without an error. Because the loop can throw part way, events of earlier
        /// mappings may already be registered with RouteEventController when the exception
        /// propagates.
        /// </summary>
        private static void InitializeRestApiRoute(RouteProvider route)
        {
            // Any failure, including a validation exception from a mapping, is logged and then
            // rethrown, so the caller still sees the exception.
            try
            {
                // Get REST API configuration
                var apiConfig = RESTApiClient.GetRESTApiConfig(route);

                // Create and store the client
                var apiClient = new RESTApiClient(apiConfig, route.Name);

                // Register with RouteEventController
                RouteEventController.RegisterRoute(route.Name, apiClient);

                // Store in new interface dictionaries
                _storableRoutes[route.Name] = apiClient;
                // The same client instance is stored under the route name in each of these
                // dictionaries, so one object serves storage, queries and the legacy lookup.
                // Assigning through the indexer overwrites an earlier entry of the same name
                // without stopping it.
                _queryableRoutes[route.Name] = apiClient;

                // Keep legacy dictionary for backward compatibility
                _restApiDbClients[route.Name] = apiClient;

                // Process mappings to configure events
                foreach (var mapping in route.Mappings)
                {
                    // Determine if this is an HTTP event (has METHOD) or DB event
                    if (mapping.Settings.ContainsKey("METHOD") || mapping.Settings.ContainsKey("method"))
                    {
                        // HTTP API event
                        var httpEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", ""),
                            Parameters = new Dictionary<string, string>(mapping.Settings)
                        };

                        // Validate scheduled events
                        if (httpEvent.Type == EventType.Scheduled)
                        {
                            // Type is chosen from the mere presence of the EVERY key, so a key
                            // whose resolved value is empty lands here and is rejected.
                            if (string.IsNullOrEmpty(httpEvent.Schedule))
                            {
                                throw new Exception($"Scheduled event '{httpEvent.Name}' must have an EVERY clause");
                            }
                            // Only scheduled events require DESTINATION_TOPIC; triggered events
                            // pass validation with it empty.
                            if (string.IsNullOrEmpty(httpEvent.DestinationTopic))
                            {
                                throw new Exception($"Scheduled event '{httpEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        // Add event to the API client's event list
                        apiClient.AddEvent(httpEvent);

                        // Register based on event type
                        if (httpEvent.Type == EventType.Scheduled)
                        {
                            // Scheduled events go to the timer registration with the route name
                            // and event name; a SOURCE_TOPIC they may also carry is not used for a
                            // subscription here.
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, httpEvent.Name, httpEvent);
                        }
                        else
                        {
                            // A triggered event without SOURCE_TOPIC stays in the client's event
                            // list but gets no topic registration.
                            if (!string.IsNullOrEmpty(httpEvent.SourceTopic))
                            {
                                // Registered with the same route name and event name pair that the
                                // scheduled case uses.
                                RouteEventController.RegisterTopicTriggeredRoute(route.Name, httpEvent.Name, httpEvent);
                            }
                        }
                    }
                    else if (mapping.Settings.ContainsKey("QUERY"))
                    {
                        // Database event
                        var dbEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        // Validate scheduled events
                        if (dbEvent.Type == EventType.Scheduled)
                        {
                            // Unlike the HTTP branch, this event carries the resolved QUERY text
                            // and no copy of the mapping settings as Parameters. The validation is
                            // the same: presence of EVERY makes it scheduled, and an empty
                            // schedule or destination aborts the whole route initialization.
                            if (string.IsNullOrEmpty(dbEvent.Schedule))
                            {
                                throw new Exception($"Scheduled event '{dbEvent.Name}' must have an EVERY clause");
                            }
                            if (string.IsNullOrEmpty(dbEvent.DestinationTopic))
                            {
                                throw new Exception($"Scheduled event '{dbEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        // Add event to the API client's event list
                        apiClient.AddEvent(dbEvent);

                        // Register with RouteEventController
                        if (dbEvent.Type == EventType.Scheduled)
                        {
                            // Time-based event
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, dbEvent.Name, dbEvent);
                        }
                        else
                        {
                            // MQTT topic-based event
                            if (!string.IsNullOrEmpty(dbEvent.SourceTopic))
                            {
                                // Triggered database events subscribe only when SOURCE_TOPIC
                                // resolves to a non-empty value.
                                RouteEventController.RegisterTopicTriggeredRoute(route.Name, dbEvent.Name, dbEvent);
                            }
                        }
                    }
                }

                // Add to triggerable routes
                _triggerableRoutes[route.Name] = apiClient;

                // Register with central monitoring
                RegisterMonitoredRoute(route.Name, apiClient);

                // Start the API client
                apiClient.StartAsync().Wait();

                // Reached only after StartAsync has completed. Wait blocks the initializing thread
                // until the log write finishes, and the message includes the base URL from the
                // configuration.
                Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "RESTApiClient",
                    "Startup",
                    $"REST API route '{route.Name}' initialized successfully. Base URL: {apiConfig.BaseUrl}").Wait();
            }
            catch (Exception ex)
            {
                // If StartAsync failed, Wait wraps the failure in an AggregateException, so the
                // logged text is that wrapper's message, which may differ from the inner
                // exception's own text.
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "RESTApiClient",
                    $"Error initializing {route.Name}",
                    $"{ex.Message}").Wait();
                // A bare throw keeps the original stack trace. Registrations made before the
                // failure are not undone here.
                throw;
            }
        }




        /// <summary>
        /// Works like the REST initializer, but first stops any GlobalRestApiRoute already stored
        /// under the same name, so re-initializing replaces a running instance. A fresh instance is
        /// built every time. It goes only into the triggerable map and monitoring, not into the
        /// storage, query or legacy REST dictionaries.
        /// </summary>
        private static void InitializeGlobalRestApiRoute(RouteProvider route)
        {
            // Errors are logged and rethrown. If the failure comes before the replacement below,
            // _triggerableRoutes still holds the stopped previous instance.
            try
            {
                // Stop existing instance if it exists
                if (_triggerableRoutes.TryGetValue(route.Name, out var existingRoute))
                {
                    // If it's a GlobalRestApiRoute, stop it first
                    if (existingRoute is TalroTix.Routes.Structural.GlobalRestApiRoute oldRoute)
                    {
                        // Only an existing GlobalRestApiRoute is stopped; an entry of another type
                        // under this name is simply overwritten later. Any exception from stopping
                        // is swallowed, so initialization continues with the new instance.
                        try
                        {
                            // Blocks until the old instance has stopped, before its replacement is
                            // constructed.
                            oldRoute.StopAsync().Wait();
                        }
                        catch { }
                    }
                }

                // Get Global REST API configuration
                var apiConfig = GlobalRestApiRoute.GetRestApiConfig(route);

                // Create a fresh instance
                var apiClient = new GlobalRestApiRoute(apiConfig, route.Name);

                // Register with RouteEventController
                RouteEventController.RegisterRoute(route.Name, apiClient);

                // Process mappings to configure events
                foreach (var mapping in route.Mappings)
                {
                    // Determine if this is an HTTP event (has METHOD) or DB event
                    if (mapping.Settings.ContainsKey("METHOD") || mapping.Settings.ContainsKey("method"))
                    {
                        // HTTP API event
                        var httpEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", ""),
                            // GlobalRestApiRoute reads these in lower case; mappings give them in upper case.
                            Parameters = new Dictionary<string, string>(mapping.Settings, StringComparer.OrdinalIgnoreCase)
                        };

                        // Validate scheduled events
                        if (httpEvent.Type == EventType.Scheduled)
                        {
                            // Same validation as in the REST initializer. Mappings are checked one
                            // by one, so an invalid one stops the loop after earlier events have
                            // already been added and registered.
                            if (string.IsNullOrEmpty(httpEvent.Schedule))
                            {
                                throw new Exception($"Scheduled event '{httpEvent.Name}' must have an EVERY clause");
                            }
                            if (string.IsNullOrEmpty(httpEvent.DestinationTopic))
                            {
                                throw new Exception($"Scheduled event '{httpEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        // Add event to the API client's event list
                        apiClient.AddEvent(httpEvent);

                        // Register based on event type
                        if (httpEvent.Type == EventType.Scheduled)
                        {
                            // Scheduled HTTP events go to the timer registration even if they also
                            // name a SOURCE_TOPIC.
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, httpEvent.Name, httpEvent);
                        }
                        else
                        {
                            // Triggered HTTP events without SOURCE_TOPIC are added to the route
                            // but not subscribed.
                            if (!string.IsNullOrEmpty(httpEvent.SourceTopic))
                            {
                                RouteEventController.RegisterTopicTriggeredRoute(route.Name, httpEvent.Name, httpEvent);
                            }
                        }
                    }
                    else if (mapping.Settings.ContainsKey("QUERY"))
                    {
                        // Database event
                        var dbEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Query = ResolveConfigValue(mapping.Settings["QUERY"]),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY") ? EventType.Scheduled : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        // Validate scheduled events
                        if (dbEvent.Type == EventType.Scheduled)
                        {
                            // Database events here use the same QUERY resolution and validation as
                            // the plain REST route. Their Parameters are not set, so the
                            // case-insensitive copy applies only to HTTP events.
                            if (string.IsNullOrEmpty(dbEvent.Schedule))
                            {
                                throw new Exception($"Scheduled event '{dbEvent.Name}' must have an EVERY clause");
                            }
                            if (string.IsNullOrEmpty(dbEvent.DestinationTopic))
                            {
                                throw new Exception($"Scheduled event '{dbEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        // Add event to the API client's event list
                        apiClient.AddEvent(dbEvent);

                        // Register with RouteEventController
                        if (dbEvent.Type == EventType.Scheduled)
                        {
                            RouteEventController.RegisterTimeTriggeredRoute(route.Name, dbEvent.Name, dbEvent);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(dbEvent.SourceTopic))
                            {
                                RouteEventController.RegisterTopicTriggeredRoute(route.Name, dbEvent.Name, dbEvent);
                            }
                        }
                    }
                }

                // Replace in triggerable routes
                _triggerableRoutes[route.Name] = apiClient;

                // Register with central monitoring
                RegisterMonitoredRoute(route.Name, apiClient);

                // Start the route
                apiClient.StartAsync().Wait();

                // Logs the server and client enable flags and the server port from the
                // configuration, so the log shows which side of the route is active.
                Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "GlobalRestApiRoute",
                    "Startup",
                    $"Global REST API route '{route.Name}' initialized successfully. " +
                    $"Server enabled: {apiConfig.EnableServer}, Client enabled: {apiConfig.EnableClient}, " +
                    $"Port: {apiConfig.ServerPort}").Wait();
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "GlobalRestApiRoute",
                    $"Error initializing {route.Name}",
                    $"{ex.Message}").Wait();
                // The exception is rethrown unchanged after logging; the same AggregateException
                // wrapping applies to ex.Message when StartAsync fails.
                throw;
            }
        }




        /// <summary>
        /// Validates custom tier events can be registered before route creation.
        /// Prevents partial mapping registration if limit would be exceeded.
        /// </summary>
        private static bool ValidateRouteEventCapacity(LOT.RouteProvider route, TalroTix.Commands.CommandResult result)
        {
            // CountRouteEvents decides how many action slots this route would take. A route with
            // zero events passes without consulting RouteEventController.
            int requiredEvents = CountRouteEvents(route);

            // For example, with 3 required events and CanAddRouteEvents(3) false, the method fills
            // result and returns false; with 0 required events it returns true at once.
            if (requiredEvents > 0 && !RouteEventController.CanAddRouteEvents(requiredEvents))
            {
                // Actions may be null, in which case the current count is reported as 0. Both
                // counts here are used only to build the messages.
                int currentActions = TalroTix.Actions.ActionHandler.Actions?.Count ?? 0;
                int availableSlots = RouteEventController.GetRemainingActionSlots();

                // The caller's result object is changed in place: Success is set false, Message is
                // replaced and one entry is appended to Errors, which therefore must be non-null.
                result.Success = false;
                result.Message = $"Cannot add route '{route.Name}': Action limit exceeded. " +
                    $"Route requires {requiredEvents} events, but only {availableSlots} action slots remain. " +
                    $"Current actions: {currentActions}, Limit: {LOT.TierLimits.ActionLimit}. " +
                    "Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel.example</a>";
                result.Errors.Add($"Action limit exceeded. Route '{route.Name}' requires {requiredEvents} events but only {availableSlots} slots available.");
                return false;
            }

            // True means the controller reported room for all required events, or that the route
            // needs none.
            return true;
        }

        /// <summary>
        /// Sets up a video capture route from a single VideoInputConfig. Mappings with a QUERY or
        /// SOURCE_TOPIC key become events and others are ignored. The capture itself starts on a
        /// background task, so this method returns before capture is running.
        /// </summary>
        private static void InitializeVideoInputRoute(RouteProvider route)
        {
            // Errors in configuration, construction and event setup are logged and rethrown
            // wrapped in a new Exception whose inner exception is the original. Capture start-up
            // errors are not seen here because they occur on the background task.
            try
            {
                // Get Video Input configuration
                var videoConfig = GetVideoInputConfig(route);

                // Create the VideoInputRoute with the configuration
                var configs = new List<VideoInputConfig> { videoConfig };
                // The route takes a list of configs, and this route definition always contributes
                // exactly one.
                var videoRoute = new VideoInputRoute(configs, route.Name);

                // Register with RouteEventController
                RouteEventController.RegisterRoute(route.Name, videoRoute);

                // Process mappings to configure events
                foreach (var mapping in route.Mappings)
                {
                    // Check if this mapping is for internal events (QUERY or SOURCE_TOPIC)
                    if (mapping.Settings.ContainsKey("QUERY") ||
                        mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                    {
                        // Both QUERY and SOURCE_TOPIC default to empty, so a mapping with only
                        // SOURCE_TOPIC yields an event with an empty Query.
                        var videoEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Query = GetResolvedSetting(mapping.Settings, "QUERY", ""),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY") ?
                                EventType.Scheduled : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        // Validate scheduled events
                        if (videoEvent.Type == EventType.Scheduled)
                        {
                            // A mapping with EVERY but neither QUERY nor SOURCE_TOPIC never
                            // reaches this check, because the outer condition skipped it.
                            if (string.IsNullOrEmpty(videoEvent.Schedule))
                            {
                                throw new Exception($"Scheduled event '{videoEvent.Name}' must have an EVERY clause");
                            }
                            if (string.IsNullOrEmpty(videoEvent.DestinationTopic))
                            {
                                throw new Exception($"Scheduled event '{videoEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        // Add event to the video route's event list
                        videoRoute.AddEvent(videoEvent);

                        // Register based on event type
                        if (videoEvent.Type == EventType.Scheduled)
                        {
                            // Time-based event
                            RouteEventController.RegisterTimeTriggeredRoute(
                                route.Name, videoEvent.Name, videoEvent);
                        }
                        else
                        {
                            // MQTT topic-based event
                            if (!string.IsNullOrEmpty(videoEvent.SourceTopic))
                            {
                                // Triggered events that only have a QUERY key end up in the
                                // route's list without a topic registration.
                                RouteEventController.RegisterTopicTriggeredRoute(
                                    route.Name, videoEvent.Name, videoEvent);
                            }
                        }
                    }
                }

                // Add to triggerable routes
                _triggerableRoutes[route.Name] = videoRoute;

                // Register with central monitoring
                RegisterMonitoredRoute(route.Name, videoRoute);

                // Start the video capture
                Task.Run(async () =>
                {
                    // The task is neither awaited nor stored, so its outcome is reported only
                    // through these log entries.
                    try
                    {
                        // Registration with the controller and dictionaries is already done, so
                        // the route is visible there while StartAsync is still running.
                        await videoRoute.StartAsync();
                        await Station.Logger.LogEventAsync(
                            Station.Logger.Level.Information,
                            Station.Logger.Outcome.Success,
                            "RouteInit",
                            $"VIDEO_INPUT route '{route.Name}' started successfully",
                            $"Source: {videoConfig.Source}, Topic: {videoConfig.DestinationTopic}");
                    }
                    catch (Exception ex)
                    {
                        // The FFmpeg installation instructions are appended only when the error
                        // message contains the exact, case-sensitive text "FFmpeg"; otherwise an
                        // empty string is appended.
                        await Station.Logger.LogEventAsync(
                            Station.Logger.Level.Error,
                            Station.Logger.Outcome.Fail,
                            "RouteInit",
                            $"Failed to start VIDEO_INPUT route '{route.Name}'",
                            $"Error: {ex.Message}. " +
                            $"{(ex.Message.Contains("FFmpeg") ? TalroTix.Routes.Structural.FFmpegManager.GetInstallationInstructions() : "")}");
                    }
                });

                // Printed right after the task is queued, so this line and the log below report
                // the route as configured and initialized even if the background start later
                // fails.
                Console.WriteLine($"[VIDEO_INPUT] Route '{route.Name}' configured with source: {videoConfig.Source}, " +
                    $"topic: {videoConfig.DestinationTopic}, format: {videoConfig.Format}");

                // This log call's task is not waited on, unlike in the REST initializers, so the
                // method returns without waiting for the write.
                Station.Logger.LogEventAsync(
                    Station.Logger.Level.Information,
                    Station.Logger.Outcome.Success,
                    "RouteInit",
                    $"VIDEO_INPUT route '{route.Name}' initialized successfully",
                    $"Source: {videoConfig.Source}, Topic: {videoConfig.DestinationTopic}");
            }
            catch (Exception ex)
            {
                // Logs the original message before wrapping; the wrapped exception's message
                // repeats it with a VIDEO_INPUT prefix.
                Station.Logger.LogEventAsync(
                    Station.Logger.Level.Error,
                    Station.Logger.Outcome.Fail,
                    "RouteInit",
                    $"Failed to initialize VIDEO_INPUT route '{route.Name}'",
                    ex.Message);
                // The original exception is kept as InnerException, so callers can still inspect
                // its type.
                throw new Exception($"Failed to initialize VIDEO_INPUT route: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Uses the same mapping rules as the video input route, but starts the output route
        /// synchronously with Wait, so any start failure is caught below and rethrown wrapped.
        /// </summary>
        private static void InitializeVideoOutputRoute(RouteProvider route)
        {
            try
            {
                // Get Video Output configuration
                var videoConfig = GetVideoOutputConfig(route);

                // Create the VideoOutputRoute with the configuration
                var configs = new List<VideoOutputConfig> { videoConfig };
                // One VideoOutputConfig per route definition, passed as a single-item list.
                var videoRoute = new VideoOutputRoute(configs, route.Name);

                // Register with RouteEventController
                RouteEventController.RegisterRoute(route.Name, videoRoute);

                // Process mappings to configure events
                foreach (var mapping in route.Mappings)
                {
                    // Check if this mapping is for internal events (QUERY or SOURCE_TOPIC)
                    if (mapping.Settings.ContainsKey("QUERY") ||
                        mapping.Settings.ContainsKey("SOURCE_TOPIC"))
                    {
                        // A mapping qualifies by QUERY or SOURCE_TOPIC; EVERY alone does not make
                        // it an event.
                        var videoEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            Query = GetResolvedSetting(mapping.Settings, "QUERY", ""),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", ""),
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", ""),
                            Type = mapping.Settings.ContainsKey("EVERY") ?
                                EventType.Scheduled : EventType.Triggered,
                            Schedule = GetResolvedSetting(mapping.Settings, "EVERY", "")
                        };

                        // Validate scheduled events
                        if (videoEvent.Type == EventType.Scheduled)
                        {
                            // Scheduled output events need both a non-empty EVERY value and a
                            // DESTINATION_TOPIC, exactly as for the input route.
                            if (string.IsNullOrEmpty(videoEvent.Schedule))
                            {
                                throw new Exception($"Scheduled event '{videoEvent.Name}' must have an EVERY clause");
                            }
                            if (string.IsNullOrEmpty(videoEvent.DestinationTopic))
                            {
                                throw new Exception($"Scheduled event '{videoEvent.Name}' must have a DESTINATION_TOPIC");
                            }
                        }

                        // Add event to the video route's event list
                        videoRoute.AddEvent(videoEvent);

                        // Register based on event type
                        if (videoEvent.Type == EventType.Scheduled)
                        {
                            // Time-based event
                            RouteEventController.RegisterTimeTriggeredRoute(
                                route.Name, videoEvent.Name, videoEvent);
                        }
                        else
                        {
                            // MQTT topic-based event
                            if (!string.IsNullOrEmpty(videoEvent.SourceTopic))
                            {
                                RouteEventController.RegisterTopicTriggeredRoute(
                                    route.Name, videoEvent.Name, videoEvent);
                            }
                        }
                    }
                }

                // Add to triggerable routes
                _triggerableRoutes[route.Name] = videoRoute;

                // Register with central monitoring
                RegisterMonitoredRoute(route.Name, videoRoute);

                // Start the video output
                videoRoute.StartAsync().Wait();

                // Reached only after StartAsync has finished, so, unlike for the input route, this
                // line means the route actually started.
                Console.WriteLine($"[VIDEO_OUTPUT] Route '{route.Name}' configured with topic: {videoConfig.SourceTopic}, " +
                    $"protocol: {videoConfig.OutputProtocol}, path: {videoConfig.OutputPath}");

                Station.Logger.LogEventAsync(
                    Station.Logger.Level.Information,
                    Station.Logger.Outcome.Success,
                    "RouteInit",
                    $"VIDEO_OUTPUT route '{route.Name}' started successfully",
                    $"Topic: {videoConfig.SourceTopic}, Protocol: {videoConfig.OutputProtocol}");
            }
            catch (Exception ex)
            {
                // Start or configuration failures are logged with the raw message; when StartAsync
                // failed, Wait first wraps it in an AggregateException.
                Station.Logger.LogEventAsync(
                    Station.Logger.Level.Error,
                    Station.Logger.Outcome.Fail,
                    "RouteInit",
                    $"Failed to initialize VIDEO_OUTPUT route '{route.Name}'",
                    ex.Message);
                // Callers receive a new Exception with the original as its inner exception.
                throw new Exception($"Failed to initialize VIDEO_OUTPUT route: {ex.Message}", ex);
            }
        }


        /// <summary>
        /// Sets up a barcode route. The client is placed in the triggerable and storable maps and
        /// in monitoring before its events are configured, and only mappings that carry a MODE key
        /// become events. Every such event is Triggered, so EVERY in a mapping has no effect here.
        /// </summary>
        private static void InitializeBarcodeRoute(RouteProvider route)
        {
            // Failures are logged but not rethrown, so the caller carries on; registrations made
            // before the failure remain in the dictionaries and the controller.
            try
            {
                // GetBarcodeConfig reads the route definition and its result goes straight to the
                // constructor; a configuration error is handled by the catch below.
                var barcodeRoute = new Routes.Functional.BarcodeRouteClient(global::TalroTix.Routes.Functional.BarcodeRouteClient.GetBarcodeConfig(route), route.Name);

                RouteEventController.RegisterRoute(route.Name, barcodeRoute);

                // Add to triggerable routes
                _triggerableRoutes[route.Name] = barcodeRoute;
                _storableRoutes[route.Name] = barcodeRoute; // Barcode routes support storage

                // Register with central monitoring
                RegisterMonitoredRoute(route.Name, barcodeRoute);

                // Configure Dynamic Inputs from Mappings
                foreach (var mapping in route.Mappings)
                {
                    // A mapping without MODE is skipped silently.
                    if (mapping.Settings.ContainsKey("MODE"))
                    {
                        // Topics default to null rather than an empty string; the IsNullOrEmpty
                        // check below treats both the same. The full mapping settings are copied
                        // into Parameters, so MODE and any other keys travel with the event.
                        var dbEvent = new DatabaseEvent
                        {
                            Name = mapping.Name,
                            SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                            DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                            Type = EventType.Triggered,
                            Parameters = new Dictionary<string, string>(mapping.Settings)
                        };

                        barcodeRoute.AddEvent(dbEvent);

                        // Without SOURCE_TOPIC the event is only added to the route's list.
                        if (!string.IsNullOrEmpty(dbEvent.SourceTopic))
                        {
                            RouteEventController.RegisterTopicTriggeredRoute(route.Name, dbEvent.Name, dbEvent);
                        }
                    }
                }

                // Blocks until the barcode client has started; a start failure surfaces as an
                // AggregateException caught below.
                barcodeRoute.StartAsync().Wait();

                Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "Barcode Route",
                    $"Startup",
                    $"BARCODE route '{route.Name}' initialized successfully.").Wait();
            }
            catch (Exception ex)
            {
                // Only logged, with no rethrow, unlike the REST and video initializers.
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "Barcode Route",
                    $"Error initializing {route.Name}",
                    $"{ex.Message}").Wait();
            }
        }

        /// <summary>
        /// Sets up an MCP client route and stores the client as both triggerable and storable.
        /// Every mapping becomes a Triggered event, whatever keys it has, with QUERY defaulting to
        /// "{}" and all settings copied into Parameters.
        /// </summary>
        private static void InitializeMcpRoute(RouteProvider route)
        {
            try
            {
                // The config comes from GetMcpConfig on the route definition; a failure there or
                // in the constructor is logged below and swallowed.
                var mcpClientRoute = new Routes.AI.McpClientRoute(
                    global::TalroTix.Routes.AI.McpClientRoute.GetMcpConfig(route),
                    route.Name);

                RouteEventController.RegisterRoute(route.Name, mcpClientRoute);

                // Add to triggerable routes
                _triggerableRoutes[route.Name] = mcpClientRoute;
                _storableRoutes[route.Name] = mcpClientRoute;

                // Register with central monitoring
                RegisterMonitoredRoute(route.Name, mcpClientRoute);

                // Configure Dynamic Inputs from Mappings
                foreach (var mapping in route.Mappings)
                {
                    // A mapping without QUERY gets the query "{}" instead of empty text. EVERY is
                    // not read, so no event here is scheduled.
                    var dbEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                        Type = EventType.Triggered,
                        Parameters = new Dictionary<string, string>(mapping.Settings)
                    };

                    mcpClientRoute.AddEvent(dbEvent);

                    if (!string.IsNullOrEmpty(dbEvent.SourceTopic))
                    {
                        // Registered under mapping.Name, which equals dbEvent.Name, so this
                        // matches the name given to the event itself.
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, dbEvent);
                    }
                }

                // The route starts only after all events are added and subscribed.
                mcpClientRoute.StartAsync().Wait();

                Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "MCP Route",
                    $"Startup",
                    $"MCP route '{route.Name}' initialized successfully.").Wait();
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failed MCP route does not stop the
                // caller.
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "MCP Route",
                    $"Error initializing {route.Name}",
                    $"{ex.Message}").Wait();
            }
        }

        /// <summary>
        /// Sets up an MCP server route, which goes into the triggerable map and monitoring but not
        /// into _storableRoutes. Each mapping becomes a Triggered event without a Query, carrying
        /// its full settings as Parameters, and subscribes to SOURCE_TOPIC when one is set.
        /// </summary>
        private static void InitializeMcpServerRoute(RouteProvider route)
        {
            try
            {
                // Built from GetMcpServerConfig on the same route definition; errors there are
                // caught below.
                var mcpServerRoute = new Routes.MCP.McpServerRoute(
                    global::TalroTix.Routes.MCP.McpServerRoute.GetMcpServerConfig(route),
                    route.Name);

                RouteEventController.RegisterRoute(route.Name, mcpServerRoute);

                // Add to triggerable routes
                _triggerableRoutes[route.Name] = mcpServerRoute;

                // Register with central monitoring
                RegisterMonitoredRoute(route.Name, mcpServerRoute);

                // Configure dynamic inputs for Server triggered events
                foreach (var mapping in route.Mappings)
                {
                    // No mapping is filtered out and EVERY is not read, so every event here is
                    // Triggered and Query is not set.
                    var dbEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                        Type = EventType.Triggered,
                        Parameters = new Dictionary<string, string>(mapping.Settings)
                    };

                    mcpServerRoute.AddEvent(dbEvent);

                    if (!string.IsNullOrEmpty(dbEvent.SourceTopic))
                    {
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, mapping.Name, dbEvent);
                    }
                }

                // Blocks until the server route has started; start errors reach the catch below
                // wrapped in an AggregateException.
                mcpServerRoute.StartAsync().Wait();

                Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "MCP Server Route",
                    $"Startup",
                    $"MCP Server route '{route.Name}' initialized successfully.").Wait();
            }
            catch (Exception ex)
            {
                // Logged only; the exception does not reach the caller.
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "MCP Server Route",
                    $"Error initializing {route.Name}",
                    $"{ex.Message}").Wait();
            }
        }

        /// <summary>
        /// Sets up an LLM route backed by OllamaRoute. The route is registered and stored as
        /// triggerable and storable before its events are configured, every mapping becomes a
        /// Triggered event with QUERY defaulting to "{}", and the route is started last.
        /// </summary>
        private static void InitializeLlmRoute(RouteProvider route)
        {
            try
            {
                // The configuration object is kept in a local because its Model value goes into
                // the success log.
                var ollamaConfig = OllamaRoute.GetOllamaConfig(route);
                var llmRoute = new OllamaRoute(ollamaConfig, route.Name);

                RouteEventController.RegisterRoute(route.Name, llmRoute);

                // Stored in the triggerable map, the storable map and central monitoring, all
                // under route.Name, overwriting any earlier entry of that name.
                _triggerableRoutes[route.Name] = llmRoute;
                _storableRoutes[route.Name] = llmRoute;
                RegisterMonitoredRoute(route.Name, llmRoute);

                // Configure dynamic inputs from mappings
                foreach (var mapping in route.Mappings)
                {
                    // Same event shape as the MCP client route: QUERY falls back to "{}", topics
                    // fall back to null, and the full settings become Parameters.
                    var dbEvent = new DatabaseEvent
                    {
                        Name = mapping.Name,
                        Query = GetResolvedSetting(mapping.Settings, "QUERY", "{}"),
                        SourceTopic = GetResolvedSetting(mapping.Settings, "SOURCE_TOPIC", null),
                        DestinationTopic = GetResolvedSetting(mapping.Settings, "DESTINATION_TOPIC", null),
                        Type = EventType.Triggered,
                        Parameters = new Dictionary<string, string>(mapping.Settings)
                    };

                    llmRoute.AddEvent(dbEvent);

                    // Only events with a non-empty SOURCE_TOPIC are subscribed; the others stay in
                    // the route's list.
                    if (!string.IsNullOrEmpty(dbEvent.SourceTopic))
                    {
                        RouteEventController.RegisterTopicTriggeredRoute(route.Name, dbEvent.Name, dbEvent);
                    }
                }

                // Started after all events have been added, and blocks until the start completes
                // or fails.
                llmRoute.StartAsync().Wait();

                // The model name from the configuration is embedded in the message, so a config
                // whose Model is "m1" logs "... initialized successfully with model 'm1'."
                Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "LLM Route",
                    "Startup",
                    $"LLM route '{route.Name}' initialized successfully with model '{ollamaConfig.Model}'.").Wait();
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, as in the barcode and MCP initializers.
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "LLM Route",
                    $"Error initializing {route.Name}",
                    $"{ex.Message}").Wait();
            }
        }
    }
}
