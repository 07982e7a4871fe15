/*
 * Holds the station's process-wide state and drives its startup. Prepare initializes the
 * subsystems, then loads or creates the station device record, the installed asset list and the
 * per-asset configuration store, each kept as an encrypted JSON file under CFBasePath with a .bak
 * copy used for recovery. Asset, configuration and MQTT user changes go through the static methods
 * here, which update the in-memory objects and then persist them. Telemetry and console output
 * leave through static events, so subscribers receive the data synchronously when a Send method
 * runs. CFBasePath must be set before Prepare, because every path property combines with it.
 */
using TalroTix.Assets;
using TalroTix.Commands;
using TalroTix.Helpers;
using TalroTix.Models;
using TalroTix.MQTT;
using TalroTix.Projects;
using TalroTix.Python;
using TalroTix.Rules;
using TalroTix.Actions;
using TalroTix.Services;
using TalroTix.Users;
using TalroTix.VoT;
using TalroTix.Visus;
using Docker.DotNet;
using Newtonsoft.Json;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.NetworkInformation;

namespace TalroTix.Station
{
    /// <summary>
    /// All members are static, so there is one runtime per process, and the collections and
    /// comm-health snapshot fields are shared by all callers.
    /// </summary>
    public static class StationRuntime
    {
        /// <summary>
        /// Set by PrepareStation during Prepare and null until then, which is why id falls back to
        /// Guid.Empty.
        /// </summary>
        public static StationDevice Device { get; set; }


        #region ConfigFile Loader

        #region Event Sender

        // Register the event so other classes can use this class' method
        // without being attached to it
        public static event Action<string>? onAssetsNeedUpdate;
        /// <summary>
        /// Receives either a serialized snapshot or a serialized difference list, together with the
        /// kind of check that produced it. It is raised only from SendCOMMHealthCheck, and only
        /// when that call has something to report.
        /// </summary>
        public static event Action<string, CommHealthObj>? onCommHealthCheck;
        /// <summary>
        /// Carries no data; it is raised by SendMQTTState.
        /// </summary>
        public static event Action? onUpdateMQTTStats;
        /// <summary>
        /// Carries no data; it is raised by SendMQTTGlobalStats.
        /// </summary>
        public static event Action? onUpdateMQTTGlobalBrokerStats;
        /// <summary>
        /// Station console text, raised by SendCommandResponse.
        /// </summary>
        public static event Action<string>? onUpdateCommandStationConsoleTopic;
        /// <summary>
        /// Cloud console text together with the base topic the caller passed to
        /// SendCloudCommandResponse.
        /// </summary>
        public static event Action<string, string>? onUpdateCommandCloudConsoleTopic;
        /// <summary>
        /// Trace context first and topic second, raised by SendTracePointData.
        /// </summary>
        public static event Action<string, string>? onUpdateLogTraceTopic;
        /// <summary>
        /// The arguments are topic, text payload, client id, QoS and retain flag, passed through
        /// unchanged from SendPublishOfTopic. The byte-array event below carries the same fields
        /// with a binary payload.
        /// </summary>
        public static event Action<string , string , string ,int, bool>? onUpdateTopicFromScripts;
        public static event Action<string, byte[], string, int, bool>? onUpdateTopicFromScriptsWithPayloadAsByteArray;

        /// <summary>
        /// Raised once per asset by SendInfoOfAssets. It carries the asset id as text, an anonymous
        /// object of restart-policy values, an anonymous state object without images, and the
        /// asset's event history.
        /// </summary>
        public static event Action<string, object, object, List<AssetEvent>>? onAssetsIndividualFeedback;

        /// <summary>
        /// TcpListeners, UdpListeners and TcpActiveConns take a fresh snapshot and remember it. The
        /// three New values only report the difference computed by the last snapshot of the
        /// matching kind, and UdpActiveConns reports nothing.
        /// </summary>
        public enum CommHealthObj
        { 
            TcpListeners,
            TcpActiveConns,
            UdpActiveConns,
            UdpListeners,
            TcpNewActiveConnections,
            TcpNewListeners,
            UdpNewListeners
        }
        #endregion

        public static string Version;
        public static string CFExecutablePath;
        private static string _basePath;
        /// <summary>
        /// Maps an asset's AssetSingleKey to its stored configuration text, and AddUpdateConfig
        /// persists it to ConfigAssetsConfigData. It stays null when Prepare finds no asset file,
        /// because PrepareConfigs runs only when that file exists, so readers check for null.
        /// </summary>
        public static Dictionary<Guid, string> ConfigRepository;
        /// <summary>
        /// In-memory list of installed assets. Each install or uninstall in this class rewrites
        /// ConfigAssetsData through AssetListToWrappers.
        /// </summary>
        public static Instances Assets;
        /// <summary>
        /// Created in Prepare before the asset file is read, because DeserializeAsset hands it to
        /// each RunningDockerAsset; it is null before that.
        /// </summary>
        private static DockerClient? dockerClient;

        /// <summary>
        /// Station identifier stamped onto newly installed assets; it is Guid.Empty until Device is
        /// loaded.
        /// </summary>
        public static Guid id
        {
            get
            {
                if (Device != null)
                {
                    return Device.Id;
                }
                else
                {
                    return Guid.Empty;
                }
            }
        }

        /// <summary>
        /// Root of all config, stats, log and data paths below. Setting it creates no directory;
        /// the getters that need one create it on read.
        /// </summary>
        public static string CFBasePath
        {
            get
            {
                return _basePath;
            }
            set
            {
                _basePath = value;
            }
        }

