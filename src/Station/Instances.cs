using TalroTix.Assets;

namespace TalroTix.Station
{
    /// <summary>
    /// The station's installed assets. Not finished yet (the assets issue): the members are declared
    /// and throw NotImplementedException.
    /// </summary>
    public class Instances : List<RunningAsset>
    {
        public enum ConfigFeedback { Ok, FailedToFindAsset }
        public enum UninstallFeedback { Ok, FailedToRemoveArtifacts, FailedToRemoveFromList, FailedToGetAuthorization, FailedBecauseItIsRunning, FailedToFindAsset, ContactSupport, NoChangesCantContactCloud }
        public enum AssetPolicyChange { Ok, InvalidPolicy, FailedToFindAsset }
        public enum AssetNameChange { Ok, InvalidName, FailedToFindAsset }

        public RunningAsset FindAsset(string asset) => throw new NotImplementedException();
        public void ProvideLogConnection(string assetId) => throw new NotImplementedException();
        public void CloseAll() => throw new NotImplementedException();
        public void RunAsset(string assetId, string json, bool isRestart) => throw new NotImplementedException();
        public void StopAsset(string assetId) => throw new NotImplementedException();
        public string RunCheckConfig(string assetId) => throw new NotImplementedException();
        public string RunGetSchema(string assetId) => throw new NotImplementedException();
        public string RunDefaultHelp(string assetId) => throw new NotImplementedException();
        public AssetNameChange ChangeAssetName(string assetId, string name) => throw new NotImplementedException();
        public AssetPolicyChange ChangeAssetPolicy(string assetId, string policy) => throw new NotImplementedException();
    }
}
