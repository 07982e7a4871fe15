using Xunit;

namespace Calrorel.Tests.Station;

/// <summary>
/// The SendSystemInfo job's publish on $SYS/os, as a subscriber of the started station sees it.
/// </summary>
[Collection(StationCollection.Name)]
public class SystemInfoJobTests
{
    private readonly StationFixture _station;

    public SystemInfoJobTests(StationFixture station) => _station = station;

    [Fact]
    public async Task SystemInfoArrivesOnSysOs()
    {
        using var client = await _station.ConnectAsync();

        var (_, payload) = await StationFixture.WaitForMessageAsync(client, "$SYS/os", timeoutSeconds: 30);

        Assert.Contains("\"OperatingSystem\"", payload);
        Assert.Contains("\"Framework\"", payload);
    }
}
