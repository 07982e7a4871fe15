using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MQTTnet;
using TalroTix.MQTT;
using TalroTix.Station;
using Xunit;

namespace Calrorel.Tests.Station;

/// <summary>
/// Starts the built program (src/bin/&lt;configuration&gt;/&lt;tfm&gt;/Calrorel.dll, the build this test
/// project references) as a child process on a temporary CALROREL_DATA_PATH with free ports, and
/// stops it at the end. Use it through <see cref="StationCollection"/>:
/// <c>[Collection(StationCollection.Name)]</c> and a constructor taking <see cref="StationFixture"/>.
/// </summary>
public sealed class StationFixture : IAsyncLifetime
{
    public const string RootUser = "root";
    public const string RootPassword = "calrorel";
    public const string CommandTopic = "$SYS/Calrorel/Command";
    public const string ReplyTopic = "$SYS/Calrorel/Command/Response";

    public string DataPath { get; } = Path.Combine(Path.GetTempPath(), "calrorel-test-" + Guid.NewGuid().ToString("N")[..8]);
    public int MqttPort { get; private set; }
    public int WebSocketPort { get; private set; }

    /// <summary>What the program wrote to stdout and stderr, for failure messages.</summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    private readonly StringBuilder _output = new();
    private readonly SemaphoreSlim _commandLock = new(1, 1);
    private Process? _process;
    private IMqttClient? _commandClient;
    private TaskCompletionSource<string>? _pendingReply;

    public async Task InitializeAsync()
    {
        MqttPort = FreePort();
        WebSocketPort = FreePort();
        WriteBrokerConfig();
        await StartAsync();
    }

    public async Task DisposeAsync()
    {
        await StopAsync();
        try { Directory.Delete(DataPath, true); } catch { }
    }

    /// <summary>Stops the program and starts it again on the same data folder.</summary>
    public async Task RestartAsync()
    {
        await StopAsync();
        await StartAsync();
    }

    /// <summary>
    /// Connects a client (root by default) over TCP, or over WebSocket at /mqtt; a refused
    /// connect throws InvalidOperationException naming the reason code.
    /// </summary>
    public async Task<IMqttClient> ConnectAsync(string? user = RootUser, string? password = RootPassword, bool webSocket = false)
    {
        var client = new MqttClientFactory().CreateMqttClient();
        // The broker runs a command inside its sender's publish, so that client's pings wait for
        // it: the keep-alive outlasts the longest command, or the client drops before its reply.
        var options = new MqttClientOptionsBuilder().WithClientId("test-" + Guid.NewGuid().ToString("N")[..12]).WithTimeout(TimeSpan.FromSeconds(10))
            .WithKeepAlivePeriod(TimeSpan.FromSeconds(ReloadSeconds));
        options = webSocket
            ? options.WithWebSocketServer(o => o.WithUri($"ws://127.0.0.1:{WebSocketPort}/mqtt"))
            : options.WithTcpServer("127.0.0.1", MqttPort);
        if (user != null)
            options = options.WithCredentials(user, password);
        var result = await client.ConnectAsync(options.Build());
        if (result.ResultCode != MqttClientConnectResultCode.Success)
        {
            client.Dispose();
            throw new InvalidOperationException($"Connect refused: {result.ResultCode}");
        }
        return client;
    }

    /// <summary>
    /// Publishes <paramref name="command"/> on $SYS/Calrorel/Command as root and returns the next
    /// reply on $SYS/Calrorel/Command/Response.
    /// </summary>
    /// <summary>
    /// The wait for a command that reloads the actions (-removeModel, -removeAllModels): it starts
    /// every route again, and each MCP client route waits 10 s for its server.
    /// </summary>
    public const int ReloadSeconds = 90;

