using System.Diagnostics;
using Newtonsoft.Json.Linq;
using TalroTix.Routes.AI;
using TalroTix.Routes.MCP;
using Xunit;

namespace Calrorel.Tests.Ai;

public class McpClientTests : IClassFixture<LlmServiceFixture>
{
    /// <summary>A short stdio MCP server: newline-delimited JSON-RPC with one tool, "add".</summary>
    private const string StdioPeer = """
import json, os, sys
open(sys.argv[1], "w").write(str(os.getpid()))
tools = [{"name": "add", "description": "Adds a and b",
          "inputSchema": {"type": "object", "properties": {"a": {"type": "number"}, "b": {"type": "number"},
                          "tags": {"type": "array"}}, "required": ["a", "b"]}}]
for line in sys.stdin:
    msg = json.loads(line)
    if "id" not in msg:
        continue
    method, params = msg.get("method"), msg.get("params") or {}
    if method == "initialize":
        result = {"protocolVersion": params.get("protocolVersion"), "capabilities": {"tools": {}},
                  "serverInfo": {"name": "peer", "version": "1"}}
    elif method == "tools/list":
        result = {"tools": tools}
    elif method == "tools/call":
        args = params.get("arguments") or {}
        result = {"content": [{"type": "text", "text": "sum=%g" % (args["a"] + args["b"])}], "isError": False}
    elif method == "ping":
        result = {}
    else:
        print(json.dumps({"jsonrpc": "2.0", "id": msg["id"], "error": {"code": -32601, "message": method}}), flush=True)
        continue
    print(json.dumps({"jsonrpc": "2.0", "id": msg["id"], "result": result}), flush=True)
""";

    private readonly LlmServiceFixture _fx;
    public McpClientTests(LlmServiceFixture fx) => _fx = fx;

    [Fact]
    public async Task StdioServerToolsAreListedCalledAndTheChildEndsOnStop()
    {
        var dir = Directory.CreateTempSubdirectory("calrorel-mcp-");
        var script = Path.Combine(dir.FullName, "peer.py");
        var pidFile = Path.Combine(dir.FullName, "pid");
        File.WriteAllText(script, StdioPeer);
        var route = new McpClientRoute(new McpConfig { ServerCommand = "python3", ServerArguments = { script, pidFile } }, "stdioTools");

        await route.StartAsync();
        var pid = int.Parse(File.ReadAllText(pidFile));
        var listed = JObject.Parse(_fx.Published.Last(p => p.Topic == "$SYS/Calrorel/Routes/stdioTools/Tools").Payload);
        var tool = JObject.Parse(_fx.Published.Last(p => p.Topic == "$SYS/Calrorel/Routes/stdioTools/Tools/add").Payload);
        var result = JObject.Parse(await route.ExecuteToolAsync("add", new Dictionary<string, object> { ["a"] = 2, ["b"] = 3 }));
        await route.StopAsync();

        Assert.Equal(new[] { "add" }, listed["tools"]!.ToObject<string[]>());
        // Parameter descriptors carry the lower-case keys the agent's schema sanitising reads.
        Assert.Equal("number", (string?)tool["parameters"]!["a"]!["type"]);
        Assert.Equal("string", (string?)tool["parameters"]!["tags"]!["items"]!["type"]);
        Assert.True((bool)result["success"]!);
        Assert.Equal("sum=5", (string?)result["result"]!["Content"]![0]!["Text"]);
        Assert.True(Exited(pid), "the stdio server process still runs after StopAsync");
    }

    [Fact]
    public async Task HttpClientListsAndCallsTheStationsOwnMcpServerTools()
    {
        var port = LlmServiceFixture.FreePort();
        var server = new McpServerRoute(new McpServerConfig { HttpHost = "127.0.0.1", HttpPort = port, TransportType = "http" }, "ownServer");
        await server.StartAsync();
        var client = new McpClientRoute(new McpConfig { ServerUrl = $"http://127.0.0.1:{port}/" }, "ownTools");
        try
        {
            await client.StartAsync();
            var listed = JObject.Parse(_fx.Published.Last(p => p.Topic == "$SYS/Calrorel/Routes/ownTools/Tools").Payload);
            var result = JObject.Parse(await client.ExecuteToolAsync("get_broker_info", new Dictionary<string, object>()));

            Assert.Contains("add_route", listed["tools"]!.ToObject<string[]>()!);
            Assert.True((bool)result["success"]!);
            Assert.Equal("ownServer", (string?)JObject.Parse((string)result["result"]!["Content"]![0]!["Text"]!)["routeName"]);
        }
        finally
        {
            await client.StopAsync();
            await server.StopAsync();
        }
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
