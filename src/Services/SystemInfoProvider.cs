using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Serilog;
using TalroTix.LOT;
using TalroTix.Python;

namespace TalroTix.Services
{
    /// <summary>
    /// Provides system and environment information when requested via MQTT topic $SYS/os.
    /// Information is collected at startup and returned as a snapshot.
    /// </summary>
    public static class SystemInfoProvider
    {
        /// <summary>
        /// The topic the SendSystemInfo job publishes the snapshot on.
        /// </summary>
        internal const string SYSTEM_INFO_TOPIC = "$SYS/os";
        
        // Thread safety
        private static readonly object _lock = new object();
        
        // Cache system information (collected once at startup, refreshed on-demand)
        private static SystemInfo _systemInfo;

        /// <summary>
        /// Initializes the system info provider by collecting initial information.
        /// This method is called at broker startup.
        /// </summary>
        public static void Initialize()
        {
            // Initialize replaces the whole snapshot under the lock, so a reader never sees one
            // built partly from an earlier run.
            lock (_lock)
            {
                // The timestamp is taken after the OS and Python probes finish, so it marks when
                // collection ended; the probes can start child processes and take up to a second
                // per Python name tried.
                _systemInfo = new SystemInfo
                {
                    OperatingSystem = GetOperatingSystem(),
                    PythonInfo = GetPythonInfo(),
                    Timestamp = DateTime.UtcNow
                };
                
                Log.Information("System Info Provider initialized");
            }
        }

        /// <summary>
        /// Refreshes Python information to get the correct Python version.
        /// This should be called after Python runtime is initialized.
        /// </summary>
        public static void UpdatePythonInfo()
        {
            // Only the Python part is rebuilt. OS details stay as collected in Initialize, because
            // they do not change while the process runs.
            lock (_lock)
            {
                // If Initialize has not run yet there is nothing to update, and the call does
                // nothing. Initialize must come first or the refreshed Python details are lost.
                if (_systemInfo != null)
                {
                    _systemInfo.PythonInfo = GetPythonInfo();
                    _systemInfo.Timestamp = DateTime.UtcNow;
                }
            }
        }

        /// <summary>
        /// Gets current system information collected at startup.
        /// Information is returned without additional collection (as it's static).
        /// </summary>
        /// <returns>Current system information snapshot</returns>
        public static SystemInfo GetSystemInfo()
        {
            // Readers get a deep copy made under the lock, so callers can change or keep the
            // result without racing a later UpdatePythonInfo. Before Initialize this returns an
            // empty SystemInfo with null members, not null.
            lock (_lock)
            {
                // System info is static (collected at startup)
                return _systemInfo?.Clone() ?? new SystemInfo();
            }
        }

        /// <summary>
        /// Gets operating system information
        /// </summary>
        private static OperatingSystemInfo GetOperatingSystem()
        {
            var osInfo = new OperatingSystemInfo
            {
                Platform = RuntimeInformation.OSDescription,
                Architecture = RuntimeInformation.OSArchitecture.ToString(),
                Framework = RuntimeInformation.FrameworkDescription,
                ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString()
            };

            // Get detailed OS information
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // Type is set to a fixed label here; Platform above keeps the runtime's full
                // description.
                osInfo.Type = "Windows";
                osInfo.Version = Environment.OSVersion.Version.ToString();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                osInfo.Type = "Linux";
                // On Linux, Environment.OSVersion reports the kernel version, so the distribution
                // name is read from os-release instead.
                osInfo.Version = GetLinuxVersion();
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                osInfo.Type = "macOS";
                osInfo.Version = GetMacOSVersion();
            }
            else
            {
                osInfo.Type = "Unknown";
                osInfo.Version = "Unknown";
            }

            return osInfo;
        }

