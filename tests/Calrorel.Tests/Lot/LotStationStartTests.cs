using Calrorel.Tests.Station;
using MQTTnet;
using Xunit;

namespace Calrorel.Tests.Lot;

/// <summary>
/// LOT as users run it: the station started on a temporary data folder, an action sent over the
/// command topic, and the action run by a publish from an MQTT client.
/// </summary>
[Collection(StationCollection.Name)]
public class LotStationStartTests(StationFixture station)
{
    [Fact]
    public async Task ActionAddedOverTheCommandTopicRunsOnAPublish()
    {
        var added = await station.SendCommandAsync(
            "-addAction DEFINE ACTION LotStation\\n    ON TOPIC \"lot/station/in\" DO\\n        PUBLISH TOPIC \"lot/station/out\" MESSAGE PAYLOAD * 2");
        Assert.True(added.Contains("Action 'LotStation' added successfully!"), added);

        using var client = await station.ConnectAsync();
        var (_, payload) = await StationFixture.WaitForMessageAsync(client, "lot/station/out",
            afterSubscribe: () => client.PublishStringAsync("lot/station/in", "21"));
        Assert.Equal("42", payload);

        Assert.Contains("Action 'LotStation' run successfully!", await station.SendCommandAsync("-runAction LotStation"));
        Assert.Contains("Action 'LotStation' removed successfully!", await station.SendCommandAsync("-removeAction LotStation"));
    }

    [Fact]
    public async Task RulesLetRootSubscribeToSysTopicsAndRefuseAnAnonymousClient()
    {
        using var root = await station.ConnectAsync();
        using var anonymous = await station.ConnectAsync(user: null);

        var granted = await root.SubscribeAsync(StationFixture.ReplyTopic);
        var refused = await anonymous.SubscribeAsync(StationFixture.ReplyTopic);
        var ordinary = await anonymous.SubscribeAsync("lot/station/open");

        Assert.Equal(MqttClientSubscribeResultCode.GrantedQoS0, Assert.Single(granted.Items).ResultCode);
        Assert.Equal(MqttClientSubscribeResultCode.NotAuthorized, Assert.Single(refused.Items).ResultCode);
        Assert.Equal(MqttClientSubscribeResultCode.GrantedQoS0, Assert.Single(ordinary.Items).ResultCode);
    }

    [Fact]
    public async Task ActionOnEverySecondRunsOnTheStationsTimer()
    {
        Assert.Contains("LotStationTick", await station.SendCommandAsync(
            "-addAction DEFINE ACTION LotStationTick\\n    ON EVERY 1 SECONDS DO\\n        PUBLISH TOPIC \"lot/station/tick\" MESSAGE \"tick\""));
        try
        {
            using var client = await station.ConnectAsync();
            var (_, payload) = await StationFixture.WaitForMessageAsync(client, "lot/station/tick", timeoutSeconds: 10);
            Assert.Equal("tick", payload);
        }
        finally
        {
            await station.SendCommandAsync("-removeAction LotStationTick");
        }
    }
}
