using Newtonsoft.Json.Linq;
using TalroTix.Routes.AI;
using Xunit;

namespace Calrorel.Tests.Ai;

/// <summary>The LLM route against the LLM stand-in.</summary>
public class LlmRouteTests : IClassFixture<LlmServiceFixture>
{
    private readonly LlmServiceFixture _fx;
    public LlmRouteTests(LlmServiceFixture fx) => _fx = fx;

    [Fact]
    public async Task TriggerPublishesItsResultLikeStore()
    {
        var llm = new OllamaRoute(new OllamaConfig { BaseUrl = _fx.Llm.BaseUrl, Model = "stand-in" }, "llm2");

        await llm.TriggerAsync("", "{\"prompt\": \"status of line 4?\"}", "ask");

        var published = JObject.Parse(_fx.Published.Last(p => p.Topic == "llm2/llm/response").Payload);
        Assert.True((bool)published["success"]!);
        Assert.Equal("Stand-in answer to: status of line 4?", (string?)published["response"]);
    }

    [Fact]
    public async Task ARestartedRouteStillAnswers()
    {
        var llm = new OllamaRoute(new OllamaConfig { BaseUrl = _fx.Llm.BaseUrl, Model = "stand-in" }, "llm3");
        await llm.StartAsync();
        await llm.StopAsync();
        await llm.StartAsync();

        await llm.TriggerAsync("", "{\"prompt\": \"status of line 5?\"}", "ask");

        var published = JObject.Parse(_fx.Published.Last(p => p.Topic == "llm3/llm/response").Payload);
        Assert.True((bool)published["success"]!);
    }
}
