using System.Diagnostics;
using Newtonsoft.Json.Linq;
using TalroTix.Routes.AI;
using Xunit;

namespace Calrorel.Tests.Ai;

/// <summary>McpClientRoute against a short stdio MCP server (AiStationTests.StdioPeer).</summary>
public class McpClientTests : IClassFixture<LlmServiceFixture>
{
    private readonly LlmServiceFixture _fx;
    public McpClientTests(LlmServiceFixture fx) => _fx = fx;

    [Fact]
    public async Task TriggerCallsTheMappingsToolAndStopEndsTheStdioServer()
    {
        var dir = Directory.CreateTempSubdirectory("calrorel-mcp-");
        var script = Path.Combine(dir.FullName, "peer.py");
        var pidFile = Path.Combine(dir.FullName, "pid");
        File.WriteAllText(script, AiStationTests.StdioPeer);
        var route = new McpClientRoute(new McpConfig { ServerCommand = "python3", ServerArguments = { script, pidFile } }, "stdioUnit");

        await route.StartAsync();
        var pid = int.Parse(File.ReadAllText(pidFile));
        var tool = JObject.Parse(_fx.Published.Last(p => p.Topic == "$SYS/Calrorel/Routes/stdioUnit/Tools/calc.add").Payload);
        await route.TriggerAsync("", "{\"a\": 1, \"b\": 2}", "calc.add");
        var capabilities = route.GetToolCapabilities();
        await route.StopAsync();
        dir.Delete(true);

        // Parameter descriptors carry the lower-case keys the agent's schema sanitising reads.
        Assert.Equal("number", (string?)tool["parameters"]!["a"]!["type"]);
        Assert.Equal(1, capabilities["calc.add"].SuccessCount);
        Assert.True(Exited(pid), "the stdio server process still runs after StopAsync");
    }

    [Fact]
    public async Task AStartThatFailedIsRetriedByTheNextStart()
    {
        var dir = Directory.CreateTempSubdirectory("calrorel-mcp-");
        var script = Path.Combine(dir.FullName, "peer.py");
        var route = new McpClientRoute(new McpConfig { ServerCommand = "python3", ServerArguments = { script, Path.Combine(dir.FullName, "pid") } }, "stdioRetry");

        await Assert.ThrowsAnyAsync<Exception>(route.StartAsync);
        File.WriteAllText(script, AiStationTests.StdioPeer);
        await route.StartAsync();
        var tools = route.GetAvailableTools().Keys.ToList();
        await route.StopAsync();
        dir.Delete(true);

        Assert.Equal(new[] { "calc.add" }, tools);
    }

    private static bool Exited(int pid)
    {
        for (var i = 0; i < 50; i++)
        {
            try { if (Process.GetProcessById(pid).HasExited) return true; }
            catch (ArgumentException) { return true; }
            Thread.Sleep(100);
        }
        return false;
    }
}
