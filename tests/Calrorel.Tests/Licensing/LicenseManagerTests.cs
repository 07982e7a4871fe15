using TalroTix.Licensing;
using TalroTix.LOT;
using TalroTix.Station;
using Xunit;

namespace Calrorel.Tests.Licensing;

/// <summary>
/// LicenseManager on a temporary data folder. The tier limits and the base path are global, so
/// these run alone and put both back afterwards.
/// </summary>
[Collection("Licence")]
public sealed class LicenseManagerTests : IDisposable
{
    private readonly string _previousBasePath = StationRuntime.CFBasePath;
    private readonly (int, int, int, int, int, int, bool, bool) _previousLimits = (TierLimits.ActionLimit, TierLimits.ModelLimit,
        TierLimits.RuleLimit, TierLimits.RouteLimit, TierLimits.VisuLimit, TierLimits.ArtifactLimit, TierLimits.RBACEnabled, TierLimits.AdvancedRoutesEnabled);
    private readonly string _dataPath = Directory.CreateTempSubdirectory("calrorel-licence-").FullName;

    public LicenseManagerTests() => StationRuntime.CFBasePath = _dataPath;

    [Fact]
    public void FirstStartRunsTheGrowthTrial()
    {
        LicenseManager.Initialize();

        Assert.True(TierLimits.RBACEnabled);
        Assert.True(TierLimits.AdvancedRoutesEnabled);
        Assert.True(TierLimits.RouteLimit > 5);
        Assert.True(File.Exists(Path.Combine(_dataPath, "config", "trial.dat")));
    }

    [Fact]
    public void DeletedTrialFileLocksTheTrialToCommunity()
    {
        LicenseManager.Initialize();
        File.Delete(Path.Combine(_dataPath, "config", "trial.dat"));

        LicenseManager.Initialize();

        Assert.False(TierLimits.RBACEnabled);
        Assert.False(TierLimits.AdvancedRoutesEnabled);
        Assert.Equal(5, TierLimits.RouteLimit);
    }

    [Fact]
    public void ALicenceThatIsNotGenuineIsRefused()
    {
        LicenseManager.Initialize();
        var forged = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"Tier\":\"Enterprise\",\"ClientInstanceKey\":\"" + LicenseManager.GetInstanceKey().Message + "\"}"));
        var file = Path.Combine(_dataPath, "forged.license");
        File.WriteAllText(file, forged);

        Assert.False(LicenseManager.InstallLicenseFromBase64(forged).Success);
        Assert.False(LicenseManager.LoadAndValidateLicense(file).Success);
        Assert.False(LicenseManager.InstallLicenseFromBase64("not a licence").Success);
        Assert.False(File.Exists(Path.Combine(_dataPath, "config", "client.license")));
    }

    [Fact]
    public void TheTrialResumesOnTheNextStart()
    {
        LicenseManager.Initialize();
        TierLimits.RBACEnabled = false;

        LicenseManager.Initialize();

        Assert.True(TierLimits.RBACEnabled);
        Assert.False(string.IsNullOrWhiteSpace(LicenseManager.GetInstanceKey().Message));
    }

    public void Dispose()
    {
        StationRuntime.CFBasePath = _previousBasePath;
        (TierLimits.ActionLimit, TierLimits.ModelLimit, TierLimits.RuleLimit, TierLimits.RouteLimit, TierLimits.VisuLimit,
            TierLimits.ArtifactLimit, TierLimits.RBACEnabled, TierLimits.AdvancedRoutesEnabled) = _previousLimits;
        try { Directory.Delete(_dataPath, true); } catch (IOException) { }
    }
}

[CollectionDefinition("Licence", DisableParallelization = true)]
public class LicenceCollection;
