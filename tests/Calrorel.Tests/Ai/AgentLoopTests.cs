using Newtonsoft.Json.Linq;
using TalroTix.Routes.AI;
using Xunit;

namespace Calrorel.Tests.Ai;

/// <summary>
/// The rules the agent's loop rests on, against the LLM stand-in through AgentRoute.ExecuteTaskAsync
/// and the reply router MqttService feeds.
/// </summary>
public class AgentLoopTests : IClassFixture<LlmServiceFixture>
{
    private readonly LlmServiceFixture _fx;
    public AgentLoopTests(LlmServiceFixture fx) => _fx = fx;

    private AgentConfig Config(Action<AgentConfig>? change = null)
    {
        var config = new AgentConfig { BaseUrl = _fx.Llm.BaseUrl, Model = "stand-in", BrokerToolsEnabled = true };
        change?.Invoke(config);
        return config;
    }

    [Fact]
    public async Task HistoryIsTrimmedToMaxHistoryMessages()
    {
        var agent = new AgentRoute(Config(c => c.MaxHistoryMessages = 3), "a3");

        foreach (var question in new[] { "q-one", "q-two", "q-three" })
            await agent.ExecuteTaskAsync(question, "t1");
        var fourth = JObject.Parse(await agent.ExecuteTaskAsync("q-four", "t1"));

        // Three kept messages: the second answer, the third question and its answer.
        var earlier = ((string)fourth["result"]!).Split('\n').Single(l => l.StartsWith("Earlier questions:"));
        Assert.Equal("Earlier questions: q-three", earlier);
    }

    [Fact]
    public async Task MaxIterationsStopsTheLoop()
    {
        var agent = new AgentRoute(Config(c => c.MaxIterations = 1), "a4");

        var result = JObject.Parse(await agent.ExecuteTaskAsync("use broker.list_routes", "m1"));

        Assert.False((bool)result["success"]!);
        Assert.Equal("Max iterations reached", (string?)result["error"]);
        Assert.Equal(1, (int)result["iterations"]!);
        Assert.Equal(1, (int)result["toolCalls"]!);
    }

    [Fact]
    public async Task ConfirmModeRunsTheToolOnlyAfterApproval()
    {
        var agent = new AgentRoute(Config(c => { c.ToolExecutionMode = "confirm"; c.InteractionTopic = "ai/a5"; }), "a5");
        string? replyTopic = null;
        var toolRanBeforeApproval = false;
        var delivered = false;
        void OnPublish(string topic, string payload)
        {
            if (topic == "ai/a5/c1/confirm") replyTopic = (string?)JObject.Parse(payload)["replyTopic"];
            if (topic == "ai/a5/c1/stream" && payload.Contains("\"tool_result\"") && !delivered) toolRanBeforeApproval = true;
        }
        _fx.OnPublish += OnPublish;
        try
        {
            var run = agent.ExecuteTaskAsync("use broker.list_routes", "c1");
            while (replyTopic == null) await Task.Delay(20);
            await Task.Delay(300);
            Assert.False(run.IsCompleted);
            delivered = AgentReplyRouter.TryDeliverReply(replyTopic, "{\"approved\": true}");
            var result = JObject.Parse(await run);

            Assert.True(delivered);
            Assert.False(toolRanBeforeApproval);
            Assert.Contains("Tool result: {\"count\":", (string?)result["result"]);
        }
        finally { _fx.OnPublish -= OnPublish; }
    }
}
