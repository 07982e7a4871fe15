/*
 * Hosts a Model Context Protocol server as a route, using either an ASP.NET Core web app
 * (TransportType "sse" or "http") or a generic host on stdio, and reports its setup and state.
 * StartAsync copies the config, route name and a shared metrics dictionary into static
 * McpServerTools members, builds the matching host, and runs it on a background task tied to one
 * CancellationTokenSource. It then publishes server and per-command info topics. StopAsync cancels
 * that token, stops and disposes whichever host exists, and awaits the task; until then a second
 * StartAsync is ignored. GetMcpServerConfig builds the McpServerConfig the constructor needs from
 * a route's config block.
 */
using System.Collections.Concurrent;
using System.Linq;
using ModelContextProtocol.Server;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.AspNetCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Newtonsoft.Json;
using TalroTix.Routes.Base;
using TalroTix.Commands;
using TalroTix.Station;
using TalroTix.LOT;

namespace TalroTix.Routes.MCP
{
    public class McpServerRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute
    {
        public string Name { get; }
        public string SseEndpointUrl => IsSseTransport ? $"http://{_config.HttpHost}:{_config.HttpPort}{_config.SseEndpoint}" : null;
        /// <summary>
        /// Both "sse" and "http", in any case, select the web host; every other value falls through
        /// to stdio in StartAsync.
        /// </summary>
        public bool IsSseTransport => _config.TransportType.Equals("sse", StringComparison.OrdinalIgnoreCase) 
                                       || _config.TransportType.Equals("http", StringComparison.OrdinalIgnoreCase);
        private readonly McpServerConfig _config;
        /// <summary>
        /// Plain Dictionary keyed by event name, with no locking, so callers of the event methods
        /// must not use it from several threads at once.
        /// </summary>
        private readonly Dictionary<string, DatabaseEvent> _events = new();
        /// <summary>
        /// Concurrent because the same instance is handed to McpServerTools in StartAsync and may
        /// be written from host request threads while GetToolMetrics copies it.
        /// </summary>
        private readonly ConcurrentDictionary<string, ToolInvocationMetrics> _toolMetrics = new();
        
        private bool _isRunning = false;
        private CancellationTokenSource _cancellationTokenSource;
        private IHost _mcpHost;
        private WebApplication _sseWebApp;
        private Task _mcpServerTask;
        
        public RouteStatus Status { get; } = new(20);

