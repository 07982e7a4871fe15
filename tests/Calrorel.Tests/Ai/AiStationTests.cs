using System.Text;
using Calrorel.Tests.Station;
using ModelContextProtocol;
using ModelContextProtocol.Client;
using MQTTnet;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calrorel.Tests.Ai;

/// <summary>
/// The AI routes from the start: the station on a fresh data folder (its Growth trial allows
/// AGENT, LLM, MCP and MCP_SERVER routes), routes added over the command topic, the LLM stand-in
/// on loopback as their provider.
/// </summary>
[Collection(StationCollection.Name)]
public class AiStationTests : IClassFixture<LlmServiceFixture>
{
    /// <summary>A short stdio MCP server: newline-delimited JSON-RPC with one tool, "calc.add".</summary>
    public const string StdioPeer = """
import json, os, sys
open(sys.argv[1], "w").write(str(os.getpid()))
tools = [{"name": "calc.add", "description": "Adds a and b",
          "inputSchema": {"type": "object", "properties": {"a": {"type": "number"}, "b": {"type": "number"}},
                          "required": ["a", "b"]}}]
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
        result = {"content": [{"type": "text", "text": "sum=%g" % (float(args.get("a", 0)) + float(args.get("b", 0)))}], "isError": False}
    elif method == "ping":
        result = {}
    else:
        print(json.dumps({"jsonrpc": "2.0", "id": msg["id"], "error": {"code": -32601, "message": method}}), flush=True)
        continue
    print(json.dumps({"jsonrpc": "2.0", "id": msg["id"], "result": result}), flush=True)
""";

    private static readonly SemaphoreSlim SetupLock = new(1, 1);
    private static bool _setUp;
    private static int _mcpServerPort;

    private readonly StationFixture _station;
    private readonly LlmServiceFixture _fx;

    public AiStationTests(StationFixture station, LlmServiceFixture fx)
    {
        _station = station;
        _fx = fx;
    }

    /// <summary>
    /// The routes most tests share, added once: an action (so the MCP server offers an
    /// action_ tool), the station's own MCP server over HTTP, an MCP route to it, an MCP route
    /// to a stdio server, and an agent using both.
    /// </summary>
    private async Task SetUpAsync()
    {
        await SetupLock.WaitAsync();
        try
        {
            if (_setUp) return;
            await CommandAsync("""
                -addAction DEFINE ACTION AiEcho
                    ON TOPIC "ai/echo/in" DO
                        PUBLISH TOPIC "ai/echo/out" MESSAGE "echoed"
                """);
            _mcpServerPort = LlmServiceFixture.FreePort();
            await CommandAsync($$"""
                -addRoute DEFINE ROUTE aiServer WITH TYPE MCP_SERVER
                    ADD MCP_CONFIG
                        WITH TRANSPORT_TYPE "http"
                        WITH HTTP_HOST "127.0.0.1"
                        WITH HTTP_PORT {{_mcpServerPort}}
                        WITH DEFAULT_USER "root"
                """);
            await CommandAsync($$"""
                -addRoute DEFINE ROUTE aiTools WITH TYPE MCP
                    ADD MCP_CONFIG
                        WITH SERVER_URL "http://127.0.0.1:{{_mcpServerPort}}/"
                """);
            var dir = Directory.CreateTempSubdirectory("calrorel-ai-");
            File.WriteAllText(Path.Combine(dir.FullName, "peer.py"), StdioPeer);
            await CommandAsync($$"""
                -addRoute DEFINE ROUTE stdioTools WITH TYPE MCP
                    ADD MCP_CONFIG
                        WITH SERVER_COMMAND "python3"
                        WITH SERVER_ARGUMENTS "{{Path.Combine(dir.FullName, "peer.py")}},{{Path.Combine(dir.FullName, "pid")}}"
                """);
            await CommandAsync($$"""
                -addRoute DEFINE ROUTE aiAgent WITH TYPE AGENT
                    ADD AGENT_CONFIG
                        WITH BASE_URL "{{_fx.Llm.BaseUrl}}"
                        WITH MODEL "stand-in"
                        WITH BROKER_TOOLS "true"
                        WITH MCP_ROUTES "aiTools,stdioTools"
                        WITH INTERACTION_TOPIC "ai/agent"
                        WITH TRACE "true"
                """);
            _setUp = true;
        }
        finally
        {
            SetupLock.Release();
        }
    }

