using Docker.DotNet;
using Docker.DotNet.Models;
using Newtonsoft.Json;

namespace TalroTix.Assets
{
    /// <summary>
    /// An asset that runs as a Docker container, driven through the station's Docker client. Run and
    /// Stop start and stop the container; help, schema and default config run the container's image
    /// once with the same mode arguments a process asset gets (-h, -sc, -dc) and return its output.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class RunningDockerAsset : RunningAsset, IAssetInfo, IRestartPolicy
    {
        [JsonIgnore]
        private readonly DockerClient client;
        [JsonProperty]
        public dynamic config;
        [JsonProperty]
        public dynamic containerID;

        public RunningDockerAsset(DockerClient client, dynamic config, Guid key, Guid stationId, string type, string name, dynamic containerId, List<AssetEvent> history, RebootPolicy policy, int maxRetries, int currentCount)
        {
            this.client = client;
            this.config = config;
            this.containerID = containerId;
            AssetSingleKey = key;
            AssetStationID = stationId;
            AssetType = type;
            AssetName = name;
            EventHistory = history;
            RestartPolicy = policy;
            MaximumRetries = maxRetries;
            RestartCount = currentCount;
            CurrentState = StatusFeedback.Waiting;
        }

        private string ContainerId => (string)containerID?.ToString();

        private DockerClient Client => client ?? throw new InvalidOperationException("Docker is not connected on this station.");

        public override InstallFeedback Install(string assetId, string version)
        {
            return InstallFeedback.Success;
        }

        /// <summary>
        /// Removes the container. A running container gives FailedBecauseItIsRunning, a refused
        /// request FailedToGetAuthorization, anything else FailedToRemoveArtifacts.
        /// </summary>
        public override UninstallFeedback Uninstall(Guid assetId)
        {
            try
            {
                Client.Containers.RemoveContainerAsync(ContainerId, new ContainerRemoveParameters()).GetAwaiter().GetResult();
                return UninstallFeedback.Success;
            }
            catch (DockerApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                this.LogError("The container is running. Stop the asset and try again.");
                return UninstallFeedback.FailedBecauseItIsRunning;
            }
            catch (DockerApiException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Forbidden || ex.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                this.LogError("Docker refused to remove the container.");
                return UninstallFeedback.FailedToGetAuthorization;
            }
            catch (Exception ex)
            {
                this.LogFatal("Unexpected error during uninstallation: " + ex.Message);
                return UninstallFeedback.FailedToRemoveArtifacts;
            }
        }

        public override void Run()
        {
            CurrentState = StatusFeedback.Starting;
            Client.Containers.StartContainerAsync(ContainerId, new ContainerStartParameters()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// WasStoppedManually is set last and keeps HandleRestartPolicy from allowing a restart.
        /// </summary>
        public override void Stop()
        {
            GuaranteeItIsClosed();
            CurrentState = StatusFeedback.Waiting;
            AddEvent(AssetEventType.Stop);
            WasStoppedManually = true;
        }

        public override string RunGetSchema()
        {
            AddEvent(AssetEventType.SchemaRequested);
            return RunWithMode("-sc");
        }

        public override string RunGetHelp()
        {
            AddEvent(AssetEventType.HelpRequested);
            return RunWithMode("-h");
        }

        public override string RunDefaultConfig()
        {
            AddEvent(AssetEventType.DefaultConfigRequested);
            return RunWithMode("-dc");
        }

        /// <summary>
        /// Runs the container's image once in a throw-away container with the mode argument and
        /// returns what it wrote; an error's message is returned instead.
        /// </summary>
        private string RunWithMode(string mode)
        {
            string runner = null;
            try
            {
                var image = Client.Containers.InspectContainerAsync(ContainerId).GetAwaiter().GetResult().Config.Image;
                runner = Client.Containers.CreateContainerAsync(new CreateContainerParameters { Image = image, Cmd = new List<string> { mode } }).GetAwaiter().GetResult().ID;
                Client.Containers.StartContainerAsync(runner, new ContainerStartParameters()).GetAwaiter().GetResult();
                Client.Containers.WaitContainerAsync(runner).GetAwaiter().GetResult();
                using var logs = Client.Containers.GetContainerLogsAsync(runner, false, new ContainerLogsParameters { ShowStdout = true, ShowStderr = true }).GetAwaiter().GetResult();
                var (stdout, stderr) = logs.ReadOutputToEndAsync(CancellationToken.None).GetAwaiter().GetResult();
                return stdout + stderr;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                if (runner != null)
                {
                    try { Client.Containers.RemoveContainerAsync(runner, new ContainerRemoveParameters { Force = true }).GetAwaiter().GetResult(); } catch { }
                }
            }
        }

        protected override void GuaranteeItIsClosed()
        {
            Client.Containers.StopContainerAsync(ContainerId, new ContainerStopParameters()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The settings travel with the asset record; the container reads them when it is started.
        /// </summary>
        public override void MakeConfig(object config, string configName)
        {
            this.config = config;
            this.ConfigLocation = configName;
        }

        public override void VerifyStateAfterStart()
        {
            var state = Inspect()?.State;
            CurrentState = state != null && state.Running ? StatusFeedback.Running : StatusFeedback.Waiting;
        }

        private ContainerInspectResponse Inspect()
        {
            try
            {
                return Client.Containers.InspectContainerAsync(ContainerId).GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                return null;
            }
        }

        public Guid Id => AssetSingleKey;
        public string Name => AssetName;
        public string Family => "Flux Container";
        public string Type => AssetType;
        public string Status => CurrentState.ToString();
        public string StartTime => CurrentState == StatusFeedback.Running ? Inspect()?.State?.StartedAt ?? "" : "";
        // The container's figures are Docker's, not the station's: they are not read here.
        public string PagedMemorySize => "";
        public string TotalProcessorTime => "";
        public string Threads => "";
        public string Responding => CurrentState == StatusFeedback.Running ? (Inspect()?.State?.Running ?? false).ToString() : "";
        public string MachineName => Inspect()?.Config?.Hostname ?? "";
        public string UserProcessorTime => "";
        public string ExitTime => CurrentState == StatusFeedback.Running ? "" : Inspect()?.State?.FinishedAt ?? "";
        public string BImage => AssetBlackImage ?? "";
        public string CImage => AssetColorImage ?? "";

        public string RebootPolicy => RestartPolicy.ToString();
        public int MaxRetriesReboot => MaximumRetries;
        public int LifeTimeReboot => RestartCount;
        public int CurrentRebootTries => CurrentRetries;
    }
}
