using System.Net;
using Calrorel.Tests.Station;
using MQTTnet;
using Xunit;

namespace Calrorel.Tests.Assets;

/// <summary>
/// The asset and cloud commands from the start. The cloud service is the stand-in that signs
/// nobody in, and a new station has no asset, so each command answers as the code does when the
/// cloud is not connected or the asset is not found.
/// </summary>
[Collection(StationCollection.Name)]
public class AssetJobTests(StationFixture station)
{
    private async Task<string> Command(string command) => WebUtility.HtmlDecode(await station.SendCommandAsync(command));

    [Fact]
    public async Task CloudAndAssetCommandsAnswerNotConnectedOrNotFound()
    {
        var unknown = Guid.NewGuid().ToString();

        Assert.Contains("Got feedback your password is not valid!", await Command("-L operator@plant.example secret"));
        Assert.Contains("Not a valid e-mail provided", await Command("-L operator secret"));
        Assert.Contains("Session ended please Login again.", await Command("-l"));
        Assert.Contains("You weren't able to install calrorel_pump", await Command("-I calrorel_pump"));
        Assert.Contains("You weren't able to install calrorel_pump", await Command("-It calrorel_pump token"));
        Assert.Contains("Either no login done our we're having trouble connecting to the Calrorel Cloud", await Command("-U calrorel_pump"));
        Assert.Contains("We couldn't find an asset with the ID", await Command("-Ut calrorel_pump token"));
        Assert.Contains("Could not find asset config or asset to run id is wrong!", await Command("-R " + unknown));
        Assert.Equal("AssetHelp: Failed to find asset " + unknown + "!", await Command("-assetHelp " + unknown));
        Assert.Equal("AssetSchema: Failed to find asset " + unknown + "!", await Command("-assetSchema " + unknown));
        Assert.Contains("Failed to find asset " + unknown, await Command("-assetConfigSave " + unknown + " {}"));
        Assert.Contains("Failed to find asset " + unknown, await Command("-assetConfigLoad " + unknown));
        Assert.Contains("Failed to find asset " + unknown, await Command("-assetDefaultConfig " + unknown));
        Assert.Contains("Failed to find asset ", await Command("-assetPolicySet " + unknown + " Always"));
        Assert.Contains("Failed to find asset " + unknown, await Command("-assetNameSet " + unknown + " pump"));
        Assert.Equal($"Failed to stop the asset. Reason: Asset {unknown} not found.", await Command("-S " + unknown));
        // Uninstall-all sends nothing back when there is no such asset.
        await Assert.ThrowsAsync<TimeoutException>(() => station.SendCommandAsync("-uninstallMultiple all token", 3));
    }

    [Fact]
    public async Task AUserWithoutAssetRightsIsRefusedStartStopUninstallAndPolicy()
    {
        await station.SendCommandAsync("-addUser erin erin-pass");
        // erin may use the command channel (log management) but not handle assets.
        await station.SendCommandAsync("-changeUserSettings erin AllowedLogManagement true");
        using var erin = await station.ConnectAsync("erin", "erin-pass");
        using var root = await station.ConnectAsync();

        foreach (var (command, operation) in new[] { ("-R pump", "Start Asset"), ("-S pump", "Stop Asset"), ("-U pump", "Uninstall Asset"), ("-assetPolicySet pump Always", "Set Asset Policy") })
        {
            var (_, reply) = await StationFixture.WaitForMessageAsync(root, StationFixture.ReplyTopic,
                afterSubscribe: () => erin.PublishStringAsync(StationFixture.CommandTopic, command));
            Assert.Equal($"Permission denied: You are not allowed to {operation} 'pump'.", WebUtility.HtmlDecode(reply));
        }
    }
}
