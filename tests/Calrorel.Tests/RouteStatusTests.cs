using Newtonsoft.Json.Linq;
using TalroTix.Routes.Base;
using Xunit;

namespace Calrorel.Tests;

public class RouteStatusTests
{
    [Fact]
    public void CountersStateAndHealthFollowRecordedEvents()
    {
        var status = new RouteStatus(historyMaxItems: 3);
        status.RecordConnecting();
        status.RecordConnected();
        status.RecordSuccess();
        status.RecordSuccess();

        var healthy = JObject.Parse(status.ToJsonPayload("plc1", "MODBUS_TCP"));
        Assert.Equal(RouteConnectionState.Connected, status.ConnectionState);
        Assert.Equal("Green", (string?)healthy["health"]);
        Assert.Equal(2, (int)healthy["successCount"]!);
        Assert.Equal(3, ((JArray)healthy["history"]!).Count);

        status.RecordError();
        status.RecordDisconnected();

        var down = JObject.Parse(status.ToJsonPayload("plc1", "MODBUS_TCP"));
        Assert.Equal("plc1", (string?)down["route"]);
        Assert.Equal("Red", (string?)down["health"]);
        Assert.Equal(1, (int)down["errorCount"]!);
        Assert.Equal("Disconnected", (string?)down["connectionState"]);
    }
}
