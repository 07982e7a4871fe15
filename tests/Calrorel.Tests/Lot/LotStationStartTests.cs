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

    [Fact]
    public async Task ModelWithATypoAfterToIsRefusedWithItsLineAndColumn()
    {
        var reply = await station.SendCommandAsync(
            "-addModel DEFINE MODEL LotTypo WITH TOPIC \"lot/station/typo\"\\n    ADD DOUBLE \"t\" WITH TOPC \"x\"");
        Assert.Contains("Failed to add Model", reply);
        Assert.Contains("at line 2, column 25", reply);
    }

    [Fact]
    public async Task EachRunOfANewActionComputesFromItsOwnMessage()
    {
        Assert.Contains("LotSnapshot", await station.SendCommandAsync(
            "-addAction DEFINE ACTION LotSnapshot\\n    ON TOPIC \"lot/station/snap/in\" DO\\n        PUBLISH TOPIC \"lot/station/snap/out\" MESSAGE PAYLOAD * 2"));
        using var client = await station.ConnectAsync();
        using var other = await station.ConnectAsync();
        var results = new List<string>();
        await StationFixture.WaitForMessageAsync(client, "lot/station/snap/out", (_, p) => { results.Add(p); return results.Count == 2; },
            afterSubscribe: async () =>
            {
                await client.PublishStringAsync("lot/station/snap/in", "1");
                await Task.Delay(100);
                await other.PublishStringAsync("lot/station/snap/in", "2");
            });
        Assert.Equal(["2", "4"], results.Order());
        await station.SendCommandAsync("-removeAction LotSnapshot");
    }

    [Fact]
    public async Task TrailingAsOfASetCastsTheWholeValue()
    {
        Assert.Contains("LotSetCast", await station.SendCommandAsync(
            "-addAction DEFINE ACTION LotSetCast\\n    ON TOPIC \"lot/station/cast/in\" DO\\n        SET a TO PAYLOAD AS DOUBLE\\n        SET x TO {a} + 1 AS INT\\n        PUBLISH TOPIC \"lot/station/cast/out\" MESSAGE {x}"));
        using var client = await station.ConnectAsync();
        var (_, payload) = await StationFixture.WaitForMessageAsync(client, "lot/station/cast/out",
            afterSubscribe: () => client.PublishStringAsync("lot/station/cast/in", "2.7"));
        Assert.Equal("3", payload);
        await station.SendCommandAsync("-removeAction LotSetCast");
    }

    [Fact]
    public async Task ActionAddedBeforeItsModelPublishesItOnceTheModelComes()
    {
        Assert.Contains("LotEarlyPublisher", await station.SendCommandAsync(
            "-addAction DEFINE ACTION LotEarlyPublisher\\n    ON TOPIC \"lot/station/early/in\" DO\\n        PUBLISH MODEL \"LotEarly\" WITH\\n            level = PAYLOAD"));
        Assert.Contains("Model 'LotEarly' added successfully!", await station.SendCommandAsync(
            "-addModel DEFINE MODEL LotEarly WITH TOPIC \"lot/station/early\"\\n    ADD DOUBLE \"level\""));
        using var client = await station.ConnectAsync();
        var (_, json) = await StationFixture.WaitForMessageAsync(client, "lot/station/early",
            afterSubscribe: () => client.PublishStringAsync("lot/station/early/in", "5"));
        Assert.Contains("\"level\"", json);
        await station.SendCommandAsync("-removeAction LotEarlyPublisher");
        await station.SendCommandAsync("-removeModel LotEarly", StationFixture.ReloadSeconds);
    }
}
