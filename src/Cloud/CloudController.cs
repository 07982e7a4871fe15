using System.Net.Mail;
using CalrorelCloud;
using TalroTix.Station;

namespace TalroTix.Cloud
{
    /// <summary>
    /// The maker's cloud account: sign-in, the assets of the account, install and uninstall. The
    /// service is the stand-in of stubs/CalrorelCloud, which signs nobody in, so the commands answer
    /// as when the station is not connected.
    /// </summary>
    public static class CloudController
    {
        public enum AuthFirebaseFeedback { Ok, OkWithReconnect, NotAValidEmail, LoginFailed }
        public enum PermissionFirebaseFeedback { Granted, NotAllowed, NotConnected }

        private static CloudAccountService service;
        private static CloudSession session;

        /// <summary>
        /// The assets of the account as last listed by PrepareAssetList.
        /// </summary>
        public static List<(string Key, object Object)> AssetsOfAccount { get; private set; } = new();

        public static void Init(string databaseUrl, string apiKey, string storageBucket)
        {
            service = new CloudAccountService(databaseUrl, apiKey, storageBucket);
        }

        public static AuthFirebaseFeedback AuthAtFirebase(string email, string password, bool reconnect)
        {
            if (!MailAddress.TryCreate(email, out var address) || address.Address != email)
                return AuthFirebaseFeedback.NotAValidEmail;
            session = service?.SignIn(email, password);
            if (session == null)
                return AuthFirebaseFeedback.LoginFailed;
            return reconnect ? AuthFirebaseFeedback.OkWithReconnect : AuthFirebaseFeedback.Ok;
        }

        public static string GetNameOfCurrentLoggedAccount()
        {
            return session?.AccountName ?? "";
        }

        public static PermissionFirebaseFeedback PrepareAssetList()
        {
            if (session == null)
                return PermissionFirebaseFeedback.NotConnected;
            var assets = service.ListAssets(session);
            if (assets == null)
                return PermissionFirebaseFeedback.NotAllowed;
            AssetsOfAccount = assets;
            return PermissionFirebaseFeedback.Granted;
        }

        /// <summary>
        /// The installed asset's key as text, or the reason it was not installed.
        /// </summary>
        public static string InstallAsset(string asset, string version)
        {
            if (session == null)
                return "Not connected to the cloud: log in first.";
            var grant = service.ClaimAsset(session, asset, version, StationRuntime.ConfigAssetLocation, StationRuntime.id.ToString());
            if (grant == null)
                return $"The account does not grant {asset}.";
            StationRuntime.InstallAsset(asset, grant.FullAssetPath, grant.BinaryName, grant.Key);
            return grant.Key.ToString();
        }

        /// <summary>
        /// Removes the asset from the station and gives it back to the account; feedback is the
        /// asset's type. Without a session nothing is changed.
        /// </summary>
        public static Instances.UninstallFeedback UninstallAsset(string asset, out string feedback)
        {
            feedback = "";
            if (session == null)
                return Instances.UninstallFeedback.NoChangesCantContactCloud;
            var key = StationRuntime.Assets.FindAsset(asset)?.AssetSingleKey.ToString();
            var result = StationRuntime.UninstallAsset(asset, out feedback);
            if (result == Instances.UninstallFeedback.Ok && !service.ReturnAsset(session, key, StationRuntime.id.ToString()))
                return Instances.UninstallFeedback.ContactSupport;
            return result;
        }
    }
}