    private async Task<string> CommandAsync(string command)
    {
        var reply = await _station.SendCommandAsync(command, timeoutSeconds: 60);
        Assert.Contains("successfully", reply);
        return reply;
    }

    /// <summary>Publishes on the agent's session topic and returns the session's response.</summary>
    private async Task<JObject> AskAsync(IMqttClient client, string interactionTopic, string session, string question)
    {
        var (_, payload) = await StationFixture.WaitForMessageAsync(client, $"{interactionTopic}/{session}/response", timeoutSeconds: 30,
            afterSubscribe: () => client.PublishStringAsync($"{interactionTopic}/{session}/ask", question));
        return JObject.Parse(payload);
    }

    private static async Task<string> RetainedAsync(IMqttClient client, string topic)
        => (await StationFixture.WaitForMessageAsync(client, topic, timeoutSeconds: 10)).Payload;

    [Fact]
    public async Task AgentAnswersAfterABrokerToolRoundAndAnMcpToolRound()
    {
        await SetUpAsync();
        using var client = await _station.ConnectAsync();

        var broker = await AskAsync(client, "ai/agent", "s1", "Which routes are there? Use broker.list_routes");
        var mcp = await AskAsync(client, "ai/agent", "s2", "Ask the station through aiTools__get_broker_info");
        var trace = JObject.Parse(await RetainedAsync(client, "ai/agent/s2/trace"));

        Assert.Equal(1, (int)broker["toolCalls"]!);
        Assert.Contains("\\\"name\\\":\\\"aiServer\\\"", broker.ToString(Newtonsoft.Json.Formatting.None));
        Assert.Equal(1, (int)mcp["toolCalls"]!);
        Assert.Contains("\\\"routeName\\\": \\\"aiServer\\\"", (string?)mcp["result"]);
        Assert.Equal("aiTools.get_broker_info", (string?)trace["iterations"]![0]!["toolCalls"]![0]!["name"]);
        Assert.Equal("completed", (string?)trace["status"]);
    }

    [Fact]
    public async Task McpToolNamesRoundTripForEveryProvider()
    {
        await SetUpAsync();
        await CommandAsync($$"""
            -addRoute DEFINE ROUTE aiOpenAiAgent WITH TYPE AGENT
                ADD AGENT_CONFIG
                    WITH PROVIDER "openai"
                    WITH API_KEY "test-key"
                    WITH BASE_URL "{{_fx.Llm.BaseUrl}}"
                    WITH MODEL "stand-in"
                    WITH MCP_ROUTES "stdioTools"
                    WITH INTERACTION_TOPIC "ai/openai"
            """);
        using var client = await _station.ConnectAsync();

        // The tool's own name holds a dot: "stdioTools__calc.add" as offered to Ollama,
        // "stdioTools__calc__add" as sent to OpenAI-style providers.
        var ollama = await AskAsync(client, "ai/agent", "n1", "Add with stdioTools__calc.add a=2 b=3");
        var openAi = await AskAsync(client, "ai/openai", "n1", "Add with stdioTools__calc__add a=4 b=5");

        Assert.Contains("sum=5", (string?)ollama["result"]);
        Assert.Contains("sum=9", (string?)openAi["result"]);
        Assert.Contains(_fx.Llm.Requests, r => r.Path == "/v1/chat/completions" && r.Authorization == "Bearer test-key");
    }

    [Fact]
    public async Task TheHistoryOfASessionIsUsedOnTheNextQuestion()
    {
        await SetUpAsync();
        using var client = await _station.ConnectAsync();

        await AskAsync(client, "ai/agent", "h1", "How hot is oven 2?");
        var second = await AskAsync(client, "ai/agent", "h1", "And oven 3?");

        Assert.Contains("Earlier questions: How hot is oven 2?", (string?)second["result"]);
    }