    public async Task<string> SendCommandAsync(string command, int timeoutSeconds = 20)
    {
        await _commandLock.WaitAsync();
        try
        {
            if (_commandClient is not { IsConnected: true })
            {
                _commandClient = await ConnectAsync();
                _commandClient.ApplicationMessageReceivedAsync += e =>
                {
                    if (e.ApplicationMessage.Topic == ReplyTopic)
                        _pendingReply?.TrySetResult(e.ApplicationMessage.ConvertPayloadToString());
                    return Task.CompletedTask;
                };
                await _commandClient.SubscribeAsync(ReplyTopic);
            }

            _pendingReply = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _commandClient.PublishStringAsync(CommandTopic, command);
            var done = await Task.WhenAny(_pendingReply.Task, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds)));
            if (done != _pendingReply.Task)
                throw new TimeoutException($"No reply to '{command}' on {ReplyTopic}.\n{Tail(Output)}");
            return await _pendingReply.Task;
        }
        finally
        {
            _commandLock.Release();
        }
    }

    /// <summary>
    /// Subscribes <paramref name="client"/> to <paramref name="topicFilter"/> and returns the first
    /// payload on a matching topic that satisfies <paramref name="match"/>.
    /// </summary>
    public static async Task<(string Topic, string Payload)> WaitForMessageAsync(IMqttClient client, string topicFilter,
        Func<string, string, bool>? match = null, int timeoutSeconds = 20, Func<Task>? afterSubscribe = null)
    {
        var received = new TaskCompletionSource<(string, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
        Task Handler(MqttApplicationMessageReceivedEventArgs e)
        {
            var topic = e.ApplicationMessage.Topic;
            var payload = e.ApplicationMessage.ConvertPayloadToString();
            if (MqttTopicFilterComparer.Compare(topic, topicFilter) == MqttTopicFilterCompareResult.IsMatch && (match == null || match(topic, payload)))
                received.TrySetResult((topic, payload));
            return Task.CompletedTask;
        }
        client.ApplicationMessageReceivedAsync += Handler;
        try
        {
            await client.SubscribeAsync(topicFilter);
            if (afterSubscribe != null)
                await afterSubscribe();
            var done = await Task.WhenAny(received.Task, Task.Delay(TimeSpan.FromSeconds(timeoutSeconds)));
            if (done != received.Task)
                throw new TimeoutException($"Nothing arrived on {topicFilter}.");
            return await received.Task;
        }
        finally
        {
            client.ApplicationMessageReceivedAsync -= Handler;
        }
    }

    /// <summary>
    /// The broker settings the first start would write, with free ports on loopback, written with
    /// the program's own config code before the start, and an audit key.
    /// </summary>
    private void WriteBrokerConfig()
    {
        Directory.CreateDirectory(DataPath);
        // The audit trail's own key, so -auditQuery and -decryptAudit can read it back.
        File.WriteAllText(Path.Combine(DataPath, "audit.key"), Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)));
        var config = new MqttServiceConfiguration
        {
            Name = "Calrorel DataHub",
            AnonymousLogin = true,
            BindIPForMQTT = "127.0.0.1",
            BindIPForMQTTwithTls = "127.0.0.1",
            BindIpForWebSockets = "127.0.0.1",
            BindIpForWebSocketsTls = "127.0.0.1",
            Port = MqttPort,
            WebsocketPort = WebSocketPort,
            TlsPort = FreePort(),
            WebsocketPortTls = FreePort(),
            MaxPendingMessagesPerClient = 20000
        };
        var previous = StationRuntime.CFBasePath;
        StationRuntime.CFBasePath = DataPath;
        try
        {
            StationRuntime.CreateOrUpdateConfig(config, StationRuntime.ConfigPathBroker, true);
        }
        finally
        {
            StationRuntime.CFBasePath = previous;
        }
    }

    private async Task StartAsync()
    {
        // tests/Calrorel.Tests/bin/<configuration>/<tfm>/ → src/bin/<configuration>/<tfm>/
        var testDir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var programDir = Path.GetFullPath(Path.Combine(testDir.FullName, "..", "..", "..", "..", "..", "src", "bin", testDir.Parent!.Name, testDir.Name));
        var program = Path.Combine(programDir, "Calrorel.dll");
        if (!File.Exists(program))
            throw new FileNotFoundException("The built program was not found.", program);

        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = programDir,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        start.ArgumentList.Add(program);
        start.Environment["CALROREL_DATA_PATH"] = DataPath;

        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // Up when root can connect.
        var deadline = DateTime.UtcNow.AddSeconds(90);
        while (true)
        {
            if (_process.HasExited)
                throw new InvalidOperationException($"The station exited with code {_process.ExitCode}.\n{Tail(Output)}");
            try
            {
                using var probe = await ConnectAsync();
                await probe.DisconnectAsync();
                return;
            }
            catch when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(500);
            }
        }
    }

    private async Task StopAsync()
    {
        if (_commandClient != null)
        {
            try { await _commandClient.DisconnectAsync(); } catch { }
            _commandClient.Dispose();
            _commandClient = null;
        }
        if (_process is { HasExited: false })
        {
            _process.Kill(entireProcessTree: true);
            await _process.WaitForExitAsync();
        }
        _process?.Dispose();
        _process = null;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string Tail(string text) => text.Length > 4000 ? text[^4000..] : text;
}

/// <summary>
/// The shared station: one program for every test class in the collection.
/// </summary>
[CollectionDefinition(Name)]
public class StationCollection : ICollectionFixture<StationFixture>
{
    public const string Name = "Station";
}
