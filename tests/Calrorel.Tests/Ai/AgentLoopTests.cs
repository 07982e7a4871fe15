using Newtonsoft.Json.Linq;
using TalroTix.Routes.AI;
using Xunit;

namespace Calrorel.Tests.Ai;

public class AgentLoopTests : IClassFixture<LlmServiceFixture>
{
    private readonly LlmServiceFixture _fx;
    public AgentLoopTests(LlmServiceFixture fx) => _fx = fx;

    [Fact]
    public async Task Probe()
    {
        var agent = new AgentRoute(new AgentConfig { BaseUrl = _fx.Llm.BaseUrl, Model = "stand-in", BrokerToolsEnabled = true, Trace = true }, "probeAgent");
        var result = await agent.ExecuteTaskAsync("please run broker.list_routes", "s1");
        var requests = string.Join("\n----\n", _fx.Llm.Requests.Select(r => r.Path + " " + (r.Body.Length > 600 ? r.Body[..300] + " ... " + r.Body[^300..] : r.Body)));
        var pubs = string.Join("\n", _fx.Published.Select(p => p.Topic + " => " + (p.Payload.Length > 400 ? p.Payload[..400] : p.Payload)));
        Assert.Fail(result + "\n=====\n" + requests + "\n=====\n" + pubs);
    }
}