    [Fact]
    public async Task CancelEndsARunningSession()
    {
        await SetUpAsync();
        using var client = await _station.ConnectAsync();
        _fx.Llm.DelayMs = 10000;
        try
        {
            var response = StationFixture.WaitForMessageAsync(client, "ai/agent/k1/response", timeoutSeconds: 8);
            await StationFixture.WaitForMessageAsync(client, "ai/agent/k1/stream", (_, p) => p.Contains("\"thinking\""),
                afterSubscribe: () => client.PublishStringAsync("ai/agent/k1/ask", "a long question"));
            await client.PublishStringAsync("ai/agent/k1/cancel", "");

            var result = JObject.Parse((await response).Payload);
            Assert.True((bool)result["cancelled"]!);
        }
        finally
        {
            _fx.Llm.DelayMs = 0;
        }
    }

    [Fact]
    public async Task AnAskUserReplyReachesTheWaitingAgent()
    {
        await CommandAsync($$"""
            -addRoute DEFINE ROUTE aiHelper WITH TYPE AGENT
                ADD AGENT_CONFIG
                    WITH BASE_URL "{{_fx.Llm.BaseUrl}}"
                    WITH MODEL "stand-in"
                    WITH INTERACTION_MODE "interactive"
                    WITH INTERACTION_TOPIC "ai/helper"
            """);
        using var client = await _station.ConnectAsync();
        using var replier = await _station.ConnectAsync();
        replier.ApplicationMessageReceivedAsync += e =>
            replier.PublishStringAsync((string)JObject.Parse(e.ApplicationMessage.ConvertPayloadToString())["replyTopic"]!, "Line 3");
        await replier.SubscribeAsync("ai/helper/u1/ask_user");

        var result = await AskAsync(client, "ai/helper", "u1", "Call agent.ask_user with question=\"Which line?\"");

        Assert.Contains("Tool result: {\"response\":\"Line 3\"}", (string?)result["result"]);
    }

    [Fact]
    public async Task CapabilitiesAndMetricsAreRetained()
    {
        await SetUpAsync();
        using var client = await _station.ConnectAsync();
        await AskAsync(client, "ai/agent", "m1", "hello");

        var capabilities = JObject.Parse(await RetainedAsync(client, "$SYS/Calrorel/Agents/aiAgent/Capabilities"));
        var metrics = JObject.Parse(await RetainedAsync(client, "$SYS/Calrorel/Agents/aiAgent/Metrics"));

        Assert.Equal("aiAgent", (string?)capabilities["agentName"]);
        Assert.Equal("stand-in", (string?)capabilities["model"]);
        Assert.True((int)metrics["taskCount"]! >= 1);
    }

    [Fact]
    public async Task AnImageOrPdfInThePayloadReachesTheProvider()
    {
        await SetUpAsync();
        using var client = await _station.ConnectAsync();
        var png = Convert.ToBase64String(new byte[] { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 });

        var image = await AskAsync(client, "ai/agent", "v1",
            new JObject { ["text"] = "what is on it", ["image"] = $"data:image/png;base64,{png}" }.ToString());
        var pdf = await AskAsync(client, "ai/agent", "v2",
            new JObject { ["text"] = "read it", ["pdf"] = $"data:application/pdf;base64,{Convert.ToBase64String(OnePagePdf("Valve 7 is open"))}" }.ToString());

        Assert.Contains("Attachments: 1 image(s)", (string?)image["result"]);
        Assert.Contains(_fx.Llm.Requests, r => r.Path == "/api/chat" && r.Body.Contains($"\"images\":[\"{png}\"]"));
        Assert.Contains("--- Extracted PDF Content ---", (string?)pdf["result"]);
        Assert.Contains("Valve 7 is open", (string?)pdf["result"]);
    }

