using Calrorel.Tests.Station;
using TalroTix.Assets;
using TalroTix.Requirements;
using TalroTix.Station;
using Xunit;

namespace Calrorel.Tests.Assets;

/// <summary>
/// The rules the asset commands rest on, with a real process asset (a small shell program) in the
/// station's asset list on a temporary data folder (or a started station's). The asset list and
/// base path are global, so these run alone.
/// </summary>
[Collection("Assets")]
public sealed class AssetRuleTests : IDisposable
{
    /// <summary>
    /// Answers the help, schema and default-config modes; in run mode notes the run and exits with a
    /// failure.
    /// </summary>
    private const string Program =
        "#!/bin/sh\n" +
        "case \"$1\" in\n" +
        "  -h) echo \"pump: runs the pump\" ;;\n" +
        "  -sc) echo '{\"type\":\"object\"}' ;;\n" +
        "  -dc) echo '{\"speed\":1}' ;;\n" +
        "  -r) echo run >> \"$(dirname \"$0\")/runs.txt\"; exit 1 ;;\n" +
        "esac\n";

    /// <summary>Answers help; in run mode notes its process id and runs until it is stopped.</summary>
    private const string Service =
        "#!/bin/sh\n" +
        "case \"$1\" in\n" +
        "  -h) echo \"pump: runs the pump\" ;;\n" +
        "  -r) echo $$ >> \"$(dirname \"$0\")/runs.txt\"; exec sleep 600 ;;\n" +
        "esac\n";

    private readonly string _previousBasePath = StationRuntime.CFBasePath;
    private readonly Instances _previousAssets = StationRuntime.Assets;
    private readonly string _dataPath = Directory.CreateTempSubdirectory("calrorel-assets-").FullName;

    public AssetRuleTests()
    {
        StationRuntime.CFBasePath = _dataPath;
        StationRuntime.Assets = new Instances();
        StationRuntime.ConfigRepository = null!;
    }

    /// <summary>Installs the program as a process asset the way an install from the store does.</summary>
    private (string Key, string Folder) InstallPump(string program = Program)
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dataPath, "data", Guid.NewGuid().ToString("N"))).FullName;
        var file = Path.Combine(folder, "pump");
        File.WriteAllText(file, program);
        File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var key = Guid.NewGuid();
        StationRuntime.InstallAsset("calrorel_pump", folder, "pump", key);
        return (key.ToString(), folder);
    }

    private static int Runs(string folder)
    {
        var file = Path.Combine(folder, "runs.txt");
        return File.Exists(file) ? File.ReadAllLines(file).Length : 0;
    }

    [Fact]
    public void ProcessAssetAnswersItsModesAndIsFoundByKeyOrName()
    {
        var (key, folder) = InstallPump();

        Assert.Equal("pump: runs the pump", StationRuntime.Assets.RunCheckConfig(key));
        Assert.Equal("{\"type\":\"object\"}", StationRuntime.Assets.RunGetSchema(key));
        Assert.Equal(Instances.ConfigFeedback.Ok, StationRuntime.StoreConfig(key, StationRuntime.Assets.RunDefaultHelp(key)));

        Assert.Equal(Instances.AssetNameChange.Ok, StationRuntime.Assets.ChangeAssetName(key, "pump-a"));
        Assert.Equal(Instances.ConfigFeedback.Ok, StationRuntime.LoadConfig("pump-a", out var json));
        Assert.Equal("{\"speed\":1}", json);
        Assert.Equal(Instances.AssetNameChange.InvalidName, StationRuntime.Assets.ChangeAssetName(InstallPump().Key, "pump-a"));
        Assert.Equal(Instances.AssetPolicyChange.InvalidPolicy, StationRuntime.Assets.ChangeAssetPolicy("pump-a", "Sometimes"));
        Assert.Equal(Instances.AssetPolicyChange.Ok, StationRuntime.Assets.ChangeAssetPolicy("pump-a", "onfailure"));
        Assert.Equal(RebootPolicy.OnFailure, StationRuntime.Assets.FindAsset(key.ToUpperInvariant())!.RestartPolicy);
        Assert.Equal(0, Runs(folder));
    }

    [Fact]
    public async Task ProcessStartCheckRestartsByPolicyOnceAWindowAndNotAfterAManualStop()
    {
        var (always, alwaysFolder) = InstallPump();
        var (never, neverFolder) = InstallPump();
        StationRuntime.StoreConfig(always, "{}");
        StationRuntime.StoreConfig(never, "{}");
        StationRuntime.Assets.ChangeAssetPolicy(always, "Always");

        await new ProcessStartCheck().Invoke();
        await new ProcessStartCheck().Invoke();

        var asset = StationRuntime.Assets.FindAsset(always)!;
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (Runs(alwaysFolder) == 0 && DateTime.UtcNow < deadline)
            await Task.Delay(20);
        Assert.Equal(1, Runs(alwaysFolder));
        Assert.Equal(1, asset.CurrentRetries);
        Assert.Equal(new[] { AssetEventType.Restart, AssetEventType.Start }, asset.EventHistory.Select(e => e.EventType));
        Assert.Equal(0, Runs(neverFolder));

        StationRuntime.Assets.StopAsset(always);
        Assert.True(asset.WasStoppedManually);
        Assert.False(asset.HandleRestartPolicy());
    }

    [Fact]
    public async Task RunningAssetAnswersRunAndStopAndIsStoppedAfterAHelpRun()
    {
        var station = new StationFixture();
        StationRuntime.CFBasePath = station.DataPath;
        var (key, folder) = InstallPump(Service);
        await station.InitializeAsync();
        try
        {
            await station.SendCommandAsync($"-assetConfigSave {key} {{}}");
            Assert.Equal("Asset was successfully started", await station.SendCommandAsync("-R " + key));
            Assert.Equal($"Failed to start the asset. Reason: Asset {key} is already running.", await station.SendCommandAsync("-R " + key));
            Assert.Equal("AssetHelp: pump: runs the pump", await station.SendCommandAsync("-assetHelp " + key));
            Assert.Equal("Asset was successfully stopped", await station.SendCommandAsync("-S " + key));
            var pid = int.Parse(File.ReadAllLines(Path.Combine(folder, "runs.txt")).Single());
            Assert.Throws<ArgumentException>(() => System.Diagnostics.Process.GetProcessById(pid));
        }
        finally
        {
            await station.DisposeAsync();
        }
    }

    public void Dispose()
    {
        StationRuntime.Assets.CloseAll();
        StationRuntime.Assets = _previousAssets;
        StationRuntime.CFBasePath = _previousBasePath;
        try { Directory.Delete(_dataPath, true); } catch (IOException) { }
    }
}

[CollectionDefinition("Assets", DisableParallelization = true)]
public class AssetsCollection;
