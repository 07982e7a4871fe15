/*
 * Hosts a CPython runtime through Python.NET and manages named user scripts that run in it.
 * Initialize first looks for a usable Python library: an existing PYTHONNET_PYDLL, then a system
 * interpreter, then the embedded runtime, then fixed install paths. It then starts one background
 * thread that owns the engine and waits for that thread to signal readiness. All later Python work
 * is queued on _taskQueue by Dispatch and runs on that thread under the GIL, while the caller
 * blocks for up to 30 seconds. Scripts live in two dictionaries, as <name>.py files on sys.path
 * and in one store file of blank-line-separated blocks.
 */
using TalroTix.Commands;
using TalroTix.Licensing;
using TalroTix.LOT;
using TalroTix.Services;
using TalroTix.Station;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TalroTix.Python
{
    /// <summary>
    /// All members are static, so each process has one runtime, one task queue and one script
    /// registry. Python work from any caller thread is funneled through Dispatch onto the single
    /// Python thread.
    /// </summary>
    public static class PythonExecutor
    {
        /// <summary>
        /// Guards initialization and every change to the two script dictionaries. Monitor locks are
        /// re-entrant, and RemovePython relies on that when it calls RemoveScript while already
        /// holding this lock.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Set lazily by EnsureScriptsDirectory to a python_scripts folder beside the assembly. It
        /// stays null until then, so code that builds a .py path or touches sys.path needs that
        /// call first.
        /// </summary>
        private static string _scriptsDirectory;

        // Storage
        private static readonly Dictionary<string, string> _pythonScripts = new Dictionary<string, string>();
        /// <summary>
        /// Maps each script name to the def names found in its code. It is kept in step with
        /// _pythonScripts, which maps the same names to the script source.
        /// </summary>
        private static readonly Dictionary<string, List<string>> _scriptFunctions = new Dictionary<string, List<string>>();
        /// <summary>
        /// Path of the combined script store, taken from StationRuntime.ConfigPathPythonScripts on
        /// load or on the first save.
        /// </summary>
        private static string _pythonScriptsFilePath;
        
        // State tracking
        private static bool _isInitialized = false;
        /// <summary>
        /// Set once the scripts folder is known to be on sys.path, so later imports skip scanning
        /// the list. LoadPythonScriptsFromFile resets it before parsing the store.
        /// </summary>
        private static bool _scriptsPathAddedToSysPath = false;
        /// <summary>
        /// The only thread that calls into the Python engine. It is a background thread, so it does
        /// not keep the process alive.
        /// </summary>
        private static Thread _pythonThread;

        // Task queue to ensure single thread access to Python runtime
        private static readonly BlockingCollection<Action> _taskQueue = new BlockingCollection<Action>();
        /// <summary>
        /// Completed by PythonThreadLoop once the engine is up, or faulted if startup throws, and
        /// Initialize waits on it. It is created once, so it records the first startup attempt
        /// only.
        /// </summary>
        private static readonly TaskCompletionSource<bool> _initTcs = new TaskCompletionSource<bool>();

        /// <summary>
        /// Raised with the script name, function name and script source for each def found when a
        /// script is added or loaded from the store.
        /// </summary>
        public static event Action<string, string, string> OnFunctionRegistered;
        /// <summary>
        /// Raised with the script name and function name for each recorded function before
        /// RemoveScript drops the script. It runs while _lock is held.
        /// </summary>
        public static event Action<string, string> OnFunctionRemoved;

        // Platform-specific P/Invoke declarations
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr LoadLibrary(string dllToLoad);
        /// <summary>
        /// Windows loader calls used by ValidatePythonDll to open a candidate library, look up its
        /// exports and release it again.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// libdl counterparts used on other platforms for the same probe. Where libdl.so.2 cannot
        /// be loaded the call throws, and the catch in ValidatePythonDll turns that into false.
        /// </summary>
        [DllImport("libdl.so.2", SetLastError = true)]
        private static extern IntPtr dlopen(string filename, int flags);
        [DllImport("libdl.so.2", SetLastError = true)]
        private static extern IntPtr dlsym(IntPtr handle, string symbol);
        [DllImport("libdl.so.2", SetLastError = true)]
        private static extern int dlclose(IntPtr handle);

        /// <summary>
        /// dlopen flag that resolves every undefined symbol at load time, so a library with
        /// unresolvable dependencies fails to open during the probe.
        /// </summary>
        private const int RTLD_NOW = 2;

        public static bool IsPythonAvailable()
        {
            // True only after the Python thread reported a started engine within the timeout. Each
            // public entry point checks this before queuing work.
            return _isInitialized;
        }

        /// <summary>
        /// Initialize Python runtime. Must be called before any Python operations.
        /// Falls back to the embedded Python runtime when no system Python is found.
        /// </summary>
        public static void Initialize()
        {
            // Unlocked fast path. The check is repeated under _lock, so a caller that waited on
            // the lock returns once another caller has finished starting the runtime.
            if (_isInitialized)
            {
                return;
            }

            lock (_lock)
            {
                if (_isInitialized)
                {
                    return;
                }

                try
                {
                    // Check if Python is explicitly disabled
                    var pythonDisabled = Environment.GetEnvironmentVariable("CALROREL_DISABLE_PYTHON");
                    // Accepts "true" in any letter case, or "1". Any other value, including
                    // "false", leaves Python enabled. Returning here leaves _isInitialized false,
                    // so every later call reports Python as unavailable.
                    if (!string.IsNullOrEmpty(pythonDisabled) && (pythonDisabled.ToLowerInvariant() == "true" || pythonDisabled == "1"))
                    {
                        Serilog.Log.Information("Python is disabled via CALROREL_DISABLE_PYTHON environment variable");
                        return;
                    }

                    // The first pass searches only for an existing or system library. When that
                    // fails, the embedded runtime is prepared and the search is repeated with
                    // forceEmbedded, so the embedded copy is used only as a fallback.
                    if (!SetPythonDllPath(forceEmbedded: false))
                    {
                        Serilog.Log.Debug("System Python not found, trying embedded runtime...");
                        try
                        {
                            // Any exception while preparing the embedded runtime is treated like
                            // not finding a library: scripts stay disabled and no thread is
                            // started.
                            PythonEmbeddedRuntime.InitializeEmbeddedPython();
                            if (!SetPythonDllPath(forceEmbedded: true))
                            {
                                Serilog.Log.Information("Python runtime not available - scripts disabled");
                                return;
                            }
                        }
                        catch
                        {
                            Serilog.Log.Information("Python runtime not available - scripts disabled");
                            return;
                        }
                    }

                    Serilog.Log.Debug("Starting Python runtime...");
                    
                    // Create the dedicated Python thread
                    _pythonThread = new Thread(PythonThreadLoop)
                    {
                        Name = "PythonThread",
                        IsBackground = true
                    };
                    // The engine is initialized inside PythonThreadLoop, so this thread only waits
                    // below for that thread's signal.
                    _pythonThread.Start();
                    
                    // Wait for initialization (timeout to avoid hanging forever)
                    if (!_initTcs.Task.Wait(TimeSpan.FromSeconds(15)))
                    {
                        // After 15 seconds without a signal the runtime is given up. The thread is
                        // not stopped and may still finish starting, but _isInitialized stays
                        // false, so nothing is ever queued to it.
                        Serilog.Log.Warning("Python initialization timed out - scripts disabled");
                        return;
                    }
                    
                    // Wait also returns true for a faulted task, so a failed start has to be
                    // checked separately. The failure was already logged on the Python thread.
                    if (_initTcs.Task.IsFaulted)
                    {
                        return;
                    }
                    
                    // Set before loading the store, because ParsePythonScriptsFromFile only queues
                    // its sys.path update when this flag is true.
                    _isInitialized = true;
                    
                    // Update SystemInfoProvider with the Python version found
                    SystemInfoProvider.UpdatePythonInfo();
                    
                    // Restores saved scripts into memory and onto disk without importing them.
                    // CallFunction imports each module on its first use.
                    LoadPythonScriptsFromFile();
                }
                catch (Exception ex)
                {
                    Serilog.Log.Warning("Python initialization failed: {Message}", ex.Message);
                    _isInitialized = false;
                    // Marking the queue complete ends the Python thread's consuming loop, if it is
                    // running. That thread then shuts the engine down in its finally block.
                    _taskQueue.CompleteAdding();
                }
            }
        }

        /// <summary>
        /// Body of the dedicated Python thread. It starts the engine, signals Initialize, runs
        /// queued delegates one at a time until the queue is completed for adding, and finally
        /// shuts the engine down.
        /// </summary>
        private static void PythonThreadLoop()
        {
            try
            {
                Serilog.Log.Debug("Initializing Python.NET runtime...");
                global::Python.Runtime.PythonEngine.Initialize();
                
                // Release the GIL so it can be acquired per task
                global::Python.Runtime.PythonEngine.BeginAllowThreads();
                
                // The GIL taken by PythonEngine.Initialize is released above before readiness is
                // signalled. Each task then takes the GIL through Py.GIL for its own run only.
                Serilog.Log.Information("Python runtime initialized successfully");
                // Completing the source releases Initialize from its wait. From here on this
                // thread stays in the loop below.
                _initTcs.SetResult(true);

                // Process tasks from the queue
                foreach (var task in _taskQueue.GetConsumingEnumerable())
                {
                    // Each delegate runs in its own GIL scope. An exception is logged and the loop
                    // continues, so one failing task does not stop the thread. Delegates built by
                    // Dispatch pass their exceptions to the waiting caller instead of reaching
                    // this catch.
                    try
                    {
                        // Acquire GIL for the task execution
                        using (global::Python.Runtime.Py.GIL())
                        {
                            task();
                        }
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning("Python task execution failed: {Message}", ex.Message);
                    }
                }
            }
            catch (TypeInitializationException typeEx) when (typeEx.InnerException is MissingMethodException)
            {
                // A MissingMethodException wrapped in a type initializer failure is reported as a
                // mismatch between Python.NET and the loaded library.
                Serilog.Log.Warning("Python initialization failed - incompatible Python version or library mismatch detected");
                Serilog.Log.Information("Python scripts are disabled. Ensure Python 3.9-3.11 is properly configured or set CALROREL_DISABLE_PYTHON=true");
                // The IsCompleted check keeps SetException from throwing when the failure comes
                // after readiness was already signalled.
                if (!_initTcs.Task.IsCompleted)
                {
                    // The exception message is generic; the details are in the log lines above.
                    _initTcs.SetException(new InvalidOperationException("Python initialization failed due to version incompatibility"));
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning("Python initialization failed: {Message}", ex.Message);
                Serilog.Log.Information("Python scripts are disabled");
                if (!_initTcs.Task.IsCompleted)
                {
                    _initTcs.SetException(new InvalidOperationException("Python initialization failed"));
                }
            }
            finally
            {
                try
                {
                    // Runs on every exit path, including after the queue is completed. The
                    // IsInitialized check skips shutdown when the engine never started.
                    if (global::Python.Runtime.PythonEngine.IsInitialized)
                    {
                        global::Python.Runtime.PythonEngine.Shutdown();
                        Serilog.Log.Debug("Python runtime shutdown completed");
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Debug("Python shutdown error (non-critical): {Message}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Chooses the Python library for Python.NET by setting PYTHONNET_PYDLL, and returns
        /// whether one was found. The order is: a PYTHONNET_PYDLL that already points to an
        /// existing file, then the system or embedded library, then TryFallbackDllDetection. Any
        /// exception yields false.
        /// </summary>
        private static bool SetPythonDllPath(bool forceEmbedded)
        {
            try
            {
                // First priority: Check for existing PYTHONNET_PYDLL that's already set correctly
                var preExistingPydll = Environment.GetEnvironmentVariable("PYTHONNET_PYDLL");
                // A preset PYTHONNET_PYDLL takes priority only if its file exists. A missing file
                // skips this branch and leaves the variable for the search below to overwrite.
                if (!string.IsNullOrEmpty(preExistingPydll) && File.Exists(preExistingPydll))
                {
                    // Enhanced validation: check if this is a Docker/Nix environment with proper PYTHONHOME
                    var existingHome = Environment.GetEnvironmentVariable("PYTHONHOME");
                    // With a PYTHONHOME under /nix/store the configured paths are accepted as
                    // given. This branch returns true without calling ValidatePythonDll or
                    // ConfigurePythonEnv.
                    if (!string.IsNullOrEmpty(existingHome) && existingHome.Contains("/nix/store"))
                    {
                        // This is likely a Nix environment - ensure DLL and HOME paths are consistent
                        var dllDir = Path.GetDirectoryName(Path.GetDirectoryName(preExistingPydll));
                        // The library is expected two folder levels below its home. Example:
                        // PYTHONNET_PYDLL=/nix/store/p/lib/libpython3.12.so gives /nix/store/p,
                        // which must equal PYTHONHOME. Otherwise lib/libpython3.12.so under
                        // PYTHONHOME is tried instead.
                        if (dllDir != existingHome)
                        {
                            Serilog.Log.Warning("Python path mismatch detected - DLL: {DllPath}, HOME: {HomePath}. This may cause initialization issues.", dllDir, existingHome);
                            
                            // Try to find the correct DLL in the PYTHONHOME directory
                            var correctDll = Path.Combine(existingHome, "lib", "libpython3.12.so");
                            if (File.Exists(correctDll))
                            {
                                Serilog.Log.Information("Found matching DLL for PYTHONHOME: {CorrectDll}", correctDll);
                                Environment.SetEnvironmentVariable("PYTHONNET_PYDLL", correctDll);
                                preExistingPydll = correctDll;
                            }
                        }
                        
                        // This is only a warning; a library under a /debug/ folder is still used.
                        if (preExistingPydll.Contains("/debug/"))
                        {
                            Serilog.Log.Warning("Debug Python library detected: {Dll}. This may cause Python.NET compatibility issues.", preExistingPydll);
                        }
                        else
                        {
                            Serilog.Log.Information("Using pre-configured Python environment from Docker/Nix: {Dll}", preExistingPydll);
                        }
                        return true;
                    }
                    else if (ValidatePythonDll(preExistingPydll))
                    {
                        ConfigurePythonEnv(preExistingPydll);
                        Serilog.Log.Debug("Using existing Python DLL: {Dll}", preExistingPydll);
                        return true;
                    }
                    else
                    {
                        Serilog.Log.Debug("Existing Python DLL is invalid, searching for alternatives");
                        // Clearing the rejected path lets the search below set a replacement. If
                        // none is found, the variable stays empty.
                        Environment.SetEnvironmentVariable("PYTHONNET_PYDLL", null);
                    }
                }

                // The same call serves both passes of Initialize. The first pass looks for a
                // system interpreter; the second looks for the embedded runtime prepared in
                // between.
                var pythonDll = forceEmbedded ? GetEmbeddedPythonDll() : FindSystemPythonDll();

                if (!string.IsNullOrEmpty(pythonDll) && ValidatePythonDll(pythonDll))
                {
                    // The variable is set only after validation passed, so Python.NET later loads
                    // the library that was probed.
                    Environment.SetEnvironmentVariable("PYTHONNET_PYDLL", pythonDll);
                    ConfigurePythonEnv(pythonDll);
                    Serilog.Log.Debug("Using Python DLL: {Dll}", pythonDll);
                    return true;
                }

                // Reached when the chosen source gave no loadable library. The fixed Windows
                // locations and the PATH scan are tried on both passes.
                return TryFallbackDllDetection();
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug("Python DLL detection failed: {Error}", ex.Message);
                return false;
            }
        }
        
        /// <summary>
        /// PYTHONHOME is set to the library's own directory, which matches the Windows layout where
        /// pythonXY.dll sits next to Lib. The PATH separator is ';', which is the Windows form.
        /// Elsewhere the library sits in a lib folder away from its home and finds its prefix
        /// itself (an embedded runtime has PYTHONHOME set already), so nothing is changed there.
        /// </summary>
        private static void ConfigurePythonEnv(string pythonDll)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return;
            // Example: C:\Python311\python311.dll gives PYTHONHOME C:\Python311 and PYTHONPATH
            // C:\Python311\Lib.
            var pythonDir = Path.GetDirectoryName(pythonDll) ?? "";
            Environment.SetEnvironmentVariable("PYTHONHOME", pythonDir);
            Environment.SetEnvironmentVariable("PYTHONPATH", Path.Combine(pythonDir, "Lib"));
            // PATH is prefixed, so the library's own folder is searched first when its dependent
            // DLLs are loaded.
            Environment.SetEnvironmentVariable("PATH", pythonDir + ";" + Environment.GetEnvironmentVariable("PATH"));
            Serilog.Log.Debug("Configured PYTHONHOME={Home} and PYTHONPATH={Path}", pythonDir, Path.Combine(pythonDir, "Lib"));
        }

        /// <summary>
        /// Returns the library reported by the first usable interpreter command, or null.
        /// </summary>
        private static string FindSystemPythonDll()
        {
            var pythonDll = FindPythonDllFromExecutable();
            
            if (!string.IsNullOrEmpty(pythonDll))
            {
                return pythonDll;
            }
            
            Serilog.Log.Debug("System Python detection failed");
            return null;
        }

        /// <summary>
        /// Returns the embedded runtime's library path only when the file exists. On Windows the
        /// Lib folder beside it must exist too, since ConfigurePythonEnv points PYTHONPATH there.
        /// </summary>
        private static string GetEmbeddedPythonDll()
        {
            if (!PythonEmbeddedRuntime.IsEmbeddedPythonAvailable())
            {
                Serilog.Log.Debug("No embedded Python runtime found");
                return null;
            }

            var embeddedDllPath = PythonEmbeddedRuntime.GetPythonDllPath();
            if (string.IsNullOrEmpty(embeddedDllPath))
            {
                Serilog.Log.Debug("Embedded Python DLL path is null or empty");
                return null;
            }
            
            // Ensure we use the embedded DLL and not some other Python installation
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var expectedDir = Path.Combine(Path.GetDirectoryName(embeddedDllPath) ?? "", "Lib");
                
                if (File.Exists(embeddedDllPath) && Directory.Exists(expectedDir))
                {
                    Serilog.Log.Debug("Using embedded Python DLL: {Dll}", embeddedDllPath);
                    return embeddedDllPath;
                }
                
                Serilog.Log.Debug("Embedded runtime is invalid or missing Lib directory");
                return null;
            }
            else
            {
                if (File.Exists(embeddedDllPath))
                {
                    Serilog.Log.Debug("Using embedded Python library: {Dll}", embeddedDllPath);
                    return embeddedDllPath;
                }
                
                Serilog.Log.Debug("Embedded Python library file does not exist: {Dll}", embeddedDllPath);
                return null;
            }
        }

        /// <summary>
        /// Asks each interpreter command in turn for its version and the location of its shared
        /// library. It returns the first library file that exists.
        /// </summary>
        private static string FindPythonDllFromExecutable()
        {
            // Skip system detection when PYTHONHOME already points at the embedded runtime
            if (System.Environment.GetEnvironmentVariable("PYTHONHOME")?.Contains("python_runtime") == true)
            {
                Serilog.Log.Debug("Skipping system detection because embedded runtime is active");
                return null;
            }

            // Tried in this order; py is the Windows launcher. A command that is not installed
            // makes Process.Start throw, RunPythonCommand turns that into null, and the loop moves
            // on.
            var pythonExePaths = new[] { "python", "python3", "py" };

            // Returns "MAJOR.MINOR"
            const string versionScript = "import sys; print(f'{sys.version_info.major}.{sys.version_info.minor}')";
            // On Windows the DLL lives beside python.exe (BINDIR); elsewhere the shared library is
            // in LIBDIR under its soname (INSTSONAME, e.g. libpython3.11.so.1.0, which the runtime
            // package installs without the -dev symlink). When no name is set, which is the usual
            // case on Windows, it is built as pythonXY.dll. Example: 3.11 gives python311.dll.
            const string dllPathScript =
            "import sysconfig, os, sys;"
            + "lib=sysconfig.get_config_var('INSTSONAME') or sysconfig.get_config_var('LDLIBRARY') or '';"
            + "libdir=(sysconfig.get_config_var('BINDIR') if os.name=='nt' else sysconfig.get_config_var('LIBDIR')) or '';"
            + "lib=lib or f'python{sys.version_info.major}{sys.version_info.minor}.dll';"
            + "print(os.path.join(libdir, lib) if libdir else lib)";

            // Both scripts use only single quotes, because RunPythonCommand places them inside
            // double quotes on the -c argument.
            foreach (var pythonCmd in pythonExePaths)
            {
                try
                {
                    var version = RunPythonCommand(pythonCmd, versionScript);
                    // An empty answer means the command is missing or failed.
                    if (string.IsNullOrEmpty(version)) continue;

                    Serilog.Log.Debug("Found Python {Version} using command: {Cmd}", version, pythonCmd);

                    // Version "3.11" parses to 3.11 and passes; "3.6" is below 3.7 and is skipped.
                    // Output that does not parse is not rejected here.
                    if (Version.TryParse(version, out var parsedVersion) && parsedVersion < new Version(3, 7))
                    {
                        Serilog.Log.Debug("Python version {Version} is too old (requires 3.7+), skipping", version);
                        continue;
                    }

                    var dllPath = RunPythonCommand(pythonCmd, dllPathScript);
                    if (string.IsNullOrEmpty(dllPath)) continue;

                    var rawDllPath = dllPath.Trim();

                    // Candidate locations: the reported path, then the System32 fallback
                    var candidatePaths = new[]
                    {
                        rawDllPath,
                        Path.Combine(Path.GetDirectoryName(rawDllPath) ?? "", Path.GetFileName(rawDllPath)),
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", Path.GetFileName(rawDllPath))
                    };

                    // The System32 entry is built from the file name alone, so it only matters for
                    // a Windows-style pythonXY.dll. When no candidate exists, the next command is
                    // tried.
                    foreach (var tryPath in candidatePaths)
                    {
                        if (File.Exists(tryPath))
                        {
                            Serilog.Log.Debug("Found Python {Version} DLL: {Dll}", version, tryPath);
                            return tryPath;
                        }
                    }

                    Serilog.Log.Debug("Python DLL path does not exist: {Path}", rawDllPath);
                }
                catch (Exception ex)
                {
                    Serilog.Log.Debug("Detection failed for {Cmd}: {Error}", pythonCmd, ex.Message);
                }
            }
            return null;
        }

        /// <summary>
        /// Runs one interpreter command with -c. It returns the trimmed standard output when the
        /// process exited with code 0 and printed something, and null in every other case,
        /// including a failed start.
        /// </summary>
        private static string RunPythonCommand(string pythonCmd, string code)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = pythonCmd,
                    Arguments = $"-c \"{code}\"",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });

                // Process.Start can return null when no new process was started, which also counts
                // as no answer.
                if (process == null) return null;

                // Standard output is read to its end before standard error, so both streams are
                // drained before the exit wait.
                var output = process.StandardOutput.ReadToEnd().Trim();
                var error = process.StandardError.ReadToEnd().Trim();
                // The wait comes after both streams reached their end, so the 5 second limit
                // covers only the time after the process closed its output.
                process.WaitForExit(5000); // 5 second timeout

                // Output printed alongside a non-zero exit code is discarded.
                if (process.ExitCode == 0 && !string.IsNullOrEmpty(output))
                {
                    return output;
                }

                if (!string.IsNullOrEmpty(error))
                {
                    Serilog.Log.Debug("Python command stderr: {Error}", error);
                }

                return null;
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug("Failed to run Python command: {Error}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Accepts a library if it loads and exports both Py_Initialize and Py_Finalize. The handle
        /// is released right after the lookup, so this is only a probe; the real load happens later
        /// in Python.NET.
        /// </summary>
        private static bool ValidatePythonDll(string dllPath)
        {
            try
            {
                if (!File.Exists(dllPath))
                {
                    Serilog.Log.Debug("Python library does not exist: {Dll}", dllPath);
                    return false;
                }

                IntPtr handle, initProc, finalProc;

                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    handle = LoadLibrary(dllPath);
                    if (handle == IntPtr.Zero)
                    {
                        Serilog.Log.Debug("Cannot load Python DLL: {Dll}", dllPath);
                        return false;
                    }

                    initProc = GetProcAddress(handle, "Py_Initialize");
                    finalProc = GetProcAddress(handle, "Py_Finalize");
                    // Released before the symbol checks. The addresses are only compared with zero
                    // and are never called.
                    FreeLibrary(handle);
                }
                else
                {
                    handle = dlopen(dllPath, RTLD_NOW);
                    if (handle == IntPtr.Zero)
                    {
                        Serilog.Log.Debug("Cannot load Python shared library: {Dll}", dllPath);
                        return false;
                    }

                    initProc = dlsym(handle, "Py_Initialize");
                    finalProc = dlsym(handle, "Py_Finalize");
                    dlclose(handle);
                }

                if (initProc == IntPtr.Zero || finalProc == IntPtr.Zero)
                {
                    Serilog.Log.Debug("Python library missing essential symbols: {Dll}", dllPath);
                    return false;
                }

                Serilog.Log.Debug("Python library validation passed: {Dll}", dllPath);
                return true;
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "Python library validation failed: {Dll}", dllPath);
                return false;
            }
        }

        /// <summary>
        /// Last resort. It checks fixed install folders for Python 3.9 to 3.12 in the listed order,
        /// then every python*.dll directly inside each PATH entry. The first library that passes
        /// ValidatePythonDll is configured and wins.
        /// </summary>
        private static bool TryFallbackDllDetection()
        {
            Serilog.Log.Debug("Searching for Python installations...");

            try
            {
                var commonPaths = new[]
                {
                    @"C:\Python39\python39.dll",
                    @"C:\Python310\python310.dll", 
                    @"C:\Python311\python311.dll",
                    @"C:\Python312\python312.dll",
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python39\python39.dll"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python310\python310.dll"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python311\python311.dll"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python312\python312.dll"),
                };

                foreach (var path in commonPaths)
                {
                    if (ValidatePythonDll(path))
                    {
                        Environment.SetEnvironmentVariable("PYTHONNET_PYDLL", path);
                        ConfigurePythonEnv(path);
                        Serilog.Log.Debug("Found compatible Python DLL: {Dll}", path);
                        return true;
                    }
                }

                // PATH is split on ';', the Windows separator, and empty entries are dropped.
                var pathDirs = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries);

                foreach (var pathDir in pathDirs)
                {
                    // A folder that cannot be listed, such as one that does not exist, is skipped
                    // by the empty catch.
                    try
                    {
                        var dllPaths = Directory.GetFiles(pathDir, "python*.dll", SearchOption.TopDirectoryOnly);
                        foreach (var dllPath in dllPaths)
                        {
                            if (ValidatePythonDll(dllPath))
                            {
                                Environment.SetEnvironmentVariable("PYTHONNET_PYDLL", dllPath);
                                ConfigurePythonEnv(dllPath);
                                Serilog.Log.Debug("Found Python DLL in PATH: {Dll}", dllPath);
                                return true;
                            }
                        }
                    }
                    catch { }
                }

                Serilog.Log.Debug("No compatible Python installation found");
                return false;
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug("Python search failed: {Error}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs func on the Python thread and returns its result to the calling thread. The
        /// delegate is queued and the caller blocks on a TaskCompletionSource. An exception from
        /// func is rethrown here without its AggregateException wrapper. Must not be called from a
        /// delegate already running on the Python thread, because the single consumer would wait on
        /// itself until the timeout.
        /// </summary>
        private static T Dispatch<T>(Func<T> func)
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("Python runtime is not initialized.");
            }

            var tcs = new TaskCompletionSource<T>();
            // BlockingCollection.Add throws InvalidOperationException once the queue was marked
            // complete.
            _taskQueue.Add(() =>
            {
                try
                {
                    var result = func();
                    tcs.TrySetResult(result);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });

            // On timeout the delegate stays queued and may still run later; its result is then
            // dropped.
            if (!tcs.Task.Wait(TimeSpan.FromSeconds(30)))
            {
                throw new TimeoutException("Python operation timed out after 30 seconds.");
            }

            try
            {
                // Result wraps a failure in AggregateException. The catch below rethrows the inner
                // exception, so callers see the Python or .NET error itself.
                return tcs.Task.Result;
            }
            catch (AggregateException ae)
            {
                // Rethrowing the inner exception with throw resets its stack trace to this point.
                throw ae.InnerException ?? ae;
            }
        }

        /// <summary>
        /// Same queue-and-wait path as Dispatch&lt;T&gt;, for delegates without a result. The
        /// completion value is a placeholder object.
        /// </summary>
        private static void Dispatch(Action action)
        {
            if (!_isInitialized)
            {
                throw new InvalidOperationException("Python runtime is not initialized.");
            }

            var tcs = new TaskCompletionSource<object>();
            _taskQueue.Add(() =>
            {
                try
                {
                    action();
                    tcs.TrySetResult(new object());
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });

            if (!tcs.Task.Wait(TimeSpan.FromSeconds(30)))
            {
                throw new TimeoutException("Python operation timed out after 30 seconds.");
            }

            try
            {
                tcs.Task.GetAwaiter().GetResult();
            }
            catch (AggregateException ae)
            {
                throw ae.InnerException ?? ae;
            }
        }

        /// <summary>
        /// Runs arbitrary code in the interpreter's __main__ module and returns what it printed.
        /// Standard output is redirected into a StringIO for the run and restored in a finally
        /// block even when the code raises. The captured text is then read back from __main__.
        /// </summary>
        public static string ExecuteCode(string code)
        {
            if (!_isInitialized) throw new System.InvalidOperationException("Python not available.");
            if (string.IsNullOrWhiteSpace(code))
            {
                throw new ArgumentException("Code cannot be empty.");
            }

            // Wrap code to capture stdout
            string wrappedCode = "import io as _io, sys as _sys\n" +
                                 "_agent_buf = _io.StringIO()\n" +
                                 "_agent_old_stdout = _sys.stdout\n" +
                                 "_sys.stdout = _agent_buf\n" +
                                 "try:\n" +
                                 IndentCode(code) + "\n" +
                                 "finally:\n" +
                                 "    _sys.stdout = _agent_old_stdout\n" +
                                 "_agent_output = _agent_buf.getvalue()\n";

            // Example: code "print(1)" becomes a try block holding "    print(1)" between the
            // stdout swap and its restore, after which _agent_output holds "1" followed by a
            // newline.
            return Dispatch<string>(() =>
            {
                // Execute the wrapped code - it will populate _agent_output
                global::Python.Runtime.PythonEngine.RunSimpleString(wrappedCode);

                // Read back the captured output from the __main__ module namespace
                using (dynamic main = global::Python.Runtime.Py.Import("__main__"))
                {
                    // The helper variables live in __main__ alongside the user's own names. They
                    // are deleted again after the output is read.
                    string output = main.GetAttr("_agent_output").As<string>();

                    // Clean up the temporary variables from the Python heap
                    global::Python.Runtime.PythonEngine.RunSimpleString("del _agent_buf, _agent_old_stdout, _agent_output");
                    return output;
                }
            });
        }

        /// <summary>
        /// Prefixes every line, blank ones included, with four spaces so the code forms the body of
        /// the try block. Lines are split on the newline character only, so any carriage return
        /// stays at the end of its line.
        /// </summary>
        private static string IndentCode(string code)
        {
            // Indent all lines by 4 spaces to fit inside 'try:' block
            string[] lines = code.Split('\n');
            return string.Join("\n", lines.Select(l => "    " + l));
        }

        /// <summary>
        /// Imports a module by script name on the Python thread and calls one of its attributes
        /// with the converted arguments. The result is returned as a .NET object.
        /// </summary>
        public static object CallFunction(string script, string func, params object[] args)
        {
            if (!_isInitialized) throw new System.InvalidOperationException("Python not available.");

            // Both names are required; a missing one fails before anything is queued.
            if (string.IsNullOrEmpty(script) || string.IsNullOrEmpty(func))
            {
                throw new ArgumentException("Invalid function call.");
            }

            Stopwatch sw = Stopwatch.StartNew();

            // Check if args was accidentally passed as a single null
            if (args != null && args.Length == 1 && args[0] == null)
            {
                // Example: CallFunction(s, f, (object)null) arrives as a one-element array holding
                // null and is treated as a call with no arguments. A null array also gives no
                // arguments below.
                args = Array.Empty<object>();
            }

            try
            {
                Serilog.Log.Debug("Calling Python function: {Script}.{Function}", script, func);

                var result = Dispatch<object>(() =>
                {
                    Serilog.Log.Debug("Attempting to import Python module: {Script}", script);
                    // Py.Import returns the module already in sys.modules when AddPython or an
                    // earlier call loaded it. Otherwise it imports the module from the scripts
                    // folder, provided that folder is on sys.path.
                    dynamic module = global::Python.Runtime.Py.Import(script);
                    Serilog.Log.Debug("Successfully imported module: {Script}", script);

                    // GetAttr raises a Python error for an unknown function name, and that error
                    // reaches the caller through Dispatch.
                    var pyFunc = module.GetAttr(func);
                    Serilog.Log.Debug("Got function: {Function} from module: {Script}", func, script);

                    // Convert arguments to PyObject instances for invocation
                    global::Python.Runtime.PyObject[] pyArgs = args?.Select(a => global::Python.Runtime.ConverterExtension.ToPython(a)).ToArray()
                        ?? System.Array.Empty<global::Python.Runtime.PyObject>();

                    // Each argument goes through Python.NET's ToPython conversion, and the call
                    // result is converted back with As<object>.
                    dynamic res = pyFunc.Invoke(pyArgs);

                    // Ensure clean return even if the Python function returned None
                    using (res)
                    {
                        // The using scope disposes the Python result reference after conversion.
                        return res?.As<object>();
                    }
                });

                sw.Stop();
                // A null result is replaced by a new plain object, so this method never returns
                // null.
                return result ?? new object();
            }
            catch (Exception ex)
            {
                sw.Stop();
                Serilog.Log.Error(ex, "Python function call failed: {Script}.{Function}", script, func);
                // Failures are logged with the script and function name, then rethrown unchanged
                // to the caller.
                throw;
            }
        }

        /// <summary>
        /// Forgets a script. It raises OnFunctionRemoved for each recorded function, drops both
        /// dictionary entries and pops the module from sys.modules, so a later import reads the
        /// file afresh. Returns false for a null, empty or unknown name. The .py file and the store
        /// file are left to RemovePython.
        /// </summary>
        public static bool RemoveScript(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;

            lock (_lock)
            {
                if (_pythonScripts.ContainsKey(name))
                {
                    // Fire OnFunctionRemoved for each function
                    if (_scriptFunctions.TryGetValue(name, out List<string> functions))
                    {
                        foreach (var func in functions)
                        {
                            OnFunctionRemoved?.Invoke(name, func);
                        }
                        _scriptFunctions.Remove(name);
                    }

                    _pythonScripts.Remove(name);

                    // Remove from Python runtime state if initialized
                    if (_isInitialized)
                    {
                        Dispatch(() =>
                        {
                            // This Dispatch runs while _lock is held, so other add or remove calls
                            // wait for it, up to the 30 second limit.
                            global::Python.Runtime.PythonEngine.RunSimpleString($"import sys; sys.modules.pop('{name}', None)");
                            Serilog.Log.Debug("Removed Python script from sys.modules: {ScriptName}", name);
                        });
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns sys.version from the running interpreter, or "Not Available" when the runtime is
        /// off or the query fails.
        /// </summary>
        public static string GetPythonVersion()
        {
            if (!_isInitialized) return "Not Available";
            try
            {
                return Dispatch<dynamic>(() =>
                {
                    using (dynamic sys = global::Python.Runtime.Py.Import("sys"))
                    {
                        return sys.version.ToString();
                    }
                }) ?? "Not Available";
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to get Python version");
                return "Not Available";
            }
        }

        public static IEnumerable<string> GetRegisteredScripts()
        {
            // Returns the live key collection of the script dictionary, read without taking _lock.
            return _pythonScripts.Keys;
        }

        public static List<string> GetScriptFunctions(string name)
        {
            // Returns an empty list when the runtime is off or the name is unknown; otherwise it
            // returns the stored list itself.
            if (!_isInitialized || !_scriptFunctions.ContainsKey(name))
                return new List<string>();
            return _scriptFunctions[name];
        }

        public static string GetScriptCode(string name)
        {
            if (!_isInitialized || !_pythonScripts.ContainsKey(name))
                return null;
            return _pythonScripts[name];
        }

        /// <summary>
        /// Adds or replaces a script from its full source. It requires a '# Script Name:' comment
        /// in the first 10 lines and charges the artifact budget for new names. It stores the code
        /// and def names under _lock, writes &lt;name&gt;.py and the store file, and reports
        /// missing packages as warnings. It then imports or reloads the module. On success Message
        /// is the script name; a failed import undoes the dictionary entries.
        /// </summary>
        public static CommandResult AddPython(string argument)
        {
            var result = new CommandResult();

            try
            {
                // Scripts cannot be added while the runtime is off, and nothing is stored or
                // charged in that case.
                if (!_isInitialized)
                {
                    return new CommandResult { Success = false, Message = "Python runtime not available" };
                }

                // A null argument throws here and ends in the outer catch as a failed result.
                var code = argument.Trim();

                if (string.IsNullOrWhiteSpace(code))
                {
                    return new CommandResult { Success = false, Message = "Invalid format. Python code is empty." };
                }

                // Extract script name from Python code comment (required)
                var scriptName = ExtractScriptNameFromComment(code);
                // Without a name comment the script is refused, because the name is the module
                // name, the file name and the dictionary key.
                if (string.IsNullOrEmpty(scriptName))
                {
                    return new CommandResult { 
                        Success = false, 
                        Message = "Script name comment not found. Please add '# Script Name: <scriptName>'." 
                    };
                }

                // Validate scriptName is a valid Python identifier
                if (!Regex.IsMatch(scriptName, @"^[A-Za-z_][A-Za-z0-9_]*$"))
                {
                    // The name becomes both a .py file name and a module name, so it must be a
                    // Python identifier.
                    return new CommandResult { Success = false, Message = "Invalid script name. Use valid Python module identifier." };
                }

                // License artifact enforcement: 2 artifacts per new Python script
                if (!_pythonScripts.ContainsKey(scriptName))
                {
                    // Only new names are charged; replacing an existing script is free. Example
                    // with a limit of 10: with 8 in use, 8 + 2 = 10 is allowed; with 9 in use, 11
                    // is refused.
                    int currentCount = LicenseManager.GetCurrentArtifactCount();
                    int limit = TierLimits.ArtifactLimit;

                    if (currentCount + 2 > limit)
                    {
                        return new CommandResult
                        {
                            Success = false,
                            Message = $"Artifact budget exceeded. Python scripts cost 2 artifacts each. " +
                                      $"Current: {currentCount}/{limit}. " +
                                      $"Please contact Calrorel: <a href=\"https://calrorel.org/contact\">Calrorel</a>"
                        };
                    }
                }

                lock (_lock)
                {
                    // Replacing a script first pops its module from sys.modules, so the import
                    // below loads the new file instead of returning the cached module.
                    if (_pythonScripts.ContainsKey(scriptName))
                    {
                        Serilog.Log.Information("Replacing existing Python script: {ScriptName}", scriptName);
                        // Remove from Python runtime state if initialized
                        if (_isInitialized)
                        {
                            try
                            {
                                // A failure here is only logged, and the old entries are still
                                // replaced.
                                Dispatch(() => global::Python.Runtime.PythonEngine.RunSimpleString($"import sys; sys.modules.pop('{scriptName}', None)"));
                            }
                            catch (Exception ex)
                            {
                                Serilog.Log.Warning(ex, "Failed to remove existing script {ScriptName} from Python runtime", scriptName);
                            }
                        }
                        // The old function list is dropped without raising OnFunctionRemoved, so
                        // defs missing from the new version are simply no longer listed.
                        _pythonScripts.Remove(scriptName);
                        _scriptFunctions.Remove(scriptName);
                    }

                    // Store the Python script
                    _pythonScripts[scriptName] = code;

                    // Extract and store function names
                    var functions = ExtractFunctionNames(code);
                    _scriptFunctions[scriptName] = functions;

                    // Persistence: write to directory and txt file
                    EnsureScriptsDirectory();
                    var scriptFilePath = Path.Combine(_scriptsDirectory, $"{scriptName}.py");
                    // The file is written before the import below, because that import reads it
                    // from the scripts folder on sys.path.
                    File.WriteAllText(scriptFilePath, code);
                    // The store file is rewritten with every script, this one included, while
                    // _lock is still held.
                    SavePythonScriptsToFile();
                }

                if (_isInitialized)
                {
                    Serilog.Log.Debug("Validating package dependencies for script '{ScriptName}'...", scriptName);
                    // Imports each non-built-in package named in the code. Missing ones become
                    // warnings and do not stop the script from loading.
                    var dependencyCheck = ValidatePackageDependencies(code, scriptName);
                    
                    // Only the warnings of the dependency check are used here.
                    if (dependencyCheck.Warnings?.Count > 0)
                    {
                        // Add warnings to result but don't fail the command
                        result.Warnings.AddRange(dependencyCheck.Warnings);
                        Serilog.Log.Information("Script '{ScriptName}' loaded with missing optional dependencies: {Dependencies}", 
                            scriptName, string.Join(", ", dependencyCheck.Warnings));
                    }
                    else
                    {
                        Serilog.Log.Debug("All dependencies validated for script '{ScriptName}'. Proceeding with import...", scriptName);
                    }
                }

                if (_isInitialized)
                {
                    try
                    {
                        Serilog.Log.Debug("Validating and defining functions for script '{ScriptName}' by loading it as a Python module...", scriptName);
                        // Runs on the Python thread. The scripts folder is put on sys.path first,
                        // then the module is imported and reloaded, so its top-level code, every
                        // def included, runs against the file just written.
                        Dispatch(() =>
                        {
                            EnsureSysPathIncludesScriptsDirectory();
                            dynamic importlib = global::Python.Runtime.Py.Import("importlib");
                            try
                            {
                                dynamic mod = global::Python.Runtime.Py.Import(scriptName);
                                // For a module not yet in sys.modules, Py.Import runs its
                                // top-level code and reload runs it a second time.
                                importlib.reload(mod);
                                Serilog.Log.Debug("Module '{ScriptName}' reloaded. Top-level code executed for function definition.", scriptName);
                            }
                            catch (global::Python.Runtime.PythonException pyEx) when (pyEx.Message.Contains("ModuleNotFoundError"))
                            {
                                global::Python.Runtime.Py.Import(scriptName);
                                Serilog.Log.Debug("New module '{ScriptName}' imported. Top-level code executed for function definition.", scriptName);
                            }
                        });
                        Serilog.Log.Debug("Script '{ScriptName}' is valid and its functions are ready to be called.", scriptName);
                    }
                    catch (Exception ex)
                    {
                        // Undoes the registration, so the dictionaries and the store hold only
                        // scripts whose import succeeded.
                        lock (_lock)
                        {
                            _pythonScripts.Remove(scriptName);
                            _scriptFunctions.Remove(scriptName);
                            // Saving again removes the failed script from the store file written
                            // above.
                            SavePythonScriptsToFile();
                        }
                        result.Success = false;
                        // The Python error text is returned to the caller, with the full exception
                        // in Errors.
                        result.Message = "Python import failed: " + ex.Message;
                        result.Errors.Add(ex.ToString());
                        Serilog.Log.Error(ex, "Python import failed for script: {ScriptName}", scriptName);
                        return result;
                    }
                }

                // Notify about new functions
                foreach (var func in _scriptFunctions[scriptName])
                {
                    // Raised outside _lock after the import succeeded, once per def name, with the
                    // full source.
                    OnFunctionRegistered?.Invoke(scriptName, func, _pythonScripts[scriptName]);
                }

                result.Success = true;
                // On success Message carries the bare script name rather than a sentence.
                result.Message = scriptName;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.ToString());
                Serilog.Log.Error(ex, "Exception in AddPython for argument: {Argument}", argument);
            }

            return result;
        }

        /// <summary>
        /// Removes a script by name, deletes its .py file and rewrites the store. The result fails
        /// only when the name was not registered or an exception occurred.
        /// </summary>
        public static CommandResult RemovePython(string argument)
        {
            var result = new CommandResult();

            try
            {
                // argument here is just the script name
                var name = (argument ?? string.Empty).Trim();

                // Only leading and trailing blanks are removed, so the name is matched exactly as
                // given.
                if (string.IsNullOrWhiteSpace(name))
                {
                    return new CommandResult { Success = false, Message = "Invalid format. Expected: <scriptName>" };
                }

                bool removed = false;
                // RemoveScript takes _lock again inside this block. Monitor locks are re-entrant,
                // so the same thread passes through.
                lock (_lock)
                {
                    // Use existing RemoveScript method
                    removed = RemoveScript(name);

                    // Delete persisted file, if any (script names are always Python module identifiers)
                    EnsureScriptsDirectory();
                    // The file is deleted only for identifier names, which keeps the path inside
                    // the scripts folder; a name such as ..\x is never turned into a path.
                    if (Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_]*$"))
                    {
                        TryDeleteFileSafe(Path.Combine(_scriptsDirectory, $"{name}.py"));
                    }
                    // The store is rewritten even when nothing was removed.
                    SavePythonScriptsToFile();
                }

                if (removed)
                {
                    result.Success = true;
                    result.Message = $"{name}";
                }
                else
                {
                    result.Success = false;
                    result.Message = $"Script '{name}' was not found";
                }

                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.ToString());
                Serilog.Log.Error(ex, "Exception in RemovePython for argument: {Argument}", argument);
                return result;
            }
        }

        /// <summary>
        /// Runs pip install for one package specification in a child process, preferring the
        /// embedded interpreter over python on PATH, and reports pip's output.
        /// </summary>
        public static CommandResult InstallPythonPackageCommand(string argument)
        {
            var result = new CommandResult();

            try
            {
                var packageSpec = (argument ?? string.Empty).Trim();

                if (string.IsNullOrWhiteSpace(packageSpec))
                {
                    result.Success = false;
                    result.Message = "Invalid format. Expected: <packageName>[==version]";
                    return result;
                }

                // Use embedded Python runtime if available
                var pythonPath = PythonEmbeddedRuntime.GetPythonExecutablePath();
                // Falls back to python on PATH when the embedded runtime reports no executable, or
                // a path that does not exist.
                if (string.IsNullOrWhiteSpace(pythonPath) || !File.Exists(pythonPath))
                {
                    pythonPath = "python"; // Fallback to system python
                }

                // ArgumentList passes the specification as a single argument with no shell
                // involved; for example, requests==2.0 stays one token.
                var psi = new ProcessStartInfo
                {
                    FileName = pythonPath,
                    ArgumentList = { "-m", "pip", "install", packageSpec },
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var proc = Process.Start(psi);
                if (proc == null)
                {
                    result.Success = false;
                    result.Message = "Failed to start pip process";
                    return result;
                }

                var stdout = proc.StandardOutput.ReadToEnd();
                var stderr = proc.StandardError.ReadToEnd();
                // Both streams are read to their end first, so the 60 second wait covers only the
                // time after pip closed its output.
                proc.WaitForExit(60000);

                var success = proc.ExitCode == 0;
                result.Success = success;
                // On success Message is the specification itself. On failure it is stderr, or
                // stdout when stderr is blank.
                result.Message = success ? packageSpec : (string.IsNullOrWhiteSpace(stderr) ? stdout : stderr);
                if (!success)
                {
                    result.Errors.Add(stderr);
                }

                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.ToString());
                return result;
            }
        }

        /// <summary>
        /// Lists installed packages with pip list --format=freeze, which puts one name==version per
        /// line in Message.
        /// </summary>
        public static CommandResult GetInstalledPythonPackages(string argument)
        {
            var result = new CommandResult();

            try
            {
                // Use embedded Python runtime if available
                var pythonPath = PythonEmbeddedRuntime.GetPythonExecutablePath();
                if (string.IsNullOrWhiteSpace(pythonPath) || !File.Exists(pythonPath))
                {
                    pythonPath = "python"; // Fallback to system python
                }

                var psi = new ProcessStartInfo
                {
                    FileName = pythonPath,
                    Arguments = "-m pip list --format=freeze",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var proc = Process.Start(psi);
                if (proc == null)
                {
                    result.Success = false;
                    result.Message = "Failed to start pip process";
                    return result;
                }

                var stdout = proc.StandardOutput.ReadToEnd();
                var stderr = proc.StandardError.ReadToEnd();
                proc.WaitForExit(30000);

                var success = proc.ExitCode == 0;
                result.Success = success;
                // Output is trimmed only on success; a failure returns stderr, or stdout when
                // stderr is blank.
                result.Message = success ? stdout.Trim() : (string.IsNullOrWhiteSpace(stderr) ? stdout : stderr);
                if (!success)
                {
                    result.Errors.Add(stderr);
                }

                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = ex.Message;
                result.Errors.Add(ex.ToString());
                return result;
            }
        }

        /// <summary>
        /// Collects the root package name of each import or from statement, one line at a time.
        /// Example: "import os.path" gives os, and "from a.b import c" gives a. Only the first
        /// module of "import x, y" is taken, and relative imports that start with a dot do not
        /// match. Lines are trimmed first, so indented imports count too.
        /// </summary>
        private static List<string> ExtractImportStatements(string code)
        {
            var imports = new List<string>();
            
            try
            {
                // Both Windows and Unix line endings are split.
                var lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                
                foreach (var line in lines)
                {
                    var trimmedLine = line.Trim();
                    if (string.IsNullOrWhiteSpace(trimmedLine) || trimmedLine.StartsWith("#"))
                        continue;

                    // Match "import package" or "import package.module"
                    var importMatch = Regex.Match(trimmedLine, @"^import\s+([a-zA-Z_][a-zA-Z0-9_]*(?:\.[a-zA-Z_][a-zA-Z0-9_]*)*)");
                    if (importMatch.Success)
                    {
                        var packageName = importMatch.Groups[1].Value.Split('.')[0]; // Get root package name
                        if (!imports.Contains(packageName))
                            imports.Add(packageName);
                        continue;
                    }

                    // Match "from package import ..." or "from package.module import ..."
                    var fromMatch = Regex.Match(trimmedLine, @"^from\s+([a-zA-Z_][a-zA-Z0-9_]*(?:\.[a-zA-Z_][a-zA-Z0-9_]*)*)");
                    if (fromMatch.Success)
                    {
                        var packageName = fromMatch.Groups[1].Value.Split('.')[0]; // Get root package name
                        if (!imports.Contains(packageName))
                            imports.Add(packageName);
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to extract import statements from Python code");
            }

            return imports.Distinct().ToList();
        }

        /// <summary>
        /// Checks that each imported package can be imported in the running interpreter. Standard
        /// library names from the list below are skipped; every other import failure adds the pip
        /// package name to the warnings. Success stays true even when packages are missing. It is
        /// false only when the check itself throws, such as on a Dispatch timeout.
        /// </summary>
        private static CommandResult ValidatePackageDependencies(string scriptCode, string scriptName)
        {
            try
            {
                var imports = ExtractImportStatements(scriptCode);
                
                // A script without imports passes at once, without queuing anything.
                if (imports.Count == 0)
                {
                    Serilog.Log.Debug("No imports found in script '{ScriptName}'", scriptName);
                    return new CommandResult { Success = true, Message = "No dependencies to check" };
                }

                Serilog.Log.Debug("Found {ImportCount} imports in script '{ScriptName}': {Imports}", 
                    imports.Count, scriptName, string.Join(", ", imports));

                // Names treated as standard library and never imported for the check. A standard
                // module missing from this list is simply imported and found.
                var builtinModules = new HashSet<string> 
                { 
                    "os", "sys", "json", "datetime", "time", "re", "math", "random",
                    "collections", "itertools", "functools", "operator", "string", "io",
                    "pathlib", "urllib", "http", "email", "html", "xml", "csv", "configparser",
                    "logging", "unittest", "typing", "asyncio", "threading", "multiprocessing",
                    "subprocess", "socket", "ssl", "hashlib", "hmac", "secrets", "uuid",
                    "pickle", "copy", "weakref", "gc", "inspect", "importlib", "pkgutil",
                    "modulefinder", "runpy", "ast", "dis", "code", "codeop", "compileall",
                    "keyword", "token", "tokenize", "traceback", "linecache", "pdb", "profile",
                    "pstats", "timeit", "trace", "cProfile"
                };

                // Maps import names to pip package names for the install hint. Example: a missing
                // import cv2 is reported as opencv-python. An import without an entry is reported
                // under its own name.
                var packageMappings = new Dictionary<string, string>
                {
                    { "serial", "pyserial" },
                    { "cv2", "opencv-python" },
                    { "PIL", "Pillow" },
                    { "sklearn", "scikit-learn" },
                    { "yaml", "PyYAML" },
                    { "bs4", "beautifulsoup4" },
                    { "jwt", "PyJWT" },
                    { "dateutil", "python-dateutil" },
                    { "psutil", "psutil" },
                    { "paramiko", "paramiko" },
                    { "pycrypto", "pycryptodome" },
                    { "Crypto", "pycryptodome" },
                    { "lxml", "lxml" },
                    { "matplotlib", "matplotlib" },
                    { "numpy", "numpy" },
                    { "pandas", "pandas" },
                    { "scipy", "scipy" },
                    { "flask", "Flask" },
                    { "django", "Django" },
                    { "sqlalchemy", "SQLAlchemy" },
                    { "pymongo", "pymongo" },
                    { "redis", "redis" },
                    { "celery", "celery" },
                    { "jinja2", "Jinja2" },
                    { "werkzeug", "Werkzeug" },
                    { "click", "click" },
                    { "babel", "Babel" },
                    { "pytz", "pytz" },
                    { "six", "six" },
                    { "urllib3", "urllib3" },
                    { "certifi", "certifi" },
                    { "chardet", "chardet" },
                    { "idna", "idna" }
                };

                // All imports run in one queued delegate, so the whole check shares the 30 second
                // Dispatch limit. Importing a package runs its top-level code in the shared
                // interpreter, and the package stays loaded afterwards.
                return Dispatch(() =>
                {
                    var missingOptionalPackages = new List<string>();
                    
                    foreach (var import in imports)
                    {
                        // Built-in names are skipped before any import is tried.
                        if (builtinModules.Contains(import))
                        {
                            Serilog.Log.Debug("Skipping built-in module: {ImportName}", import);
                            continue;
                        }

                        try
                        {
                            // The import result is disposed right away; only whether the import
                            // succeeded matters.
                            using (global::Python.Runtime.Py.Import(import))
                            {
                                Serilog.Log.Debug("Package '{ImportName}' is available", import);
                            }
                        }
                        catch (global::Python.Runtime.PythonException pyEx)
                        {
                            // A missing module and any other import failure are reported the same
                            // way; only the log level differs.
                            if (pyEx.Message.Contains("ModuleNotFoundError") || pyEx.Message.Contains("ImportError"))
                            {
                                var packageName = packageMappings.TryGetValue(import, out var mapped) ? mapped : import;
                                Serilog.Log.Debug("Missing package: import {ImportName} requires package {PackageName}", import, packageName);
                                missingOptionalPackages.Add(packageName);
                            }
                            else
                            {
                                Serilog.Log.Warning(pyEx, "Error importing package {ImportName}: {Error}", import, pyEx.Message);
                                var packageName = packageMappings.TryGetValue(import, out var mapped) ? mapped : import;
                                missingOptionalPackages.Add(packageName);
                            }
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Warning(ex, "Unexpected error checking package {ImportName}: {Error}", import, ex.Message);
                            var packageName = packageMappings.TryGetValue(import, out var mapped) ? mapped : import;
                            missingOptionalPackages.Add(packageName);
                        }
                    }

                    // Missing optional dependencies do not prevent script loading;
                    // they are reported as warnings instead
                    if (missingOptionalPackages.Count > 0)
                    {
                        var optionalList = string.Join(", ", missingOptionalPackages);
                        // Example: missing numpy and PyYAML give "-installPythonPackage numpy,
                        // -installPythonPackage PyYAML".
                        var installCommands = string.Join(", ", missingOptionalPackages.Select(pkg => $"-installPythonPackage {pkg}"));
                        
                        return new CommandResult
                        {
                            Success = true,
                            Message = $"Script loaded successfully. Optional packages missing: {optionalList}. Install them using: {installCommands}",
                            Warnings = missingOptionalPackages.Select(pkg => $"Package '{pkg}' not found - install with -installPythonPackage {pkg}").ToList()
                        };
                    }

                    return new CommandResult { Success = true, Message = "All dependencies are available" };
                });
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to validate package dependencies for script '{ScriptName}'", scriptName);
                return new CommandResult { Success = false, Message = $"Error validating dependencies: {ex.Message}", Errors = { ex.ToString() } };
            }
        }

        /// <summary>
        /// Sets _scriptsDirectory once to python_scripts beside the executing assembly, and creates
        /// the folder. It falls back to the current directory when the assembly location yields no
        /// folder.
        /// </summary>
        private static void EnsureScriptsDirectory()
        {
            // Once set, the folder is not checked again, so a folder deleted later is not
            // recreated here.
            if (!string.IsNullOrEmpty(_scriptsDirectory)) return;
            var baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Directory.GetCurrentDirectory();
            _scriptsDirectory = Path.Combine(baseDir, "python_scripts");
            Directory.CreateDirectory(_scriptsDirectory);
        }

        /// <summary>
        /// Must run on the Python thread with the GIL held; both callers invoke it inside Dispatch.
        /// It reads _scriptsDirectory, so EnsureScriptsDirectory must have run first.
        /// </summary>
        private static void EnsureSysPathIncludesScriptsDirectory()
        {
            // Only add path once per session to avoid duplicate sys.path entries
            if (_scriptsPathAddedToSysPath)
            {
                Serilog.Log.Debug("Scripts directory already added to sys.path, skipping");
                return;
            }

            try
            {
                // sys.path is the interpreter's live list, so append changes the search path for
                // every later import.
                dynamic sys = global::Python.Runtime.Py.Import("sys");
                var scriptsPath = _scriptsDirectory;
                bool exists = false;
                
                Serilog.Log.Debug("Checking if scripts directory is in sys.path: {ScriptsDirectory}", scriptsPath);
                
                foreach (dynamic p in sys.path)
                {
                    string pathStr = p.ToString();
                    // Entries are compared as exact strings, so the same folder written with a
                    // different case or separator is appended again.
                    if (pathStr == scriptsPath)
                    {
                        exists = true;
                        break;
                    }
                }
                
                if (!exists)
                {
                    // Appended at the end, so a module of the same name found earlier on sys.path
                    // takes precedence over a script.
                    sys.path.append(scriptsPath);
                    Serilog.Log.Information("Added scripts directory to sys.path: {ScriptsDirectory}", scriptsPath);
                }
                else
                {
                    Serilog.Log.Debug("Scripts directory already in sys.path: {ScriptsDirectory}", scriptsPath);
                }
                
                // The flag is set even when the path was already present, so later calls skip the
                // scan.
                _scriptsPathAddedToSysPath = true;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to add scripts path to sys.path: {ScriptsDirectory}", _scriptsDirectory);
                throw; // Re-throw to make the import failure more visible
            }
        }

        /// <summary>
        /// Finds def names by regex, one line at a time and at any indentation, so methods inside
        /// classes and nested functions are listed too. Example: "    def helper(x):" gives helper.
        /// Any matching line counts, including one inside a string literal.
        /// </summary>
        private static List<string> ExtractFunctionNames(string code)
        {
            var functions = new List<string>();
            try
            {
                var lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                foreach (var line in lines)
                {
                    // The name must be followed by an opening parenthesis, so the word def used
                    // elsewhere does not match.
                    var m = Regex.Match(line, @"^\s*def\s+([A-Za-z_][A-Za-z0-9_]*)\s*\(");
                    if (m.Success)
                    {
                        functions.Add(m.Groups[1].Value);
                    }
                }
            }
            catch { }
            // A name defined twice, for example in two classes, is listed once.
            return functions.Distinct().ToList();
        }

        private static void TryDeleteFileSafe(string path)
        {
            // Missing files are skipped, and delete errors are ignored.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        /// <summary>
        /// Returns the name from the first '# Script Name: &lt;name&gt;' comment within the first
        /// 10 lines, or null. Matching ignores case and spacing around the colon, and stops at the
        /// first non-identifier character. Example: "#script name:foo-bar" gives foo, and "# Script
        /// Name: 1abc" does not match.
        /// </summary>
        private static string ExtractScriptNameFromComment(string code)
        {
            try
            {
                var lines = code.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
                
                // Look for the comment pattern in the first 10 lines
                foreach (var line in lines.Take(10))
                {
                    var trimmedLine = line.Trim();
                    // Only whole-line comments are searched; a name comment that follows code on
                    // the same line is ignored.
                    if (trimmedLine.StartsWith("#"))
                    {
                        // Match patterns like "# Script Name: MyScript" or "#Script Name:MyScript"
                        var match = Regex.Match(trimmedLine, @"#\s*Script\s+Name\s*:\s*([A-Za-z_][A-Za-z0-9_]*)", RegexOptions.IgnoreCase);
                        if (match.Success)
                        {
                            var scriptName = match.Groups[1].Value.Trim();
                            Serilog.Log.Debug("Extracted script name from comment: {ScriptName}", scriptName);
                            return scriptName;
                        }
                    }
                }
                
                Serilog.Log.Warning("No '# Script Name: <name>' comment found in Python code");
                return null;
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Error extracting script name from comment");
                return null;
            }
        }

        private static void LoadPythonScriptsFromFile()
        {
            try
            {
                // The store path comes from StationRuntime.ConfigPathPythonScripts and is kept for
                // SavePythonScriptsToFile.
                _pythonScriptsFilePath = StationRuntime.ConfigPathPythonScripts;

                // Creating an empty file here means the next start finds it and logs that it is
                // empty.
                if (!File.Exists(_pythonScriptsFilePath))
                {
                    Serilog.Log.Information("Python scripts file does not exist, creating empty file");
                    File.WriteAllText(_pythonScriptsFilePath, "");
                    return;
                }

                var scriptsContent = File.ReadAllText(_pythonScriptsFilePath);
                // An empty or whitespace-only store loads no scripts and leaves the dictionaries
                // as they are.
                if (string.IsNullOrWhiteSpace(scriptsContent))
                {
                    Serilog.Log.Information("Python scripts file is empty");
                    return;
                }

                // Reset the flag since we're loading scripts fresh from file
                _scriptsPathAddedToSysPath = false;
                
                // Parse scripts separated by empty lines
                ParsePythonScriptsFromFile(scriptsContent);
                Serilog.Log.Information("Loaded {Count} Python scripts from file", _pythonScripts.Count);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to load Python scripts from file");
            }
        }

        /// <summary>
        /// The store format separates scripts with blank lines. A block without a name comment is
        /// the rest of the script before it, whose own code has a blank line; one before any script
        /// is skipped with a warning.
        /// </summary>
        private static void ParsePythonScriptsFromFile(string scriptsContent)
        {
            try
            {
                // Example: "# Script Name: a\ndef f():\n\n    pass\n\n# Script Name: b" splits
                // into three blocks. The middle block has no name comment, so it is appended to a,
                // and b starts a new script.
                var blocks = scriptsContent.Split(new[] { "\r\n\r\n", "\n\n" }, StringSplitOptions.RemoveEmptyEntries);
                var scripts = new List<string>();
                foreach (var block in blocks)
                {
                    // A continuation block with a name comment in its first 10 lines is taken as a
                    // new script instead. Rejoined blocks use Environment.NewLine, so on Windows
                    // the separator becomes a CRLF pair twice.
                    if (scripts.Count > 0 && string.IsNullOrEmpty(ExtractScriptNameFromComment(block)))
                        scripts[^1] += Environment.NewLine + Environment.NewLine + block;
                    else
                        scripts.Add(block);
                }
                foreach (var scriptBlock in scripts)
                {
                    if (string.IsNullOrWhiteSpace(scriptBlock.Trim())) continue;
                    var scriptName = ExtractScriptNameFromComment(scriptBlock);
                    // Only the first block can reach here without a name, since later unnamed
                    // blocks were merged into the block before them.
                    if (string.IsNullOrEmpty(scriptName))
                    {
                        Serilog.Log.Warning("Skipping Python script without valid name comment");
                        continue;
                    }
                    // A later block with the same name replaces an earlier one. The code is only
                    // stored and written out here, not imported.
                    _pythonScripts[scriptName] = scriptBlock.Trim();
                    var functions = ExtractFunctionNames(scriptBlock);
                    _scriptFunctions[scriptName] = functions;

                    // Persist scripts in directory for discovery
                    EnsureScriptsDirectory();
                    var filePath = Path.Combine(_scriptsDirectory, $"{scriptName}.py");
                    // The .py file is rewritten from the store on every start, so the store file
                    // decides the content of each script file.
                    File.WriteAllText(filePath, scriptBlock.Trim());

                    // Add scripts directory to Python's sys.path if Python is initialized
                    if (_isInitialized)
                    {
                        try
                        {
                            // Queued once per script, but after the first success the flag makes
                            // later calls return at once.
                            Dispatch(() => EnsureSysPathIncludesScriptsDirectory());
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Warning(ex, "Failed to add scripts directory to sys.path during loading");
                            // Continue loading scripts even if sys.path update fails
                        }
                    }

                    foreach (var func in functions)
                    {
                        OnFunctionRegistered?.Invoke(scriptName, func, scriptBlock);
                    }
                    Serilog.Log.Debug("Loaded Python script: {ScriptName} with {FunctionCount} functions", scriptName, functions.Count);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to parse Python scripts from file content");
            }
        }

        /// <summary>
        /// Overwrites the store file with every stored script, trimmed and separated by one blank
        /// line, in the dictionary's enumeration order. This is the layout
        /// ParsePythonScriptsFromFile reads back. Errors are logged, not thrown.
        /// </summary>
        private static void SavePythonScriptsToFile()
        {
            try
            {
                // The path is resolved here too, so saving works even when the store was never
                // loaded.
                if (string.IsNullOrEmpty(_pythonScriptsFilePath))
                {
                    _pythonScriptsFilePath = StationRuntime.ConfigPathPythonScripts;
                }
                var scriptBlocks = new List<string>();
                foreach (var script in _pythonScripts.Values)
                {
                    if (!string.IsNullOrWhiteSpace(script))
                        scriptBlocks.Add(script.Trim());
                }
                var content = string.Join(Environment.NewLine + Environment.NewLine, scriptBlocks);
                File.WriteAllText(_pythonScriptsFilePath, content);
                Serilog.Log.Debug("Saved {Count} Python scripts to file", _pythonScripts.Count);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to save Python scripts to file");
            }
        }

        /// <summary>
        /// Under _lock, it clears both dictionaries, empties the store file when its path is known,
        /// deletes each script's .py file and pops each module from sys.modules. No
        /// OnFunctionRemoved events are raised here.
        /// </summary>
        public static CommandResult RemoveAllPythonScripts()
        {
            var result = new CommandResult();
            try
            {
                lock (_lock)
                {
                    var scriptNames = _pythonScripts.Keys.ToList();
                    _pythonScripts.Clear();
                    _scriptFunctions.Clear();
                    // Without a known store path the file is left as it is. It is truncated only
                    // when this process has already loaded or saved it.
                    if (!string.IsNullOrEmpty(_pythonScriptsFilePath))
                    {
                        File.WriteAllText(_pythonScriptsFilePath, "");
                    }
                    
                    EnsureScriptsDirectory();
                    foreach (var scriptName in scriptNames)
                    {
                        TryDeleteFileSafe(Path.Combine(_scriptsDirectory, $"{scriptName}.py"));
                    }

                    // Clear all script code from Python runtime state
                    if (_isInitialized)
                    {
                        // All modules are popped in one queued delegate while _lock is still held.
                        Dispatch(() =>
                        {
                            foreach (var scriptName in scriptNames)
                            {
                                try
                                {
                                    // A failure for one module is logged, and the loop continues
                                    // with the next.
                                    global::Python.Runtime.PythonEngine.RunSimpleString($"import sys; sys.modules.pop('{scriptName}', None)");
                                }
                                catch (Exception ex)
                                {
                                    Serilog.Log.Warning(ex, "Failed to remove script {ScriptName} from Python runtime", scriptName);
                                }
                            }
                        });
                    }

                    result.Success = true;
                    result.Message = "All Python scripts removed successfully.";
                    Serilog.Log.Information("All Python scripts removed successfully");
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Failed to remove all Python scripts: {ex.Message}";
                result.Errors.Add(ex.ToString());
                Serilog.Log.Error(ex, "Failed to remove all Python scripts");
            }
            return result;
        }
    }
}