    [Fact]
    public async Task CallAgentFromAnActionReturnsTheAnswer()
    {
        await SetUpAsync();
        await CommandAsync("""
            -addAction DEFINE ACTION AiAskAgent
                ON TOPIC "ai/act/agent" DO
                    CALL AGENT "aiAgent.execute" WITH task = "Which routes? Use broker.list_routes" RETURN AS {answer}
                    PUBLISH TOPIC "ai/act/agent/out" MESSAGE {answer}
            """);
        using var client = await _station.ConnectAsync();

        var (_, payload) = await StationFixture.WaitForMessageAsync(client, "ai/act/agent/out", timeoutSeconds: 30,
            afterSubscribe: () => client.PublishStringAsync("ai/act/agent", "go"));

        Assert.Contains("Stand-in answer to: Which routes? Use broker.list_routes", (string?)JObject.Parse(payload)["result"]);
    }

    [Fact]
    public async Task CallLlmGenerateChatAndClearHistoryFromAnAction()
    {
        await SetUpAsync();
        await CommandAsync($$"""
            -addRoute DEFINE ROUTE aiLlm WITH TYPE LLM
                ADD LLM_CONFIG
                    WITH BASE_URL "{{_fx.Llm.BaseUrl}}"
                    WITH MODEL "stand-in"
                    WITH MCP_ROUTES "stdioTools"
            """);
        await CommandAsync("""
            -addAction DEFINE ACTION AiAskLlm
                ON TOPIC "ai/act/llm" DO
                    CALL LLM "aiLlm.generate" WITH prompt = "Add with stdioTools.calc.add a=2 b=3" RETURN AS {generated}
                    CALL LLM "aiLlm.chat" WITH prompt = "first chat", use_history = "true" RETURN AS {first}
                    CALL LLM "aiLlm.chat" WITH prompt = "second chat", use_history = "true" RETURN AS {second}
                    CALL LLM "aiLlm.clear_history" RETURN AS {cleared}
                    CALL LLM "aiLlm.chat" WITH prompt = "third chat", use_history = "true" RETURN AS {third}
                    PUBLISH TOPIC "ai/act/llm/generated" MESSAGE {generated}
                    PUBLISH TOPIC "ai/act/llm/second" MESSAGE {second}
                    PUBLISH TOPIC "ai/act/llm/third" MESSAGE {third}
            """);
        using var client = await _station.ConnectAsync();
        await client.SubscribeAsync("ai/act/llm/+");
        var received = new Dictionary<string, string>();
        client.ApplicationMessageReceivedAsync += e =>
        {
            lock (received) received[e.ApplicationMessage.Topic] = e.ApplicationMessage.ConvertPayloadToString();
            return Task.CompletedTask;
        };

        await client.PublishStringAsync("ai/act/llm", "go");
        for (var i = 0; i < 300 && received.Count < 3; i++) await Task.Delay(100);

        Assert.Contains("Tool result: {\\\"success\\\":true,\\\"toolName\\\":\\\"calc.add\\\"", received["ai/act/llm/generated"]);
        Assert.Contains("sum=5", received["ai/act/llm/generated"]);
        Assert.Contains("Earlier questions: first chat", (string?)JObject.Parse(received["ai/act/llm/second"])["response"]);
        Assert.DoesNotContain("Earlier questions", (string?)JObject.Parse(received["ai/act/llm/third"])["response"]);
    }

