namespace TalroTix.Station
{
    /// <summary>
    /// Start-up argument handling: where the station keeps its data, and the project named at start.
    /// </summary>
    public static class StationCommands
    {
        /// <summary>Startup: project (git URL or local path) named with --project.</summary>
        public static string? StartupProject { get; private set; }

        /// <summary>Startup: branch or tag named with --branch.</summary>
        public static string? StartupBranch { get; private set; }

        /// <summary>
        /// Sets the base path from CALROREL_DATA_PATH, else the executable's folder, so every Config
        /// path and the log go there, and reads --project and --branch.
        /// </summary>
        public static void Main(string[] args, bool isTerminal)
        {
            StationRuntime.CFExecutablePath = AppContext.BaseDirectory;
            var dataPath = Environment.GetEnvironmentVariable("CALROREL_DATA_PATH");
            StationRuntime.CFBasePath = Path.GetFullPath(string.IsNullOrWhiteSpace(dataPath) ? AppContext.BaseDirectory : dataPath);
            Directory.CreateDirectory(StationRuntime.CFBasePath);

            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--project")
                    StartupProject = args[++i];
                else if (args[i] == "--branch")
                    StartupBranch = args[++i];
            }

            if (isTerminal)
                Console.WriteLine($"Calrorel data folder: {StationRuntime.CFBasePath}");
        }
    }
}