        /// <summary>
        /// Gets Python runtime information
        /// </summary>
        private static PythonInfo GetPythonInfo()
        {
            // Every string starts as "N/A", so consumers never get null for a path or version,
            // even when Python is missing.
            var pythonInfo = new PythonInfo
            {
                IsAvailable = PythonExecutor.IsPythonAvailable(),
                Version = "N/A",
                ExecutablePath = "N/A",
                DllPath = "N/A",
                EmbeddedRuntimeAvailable = false,
                EmbeddedRuntimePath = "N/A"
            };

            // Version, executable and DLL path are looked up only when PythonExecutor reports
            // Python as available. Otherwise they stay "N/A".
            if (pythonInfo.IsAvailable)
            {
                // Get Python version using PythonExecutor
                pythonInfo.Version = PythonExecutor.GetPythonVersion() ?? "N/A";

                // Try to get executable path from environment or use default
                pythonInfo.ExecutablePath = FindPythonExecutable() ?? "N/A";
                
                // Get DLL path from environment variable
                pythonInfo.DllPath = Environment.GetEnvironmentVariable("PYTHONNET_PYDLL") ?? "N/A";
            }

            // Check embedded runtime
            pythonInfo.EmbeddedRuntimeAvailable = PythonEmbeddedRuntime.IsEmbeddedPythonAvailable();
            // The embedded runtime is checked separately from IsAvailable, so both flags can be
            // true, false or mixed.
            if (pythonInfo.EmbeddedRuntimeAvailable)
            {
                // A null path from the embedded runtime is stored as "N/A", the same as in the
                // other fields.
                pythonInfo.EmbeddedRuntimePath = PythonEmbeddedRuntime.GetPythonExecutablePath() ?? "N/A";
            }

            return pythonInfo;
        }

        /// <summary>
        /// Gets Linux version information
        /// </summary>
        private static string GetLinuxVersion()
        {
            try
            {
                // Try to read /etc/os-release
                if (File.Exists("/etc/os-release"))
                {
                    // Only the first PRETTY_NAME line counts; any later duplicate is ignored.
                    var lines = File.ReadAllLines("/etc/os-release");
                    foreach (var line in lines)
                    {
                        if (line.StartsWith("PRETTY_NAME="))
                        {
                            // Removes the 12-character key "PRETTY_NAME=" and any surrounding
                            // quotes. For example, PRETTY_NAME="Ubuntu 22.04" gives Ubuntu 22.04.
                            return line.Substring(12).Trim('"');
                        }
                    }
                }
                
                // Fallback to /proc/version
                if (File.Exists("/proc/version"))
                {
                    // Used when os-release is missing or has no PRETTY_NAME line; returns the
                    // whole kernel banner line.
                    return File.ReadAllText("/proc/version").Trim();
                }
            }
            catch (Exception ex)
            {
                // Read failures are logged at Debug level only, and the method falls back to
                // Environment.OSVersion below.
                Log.Debug(ex, "Failed to get Linux version");
            }

            // Also reached when neither file exists, so the method always returns a non-null
            // string.
            return Environment.OSVersion.Version.ToString();
        }