    [Fact]
    public async Task McpRoutesListTheirToolsAndCallMcpReturnsAToolsResult()
    {
        await SetUpAsync();
        await CommandAsync("""
            -addAction DEFINE ACTION AiCallMcp
                ON TOPIC "ai/act/mcp" DO
                    CALL MCP "stdioTools" TOOL "calc.add" WITH a = 20, b = 22 RETURN AS {sum}
                    CALL MCP "aiTools" TOOL "get_broker_info" RETURN AS {info}
                    PUBLISH TOPIC "ai/act/mcp/sum" MESSAGE {sum}
                    PUBLISH TOPIC "ai/act/mcp/info" MESSAGE {info}
            """);
        using var client = await _station.ConnectAsync();

        var httpTools = JObject.Parse(await RetainedAsync(client, "$SYS/Calrorel/Routes/aiTools/Tools"));
        var stdioTools = JObject.Parse(await RetainedAsync(client, "$SYS/Calrorel/Routes/stdioTools/Tools"));
        var info = StationFixture.WaitForMessageAsync(client, "ai/act/mcp/info", timeoutSeconds: 30);
        var (_, sum) = await StationFixture.WaitForMessageAsync(client, "ai/act/mcp/sum", timeoutSeconds: 30,
            afterSubscribe: () => client.PublishStringAsync("ai/act/mcp", "go"));

        Assert.Contains("list_routes", httpTools["tools"]!.ToObject<string[]>()!);
        Assert.Equal(new[] { "calc.add" }, stdioTools["tools"]!.ToObject<string[]>());
        Assert.Contains("sum=42", sum);
        Assert.Contains("aiServer", (await info).Payload);
    }