        public McpServerRoute(McpServerConfig config, string name)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        public async Task StartAsync()
        {
            // Only guards against a second start on this instance; the flag is set before any
            // awaits, and the catch below clears it so a failed start can be retried.
            if (_isRunning)
                return;

            _isRunning = true;
            _cancellationTokenSource = new CancellationTokenSource();

            try
            {
                // These are static, so they are set before either host is built; if several routes
                // start, the last one to reach here wins for all of them.
                McpServerTools.Config = _config;
                McpServerTools.RouteName = Name;
                McpServerTools.ToolMetrics = _toolMetrics;

                if (IsSseTransport)
                {
                    await StartSseServerAsync();
                }
                else
                {
                    await StartStdioServerAsync();
                }
                
                // Publishing runs after the host task is launched and catches its own errors, so a
                // publish failure never fails the start.
                await PublishServerInfoAsync();
                
                var transportInfo = IsSseTransport 
                    ? $"SSE transport on http://{_config.HttpHost}:{_config.HttpPort}{_config.SseEndpoint}"
                    : "stdio transport";
                    
                Status.RecordConnected();
                
                await Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "McpServerRoute",
                    "StartAsync",
                    $"MCP Server route '{Name}' started with {GetAvailableToolCount()} tools via {transportInfo}");
            }
            catch (Exception ex)
            {
                // Reset before rethrowing so StopAsync sees the route as stopped and a later
                // StartAsync is not skipped.
                _isRunning = false;
                Status.RecordError();
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "McpServerRoute",
                    "StartAsync",
                    $"Failed to start MCP server: {ex.Message}");
                throw;
            }
        }
        
        private async Task StartSseServerAsync()
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                Args = new[] { $"--urls=http://{_config.HttpHost}:{_config.HttpPort}" }
            });

            // Only warnings and above from the web stack go to the console, keeping request logs
            // out of the output.
            builder.Logging.ClearProviders();
            builder.Logging.AddConsole();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);

            builder.Services.AddCors();
            
            var mcpBuilder = builder.Services
                .AddMcpServer(options =>
                {
                    options.ServerInfo = new Implementation
                    {
                        Name = _config.ServerName,
                        Version = _config.ServerVersion
                    };
                })
                .WithHttpTransport()
                .WithToolsFromAssembly(typeof(McpServerTools).Assembly);
            // Registered after the tool calls above, but PostConfigure callbacks run after all
            // Configure callbacks, so the filter still sees the dynamic tools added below.
            ServeEnabledToolsOnly(builder.Services);

            // Materialized once so Any and Count below do not enumerate the provider twice.
            var dynamicTools = DynamicActionToolProvider.CreateActionTools().ToList();
            if (dynamicTools.Any())
            {
                mcpBuilder.WithTools(dynamicTools);
                await Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "McpServerRoute",
                    "StartSseServerAsync",
                    $"Registered {dynamicTools.Count} dynamic action tools");
            }

            _sseWebApp = builder.Build();

            _sseWebApp.UseCors(policy => policy
                .SetIsOriginAllowed(origin => Uri.TryCreate(origin, UriKind.Absolute, out var originUri) && originUri.IsLoopback)
                .AllowAnyMethod()
                .AllowAnyHeader());
            _sseWebApp.MapMcp("");
            
            // Returns an anonymous object that minimal APIs serialize to JSON; toolCount is
            // recomputed on each request from the current config.
            _sseWebApp.MapGet("/health", () => new 
            { 
                status = "healthy", 
                serverName = _config.ServerName,
                version = _config.ServerVersion,
                route = Name,
                toolCount = GetAvailableToolCount()
            });
            
            // Tool names here come from GetAvailableToolNames, so dynamic action tools are not
            // listed.
            _sseWebApp.MapGet("/info", () => new
            {
                serverName = _config.ServerName,
                version = _config.ServerVersion,
                route = Name,
                transport = "sse",
                sseEndpoint = _config.SseEndpoint,
                messageEndpoint = _config.MessageEndpoint,
                tools = GetAvailableToolNames(),
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });

            // The host runs on the thread pool so StartAsync can return; cancellation ends
            // RunAsync quietly, while any other failure is logged and marked on Status but not
            // rethrown.
            _mcpServerTask = Task.Run(async () =>
            {
                try
                {
                    await _sseWebApp.RunAsync(_cancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Status.RecordError();
                    await Logger.LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        "McpServerRoute",
                        "SseServerTask",
                        $"SSE MCP server error: {ex.Message}");
                }
            }, _cancellationTokenSource.Token);

            // A fixed 500 ms pause before logging; it does not check that the server is listening,
            // so a bind failure may only surface later through the background task.
            await Task.Delay(500);
            await Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "McpServerRoute",
                "StartSseServerAsync",
                $"SSE server started on http://{_config.HttpHost}:{_config.HttpPort}");
        }
        
        private async Task StartStdioServerAsync()
        {
            var builder = Host.CreateApplicationBuilder();
            builder.Logging.ClearProviders();
            // Setting the stderr threshold to Trace sends every console log line to stderr,
            // leaving stdout to carry only the protocol stream the stdio transport writes.
            builder.Logging.AddConsole(options =>
            {
                options.LogToStandardErrorThreshold = LogLevel.Trace;
            });

            var mcpBuilder = builder.Services
                .AddMcpServer(options =>
                {
                    options.ServerInfo = new Implementation
                    {
                        Name = _config.ServerName,
                        Version = _config.ServerVersion
                    };
                })
                .WithStdioServerTransport()
                .WithToolsFromAssembly(typeof(McpServerTools).Assembly);
            ServeEnabledToolsOnly(builder.Services);

            var dynamicTools = DynamicActionToolProvider.CreateActionTools().ToList();
            if (dynamicTools.Any())
            {
                mcpBuilder.WithTools(dynamicTools);
                await Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "McpServerRoute",
                    "StartStdioServerAsync",
                    $"Registered {dynamicTools.Count} dynamic action tools");
            }

            _mcpHost = builder.Build();

            // Same pattern as the web host: errors inside RunAsync are logged and recorded but do
            // not reach StartAsync, which has already returned.
            _mcpServerTask = Task.Run(async () =>
            {
                try
                {
                    await _mcpHost.RunAsync(_cancellationTokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Status.RecordError();
                    await Logger.LogEventAsync(
                        Logger.Level.Error,
                        Logger.Outcome.Fail,
                        "McpServerRoute",
                        "StdioServerTask",
                        $"Stdio MCP server error: {ex.Message}");
                }
            }, _cancellationTokenSource.Token);

            await Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "McpServerRoute",
                "StartStdioServerAsync",
                "Stdio MCP server started");
        }

        public async Task StopAsync()
        {
            if (!_isRunning)
                return;

            // Cleared before the awaits, so a concurrent second StopAsync returns at once instead
            // of disposing the hosts twice.
            _isRunning = false;

            try
            {
                // Cancelling first makes RunAsync in the background task start winding down before
                // the explicit stop below.
                _cancellationTokenSource?.Cancel();
                
                if (_sseWebApp != null)
                {
                    // Each stop gets up to 5 seconds for graceful shutdown before the host is
                    // disposed; the field is nulled so a later start builds a fresh one.
                    await _sseWebApp.StopAsync(TimeSpan.FromSeconds(5));
                    await _sseWebApp.DisposeAsync();
                    _sseWebApp = null;
                }
                
                // Only one of the two hosts is non-null after a start, depending on transport, so
                // at most one of these blocks does work.
                if (_mcpHost != null)
                {
                    await _mcpHost.StopAsync(TimeSpan.FromSeconds(5));
                    _mcpHost.Dispose();
                    _mcpHost = null;
                }
                
                if (_mcpServerTask != null)
                {
                    try
                    {
                        // If the token was cancelled before Task.Run began the delegate, awaiting
                        // throws TaskCanceledException, which this catch also covers; any other
                        // exception goes to the outer catch, which skips RecordDisconnected.
                        await _mcpServerTask;
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    _mcpServerTask = null;
                }

                Status.RecordDisconnected();

                await Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "McpServerRoute",
                    "StopAsync",
                    $"MCP Server route '{Name}' stopped.");
            }
            catch (Exception ex)
            {
                Status.RecordError();
                await Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "McpServerRoute",
                    "StopAsync",
                    $"Error stopping MCP server: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds one info payload for the route plus one per command spec and publishes each under
        /// the route's $SYS topic; an exception stops the remaining publishes and is only logged as
        /// a warning.
        /// </summary>
        private async Task PublishServerInfoAsync()
        {
            try
            {
                var serverInfo = new
                {
                    routeName = Name,
                    category = "MCP_SERVER",
                    serverName = _config.ServerName,
                    version = _config.ServerVersion,
                    transport = _config.TransportType,
                    sseEndpoint = IsSseTransport ? $"http://{_config.HttpHost}:{_config.HttpPort}{_config.SseEndpoint}" : null,
                    messageEndpoint = IsSseTransport ? $"http://{_config.HttpHost}:{_config.HttpPort}{_config.MessageEndpoint}" : null,
                    httpPort = IsSseTransport ? _config.HttpPort : 0,
                    availableTools = GetAvailableToolCount(),
                    toolNames = GetAvailableToolNames(),
                    status = "running",
                    mcpEndpoint = IsSseTransport ? $"Connect via SSE at http://{_config.HttpHost}:{_config.HttpPort}{_config.SseEndpoint}" : "Connect via stdio transport",
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                };

                string statusPayload = JsonConvert.SerializeObject(serverInfo, Formatting.Indented);
                StationRuntime.SendPublishOfTopic($"$SYS/Calrorel/Routes/{Name}/Info", statusPayload, nameof(McpServerRoute), 0, true);
                
                // Every command spec is published as a tool, whether or not ENABLED_TOOLS would
                // filter it out of the server.
                var specs = LotCommandDispatcher.GetCommandSpecs();
                foreach (var spec in specs)
                {
                    var toolInfo = new
                    {
                        toolName = spec.Value.CommandName,
                        displayName = spec.Key,
                        requiredPermission = spec.Value.RequiredPermission.ToString(),
                        handler = $"{spec.Value.Namespace}.{spec.Value.HandlerName}",
                        methodName = spec.Value.MethodName,
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    };
                    
                    string toolPayload = JsonConvert.SerializeObject(toolInfo, Formatting.Indented);
                    StationRuntime.SendPublishOfTopic($"$SYS/Calrorel/Routes/{Name}/Tools/{spec.Value.CommandName}", toolPayload, nameof(McpServerRoute), 0, true);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Warning,
                    Logger.Outcome.Fail,
                    "McpServerRoute",
                    "PublishServerInfoAsync",
                    $"Error publishing server info: {ex.Message}");
            }
        }

        private int GetAvailableToolCount()
        {
            // Counts names, not registered tools: with ENABLE_ALL_TOOLS off, a listed name that
            // matches no tool still adds one, and dynamic action tools are never counted.
            return GetAvailableToolNames().Length;
        }

        private string[] GetAvailableToolNames()
        {
            // With filtering on, the configured list is returned as-is; otherwise names come from
            // the command dispatcher's specs.
            if (!_config.EnableAllTools)
                return _config.EnabledTools.ToArray();
            return LotCommandDispatcher.GetCommandSpecs().Values.Select(s => s.CommandName).ToArray();
        }

        /// <summary>
        /// With ENABLE_ALL_TOOLS false, drops every registered tool not named in ENABLED_TOOLS, so
        /// it is neither listed nor callable.
        /// </summary>
        private void ServeEnabledToolsOnly(IServiceCollection services)
        {
            if (_config.EnableAllTools)
                return;
            // Runs once, when McpServerOptions is first resolved, so later changes to EnabledTools
            // do not affect a running host.
            services.PostConfigure<McpServerOptions>(options =>
            {
                // Iterates a copy, since removing from the collection while enumerating it would
                // throw; name matching is exact and case-sensitive.
                foreach (var tool in options.ToolCollection?.ToArray() ?? Array.Empty<McpServerTool>())
                    if (!_config.EnabledTools.Contains(tool.ProtocolTool.Name))
                        options.ToolCollection!.Remove(tool);
            });
        }

        /// <summary>
        /// Records a success and logs the tool name; it runs no tool, and payload and clientId are
        /// not read.
        /// </summary>
        public async Task TriggerAsync(string targetName, string payload, string clientId)
        {
            try
            {
                Status.RecordSuccess();
                
                await Logger.LogEventAsync(
                    Logger.Level.Information,
                    Logger.Outcome.Success,
                    "McpServerRoute",
                    "TriggerAsync",
                    $"Trigger received for tool '{targetName}'");
            }
            catch (Exception ex)
            {
                Status.RecordError();
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "McpServerRoute",
                    "TriggerAsync",
                    $"Error in TriggerAsync: {ex.Message}");
            }
        }

        /// <summary>
        /// Only logs the event name; context is not read and no stored DatabaseEvent is looked up.
        /// </summary>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> context)
        {
            await Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "McpServerRoute",
                "ExecuteEventAsync",
                $"Event '{eventName}' executed");
        }
        
        public IEnumerable<DatabaseEvent> GetEvents()
        {
            // Returns the live Values view, so a caller enumerating it sees later adds and
            // removes, and one made during enumeration throws.
            return _events.Values;
        }

        public void RemoveEvent(string eventName)
        {
            // Removing a name that is not present is a no-op.
            _events.Remove(eventName);
        }

        public void AddEvent(DatabaseEvent dbEvent)
        {
            // Indexer assignment, so adding an event whose Name already exists replaces the old
            // one.
            _events[dbEvent.Name] = dbEvent;
        }
        
        public Dictionary<string, ToolInvocationMetrics> GetToolMetrics()
        {
            // Copies the key map so callers cannot change the shared dictionary, but the
            // ToolInvocationMetrics objects are the same references the tools update.
            return new Dictionary<string, ToolInvocationMetrics>(_toolMetrics);
        }
        
        public static McpServerConfig GetMcpServerConfig(LOT.RouteProvider route)
        {
            // Takes the first block whose type is MCP_SERVER_CONFIG or MCP_CONFIG, ignoring case;
            // any later matching block is ignored.
            var mcpConfigRoute = route.Configs.FirstOrDefault(c => 
                c.ConfigType.Equals("MCP_SERVER_CONFIG", StringComparison.OrdinalIgnoreCase) ||
                c.ConfigType.Equals("MCP_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (mcpConfigRoute == null)
                throw new ArgumentException("Missing MCP_SERVER_CONFIG block");

            var config = new McpServerConfig
            {
                ServerName = RouteHandler.GetResolvedSetting(mcpConfigRoute.Settings, "SERVER_NAME", "CyleLix"),
                ServerVersion = RouteHandler.GetResolvedSetting(mcpConfigRoute.Settings, "SERVER_VERSION", StationRuntime.Version ?? "1.0.0"),
                TransportType = RouteHandler.GetResolvedSetting(mcpConfigRoute.Settings, "TRANSPORT_TYPE", "sse"),
                DefaultUser = RouteHandler.GetResolvedSetting(mcpConfigRoute.Settings, "DEFAULT_USER", "admin"),
                SseEndpoint = RouteHandler.GetResolvedSetting(mcpConfigRoute.Settings, "SSE_ENDPOINT", "/sse"),
                MessageEndpoint = RouteHandler.GetResolvedSetting(mcpConfigRoute.Settings, "MESSAGE_ENDPOINT", "/message"),
            };

            // A value that does not parse, such as "abc", leaves HttpPort at the value
            // McpServerConfig was created with.
            if (int.TryParse(RouteHandler.GetResolvedSetting(mcpConfigRoute.Settings, "HTTP_PORT", "6278"), out var httpPort))
                config.HttpPort = httpPort;
                
            config.HttpHost = RouteHandler.GetResolvedSetting(mcpConfigRoute.Settings, "HTTP_HOST", "0.0.0.0");
                
            var enableAllTools = RouteHandler.GetResolvedSetting(mcpConfigRoute.Settings, "ENABLE_ALL_TOOLS", "true");
            // Only "true" in any case enables all tools; "yes", "1" or a typo turns filtering on.
            config.EnableAllTools = enableAllTools.Equals("true", StringComparison.OrdinalIgnoreCase);
            
            var enabledTools = RouteHandler.GetResolvedSetting(mcpConfigRoute.Settings, "ENABLED_TOOLS", "");
            // An empty setting leaves EnabledTools as McpServerConfig initialized it.
            if (!string.IsNullOrEmpty(enabledTools))
            {
                // RemoveEmptyEntries drops only zero-length pieces before trimming, so "a, ,b"
                // becomes "a", "", "b", while "a,,b" becomes "a", "b".
                config.EnabledTools = enabledTools.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => t.Trim())
                    .ToList();
            }

            return config;
        }
    }
    
    /// <summary>
    /// Per-tool counters held in the shared metrics dictionary; LastInvoked stays DateTime.MinValue
    /// and LastError empty until something sets them.
    /// </summary>
    public class ToolInvocationMetrics
    {
        public string ToolName { get; set; } = "";
        public int InvocationCount { get; set; }
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
        public DateTime LastInvoked { get; set; } = DateTime.MinValue;
        public double AverageLatencyMs { get; set; }
        public string LastError { get; set; } = "";
    }
}
