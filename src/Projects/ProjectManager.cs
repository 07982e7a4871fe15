/*
 * Manages project folders kept under a "projects" directory. It adds them from a git URL, a local
 * folder, a zip file or zip64 base64 text, loads their .lotnb content into the running handlers,
 * and exports, duplicates, removes, checks out, pulls and reports on them. Adding dispatches on
 * the argument's shape. The zip path runs through tail parsing, base64 decoding, an
 * end-of-central-directory check, name resolution, bounded extraction, optional git init and an
 * optional LoadProject. LoadProject resolves a name inside the root, then LoadProjectFromPath
 * parses, clears the current entities, feeds each entity kind to its handler and records the
 * active project. The static ActiveProject, ActiveProjectPath, ProjectsRoot and rule-name list are
 * shared by every call, and Initialize must run before anything that resolves paths.
 */
using System.Linq;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using TalroTix.Commands;
using TalroTix.Station;

namespace TalroTix.Projects;

public static class ProjectManager
{
    /// <summary>
    /// Cap on the sum of declared uncompressed entry sizes during extraction: 268435456 / (1024 *
    /// 1024) = 256, which is the MB figure the error message prints.
    /// </summary>
    public const long MaxZipUncompressedBytes = 268435456L;
    /// <summary>
    /// Cap on archive entries counted during extraction; directory entries and entries dropped by
    /// prefix stripping count too, because counting happens before any skip.
    /// </summary>
    public const int MaxZipEntries = 20000;

    /// <summary>
    /// Set only on the success path of LoadProjectFromPath and cleared by UnloadProject; Remove,
    /// Checkout, Pull, List and Status compare it case-insensitively to decide whether to unload,
    /// reload or mark a project active.
    /// </summary>
    public static string? ActiveProject { get; private set; }
    /// <summary>
    /// Folder of the active project; WriteBackAndCommit needs both this and ActiveProject non-null
    /// before it edits any file.
    /// </summary>
    public static string? ActiveProjectPath { get; private set; }
    /// <summary>
    /// Null until Initialize runs; ResolveProjectPath and Path.Combine throw on a null root, so
    /// Initialize has to come first.
    /// </summary>
    public static string? ProjectsRoot { get; private set; }

    // Names of the rules the last loaded project added next to the station's.
    private static readonly List<string> _projectRules = new();

    /// <summary>
    /// Initializes the project system, ensuring the projects directory exists.
    /// </summary>
    public static void Initialize()
    {
        ProjectsRoot = Path.Combine(StationRuntime.CFBasePath, "projects");
        // CreateDirectory does nothing when the folder already exists, so calling Initialize again
        // is harmless.
        Directory.CreateDirectory(ProjectsRoot);
    }