    [Fact]
    public async Task AnMcpClientUsesTheStationsToolsAndADeniedUserIsRefused()
    {
        await SetUpAsync();
        await CommandAsync("-addUser aiViewer viewer-pass");
        await using var mcp = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
        {
            Endpoint = new Uri($"http://127.0.0.1:{_mcpServerPort}/")
        }));
        using var client = await _station.ConnectAsync();

        var tools = (await mcp.ListToolsAsync()).Select(t => t.Name).ToList();
        var added = await CallAsync(mcp, "add_route", new() { ["routeDefinition"] = $$"""
            DEFINE ROUTE aiAddedLlm WITH TYPE LLM
                ADD LLM_CONFIG
                    WITH BASE_URL "{{_fx.Llm.BaseUrl}}"
                    WITH MODEL "stand-in"
            """ });
        var listed = await CallAsync(mcp, "list_routes", new());
        var ran = await CallAsync(mcp, "run_action", new() { ["actionNameAndPayload"] = "AiEcho" });
        var echoed = StationFixture.WaitForMessageAsync(client, "ai/echo/out", timeoutSeconds: 10,
            afterSubscribe: async () => await CallAsync(mcp, "action_aiecho", new() { ["payload"] = "" }));
        var denied = await CallAsync(mcp, "list_routes", new() { ["user"] = "aiViewer" });

        Assert.Contains("add_route", tools);
        Assert.Contains("action_aiecho", tools);
        Assert.True((bool)added["success"]!, added.ToString());
        Assert.Contains("aiAddedLlm", (string?)listed["message"]);
        Assert.True((bool)ran["success"]!, ran.ToString());
        Assert.Equal("echoed", (await echoed).Payload);
        Assert.False((bool)denied["success"]!);
        Assert.Contains("Permission denied", (string?)denied["message"]);
    }

    [Fact]
    public async Task AnMcpServerConfigBlockServesOnlyItsEnabledToolsWithinItsDefaultUsersRights()
    {
        // A station of its own: the MCP server's tool settings are shared by every MCP_SERVER route.
        var other = new StationFixture();
        await other.InitializeAsync();
        try
        {
            var port = LlmServiceFixture.FreePort();
            Assert.Contains("successfully", await other.SendCommandAsync("-addUser aiNarrowViewer viewer-pass"));
            Assert.Contains("successfully", await other.SendCommandAsync($$"""
                -addRoute DEFINE ROUTE aiNarrow WITH TYPE MCP_SERVER
                    ADD MCP_SERVER_CONFIG
                        WITH TRANSPORT_TYPE "http"
                        WITH HTTP_HOST "127.0.0.1"
                        WITH HTTP_PORT {{port}}
                        WITH ENABLE_ALL_TOOLS "false"
                        WITH ENABLED_TOOLS "list_routes,get_broker_info"
                        WITH DEFAULT_USER "aiNarrowViewer"
                """, timeoutSeconds: 60));
            await using var mcp = await McpClient.CreateAsync(new HttpClientTransport(new HttpClientTransportOptions
            {
                Endpoint = new Uri($"http://127.0.0.1:{port}/")
            }));
            using var http = new HttpClient();

            var tools = (await mcp.ListToolsAsync()).Select(t => t.Name).Order().ToArray();
            var info = JObject.Parse(await http.GetStringAsync($"http://127.0.0.1:{port}/info"));
            var asRoot = await CallAsync(mcp, "list_routes", new() { ["user"] = "root" });

            Assert.Equal(new[] { "get_broker_info", "list_routes" }, tools);
            Assert.Equal(new[] { "list_routes", "get_broker_info" }, info["tools"]!.ToObject<string[]>());
            await Assert.ThrowsAnyAsync<McpException>(() => mcp.CallToolAsync("list_env", new Dictionary<string, object?>()).AsTask());
            Assert.Contains("Permission denied", (string?)asRoot["message"]);
        }
        finally
        {
            await other.DisposeAsync();
        }
    }

    [Fact]
    public async Task DiscoveryReadsOllamaHostFromASecret()
    {
        using var client = await _station.ConnectAsync();
        await CommandAsync($"-setSecret OLLAMA_HOST={_fx.Llm.BaseUrl}");

        await _station.SendCommandAsync("""-discoverAIProviders {"openaiKey":"","mistralKey":"","anthropicKey":""}""");
        var providers = JObject.Parse(await RetainedAsync(client, "$SYS/Calrorel/AI/Providers"))["providers"]!;

        Assert.Equal(new[] { "stand-in" }, providers["ollama"]!["models"]!.ToObject<string[]>());
    }

    [Fact]
    public async Task ACancelOnTheAgentsSysTopicEndsASessionOnceARuleAllowsIt()
    {
        await SetUpAsync();
        await CommandAsync("""
            -addRule DEFINE RULE AllowAgentTopics WITH PRIORITY 1 FOR PublishSys TO TOPIC "$SYS/Calrorel/Agents/#"
                IF USER IS "root" THEN
                    ALLOW
                ELSE
                    DENY
            """);
        using var client = await _station.ConnectAsync();
        _fx.Llm.DelayMs = 10000;
        try
        {
            var response = StationFixture.WaitForMessageAsync(client, "ai/agent/k2/response", timeoutSeconds: 8);
            await StationFixture.WaitForMessageAsync(client, "ai/agent/k2/stream", (_, p) => p.Contains("\"thinking\""),
                afterSubscribe: () => client.PublishStringAsync("ai/agent/k2/ask", "a long question"));
            await client.PublishStringAsync("$SYS/Calrorel/Agents/aiAgent/cancel/k2", "");

            Assert.True((bool)JObject.Parse((await response).Payload)["cancelled"]!);
        }
        finally
        {
            _fx.Llm.DelayMs = 0;
        }
    }

    private static async Task<JObject> CallAsync(McpClient mcp, string tool, Dictionary<string, object?> arguments)
    {
        var result = await mcp.CallToolAsync(tool, arguments);
        var text = string.Concat(result.Content.OfType<ModelContextProtocol.Protocol.TextContentBlock>().Select(c => c.Text));
        return JObject.Parse(text);
    }

    [Fact]
    public async Task DiscoverAiProvidersPublishesTheStandInsModels()
    {
        using var client = await _station.ConnectAsync();
        var argument = new JObject { ["ollamaUrl"] = _fx.Llm.BaseUrl, ["openaiKey"] = "", ["mistralKey"] = "", ["anthropicKey"] = "" }
            .ToString(Newtonsoft.Json.Formatting.None);

        await _station.SendCommandAsync($"-discoverAIProviders {argument}");
        var providers = JObject.Parse(await RetainedAsync(client, "$SYS/Calrorel/AI/Providers"))["providers"]!;

        Assert.True((bool)providers["ollama"]!["reachable"]!);
        Assert.Equal(new[] { "stand-in" }, providers["ollama"]!["models"]!.ToObject<string[]>());
    }

    /// <summary>A one-page PDF with one line of Helvetica text.</summary>
    public static byte[] OnePagePdf(string text)
    {
        var stream = $"BT /F1 12 Tf 72 720 Td ({text}) Tj ET";
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }
}
