// Stand-in for CalrorelAPI.Content, the maker's asset store client library, which no registry serves.
// Written from its callers in src/Commands/CLICommands.cs. The asset store is not reachable from this
// build: Install installs nothing and Remove removes nothing; both say so on standard error, and
// InstallResult stays null so callers report the install as failed.
using CalrorelAPI.Content.Models;

namespace CalrorelAPI.Content
{
    public class Asset
    {
        private const string NotAvailable = "CalrorelAPI.Content stand-in: the asset store is not available in this build;";

        /// <summary>Outcome of the last Install; null when nothing was installed.</summary>
        public InstallResult? InstallResult { get; private set; }

        /// <summary>Where the last installed asset lives; null when nothing was installed.</summary>
        public AssetData? AssetData { get; private set; }

        public Task Install(string token, string assetName, string operatingSystem, string installLocation, string stationId)
        {
            InstallResult = null;
            AssetData = null;
            Console.Error.WriteLine($"{NotAvailable} asset '{assetName}' was not installed.");
            return Task.CompletedTask;
        }

        public Task<bool> Remove(string token, string assetId, string stationId)
        {
            Console.Error.WriteLine($"{NotAvailable} asset '{assetId}' was not returned to the store.");
            return Task.FromResult(false);
        }
    }
}