        /// <summary>
        /// Gets macOS version information
        /// </summary>
        private static string GetMacOSVersion()
        {
            try
            {
                var process = new ProcessStartInfo
                {
                    FileName = "sw_vers",
                    Arguments = "-productVersion",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };

                // Process.Start can return null; in that case execution falls through to the
                // OSVersion fallback.
                using (var proc = Process.Start(process))
                {
                    if (proc != null)
                    {
                        // Standard output is read to the end before WaitForExit, so a full pipe
                        // buffer cannot block the child process while the parent waits.
                        string version = proc.StandardOutput.ReadToEnd();
                        proc.WaitForExit();
                        return version.Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Failed to get macOS version");
            }

            return Environment.OSVersion.Version.ToString();
        }

        /// <summary>
        /// Gets installed Python version from executable
        /// </summary>
        private static string GetPythonVersionFromExecutable()
        {
            try
            {
                // Try to find Python in PATH or common locations
                string pythonPath = FindPythonExecutable();
                // Only tried when FindPythonExecutable found a name that ran successfully.
                if (!string.IsNullOrEmpty(pythonPath))
                {
                    var process = new ProcessStartInfo
                    {
                        FileName = pythonPath,
                        Arguments = "--version",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };

                    using (var proc = Process.Start(process))
                    {
                        if (proc != null)
                        {
                            // Some Python versions print --version to stderr, so both streams are
                            // read and stdout is preferred when it is not empty.
                            string output = proc.StandardOutput.ReadToEnd();
                            string error = proc.StandardError.ReadToEnd();
                            proc.WaitForExit();
                            
                            // Returns the trimmed text of whichever stream had output; this can be
                            // an empty string when both streams were empty.
                            return (!string.IsNullOrEmpty(output) ? output : error).Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Failed to get Python version from executable");
            }

            return null;
        }

        /// <summary>
        /// Finds Python executable in common locations
        /// </summary>
        private static string FindPythonExecutable()
        {
            // Common Python executable names to try
            string[] pythonNames = { "python", "python3", "python.exe", "python3.exe" };
            
            // Names are tried in order and the first one that exits with code 0 wins. The bare
            // name is resolved through PATH, so the result is a name, not a full path.
            foreach (var name in pythonNames)
            {
                try
                {
                    var process = new ProcessStartInfo
                    {
                        FileName = name,
                        Arguments = "--version",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    };

                    using (var proc = Process.Start(process))
                    {
                        if (proc != null)
                        {
                            // Waits at most one second for each candidate. A process still running
                            // after that is treated as a failure and the next name is tried.
                            proc.WaitForExit(1000); // Wait max 1 second
                            
                            // HasExited is checked first because ExitCode throws while the process
                            // is still running.
                            if (proc.HasExited && proc.ExitCode == 0)
                            {
                                return name;
                            }
                        }
                    }
                }
                catch
                {
                    // Try next name
                }
            }

            // Null means no candidate ran successfully; callers turn this into "N/A".
            return null;
        }
    }

    /// <summary>
    /// Represents system information
    /// </summary>
    public class SystemInfo
    {
        /// <summary>
        /// Operating system information
        /// </summary>
        public OperatingSystemInfo OperatingSystem { get; set; }
        
        /// <summary>
        /// Python runtime information
        /// </summary>
        public PythonInfo PythonInfo { get; set; }
        
        /// <summary>
        /// Timestamp of when this information was collected
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Nested objects are cloned too, so the copy shares no mutable state with the cached
        /// snapshot.
        /// </summary>
        public SystemInfo Clone()
        {
            return new SystemInfo
            {
                OperatingSystem = this.OperatingSystem?.Clone(),
                PythonInfo = this.PythonInfo?.Clone(),
                Timestamp = this.Timestamp
            };
        }
    }

    /// <summary>
    /// Represents operating system information
    /// </summary>
    public class OperatingSystemInfo
    {
        /// <summary>
        /// OS type (Windows, Linux, macOS)
        /// </summary>
        public string Type { get; set; }
        
        /// <summary>
        /// OS version string
        /// </summary>
        public string Version { get; set; }
        
        /// <summary>
        /// Platform description
        /// </summary>
        public string Platform { get; set; }
        
        /// <summary>
        /// System architecture (x86, x64, ARM, etc.)
        /// </summary>
        public string Architecture { get; set; }
        
        /// <summary>
        /// .NET framework description
        /// </summary>
        public string Framework { get; set; }
        
        /// <summary>
        /// Process architecture
        /// </summary>
        public string ProcessArchitecture { get; set; }
        
        public OperatingSystemInfo Clone()
        {
            return new OperatingSystemInfo
            {
                Type = this.Type,
                Version = this.Version,
                Platform = this.Platform,
                Architecture = this.Architecture,
                Framework = this.Framework,
                ProcessArchitecture = this.ProcessArchitecture
            };
        }
    }

    /// <summary>
    /// Represents Python runtime information
    /// </summary>
    public class PythonInfo
    {
        /// <summary>
        /// Whether Python runtime is available
        /// </summary>
        public bool IsAvailable { get; set; }
        
        /// <summary>
        /// Python version string
        /// </summary>
        public string Version { get; set; }
        
        /// <summary>
        /// Path to Python executable
        /// </summary>
        public string ExecutablePath { get; set; }
        
        /// <summary>
        /// Path to Python DLL (if using DLL-based execution)
        /// </summary>
        public string DllPath { get; set; }
        
        /// <summary>
        /// Whether embedded Python runtime is available
        /// </summary>
        public bool EmbeddedRuntimeAvailable { get; set; }
        
        /// <summary>
        /// Path to embedded Python runtime
        /// </summary>
        public string EmbeddedRuntimePath { get; set; }
        
        public PythonInfo Clone()
        {
            return new PythonInfo
            {
                IsAvailable = this.IsAvailable,
                Version = this.Version,
                ExecutablePath = this.ExecutablePath,
                DllPath = this.DllPath,
                EmbeddedRuntimeAvailable = this.EmbeddedRuntimeAvailable,
                EmbeddedRuntimePath = this.EmbeddedRuntimePath
            };
        }
    }
}
