using TalroTix.Routes.Base;
using TalroTix.Routes.OT;
using TalroTix.Station;
using Xunit;

namespace Calrorel.Tests.Ot;

/// <summary>The rules of OTRouteBase the OT routes rest on, through a FINS route on a loopback peer.</summary>
[Collection("Ot")]
public class OtRouteRuleTests
{
    public OtRouteRuleTests()
    {
        StationRuntime.CFBasePath ??= Directory.CreateTempSubdirectory("calrorel-ot-").FullName;
    }

    private static string Topic(string name) => $"ot-rule/{Guid.NewGuid():N}/{name}";

    private static async Task<FinsClient> StartAsync(FinsPeer peer, params OTTag[] tags)
    {
        var route = new FinsClient(new FinsConfig { IP = "127.0.0.1", Port = peer.Port, Timeout = 1 }, "FinsRule" + Guid.NewGuid().ToString("N")[..6]);
        route.AddTagsToMapping("Poll", tags.Where(t => t.Name != "Slow").ToList());
        route.AddEvent(new DatabaseEvent { Name = "Poll", Type = EventType.Scheduled, Schedule = "100 milliseconds" });
        // A tag named Slow goes to a second mapping, polled by timer every 3 seconds.
        if (tags.Any(t => t.Name == "Slow"))
        {
            route.AddTagsToMapping("Slow", tags.Where(t => t.Name == "Slow").ToList());
            route.AddEvent(new DatabaseEvent { Name = "Slow", Type = EventType.Scheduled, Schedule = "3 seconds" });
        }
        await route.StartAsync();
        return route;
    }

    [Fact]
    public async Task ScaledValuesArePublishedOnlyWhenTheyMoveByTheDeadband()
    {
        using var peer = new FinsPeer();
        using var publishes = new Publishes();
        peer.Words[(0x82, 0)] = 100;
        var tag = new OTTag { Name = "Pressure", Address = "D0", DataType = OTDataType.INT16, Scaling = 0.1, Offset = -5, DecimalPlaces = 1, Deadband = 1.0, SourceTopic = Topic("pressure") };
        var route = await StartAsync(peer, tag);
        try
        {
            Assert.Equal("5", await publishes.WaitAsync(tag.SourceTopic));
            peer.Words[(0x82, 0)] = 105;
            await Task.Delay(600);
            peer.Words[(0x82, 0)] = 111;
            Assert.Equal("6.1", await publishes.WaitAsync(tag.SourceTopic, p => p != "5"));
            Assert.Equal(new[] { "5", "6.1" }, publishes.On(tag.SourceTopic).Distinct());
        }
        finally
        {
            await route.StopAsync();
        }
    }

    [Fact]
    public async Task ByteAndWordOrderArrangeTheWordsOfWideValues()
    {
        using var peer = new FinsPeer();
        using var publishes = new Publishes();
        // 0x11223344 as big-endian words high first, low word first, and whole little-endian
        (peer.Words[(0x82, 0)], peer.Words[(0x82, 1)]) = ((ushort)0x1122, (ushort)0x3344);
        (peer.Words[(0x82, 2)], peer.Words[(0x82, 3)]) = ((ushort)0x3344, (ushort)0x1122);
        (peer.Words[(0x82, 4)], peer.Words[(0x82, 5)]) = ((ushort)0x4433, (ushort)0x2211);
        var highFirst = new OTTag { Name = "HighFirst", Address = "D0", DataType = OTDataType.UINT32, SourceTopic = Topic("high") };
        var lowFirst = new OTTag { Name = "LowFirst", Address = "D2", DataType = OTDataType.UINT32, WordOrder = WordOrder.LittleEndian, SourceTopic = Topic("low") };
        var little = new OTTag { Name = "Little", Address = "D4", DataType = OTDataType.UINT32, ByteOrder = ByteOrder.LittleEndian, SourceTopic = Topic("little") };
        var route = await StartAsync(peer, highFirst, lowFirst, little);
        try
        {
            foreach (var tag in new[] { highFirst, lowFirst, little })
                Assert.Equal("287454020", await publishes.WaitAsync(tag.SourceTopic));
        }
        finally
        {
            await route.StopAsync();
        }
    }

    [Fact]
    public async Task RouteReconnectsWhenThePeerComesBack()
    {
        using var peer = new FinsPeer();
        using var publishes = new Publishes();
        peer.Words[(0x82, 7)] = 1;
        var tag = new OTTag { Name = "Count", Address = "D7", DataType = OTDataType.INT16, PublishMode = OTPublishMode.JSON, SourceTopic = Topic("count") };
        // The slower mapping finds the link already lost by the first one.
        var slow = new OTTag { Name = "Slow", Address = "D8", DataType = OTDataType.INT16, PublishMode = OTPublishMode.JSON, SourceTopic = Topic("slow") };
        var route = await StartAsync(peer, tag, slow);
        try
        {
            await publishes.WaitAsync(tag.SourceTopic, p => p.Contains("\"value\":1.0") || p.Contains("\"value\":1,"));
            await publishes.WaitAsync(slow.SourceTopic, p => p.Contains("\"quality\":\"GOOD\""));
            peer.Stop();
            await publishes.WaitAsync(tag.SourceTopic, p => p.Contains("\"quality\":\"BAD\""));
            await publishes.WaitAsync(slow.SourceTopic, p => p.Contains("\"quality\":\"BAD\""));
            Assert.False(route.IsConnected);

            peer.Words[(0x82, 7)] = 2;
            peer.Start();
            await publishes.WaitAsync(tag.SourceTopic, p => p.Contains("\"value\":2") && p.Contains("\"quality\":\"GOOD\""), 20);
            Assert.True(route.IsConnected);
        }
        finally
        {
            await route.StopAsync();
        }
    }
}
