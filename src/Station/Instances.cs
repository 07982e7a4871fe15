using Newtonsoft.Json;
using TalroTix.Assets;

namespace TalroTix.Station
{
    /// <summary>
    /// The station's installed assets, looked up by their key or their name. Changes of name and
    /// policy are written to the assets file at once.
    /// </summary>
    public class Instances : List<RunningAsset>
    {
        public enum ConfigFeedback { Ok, FailedToFindAsset }
        public enum UninstallFeedback { Ok, FailedToRemoveArtifacts, FailedToRemoveFromList, FailedToGetAuthorization, FailedBecauseItIsRunning, FailedToFindAsset, ContactSupport, NoChangesCantContactCloud }
        public enum AssetPolicyChange { Ok, InvalidPolicy, FailedToFindAsset }
        public enum AssetNameChange { Ok, InvalidName, FailedToFindAsset }

        /// <summary>
        /// The settings file an asset is started with, written into its place by MakeConfig.
        /// </summary>
        private const string RunConfigName = "config.json";

        /// <summary>
        /// The asset whose key (a GUID in any case) or name is given, or null.
        /// </summary>
        public RunningAsset FindAsset(string asset)
        {
            if (string.IsNullOrWhiteSpace(asset))
                return null;
            asset = asset.Trim();
            if (Guid.TryParse(asset, out var key))
                return this.FirstOrDefault(a => a.AssetSingleKey == key);
            return this.FirstOrDefault(a => !string.IsNullOrEmpty(a.AssetName) && a.AssetName == asset);
        }

        /// <summary>
        /// Sends what the asset logs to the station's log, as events named after the asset.
        /// </summary>
        public void ProvideLogConnection(string assetId)
        {
            var asset = FindAsset(assetId);
            if (asset == null)
                return;
            asset.Log += (type, message, key, name) =>
            {
                var level = type switch
                {
                    RunningAsset.LogFeedbackType.Warning => Logger.Level.Warning,
                    RunningAsset.LogFeedbackType.Error => Logger.Level.Error,
                    RunningAsset.LogFeedbackType.Fatal => Logger.Level.Fatal,
                    _ => Logger.Level.Information
                };
                var outcome = type == RunningAsset.LogFeedbackType.Error || type == RunningAsset.LogFeedbackType.Fatal ? Logger.Outcome.Fail : Logger.Outcome.Success;
                _ = Logger.LogEventAsync(level, outcome, "Asset " + key, message, "AssetName= {AssetName}", name);
            };
        }

        /// <summary>
        /// Stops every asset that is running or starting, as when the station shuts down.
        /// </summary>
        public void CloseAll()
        {
            foreach (var asset in this.ToList())
            {
                if (asset.CurrentState != RunningAsset.StatusFeedback.Running && asset.CurrentState != RunningAsset.StatusFeedback.Starting)
                    continue;
                try
                {
                    asset.Stop();
                }
                catch (Exception ex)
                {
                    asset.LogError("Failed to stop the asset: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes the asset's settings (the stored JSON) and starts it. A restart by the restart
        /// policy counts one more retry. An unknown asset, one already running or a failed start
        /// throws to the caller.
        /// </summary>
        public void RunAsset(string assetId, string json, bool isRestart)
        {
            var asset = FindAsset(assetId) ?? throw new ArgumentException($"Asset {assetId} not found.");
            if (asset.CurrentState == RunningAsset.StatusFeedback.Running)
                throw new InvalidOperationException($"Asset {assetId} is already running.");
            asset.MakeConfig(JsonConvert.DeserializeObject(json), RunConfigName);
            asset.WasStoppedManually = false;
            if (isRestart)
            {
                asset.CurrentRetries++;
                asset.AddEvent(AssetEventType.Restart);
            }
            asset.AddEvent(AssetEventType.Start);
            asset.Run();
            asset.VerifyStateAfterStart();
        }

        public void StopAsset(string assetId)
        {
            (FindAsset(assetId) ?? throw new ArgumentException($"Asset {assetId} not found.")).Stop();
        }

        /// <summary>
        /// The asset's help text, or the not-found message.
        /// </summary>
        public string RunCheckConfig(string assetId)
        {
            var asset = FindAsset(assetId);
            return asset == null ? NotFound(assetId) : asset.RunGetHelp();
        }

        public string RunGetSchema(string assetId)
        {
            var asset = FindAsset(assetId);
            return asset == null ? NotFound(assetId) : asset.RunGetSchema();
        }

        /// <summary>
        /// The asset's default settings; for an unknown asset an empty string, so nothing is stored.
        /// </summary>
        public string RunDefaultHelp(string assetId)
        {
            var asset = FindAsset(assetId);
            return asset == null ? "" : asset.RunDefaultConfig();
        }

        /// <summary>
        /// An empty name, or one another asset already has, is refused.
        /// </summary>
        public AssetNameChange ChangeAssetName(string assetId, string name)
        {
            var asset = FindAsset(assetId);
            if (asset == null)
                return AssetNameChange.FailedToFindAsset;
            name = name?.Trim();
            if (string.IsNullOrEmpty(name) || this.Any(a => a != asset && a.AssetName == name))
                return AssetNameChange.InvalidName;
            asset.AssetName = name;
            Save();
            return AssetNameChange.Ok;
        }

        /// <summary>
        /// The policy is a RebootPolicy name or number, in any case.
        /// </summary>
        public AssetPolicyChange ChangeAssetPolicy(string assetId, string policy)
        {
            var asset = FindAsset(assetId);
            if (asset == null)
                return AssetPolicyChange.FailedToFindAsset;
            if (!Enum.TryParse<RebootPolicy>(policy?.Trim(), true, out var parsed) || !Enum.IsDefined(parsed))
                return AssetPolicyChange.InvalidPolicy;
            asset.RestartPolicy = parsed;
            Save();
            return AssetPolicyChange.Ok;
        }

        private static string NotFound(string assetId)
        {
            return $"Failed to find asset {assetId}!";
        }

        private void Save()
        {
            StationRuntime.CreateOrUpdateConfig(StationRuntime.AssetListToWrappers(this), StationRuntime.ConfigAssetsData, true);
        }
    }
}