    /// <summary>
    /// Loads a project: clears existing entities, loads .lotnb files from the project folder.
    /// </summary>
    public static CommandResult LoadProject(string projectName)
    {
        var result = new CommandResult();
        // Trimming before the empty check rejects names made only of spaces; a null name stays
        // null through the ?. operator and is rejected too.
        projectName = projectName?.Trim();

        if (string.IsNullOrEmpty(projectName))
        {
            result.Success = false;
            result.Message = "Project name is required.";
            return result;
        }

        // Null means the name resolves outside the projects root, e.g. "../x" or a rooted path;
        // the message then shows an empty path in the quotes.
        string projectPath = ResolveProjectPath(projectName);
        if (projectPath == null || !Directory.Exists(projectPath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found at '{projectPath}'.";
            return result;
        }

        // The caller's name is passed along so ActiveProject holds the short name that the other
        // commands compare against, not the path.
        return LoadProjectFromPath(projectName, projectPath);
    }

    /// <summary>
    /// Accepts any existing directory, not only one under ProjectsRoot; nothing is cleared until
    /// parsing has produced at least one entity or no errors.
    /// </summary>
    public static CommandResult LoadProjectFromPath(string projectName, string absolutePath)
    {
        var result = new CommandResult();

        if (string.IsNullOrEmpty(absolutePath) || !Directory.Exists(absolutePath))
        {
            result.Success = false;
            result.Message = $"Project directory not found: '{absolutePath}'.";
            return result;
        }

        string projectPath = absolutePath;

        try
        {
            // Parsing runs before ClearAllEntities, so a project that yields only errors is
            // rejected while the current entities stay registered.
            var parseResult = LotnbParser.ParseDirectory(projectPath);

            // A project with zero entities and zero errors passes this test, and the load then
            // clears everything and succeeds with a count of 0.
            if (parseResult.TotalEntities == 0 && parseResult.Errors.Count > 0)
            {
                result.Success = false;
                result.Message = $"Failed to parse project '{projectName}'.";
                result.Errors = parseResult.Errors;
                return result;
            }

            // Empties the model, action, route, Python, panel and theme handlers and removes only
            // the rules the previous project load recorded in _projectRules.
            ClearAllEntities();

            // Parse errors become warnings once the load proceeds, collected together with the
            // per-entity failures below.
            var loadErrors = new List<string>(parseResult.Errors);
            int loadedCount = 0;

            if (parseResult.Models.Count > 0)
            {
                // All model cells are joined with a blank line between them and handed to the
                // handler in one call; the same text then replaces the station's model config
                // file.
                string modelJson = string.Join(Environment.NewLine + Environment.NewLine,
                    parseResult.Models.Select(e => e.Content));
                Models.ModelHandler.ParseModels(modelJson);
                // Adds the handler's total model count after parsing, not the number of cells, so
                // one cell defining three models adds 3.
                loadedCount += Models.ModelHandler.Models.Count;
                File.WriteAllText(StationRuntime.ConfigPathModels, modelJson);
            }

            if (parseResult.Actions.Count > 0)
            {
                string actionJson = string.Join(Environment.NewLine + Environment.NewLine,
                    parseResult.Actions.Select(e => e.Content));
                Actions.ActionHandler.ParseActions(actionJson);
                // Event registration runs after ParseActions so it sees the newly parsed action
                // set.
                Actions.ActionHandler.RegisterAllActionsToEvents();
                loadedCount += Actions.ActionHandler.Actions.Count;
                File.WriteAllText(StationRuntime.ConfigPathActions, actionJson);
            }

            foreach (var route in parseResult.Routes)
            {
                // Routes, Python scripts and panels are reached through reflection by type name,
                // one cell per call; a failed cell becomes a warning prefixed with its cell name
                // and the remaining cells still load.
                var r = InvokeHandler("TalroTix.Routes", "RouteHandler", "AddRoute", route.Content);
                if (r.Success) loadedCount++;
                else loadErrors.Add($"Route '{route.Name}': {r.Message}");
            }

            foreach (var rule in parseResult.Rules)
            {
                var r = Rules.PermissionRules.AddRule(rule.Content);
                // On success the rule handler's Message is recorded, and ClearAllEntities passes
                // exactly these strings to RemoveRule on the next load, so rules not recorded here
                // are never removed by a project switch.
                if (r.Success) { loadedCount++; _projectRules.Add(r.Message); }
                else loadErrors.Add($"Rule '{rule.Name}': {r.Message}");
            }

            foreach (var script in parseResult.PythonScripts)
            {
                var r = InvokeHandler("TalroTix.Python", "PythonExecutor", "AddPython", script.Content);
                if (r.Success) loadedCount++;
                else loadErrors.Add($"Python '{script.Name}': {r.Message}");
            }

            foreach (var theme in parseResult.Themes)
            {
                var r = VoT.ThemeHandler.AddTheme(theme.Content);
                if (r.Success) loadedCount++;
                else loadErrors.Add($"Theme '{theme.Name}': {r.Message}");
            }

            foreach (var panel in parseResult.Panels)
            {
                var r = InvokeHandler("TalroTix.Visus", "VisusHandler", "AddVisu", panel.Content);
                if (r.Success) loadedCount++;
                else loadErrors.Add($"Panel '{panel.Name}': {r.Message}");
            }

            // These run once, after every entity kind has been added, so routing, topic
            // registration and pending dependency processing work on the complete set.
            LOT.ScriptManager.RebuildTopicRoutingMap();
            LOT.ScriptManager.RegisterTopics();
            Models.DependencyManager.ProcessPendingItems();

            // If an exception is thrown earlier, these keep their previous values even though
            // ClearAllEntities may already have run.
            ActiveProject = projectName;
            ActiveProjectPath = projectPath;

            // The load counts as successful despite per-entity errors, e.g. "Project 'p' loaded:
            // 12 entities loaded successfully. 2 error(s) occurred." with the two messages in
            // Warnings.
            result.Success = true;
            result.Message = $"Project '{projectName}' loaded: {loadedCount} entities loaded successfully.";
            if (loadErrors.Count > 0)
            {
                result.Warnings = loadErrors;
                result.Message += $" {loadErrors.Count} error(s) occurred.";
            }

            // Publishing is best effort; PublishProjectInfo swallows its own exceptions so the
            // load result is unaffected.
            PublishProjectInfo(projectName);

            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "LoadProject",
                result.Message, "Project: {ProjectName}", projectName);
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error loading project '{projectName}': {ex.Message}";
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Unloads the active project, leaving the broker in standalone mode.
    /// </summary>
    public static CommandResult UnloadProject()
    {
        var result = new CommandResult();

        if (ActiveProject == null)
        {
            result.Success = false;
            result.Message = "No project is currently loaded.";
            return result;
        }

        string unloaded = ActiveProject;
        // Only the active markers are cleared; entities from the project stay registered in their
        // handlers until the next LoadProject clears them, and WriteBackAndCommit stops writing.
        ActiveProject = null;
        ActiveProjectPath = null;

        result.Success = true;
        result.Message = $"Project '{unloaded}' unloaded. Broker is now in standalone mode.";
        return result;
    }

    /// <summary>
    /// Adds a project from a git URL, local path, zip file path, or <c>zip64:</c> + Base64 (optional trailing args).
    /// </summary>
    public static CommandResult AddProject(string argument)
    {
        var result = new CommandResult();
        argument = argument?.Trim();

        if (string.IsNullOrEmpty(argument))
        {
            result.Success = false;
            result.Message = "Usage: -addProject <git-url|local-path|path.zip|zip64:...> [branch|name|load|name load]";
            return result;
        }

        try
        {
            // Splits at the first space only, e.g. "repo.git dev" gives source "repo.git" and
            // extra "dev"; extra is a git argument or the zip name/load tail.
            var argParts = argument.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string source = argParts[0];
            string extra = argParts.Length > 1 ? argParts[1] : null;

            // zip64 is tested on the whole argument because the base64 may itself have been broken
            // by spaces, so its tail is found by decoding rather than by the first space.
            if (argument.StartsWith("zip64:", StringComparison.OrdinalIgnoreCase))
            {
                if (!TrySplitZip64PayloadAndTail(argument, out string zip64Payload, out string zip64Tail))
                {
                    result.Success = false;
                    result.Message = "Invalid zip64: argument.";
                    return result;
                }

                return AddProjectFromZipFileOrBase64(zipPath: null, zipBase64: zip64Payload, tail: zip64Tail, result: result);
            }

            // A zip path must both exist as a file and end in .zip; any other file path falls
            // through to the local-folder branch and fails with "Local path not found".
            if (File.Exists(source) && source.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                return AddProjectFromZipFileOrBase64(zipPath: source, zipBase64: null, tail: extra, result: result);

            string projectName;
            string targetDir;

            // Git detection is purely textual: "://" anywhere, a ".git" ending (case-sensitive) or
            // a "git@" start.
            if (source.Contains("://") || source.EndsWith(".git") || source.StartsWith("git@"))
            {
                // The folder name comes from the last path or colon segment, e.g.
                // ".../user/repo.git" gives "repo".
                projectName = ExtractProjectNameFromUrl(source);
                targetDir = Path.Combine(ProjectsRoot, projectName);

                // An existing folder is refused before cloning so an earlier project is never
                // overwritten.
                if (Directory.Exists(targetDir))
                {
                    result.Success = false;
                    result.Message = $"Project '{projectName}' already exists. Remove it first or use a different name.";
                    return result;
                }

                if (!GitHelper.IsGitInstalled())
                {
                    result.Success = false;
                    result.Message = "Git is not installed. Install git to clone projects.";
                    return result;
                }

                // extra is forwarded unchanged and may be null when only a URL was given.
                var gitResult = GitHelper.Clone(source, targetDir, extra);
                if (!gitResult.Success)
                {
                    result.Success = false;
                    result.Message = $"Git clone failed: {gitResult.Error}";
                    return result;
                }
            }
            else
            {
                if (!Directory.Exists(source))
                {
                    result.Success = false;
                    result.Message = $"Local path not found: {source}";
                    return result;
                }

                // Rejects a source that is the projects root or any ancestor of it, e.g. root
                // "/data/projects" with source "/data": "/data/projects".StartsWith("/data/") is
                // true, and copying would put the copy inside its own source.
                string sourceFull = Path.GetFullPath(source);
                string rootFull = Path.GetFullPath(ProjectsRoot);
                if (rootFull.StartsWith(sourceFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(sourceFull, rootFull, StringComparison.OrdinalIgnoreCase))
                {
                    result.Success = false;
                    result.Message =
                        "Cannot import the broker data directory (or its parent) as a project — the source path contains the projects directory. " +
                        "Use a dedicated project folder outside the broker data root.";
                    return result;
                }

                // The project takes the source folder's own name, so two sources with the same
                // last segment collide at the existence check below.
                projectName = new DirectoryInfo(source).Name;
                targetDir = Path.Combine(ProjectsRoot, projectName);

                if (Directory.Exists(targetDir))
                {
                    result.Success = false;
                    result.Message = $"Project '{projectName}' already exists. Remove it first.";
                    return result;
                }

                // excludeGit is left false, so an existing .git folder and its history are copied
                // along.
                CopyDirectory(source, targetDir);

                // A repository is created only when the copy is not already one and git is
                // available; without git the project is still added as a plain folder.
                if (!GitHelper.IsGitRepository(targetDir) && GitHelper.IsGitInstalled())
                {
                    GitHelper.Init(targetDir);
                    GitHelper.InitialCommit(targetDir);
                }
            }

            result.Success = true;
            // On success Message holds only the project name rather than a sentence.
            result.Message = projectName;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error adding project: {ex.Message}";
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Tail tokens after <c>zip64:</c>: optional explicit folder name, optional <c>load</c> (exact or as last word).
    /// </summary>
    private static void ParseZipTail(string tail, out string? explicitName, out bool autoLoad)
    {
        // Examples: "load" gives no name and autoLoad; "My Proj load" gives "My Proj" and
        // autoLoad; "My Proj" gives that name only; the word is matched case-insensitively.
        explicitName = null;
        autoLoad = false;
        if (string.IsNullOrWhiteSpace(tail))
            return;

        var t = tail.Trim();
        if (t.Equals("load", StringComparison.OrdinalIgnoreCase))
        {
            autoLoad = true;
            return;
        }

        // The leading space in " load" keeps a name such as "myload" from being read as the flag.
        if (t.EndsWith(" load", StringComparison.OrdinalIgnoreCase))
        {
            autoLoad = true;
            var before = t.Substring(0, t.Length - " load".Length).Trim();
            if (before.Length > 0)
                explicitName = before;
            return;
        }

        explicitName = t;
    }

    private static bool TrySanitizeProjectFolderName(string name, out string? sanitized, out string? error)
    {
        sanitized = null;
        error = null;
        // Each character invalid in a file name on this OS, which includes the directory
        // separator, becomes '_', e.g. "a/b" becomes "a_b", so the name cannot add folder levels.
        foreach (var c in Path.GetInvalidFileNameChars())
            name = name.Replace(c, '_');
        name = name.Trim();
        // Empty after trimming, "." and ".." are refused because they would name the projects root
        // or its parent.
        if (name.Length == 0 || name == "." || name == "..")
        {
            error = "Invalid project name.";
            return false;
        }

        sanitized = name;
        return true;
    }

    /// <summary>
    /// Succeeds only when every file entry sits under the same first path segment, compared
    /// case-insensitively; a file at the archive root or two different first segments give false.
    /// </summary>
    private static bool TryGetSingleRootFolder(ZipArchive archive, out string rootName)
    {
        rootName = null;
        string? single = null;
        foreach (var entry in archive.Entries)
        {
            // An entry whose Name is empty is a directory entry, so folder-only entries do not
            // decide the result.
            if (string.IsNullOrEmpty(entry.Name))
                continue;
            // Backslashes are normalized so archives written with Windows separators are read the
            // same way.
            var normalized = entry.FullName.Replace('\\', '/').TrimEnd('/');
            if (string.IsNullOrEmpty(normalized))
                continue;
            var slash = normalized.IndexOf('/');
            if (slash < 0)
                return false; // file at zip root, no shell folder
            var first = normalized.Substring(0, slash);
            if (single == null)
                single = first;
            else if (!single.Equals(first, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        // An archive with no file entries has no root folder, so the caller falls back to the
        // zip's file name.
        if (string.IsNullOrEmpty(single))
            return false;
        rootName = single;
        return true;
    }

    /// <summary>
    /// Picks the name in this order: explicit name, single root folder, zip file stem, then a
    /// timestamp; stripPrefix is set whenever a single root folder exists, even when an explicit
    /// name is given.
    /// </summary>
    private static bool TryResolveZipProjectName(ZipArchive archive, string explicitName, string zipPathForStem,
        out string projectName, out string stripPrefix, out string error)
    {
        stripPrefix = null;
        error = null;
        projectName = null;

        var hasOuterFolder = TryGetSingleRootFolder(archive, out var rootName);

        if (!string.IsNullOrWhiteSpace(explicitName))
        {
            if (!TrySanitizeProjectFolderName(explicitName.Trim(), out projectName, out error))
                return false;
            // With an explicit name the root folder is still stripped, e.g. entry "site/a.lotnb"
            // with name "demo" lands at projects/demo/a.lotnb rather than
            // projects/demo/site/a.lotnb.
            stripPrefix = hasOuterFolder ? rootName : null;
            return true;
        }

        if (hasOuterFolder)
        {
            if (!TrySanitizeProjectFolderName(rootName, out projectName, out error))
                return false;
            stripPrefix = rootName;
            return true;
        }

        var stem = Path.GetFileNameWithoutExtension(zipPathForStem);
        // Temp files made for zip64 start with "cf-addproj-", so their random stem is replaced by
        // "import-" plus a 14-digit UTC timestamp in yyyyMMddHHmmss form.
        if (string.IsNullOrEmpty(stem) || stem.StartsWith("cf-addproj-", StringComparison.Ordinal))
            stem = "import-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture);
        if (!TrySanitizeProjectFolderName(stem, out projectName, out error))
            return false;
        stripPrefix = null;
        return true;
    }

    /// <summary>
    /// Any failed check throws and stops extraction; files already written stay on disk, and the
    /// caller deletes the target folder.
    /// </summary>
    private static void ExtractZipArchiveSafely(ZipArchive archive, string destDir, string stripPrefix)
    {
        // The trailing separator keeps the later prefix test from accepting a sibling folder, e.g.
        // "proj2" when the destination is "proj".
        var destFull = Path.GetFullPath(destDir);
        if (!destFull.EndsWith(Path.DirectorySeparatorChar))
            destFull += Path.DirectorySeparatorChar;

        long totalWritten = 0;
        int entryCount = 0;
        // Normalizes the prefix to end in exactly one '/', e.g. "site" becomes "site/".
        var stripNorm = stripPrefix != null ? stripPrefix.TrimEnd('/') + "/" : null;

        foreach (var entry in archive.Entries)
        {
            // Counted before any skip, so directory entries and stripped-away entries use up the
            // limit too.
            entryCount++;
            if (entryCount > MaxZipEntries)
                throw new InvalidOperationException($"Zip contains too many entries (max {MaxZipEntries}).");

            // Directory entries are skipped; folders are created from the file paths further down.
            if (string.IsNullOrEmpty(entry.Name))
                continue;

            var relative = entry.FullName.Replace('\\', '/').TrimEnd('/');
            if (stripNorm != null)
            {
                // Entries outside the stripped prefix are dropped without error.
                if (!relative.StartsWith(stripNorm, StringComparison.OrdinalIgnoreCase))
                    continue;
                relative = relative.Substring(stripNorm.Length);
            }

            if (string.IsNullOrEmpty(relative))
                continue;

            // Any relative path containing ".." anywhere aborts the whole extraction, which also
            // refuses names such as "v1..2.txt".
            if (relative.Contains("..", StringComparison.Ordinal))
                throw new InvalidOperationException("Zip entry path is not allowed.");

            relative = relative.Replace('/', Path.DirectorySeparatorChar);

            // Resolving the full path catches rooted entries: on Unix an entry "/etc/x" makes
            // Path.Combine return "/etc/x", which fails the prefix test below.
            var outPath = Path.GetFullPath(Path.Combine(destFull.TrimEnd(Path.DirectorySeparatorChar), relative));
            if (!outPath.StartsWith(destFull, PathInternal.PathComparison))
                throw new InvalidOperationException("Zip entry escapes destination directory.");

            // entry.Length is the declared uncompressed size, summed before writing, so the file
            // that would cross the limit is never written.
            totalWritten += entry.Length;
            if (totalWritten > MaxZipUncompressedBytes)
                throw new InvalidOperationException($"Uncompressed zip data exceeds {MaxZipUncompressedBytes / (1024 * 1024)} MB.");

            var parent = Path.GetDirectoryName(outPath);
            if (!string.IsNullOrEmpty(parent))
                Directory.CreateDirectory(parent);

            // overwrite: true lets a later entry with the same path replace an earlier one.
            entry.ExtractToFile(outPath, overwrite: true);
        }
    }

    /// <summary>
    /// Splits the text after <c>zip64:</c> into the shortest Base64 prefix that decodes to a complete ZIP and an optional
    /// trailing folder name / load flag.
    /// </summary>
    private static bool TrySplitZip64PayloadAndTail(string fullArgument, out string base64Payload, out string? tail)
    {
        base64Payload = "";
        tail = null;
        if (!fullArgument.StartsWith("zip64:", StringComparison.OrdinalIgnoreCase))
            return false;

        // TrimStart allows a space after the prefix, as in "zip64: AAAA".
        var afterPrefix = fullArgument.Substring("zip64:".Length).TrimStart();
        if (afterPrefix.Length == 0)
            return false;

        // A null separator splits on any whitespace; prefixes of 1, 2, ... tokens are tried, e.g.
        // "p1 p2 demo load" fails at one token, succeeds at two, and leaves the tail "demo load".
        var parts = afterPrefix.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        for (var take = 1; take <= parts.Length; take++)
        {
            var candidate = string.Join(" ", parts.Take(take));
            if (!TryDecodeZip64Base64(candidate, out var raw, out _))
                continue;
            // A candidate has to decode, begin with the two ZIP header bytes and contain an
            // end-of-central-directory record, so a short prefix that only decodes is not
            // accepted.
            if (raw.Length >= 4 && raw[0] == 0x50 && raw[1] == 0x4B && ZipBytesHaveEndOfCentralDirectory(raw))
            {
                base64Payload = candidate;
                tail = take < parts.Length ? string.Join(" ", parts.Skip(take)) : null;
                return true;
            }
        }

        // Fallback: treat whole remainder as payload.
        base64Payload = afterPrefix;
        // With no tail every remaining word is treated as payload, and the decode in
        // AddProjectFromZipFileOrBase64 then reports the base64 or ZIP error.
        tail = null;
        return true;
    }

    /// <summary>
    /// Decodes standard Base64 (with optional whitespace, URL-safe alphabet, or missing padding).
    /// </summary>
    private static bool TryDecodeZip64Base64(string zipBase64, out byte[] raw, out string? error)
    {
        raw = Array.Empty<byte>();
        error = null;
        if (string.IsNullOrEmpty(zipBase64))
        {
            error = "zip64: payload is empty.";
            return false;
        }

        // Strip all whitespace (line breaks, spaces) — often appear when pasting a single long token.
        var compact = new StringBuilder(zipBase64.Length);
        // Because whitespace is dropped here, tokens rejoined with spaces by
        // TrySplitZip64PayloadAndTail decode as one string.
        foreach (var c in zipBase64)
        {
            if (!char.IsWhiteSpace(c))
                compact.Append(c);
        }

        var t = compact.ToString();
        try
        {
            // Standard base64 is tried first; only a FormatException moves on to the URL-safe and
            // padding repair.
            raw = Convert.FromBase64String(t);
            return true;
        }
        catch (FormatException)
        {
            // continue
        }

        // URL-safe base64 and/or missing '=' padding
        try
        {
            // Maps the URL-safe '-' and '_' back to '+' and '/'; padding is then restored from
            // length mod 4, e.g. 10 characters get "==" and 11 get "=" to reach 12.
            var u = t.Replace('-', '+').Replace('_', '/');
            var mod = u.Length % 4;
            if (mod == 2)
                u += "==";
            else if (mod == 3)
                u += "=";
            else if (mod == 1)
            {
                error =
                    "Invalid base64 data after zip64:. Length suggests a truncated payload — MQTT commands split on spaces; ensure the entire base64 is one token or precedes ' -bt '.";
                return false;
            }

            raw = Convert.FromBase64String(u);
            return true;
        }
        catch (FormatException)
        {
            error =
                "Invalid base64 data after zip64:. Common causes: (1) spaces or line breaks inside the string — remove them or rely on the broker to rejoin segments before ' -bt '; (2) '+' turned into spaces by URL decoding — use raw base64 or %2B for '+'; (3) truncated publish (exceeds MQTT max packet).";
            return false;
        }
    }

    /// <summary>
    /// True if the buffer contains a ZIP end-of-central-directory signature. A truncated copy (e.g. MQTT max packet)
    /// often still decodes to "PK…" but lacks EOCD, which makes <see cref="System.IO.Compression.ZipArchive"/> throw a cryptic I/O error.
    /// </summary>
    private static bool ZipBytesHaveEndOfCentralDirectory(ReadOnlySpan<byte> zipBytes)
    {
        // The end-of-central-directory record is at least 22 bytes, so a shorter buffer cannot
        // hold one.
        if (zipBytes.Length < 22)
            return false;

        // Standard EOCD is at least 22 bytes; comment length is a 16-bit field at the end.
        var minStart = Math.Max(0, zipBytes.Length - 0xFFFF - 22);

        // Scans backwards from the last offset where a 22-byte record fits; e.g. 100000 bytes
        // scans offsets 99978 down to max(0, 100000 - 65535 - 22) = 34443, since the trailing
        // comment cannot push the record further back.
        for (var i = zipBytes.Length - 22; i >= minStart; i--)
        {
            if (zipBytes[i] == 0x50 && zipBytes[i + 1] == 0x4B && zipBytes[i + 2] == 0x05 && zipBytes[i + 3] == 0x06)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Handles zip64 and plain zip path: extract zip into projects/, optionally git init/commit, optionally <see cref="LoadProject"/> when <paramref name="tail"/> is <c>load</c>.
    /// </summary>
    private static CommandResult AddProjectFromZipFileOrBase64(string zipPath, string zipBase64, string tail, CommandResult result)
    {
        // The tail is parsed first so the name and load flag apply the same way to a file path and
        // to base64.
        ParseZipTail(tail, out var explicitName, out bool autoLoad);

        string tempPath = null;
        try
        {
            if (!string.IsNullOrEmpty(zipBase64))
            {
                // Decode, header bytes and end record are checked in that order, each with its own
                // message, before any file is written.
                if (!TryDecodeZip64Base64(zipBase64, out var rawBytes, out var b64Err))
                {
                    result.Success = false;
                    result.Message = b64Err ?? "Invalid base64 data after zip64:.";
                    return result;
                }

                if (rawBytes.Length < 4 || rawBytes[0] != 0x50 || rawBytes[1] != 0x4B)
                {
                    result.Success = false;
                    result.Message = "zip64: payload does not look like a ZIP file (expected PK header).";
                    return result;
                }

                if (!ZipBytesHaveEndOfCentralDirectory(rawBytes))
                {
                    result.Success = false;
                    result.Message =
                        $"zip64: decoded {rawBytes.Length:N0} bytes, but the ZIP is incomplete (missing end-of-central-directory). " +
                        "This almost always means the MQTT message was truncated: increase the broker and client **maximum packet size** " +
                        "(e.g. Mosquitto `message_size_limit`, MQTTnet limits), or import using a **file path** on the broker host " +
                        "(`-addProject C:\\\\path\\\\to\\\\project.zip`) instead of zip64.";
                    return result;
                }

                // The decoded bytes are written to a uniquely named temp file because
                // ZipFile.OpenRead takes a path; the "cf-addproj-" prefix is what
                // TryResolveZipProjectName recognizes so the random stem is not used as the
                // project name.
                tempPath = Path.Combine(Path.GetTempPath(), "cf-addproj-" + Guid.NewGuid().ToString("N") + ".zip");
                File.WriteAllBytes(tempPath, rawBytes);
                zipPath = tempPath;
            }

            // Catches a zip path that was deleted after AddProject checked it, and a null path.
            if (string.IsNullOrEmpty(zipPath) || !File.Exists(zipPath))
            {
                result.Success = false;
                result.Message = "Zip file not found.";
                return result;
            }

            string projectName;
            string targetDir;
            try
            {
                // The archive is disposed when this inner block ends, before the git and load
                // steps run.
                using var archive = ZipFile.OpenRead(zipPath);
                if (!TryResolveZipProjectName(archive, explicitName, zipPath, out projectName, out var stripPrefix, out var error))
                {
                    result.Success = false;
                    result.Message = error ?? "Could not determine project name from zip.";
                    return result;
                }

                targetDir = Path.Combine(ProjectsRoot, projectName);
                // An existing project folder is refused rather than merged into.
                if (Directory.Exists(targetDir))
                {
                    result.Success = false;
                    result.Message = $"Project '{projectName}' already exists. Remove it first or use a different name.";
                    return result;
                }

                // The folder is created before extraction, so an archive with no usable files
                // still leaves an empty project folder.
                Directory.CreateDirectory(targetDir);
                try
                {
                    ExtractZipArchiveSafely(archive, targetDir, stripPrefix);
                }
                catch
                {
                    // Any extraction failure removes the partly filled folder and rethrows to the
                    // outer catch, which reports it as a zip error.
                    try { Directory.Delete(targetDir, recursive: true); } catch { /* best-effort cleanup */ }
                    throw;
                }
            }
            catch (InvalidDataException ex) when (ex.Message.Contains("Central Directory", StringComparison.OrdinalIgnoreCase)
                                                || ex.Message.Contains("End of Central Directory", StringComparison.OrdinalIgnoreCase))
            {
                // The filter matches on exception message text, so only damaged-directory errors
                // get this advice and other InvalidDataExceptions reach the general catch.
                result.Success = false;
                result.Message =
                    "The ZIP file is damaged or was cut off (incomplete download / MQTT payload too large for broker or client). " +
                    "Increase max MQTT packet size on broker and client, or use `-addProject <path-to-zip-on-server>`. Detail: " + ex.Message;
                return result;
            }

            // Archives made by GetProject never contain .git, so such imports get a fresh
            // repository and first commit when git is installed.
            if (!GitHelper.IsGitRepository(targetDir) && GitHelper.IsGitInstalled())
            {
                GitHelper.Init(targetDir);
                GitHelper.InitialCommit(targetDir);
            }

            if (autoLoad)
            {
                // The load goes through LoadProject by name, so it resolves inside ProjectsRoot
                // like a manual load.
                var loadResult = LoadProject(projectName);
                if (!loadResult.Success)
                {
                    // On load failure the extracted folder is kept, so a retry of the same add
                    // fails until the folder is removed.
                    result.Success = false;
                    result.Message = $"Project '{projectName}' was extracted but loading failed: {loadResult.Message}";
                    if (loadResult.Errors != null)
                        result.Errors.AddRange(loadResult.Errors);
                    return result;
                }

                result.Success = true;
                result.Message = projectName;
                // Message stays the bare project name; Warnings first carries the load message
                // tagged "[addWithLoad]", then any warnings from the load itself.
                result.Warnings = new List<string> { $"[addWithLoad]{loadResult.Message}" };
                if (loadResult.Warnings != null && loadResult.Warnings.Count > 0)
                    result.Warnings.AddRange(loadResult.Warnings);
                return result;
            }

            result.Success = true;
            result.Message = projectName;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error adding project from zip: {ex.Message}";
            result.Errors.Add(ex.Message);
        }
        finally
        {
            // Runs on every path, including the early returns, so the decoded temp file does not
            // stay in the temp folder.
            if (tempPath != null)
            {
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { /* best-effort cleanup */ }
            }
        }

        return result;
    }

    /// <summary>
    /// Removes a project: deletes the project folder entirely.
    /// </summary>
    public static CommandResult RemoveProject(string projectName)
    {
        var result = new CommandResult();
        projectName = projectName?.Trim();

        if (string.IsNullOrEmpty(projectName))
        {
            result.Success = false;
            result.Message = "Project name is required.";
            return result;
        }

        try
        {
            string projectPath = ResolveProjectPath(projectName);
            if (projectPath == null || !Directory.Exists(projectPath))
            {
                result.Success = false;
                result.Message = $"Project '{projectName}' not found.";
                return result;
            }

            // Unloading first keeps ActiveProject from naming a deleted folder; the loaded
            // entities stay registered.
            if (string.Equals(ActiveProject, projectName, StringComparison.OrdinalIgnoreCase))
                UnloadProject();

            // Recursive delete can throw on locked or read-only files, which the catch below turns
            // into an error result.
            Directory.Delete(projectPath, recursive: true);

            result.Success = true;
            result.Message = projectName;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error removing project: {ex.Message}";
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Duplicates a project: copies the project folder with a new name.
    /// </summary>
    public static CommandResult DuplicateProject(string argument)
    {
        var result = new CommandResult();
        argument = argument?.Trim();

        if (string.IsNullOrEmpty(argument))
        {
            result.Success = false;
            result.Message = "Usage: -duplicateProject <source-name> <new-name>";
            return result;
        }

        try
        {
            // Splits at the first space only, so "a my copy" gives source "a" and new name "my
            // copy".
            var parts = argument.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                result.Success = false;
                result.Message = "Usage: -duplicateProject <source-name> <new-name>";
                return result;
            }

            string sourceName = parts[0];
            string newName = parts[1];

            string sourcePath = ResolveProjectPath(sourceName);
            // Both names must resolve inside the projects root; a null target means the new name
            // would leave it.
            string targetPath = ResolveProjectPath(newName);

            if (sourcePath == null || !Directory.Exists(sourcePath))
            {
                result.Success = false;
                result.Message = $"Source project '{sourceName}' not found.";
                return result;
            }

            if (targetPath == null)
            {
                result.Success = false;
                result.Message = "Invalid project name.";
                return result;
            }

            if (Directory.Exists(targetPath))
            {
                result.Success = false;
                result.Message = $"Project '{newName}' already exists.";
                return result;
            }

            // .git is left out so the copy starts a fresh history, created below when git is
            // installed.
            CopyDirectory(sourcePath, targetPath, excludeGit: true);

            if (GitHelper.IsGitInstalled())
            {
                GitHelper.Init(targetPath);
                GitHelper.InitialCommit(targetPath);
            }

            result.Success = true;
            result.Message = $"Duplicated '{sourceName}' as '{newName}'.";
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error duplicating project: {ex.Message}";
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Lists all projects in the projects directory with their git info.
    /// </summary>
    public static CommandResult ListProjects()
    {
        var result = new CommandResult();

        try
        {
            if (!Directory.Exists(ProjectsRoot))
            {
                result.Success = true;
                // A missing root gives an empty JSON array and still counts as success.
                result.Message = "[]";
                return result;
            }

            var dirs = Directory.GetDirectories(ProjectsRoot);
            var projectList = new List<object>();

            foreach (var dir in dirs)
            {
                // Every subfolder is listed as a project, even one without any .lotnb files.
                string name = new DirectoryInfo(dir).Name;
                bool isGitRepo = GitHelper.IsGitRepository(dir);
                string branch = null;
                bool isActive = string.Equals(ActiveProject, name, StringComparison.OrdinalIgnoreCase);

                if (isGitRepo)
                {
                    var branchResult = GitHelper.GetCurrentBranch(dir);
                    if (branchResult.Success) branch = branchResult.Output.Trim();
                }

                // Counts .lotnb files so the listing shows how many notebook files each folder
                // holds.
                int lotnbCount = LotnbParser.FindLotnbFiles(dir).Length;

                projectList.Add(new
                {
                    name = name,
                    active = isActive,
                    gitRepo = isGitRepo,
                    branch = branch ?? "N/A",
                    lotnbFiles = lotnbCount
                });
            }

            // The same indented JSON is published on the list topic and returned in Message.
            string json = JsonSerializer.Serialize(projectList, new JsonSerializerOptions { WriteIndented = true });
            Station.StationRuntime.SendTracePointData(json, "$SYS/Calrorel/Projects/list");

            result.Success = true;
            result.Message = json;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error listing projects: {ex.Message}";
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Exports a project as a ZIP file, published as zip64: + Base64 on $SYS/Calrorel/Projects/&lt;name&gt;/download.
    /// If no project name given, uses the active project.
    /// </summary>
    public static CommandResult GetProject(string projectName)
    {
        var result = new CommandResult();

        projectName = projectName?.Trim();
        if (string.IsNullOrEmpty(projectName))
        {
            // An empty name falls back to the active project; with neither there is nothing to
            // export.
            if (string.IsNullOrEmpty(ActiveProject))
            {
                result.Success = false;
                result.Message = "No project name provided and no project is currently loaded. Usage: -getProject <project-name>";
                return result;
            }

            projectName = ActiveProject;
        }

        string sourcePath = ResolveProjectPath(projectName);
        if (sourcePath == null || !Directory.Exists(sourcePath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found at '{sourcePath}'.";
            return result;
        }

        try
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen keeps the stream usable after the archive is disposed; disposal writes
                // the central directory, so ToArray has to come after this block or the ZIP would
                // lack its end record.
                using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
                {
                    // Every entry is prefixed with the project name, so importing the result finds
                    // a single root folder and takes it as the name.
                    AddDirectoryToZip(archive, sourcePath, projectName, sourcePath);
                }

                byte[] zipBytes = ms.ToArray();

                string base64 = Convert.ToBase64String(zipBytes);
                // The "zip64:" prefix makes the published text usable unchanged as an -addProject
                // argument.
                string mqttPayload = "zip64:" + base64;

                string topic = "$SYS/Calrorel/Projects/" + projectName + "/download";
                StationRuntime.SendTracePointData(mqttPayload, topic);

                Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success,
                    "GetProject", $"Project '{projectName}' exported ({zipBytes.Length:N0} bytes) → {topic}", "Project: {ProjectName}", projectName);

                result.Success = true;
                // Integer division reports whole KB, e.g. 1500 bytes shows as 1 KB, while the log
                // line above shows the exact byte count.
                result.Message = $"Project '{projectName}' exported ({zipBytes.Length / 1024:N0} KB). " +
                                 $"zip64 payload published on {topic}";
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error exporting project '{projectName}': {ex.Message}";
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Recurses through subfolders, building entry names from paths relative to projectRoot with
    /// '/' separators, e.g. "demo/sub/file.lotnb"; a folder named .git is skipped at every depth,
    /// compared case-insensitively.
    /// </summary>
    private static void AddDirectoryToZip(ZipArchive archive, string dir, string projectName, string projectRoot)
    {
        foreach (var file in Directory.EnumerateFiles(dir))
        {
            string relativePath = Path.GetRelativePath(projectRoot, file).Replace('\\', '/');
            archive.CreateEntryFromFile(file, $"{projectName}/{relativePath}", CompressionLevel.Optimal);
        }

        foreach (var subDir in Directory.EnumerateDirectories(dir))
        {
            string dirName = new DirectoryInfo(subDir).Name;
            if (string.Equals(dirName, ".git", StringComparison.OrdinalIgnoreCase))
                continue;

            AddDirectoryToZip(archive, subDir, projectName, projectRoot);
        }
    }

    /// <summary>
    /// Switches a project to a specific branch/tag/commit.
    /// </summary>
    public static CommandResult ProjectCheckout(string argument)
    {
        var result = new CommandResult();
        argument = argument?.Trim();

        // Both a project name and a ref are required; a null argument leaves parts null, and the
        // ref keeps any text after the first space.
        var parts = argument?.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts == null || parts.Length < 2)
        {
            result.Success = false;
            result.Message = "Usage: -projectCheckout <project-name> <branch/tag/commit>";
            return result;
        }

        string projectName = parts[0];
        string branch = parts[1];
        string projectPath = ResolveProjectPath(projectName);

        if (projectPath == null || !Directory.Exists(projectPath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found.";
            return result;
        }

        var checkoutResult = GitHelper.Checkout(projectPath, branch);
        if (!checkoutResult.Success)
        {
            result.Success = false;
            result.Message = $"Checkout failed: {checkoutResult.Error}";
            return result;
        }

        // After checking out the active project it is reloaded so the handlers match the new
        // working tree; the caller then gets the load result instead of the checkout message.
        if (string.Equals(ActiveProject, projectName, StringComparison.OrdinalIgnoreCase))
            return LoadProject(projectName);

        result.Success = true;
        result.Message = $"Checked out '{branch}' in project '{projectName}'.";
        return result;
    }

    /// <summary>
    /// Pulls latest changes for a project from its remote.
    /// </summary>
    public static CommandResult ProjectPull(string projectName)
    {
        var result = new CommandResult();
        projectName = projectName?.Trim();

        if (string.IsNullOrEmpty(projectName))
        {
            result.Success = false;
            result.Message = "Project name is required.";
            return result;
        }

        string projectPath = ResolveProjectPath(projectName);
        if (projectPath == null || !Directory.Exists(projectPath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found.";
            return result;
        }

        var pullResult = GitHelper.Pull(projectPath);
        if (!pullResult.Success)
        {
            result.Success = false;
            result.Message = $"Pull failed: {pullResult.Error}";
            return result;
        }

        // Same reload rule as checkout: pulling the active project reloads it and returns the load
        // result.
        if (string.Equals(ActiveProject, projectName, StringComparison.OrdinalIgnoreCase))
            return LoadProject(projectName);

        result.Success = true;
        result.Message = $"Pulled latest for project '{projectName}'.";
        return result;
    }

    /// <summary>
    /// Shows git status and info for a project.
    /// </summary>
    public static CommandResult ProjectStatus(string projectName)
    {
        var result = new CommandResult();
        projectName = projectName?.Trim();

        if (string.IsNullOrEmpty(projectName))
        {
            result.Success = false;
            result.Message = "Project name is required.";
            return result;
        }

        string projectPath = ResolveProjectPath(projectName);
        if (projectPath == null || !Directory.Exists(projectPath))
        {
            result.Success = false;
            result.Message = $"Project '{projectName}' not found.";
            return result;
        }

        try
        {
            // The git queries run only for repositories; a plain folder reports branch "N/A" and
            // empty status and commit text.
            bool isGitRepo = GitHelper.IsGitRepository(projectPath);
            var branchResult = isGitRepo ? GitHelper.GetCurrentBranch(projectPath) : null;
            var statusResult = isGitRepo ? GitHelper.Status(projectPath) : null;
            // Asks for the five most recent commits.
            var logResult = isGitRepo ? GitHelper.Log(projectPath, 5) : null;
            bool isActive = string.Equals(ActiveProject, projectName, StringComparison.OrdinalIgnoreCase);

            string json = JsonSerializer.Serialize(new
            {
                name = projectName,
                active = isActive,
                gitRepo = isGitRepo,
                branch = branchResult?.Success == true ? branchResult.Output.Trim() : "N/A",
                status = statusResult?.Success == true ? statusResult.Output.Trim() : "",
                recentCommits = logResult?.Success == true ? logResult.Output.Trim() : ""
            }, new JsonSerializerOptions { WriteIndented = true });

            // The status JSON is published on a per-project topic and also returned in Message.
            Station.StationRuntime.SendTracePointData(json, $"$SYS/Calrorel/Projects/{projectName}/status");

            result.Success = true;
            result.Message = json;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Error getting project status: {ex.Message}";
            result.Errors.Add(ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Writes an entity back to the current project's .lotnb file and commits.
    /// Called after Model/Action/Route/Python/Rule CRUD operations during an active project.
    /// </summary>
    public static void WriteBackAndCommit(string entityType, string entityName, string entityContent, bool isRemoval = false)
    {
        if (ActiveProject == null || ActiveProjectPath == null)
            return;
        if (!GitHelper.IsGitInstalled())
            return;

        try
        {
            if (isRemoval)
            {
                RemoveEntityFromProject(entityType, entityName);
                // A commit is attempted even when no matching cell was found and nothing changed.
                GitHelper.StageAndCommit(ActiveProjectPath, $"Remove {entityType}: {entityName}");
            }
            else
            {
                WriteEntityToProject(entityType, entityName, entityContent);
                GitHelper.StageAndCommit(ActiveProjectPath, $"Update {entityType}: {entityName}");
            }
        }
        catch (Exception ex)
        {
            Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail,
                "WriteBackAndCommit", $"Failed to write back and commit {entityType} '{entityName}': {ex.Message}",
                "Error: {ErrorMessage}", ex.Message);
        }
    }

    /// <summary>
    /// Finds a public static method on a type named by namespace and class, then calls it with no
    /// arguments or with the single argument; a return value that is not a CommandResult counts as
    /// success with the argument as Message.
    /// </summary>
    private static CommandResult InvokeHandler(string nameSpace, string handlerName, string methodName, string argument)
    {
        try
        {
            // Without an assembly-qualified name Type.GetType only searches the calling assembly
            // and the core library, so a handler elsewhere comes back null and is reported as not
            // found.
            var type = Type.GetType($"{nameSpace}.{handlerName}");
            if (type == null)
                return new CommandResult { Success = false, Message = $"Handler '{handlerName}' not found." };

            var method = type.GetMethod(methodName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (method == null)
                return new CommandResult { Success = false, Message = $"Method '{methodName}' not found." };

            object returnValue;
            // Parameterless methods get no arguments and the argument is ignored, which is how the
            // RemoveAll calls work with null.
            if (method.GetParameters().Length == 0)
                returnValue = method.Invoke(null, null);
            else
            {
                // Explicit object[] so a single null argument is passed as an empty string rather than as "no arguments".
                returnValue = method.Invoke(null, new object[] { argument ?? string.Empty });
            }

            if (returnValue is CommandResult cr)
                return cr;
            return new CommandResult { Success = true, Message = argument };
        }
        catch (Exception ex)
        {
            // Reflection wraps exceptions thrown by the invoked method, so the inner message is
            // preferred because it names the real failure.
            return new CommandResult { Success = false, Message = ex.InnerException?.Message ?? ex.Message };
        }
    }

    /// <summary>
    /// Results of the reflective calls are ignored, so a handler that cannot be found is skipped
    /// without notice.
    /// </summary>
    private static void ClearAllEntities()
    {
        InvokeHandler("TalroTix.Models", "ModelHandler", "RemoveAllModels", null);
        InvokeHandler("TalroTix.Actions", "ActionHandler", "RemoveAllActions", null);
        InvokeHandler("TalroTix.Routes", "RouteHandler", "RemoveAllRoutes", null);
        InvokeHandler("TalroTix.Python", "PythonExecutor", "RemoveAllPythonScripts", null);
        InvokeHandler("TalroTix.Visus", "VisusHandler", "RemoveAllVisus", null);
        VoT.ThemeHandler.RemoveAllThemes();
        // Only rules recorded by the previous project load are removed; station rules are left in
        // place.
        foreach (var rule in _projectRules)
            Rules.PermissionRules.RemoveRule(rule);
        // The list is emptied so the next load starts recording its own rules from nothing.
        _projectRules.Clear();
    }

    /// <summary>
    /// Updates the first file holding a cell for that type and name, searched in the order
    /// FindLotnbFiles returns them; otherwise appends to the per-type file.
    /// </summary>
    private static void WriteEntityToProject(string entityType, string entityName, string entityContent)
    {
        var lotEntityType = MapEntityType(entityType);
        var files = LotnbParser.FindLotnbFiles(ActiveProjectPath);

        // Search all existing .lotnb files for this entity
        foreach (var file in files)
        {
            int idx = LotnbParser.FindEntityCellIndex(file, lotEntityType, entityName);
            if (idx >= 0)
            {
                UpdateCellInFile(file, idx, entityContent, lotEntityType);
                return;
            }
        }

        // Not found → append to the typed file.
        var targetFile = GetTargetFile(entityType);
        // The per-type file is created when it does not exist yet.
        AppendCellToFile(targetFile, entityContent, lotEntityType);
    }

    private static void RemoveEntityFromProject(string entityType, string entityName)
    {
        var lotEntityType = MapEntityType(entityType);
        var files = LotnbParser.FindLotnbFiles(ActiveProjectPath);
        // Only the first matching cell is removed; when none matches, no file changes.
        foreach (var file in files)
        {
            int idx = LotnbParser.FindEntityCellIndex(file, lotEntityType, entityName);
            if (idx >= 0)
            {
                RemoveCellFromFile(file, idx);
                return;
            }
        }
    }

    private static void UpdateCellInFile(string filePath, int cellIndex, string newContent, LotEntityType entityType)
    {
        var json = File.ReadAllText(filePath);
        var cells = JsonSerializer.Deserialize<List<LotnbCell>>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        // An index beyond the cell count, or a file that deserializes to null, leaves the file
        // untouched.
        if (cells != null && cellIndex < cells.Count)
        {
            // Only the cell's text is replaced; its kind and language stay as they were.
            cells[cellIndex].Value = newContent;
            var updated = JsonSerializer.Serialize(cells, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(filePath, updated);
        }
    }

    private static void RemoveCellFromFile(string filePath, int cellIndex)
    {
        var json = File.ReadAllText(filePath);
        var cells = JsonSerializer.Deserialize<List<LotnbCell>>(json,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (cells != null && cellIndex < cells.Count)
        {
            // The later cells shift down one position, so any saved cell index for this file no
            // longer holds.
            cells.RemoveAt(cellIndex);
            var updated = JsonSerializer.Serialize(cells, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(filePath, updated);
        }
    }

    private static void AppendCellToFile(string filePath, string content, LotEntityType entityType)
    {
        List<LotnbCell> cells;
        if (File.Exists(filePath))
        {
            var json = File.ReadAllText(filePath);
            cells = JsonSerializer.Deserialize<List<LotnbCell>>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    ?? new List<LotnbCell>();
        }
        else
        {
            cells = new List<LotnbCell>();
        }

        // Every appended cell uses kind 2; the language is "python" only for Python entities and
        // "lot" for all others.
        cells.Add(new LotnbCell
        {
            Kind = 2,
            Language = entityType == LotEntityType.Python ? "python" : "lot",
            Value = content
        });

        var updated = JsonSerializer.Serialize(cells, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(filePath, updated);
    }

    private static string GetTargetFile(string entityType)
    {
        // Matched case-insensitively; "panel" and "visu" share panels.lotnb, and an unknown or
        // null type goes to project.lotnb.
        var fileName = entityType?.ToLowerInvariant() switch
        {
            "model" => "models.lotnb",
            "action" => "actions.lotnb",
            "route" => "routes.lotnb",
            "rule" => "rules.lotnb",
            "python" => "python.lotnb",
            "theme" => "themes.lotnb",
            "panel" => "panels.lotnb",
            "visu" => "panels.lotnb",
            _ => "project.lotnb",
        };
        return Path.Combine(ActiveProjectPath, fileName);
    }

    private static LotEntityType MapEntityType(string entityType)
    {
        // An unknown or null type maps to Action, so such an entity is looked up as an Action cell
        // while a new one is appended to project.lotnb.
        return entityType?.ToLowerInvariant() switch
        {
            "model" => LotEntityType.Model,
            "action" => LotEntityType.Action,
            "route" => LotEntityType.Route,
            "rule" => LotEntityType.Rule,
            "python" => LotEntityType.Python,
            "theme" => LotEntityType.Theme,
            "panel" or "visu" => LotEntityType.Panel,
            _ => LotEntityType.Action,
        };
    }

    private static string ExtractProjectNameFromUrl(string url)
    {
        // "https://github.com/user/repo.git" → "repo"
        // "git@github.com:user/repo.git" → "repo"
        string name = url.TrimEnd('/');
        // The ".git" suffix is removed first, then the text after the last '/' and then after the
        // last ':', e.g. "git@host:repo.git" gives "repo".
        if (name.EndsWith(".git")) name = name.Substring(0, name.Length - 4);
        int lastSlash = name.LastIndexOf('/');
        if (lastSlash >= 0) name = name.Substring(lastSlash + 1);
        int lastColon = name.LastIndexOf(':');
        if (lastColon >= 0) name = name.Substring(lastColon + 1);
        return string.IsNullOrEmpty(name) ? "project" : name;
    }

    /// <summary>
    /// Copies the files of each level first, overwriting existing ones, then recurses into
    /// subfolders.
    /// </summary>
    private static void CopyDirectory(string sourceDir, string destDir, bool excludeGit = false)
    {
        // Guard: if the source tree contains (or equals) the destination tree, copying would recurse without bound.
        var destFullForGuard = Path.GetFullPath(destDir);
        if (!destFullForGuard.EndsWith(Path.DirectorySeparatorChar))
            destFullForGuard += Path.DirectorySeparatorChar;

        Directory.CreateDirectory(destDir);
        foreach (var file in Directory.GetFiles(sourceDir))
        {
            string destFile = Path.Combine(destDir, Path.GetFileName(file));
            File.Copy(file, destFile, overwrite: true);
        }
        foreach (var subDir in Directory.GetDirectories(sourceDir))
        {
            var dirName = new DirectoryInfo(subDir).Name;
            // Exact, case-sensitive match on ".git", and only when excludeGit is set.
            if (excludeGit && dirName == ".git") continue;

            var subDirFull = Path.GetFullPath(subDir);
            if (!subDirFull.EndsWith(Path.DirectorySeparatorChar))
                subDirFull += Path.DirectorySeparatorChar;
            // Skips any subfolder that contains the destination, e.g. copying /a into /a/b/c skips
            // /a/b whole, including its other content.
            if (destFullForGuard.StartsWith(subDirFull, StringComparison.OrdinalIgnoreCase))
                continue;

            CopyDirectory(subDir, Path.Combine(destDir, dirName), excludeGit);
        }
    }

    /// <summary>
    /// Returns the combined path, not the full one, only when its full form lies strictly under the
    /// root; "", ".", "a/../../x" and rooted names such as "/etc" give null.
    /// </summary>
    private static string? ResolveProjectPath(string projectName)
    {
        var rootFull = Path.GetFullPath(ProjectsRoot);
        if (!rootFull.EndsWith(Path.DirectorySeparatorChar))
            rootFull += Path.DirectorySeparatorChar;
        var projectPath = Path.Combine(ProjectsRoot, projectName);
        var full = Path.GetFullPath(projectPath);
        // The comparison follows PathInternal: case-insensitive on Windows, exact elsewhere.
        return full.StartsWith(rootFull, PathInternal.PathComparison) ? projectPath : null;
    }

    private static void PublishProjectInfo(string projectName)
    {
        try
        {
            string json = JsonSerializer.Serialize(new { project = projectName, status = "loaded" });
            StationRuntime.SendTracePointData(json, "$SYS/Calrorel/Projects/active");
        }
        catch { }
    }

    /// <summary>
    /// Windows file paths are case-insensitive, so prefix checks ignore case there and compare
    /// ordinally on other systems.
    /// </summary>
    private static class PathInternal
    {
        public static readonly StringComparison PathComparison =
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    }
}
