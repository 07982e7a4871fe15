using TalroTix.Station;

namespace TalroTix.Cloud
{
    /// <summary>
    /// The maker's cloud account: sign-in, the assets of the account, install and uninstall. Not
    /// finished yet (the assets issue): the members are declared and throw NotImplementedException.
    /// </summary>
    public static class CloudController
    {
        public enum AuthFirebaseFeedback { Ok, OkWithReconnect, NotAValidEmail, LoginFailed }
        public enum PermissionFirebaseFeedback { Granted, NotAllowed, NotConnected }

        public static List<(string Key, object Object)> AssetsOfAccount => throw new NotImplementedException();

        public static void Init(string databaseUrl, string apiKey, string storageBucket) => throw new NotImplementedException();
        public static AuthFirebaseFeedback AuthAtFirebase(string email, string password, bool reconnect) => throw new NotImplementedException();
        public static string GetNameOfCurrentLoggedAccount() => throw new NotImplementedException();
        public static PermissionFirebaseFeedback PrepareAssetList() => throw new NotImplementedException();
        public static string InstallAsset(string asset, string version) => throw new NotImplementedException();
        public static Instances.UninstallFeedback UninstallAsset(string asset, out string feedback) => throw new NotImplementedException();
    }
}
