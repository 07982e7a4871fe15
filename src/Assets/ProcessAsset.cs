/*
 * Runs an executable from a directory as a managed asset. It builds start settings through a
 * shared ProcessStartInfoBuilder, wraps them in a SystemProcess, and maps that process's exit
 * codes, errors and log lines onto the asset's state and log. PrepareRun must run before any
 * start, because it rewrites the builder's single ProcessStartInfo with the file path, the working
 * directory and a "-r" argument carrying ConfigLocation, which MakeConfig sets. Help, schema and
 * default-config requests switch the builder to a one-off ProcessStartInfo, run a separate process
 * to completion and return its collected text. Uninstall deletes the whole asset directory and
 * turns each failure kind into an UninstallFeedback value.
 */
using System.Diagnostics;
using Newtonsoft.Json;

namespace TalroTix.Assets
{
    /// <summary>
    /// Under opt-in serialization, only members marked JsonProperty are written: FileDirectory and
    /// FileName here, plus the base-class fields. The computed interface properties below are never
    /// stored.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class RunningProcessAsset : RunningAsset, IDisposable, IAssetInfo, IRestartPolicy
    {
        /// <summary>
        /// One builder is shared by every start. PrepareRun and the mode builders both change it,
        /// and each SystemProcess made in this class is handed this same instance.
        /// </summary>
        [JsonIgnore]
        private ProcessStartInfoBuilder processStartInfoBuilder;
        /// <summary>
        /// Holds the result of the last PrepareRun. Build returns the builder's own object rather
        /// than a copy, so this stays the instance the builder edits until a mode build swaps in a
        /// new one.
        /// </summary>
        [JsonIgnore]
        private ProcessStartInfo processInfo;
        /// <summary>
        /// The start time is shown only while the state is Running; in any other state this is an
        /// empty string.
        /// </summary>
        [JsonIgnore]
        public string StartTime => CurrentState == StatusFeedback.Running ? AssetProcess.StartTime : "";
        /// <summary>
        /// These process figures come from AssetProcess as strings, with null turned into an empty
        /// string so the asset info carries no nulls.
        /// </summary>
        [JsonIgnore]
        public string PagedMemorySize => AssetProcess.PagedMemorySize ?? "";
        [JsonIgnore]
        public string TotalProcessorTime => AssetProcess.TotalProcessorTime ?? "";
        [JsonIgnore]
        public string Threads => AssetProcess.Threads ?? "";
        [JsonIgnore]
        public string Responding => AssetProcess.Responding ?? "";
        [JsonIgnore]
        public string MachineName => AssetProcess.MachineName ?? "";
        [JsonIgnore]
        public string UserProcessorTime => AssetProcess.UserProcessorTime ?? "";
        [JsonIgnore]
        public string ExitTime => AssetProcess.ExitTime ?? "";


        /// <summary>
        /// Identity, type and status map base-class fields onto IAssetInfo; Status is the enum
        /// member's name, such as "Running".
        /// </summary>
        public Guid Id => AssetSingleKey;
        public string Type => AssetType;

        public string Status => CurrentState.ToString();

        [JsonProperty]
        public string FileDirectory { get; private set; }
        [JsonProperty]
        public string FileName { get; private set; }
        /// <summary>
        /// Restart figures map onto IRestartPolicy. LifeTimeReboot reads RestartCount, which
        /// AddEvent raises for every recorded event, not only for restarts.
        /// </summary>
        public string RebootPolicy => RestartPolicy.ToString();
        public int MaxRetriesReboot => MaximumRetries;
        public int LifeTimeReboot => RestartCount;
        public int CurrentRebootTries => CurrentRetries;

        public string Name => AssetName;
        /// <summary>
        /// The family label is fixed for this asset type; the two images fall back to empty strings
        /// when unset.
        /// </summary>
        public string Family => "Flux Asset";
        public string BImage => AssetBlackImage ?? "";

        public string CImage => AssetColorImage ?? "";

        /// <summary>
        /// Builds the start settings and a first SystemProcess before history and restart settings
        /// are assigned. ConfigLocation has not been set at this point, so the first argument
        /// string is just "-r ".
        /// </summary>
        public RunningProcessAsset(string loc, string file, Guid assetSinglekey, Guid assetStationID, string assetType, string assetName, List<AssetEvent> history, RebootPolicy policy, int MaxRetries, int CurrentCount, string colorImage, string blackImage)
        {
            this.FileDirectory = loc;
            this.FileName = file;
            AssetSingleKey = assetSinglekey;
            AssetStationID = assetStationID; AssetType = assetType;
            AssetName = assetName;
            this.processStartInfoBuilder = new ProcessStartInfoBuilder();
            this.CurrentState = StatusFeedback.Waiting;
            this.PrepareRun();
            // With false, CreateSystemProcess always makes a new process object. AssetProcess is
            // still null here, so GuaranteeItIsClosed inside it has nothing to stop.
            AssetProcess = this.CreateSystemProcess(false);
            AssetProcess.onProcessExit += AssetProcess_onProcessExit;
            AssetProcess.onProcessError += AssetProcess_onProcessError;
            EventHistory = history;
            RestartPolicy = policy;
            MaximumRetries = MaxRetries;
            RestartCount = CurrentCount;
            AssetColorImage = colorImage;
            AssetBlackImage = blackImage;
        }
        private void AssetProcess_onProcessError(string obj)
        {
            this.LogFatal("Asset Failed to Run:" + obj);
        }

        /// <summary>
        /// With run true, an existing SystemProcess is returned unchanged. Otherwise the current
        /// process is stopped and replaced by a new SystemProcess on the shared builder, whose exit
        /// events and log lines are routed into this asset. Example: the constructor passes false
        /// and gets a new object; Run passes true and gets that same object back.
        /// </summary>
        private IAssetProcess CreateSystemProcess(bool run)
        {
            if (AssetProcess is SystemProcess sys && run==true)
            {
                return sys;
            }
            GuaranteeItIsClosed();
            AssetProcess = new SystemProcess(processStartInfoBuilder);
            AssetProcess.onProcessExit += AssetProcess_onProcessExit;
            // Each log level goes to the matching asset log method, so the asset's Log event
            // carries the process output tagged with this asset's key and name.
            AssetProcess.Log += (LogType, data) =>
            {
                switch (LogType)
                {
                    case LogFeedbackType.Information:
                        LogInfo(data); break;
                    case LogFeedbackType.Warning:
                        LogWarning(data); break;
                    case LogFeedbackType.Error:
                        LogError(data); break;
                    case LogFeedbackType.Fatal:
                        LogFatal(data); break;
                }
            };
            return AssetProcess;
        }

        /// <summary>
        /// A zero exit code returns the asset to Waiting, and any other code marks it Stopping.
        /// Neither state is Running, so HandleRestartPolicy can still allow a restart after either
        /// one.
        /// </summary>
        private void AssetProcess_onProcessExit(int exitCode)
        {
            if(exitCode==0)
                this.CurrentState = StatusFeedback.Waiting;
            else
                this.CurrentState = StatusFeedback.Stopping;
        }

        /// <summary>
        /// Nothing is copied or fetched; the call reports Success for any input.
        /// </summary>
        public override InstallFeedback Install(string assetId, string version)
        {
            return InstallFeedback.Success;
        }

        /// <summary>
        /// Rebuilds the start settings first, so the latest ConfigLocation and the normal "-r"
        /// arguments replace anything a mode request left in the builder. It then marks the asset
        /// Starting before the process runs; the state only becomes Running when
        /// VerifyStateAfterStart finds the process alive.
        /// </summary>
        public override void Run()
        {
            this.PrepareRun();
            AssetProcess = this.CreateSystemProcess(true);
            this.CurrentState = StatusFeedback.Starting;
            AssetProcess.Run();
        }

        /// <summary>
        /// Each request is first recorded as an event, which also raises RestartCount, and then the
        /// program runs once in the matching mode.
        /// </summary>
        public override string RunGetHelp()
        {
            AddEvent(AssetEventType.HelpRequested);
            return this.RunWithMode((builder) => builder.BuildHelpMode(this.processInfo, this.FileDirectory));
        }

        public override string RunGetSchema()
        {
            AddEvent(AssetEventType.SchemaRequested);
            return this.RunWithMode((builder) => builder.BuildSchemapMode(this.processInfo, this.FileDirectory));
        }
      
        public override string RunDefaultConfig()
        {
            AddEvent(AssetEventType.DefaultConfigRequested);
            return this.RunWithMode((builder) => builder.BuildDefaultMode(this.processInfo, this.FileDirectory));
        }

        /// <summary>
        /// Runs the program once in a mode that prints and exits, and returns its output and error
        /// lines joined in order. Warning and Fatal lines are not kept. Any exception ends the
        /// call and its message is appended to the output. The mode run is a process of its own,
        /// so the asset's running process and its state are left as they are.
        /// </summary>
        private string RunWithMode(Func<ProcessStartInfoBuilder, ProcessStartInfo> buildMode)
        {
            string feedback = "";
            try
            {
                // PrepareRun runs first so that processInfo holds the current full file path,
                // which the mode builder copies. The mode builder then replaces the builder's
                // settings with that mode's fixed argument.
                PrepareRun();
                buildMode(this.processStartInfoBuilder);
                var modeProcess = new SystemProcess(this.processStartInfoBuilder);
                modeProcess.Log += (LogType, data) =>
                {
                    switch (LogType)
                    {
                        case LogFeedbackType.Information:
                            feedback += data;
                            break;
                        case LogFeedbackType.Error:
                            feedback += data;
                            break;
                    }
                };
                modeProcess.Run();
                // Waiting for exit lets the mode process finish writing before the gathered text
                // is returned.
                modeProcess.WaitForExit();
                return feedback;
            }
            catch (Exception ex)
            {
                // On failure, the text gathered so far is kept and the exception message is added
                // after it, so callers always get a string back instead of an exception.
                feedback += ex.Message;

                return feedback;
            }
        }

        /// <summary>
        /// Sets every field the mode builders also set, so after a help, schema or default request
        /// the builder is fully switched back to the normal run settings. Example: directory
        /// "C:\assets\a1", file "a1.exe" and config "C:\assets\a1\cfg.json" run
        /// "C:\assets\a1\a1.exe" in "C:\assets\a1" with arguments "-r C:\assets\a1\cfg.json".
        /// </summary>
        private void PrepareRun()
        {
            processInfo = processStartInfoBuilder
                    .WithFileName(Path.Combine(FileDirectory, FileName))
                    .WithWorkingDirectory(FileDirectory)
                    .WithShellExecute(false)
                    .WithCreateNoWindow(false)
                    .WithArguments("-r " + this.ConfigLocation)
                    .WithRedirectStandardOutput(true)
                    .WithRedirectStandardError(true)
                    .Build();
        }

        /// <summary>
        /// Stops the process and sets Waiting at once, without waiting for an exit code, then
        /// records a Stop event, which also halts a pending retry-reset timer. Setting
        /// WasStoppedManually makes HandleRestartPolicy refuse restarts, and Run does not clear it.
        /// </summary>
        public override void Stop()
        {
            AssetProcess.Stop();
            this.CurrentState = StatusFeedback.Waiting;
            AddEvent(AssetEventType.Stop);
            WasStoppedManually = true;
        }

        /// <summary>
        /// Each exception kind becomes its own feedback value. A missing directory makes the file
        /// listing throw DirectoryNotFoundException, which is an IOException, so it returns
        /// FailedBecauseItIsRunning. A null or empty path reaches the last catch.
        /// </summary>
        public override UninstallFeedback Uninstall(Guid assetId)
        {
            try
            {
                RemoveAllFiles();
                return UninstallFeedback.Success;
            }
            catch (UnauthorizedAccessException ex)
            {
                this.LogError("Permission denied. Ensure you have the necessary permissions to delete the files and directories.");
                return UninstallFeedback.FailedToGetAuthorization;
            }
            catch (IOException ex)
            {
                this.LogError("One or more files were locked or in use. Ensure no processes are using the files and try again.");
                return UninstallFeedback.FailedBecauseItIsRunning;
            }
            catch (Exception ex)
            {
                this.LogFatal("Unexpected error during uninstallation: " + ex.Message);
                return UninstallFeedback.FailedToRemoveArtifacts;
            }
        }
        /// <summary>
        /// Deletes the top-level files, then each subdirectory with its contents, then the emptied
        /// directory itself. The final non-recursive delete works only because the loops above have
        /// emptied the directory.
        /// </summary>
        private void RemoveAllFiles()
        {
            // This check only logs and does not return, so a missing or blank path goes on to the
            // calls below, which throw and are turned into feedback by Uninstall.
            if (string.IsNullOrWhiteSpace(FileDirectory) || !Directory.Exists(FileDirectory))
            {
                this.LogFatal("The provided path is either empty or doesn't exist.");
            }
            DirectoryInfo di = new DirectoryInfo(FileDirectory);

            foreach (FileInfo file in di.GetFiles())
            {
                file.Delete();
            }

            foreach (DirectoryInfo subDirectory in di.GetDirectories())
            {
                subDirectory.Delete(true);
            }
            if (Directory.Exists(FileDirectory))
            {
                Directory.Delete(FileDirectory);
            }
        }

        /// <summary>
        /// Stops the current process before CreateSystemProcess replaces it, so the old one is not
        /// left running without a reference; when there is no process yet, it does nothing.
        /// </summary>
        protected override void GuaranteeItIsClosed()
        {
            if (AssetProcess != null)
            {
                AssetProcess.Stop();
            }
        }

        /// <summary>
        /// Writes the config inside the asset directory and remembers its path, for example
        /// "cfg.json" in "C:\assets\a1" gives "C:\assets\a1\cfg.json". The path reaches the program
        /// only at the next PrepareRun, so MakeConfig must come before Run.
        /// </summary>
        public override void MakeConfig(object config, string configName)
        {
            var location = Path.Combine(FileDirectory, configName);
            Helpers.AssetArgumentsOperations.CreateConfig(config, location);
            this.ConfigLocation = location;
        }
        /// <summary>
        /// Run leaves the state at Starting, and this check is what moves it to Running. A process
        /// that exists and has not exited means Running; anything else, including a null
        /// AssetProcess, means Waiting. The direct cast throws if AssetProcess is another
        /// IAssetProcess type.
        /// </summary>
        public override void VerifyStateAfterStart()
        {
            var sys = (SystemProcess)AssetProcess;
            var process = sys?.process;
            if (process!=null  && !process.HasExited)
                this.CurrentState = StatusFeedback.Running;
            else
                this.CurrentState = StatusFeedback.Waiting;
        }
    }

