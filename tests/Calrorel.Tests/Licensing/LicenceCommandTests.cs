using Calrorel.Tests.Station;
using Xunit;

namespace Calrorel.Tests.Licensing;

/// <summary>
/// The licence commands on the command topic of the started station.
/// </summary>
[Collection(StationCollection.Name)]
public class LicenceCommandTests
{
    private readonly StationFixture _station;

    public LicenceCommandTests(StationFixture station) => _station = station;

    [Fact]
    public async Task ShowInstanceKeyAnswersTheStationsKey()
    {
        var reply = await _station.SendCommandAsync("--show-instance-key");

        var key = File.ReadAllText(Path.Combine(_station.DataPath, "config", "client_instance.key")).Trim();
        Assert.Contains("ClientInstanceKey: " + key, reply);
    }

    [Fact]
    public async Task ALicenceThatIsNotGenuineIsRefused()
    {
        var forged = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"Tier\":\"Enterprise\"}"));
        var file = Path.Combine(_station.DataPath, "forged.license");
        File.WriteAllText(file, forged);

        Assert.Contains("Failed to load license", await _station.SendCommandAsync($"--load-license {file}"));
        Assert.Contains("Failed to install license", await _station.SendCommandAsync($"--install-license {forged}"));
        Assert.False(File.Exists(Path.Combine(_station.DataPath, "config", "client.license")));
    }
}
