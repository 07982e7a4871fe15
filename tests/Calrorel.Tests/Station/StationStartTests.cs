using System.Net.Http;
using MQTTnet;
using Xunit;

namespace Calrorel.Tests.Station;

[Collection(StationCollection.Name)]
public class StationStartTests
{
    private readonly StationFixture _station;

    public StationStartTests(StationFixture station) => _station = station;

    [Fact]
    public async Task CommandChannelAnswersHelp()
    {
        var reply = await _station.SendCommandAsync("-help");
        Assert.Contains("-addUser", reply);
    }
}
