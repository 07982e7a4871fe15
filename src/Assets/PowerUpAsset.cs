using Newtonsoft.Json;

namespace TalroTix.Assets
{
    /// <summary>
    /// The "calrorel_ws_broker" asset, which turns on the broker's WebSocket listeners. It runs no
    /// program: the station reads its presence when it starts (Program checks the asset list), so it
    /// is in force as long as it is installed and reports itself as running.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class PowerUpAsset : RunningAsset, IAssetInfo, IRestartPolicy
    {
        public PowerUpAsset(Guid key, Guid stationId, string type, string name, string colorImage, string blackImage)
        {
            AssetSingleKey = key;
            AssetStationID = stationId;
            AssetType = type;
            AssetName = name;
            AssetColorImage = colorImage;
            AssetBlackImage = blackImage;
            EventHistory = new List<AssetEvent>();
            CurrentState = StatusFeedback.Running;
        }

        public override InstallFeedback Install(string assetId, string version)
        {
            return InstallFeedback.Success;
        }

        /// <summary>
        /// Nothing is on disk for a power-up; the listeners go away at the next start of the station.
        /// </summary>
        public override UninstallFeedback Uninstall(Guid assetId)
        {
            return UninstallFeedback.Success;
        }

        public override void Run()
        {
            WasStoppedManually = false;
            CurrentState = StatusFeedback.Running;
            LogInfo($"Power-up {AssetType} is on; the station applies it when it starts.");
        }

        public override void Stop()
        {
            CurrentState = StatusFeedback.Waiting;
            AddEvent(AssetEventType.Stop);
            WasStoppedManually = true;
            LogInfo($"Power-up {AssetType} is off; the station applies it when it starts.");
        }

        /// <summary>
        /// A power-up takes no settings, so its schema and default config are empty JSON objects.
        /// </summary>
        public override string RunGetSchema()
        {
            AddEvent(AssetEventType.SchemaRequested);
            return "{}";
        }

        public override string RunGetHelp()
        {
            AddEvent(AssetEventType.HelpRequested);
            return $"{AssetType}: a power-up of the broker itself; while it is installed the station opens its MQTT over WebSocket listener when it starts. It takes no settings.";
        }

        public override string RunDefaultConfig()
        {
            AddEvent(AssetEventType.DefaultConfigRequested);
            return "{}";
        }

        /// <summary>
        /// There is no process to close.
        /// </summary>
        protected override void GuaranteeItIsClosed()
        {
        }

        /// <summary>
        /// A power-up has no folder and reads no settings file, so nothing is written.
        /// </summary>
        public override void MakeConfig(object config, string configName)
        {
        }

        public override void VerifyStateAfterStart()
        {
            CurrentState = WasStoppedManually ? StatusFeedback.Waiting : StatusFeedback.Running;
        }

        public Guid Id => AssetSingleKey;
        public string Name => AssetName;
        public string Family => "Power Up";
        public string Type => AssetType;
        public string Status => CurrentState.ToString();
        // A power-up is part of the broker's own process, so it has no process figures of its own.
        public string StartTime => "";
        public string PagedMemorySize => "";
        public string TotalProcessorTime => "";
        public string Threads => "";
        public string Responding => "";
        public string MachineName => "";
        public string UserProcessorTime => "";
        public string ExitTime => "";
        public string BImage => AssetBlackImage ?? "";
        public string CImage => AssetColorImage ?? "";

        public string RebootPolicy => RestartPolicy.ToString();
        public int MaxRetriesReboot => MaximumRetries;
        public int LifeTimeReboot => RestartCount;
        public int CurrentRebootTries => CurrentRetries;
    }
}
