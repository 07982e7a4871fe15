/*
 * Finds an application directory, unpacks a zipped Python runtime from the assembly's manifest
 * resources into its "python_runtime" subfolder, and points PYTHONHOME there. It also reports
 * where the Python executable and native library should be on the current OS. The path queries
 * recompute the folder on each call and do not depend on InitializeEmbeddedPython having run.
 * PythonEntityProvider keeps an in-memory registry of Python functions fed by PythonExecutor's
 * register and remove events, and re-serializes a snapshot after every change. The registry fills
 * only between Initialize and Shutdown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using Serilog;

namespace TalroTix.Python
{
    /// <summary>
    /// Manages embedded Python runtime for Calrorel - everything in one package
    /// </summary>
    public static class PythonEmbeddedRuntime
    {
        /// <summary>
        /// Set only by InitializeEmbeddedPython to appDir plus "python_runtime"; the path query
        /// methods below rebuild that folder themselves rather than reading this field.
        /// </summary>
        private static string _pythonHome;
        /// <summary>
        /// Set only after extraction and PYTHONHOME both succeed, so a failed attempt rethrows and
        /// leaves it false, letting a later call try again; once true, further calls return at
        /// once.
        /// </summary>
        private static bool _isInitialized;

        /// <summary>
        /// Initialize embedded Python runtime
        /// </summary>
        public static void InitializeEmbeddedPython()
        {
            if (_isInitialized)
                return;

            // Extraction runs before the directory check below. If the directory came back empty,
            // extraction only logs and returns, and the check then throws.
            try
            {
                // Extract embedded Python if needed
                ExtractEmbeddedPython();

                // Set up Python environment
                string appDir = GetApplicationDirectory();
                
                if (string.IsNullOrEmpty(appDir))
                {
                    Log.Error("Application directory is null or empty, cannot initialize embedded Python runtime");
                    throw new InvalidOperationException("Application directory is null or empty");
                }

                _pythonHome = Path.Combine(appDir, "python_runtime");
                // Environment.SetEnvironmentVariable changes this process's environment block, so
                // the value applies to this process and to child processes started after this
                // point.
                Environment.SetEnvironmentVariable("PYTHONHOME", _pythonHome);

                Log.Information("Embedded Python runtime initialized at: {PythonHome}", _pythonHome);
                _isInitialized = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to initialize embedded Python runtime");
                throw;
            }
        }

        /// <summary>
        /// Extract embedded Python runtime from assembly resources
        /// </summary>
        private static void ExtractEmbeddedPython()
        {
            string appDir = GetApplicationDirectory();
            
            if (string.IsNullOrEmpty(appDir))
            {
                Log.Warning("Application directory is null or empty, cannot extract embedded Python");
                return;
            }

            // Extraction is skipped whenever this folder exists, whatever it contains, so an
            // existing python_runtime is never overwritten or refreshed.
            string pythonDir = Path.Combine(appDir, "python_runtime");

            // Check if already extracted
            if (Directory.Exists(pythonDir))
            {
                Log.Debug("Python runtime already exists at: {PythonDir}", pythonDir);
                return;
            }

            // Check if we have embedded Python
            string resourceName = GetEmbeddedResourceName();
            // Without a matching resource nothing is extracted, and IsEmbeddedPythonAvailable will
            // report false unless the folder was placed there another way.
            if (string.IsNullOrEmpty(resourceName))
            {
                Log.Warning("No embedded Python runtime found. Please ensure Python is installed on the system.");
                return;
            }

            try
            {
                // Extract the bundled Python runtime archive
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    // When the stream cannot be opened, no folder is created, so the next call
                    // tries extraction again.
                    if (stream != null)
                    {
                        // The archive's entries are written beneath pythonDir keeping their
                        // relative paths; for example, an entry named "bin/python3" would land at
                        // python_runtime/bin/python3, the path GetPythonExecutablePath builds on
                        // non-Windows systems.
                        Directory.CreateDirectory(pythonDir);
                        using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                        {
                            archive.ExtractToDirectory(pythonDir);
                            Log.Debug("Embedded Python runtime extracted to: {PythonDir}", pythonDir);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to extract embedded Python runtime");
                // Rethrown so that InitializeEmbeddedPython's catch logs it again and propagates
                // it, leaving _isInitialized false.
                throw;
            }
        }

        /// <summary>
        /// Get the name of the embedded Python resource
        /// </summary>
        private static string GetEmbeddedResourceName()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var resourceNames = assembly.GetManifestResourceNames();
            
            // Find Python runtime resource
            foreach (var resourceName in resourceNames)
            {
                // Returns the first name, in the order GetManifestResourceNames reports, that
                // contains "python". Any name containing "python_runtime" also passes the second
                // test. string.Contains is ordinal and case-sensitive here, so "Python" in
                // capitals does not match. The chosen resource is opened as a zip archive.
                if (resourceName.Contains("python_runtime") || 
                    resourceName.Contains("python"))
                {
                    return resourceName;
                }
            }
            
            // Null means no match, which ExtractEmbeddedPython treats as nothing to extract.
            return null;
        }

        /// <summary>
        /// Get the application directory safely with multiple fallbacks
        /// </summary>
        private static string GetApplicationDirectory()
        {
            // Sources are tried in order: the base directory, the executing assembly's folder, the
            // current directory, and then the temp path. An exception at any step falls back to
            // the temp path and finally to ".".
            try
            {
                // Primary method: Use AppContext.BaseDirectory (most reliable)
                string baseDir = AppContext.BaseDirectory;
                if (!string.IsNullOrEmpty(baseDir))
                {
                    return baseDir;
                }

                // Fallback 1: Use Assembly.Location
                string assemblyLocation = Assembly.GetExecutingAssembly().Location;
                // Location can be an empty string, for example for an assembly loaded from bytes,
                // so it is checked before its directory is taken.
                if (!string.IsNullOrEmpty(assemblyLocation))
                {
                    string assemblyDir = Path.GetDirectoryName(assemblyLocation);
                    if (!string.IsNullOrEmpty(assemblyDir))
                    {
                        return assemblyDir;
                    }
                }

                // Fallback 2: Use Environment.CurrentDirectory
                Log.Warning("Both AppContext.BaseDirectory and Assembly.Location are null or empty, falling back to current directory");
                string currentDir = Directory.GetCurrentDirectory();
                if (!string.IsNullOrEmpty(currentDir))
                {
                    return currentDir;
                }

                // Fallback 3: Use temp directory as last resort
                Log.Error("All directory resolution methods failed, using temp directory");
                return Path.GetTempPath();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to get application directory, using temp directory as last resort");
                try
                {
                    return Path.GetTempPath();
                }
                catch
                {
                    // If even temp directory fails, this is a critical system error
                    Log.Fatal("Cannot determine any valid directory path");
                    // "." is relative and resolves against whatever the current directory is when
                    // the path is later used.
                    return "."; // Current directory as absolute last resort
                }
            }
        }

        /// <summary>
        /// Check if embedded Python is available
        /// </summary>
        public static bool IsEmbeddedPythonAvailable()
        {
            try
            {
                string appDir = GetApplicationDirectory();
                if (string.IsNullOrEmpty(appDir))
                {
                    Log.Warning("Application directory is null or empty, embedded Python runtime not available");
                    return false;
                }

                string pythonDir = Path.Combine(appDir, "python_runtime");
                
                // This looks only inside python_runtime under the application directory; a Python
                // installed elsewhere on the system does not count.
                if (!Directory.Exists(pythonDir))
                    return false;

                // Check for Python DLL or shared library
                string[] pythonFiles = new string[0];
                
                // The platform picks the library file pattern, and any platform that is neither
                // Windows nor macOS uses the Linux pattern. The search is recursive, so a match in
                // any subfolder counts.
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    pythonFiles = Directory.GetFiles(pythonDir, "python*.dll", SearchOption.AllDirectories);
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    pythonFiles = Directory.GetFiles(pythonDir, "libpython*.dylib", SearchOption.AllDirectories);
                }
                else // Linux
                {
                    pythonFiles = Directory.GetFiles(pythonDir, "libpython*.so*", SearchOption.AllDirectories);
                }

                // One matching library file is enough. The executable path is not checked.
                return pythonFiles.Length > 0;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to check if embedded Python is available");
                return false;
            }
        }

        /// <summary>
        /// Get the path to the embedded Python executable
        /// </summary>
        public static string GetPythonExecutablePath()
        {
            try
            {
                string appDir = GetApplicationDirectory();
                
                if (string.IsNullOrEmpty(appDir))
                {
                    Log.Warning("Application directory is null or empty, cannot get Python executable path");
                    return null;
                }

                string pythonDir = Path.Combine(appDir, "python_runtime");

                // The path is built without checking that the file exists, so the result can name
                // a file that is absent when nothing was extracted.
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    return Path.Combine(pythonDir, "python.exe");
                }
                else
                {
                    return Path.Combine(pythonDir, "bin", "python3");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to get Python executable path");
                return null;
            }
        }

        /// <summary>
        /// Get the path to the embedded Python library (DLL/.so/.dylib)
        /// </summary>
        public static string GetPythonDllPath()
        {
            try
            {
                string appDir = GetApplicationDirectory();
                
                if (string.IsNullOrEmpty(appDir))
                {
                    Log.Warning("Application directory is null or empty, cannot get Python DLL path");
                    return null;
                }

                string pythonDir = Path.Combine(appDir, "python_runtime");

                // Directory.GetFiles throws when pythonDir does not exist, and the catch below
                // then returns null. A missing folder therefore yields null, while an existing
                // folder with no match yields the fixed fallback name.
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    var dllFiles = Directory.GetFiles(pythonDir, "python*.dll", SearchOption.AllDirectories);
                    // With several matches, the first element is returned, and its order follows
                    // file system enumeration. The fallback names a 3.9 library whether or not
                    // that file exists.
                    return dllFiles.Length > 0 ? dllFiles[0] : Path.Combine(pythonDir, "python39.dll");
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    var dylibFiles = Directory.GetFiles(pythonDir, "libpython*.dylib", SearchOption.AllDirectories);
                    return dylibFiles.Length > 0 ? dylibFiles[0] : Path.Combine(pythonDir, "lib", "libpython3.9.dylib");
                }
                else // Linux
                {
                    // Like the availability check, this pattern has a trailing wildcard, so a
                    // folder with only versioned .so files yields one of those files here.
                    var soFiles = Directory.GetFiles(pythonDir, "libpython*.so*", SearchOption.AllDirectories);
                    return soFiles.Length > 0 ? soFiles[0] : Path.Combine(pythonDir, "lib", "libpython3.9.so");
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to get Python DLL path");
                return null;
            }
        }
    }

    /// <summary>
    /// Creates Python scripts as entities for management through Calrorel's entity system
    /// </summary>
    public static class PythonEntityProvider
    {
        /// <summary>
        /// Keyed by "scriptName.functionName" and holds the latest info for each id.
        /// </summary>
        private static readonly Dictionary<string, PythonFunctionInfo> _pythonFunctions = new();
        
        // The topic where Python functions are published as entities
        private const string PYTHON_FUNCTIONS_TOPIC = "$SYS/Calrorel/PythonFunctions";

        /// <summary>
        /// Initialize the Python entity provider
        /// </summary>
        public static void Initialize()
        {
            // Subscribe to Python function events
            PythonExecutor.OnFunctionRegistered += OnPythonFunctionRegistered;
            // Each Initialize call adds another handler pair, so calling it twice makes every
            // event handled twice. Shutdown removes one pair per call.
            PythonExecutor.OnFunctionRemoved += OnPythonFunctionRemoved;
            
            Log.Information("Python Entity Provider initialized");
        }

        /// <summary>
        /// Serialize the registered Python functions and log the count
        /// </summary>
        public static void PublishPythonFunctions()
        {
            try
            {
                // ToList takes a snapshot so that serialization runs over a fixed list, and Count
                // matches its length.
                var functions = _pythonFunctions.Values.ToList();
                var payload = System.Text.Json.JsonSerializer.Serialize(new { 
                    Timestamp = DateTime.UtcNow, 
                    Functions = functions,
                    Count = functions.Count
                });

                Log.Debug("Published {Count} Python functions to {Topic}", 
                    functions.Count, PYTHON_FUNCTIONS_TOPIC);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so the event handlers that call this keep
                // going.
                Log.Error(ex, "Failed to publish Python functions");
            }
        }

        /// <summary>
        /// Called when a Python function is registered
        /// </summary>
        private static void OnPythonFunctionRegistered(string scriptName, string functionName, string code)
        {
            try
            {
                // For example, script "sensors" and function "read" give the id "sensors.read".
                string functionId = $"{scriptName}.{functionName}";
                
                var functionInfo = new PythonFunctionInfo
                {
                    Id = functionId,
                    ScriptName = scriptName,
                    FunctionName = functionName,
                    Code = code,
                    RegisteredAt = DateTime.UtcNow,
                    Status = "active"
                };

                // Indexer assignment replaces an entry with the same id, so re-registering resets
                // Code and RegisteredAt instead of adding a duplicate.
                _pythonFunctions[functionId] = functionInfo;
                
                // Publish the updated list
                PublishPythonFunctions();
                
                Log.Debug("Python function registered: {FunctionId}", functionId);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to register Python function entity");
            }
        }

        /// <summary>
        /// Called when a Python function is removed
        /// </summary>
        private static void OnPythonFunctionRemoved(string scriptName, string functionName)
        {
            try
            {
                string functionId = $"{scriptName}.{functionName}";
                
                // Publishes only when an entry was actually removed; an unknown pair is ignored
                // without logging.
                if (_pythonFunctions.Remove(functionId))
                {
                    // Publish the updated list
                    PublishPythonFunctions();
                    
                    Log.Debug("Python function removed: {FunctionId}", functionId);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to remove Python function entity");
            }
        }

        /// <summary>
        /// Get all registered Python functions
        /// </summary>
        public static List<PythonFunctionInfo> GetPythonFunctions()
        {
            // Returns a new list on each call, so changes to that list do not affect the registry,
            // but the PythonFunctionInfo objects in it are the registry's own.
            return _pythonFunctions.Values.ToList();
        }

        /// <summary>
        /// Get a specific Python function by ID
        /// </summary>
        public static PythonFunctionInfo GetPythonFunction(string functionId)
        {
            // A null functionId makes TryGetValue throw ArgumentNullException; an unknown id
            // returns null.
            return _pythonFunctions.TryGetValue(functionId, out var function) ? function : null;
        }

        /// <summary>
        /// Remove a Python function
        /// </summary>
        public static void RemovePythonFunction(string functionId)
        {
            // This does not touch the dictionary. It passes the function's script name, not its
            // id, to PythonExecutor, and the entry leaves the registry only when
            // OnPythonFunctionRemoved receives the matching event. An unknown id does nothing.
            if (_pythonFunctions.TryGetValue(functionId, out var function))
            {
                PythonExecutor.RemoveScript(function.ScriptName);
            }
        }

        /// <summary>
        /// Shutdown the Python entity provider
        /// </summary>
        public static void Shutdown()
        {
            PythonExecutor.OnFunctionRegistered -= OnPythonFunctionRegistered;
            PythonExecutor.OnFunctionRemoved -= OnPythonFunctionRemoved;
            // Clearing after unsubscribing means no later event can re-add an entry. No snapshot
            // is published for the emptied registry.
            _pythonFunctions.Clear();
        }
    }

    /// <summary>
    /// Represents a Python function as a MQTT entity
    /// </summary>
    public class PythonFunctionInfo
    {
        /// <summary>
        /// The script name and function name joined by a dot, as built in
        /// OnPythonFunctionRegistered.
        /// </summary>
        public string Id { get; set; }
        public string ScriptName { get; set; }
        public string FunctionName { get; set; }
        public string Code { get; set; }
        public DateTime RegisteredAt { get; set; }
        /// <summary>
        /// Registration always sets "active".
        /// </summary>
        public string Status { get; set; }
        /// <summary>
        /// Each instance starts with its own empty dictionary, and registration leaves it empty.
        /// </summary>
        public Dictionary<string, object> Metadata { get; set; } = new();
    }
}
