/*
 * Connects a route to a Model Context Protocol server and makes the server's tools callable from
 * the station. It uses HTTP when a server URL is configured, and otherwise launches a command over
 * stdio. StartAsync drives ConnectToMcpServerAsync, which creates the client, waits a fixed time,
 * discovers the tools and publishes their descriptions to system topics. The SDK client is held as
 * an untyped object, so creating the client, listing tools and calling tools all find SDK methods
 * by name through reflection and run them through InvokeAsyncMethod. Tool calls go through
 * ExecuteToolAsync, which records per-tool latency and success counts in _toolCapabilities and
 * publishes them. GetMcpConfig builds the McpConfig the constructor requires from a route's
 * MCP_CONFIG block.
 */
using System.Text;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using ModelContextProtocol.Client;
using System.Reflection;
using System.Text.Json;

namespace TalroTix.Routes.AI
{
    /// <summary>
    /// The route's working state is the connected client object, the discovered tool table and the
    /// per-tool statistics. StartAsync must succeed before tool calls can work, because
    /// ExecuteToolAsync rejects names missing from the tool table and rejects a null client.
    /// </summary>
    public class McpClientRoute : IEventBasedRoute, IMonitoredRoute, ITriggerableRoute, IStorableRoute
    {
        public string Name { get; }
        /// <summary>
        /// Event definitions keyed by event name. AddEvent overwrites an entry with the same name,
        /// and RemoveEvent on an unknown name does nothing.
        /// </summary>
        private readonly Dictionary<string, DatabaseEvent> _events = new();
        private readonly McpConfig _config;
        /// <summary>
        /// Set by StartAsync and cleared by StopAsync. Both methods return early based on it, so a
        /// second start while running, or a stop while stopped, is a no-op.
        /// </summary>
        private bool _isRunning;
        private Task? _mcpClientTask;
        private readonly CancellationTokenSource _cancellationTokenSource = new();

        // MCP Client for remote tool calling
        private IClientTransport? _transport;
        /// <summary>
        /// Held as object because the client type is located at runtime by reflection. It is null
        /// until CreateMcpClientAsync finds a working factory method or constructor, and StopAsync
        /// resets it to null.
        /// </summary>
        private object? _mcpClient;
        /// <summary>
        /// Maps each tool name to an anonymous record with Name, Description, Parameters and
        /// Required. PublishToolsToSystemTopics reads those properties back by name through
        /// reflection, so renaming them changes what gets published.
        /// </summary>
        private readonly ConcurrentDictionary<string, object> _availableTools = new();
        /// <summary>
        /// Per-tool execution statistics, created on a tool's first call. StopAsync clears the tool
        /// table but not this one, so counts carry over a stop and a later start.
        /// </summary>
        private readonly ConcurrentDictionary<string, ToolCapability> _toolCapabilities = new();
        /// <summary>
        /// Set both inside CreateMcpClientAsync and after discovery in ConnectToMcpServerAsync, and
        /// cleared only by StopAsync.
        /// </summary>
        private bool _isConnected;
        
        // Monitoring properties
        public TalroTix.Routes.Base.RouteStatus Status { get; } = new TalroTix.Routes.Base.RouteStatus(20);

        /// <summary>
        /// Both arguments are required. A null config or name throws ArgumentNullException before
        /// any state is set.
        /// </summary>
        public McpClientRoute(McpConfig config, string name)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            Name = name ?? throw new ArgumentNullException(nameof(name));
        }

