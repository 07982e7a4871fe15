// Stand-in for the maker's cloud account service (sign-in and the account's asset store, reached by
// the station through TalroTix.Cloud.CloudController), which can't be had from this build. Written
// from CloudController's calls. It signs nobody in and grants no asset: SignIn gives no session,
// and what needs a session gives nothing, so every cloud command gets the station's answer for
// "not connected" or "not allowed". Each refusal is said on standard error.
namespace CalrorelCloud
{
    /// <summary>A signed-in account. The stand-in never makes one.</summary>
    public class CloudSession
    {
        public string AccountName { get; set; } = "";
    }

    /// <summary>An asset the account let the station take: where it was put and its program.</summary>
    public class CloudAssetGrant
    {
        public Guid Key { get; set; }
        public string FullAssetPath { get; set; } = "";
        public string BinaryName { get; set; } = "";
    }

    public class CloudAccountService
    {
        private const string NotAvailable = "CalrorelCloud stand-in: the cloud account service is not available in this build;";

        public CloudAccountService(string databaseUrl, string apiKey, string storageBucket)
        {
        }

        /// <summary>The session of the account, or null when it is not signed in.</summary>
        public CloudSession? SignIn(string email, string password)
        {
            Console.Error.WriteLine($"{NotAvailable} '{email}' was not signed in.");
            return null;
        }

        /// <summary>The account's assets as key and JSON record, or null when the list is not allowed.</summary>
        public List<(string Key, object Object)>? ListAssets(CloudSession session)
        {
            Console.Error.WriteLine($"{NotAvailable} no asset list was given.");
            return null;
        }

        /// <summary>Takes one asset of the account into the install location, or null when not granted.</summary>
        public CloudAssetGrant? ClaimAsset(CloudSession session, string asset, string version, string installLocation, string stationId)
        {
            Console.Error.WriteLine($"{NotAvailable} asset '{asset}' was not granted.");
            return null;
        }

        /// <summary>Gives an asset back to the account; false when the service did not take it.</summary>
        public bool ReturnAsset(CloudSession session, string assetKey, string stationId)
        {
            Console.Error.WriteLine($"{NotAvailable} asset '{assetKey}' was not returned.");
            return false;
        }
    }
}
