using Docker.DotNet;
using Newtonsoft.Json;

namespace TalroTix.Assets
{
    /// <summary>
    /// An asset that runs as a Docker container. Not finished yet (the assets issue): the members
    /// are declared and throw NotImplementedException.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class RunningDockerAsset : RunningAsset, IAssetInfo, IRestartPolicy
    {
        public RunningDockerAsset(DockerClient client, dynamic config, Guid key, Guid stationId, string type, string name, dynamic containerId, List<AssetEvent> history, RebootPolicy policy, int maxRetries, int currentCount) => throw new NotImplementedException();

        public override InstallFeedback Install(string assetId, string version) => throw new NotImplementedException();
        public override UninstallFeedback Uninstall(Guid assetId) => throw new NotImplementedException();
        public override void Run() => throw new NotImplementedException();
        public override void Stop() => throw new NotImplementedException();
        public override string RunGetSchema() => throw new NotImplementedException();
        public override string RunGetHelp() => throw new NotImplementedException();
        public override string RunDefaultConfig() => throw new NotImplementedException();
        protected override void GuaranteeItIsClosed() => throw new NotImplementedException();
        public override void MakeConfig(object config, string configName) => throw new NotImplementedException();
        public override void VerifyStateAfterStart() => throw new NotImplementedException();

        public Guid Id => throw new NotImplementedException();
        public string Name => throw new NotImplementedException();
        public string Family => throw new NotImplementedException();
        public string Type => throw new NotImplementedException();
        public string Status => throw new NotImplementedException();
        public string StartTime => throw new NotImplementedException();
        public string PagedMemorySize => throw new NotImplementedException();
        public string TotalProcessorTime => throw new NotImplementedException();
        public string Threads => throw new NotImplementedException();
        public string Responding => throw new NotImplementedException();
        public string MachineName => throw new NotImplementedException();
        public string UserProcessorTime => throw new NotImplementedException();
        public string ExitTime => throw new NotImplementedException();
        public string BImage => throw new NotImplementedException();
        public string CImage => throw new NotImplementedException();

        public string RebootPolicy => throw new NotImplementedException();
        public int MaxRetriesReboot => throw new NotImplementedException();
        public int LifeTimeReboot => throw new NotImplementedException();
        public int CurrentRebootTries => throw new NotImplementedException();
    }
}
