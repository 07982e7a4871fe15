using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Calrorel.Stubs;
using TalroTix.Station;

namespace Calrorel.Tests.Ai;

/// <summary>
/// Starts the LLM stand-in (stubs/LlmService) on a free loopback port for a test class, and
/// records what the station publishes through StationRuntime.
/// </summary>
public sealed class LlmServiceFixture : IDisposable
{
    public LlmService Llm { get; } = new("stand-in");
    public ConcurrentQueue<(string Topic, string Payload, bool Retain)> Published { get; } = new();
    public event Action<string, string>? OnPublish;

    public LlmServiceFixture()
    {
        Llm.Start(FreePort());
        StationRuntime.onUpdateTopicFromScripts += Record;
    }

    private void Record(string topic, string payload, string clientId, int qos, bool retain)
    {
        Published.Enqueue((topic, payload, retain));
        OnPublish?.Invoke(topic, payload);
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        StationRuntime.onUpdateTopicFromScripts -= Record;
        Llm.Stop();
    }
}