        /// <summary>
        /// Creates the stats folder on each read, so callers can write into the returned path
        /// directly.
        /// </summary>
        public static string ConfigPathStats
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(CFBasePath, "stats"));
                return Path.Combine(CFBasePath, "stats");
            }
        }

        /// <summary>
        /// Each read ensures the bin folder exists and returns a fixed file inside it.
        /// ConfigStationData, ConfigAssetsData, ConfigRetainData and ConfigAssetsConfigData skip
        /// that step, but WriteToJsonFile creates the folder before writing anyway.
        /// </summary>
        public static string ConfigPathBroker
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(CFBasePath, "bin"));
                return Path.Combine(CFBasePath, "bin", "Anselmo.ralph");
            }
        }

        /// <summary>
        /// File holding the serialized StationDevice, read by PrepareStation and written by
        /// PrepareStation and UpdateStationConfig.
        /// </summary>
        public static string ConfigStationData
        {
            get
            {
                return Path.Combine(CFBasePath, "bin", "monica.sintra");
            }

        }

        /// <summary>
        /// Encrypted list of AssetWrapper entries that Prepare reads and that InstallAsset and
        /// UninstallAsset rewrite.
        /// </summary>
        public static string ConfigAssetsData
        {
            get
            {
                return Path.Combine(CFBasePath, "bin", ".toy");
            }

        }

        public static string ConfigPathRoutes
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(CFBasePath, "bin"));
                return Path.Combine(CFBasePath, "bin", "Roberto.Leal");
            }
        }

        public static string ConfigPathRules
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(CFBasePath, "bin"));
                return Path.Combine(CFBasePath, "bin", "Ze.Cabra");
            }
        }

        public static string ConfigPathActions
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(CFBasePath, "bin"));
                return Path.Combine(CFBasePath, "bin", "Saul.Ricardo");
            }
        }

        public static string ConfigPathModels
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(CFBasePath, "bin"));
                return Path.Combine(CFBasePath, "bin", "Marco.Paulo");
            }
        }

        public static string ConfigPathPythonScripts
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(CFBasePath, "bin"));
                return Path.Combine(CFBasePath, "bin", "Python.Scripts");
            }
        }

        public static string ConfigPathVisu
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(CFBasePath, "bin"));
                return Path.Combine(CFBasePath, "bin", "Iran.Costa");
            }
        }

        public static string? ConfigRetainData
        {
            get
            {
                return Path.Combine(CFBasePath, "bin", "Jose.Cid");
            }

        }

        /// <summary>
        /// Encrypted store behind ConfigRepository. Its .bak sibling is the recovery copy
        /// ReadConfig falls back to.
        /// </summary>
        public static string ConfigAssetsConfigData
        {
            get
            {
                return Path.Combine(CFBasePath, "bin", "barreiros.quim");
            }
        }

        public static string ConfigPathUsers
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(CFBasePath, "bin"));
                return Path.Combine(CFBasePath, "bin", "ana.malhoa");
            }
        }

        /// <summary>
        /// Data folder under the base path; unlike LogPath and ConfigPathStats, it is not created
        /// on read.
        /// </summary>
        public static string ConfigAssetLocation
        {
            get
            {
                return Path.Combine(CFBasePath, "data");
            }

        }

        public static string LogPath
        {
            get
            {
                Directory.CreateDirectory(Path.Combine(CFBasePath, "log"));
                return Path.Combine(CFBasePath, "log");
            }
        }
        #endregion

        /// <summary>
        /// Order matters. The handlers are initialized first, and the audit config is loaded as
        /// AuditLogger's argument. The station device is loaded next so that id is valid, and the
        /// Docker client is created before any asset is deserialized.
        /// </summary>
        public static void Prepare()
        {
            LotCommandDispatcher.Initialize();
            PermissionRules.Initialize();
            ModelHandler.Initialize();
            EnvManager.Initialize();
            AuditLogger.Initialize(LoadAuditConfig());
            PythonExecutor.Initialize();
            PythonEntityProvider.Initialize();
            SystemInfoProvider.Initialize();
            ActionHandler.Initialize();
            VisusHandler.Initialize();
            ThemeHandler.Initialize();
            ProjectManager.Initialize();
            PrepareStation();
            // Created before the asset file is read, because Docker assets take this client in
            // their constructor.
            dockerClient = new DockerClientConfiguration().CreateClient();
            // On a first start an empty asset list is written, so the file exists on the next
            // start. ConfigRepository is not loaded in this branch.
            if (!File.Exists(ConfigAssetsData))
            {
                Assets = new Instances();
                CreateOrUpdateConfig(AssetListToWrappers(Assets), ConfigAssetsData, true);
            }
            else
            {
                List<AssetWrapper> assetWrappers = ReadConfig<List<AssetWrapper>>(ConfigAssetsData, true);
                Assets = new Instances();
                // Each wrapper is rebuilt into its concrete asset type. An unknown type throws out
                // of Prepare, and the assets after it are not loaded.
                foreach (AssetWrapper wrapper in assetWrappers)
                {
                    var asset = DeserializeAsset(wrapper);
                    Assets.Add(asset);
                    // Each loaded asset gets its log connection keyed by its AssetSingleKey text,
                    // the same step InstallAsset performs for new assets.
                    Assets.ProvideLogConnection(asset.AssetSingleKey.ToString());
                }
                // The configuration store is loaded only after the assets, and only in this
                // branch.
                PrepareConfigs();
            }
        }

        /// <summary>
        /// Chooses the constructor by comparing the stored full type name with the three known
        /// asset types, so it reverses AssetListToWrappers. The JSON is read as a dynamic object
        /// and its fields are passed to the constructor positionally.
        /// </summary>
        public static RunningAsset DeserializeAsset(AssetWrapper wrapper)
        {
            if (wrapper.AssetType == typeof(RunningProcessAsset).FullName)
            {
                // Optional fields fall back when absent. A missing event history becomes an empty
                // list, a missing restart policy becomes RebootPolicy.Never, and missing retry
                // counters become 0. The key, station id, type, name and both image fields must be
                // present, and a malformed Guid makes Guid.Parse throw.
                var jwrapper = JsonConvert.DeserializeObject<dynamic>(wrapper.AssetData);
                return new RunningProcessAsset(jwrapper.FileDirectory.ToString(),
                        jwrapper.FileName.ToString(),
                        Guid.Parse(jwrapper.AssetSingleKey.ToString()),
                        Guid.Parse(jwrapper.AssetStationID.ToString()),
                        jwrapper.AssetType.ToString(),
                        jwrapper.AssetName.ToString(),
                        jwrapper.EventHistory != null ? jwrapper.EventHistory.ToObject<List<AssetEvent>>() : new List<AssetEvent>(),
                        jwrapper.RestartPolicy != null ? jwrapper.RestartPolicy.ToObject<RebootPolicy>() : RebootPolicy.Never,
                        jwrapper.MaximumRetries != null ? (int)jwrapper.MaximumRetries : 0,
                        jwrapper.RestartCount != null ? (int)jwrapper.RestartCount : 0,
                        jwrapper.AssetColorImage.ToString(), jwrapper.AssetBlackImage.ToString());
            }

            if (wrapper.AssetType == typeof(RunningDockerAsset).FullName)
            {
                // config and containerID are passed as the raw dynamic JSON values, not converted
                // to strings, so the RunningDockerAsset constructor receives them as they are.
                var jwrapper = JsonConvert.DeserializeObject<dynamic>(wrapper.AssetData);
                return new RunningDockerAsset(dockerClient, jwrapper.config,
                        Guid.Parse(jwrapper.AssetSingleKey.ToString()),
                        Guid.Parse(jwrapper.AssetStationID.ToString()),
                        jwrapper.AssetType.ToString(),
                        jwrapper.AssetName.ToString(),
                        jwrapper.containerID,
                        jwrapper.EventHistory != null ? jwrapper.EventHistory.ToObject<List<AssetEvent>>() : new List<AssetEvent>(),
                        jwrapper.RestartPolicy != null ? jwrapper.RestartPolicy.ToObject<RebootPolicy>() : RebootPolicy.Never,
                        jwrapper.MaximumRetries != null ? (int)jwrapper.MaximumRetries : 0,
                        jwrapper.RestartCount != null ? (int)jwrapper.RestartCount : 0);
            }

            if (wrapper.AssetType == typeof(PowerUpAsset).FullName)
            {
                // Stored power-up assets carry no restart policy or event history.
                var jwrapper = JsonConvert.DeserializeObject<dynamic>(wrapper.AssetData);
                return new PowerUpAsset(
                        Guid.Parse(jwrapper.AssetSingleKey.ToString()),
                        Guid.Parse(jwrapper.AssetStationID.ToString()),
                        jwrapper.AssetType.ToString(),
                        jwrapper.AssetName.ToString(),
                        jwrapper.AssetColorImage.ToString(), jwrapper.AssetBlackImage.ToString());
            }

            // A wrapper whose type name matches none of the three types above cannot be loaded.
            throw new InvalidOperationException("Unknown asset type: " + wrapper.AssetType);
        }

        /// <summary>
        /// Stores each asset's runtime type full name next to its JSON, which is what
        /// DeserializeAsset matches on. Instances is passed in here, so it can be used as a List of
        /// RunningAsset.
        /// </summary>
        public static List<AssetWrapper> AssetListToWrappers(List<RunningAsset> assets)
        {
            return assets.Select(asset => new AssetWrapper
            {
                AssetType = asset.GetType().FullName,
                AssetData = JsonConvert.SerializeObject(asset)
            }).ToList();
        }
        

        /// <summary>
        /// Splits on single spaces only. Two spaces between words yield an empty argument between
        /// them, and quoted text is not kept together.
        /// </summary>
        public static void ProcessCommand(string command , bool isTerminal)
        {
            String[] args = command.Split(' ');
            StationCommands.Main(args , isTerminal);
        }

        /// <summary>
        /// Overload for callers that already hold the split arguments.
        /// </summary>
        public static void ProcessCommand(String[] args, bool isTerminal)
        {
            
            StationCommands.Main(args, isTerminal);
        }

        /// <summary>
        /// Creates, refreshes and saves a fresh StationDevice when none is stored. Otherwise it
        /// loads the stored one, and ReadConfig either falls back to the backup or ends the process
        /// on failure.
        /// </summary>
        private static void PrepareStation()
        {
            if (!File.Exists(ConfigStationData))
            {
                Device = new StationDevice();
                Device.Refresh();
                CreateOrUpdateConfig(Device, ConfigStationData, true);
            }
            else
            {
                Device = ReadConfig<StationDevice>(ConfigStationData, true);
            }
        }

        /// <summary>
        /// Persists the current Device and keeps the previous file as .bak. Call it after changing
        /// Device so the change is on disk.
        /// </summary>
        public static void UpdateStationConfig()
        {
            CreateOrUpdateConfig(Device, ConfigStationData, true);
        }

        /// <summary>
        /// Resets ConfigRepository to empty, then replaces it from disk if the file exists. A new
        /// empty store is written without a backup step.
        /// </summary>
        public static void PrepareConfigs()
        {
            ConfigRepository = new Dictionary<Guid, string>();
            if (!File.Exists(ConfigAssetsConfigData))
            {
                CreateOrUpdateConfig(ConfigRepository, ConfigAssetsConfigData, false);
            }
            else
            {
                ConfigRepository = ReadConfig<Dictionary<Guid, string>>(ConfigAssetsConfigData, true);
            }
        }

        /// <summary>
        /// Chooses the asset kind from the name. The exact name calrorel_ws_broker makes a
        /// PowerUpAsset, and other calrorel_ names make a RunningProcessAsset for path plus file
        /// name. Names starting with fluxtainers_ add nothing here, and any other name throws
        /// ArgumentException.
        /// </summary>
        public static void InstallAsset(string asset, string path, string assetFilename, Guid key, string colorImage = "", string blackImage = "")
        {
            
                if (asset.StartsWith("calrorel_"))
                {
                    if (asset == "calrorel_ws_broker")
                    {
                        // The name argument is stored as the asset type with an empty asset name,
                        // and id stamps the station identifier.
                        var newAsset = new PowerUpAsset(key, id, asset, "", colorImage, blackImage);

                        Assets.Add(newAsset);
                        Assets.ProvideLogConnection(newAsset.AssetSingleKey.ToString());
                        CreateOrUpdateConfig(AssetListToWrappers(Assets), ConfigAssetsData, true);
                    }
                    else
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo();
                        startInfo.FileName = Path.Combine(path, assetFilename);
                        
                        // New process assets start with no history, RebootPolicy.Never, and zero
                        // retry and restart counts.
                        var newAsset = new RunningProcessAsset(path, assetFilename, key, id, asset, "", new List<AssetEvent>(), RebootPolicy.Never, 0, 0, colorImage, blackImage);

                        Assets.Add(newAsset);
                        Assets.ProvideLogConnection(newAsset.AssetSingleKey.ToString());
                        // The whole list is rewritten after each install, and the previous file
                        // becomes .bak.
                        CreateOrUpdateConfig(AssetListToWrappers(Assets), ConfigAssetsData, true);
                    }
                
                }
                else
                {
                    if (!asset.StartsWith("fluxtainers_"))
                    {
                        throw new ArgumentException("Unknown asset type.");
                    }
                }
            
        }

        /// <summary>
        /// Delegates to Instances.CloseAll for the loaded assets.
        /// </summary>
        public static void KillAllAssets()
        {
            Assets.CloseAll();
        }

        public static void SendMQTTState()
        {
            // Invoke the event only if it's not null
            onUpdateMQTTStats?.Invoke();
        }

        public static void SendMQTTGlobalStats()
        {
            // Invoke the event only if it's not null
            onUpdateMQTTGlobalBrokerStats?.Invoke();
        }

        /// <summary>
        /// Handlers run synchronously on the caller's thread; with no subscribers the response goes
        /// nowhere.
        /// </summary>
        public static void SendCommandResponse(string commandResponse)
        {
            onUpdateCommandStationConsoleTopic?.Invoke(commandResponse);
        }

        public static void SendCloudCommandResponse(string commandResponse, string baseTopic)
        {
            onUpdateCommandCloudConsoleTopic?.Invoke(commandResponse, baseTopic);

        }

        /// <summary>
        /// Handlers receive the context first and the topic second.
        /// </summary>
        public static void SendTracePointData(string context , string topic)
        {
            onUpdateLogTraceTopic?.Invoke(context , topic);
        }

        /// <summary>
        /// Text-payload publish request; qos and retain default to 0 and false.
        /// </summary>
        public static void SendPublishOfTopic(string topic, string payload, string clientid, int qos = 0, bool retain = false)
        {
            onUpdateTopicFromScripts?.Invoke(topic,payload , clientid, qos, retain);
        }

        public static void SendPublishOfTopic(string topic, byte[] payload, string clientid, int qos = 0, bool retain = false)
        {
            onUpdateTopicFromScriptsWithPayloadAsByteArray?.Invoke(topic, payload, clientid, qos, retain);
        }

        /// <summary>
        /// Snapshot state kept between SendCOMMHealthCheck calls. The current lists hold the last
        /// read and the previous lists the read before it. The new lists hold entries present now
        /// but absent before. All are static and shared across calls.
        /// </summary>
        static List<IpListener>? currentTcpListeners = new List<IpListener>();
        static List<IpListener>? previousTcpListeners = new List<IpListener>();
        static List<IpListener>? newTcpListeners = new List<IpListener>();

        static List<IpListener>? currentUdpListeners = new List<IpListener>();
        static List<IpListener>? previousUdpListeners = new List<IpListener>();
        static List<IpListener>? newUdpListeners = new List<IpListener>();

        static List<IpActiveConnection>? currentTcpActiveConnections = new List<IpActiveConnection>();
        static List<IpActiveConnection>? previousTcpActiveConnections = new List<IpActiveConnection>();
        static List<IpActiveConnection>? newTcpActiveConnections = new List<IpActiveConnection>();



        /// <summary>
        /// Takes a snapshot or reports a stored difference depending on obj, and raises
        /// onCommHealthCheck only when aux ends up true. Call a snapshot kind before its matching
        /// New kind, because the New kinds only read the list the last snapshot produced.
        /// </summary>
        public static void SendCOMMHealthCheck(CommHealthObj obj)
        {
            String commHealthTag = "Comm Health Check";
            String commHealthFlag = " ";
            try
            {
                bool aux = false;
                string stateObject = "";

                // Restores empty TCP listener lists if they were set to null, so the comparison
                // below has lists to test.
                if (currentTcpListeners == null)
                {
                    currentTcpListeners = new List<IpListener>();
                }

                if (previousTcpListeners == null)
                {
                    previousTcpListeners = new List<IpListener>();
                }

                switch (obj)
                {
                    case CommHealthObj.TcpListeners:
                        currentTcpListeners = Device.GetAllTCPListeners();
                        if (currentTcpListeners == null)
                        {
                            currentTcpListeners = new List<IpListener>();
                        }
      

                        newTcpListeners = currentTcpListeners
                        .Where(c => !previousTcpListeners.Any(p => p.Address == c.Address && p.Port == c.Port))
                        .ToList();

                        stateObject = JsonConvert.SerializeObject(currentTcpListeners);
                        // Previous is replaced only after the difference is computed, so the next
                        // call compares against this snapshot.
                        previousTcpListeners = currentTcpListeners;
                        // Snapshot kinds report even when nothing is listening, sending an empty
                        // JSON array.
                        aux = true;
                        break;
                     case CommHealthObj.UdpListeners:
                        currentUdpListeners = Device.GetAllUDPListeners();

                        newUdpListeners = currentUdpListeners
                        .Where(c => !previousUdpListeners.Any(p => p.Address == c.Address && p.Port == c.Port))
                        .ToList();

                        stateObject = JsonConvert.SerializeObject(currentUdpListeners);
                        previousUdpListeners = currentUdpListeners;
                        aux = true;
                        break;
                     case CommHealthObj.TcpActiveConns:

                        currentTcpActiveConnections = Device.GetAllActiveConnections();

                        // Connections match on State, RemoteEndPoint and LocalEndPoint together,
                        // so a connection whose state changes also appears as new.
                        newTcpActiveConnections = currentTcpActiveConnections
                        .Where(c => !previousTcpActiveConnections
                            .Any(p => p.State == c.State &&
                                        p.RemoteEndPoint == c.RemoteEndPoint &&
                                        p.LocalEndPoint == c.LocalEndPoint))
                        .ToList();

                        stateObject = JsonConvert.SerializeObject(currentTcpActiveConnections);

                        previousTcpActiveConnections = currentTcpActiveConnections;
                        aux = true;

                        break;
                     // UdpActiveConns leaves aux false and never raises the event.
                     case CommHealthObj.UdpActiveConns:
                        stateObject = "";
                        aux = false;
                        break;
                     case CommHealthObj.TcpNewActiveConnections:
                        // New kinds stay silent when the last difference was empty. Repeating the
                        // call without a fresh snapshot resends the same list.
                        if (newTcpActiveConnections.Count > 0)
                        {
                            aux = true;
                            stateObject = JsonConvert.SerializeObject(newTcpActiveConnections);
                        }
                        break;
                     case CommHealthObj.TcpNewListeners:
                        if (newTcpListeners.Count > 0)
                        {
                            aux = true;
                            stateObject = JsonConvert.SerializeObject(newTcpListeners);
                        }
                        break;
                     case CommHealthObj.UdpNewListeners:
                        if (newUdpListeners.Count > 0)
                        {
                            aux = true;
                            stateObject = JsonConvert.SerializeObject(newUdpListeners);
                        }
                        break;
                    default:
                        break;
                }

                if (aux)
                {
                    onCommHealthCheck?.Invoke(stateObject , obj);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a null Device, is logged under the comm-health tag, and
                // no event is raised.
                Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, commHealthTag, commHealthFlag, "AssetId= {AssetId}");
            }

        }

        /// <summary>
        /// Appends the guid text and keeps at most 1000 entries. When an add brings the count to
        /// 1001, the first, oldest entry is removed, leaving 1000. A null list is created on first
        /// use.
        /// </summary>
        public static void StoreLastProcessCode(Guid guid)
        {
            if (Device.LastProcessChecks != null)
            {
                Device.LastProcessChecks.Add(guid.ToString());
            }
            else
            {
                Device.LastProcessChecks = new List<string>();
                Device.LastProcessChecks.Add(guid.ToString());
            }

            if (Device.LastProcessChecks.Count > 1000)
            {
                // Remove deletes the first item equal to the first element's text, which is that
                // first element itself.
                Device.LastProcessChecks.Remove(Device.LastProcessChecks.First());
            }
        }

        /// <summary>
        /// Builds two views of each asset. One view includes images and is collected into a single
        /// JSON array for onAssetsNeedUpdate. The other omits images and is sent per asset with its
        /// restart-policy values and event history. Every asset must implement IAssetInfo and
        /// IRestartPolicy, or the cast throws.
        /// </summary>
        public static void SendInfoOfAssets()
        {
            List<dynamic> p = new List<dynamic>();

            if (Assets != null)
            {
                if (Assets.Count > 0)
                {
                    foreach (var a in Assets)
                    {
                        IAssetInfo asset = (IAssetInfo)a;
                        var state_all = new
                        {
                            asset.Id,
                            asset.Name,
                            asset.Family,
                            asset.Type,
                            asset.Status,
                            asset.StartTime,
                            asset.ExitTime,
                            asset.PagedMemorySize,
                            asset.TotalProcessorTime,
                            asset.Threads,
                            asset.Responding,
                            asset.MachineName,
                            asset.UserProcessorTime,
                            asset.BImage,
                            asset.CImage
                        };

                        p.Add(state_all);

                        var state = new
                        {
                            asset.Id,
                            asset.Name,
                            asset.Family,
                            asset.Type,
                            asset.Status,
                            asset.StartTime,
                            asset.ExitTime,
                            asset.PagedMemorySize,
                            asset.TotalProcessorTime,
                            asset.Threads,
                            asset.Responding,
                            asset.MachineName,
                            asset.UserProcessorTime
                        };

                        // The restart-policy values are sent only in the per-asset event, not in
                        // the aggregated list.
                        IRestartPolicy restartPolicy = (IRestartPolicy)a;
                        var stateRestartPolicy = new
                        {
                            restartPolicy.RebootPolicy,
                            restartPolicy.MaxRetriesReboot,
                            restartPolicy.LifeTimeReboot,
                            restartPolicy.CurrentRebootTries
                        };


                        onAssetsIndividualFeedback?.Invoke(asset.Id.ToString(), stateRestartPolicy, state  , a.EventHistory);
                    }
                    
                    onAssetsNeedUpdate?.Invoke(JsonConvert.SerializeObject(p));
                }
                else
                {
                    // An empty asset list sends an empty string rather than an empty JSON array. A
                    // null Assets sends nothing at all.
                    onAssetsNeedUpdate?.Invoke("");

                }
            }
        }

        /// <summary>
        /// Restarts, with its stored configuration, each asset whose HandleRestartPolicy returns
        /// true. An asset without stored configuration is logged as a warning and not started here.
        /// </summary>
        public static void HandleAllAssetsPolicy()
        {
            if (Assets != null)
            {
                foreach (var a in Assets)
                {
                    if (a.HandleRestartPolicy())
                    {
                        string result = "";
                        string action = $"Resuming Asset Execution {a.AssetSingleKey}";
                        string config = GetConfig(a.AssetSingleKey.ToString());
                        if (config.Equals(""))
                        {
                            result = $"Can't find config for asset {a.AssetSingleKey} ";
                            Logger.LogActionAsync(Logger.Level.Warning, Logger.Outcome.Fail, action, result, "AssetId= {AssetId}", a.AssetSingleKey);
                        }
                        else
                        {
                            try
                            {
                                // true is passed as RunAsset's third argument. An exception from
                                // it ends this asset's attempt without a log entry, and the loop
                                // continues with the next asset.
                                Assets.RunAsset(a.AssetSingleKey.ToString(), config, true);
                                result = $"Asset {a.AssetSingleKey} was successfully started";
                                Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success, action, result, "AssetId= {AssetId}");
                            }
                            catch {
                                
                            }
                        }
                        
                        
                    }
                }
            }
        }

        /// <summary>
        /// Extracts every file entry of the in-memory archive below extractPath, overwriting files
        /// of the same name. On Linux or macOS it marks each extracted file executable. An archive
        /// with no entries throws on the first index lookup. An entry that would leave the folder
        /// throws IOException after the earlier entries are already written.
        /// </summary>
        public static void UnzipTo(byte[] zipped, string extractPath)
        {
            // Use a memory stream to read the zip file from the byte array
            using (var memoryStream = new MemoryStream(zipped))
            {
                // Open the zip archive using the memory stream
                using (var zipArchive = new ZipArchive(memoryStream))
                {
                    var zipEntryName = zipArchive.Entries[0]?.FullName;

                    if (!zipEntryName.EndsWith(Path.AltDirectorySeparatorChar))
                    {
                        var folderSplit = zipEntryName.Split(Path.AltDirectorySeparatorChar);
                        folderSplit = folderSplit.Take(folderSplit.Count()).ToArray();

                        zipEntryName = string.Concat(string.Join(Path.AltDirectorySeparatorChar, folderSplit), Path.AltDirectorySeparatorChar);
                    }


                    foreach (var entry in zipArchive.Entries)
                    {
                        // Get the full path of the entry
                        var filePath = entry.FullName;

                        // Extract the file or create the directory
                        if (!string.IsNullOrEmpty(filePath) && !filePath.EndsWith(Path.AltDirectorySeparatorChar))
                        {
                            // Combine the extraction path with the entry's path to create the full path
                            string destinationPath = Path.GetFullPath(Path.Combine(extractPath, filePath));
                            // Containment check on the resolved path. With extractPath /data/app,
                            // an entry ../x resolves to /data/x and fails. The trailing separator
                            // stops /data/app2/x from passing as a prefix match.
                            if (!destinationPath.StartsWith(Path.GetFullPath(extractPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                                throw new IOException($"Zip entry '{filePath}' lies outside the extraction folder.");

                            // Create the directory if it doesn't exist
                            if (!Directory.Exists(Path.GetDirectoryName(destinationPath)))
                            {
                                // Parent folders are created from each file's own path, because
                                // directory entries are skipped above.
                                Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
                            }

                                // Extract the file using a FileStream
                                using (var entryStream = entry.Open())
                                using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write))
                                {
                                    entryStream.CopyTo(fileStream);
                                }
                            Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success, "Create Config File", "{Path} created!" , destinationPath);
                            // If running on Linux, run `chmod +x`
                            if (SystemDetector.IsLinux() || SystemDetector.IsMacOS())
                            {
                                Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success, "Create Config File", "Chmod +x {Path}", destinationPath);

                                // chmod gets the path through ArgumentList, so spaces in it need
                                // no quoting. WaitForExit makes the files be handled one at a
                                // time.
                                var psi = new System.Diagnostics.ProcessStartInfo()
                                {
                                    FileName = "chmod",
                                    RedirectStandardOutput = true,
                                    UseShellExecute = false,
                                    CreateNoWindow = true
                                };
                                psi.ArgumentList.Add("+x");
                                psi.ArgumentList.Add(destinationPath);
                                var process = new System.Diagnostics.Process() { StartInfo = psi };
                                process.Start();
                                process.OutputDataReceived += Process_OutputDataReceived;
                                process.ErrorDataReceived += Process_ErrorDataReceived;
                                process.WaitForExit();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes each received line to the console.
        /// </summary>
        private static void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {

            Console.WriteLine(e.Data);
        }

        private static void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            Console.WriteLine(e.Data);
        }


        /// <summary>
        /// Stores the configuration of an asset
        /// </summary>
        public static Instances.ConfigFeedback StoreConfig(string assetId, string json)
        {
            //Check if asset exists

            var result = Assets.FindAsset(assetId);
            // The text is stored under the found asset's AssetSingleKey, and the whole store is
            // rewritten with a backup.
            if (result != null)
            {
                AddUpdateConfig(result.AssetSingleKey, json);
                return Instances.ConfigFeedback.Ok;
            }
            return Instances.ConfigFeedback.FailedToFindAsset;
        }

        /// <summary>
        /// Returns Ok with empty json when the asset exists but has no stored configuration, so
        /// callers must test json as well as the result.
        /// </summary>
        public static Instances.ConfigFeedback LoadConfig(string asset, out string json)
        {
            json = "";

            //Check if asset exists
            if (Assets.FindAsset(asset) != null)
            {
                json = GetConfig(asset);

                return Instances.ConfigFeedback.Ok;
            }



            return Instances.ConfigFeedback.FailedToFindAsset;
        }

        /// <summary>
        /// Looks the asset up by id, records its type in asset, and maps the asset's uninstall
        /// result onto the Instances feedback. Only Success removes the asset from the list and
        /// rewrites the asset file.
        /// </summary>
        public static Instances.UninstallFeedback UninstallAsset(string id, out string asset)
        {
            asset = "";
            //Check if asset exists
            if (Assets.FindAsset(id) != null)
            {
                asset = Assets.FindAsset(id).AssetType;
                switch (Assets.FindAsset(id).Uninstall(Assets.FindAsset(id).AssetSingleKey))
                {

                    case RunningAsset.UninstallFeedback.Success:
                        //Remove from Datalist
                        Assets.Remove(Assets.FindAsset(id));
                        // The list is persisted right after removal, so a restart does not reload
                        // the uninstalled asset.
                        CreateOrUpdateConfig(AssetListToWrappers(Assets), ConfigAssetsData, true);

                        return Instances.UninstallFeedback.Ok;

                    case RunningAsset.UninstallFeedback.FailedToRemoveArtifacts:

                        return Instances.UninstallFeedback.FailedToRemoveArtifacts;


                    case RunningAsset.UninstallFeedback.FailedToRemoveFromList:

                        return Instances.UninstallFeedback.FailedToRemoveFromList;

                    case RunningAsset.UninstallFeedback.FailedToGetAuthorization:

                        return Instances.UninstallFeedback.FailedToGetAuthorization;

                    case RunningAsset.UninstallFeedback.FailedBecauseItIsRunning:

                        return Instances.UninstallFeedback.FailedBecauseItIsRunning;

                }

            }

            // Also reached when Uninstall returns a value the switch does not handle.
            return Instances.UninstallFeedback.FailedToFindAsset;


        }

        #region Load Read and Create Config Files

        /// <summary>
        /// Writing rotates the files. With withBackup set, the old .bak is deleted and the current
        /// file becomes the new .bak; otherwise the file is simply replaced. The config is then
        /// wrapped in AssetRuntimeConfiguration and written encrypted. The backup name replaces the
        /// extension, so settings.json gets settings.bak in the same folder.
        /// </summary>
        public static string? CreateOrUpdateConfig(Object? config, string path, bool withBackup)
        {
            string currentFile = path;
            string backupFile = Path.Combine(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + ".bak");

            if (withBackup)
            {
                if (File.Exists(backupFile))
                {
                    File.Delete(backupFile);
                }

                if (File.Exists(currentFile))
                {
                    File.Move(currentFile, backupFile);
                }
            }

            AssetRuntimeConfiguration cfjson = new AssetRuntimeConfiguration();
            cfjson.config = config;
            // append is false, so the file is replaced rather than extended.
            WriteToJsonFile<AssetRuntimeConfiguration>(path, cfjson , false);
            return path;
        }

        /// <summary>
        /// Reads the wrapped config and turns its config value into T. If the file yields null, is
        /// missing or is not valid JSON, it copies the .bak over the primary file and reads again.
        /// With recovery off, no backup, or a backup that also fails, it logs a fatal entry and
        /// ends the process with exit code -1.
        /// </summary>
        public static T? ReadConfig<T>(string? assetPath, bool withBackupRecovery) where T : new()
        {
            string currentFile = assetPath;
            string backupFile = Path.Combine(Path.GetDirectoryName(assetPath), Path.GetFileNameWithoutExtension(assetPath) + ".bak");
            AssetRuntimeConfiguration? assetJson;
            try
            {
                assetJson = ReadFromJsonFile<AssetRuntimeConfiguration>(assetPath);
                if (assetJson != null)
                {
                    
                    // config holds an untyped value after the read, so ToString produces its JSON
                    // text, which is then parsed into T.
                    return JsonConvert.DeserializeObject<T>(assetJson.config.ToString());
                }
                else
                {
                    if (withBackupRecovery && File.Exists(backupFile))
                    {
                        try
                        {
                            // The backup is parsed first, so a broken backup fails before it
                            // overwrites the primary file.
                            assetJson = ReadFromJsonFile<AssetRuntimeConfiguration>(backupFile);
                            File.Copy(backupFile, assetPath, true);
                            assetJson = ReadFromJsonFile<AssetRuntimeConfiguration>(assetPath);
                            Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, "Reading Config", "Configuration was faulty, rolling back to last recover image", "Check disks and power management of your datahub");
                            Logger.LogActionAsync(Logger.Level.Warning, Logger.Outcome.Success, "Reading Config", "Rollback completed. Resuming!", "Check disks and power management of your datahub");
                    
                            

                            return JsonConvert.DeserializeObject<T>(assetJson.config.ToString());
                        }
                        catch (Exception exBackupError)
                        {
                            Logger.LogActionAsync(Logger.Level.Fatal, Logger.Outcome.Fail, "Reading Config", "Configuration is faulty - Go to https://docs.broker.example and verify troubleshooting",  "Disk files corrupted!");
                            Environment.Exit(-1);
                            return (new T());
                        }
                    }
                    else
                    {
                        Logger.LogActionAsync(Logger.Level.Fatal, Logger.Outcome.Fail, "Reading Config", "Configuration is faulty - Go to https://docs.broker.example and verify troubleshooting", "Disk files corrupted!");
                        Environment.Exit(-1);
                        return (new T());
                    }
                }
            }
            catch (Exception ex) when (ex is FileNotFoundException || ex is JsonException)
            {
                // Same recovery as above, without the rollback log entries. Exceptions of other
                // types from the read are not caught here and reach the caller.
                if (withBackupRecovery && File.Exists(backupFile))
                {
                    try
                    {
                        assetJson = ReadFromJsonFile<AssetRuntimeConfiguration>(backupFile);
                        File.Copy(backupFile, assetPath, true);
                        assetJson = ReadFromJsonFile<AssetRuntimeConfiguration>(assetPath);


                        return JsonConvert.DeserializeObject<T>(assetJson.config.ToString());
                    }
                    catch (Exception exBackupError)
                    {
                        Logger.LogActionAsync(Logger.Level.Fatal, Logger.Outcome.Fail, "Reading Config", "Configuration is faulty - Go to https://docs.broker.example and verify troubleshooting", "Disk files corrupted!");
                        Environment.Exit(-1);
                        return (new T());
                    }
                }
                else
                {
                    Logger.LogActionAsync(Logger.Level.Fatal, Logger.Outcome.Fail, "Reading Config", "Configuration is faulty - Go to https://docs.broker.example and verify troubleshooting", "Disk files corrupted!");
                    Environment.Exit(-1);
                    return (new T());
                }
            }
        }

        /// <summary>
        /// Unlike the other config files, the audit settings are plain, unencrypted JSON. A missing
        /// file is created with indented defaults, and a file whose JSON is null also yields
        /// defaults. Any read or parse failure falls back to defaults and logs a warning.
        /// </summary>
        static AuditConfig? LoadAuditConfig()
        {
            try
            {
                var configPath = Path.Combine(CFBasePath, "audit_config.json");
                if (File.Exists(configPath))
                {
                    var json = File.ReadAllText(configPath);
                    var config = JsonConvert.DeserializeObject<AuditConfig>(json);
                    return config ?? new AuditConfig();
                }
                else
                {
                    var defaultConfig = new AuditConfig();
                    var json = JsonConvert.SerializeObject(defaultConfig, Newtonsoft.Json.Formatting.Indented);
                    File.WriteAllText(configPath, json);
                    Serilog.Log.Information("Created default audit configuration at {Path}", configPath);
                    return defaultConfig;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to load audit configuration, using defaults");
                return new AuditConfig();
            }
        }

        /// <summary>
        /// Serializes objectToWrite, encrypts the text with AesOperation and writes it. The method
        /// contains no await, so the whole write finishes before the call returns. Failures are
        /// logged and not rethrown, and the writer is closed in the finally block.
        /// </summary>
        public static async void WriteToJsonFile<T>(string filePath, T objectToWrite, bool append = false) where T : new()
        {
            TextWriter writer = null;
            string pathDestFolder = Path.GetDirectoryName(filePath);
            string action = "WriteToJsonFile";

            try
            {

                string feedback;
                try
                {
                    var contentsToWriteToFile = JsonConvert.SerializeObject(objectToWrite);

                    // The folder is created here, so paths whose getter does not create bin can
                    // still be written.
                    if (!Directory.Exists(pathDestFolder))
                        Directory.CreateDirectory(pathDestFolder);

                    writer = new StreamWriter(filePath, append);
                    // The text is encrypted before writing, so ReadFromJsonFile must decrypt it
                    // with AesOperation before parsing.
                    writer.Write(AesOperation.EncryptString(contentsToWriteToFile));

                    feedback = "Successfully wrote to file in " + pathDestFolder;
                    if (Config.isDebugFullLog())
                    {
                        Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Success, action, feedback, "File: {File}", filePath);
                    }


                }
                catch (Exception ex)
                {
                    feedback = "Failed managing writing file in " + pathDestFolder + ". Reason: " + ex.Message;
                    Logger.LogActionAsync(Logger.Level.Error, Logger.Outcome.Fail, action, feedback, "Folder: {Folder}", pathDestFolder);
                }
                
            }
            finally
            {
                if (writer != null)
                    writer.Close();
            }
        }

        /// <summary>
        /// Reads the whole file, decrypts it and deserializes it into T. Exceptions from opening,
        /// decrypting or parsing propagate to the caller, and the reader is closed either way.
        /// </summary>
        public static T? ReadFromJsonFile<T>(string filePath) where T : new()
        {
            TextReader reader = null;
            try
            {
             
                reader = new StreamReader(filePath);
                var fileContents = reader.ReadToEnd();
                return JsonConvert.DeserializeObject<T>(AesOperation.DecryptString(fileContents));
                  
                       
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }
        }

        #endregion

        #region Physical Store ConfigFiles To Dictionary

        /// <summary>
        /// Inserts or replaces the config text for the asset key, creating the dictionary if
        /// Prepare never loaded one. It then rewrites the whole store with a backup.
        /// </summary>
        private static void AddUpdateConfig(Guid asset, string? code)
        {
            if (ConfigRepository != null)
            {
                if (ConfigRepository.ContainsKey(asset))
                {
                    ConfigRepository[asset] = code;
                }
                else
                {
                    ConfigRepository.Add(asset, code);
                }
            }
            else
            {
                ConfigRepository = new Dictionary<Guid, string>();
                ConfigRepository.Add(asset, code);
            }

            CreateOrUpdateConfig(ConfigRepository, ConfigAssetsConfigData, true);

        }


        /// <summary>
        /// Returns empty text when the asset is unknown, the store is not loaded or no entry
        /// exists. HandleAllAssetsPolicy treats empty text as no stored config.
        /// </summary>
        public static string GetConfig(string assetId)
        {


            var asset = Assets.FindAsset(assetId);
            
            if (asset != null && ConfigRepository != null && ConfigRepository.ContainsKey(asset.AssetSingleKey))
            {
                return ConfigRepository[asset.AssetSingleKey];
            }

            return "";
        }

        #endregion
        /// <summary>
        /// Permission is checked first against the requesting user, which is null when that name is
        /// not found. New users start with no rights and an empty allowed base topic. A name
        /// already in use, compared case-sensitively, is refused before validation.
        /// </summary>
        public static MQTTUser.UserChangeFeedback AddUser(string user, string password, string userRequesting)
        {
            var requesting = Users.MQTTUsers.Users.FirstOrDefault(u => u.UserName == userRequesting);
            if (!PermissionRules.CheckPermission(OperationType.UserManagementCreation, requesting, null, null))
            {
                return MQTTUser.UserChangeFeedback.PermissionDenied;
            }

            MQTTUser newUser = new MQTTUser();

            
            newUser.UserName = user;
            newUser.Password = password;
            newUser.AllowedBaseTopic = "";
            newUser.AllowedSystemConfiguration = false;
            newUser.AllowedUserManagement = false;
            newUser.AllowedAssetManipulation = false;
            
            

            if (Users.MQTTUsers.Users.Any(u => u.UserName == newUser.UserName))
            {
                return MQTTUser.UserChangeFeedback.UserAlreadyExists;
            }

            // IsValidUserSettings signals success with the exact text OK!. Anything else rejects
            // the user before it is added or saved.
            if (newUser.IsValidUserSettings() != "OK!")
            {

                return MQTTUser.UserChangeFeedback.UserAddFailed;
            }
            else
            {
                Users.MQTTUsers.Users.Add(newUser);
                Users.MQTTUsers.Save(true);
            }

            return MQTTUser.UserChangeFeedback.Ok;
        }

        /// <summary>
        /// Checks existence and the root guard before permission, so an unknown name returns
        /// UserNotFound to any caller, and root is never removed.
        /// </summary>
        public static MQTTUser.UserChangeFeedback RemoveUser(string username, string userRequesting)
        {
            var requesting = Users.MQTTUsers.Users.FirstOrDefault(u => u.UserName == userRequesting);
            var userToDelete = Users.MQTTUsers.Users.FirstOrDefault(u => u.UserName == username);

            if (userToDelete == null) return MQTTUser.UserChangeFeedback.UserNotFound;

            if (userToDelete.UserName.Equals("root")) return MQTTUser.UserChangeFeedback.PermissionDenied;

            if (!PermissionRules.CheckPermission(OperationType.UserManagementRemove, requesting, null, null))
            {
                return MQTTUser.UserChangeFeedback.PermissionDenied;
            }

            Users.MQTTUsers.Users.Remove(userToDelete);
            Users.MQTTUsers.Save(true);
            return MQTTUser.UserChangeFeedback.OkRemoved;
        }

        public static MQTTUser.UserChangeFeedback ChangePassword(string username, string newPassword, string userRequesting)
        {
            var requesting = Users.MQTTUsers.Users.FirstOrDefault(u => u.UserName == userRequesting);
            var user = Users.MQTTUsers.Users.FirstOrDefault(u => u.UserName == username);

            // The target must exist before permission is checked, so UserNotFound can reach
            // callers without rights.
            if (user == null) return MQTTUser.UserChangeFeedback.UserNotFound;

            if (!PermissionRules.CheckPermission(OperationType.UserManagementPasswordChange, requesting, null, null))
            {
                return MQTTUser.UserChangeFeedback.PermissionDenied;
            }

            // The new password is applied, validated, and restored to the old value on failure, so
            // an invalid password does not stay on the in-memory user.
            var oldPassword = user.Password;
            user.Password = newPassword;

            if (user.IsValidUserSettings() != "OK!")
            {
                user.Password = oldPassword;
                return MQTTUser.UserChangeFeedback.SettingsChangeFailed;
            }
            
            Users.MQTTUsers.Save(false);
            return MQTTUser.UserChangeFeedback.PasswordChangeSuccessful;
        }

        /// <summary>
        /// Expects exactly a name and a value separated by one space. For example,
        /// allowedusermanagement true sets AllowedUserManagement through a case-insensitive
        /// property lookup. A value containing a space gives three parts and fails, as does a null
        /// argument.
        /// </summary>
        public static MQTTUser.UserChangeFeedback ChangeSettings(string username, string settingWithItsValue, string requestingUsername)
        {
            var requesting = Users.MQTTUsers.Users.FirstOrDefault(u => u.UserName == requestingUsername);
            if (!PermissionRules.CheckPermission(OperationType.UserManagementUpdate, requesting, null, null))
            {
                return MQTTUser.UserChangeFeedback.PermissionDenied;
            }

            string[] parts = settingWithItsValue?.Split(' ') ?? Array.Empty<string>();

            if (parts.Length != 2) return MQTTUser.UserChangeFeedback.SettingsChangeFailed;

            string settingName = parts[0];
            string value = parts[1]; 

            var user = Users.MQTTUsers.Users.FirstOrDefault(u => u.UserName == username);
            if (user == null) return MQTTUser.UserChangeFeedback.UserNotFound;

            try
            {
                
                // The old value is read before the change so it can be restored if validation
                // fails.
                var property = user.GetType().GetProperty(settingName, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                var oldValue = property?.GetValue(user);
                var result = ChangeProperty(user, settingName, value);
                if (!result)
                {
                    return MQTTUser.UserChangeFeedback.SettingsChangeFailed;
                }

                if (user.IsValidUserSettings() != "OK!")
                {
                    // Restores the previous value, so a rejected setting does not stay on the
                    // in-memory user and nothing is saved.
                    property.SetValue(user, oldValue);
                    return MQTTUser.UserChangeFeedback.SettingsChangeFailed;
                }
                else
                {
                    Users.MQTTUsers.Save(true);
                    return MQTTUser.UserChangeFeedback.SettingsChangeSuccessful;
                }

            }
            catch (Exception ex)
            {
                // Reflection and conversion errors are reported as SettingsChangeFailed.
                return MQTTUser.UserChangeFeedback.SettingsChangeFailed;
            }
        }

        /// <summary>
        /// User names match case-insensitively here, unlike in AddUser and RemoveUser. Groups are
        /// also compared case-insensitively, so adding Ops when ops exists saves nothing and still
        /// returns Ok.
        /// </summary>
        public static MQTTUser.UserChangeFeedback AddUserToGroup(string username, string groupName, string requestingUsername)
        {
            var requesting = Users.MQTTUsers.Users.FirstOrDefault(u => u.UserName == requestingUsername);
            if (!PermissionRules.CheckPermission(OperationType.UserManagementUpdate, requesting, null, null))
            {
                return MQTTUser.UserChangeFeedback.PermissionDenied;
            }

            var user = Users.MQTTUsers.Users.FirstOrDefault(u => string.Equals(u.UserName, username, StringComparison.OrdinalIgnoreCase));
            if (user == null) return MQTTUser.UserChangeFeedback.UserNotFound;

            // Blank group names are refused as a failed settings change.
            if (string.IsNullOrWhiteSpace(groupName)) return MQTTUser.UserChangeFeedback.SettingsChangeFailed;

            if (user.Groups == null) user.Groups = new List<string>();

            if (!user.Groups.Contains(groupName, StringComparer.OrdinalIgnoreCase))
            {
                user.Groups.Add(groupName);
                Users.MQTTUsers.Save(true);
            }

            return MQTTUser.UserChangeFeedback.Ok;
        }

        /// <summary>
        /// Removing a group the user lacks returns Ok without saving. Otherwise every case variant
        /// of the name is removed in one pass, then saved.
        /// </summary>
        public static MQTTUser.UserChangeFeedback RemoveUserFromGroup(string username, string groupName, string requestingUsername)
        {
            var requesting = Users.MQTTUsers.Users.FirstOrDefault(u => u.UserName == requestingUsername);
            if (!PermissionRules.CheckPermission(OperationType.UserManagementUpdate, requesting, null, null))
            {
                return MQTTUser.UserChangeFeedback.PermissionDenied;
            }

            var user = Users.MQTTUsers.Users.FirstOrDefault(u => string.Equals(u.UserName, username, StringComparison.OrdinalIgnoreCase));
            if (user == null) return MQTTUser.UserChangeFeedback.UserNotFound;

            if (user.Groups == null || !user.Groups.Contains(groupName, StringComparer.OrdinalIgnoreCase))
                return MQTTUser.UserChangeFeedback.Ok;

            user.Groups.RemoveAll(g => string.Equals(g, groupName, StringComparison.OrdinalIgnoreCase));
            Users.MQTTUsers.Save(true);
            return MQTTUser.UserChangeFeedback.Ok;
        }

        /// <summary>
        /// Uses the UserManagementUpdate permission. A user with no group list gets a new empty
        /// list, which is not stored on the user.
        /// </summary>
        public static (MQTTUser.UserChangeFeedback Result, List<string>? Groups) GetUserGroups(string username, string requestingUsername)
        {
            var requesting = Users.MQTTUsers.Users.FirstOrDefault(u => u.UserName == requestingUsername);
            if (!PermissionRules.CheckPermission(OperationType.UserManagementUpdate, requesting, null, null))
            {
                return (MQTTUser.UserChangeFeedback.PermissionDenied, null);
            }

            var user = Users.MQTTUsers.Users.FirstOrDefault(u => string.Equals(u.UserName, username, StringComparison.OrdinalIgnoreCase));
            if (user == null) return (MQTTUser.UserChangeFeedback.UserNotFound, null);

            return (MQTTUser.UserChangeFeedback.Ok, user.Groups ?? new List<string>());
        }

        /// <summary>
        /// Returns false when no public instance property matches the name (ignoring case) or when
        /// the value cannot be converted to the property's type. The property is left unchanged in
        /// both cases.
        /// </summary>
        private static bool ChangeProperty(object user, string propertyName, string value)
        {
            var property = user.GetType().GetProperty(propertyName, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

            if (property == null) return false;

            Type propertyType = property.PropertyType;

            object convertedValue;
            
            if (TryParseValue(value, propertyType, out convertedValue))
            {
                property.SetValue(user, convertedValue);
                return true; // Success
            }

            return false;
        }

        /// <summary>
        /// Supports bool, int, double and string only; any other type, including nullable ones,
        /// returns false. bool.Parse accepts True or false in any casing. int and double parsing
        /// use the current culture, so which decimal separator is read depends on the machine.
        /// Parse exceptions become false.
        /// </summary>
        private static bool TryParseValue(string value, Type targetType, out object result)
        {
            try
            {
                if (targetType == typeof(bool))
                {
                    result = bool.Parse(value);
                    return true;
                }
                else if (targetType == typeof(int))
                {
                    result = int.Parse(value);
                    return true;
                }
                else if (targetType == typeof(double))
                {
                    result = double.Parse(value);
                    return true;
                }
                else if (targetType == typeof(string))
                {
                    result = value;
                    return true;
                }
                result = null;
                return false;
            }
            catch
            {
                result = null;
                return false;
            }
        }
    }
}