    /// <summary>
    /// A fluent builder around one mutable ProcessStartInfo. Each With call edits that object in
    /// place and returns the builder, and Build hands back the same object, so later With calls
    /// also change what earlier Build callers hold.
    /// </summary>
    public class ProcessStartInfoBuilder
    {
        private ProcessStartInfo _startInfo;

        public ProcessStartInfoBuilder()
        {
            _startInfo = new ProcessStartInfo();
        }

        public ProcessStartInfoBuilder WithFileName(string fileName)
        {
            _startInfo.FileName = fileName;
            return this;
        }

        public ProcessStartInfoBuilder WithWorkingDirectory(string directory)
        {
            _startInfo.WorkingDirectory = directory;
            return this;
        }

        public ProcessStartInfoBuilder WithArguments(string arguments)
        {
            _startInfo.Arguments = arguments;
            return this;
        }

        public ProcessStartInfoBuilder WithShellExecute(bool useShellExecute)
        {
            _startInfo.UseShellExecute = useShellExecute;
            return this;
        }

        public ProcessStartInfoBuilder WithCreateNoWindow(bool createNoWindow)
        {
            _startInfo.CreateNoWindow = createNoWindow;
            return this;
        }

        public ProcessStartInfoBuilder WithRedirectStandardOutput(bool redirectStandardOutput)
        {
            _startInfo.RedirectStandardOutput = redirectStandardOutput;
            return this;
        }