        /// <summary>
        /// On success the call completes only after the whole connect sequence, including the fixed
        /// ten-second pause in ConnectToMcpServerAsync, so a successful start takes at least that
        /// long.
        /// </summary>
        public async Task StartAsync()
        {
            // Guards against double start. The flag is set before connecting and cleared again
            // if the connect fails, so a later start can retry.
            if (_isRunning) return;

            _isRunning = true;

            // Connect to MCP server to discover tools
            try
            {
                await ConnectToMcpServerAsync();
            }
            catch
            {
                _isRunning = false;
                throw;
            }

            // The logged count is whatever discovery stored. Discovery errors do not fail the
            // start, so this can report zero tools.
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(StartAsync), $"MCP route '{Name}' started with {_availableTools.Count} available tools");
        }

        /// <summary>
        /// Stopping a route that never started, or one already stopped, returns at once. The
        /// client, transport, connection flag and tool table are reset so a later StartAsync builds
        /// a fresh client; tool statistics are kept.
        /// </summary>
        public async Task StopAsync()
        {
            if (!_isRunning) return;

            _isRunning = false;
            _cancellationTokenSource.Cancel();

            // The stored client task is awaited only when set. A failure while awaiting it is
            // logged as a warning, and shutdown continues with disposal and the resets below.
            if (_mcpClientTask != null)
            {
                try
                {
                    await _mcpClientTask;
                    _mcpClientTask = null;
                    _mcpClient = null;
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(StopAsync), $"MCP client task stopped");
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(StopAsync), $"Error stopping MCP client task: {ex.Message}");
                }
            }

            // Disposing the client closes its session; for stdio this ends the server process.
            if (_mcpClient is IAsyncDisposable disposableClient)
                await disposableClient.DisposeAsync();
            // After these resets ExecuteToolAsync rejects every tool name, since the tool table is
            // empty, until a new start rediscovers the tools.
            _mcpClient = null;
            _transport = null;
            _isConnected = false;
            Status.RecordDisconnected();
            _availableTools.Clear();
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(StopAsync), $"MCP route '{Name}' stopped");
        }

        /// <summary>
        /// Runs three steps in order: create the client, pause ten seconds, then list tools. The
        /// connection is marked only after discovery returns. Discovery swallows its own errors, so
        /// only a failure to create the client makes this method throw.
        /// </summary>
        private async Task ConnectToMcpServerAsync()
        {
            try
            {
                // Construct connection string
                var connectionInfo = !string.IsNullOrEmpty(_config.ServerUrl)
                    ? $"URL: {_config.ServerUrl}"
                    : $"{_config.ServerCommand} {string.Join(" ", _config.ServerArguments)}";

                // The logged target follows the same choice as CreateMcpClientAsync: a non-empty
                // ServerUrl wins, otherwise the command and its space-joined arguments are used.
                // For example, command srv with arguments -a and b logs "srv -a b".
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(ConnectToMcpServerAsync), $"Connecting to MCP server: {connectionInfo}");

                // Create MCP client using proper SDK API
                await CreateMcpClientAsync();

                // Give server time to start
                await Task.Delay(10000);

                // Discover available tools
                await DiscoverToolsFromServerAsync();

                // Reaching this line means a client object exists, but the tool table may still be
                // empty if discovery found nothing or failed.
                _isConnected = true;
                Status.RecordConnected();
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(ConnectToMcpServerAsync), $"MCP client connected for route '{Name}' with {_availableTools.Count} discovered tools.");
            }
            catch (Exception ex)
            {
                // The error is counted in the route status before the failure is logged.
                Status.RecordError();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(ConnectToMcpServerAsync), $"Failed to connect to MCP server for route '{Name}': {ex.Message}");
                // Rethrown so StartAsync fails. StartAsync then clears _isRunning, so a
                // repeated StartAsync call retries the connect.
                throw;
            }
        }

        /// <summary>
        /// Builds the transport, then tries to get a client from the SDK type named McpClient in
        /// two stages: public static CreateAsync or ConnectAsync methods first, then constructors
        /// followed by ConnectAsync. Each failed attempt is logged and the next one is tried. If
        /// none yields a client, the method throws; for stdio it first runs a separate diagnostic
        /// launch of the server.
        /// </summary>
        private async Task CreateMcpClientAsync()
        {
            try
            {
                // Create transport based on connection type
                IClientTransport transport;

                // A non-empty ServerUrl selects HTTP, and the command, arguments and environment
                // settings are then not used.
                if (!string.IsNullOrEmpty(_config.ServerUrl))
                {
                    // HTTP connection
                    var httpOptions = new HttpClientTransportOptions
                    {
                        Endpoint = new Uri(_config.ServerUrl)
                    };
                    // Only the endpoint is set. A malformed URL makes new Uri throw a
                    // UriFormatException, which the outer catch logs without running diagnostics,
                    // since a URL is configured.
                    transport = new HttpClientTransport(httpOptions);
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(CreateMcpClientAsync), $"Using HTTP transport for: {_config.ServerUrl}");
                }
                else
                {
                    // Stdio connection - pass environment variables to the MCP server process
                    var stdioOptions = new StdioClientTransportOptions
                    {
                        Name = _config.ClientName ?? "CyleLix",
                        Command = _config.ServerCommand,
                        Arguments = _config.ServerArguments.ToArray()
                    };
                    
                    // Add environment variables if configured
                    if (_config.EnvironmentVariables.Count > 0)
                    {
                        // ToDictionary gives the transport options a dictionary separate from the
                        // config's own. When no variables are configured, the option is left at
                        // its default.
                        stdioOptions.EnvironmentVariables = _config.EnvironmentVariables.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                    }
                    
                    transport = new StdioClientTransport(stdioOptions);
                    var envInfo = _config.EnvironmentVariables.Count > 0 
                        ? $" with env vars: {string.Join(", ", _config.EnvironmentVariables.Keys)}" 
                        : "";
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(CreateMcpClientAsync), $"Using stdio transport for: {_config.ServerCommand} {string.Join(" ", _config.ServerArguments)}{envInfo}");
                }
                // Kept in _transport whether or not client creation below succeeds.
                _transport = transport;

                // Searches every type in the assembly that defines IClientTransport for one named
                // exactly McpClient. The first match by simple name is used, whatever its
                // namespace.
                var mcpClientType = typeof(IClientTransport).Assembly.GetTypes()
                    .FirstOrDefault(t => t.Name == "McpClient");

                if (mcpClientType == null)
                {
                    throw new Exception("McpClient type not found in ModelContextProtocol assembly");
                }

                // Both method names are collected, and the candidates are tried in the order
                // reflection returns them.
                var createMethods = mcpClientType.GetMethods(BindingFlags.Static | BindingFlags.Public)
                    .Where(m => m.Name == "CreateAsync" || m.Name == "ConnectAsync")
                    .ToArray();

                foreach (var method in createMethods)
                {
                    var pars = method.GetParameters();
                    var sig = string.Join(", ", pars.Select(p => $"{p.ParameterType.Name} {p.Name}"));
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(CreateMcpClientAsync), $"Found static: McpClient.{method.Name}({sig})");

                    try
                    {
                        // Only overloads whose first parameter is IClientTransport are invoked;
                        // others are logged and passed over. Later parameters get
                        // CancellationToken.None when they are tokens and null otherwise. For
                        // example, a four-parameter method taking transport, options, logger
                        // factory and token is called with transport, null, null, None.
                        if (pars.Length >= 1 && pars[0].ParameterType == typeof(IClientTransport))
                        {
                            var args = new object?[pars.Length];
                            args[0] = transport;
                            for (int i = 1; i < pars.Length; i++)
                            {
                                if (pars[i].ParameterType == typeof(CancellationToken))
                                    args[i] = CancellationToken.None;
                                else
                                    args[i] = null;
                            }

                            var invokeResult = method.Invoke(null, args);
                            // A Task return is awaited, and its Result is read by reflection
                            // because the task's generic argument is not known at compile time.
                            // Any other return value is taken as the client directly.
                            if (invokeResult is Task t)
                            {
                                await t;
                                _mcpClient = t.GetType().GetProperty("Result")?.GetValue(t);
                            }
                            else
                            {
                                _mcpClient = invokeResult;
                            }

                            // A null client falls through to the next candidate instead of
                            // returning.
                            if (_mcpClient != null)
                            {
                                _isConnected = true;
                                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(CreateMcpClientAsync), $"MCP client created via McpClient.{method.Name}");
                                return;
                            }
                        }
                    }
                    catch (Exception mex)
                    {
                        // Reflection wraps exceptions from the invoked method in
                        // TargetInvocationException, so the inner message is logged when there is
                        // one.
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(CreateMcpClientAsync), $"McpClient.{method.Name} failed: {mex.InnerException?.Message ?? mex.Message}");
                    }
                }

                // This constructor stage runs only if no static method produced a client.
                var ctors = mcpClientType.GetConstructors();
                foreach (var ctor in ctors)
                {
                    var pars = ctor.GetParameters();
                    var sig = string.Join(", ", pars.Select(p => $"{p.ParameterType.Name} {p.Name}"));
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(CreateMcpClientAsync), $"Found constructor: McpClient({sig})");
                    try
                    {
                        object? instance = null;
                        // Only a one-parameter constructor taking the transport, or a
                        // two-parameter one taking the transport and null, is used. Any other
                        // shape leaves instance null, and the loop moves on.
                        if (pars.Length == 1 && pars[0].ParameterType == typeof(IClientTransport))
                            instance = ctor.Invoke(new object[] { transport });
                        else if (pars.Length == 2 && pars[0].ParameterType == typeof(IClientTransport))
                            instance = ctor.Invoke(new object?[] { transport, null });

                        if (instance != null)
                        {
                            // A parameterless ConnectAsync is called with no arguments, otherwise
                            // with a single CancellationToken.None. Task and ValueTask results are
                            // both awaited. If the type has no ConnectAsync, the instance is
                            // stored without that call.
                            var connectMethod = mcpClientType.GetMethod("ConnectAsync");
                            if (connectMethod != null)
                            {
                                var invokeArgs = connectMethod.GetParameters().Length == 0 ? Array.Empty<object?>() : new object?[] { CancellationToken.None };
                                var connectResult = connectMethod.Invoke(instance, invokeArgs);
                                if (connectResult is Task ctask)
                                    await ctask;
                                else if (connectResult is ValueTask vtask)
                                    await vtask;
                            }

                            _mcpClient = instance;
                            _isConnected = true;
                            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(CreateMcpClientAsync), $"MCP client created via constructor + ConnectAsync");
                            return;
                        }
                    }
                    catch (Exception cex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(CreateMcpClientAsync), $"Constructor approach failed: {cex.InnerException?.Message ?? cex.Message}");
                    }
                }

                // Reached only when every static method and constructor either did not match,
                // returned null or threw.
                throw new Exception("Could not create McpClient via any available method");
            }
            catch (Exception ex)
            {
                // Diagnostics run only for stdio. That run can take up to 20 seconds before the
                // original exception is logged together with the diagnostic text and rethrown.
                var diag = string.Empty;
                if (string.IsNullOrEmpty(_config.ServerUrl))
                {
                    diag = await CaptureStdioStartupDiagnosticsAsync(20000);
                }
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(CreateMcpClientAsync), $"Failed to create MCP client: {ex.Message}{(string.IsNullOrEmpty(diag) ? "" : "\n" + diag)}");
                throw;
            }
        }

        /// <summary>
        /// Launches the configured server command as a separate process, outside the SDK, to
        /// capture what it prints. It closes the server's stdin, waits up to timeoutMs, and reports
        /// either the exit code or that the process kept running, followed by the last 40 output
        /// lines. Failures inside are returned as a message rather than thrown.
        /// </summary>
        private async Task<string> CaptureStdioStartupDiagnosticsAsync(int timeoutMs = 20000)
        {
            try
            {
                // The message names SERVER_COMMAND, the setting GetMcpConfig reads into
                // ServerCommand.
                if (string.IsNullOrEmpty(_config.ServerCommand))
                {
                    return "(diagnostic) no SERVER_COMMAND configured.";
                }

                var isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
                var fullArgs = string.Join(" ", _config.ServerArguments);

                var psi = new ProcessStartInfo
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    CreateNoWindow = true
                };

                // On Windows the command runs through cmd.exe /c so the shell resolves it,
                // including script wrappers found on PATH. On other systems the command is started
                // directly and must name an executable.
                if (isWindows)
                {
                    psi.FileName = "cmd.exe";
                    psi.Arguments = $"/c {_config.ServerCommand} {fullArgs}";
                }
                else
                {
                    psi.FileName = _config.ServerCommand;
                    psi.Arguments = fullArgs;
                }

                // The same variables given to the stdio transport are layered over the inherited
                // environment. A configured key replaces an inherited variable with the same name.
                foreach (var kvp in _config.EnvironmentVariables)
                {
                    psi.EnvironmentVariables[kvp.Key] = kvp.Value;
                }

                var output = new StringBuilder();
                var readyDetected = false;

                // Collects lines from both redirected streams and ignores null, which marks the
                // end of a stream. The lock guards the builder because output and error callbacks
                // can arrive on different threads. readyDetected becomes true when any line
                // contains either marker phrase, ignoring case.
                void AppendLine(string? line)
                {
                    if (line == null) return;
                    lock (output)
                    {
                        output.AppendLine(line);
                    }
                    if (line.Contains("fully ready", StringComparison.OrdinalIgnoreCase)
                        || line.Contains("Starting STDIO server", StringComparison.OrdinalIgnoreCase))
                    {
                        readyDetected = true;
                    }
                }

                using var proc = new Process { StartInfo = psi };
                proc.OutputDataReceived += (_, e) => AppendLine(e.Data);
                proc.ErrorDataReceived += (_, e) => AppendLine(e.Data);

                proc.Start();
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                // Closing stdin gives the server end-of-input at once, so a stdio server that
                // stops on end of input exits and is reported with its exit code. Errors while
                // closing are ignored.
                try { proc.StandardInput.Close(); } catch { }

                // The token cancels after timeoutMs, which makes WaitForExitAsync throw
                // OperationCanceledException; that is mapped to the "did not exit" case.
                using var cts = new CancellationTokenSource(timeoutMs);
                bool exitedWithinWindow;
                try
                {
                    await proc.WaitForExitAsync(cts.Token);
                    exitedWithinWindow = true;
                }
                catch (OperationCanceledException)
                {
                    exitedWithinWindow = false;
                }

                if (!exitedWithinWindow)
                {
                    // Kills the whole process tree, which also ends a server started as a child of
                    // cmd.exe. Errors from a process that has already ended are ignored.
                    try { proc.Kill(entireProcessTree: true); } catch { }
                    return $"(diagnostic) server did NOT exit within {timeoutMs}ms — it started and stayed running " +
                           $"(ready={readyDetected}). This suggests the server itself is healthy and the failure is in " +
                           $"the MCP handshake/transport. Captured output:\n{TailLines(output.ToString())}";
                }

                // After the process exits, the parameterless WaitForExit also waits for the
                // redirected streams to finish, so the captured output is complete before it is
                // read.
                try { proc.WaitForExit(); } catch { }

                return $"(diagnostic) server process exited with code {proc.ExitCode} (ready={readyDetected}). " +
                       $"Real server output below:\n{TailLines(output.ToString())}";
            }
            catch (Exception diagnosticEx)
            {
                return "(diagnostic) failed to run startup diagnostic: " + diagnosticEx.Message;
            }
        }

        private static string TailLines(string text, int maxLines = 40)
        {
            if (string.IsNullOrEmpty(text)) return "(no output captured)";
            var lines = text.Replace("\r\n", "\n").Split('\n');
            if (lines.Length <= maxLines) return text.Trim();
            return string.Join("\n", lines.Skip(lines.Length - maxLines)).Trim();
        }

        /// <summary>
        /// Lists tools from the connected client, turns each tool's JSON input schema into a
        /// parameter map and required list, stores the records in _availableTools, and then
        /// publishes them. Every failure is handled inside, so this method returns normally even
        /// when no tools were found.
        /// </summary>
        private async Task DiscoverToolsFromServerAsync()
        {
            try
            {
                // Cleared first so that a rediscovery does not keep names from an earlier
                // connection.
                _availableTools.Clear();
                var maxWait = TimeSpan.FromSeconds(15);
                var start = DateTime.UtcNow;
                // Polls once a second for up to 15 seconds while the client is null. If it is
                // still null, the method logs a warning and returns with an empty table and
                // nothing published.
                while (_mcpClient == null && (DateTime.UtcNow - start) < maxWait)
                {
                    await Task.Delay(1000);
                }

                if (_mcpClient == null)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), "MCP client not ready after 15 seconds");
                    return;
                }

                object? tools = null;

                // Tries each instance ListToolsAsync overload, passing CancellationToken.None for
                // tokens and null for other parameters. The first non-null result wins, and a
                // throwing overload is logged before the next is tried.
                var listToolsMethods = _mcpClient.GetType().GetMethods()
                    .Where(m => m.Name == "ListToolsAsync")
                    .ToArray();

                foreach (var listToolsMethod in listToolsMethods)
                {
                    var pars = listToolsMethod.GetParameters();
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), $"Found McpClient.ListToolsAsync({string.Join(", ", pars.Select(p => $"{p.ParameterType.Name} {p.Name}"))})");

                    try
                    {
                        var args = new object[pars.Length];
                        for (int i = 0; i < pars.Length; i++)
                        {
                            if (pars[i].ParameterType == typeof(CancellationToken))
                                args[i] = CancellationToken.None;
                            else
                                args[i] = null!;
                        }

                        var result = await InvokeAsyncMethod(listToolsMethod, _mcpClient, args);
                        tools = result;
                        if (tools != null) break;
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), $"ListToolsAsync overload failed: {ex.InnerException?.Message ?? ex.Message}");
                    }
                }

                // Fallback: a static ListToolsAsync on a type named McpClientExtensions, in any
                // loaded assembly whose name starts with ModelContextProtocol. Arguments depend on
                // parameter count: 1 gives the client, 2 gives client and token, any other count
                // gives client, null and token. An exception here is not caught per assembly; it
                // ends discovery through the outer catch.
                if (tools == null)
                {
                    var extAssemblies = AppDomain.CurrentDomain.GetAssemblies().Where(a => a.GetName().Name != null && a.GetName().Name!.StartsWith("ModelContextProtocol", StringComparison.OrdinalIgnoreCase));
                    foreach (var assembly in extAssemblies)
                    {
                        var extType = assembly.GetTypes().FirstOrDefault(t => t.Name == "McpClientExtensions");
                        if (extType == null) continue;
                        var listMethod = extType.GetMethods().FirstOrDefault(m => m.Name == "ListToolsAsync");
                        if (listMethod == null) continue;

                        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), $"Found McpClientExtensions.ListToolsAsync({string.Join(", ", listMethod.GetParameters().Select(p => p.ParameterType.Name))})");

                        var plist = listMethod.GetParameters().Length switch
                        {
                            1 => new object[] { _mcpClient },
                            2 => new object[] { _mcpClient, CancellationToken.None },
                            _ => new object[] { _mcpClient, null!, CancellationToken.None }
                        };

                        var result = await InvokeAsyncMethod(listMethod, null, plist);
                        tools = result;
                        if (tools != null) break;
                    }
                }

                if (tools == null)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), $"ListToolsAsync not found or returned null. No tools discovered.");
                    return;
                }

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), $"Tools result type: {tools.GetType().FullName}");

                int toolCount = 0;
                // The result is treated as a non-generic IEnumerable, and each element is read
                // dynamically, so any element type with Name, Description and JsonSchema members
                // works. An element that throws is logged and skipped. An element whose Name is
                // null or empty gets no entry.
                foreach (dynamic tool in (System.Collections.IEnumerable)tools)
                {
                    try
                    {
                        string toolName = tool.Name?.ToString() ?? "";
                        string toolDescription = tool.Description?.ToString() ?? "";

                        if (!string.IsNullOrEmpty(toolName))
                        {
                            toolCount++;
                            
                            // Extract parameters from dynamic object
                            var toolParameters = new Dictionary<string, object>();
                            var toolRequiredFields = new string[0];
                            
                            try
                            {
                                // Log the tool's available properties
                                dynamic toolDynamic = tool;
                                // Property names are gathered only for the log; the schema is read
                                // separately below.
                                var toolType = toolDynamic.GetType();
                                var properties = toolType.GetProperties();
                                
                                var propNames = new List<string>();
                                foreach (var prop in properties)
                                    propNames.Add(prop.Name);
                                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), $"Tool '{toolName}' available properties: {string.Join(", ", propNames)}");
                                
                                object? inputSchema = null;
                                
                                // Try to get JsonSchema via dynamic binding
                                try
                                {
                                    // Reads the schema through dynamic binding first. If binding
                                    // throws, reflection reads a public JsonSchema property
                                    // instead, which yields null when the property is absent.
                                    inputSchema = toolDynamic.JsonSchema;
                                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), $"Tool '{toolName}' JsonSchema via dynamic: {inputSchema != null}");
                                }
                                catch (Exception dynEx)
                                {
                                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), $"Tool '{toolName}' dynamic access failed: {dynEx.Message}");
                                    // Fallback to reflection if dynamic fails
                                    inputSchema = GetPropertyValue(toolDynamic, "JsonSchema");
                                }
                                
                                if (inputSchema != null)
                                {
                                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), $"Tool '{toolName}' has JsonSchema of type: {inputSchema.GetType().FullName}");
                                    
                                    // Try to parse as JsonElement (how we expect it from the dynamic binding)
                                    if (inputSchema is JsonElement jsonElement)
                                    {
                                        // Parse properties from JsonElement (schema structure)
                                        if (jsonElement.TryGetProperty("properties", out var propertiesElement))
                                        {
                                            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), $"Tool '{toolName}' has properties in JsonSchema");
                                            
                                            // Only a JsonElement schema with a properties object
                                            // is parsed. For example, properties
                                            // {"q":{"type":"string","description":"query"},"tags":{"type":"array","items":{"type":"string"}}}
                                            // with required ["q"] gives q with type string and
                                            // description query, tags with type array, an empty
                                            // description and the items schema, and Required =
                                            // ["q"]. A JSON null in the required array becomes an
                                            // empty string.
                                            var requiredSet = new HashSet<string>();
                                            
                                            // Get required fields
                                            if (jsonElement.TryGetProperty("required", out var requiredElement) && requiredElement.ValueKind == JsonValueKind.Array)
                                            {
                                                foreach (var req in requiredElement.EnumerateArray())
                                                {
                                                    requiredSet.Add(req.GetString() ?? "");
                                                }
                                            }
                                            
                                            // Parse each property
                                            foreach (var kvp in propertiesElement.EnumerateObject())
                                            {
                                                var aparamName = kvp.Name;
                                                var propSchema = kvp.Value;
                                                
                                                // Extract type and description from property schema
                                                var paramType = "string";
                                                var paramDesc = "";
                                                
                                                // A missing type defaults to string. If type is not
                                                // a JSON string, for example an array of type names,
                                                // GetString throws. The catch below then ends
                                                // extraction, and the tool is registered with the
                                                // parameters read so far and no required list.
                                                if (propSchema.TryGetProperty("type", out var typeElement))
                                                    paramType = typeElement.GetString() ?? "string";
                                                
                                                if (propSchema.TryGetProperty("description", out var descElement))
                                                    paramDesc = descElement.GetString() ?? "";
                                                
                                                // Handle array types
                                                if (paramType == "array")
                                                {
                                                    // The items schema is converted from its raw JSON
                                                    // into a Newtonsoft object so it serializes back as
                                                    // JSON in the published topics. It falls back to
                                                    // type string when items is absent or deserializes
                                                    // to null.
                                                    object itemType = new { type = "string" };
                                                    if (propSchema.TryGetProperty("items", out var itemsElement))
                                                    {
                                                        itemType = JsonConvert.DeserializeObject(itemsElement.GetRawText()) ?? new { type = "string" };
                                                    }
                                                    toolParameters[aparamName] = new { type = paramType, description = paramDesc, items = itemType };
                                                }
                                                else
                                                {
                                                    toolParameters[aparamName] = new { type = paramType, description = paramDesc };
                                                }
                                            }
                                            
                                            // Required names are taken only when the schema has
                                            // properties. A schema that has required but no
                                            // properties gives an empty list.
                                            toolRequiredFields = requiredSet.ToArray();
                                            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), $"Tool '{toolName}' extracted {toolParameters.Count} parameters, {toolRequiredFields.Length} required");
                                        }
                                        else
                                        {
                                            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), $"Tool '{toolName}' JsonSchema has no 'properties' field (tool may have no parameters)");
                                        }
                                    }
                                    else
                                    {
                                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), $"Tool '{toolName}' JsonSchema is not a JsonElement, it's: {inputSchema.GetType().FullName}");
                                    }
                                }
                                else
                                {
                                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), $"Tool '{toolName}' has no JsonSchema");
                                }
                            }
                            catch (Exception paramEx)
                            {
                                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), $"Error extracting parameters for tool '{toolName}': {paramEx.Message}");
                                // Continue even if parameter extraction fails
                            }
                            
                            // Registered even when schema parsing failed, with whatever parameters
                            // were collected. A later element with the same name overwrites the
                            // earlier entry.
                            _availableTools[toolName] = new 
                            { 
                                Name = toolName, 
                                Description = toolDescription,
                                Parameters = toolParameters,
                                Required = toolRequiredFields
                            };
                        }
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), $"Error processing tool: {ex.Message}");
                    }
                }

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), $"Discovered {_availableTools.Count} tools from MCP server");
                
                // Publish tools to system topics immediately
                await PublishToolsToSystemTopics();
            }
            catch (Exception ex)
            {
                // Any other failure clears the table so no partial tool list stays, counts an
                // error and returns normally. ConnectToMcpServerAsync therefore still marks the
                // route as connected.
                Status.RecordError();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(DiscoverToolsFromServerAsync), $"Error discovering tools: {ex.Message}");
                _availableTools.Clear();
            }
        }

        /// <summary>
        /// mappingName is used as the tool name. A payload that is a JSON object becomes one
        /// argument per top-level key, with System.Text.Json giving each value as a JsonElement;
        /// for example, {"q":"x","n":2} gives arguments q and n. Invalid JSON, or JSON that is not
        /// an object such as an array or plain text like hello, becomes a single argument named
        /// data. An empty payload sends no arguments.
        /// </summary>
        public async Task TriggerAsync(string topic, string payload, string mappingName)
        {
            try
            {
                // mappingName is the tool name, payload contains parameters
                var arguments = new Dictionary<string, object>();

                // Try to parse payload as JSON to extract parameters
                if (!string.IsNullOrEmpty(payload))
                {
                    try
                    {
                        var parsedPayload = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(payload);
                        if (parsedPayload != null)
                        {
                            foreach (var kvp in parsedPayload)
                            {
                                arguments[kvp.Key] = kvp.Value;
                            }
                        }
                    }
                    catch
                    {
                        // If JSON parsing fails, treat as single parameter
                        arguments["data"] = payload;
                    }
                }

                // The JSON string returned by ExecuteToolAsync is not used here.
                await ExecuteToolAsync(mappingName, arguments);
                Status.RecordSuccess();
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(TriggerAsync), $"Successfully triggered tool '{mappingName}'");
            }
            catch (Exception ex)
            {
                Status.RecordError();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(TriggerAsync), $"Error in TriggerAsync: {ex.Message}");
            }
        }

        /// <summary>
        /// Checks the name and the client, tries instance CallToolAsync overloads that take the
        /// tool name first, then falls back to an extension method. It times the call, updates the
        /// tool's statistics and returns a JSON envelope with success, toolName, route, a UTC
        /// timestamp, executionTimeMs, and either result or error. Exceptions are caught and turned
        /// into the success=false form.
        /// </summary>
        public async Task<string> ExecuteToolAsync(string toolName, Dictionary<string, object> arguments)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var executionStart = DateTime.UtcNow;
            try
            {
                // The name must be in the discovered table, so a tool the server adds after
                // discovery is rejected. The error message lists the names that are known.
                if (!_availableTools.ContainsKey(toolName))
                {
                    throw new Exception($"Tool '{toolName}' not found. Available tools: {string.Join(", ", _availableTools.Keys)}");
                }

                if (_mcpClient == null)
                    throw new InvalidOperationException("MCP client is not connected");

                object? result = null;

                // Only CallToolAsync overloads whose first parameter is a string are tried.
                var callToolMethods = _mcpClient.GetType().GetMethods()
                    .Where(m => m.Name == "CallToolAsync" && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(string))
                    .ToArray();

                foreach (var callToolMethod in callToolMethods)
                {
                    var pars = callToolMethod.GetParameters();
                    try
                    {
                        var args = new object?[pars.Length];
                        args[0] = toolName;
                        // After the name, token parameters get None, any IReadOnlyDictionary<,>
                        // parameter gets the arguments dictionary, and anything else gets null. If
                        // reflection cannot convert the dictionary to that parameter type, the
                        // invocation throws, and the failure is logged before the next overload is
                        // tried.
                        for (int i = 1; i < pars.Length; i++)
                        {
                            if (pars[i].ParameterType == typeof(CancellationToken))
                                args[i] = CancellationToken.None;
                            else if (pars[i].ParameterType.IsGenericType && pars[i].ParameterType.GetGenericTypeDefinition() == typeof(IReadOnlyDictionary<,>))
                                args[i] = arguments; // assume arguments dict matches
                            else
                                args[i] = null;
                        }

                        result = await InvokeAsyncMethod(callToolMethod, _mcpClient, args);
                        if (result != null) break;
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(ExecuteToolAsync), $"CallToolAsync overload ({pars.Length} params) failed: {ex.InnerException?.Message ?? ex.Message}");
                    }
                }

                // In the extension fallback, the parameter count decides the argument array. Four
                // or more parameters get client, name, arguments, null, null and token; exactly
                // three get client, name and token; fewer get client and name only. Exceptions
                // here go to the outer catch instead of moving to the next assembly.
                if (result == null)
                {
                    var mcpAssemblies = AppDomain.CurrentDomain.GetAssemblies()
                        .Where(a => a.GetName().Name != null && a.GetName().Name!.StartsWith("ModelContextProtocol", StringComparison.OrdinalIgnoreCase));

                    foreach (var assembly in mcpAssemblies)
                    {
                        var extType = assembly.GetTypes().FirstOrDefault(t => t.Name == "McpClientExtensions");
                        if (extType == null) continue;

                        var callMethod = extType.GetMethods().FirstOrDefault(m => m.Name == "CallToolAsync");
                        if (callMethod == null) continue;

                        var pars = callMethod.GetParameters();
                        object?[] parameters;
                        if (pars.Length >= 4)
                        {
                            parameters = new object?[] { _mcpClient, toolName, arguments, null, null, CancellationToken.None };
                        }
                        else if (pars.Length == 3)
                        {
                            parameters = new object?[] { _mcpClient, toolName, CancellationToken.None };
                        }
                        else
                        {
                            parameters = new object?[] { _mcpClient, toolName };
                        }

                        result = await InvokeAsyncMethod(callMethod, null, parameters);
                        if (result != null) break;
                    }
                }

                if (result == null)
                {
                    throw new Exception($"CallToolAsync not found or returned null for tool '{toolName}'");
                }

                // The elapsed time covers the reflection lookups and any failed overload attempts
                // as well as the server call itself.
                stopwatch.Stop();
                Status.RecordSuccess();
                UpdateToolCapability(toolName, stopwatch.ElapsedMilliseconds, success: true, executionStart: executionStart);
                // DateTime.UtcNow is formatted with a literal Z suffix. The raw SDK result object
                // is serialized by Newtonsoft under result.
                return JsonConvert.SerializeObject(new { success = true, toolName, route = Name, timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), executionTimeMs = stopwatch.ElapsedMilliseconds, result });
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                Status.RecordError();
                // Failures update the statistics too, including rejected unknown names, so such a
                // name gets its own capability entry.
                UpdateToolCapability(toolName, stopwatch.ElapsedMilliseconds, success: false, executionStart: executionStart, error: ex.Message);
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(ExecuteToolAsync), $"Error executing tool '{toolName}': {ex.Message}");
                return JsonConvert.SerializeObject(new { success = false, toolName, route = Name, timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), executionTimeMs = stopwatch.ElapsedMilliseconds, error = ex.Message });
            }
        }

        /// <summary>
        /// Keeps running per-tool statistics. The first call creates an entry with count 1 and that
        /// call's latency as average, minimum and maximum; later calls update the entry in place.
        /// Every call then queues a background publish of the current values.
        /// </summary>
        private void UpdateToolCapability(string toolName, long latencyMs, bool success, DateTime executionStart, string error = "")
        {
            var capability = _toolCapabilities.AddOrUpdate(
                toolName,
                new ToolCapability
                {
                    ToolName = toolName,
                    ExecutionCount = 1,
                    AverageLatencyMs = latencyMs,
                    MinLatencyMs = latencyMs,
                    MaxLatencyMs = latencyMs,
                    SuccessCount = success ? 1 : 0,
                    FailureCount = success ? 0 : 1,
                    FirstExecuted = executionStart,
                    LastExecuted = executionStart,
                    LastError = error
                },
                (key, existing) =>
                {
                    existing.ExecutionCount++;
                    // ExecutionCount has already been incremented, so the previous total is the
                    // average times (count - 1). For example, three calls averaging 100 ms and
                    // then a call of 150 ms give count 4 and (100 × 3 + 150) / 4 = 112.5.
                    existing.AverageLatencyMs = (existing.AverageLatencyMs * (existing.ExecutionCount - 1) + latencyMs) / existing.ExecutionCount;
                    existing.MinLatencyMs = Math.Min(existing.MinLatencyMs, latencyMs);
                    existing.MaxLatencyMs = Math.Max(existing.MaxLatencyMs, latencyMs);
                    existing.LastExecuted = executionStart;
                    if (success)
                        existing.SuccessCount++;
                    else
                    {
                        existing.FailureCount++;
                        // LastError changes only on failure, so a success keeps the previous error
                        // text.
                        existing.LastError = error;
                    }
                    return existing;
                });

            // Publish capability update asynchronously
            _ = Task.Run(async () =>
            {
                try
                {
                    var capabilityJson = JsonConvert.SerializeObject(new
                    {
                        toolName,
                        route = Name,
                        executionCount = capability.ExecutionCount,
                        averageLatencyMs = Math.Round(capability.AverageLatencyMs, 2),
                        minLatencyMs = capability.MinLatencyMs,
                        maxLatencyMs = capability.MaxLatencyMs,
                        successCount = capability.SuccessCount,
                        failureCount = capability.FailureCount,
                        reliabilityPercent = Math.Round(capability.ReliabilityPercent, 2),
                        performanceRating = capability.PerformanceRating,
                        reliabilityRating = capability.ReliabilityRating,
                        firstExecuted = capability.FirstExecuted.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        lastExecuted = capability.LastExecuted.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                        lastError = capability.LastError,
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    }, Formatting.Indented);

                    // Sent to the tool's Capability topic under the route's Tools path, one topic
                    // per tool.
                    StationRuntime.SendPublishOfTopic(
                        $"$SYS/Calrorel/Routes/{Name}/Tools/{toolName}/Capability",
                        capabilityJson,
                        "McpClientRoute",
                        0,
                        true
                    );
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(UpdateToolCapability), $"Error publishing capability: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Publishes a summary topic with the tool names and count, then one topic per tool with
        /// its description, parameters, usage example, command templates and a capability block. It
        /// runs after discovery, so the capability figures here reflect the statistics at that
        /// moment; later changes are published only to the Capability topics.
        /// </summary>
        private async Task PublishToolsToSystemTopics()
        {
            try
            {
                // Publish list of available tools under system topics
                var availableToolsJson = JsonConvert.SerializeObject(new
                {
                    routeName = Name,
                    routeType = "MCP",
                    toolsCount = _availableTools.Count,
                    tools = _availableTools.Keys.ToArray(),
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                }, Formatting.Indented);

                StationRuntime.SendPublishOfTopic(
                    $"$SYS/Calrorel/Routes/{Name}/Tools",
                    availableToolsJson,
                    "McpClientRoute",
                    0,
                    true
                );

                // Publish individual tool details with capabilities
                foreach (var tool in _availableTools)
                {
                    // Statistics survive StopAsync, so after a restart a tool can show earlier
                    // counts here.
                    var hasCapability = _toolCapabilities.TryGetValue(tool.Key, out var capability);
                    
                    // Reads the Parameters property of the anonymous record. If the value is
                    // missing or of another type, an empty dictionary is used.
                    var toolParams = GetPropertyValue(tool.Value, "Parameters") as Dictionary<string, object> ?? new Dictionary<string, object>();
                    // Both capability shapes have the same property names and types, so the
                    // conditional produces one anonymous type. A tool never called gets zeros and
                    // UNKNOWN. The trigger and store strings embed the route name and tool name in
                    // quotes and keep payload and data as literal placeholders.
                    var toolJson = JsonConvert.SerializeObject(new
                    {
                        toolName = tool.Key,
                        route = Name,
                        type = "MCP",
                        description = GetPropertyValue(tool.Value, "Description") ?? "",
                        parameters = toolParams,
                        usageExample = GenerateUsageExample(tool.Key, toolParams),
                        triggerCommand = $"TRIGGER \"{Name}\" WITH \"{tool.Key}\" FOR payload",
                        storeCommand = $"STORE TO \"{Name}\" TARGET \"{tool.Key}\" PAYLOAD data",
                        capability = hasCapability ? new
                        {
                            executionCount = capability.ExecutionCount,
                            averageLatencyMs = Math.Round(capability.AverageLatencyMs, 2),
                            performanceRating = capability.PerformanceRating,
                            reliabilityPercent = Math.Round(capability.ReliabilityPercent, 2),
                            reliabilityRating = capability.ReliabilityRating,
                            lastExecuted = capability.LastExecuted != DateTime.MinValue ? capability.LastExecuted.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") : "never"
                        } : new
                        {
                            executionCount = 0,
                            averageLatencyMs = 0.0,
                            performanceRating = "UNKNOWN",
                            reliabilityPercent = 0.0,
                            reliabilityRating = "UNKNOWN",
                            lastExecuted = "never"
                        },
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    }, Formatting.Indented);

                    StationRuntime.SendPublishOfTopic(
                        $"$SYS/Calrorel/Routes/{Name}/Tools/{tool.Key}",
                        toolJson,
                        "McpClientRoute",
                        0,
                        true
                    );
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(PublishToolsToSystemTopics), $"Error publishing tools: {ex.Message}");
            }
        }

        /// <summary>
        /// Only logs the event name; no tool is called.
        /// </summary>
        public async Task ExecuteEventAsync(string eventName, Dictionary<string, object> context)
        {
            // Handle MCP events if needed
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(McpClientRoute), nameof(ExecuteEventAsync), $"Event '{eventName}' executed");
        }

        /// <summary>
        /// Returns the dictionary's live Values view rather than a copy, so later AddEvent or
        /// RemoveEvent calls show through it.
        /// </summary>
        public IEnumerable<DatabaseEvent> GetEvents()
        {
            return _events.Values;
        }

        public void RemoveEvent(string eventName)
        {
            _events.Remove(eventName);
        }

        public void AddEvent(DatabaseEvent dbEvent)
        {
            _events[dbEvent.Name] = dbEvent;
        }

        /// <summary>
        /// Fire-and-forget: returns immediately and runs the tool on a background task. The whole
        /// payload is passed as a single data argument, and the outcome is visible only in the
        /// route status and the log.
        /// </summary>
        public void Store(string targetName, string payload, Dictionary<string, ModelProvider.ModelField>? fields = null)
        {
            // MCP routes can store by executing tools
            _ = Task.Run(async () =>
            {
                try
                {
                    await ExecuteToolAsync(targetName, new Dictionary<string, object> { ["data"] = payload });
                    Status.RecordSuccess();
                }
                catch (Exception ex)
                {
                    Status.RecordError();
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(Store), $"Error: {ex.Message}");
                }
            });
        }

        /// <summary>
        /// Awaited form of Store with the same single data argument.
        /// </summary>
        public async Task StoreAsync(string targetName, string payload, Dictionary<string, ModelProvider.ModelField>? fields = null)
        {
            try
            {
                await ExecuteToolAsync(targetName, new Dictionary<string, object> { ["data"] = payload });
                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                Status.RecordError();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(McpClientRoute), nameof(StoreAsync), $"Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns a snapshot of the tool table. Later discovery does not change the returned
        /// dictionary, though the tool records inside it are the same objects.
        /// </summary>
        public Dictionary<string, object> GetAvailableTools()
        {
            return new Dictionary<string, object>(_availableTools);
        }

        /// <summary>
        /// Returns null for an unknown tool name.
        /// </summary>
        public object? GetTool(string toolName)
        {
            _availableTools.TryGetValue(toolName, out var tool);
            return tool;
        }

        public Dictionary<string, ToolCapability> GetToolCapabilities()
        {
            return new Dictionary<string, ToolCapability>(_toolCapabilities);
        }

        /// <summary>
        /// Invokes a reflected method and unwraps its result. A Task is awaited and its Result read
        /// by reflection. A type with an AsTask method, such as ValueTask, is converted and handled
        /// the same way. Anything else is returned as is. A synchronous throw surfaces as
        /// TargetInvocationException from Invoke, while a faulted task rethrows its own exception
        /// at the await.
        /// </summary>
        private static async Task<object?> InvokeAsyncMethod(MethodInfo method, object? target, object?[] args)
        {
            var result = method.Invoke(target, args);
            if (result == null) return null;

            var resultType = result.GetType();

            if (result is Task task)
            {
                await task;
                return resultType.GetProperty("Result")?.GetValue(result);
            }

            var asTask = resultType.GetMethod("AsTask");
            if (asTask != null)
            {
                var maybeTask = (Task)asTask.Invoke(result, null)!;
                await maybeTask;
                return maybeTask.GetType().GetProperty("Result")?.GetValue(maybeTask);
            }

            return result;
        }

        /// <summary>
        /// Looks up a public instance property by name. It returns null for a null object, a
        /// missing property or a getter that throws.
        /// </summary>
        private static object? GetPropertyValue(object obj, string propertyName)
        {
            try
            {
                if (obj == null) return null;
                var prop = obj.GetType().GetProperty(propertyName);
                return prop?.GetValue(obj);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Builds a sample call line, e.g. tool search with parameters query and limit gives CALL
        /// MCP "search" WITH (query = {query}, limit = {limit}) RETURN AS {result}. Parameters
        /// appear in the dictionary's enumeration order, and a tool without parameters gets an
        /// empty WITH ().
        /// </summary>
        private static string GenerateUsageExample(string toolName, Dictionary<string, object> parameters)
        {
            if (parameters.Count == 0)
            {
                return $"CALL MCP \"{toolName}\" WITH () RETURN AS {{result}}";
            }

            var paramList = new List<string>();
            foreach (var (paramName, paramInfo) in parameters)
            {
                paramList.Add($"{paramName} = {{{paramName}}}");
            }
            var paramStr = string.Join(", ", paramList);
            return $"CALL MCP \"{toolName}\" WITH ({paramStr}) RETURN AS {{result}}";
        }

        /// <summary>
        /// Uses the first config block whose type equals MCP_CONFIG, ignoring case, and throws
        /// ArgumentException when there is none. Command and URL default to empty strings;
        /// ClientName has its own default.
        /// </summary>
        public static McpConfig GetMcpConfig(RouteProvider route)
        {
            var mcpConfigBlock = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("MCP_CONFIG", StringComparison.OrdinalIgnoreCase)) ?? throw new ArgumentException("Missing MCP_CONFIG block");

            var config = new McpConfig
            {
                ServerCommand = RouteHandler.GetResolvedSetting(mcpConfigBlock.Settings, "SERVER_COMMAND", ""),
                ClientName = RouteHandler.GetResolvedSetting(mcpConfigBlock.Settings, "CLIENT_NAME", "CyleLix"),
                ServerUrl = RouteHandler.GetResolvedSetting(mcpConfigBlock.Settings, "SERVER_URL", "")
            };

            var args = RouteHandler.GetResolvedSetting(mcpConfigBlock.Settings, "SERVER_ARGUMENTS", "");
            if (!string.IsNullOrEmpty(args))
            {
                // Splits on commas, drops empty entries and trims each one. For example, "-a,
                // b,,c" becomes -a, b and c. An entry of only spaces survives the split and
                // becomes an empty argument after trimming.
                config.ServerArguments = args.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(arg => arg.Trim()).ToList();
            }

            foreach (var kvp in mcpConfigBlock.Settings)
            {
                // The prefix match is case-sensitive. For example, SERVER_ENV:LOG_LEVEL sets the
                // variable LOG_LEVEL, and a key that is only the prefix is ignored. Each value is
                // resolved through GetResolvedSetting using its full key, like the other settings.
                if (kvp.Key.StartsWith("SERVER_ENV:", StringComparison.Ordinal))
                {
                    var envKey = kvp.Key.Substring("SERVER_ENV:".Length);
                    if (!string.IsNullOrEmpty(envKey))
                    {
                        config.EnvironmentVariables[envKey] = RouteHandler.GetResolvedSetting(mcpConfigBlock.Settings, kvp.Key, "");
                    }
                }
            }

            return config;
        }
    }
}