        public ProcessStartInfoBuilder WithRedirectStandardError(bool redirectStandardError)
        {
            _startInfo.RedirectStandardError = redirectStandardError;
            return this;
        }

        public ProcessStartInfo Build()
        {
            return _startInfo;
        }

        /// <summary>
        /// Each mode build discards the current settings and makes a new ProcessStartInfo that
        /// copies only FileName from baseProcess, with the given working directory and a fixed
        /// argument: "-sc" here, "-h" for help and "-dc" for default config. The builder keeps
        /// these settings until later With calls edit them.
        /// </summary>
        public ProcessStartInfo BuildSchemapMode(ProcessStartInfo baseProcess,string WorkingDir)
        {
            _startInfo = new ProcessStartInfo
            {
                FileName = baseProcess.FileName,
                WorkingDirectory= WorkingDir,
                Arguments = "-sc",
                UseShellExecute = false,
                CreateNoWindow = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            return _startInfo;
        }

        public ProcessStartInfo BuildHelpMode(ProcessStartInfo baseProcess, string WorkingDir)
        {
            _startInfo = new ProcessStartInfo
            {
                FileName = baseProcess.FileName,
                WorkingDirectory = WorkingDir,
                Arguments = "-h",
                UseShellExecute = false,
                CreateNoWindow = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            return _startInfo;
        }
        public ProcessStartInfo BuildDefaultMode(ProcessStartInfo baseProcess, string WorkingDir)
        {
            _startInfo = new ProcessStartInfo
            {
                FileName = baseProcess.FileName,
                WorkingDirectory = WorkingDir,
                Arguments = "-dc",
                UseShellExecute = false,
                CreateNoWindow = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            return _startInfo;
        }



    }
}
