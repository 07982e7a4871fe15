/*
 * Keeps panel definitions written in a text language in memory: it loads them from a config file
 * at startup and serves commands that add, remove, change state, refresh and return them. Source
 * text is split into blocks at each DEFINE VISU/PANEL line. Each block is parsed by LoTVParser and
 * compiled by A2UICompiler into a PanelMeta, which is kept in CompiledPanels by name and mirrored
 * as raw text in Visus. Every stored panel has its source published on MQTT topics. Published
 * panels also get their compiled output on visibility-scoped $Visu topics plus generated rules,
 * and leaving Published or being removed clears these with empty retained messages. Initialize
 * must run first, because every file write uses the path it sets.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using TalroTix.Commands;
using TalroTix.Licensing;
using TalroTix.LOT;
using TalroTix.Station;
using TalroTix.Users;

namespace TalroTix.Visus;

public static class VisusHandler
{
    /// <summary>
    /// Raw source text of each stored panel, at most one entry per name. StorePanelInMemory and
    /// RemoveVisu find entries by the name read from the first line, so an updated panel moves to
    /// the end.
    /// </summary>
    public static List<string> Visus { get; private set; } = new();
    /// <summary>
    /// Keys ignore case, so "Boiler" and "boiler" are the same panel. This dictionary, not the
    /// file, is what PersistAllToFile writes and what catalogs are built from.
    /// </summary>
    public static Dictionary<string, PanelMeta> CompiledPanels { get; private set; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set only by Initialize; every read and write of the panel file goes through it.
    /// </summary>
    private static string? _visuFilePath;
    /// <summary>
    /// Passed as the publishing client id on every message this class sends.
    /// </summary>
    internal const string _brokerClientId = "VisusHandler";

    /// <summary>
    /// Matches a WITH STATE clause whose value is anything but PUBLISHED, quoted or bare. Because
    /// of \b, "PUBLISHEDX" still matches, and so does a quoted "PUBLISHED", since the lookahead
    /// sees the quote first; bare "published" is left alone because of IgnoreCase.
    /// </summary>
    private static readonly Regex AgentPanelStateNonPublished = new(
        @"WITH\s+STATE\s+(?!PUBLISHED\b)(?:""[^""]*""|'[^']*'|\w+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Any WITH STATE keyword at all; used after the replacement to decide whether a clause must be
    /// inserted.
    /// </summary>
    private static readonly Regex AgentPanelStateAny = new(
        @"WITH\s+STATE\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Multiline makes ^ match at each line start, so the match index is the start of the first ADD
    /// COMPONENT line, including its indentation.
    /// </summary>
    private static readonly Regex AgentFirstAddComponent = new(
        @"^(\s*)ADD\s+COMPONENT\b",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// A state clause with its value, quoted or bare; UpdateVisuState rewrites only the first one
    /// in the source.
    /// </summary>
    private static readonly Regex PanelStateClause = new(
        @"WITH\s+STATE\s+(?:""[^""]*""|'[^']*'|\w+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The whole DEFINE VISU or DEFINE PANEL line. [^\r\n]* stops before a CRLF's carriage return,
    /// so a clause appended to the match stays on the header line.
    /// </summary>
    private static readonly Regex PanelHeaderLine = new(
        @"^\s*DEFINE\s+(?:VISU|PANEL)\b[^\r\n]*", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);

    /// <summary>
    /// Same shape as the state pattern: matches any WITH VISIBILITY value other than a bare PUBLIC.
    /// </summary>
    private static readonly Regex AgentPanelVisibilityNonPublic = new(
        @"WITH\s+VISIBILITY\s+(?!PUBLIC\b)(?:""[^""]*""|'[^']*'|\w+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Any WITH VISIBILITY keyword; decides whether a visibility clause must be inserted.
    /// </summary>
    private static readonly Regex AgentPanelVisibilityAny = new(
        @"WITH\s+VISIBILITY\s+", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Invoked with null on a thread-pool task after each panel publish and after a refresh, so
    /// callers do not wait for it.
    /// </summary>
    public static Action<ConcurrentDictionary<string, MQTTUser>?>? OnBroadcastCatalog { get; set; }

    public static int GetPanelCount() => CompiledPanels.Count;

    public static void Initialize()
    {
        // The path comes from StationRuntime, and the file is loaded right away.
        _visuFilePath = StationRuntime.ConfigPathVisu;
        LoadVisusFromFile(_visuFilePath);
    }

    private static void LoadVisusFromFile(string? filePath)
    {
        // A missing file reads as empty text, and an empty file is created so later rewrites find
        // it; parsing then yields no panels.
        var content = File.Exists(filePath) ? File.ReadAllText(filePath) : string.Empty;
        if (!File.Exists(filePath))
        {
            File.WriteAllText(filePath, string.Empty);
        }

        ParseVisus(content);
    }

    /// <summary>
    /// Runs at startup only. Loaded panels are stored and published but not written back, so the
    /// file text stays as it was.
    /// </summary>
    private static async void ParseVisus(string visusText)
    {
        var count = 0;
        var chunks = SplitVisusText(visusText);
        foreach (var chunk in chunks)
        {
            try
            {
                // count includes every block tried, not just successful ones. Example: VisuLimit 3
                // and five blocks, where block 2 fails to parse: blocks 4 and 5 are still skipped
                // with one error log each.
                count++;
                if (count > TierLimits.VisuLimit || LicenseManager.GetCurrentArtifactCount() + 1 > TierLimits.ArtifactLimit)
                {
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(ParseVisus),
                        "Visu or artifact limit reached",
                        $"Tier of Broker limited. Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel.example</a>");
                    continue;
                }

                // A null result (parse failure) is skipped here without a log entry.
                var meta = ParseAndCompile(chunk);
                if (meta != null)
                {
                    // Stored before publishing, so CompiledPanels already holds the panel when the
                    // publish step and catalog broadcast run.
                    StorePanelInMemory(meta);
                    PublishPanelToMqtt(meta);
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                        nameof(ParseVisus), $"Loaded panel '{meta.Name}'",
                        "Panel: {PanelName}", meta.Name);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    nameof(ParseVisus), $"Failed to parse panel: {ex.Message}",
                    "Error: {ErrorMessage}", ex.Message);
            }
        }
    }

    /// <summary>
    /// Literal backslash-n sequences are turned into newlines first, so a one-line command argument
    /// can carry a multi-line definition. Several blocks are added one by one, and the result
    /// counts as success if at least one deploys. Example: three blocks with one failing gives
    /// Success true, "Deployed 2 panel(s): A, B", and the failing block's errors in Errors.
    /// </summary>
    public static CommandResult AddVisu(string visuText)
    {
        var result = new CommandResult();
        try
        {
            visuText = UnescapeVisuText(visuText);
            var chunks = SplitVisusText(visuText);

            // Zero or one block goes to AddSingleVisu with the whole unescaped text, and its
            // result is returned unchanged.
            if (chunks.Count > 1)
            {
                var success = new List<string>();
                var errors = new List<string>();
                var warnings = new List<string>();

                foreach (var chunk in chunks)
                {
                    var chunkResult = AddSingleVisu(chunk);
                    if (chunkResult.Success)
                    {
                        success.Add(chunkResult.Message);
                    }
                    else
                    {
                        // Falls back to Message when there are no Errors, so every failed block
                        // adds at least one entry.
                        errors.AddRange(chunkResult.Errors.Count > 0
                            ? chunkResult.Errors
                            : new List<string> { chunkResult.Message });
                    }

                    if (chunkResult.Warnings != null && chunkResult.Warnings.Count > 0)
                    {
                        warnings.AddRange(chunkResult.Warnings);
                    }
                }

                result.Success = success.Count > 0;
                result.Message = success.Count > 0
                    ? $"Deployed {success.Count} panel(s): {string.Join(", ", success)}"
                    : "No panels were deployed successfully.";
                result.Errors = errors;
                result.Warnings = warnings;
                // Names of the deployed panels, one per line.
                result.EntityName = string.Join("\n", success);
                return result;
            }

            return AddSingleVisu(visuText);
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Unexpected error adding panel.";
            result.Errors.Add(ex.Message);
            return result;
        }
    }

    /// <summary>
    /// Order matters: compile, check tier limits (new names only), retract the old published topics
    /// and rules, then persist, store and publish. Retracting before overwriting means topics for
    /// users or groups dropped from the new definition do not keep the old retained panel.
    /// </summary>
    private static CommandResult AddSingleVisu(string visuText)
    {
        var result = new CommandResult();
        try
        {
            var meta = ParseAndCompile(visuText);
            if (meta == null)
            {
                result.Success = false;
                result.Message = "Failed to parse the panel definition.";
                // ParseAndCompile returns only null, so the text is parsed a second time to
                // collect the parser's error list.
                result.Errors.AddRange(LoTVParser.Parse(visuText).Errors);
                return result;
            }

            if (meta.Warnings != null && meta.Warnings.Count > 0)
            {
                result.Warnings.AddRange(meta.Warnings);
            }

            // Case-insensitive lookup, so redefining "boiler" updates a stored "Boiler".
            var isUpdate = CompiledPanels.ContainsKey(meta.Name);
            // Limits apply only to new names. Example: VisuLimit 5 with 5 panels stored rejects a
            // sixth name, but redefining one of the five still succeeds.
            if (!isUpdate && CompiledPanels.Count >= TierLimits.VisuLimit)
            {
                result.Success = false;
                result.Message = $"Tier limit reached. Max {TierLimits.VisuLimit} panel(s). "
                    + "Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel</a>";
                return result;
            }

            // Adding would raise the artifact count by one, so the check uses current count + 1.
            if (!isUpdate && LicenseManager.GetCurrentArtifactCount() + 1 > TierLimits.ArtifactLimit)
            {
                result.Success = false;
                result.Message = $"Artifact budget exceeded. Max {TierLimits.ArtifactLimit} artifact(s) allowed on this tier. "
                    + "Please contact Calrorel: <a href=\"https://calrorel.example/contact\">Calrorel</a>";
                return result;
            }

            // Only a Published panel has view topics and rules to clear. PublishPanelToMqtt below
            // republishes them from the new definition if it is Published.
            if (isUpdate && CompiledPanels.TryGetValue(meta.Name, out var existing) && existing.State == VisuState.Published)
            {
                RetractVisuTopics(existing);
                VisuRuleGenerator.RemoveRules(existing.Name);
            }

            // Rewrites the file from its own contents, replacing the block with this name, so this
            // runs independently of CompiledPanels.
            PersistToFile(meta);
            StorePanelInMemory(meta);
            PublishPanelToMqtt(meta);

            result.Success = true;
            result.Message = meta.Name;
            result.EntityName = meta.Name;
            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Unexpected error adding single panel.";
            result.Errors.Add(ex.Message);
            return result;
        }
    }

    /// <summary>
    /// Lookup uses the trimmed name and ignores case. A Published panel's view topics and rules are
    /// cleared, the panel is dropped from both in-memory collections, the file is rewritten from
    /// CompiledPanels, and the retained source topic is emptied.
    /// </summary>
    public static CommandResult RemoveVisu(string visuName)
    {
        var result = new CommandResult();
        try
        {
            visuName = visuName.Trim();
            if (!CompiledPanels.TryGetValue(visuName, out var meta))
            {
                result.Success = false;
                result.Message = $"Panel '{visuName}' not found.";
                return result;
            }

            if (meta.State == VisuState.Published)
            {
                RetractVisuTopics(meta);
                VisuRuleGenerator.RemoveRules(visuName);
            }

            CompiledPanels.Remove(visuName);
            // Visus holds raw text only, so entries are matched by the name read from their header
            // line.
            Visus.RemoveAll(s => GetVisuName(s)?.Equals(visuName, StringComparison.OrdinalIgnoreCase) == true);

            PersistAllToFile();
            // Only the retained source topic needs clearing; the other two source topics are
            // published without retain.
            StationRuntime.SendPublishOfTopic($"$SYS/Calrorel/Visus/{visuName}", string.Empty, _brokerClientId, qos: 1, retain: true);

            result.Success = true;
            result.Message = visuName;
            // Message holds the trimmed argument and EntityName the stored spelling. Example:
            // removing "boiler" stored as "Boiler" gives Message "boiler" and EntityName "Boiler".
            result.EntityName = meta.Name;
            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Unexpected error removing panel.";
            result.Errors.Add(ex.Message);
            return result;
        }
    }

    /// <summary>
    /// Clears view topics and rules for Published panels and empties the retained source topic of
    /// every panel, then clears memory. The file is truncated directly rather than rebuilt.
    /// </summary>
    public static CommandResult RemoveAllVisus()
    {
        var result = new CommandResult();
        try
        {
            foreach (var meta in CompiledPanels.Values.ToList())
            {
                if (meta.State == VisuState.Published)
                {
                    RetractVisuTopics(meta);
                    VisuRuleGenerator.RemoveRules(meta.Name);
                }
                StationRuntime.SendPublishOfTopic($"$SYS/Calrorel/Visus/{meta.Name}", string.Empty, _brokerClientId, qos: 1, retain: true);
            }

            CompiledPanels.Clear();
            Visus.Clear();
            File.WriteAllText(_visuFilePath, string.Empty);

            result.Success = true;
            result.Message = "All panels removed.";
            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Unexpected error removing all panels.";
            result.Errors.Add(ex.Message);
            return result;
        }
    }

    public static CommandResult UpdateVisuState(string visuName, string stateStr)
    {
        var result = new CommandResult();
        try
        {
            visuName = visuName.Trim();
            if (!CompiledPanels.TryGetValue(visuName, out var meta))
            {
                result.Success = false;
                result.Message = $"Panel '{visuName}' not found.";
                return result;
            }

            // Any other string becomes Draft. Example: "published" maps to Published, while
            // "publish" or "live" map to Draft.
            var newState = stateStr.ToUpperInvariant() switch
            {
                "PUBLISHED" => VisuState.Published,
                "ARCHIVED" => VisuState.Archived,
                _ => VisuState.Draft
            };

            var oldState = meta.State;
            meta.State = newState;
            // Definition is what rule generation receives, so its state is kept in step with the
            // meta.
            meta.Definition.State = newState;
            meta.LastUpdated = DateTime.UtcNow;
            // The state is written into the source, so the file and a reload keep it: an existing
            // WITH STATE clause is rewritten, otherwise one is added to the DEFINE line.
            var stateClause = $"WITH STATE {newState.ToString().ToUpperInvariant()}";
            // Example: with no clause, "DEFINE PANEL Boiler" becomes "DEFINE PANEL Boiler WITH
            // STATE PUBLISHED". If the source has neither a clause nor a header line, it stays
            // unchanged.
            meta.SourceText = PanelStateClause.IsMatch(meta.SourceText)
                ? PanelStateClause.Replace(meta.SourceText, stateClause, 1)
                : PanelHeaderLine.Replace(meta.SourceText, m => $"{m.Value} {stateClause}", 1);
            // Refreshes the Visus entry with the rewritten source; nothing is published here.
            StorePanelInMemory(meta);

            // Only transitions act. Published to Published changes no topics, and Draft to
            // Archived publishes nothing.
            if (oldState == VisuState.Published && newState != VisuState.Published)
            {
                RetractVisuTopics(meta);
                VisuRuleGenerator.RemoveRules(visuName);
            }

            if (newState == VisuState.Published && oldState != VisuState.Published)
            {
                PublishVisuTopics(meta);
                VisuRuleGenerator.GenerateAndInstallRules(meta.Definition);
            }

            // The whole file is rebuilt from CompiledPanels, so it holds the new state clause.
            PersistAllToFile();

            result.Success = true;
            result.Message = $"Panel '{visuName}' state updated to {newState}.";
            result.EntityName = meta.Name;
            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Unexpected error updating panel state.";
            result.Errors.Add(ex.Message);
            return result;
        }
    }

    /// <summary>
    /// Splits at the first run of spaces into a name and a state, so names containing spaces cannot
    /// be given. Example: "My Panel PUBLISHED" yields name "My" and state "Panel PUBLISHED", which
    /// maps to Draft.
    /// </summary>
    public static CommandResult UpdateVisuStateCommand(string argument)
    {
        if (string.IsNullOrWhiteSpace(argument))
            return new CommandResult { Success = false, Message = "Usage: -updateVisuState <panelName> <DRAFT|PUBLISHED|ARCHIVED>" };

        var parts = argument.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
            return new CommandResult { Success = false, Message = "Usage: -updateVisuState <panelName> <DRAFT|PUBLISHED|ARCHIVED>" };

        return UpdateVisuState(parts[0], parts[1]);
    }

    /// <summary>
    /// Republishes every stored panel in full: source topics, view topics and rules for Published
    /// ones, and a catalog broadcast per panel, so n panels schedule n broadcasts.
    /// </summary>
    public static CommandResult ListPanels()
    {
        var result = new CommandResult();
        try
        {
            foreach (var meta in CompiledPanels.Values)
            {
                PublishPanelToMqtt(meta);
            }

            result.Success = true;
            result.Message = $"Published {CompiledPanels.Count} panel(s).";
            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = "Error listing panels: " + ex.Message;
            result.Errors.Add(ex.Message);
            return result;
        }
    }

    /// <summary>
    /// Recompiles each panel from its stored source but keeps state, visibility and share lists
    /// from the current meta. Source topics are republished, and view topics and rules too for
    /// Published panels. A single catalog broadcast follows once all panels are done.
    /// </summary>
    public static CommandResult RefreshVisu()
    {
        var result = new CommandResult();
        var refreshed = 0;
        var skipped = 0;
        var errors = new List<string>();
        try
        {
            foreach (var name in CompiledPanels.Keys.ToList())
            {
                // Works on a snapshot of the names, and the lookup guards against a name no longer
                // being present.
                if (!CompiledPanels.TryGetValue(name, out var meta))
                    continue;

                try
                {
                    var recompiled = ParseAndCompile(meta.SourceText);
                    if (recompiled == null)
                    {
                        errors.Add($"Panel '{name}': recompile returned null — source may be malformed.");
                        skipped++;
                        continue;
                    }

                    // The new meta takes these from the old one, not from the reparsed text.
                    recompiled.State = meta.State;
                    recompiled.Visibility = meta.Visibility;
                    recompiled.SharedGroups = meta.SharedGroups;
                    recompiled.SharedUsers = meta.SharedUsers;
                    CompiledPanels[name] = recompiled;

                    StationRuntime.SendPublishOfTopic($"$SYS/Calrorel/Visus/{name}", recompiled.SourceText,
                        _brokerClientId, qos: 1, retain: true);
                    if (recompiled.State == VisuState.Published)
                    {
                        PublishVisuTopics(recompiled);
                        VisuRuleGenerator.GenerateAndInstallRules(recompiled.Definition);
                    }

                    refreshed++;
                }
                catch (Exception ex)
                {
                    errors.Add($"Panel '{name}': {ex.Message}");
                    skipped++;
                }
            }

            Task.Run(() => OnBroadcastCatalog?.Invoke(null));

            // Success stays true even when every panel is skipped; failures appear in Message and
            // Errors.
            result.Success = true;
            result.Message = $"Refreshed {refreshed} panel(s), {skipped} skipped." +
                             (errors.Count > 0 ? $" Errors: {string.Join("; ", errors)}" : string.Empty);
            result.Errors = errors;
            result.EntityName = string.Join("\n", CompiledPanels.Keys);
            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Unexpected error during refresh: {ex.Message}";
            result.Errors.Add(ex.Message);
            return result;
        }
    }

    /// <summary>
    /// Returns the stored source text in Message. The name is trimmed, and the lookup ignores case;
    /// a miss lists the available names.
    /// </summary>
    public static CommandResult GetVisuCode(string panelName)
    {
        var result = new CommandResult();
        if (string.IsNullOrWhiteSpace(panelName))
        {
            result.Success = false;
            result.Message = "Panel name cannot be empty.";
            return result;
        }

        if (!CompiledPanels.TryGetValue(panelName.Trim(), out var meta))
        {
            result.Success = false;
            result.Message = $"Panel '{panelName}' not found.";
            result.Errors.Add($"Available panels: {string.Join(", ", CompiledPanels.Keys)}");
            return result;
        }

        result.Success = true;
        result.Message = meta.SourceText;
        return result;
    }

    /// <summary>
    /// A "lot64:" prefix (any case) means the rest is base64 of UTF-8 text; anything else is
    /// unescaped like AddVisu. Unlike AddVisu, an input with no blocks is rejected here, every
    /// block goes through the loop even when there is only one, and warnings are not collected.
    /// </summary>
    public static CommandResult AddVisuFile(string argument)
    {
        var result = new CommandResult();
        try
        {
            if (string.IsNullOrWhiteSpace(argument))
            {
                result.Success = false;
                result.Message = "Usage: -addVisuFile lot64:<base64-encoded .lot file content>";
                return result;
            }

            string visuText;
            var trimmedArg = argument.Trim();

            if (trimmedArg.StartsWith("lot64:", StringComparison.OrdinalIgnoreCase))
            {
                // The part after the prefix is trimmed, so whitespace after the colon is accepted.
                var base64Part = trimmedArg["lot64:".Length..].Trim();
                try
                {
                    var bytes = Convert.FromBase64String(base64Part);
                    visuText = Encoding.UTF8.GetString(bytes);
                }
                catch (FormatException ex)
                {
                    result.Success = false;
                    result.Message = $"Invalid base64 payload: {ex.Message}. Ensure the .lot file is base64-encoded without padding issues.";
                    return result;
                }
            }
            else
            {
                visuText = UnescapeVisuText(trimmedArg);
            }

            var chunks = SplitVisusText(visuText);
            if (chunks.Count == 0)
            {
                result.Success = false;
                result.Message = "No DEFINE PANEL blocks found in the uploaded file.";
                return result;
            }

            var success = new List<string>();
            var errors = new List<string>();
            foreach (var chunk in chunks)
            {
                var chunkResult = AddSingleVisu(chunk);
                if (chunkResult.Success)
                {
                    success.Add(chunkResult.Message);
                }
                else
                {
                    errors.AddRange(chunkResult.Errors.Count > 0
                        ? chunkResult.Errors
                        : new List<string> { chunkResult.Message });
                }
            }

            result.Success = success.Count > 0;
            result.Message = success.Count > 0
                ? $"Deployed {success.Count} panel(s): {string.Join(", ", success)}"
                : "No panels were deployed successfully.";
            result.Errors = errors;
            result.EntityName = string.Join("\n", success);
            return result;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Message = $"Unexpected error processing visu file: {ex.Message}";
            result.Errors.Add(ex.Message);
            return result;
        }
    }

    /// <summary>
    /// Returns null only when parsing fails. A compile exception is logged without awaiting and
    /// gives a meta with empty CompiledA2UI. Such a panel is still stored and its source published,
    /// but PublishVisuTopics sends no view topics for it.
    /// </summary>
    private static PanelMeta? ParseAndCompile(string source)
    {
        var parseResult = LoTVParser.Parse(source);
        if (!parseResult.Success || parseResult.Panel == null)
            return null;

        var panel = parseResult.Panel;
        string compiledA2UI;
        try
        {
            compiledA2UI = A2UICompiler.Compile(panel);
        }
        catch (Exception ex)
        {
            _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                nameof(A2UICompiler), $"Compilation failed for '{panel.Name}': {ex.Message}",
                "Panel: {PanelName}", panel.Name);
            compiledA2UI = string.Empty;
        }

        // SourceText is the given block unchanged; state, visibility and share lists come from the
        // parsed panel.
        return new PanelMeta
        {
            Name = panel.Name,
            State = panel.State,
            Visibility = panel.Visibility,
            SharedGroups = panel.SharedGroups,
            SharedUsers = panel.SharedUsers,
            SourceText = source,
            CompiledA2UI = compiledA2UI,
            Definition = panel,
            LastUpdated = DateTime.UtcNow,
            Warnings = parseResult.Warnings ?? new()
        };
    }

    /// <summary>
    /// Replaces the panel by name in both collections; the Visus entry is removed and re-added at
    /// the end.
    /// </summary>
    private static void StorePanelInMemory(PanelMeta meta)
    {
        CompiledPanels[meta.Name] = meta;
        Visus.RemoveAll(s => GetVisuName(s)?.Equals(meta.Name, StringComparison.OrdinalIgnoreCase) == true);
        Visus.Add(meta.SourceText);
    }

    /// <summary>
    /// Sends the source on three topics. The $SYS Visus topic uses qos 1 and retain, so late
    /// subscribers still get it; the other two use qos 0 without retain.
    /// </summary>
    private static void PublishPanelToMqtt(PanelMeta meta)
    {
        StationRuntime.SendPublishOfTopic($"$SYS/Calrorel/Visus/{meta.Name}", meta.SourceText,
            _brokerClientId, qos: 1, retain: true);

        StationRuntime.SendPublishOfTopic($"$SYS/Calrorel/VoT/Panels/{meta.Name}", meta.SourceText,
            _brokerClientId, qos: 0, retain: false);

        StationRuntime.SendPublishOfTopic($"$SYS/Calrorel/Visu/{meta.Name}", meta.SourceText,
            _brokerClientId, qos: 0, retain: false);

        if (meta.State == VisuState.Published)
        {
            PublishVisuTopics(meta);
            VisuRuleGenerator.GenerateAndInstallRules(meta.Definition);
        }

        Task.Run(() => OnBroadcastCatalog?.Invoke(null));
    }

    /// <summary>
    /// Does nothing if compilation produced no output. Public writes one topic, Shared one per
    /// group and one per listed user, and Private one per listed user. Any other visibility value
    /// publishes nothing.
    /// </summary>
    private static void PublishVisuTopics(PanelMeta meta)
    {
        if (string.IsNullOrEmpty(meta.CompiledA2UI)) return;
        var a2ui = meta.CompiledA2UI;

        switch (meta.Visibility)
        {
            case VisibilityMode.Public:
                StationRuntime.SendPublishOfTopic($"$Visu/Public/{meta.Name}", a2ui,
                    _brokerClientId, qos: 1, retain: true);
                break;

            case VisibilityMode.Shared:
                if (meta.SharedGroups.Count > 0)
                {
                    foreach (var group in meta.SharedGroups)
                    {
                        StationRuntime.SendPublishOfTopic($"$Visu/Groups/{group}/{meta.Name}", a2ui,
                            _brokerClientId, qos: 1, retain: true);
                    }
                }
                foreach (var user in meta.SharedUsers)
                {
                    StationRuntime.SendPublishOfTopic($"$Visu/Users/{user}/{meta.Name}", a2ui,
                        _brokerClientId, qos: 1, retain: true);
                }
                break;

            case VisibilityMode.Private:
                foreach (var user in meta.SharedUsers)
                {
                    StationRuntime.SendPublishOfTopic($"$Visu/Users/{user}/{meta.Name}", a2ui,
                        _brokerClientId, qos: 1, retain: true);
                }
                break;
        }
    }

    /// <summary>
    /// Sends empty retained messages to the same topics PublishVisuTopics uses, even when
    /// CompiledA2UI is empty. Topics come from this meta's visibility and lists, so callers pass
    /// the old meta before replacing it.
    /// </summary>
    private static void RetractVisuTopics(PanelMeta meta)
    {
        switch (meta.Visibility)
        {
            case VisibilityMode.Public:
                StationRuntime.SendPublishOfTopic($"$Visu/Public/{meta.Name}", string.Empty,
                    _brokerClientId, qos: 1, retain: true);
                break;

            case VisibilityMode.Shared:
                foreach (var group in meta.SharedGroups)
                {
                    StationRuntime.SendPublishOfTopic($"$Visu/Groups/{group}/{meta.Name}", string.Empty,
                        _brokerClientId, qos: 1, retain: true);
                }
                foreach (var user in meta.SharedUsers)
                {
                    StationRuntime.SendPublishOfTopic($"$Visu/Users/{user}/{meta.Name}", string.Empty,
                        _brokerClientId, qos: 1, retain: true);
                }
                break;

            case VisibilityMode.Private:
                foreach (var user in meta.SharedUsers)
                {
                    StationRuntime.SendPublishOfTopic($"$Visu/Users/{user}/{meta.Name}", string.Empty,
                        _brokerClientId, qos: 1, retain: true);
                }
                break;
        }
    }

    /// <summary>
    /// Example: a file holding blocks [A, B] becomes [B, A] after A is updated. Blocks are matched
    /// by the name read from their header line and joined by a blank line.
    /// </summary>
    private static void PersistToFile(PanelMeta meta)
    {
        var existing = File.Exists(_visuFilePath) ? File.ReadAllText(_visuFilePath) : string.Empty;
        var chunks = SplitVisusText(existing);
        chunks.RemoveAll(c => GetVisuName(c)?.Equals(meta.Name, StringComparison.OrdinalIgnoreCase) == true);
        chunks.Add(meta.SourceText.Trim());
        File.WriteAllText(_visuFilePath, string.Join(Environment.NewLine + Environment.NewLine, chunks));
    }

    /// <summary>
    /// Replaces the whole file with the panels in memory. Blocks present in the file but not
    /// loaded, such as ones skipped at startup, are dropped by this write.
    /// </summary>
    private static void PersistAllToFile()
    {
        var sources = CompiledPanels.Values.Select(m => m.SourceText.Trim()).ToList();
        File.WriteAllText(_visuFilePath, string.Join(Environment.NewLine + Environment.NewLine, sources));
    }

    /// <summary>
    /// Lists only Published panels visible to the user. A null user has no groups, so it sees only
    /// public panels and those naming it in SharedUsers. The JSON has username, panels and
    /// computedAt; title falls back to the name, and times are UTC with a literal Z appended.
    /// </summary>
    public static string BuildCatalogJson(string username, MQTTUser? user)
    {
        var userGroups = user?.Groups ?? new List<string>();
        var computedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");

        var panels = CompiledPanels.Values
            .Where(m => m.State == VisuState.Published && IsVisibleTo(m, username, userGroups))
            .Select(m => new
            {
                name = m.Name,
                title = m.Definition?.Title ?? m.Name,
                visibility = m.Visibility.ToString().ToLowerInvariant(),
                state = "published",
                viewTopic = ResolveViewTopic(m, username, userGroups),
                publishedAt = m.LastUpdated.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            })
            .ToList();

        return JsonSerializer.Serialize(new
        {
            username,
            panels,
            computedAt
        });
    }

    public static void PublishCatalogForUser(string username, MQTTUser? user)
    {
        var catalog = BuildCatalogJson(username, user);
        // BuildCatalogJson never returns null, so this check always passes. All users' catalogs
        // share one unretained topic; the broker hands each only to its user's clients.
        if (catalog != null)
        {
            StationRuntime.SendPublishOfTopic("$Visu/Catalog", catalog, _brokerClientId, qos: 0, retain: false);
        }
    }

    /// <summary>
    /// All comparisons ignore case. Shared matches a listed user or any overlapping group, Private
    /// matches listed users only and ignores groups, and unknown values match nothing.
    /// </summary>
    private static bool IsVisibleTo(PanelMeta meta, string username, List<string> userGroups)
    {
        return meta.Visibility switch
        {
            VisibilityMode.Public => true,
            VisibilityMode.Shared =>
                meta.SharedUsers.Any(u => string.Equals(u, username, StringComparison.OrdinalIgnoreCase)) ||
                meta.SharedGroups.Any(g => userGroups.Any(ug => string.Equals(ug, g, StringComparison.OrdinalIgnoreCase))),
            VisibilityMode.Private =>
                meta.SharedUsers.Any(u => string.Equals(u, username, StringComparison.OrdinalIgnoreCase)),
            _ => false
        };
    }

    /// <summary>
    /// Returns the topic PublishVisuTopics used for this user. For a Shared panel, a matching group
    /// wins even if the user is also listed. When called from BuildCatalogJson, a non-public panel
    /// that reaches the last line always has a matching SharedUsers entry, so the username fallback
    /// is not used there.
    /// </summary>
    private static string ResolveViewTopic(PanelMeta meta, string username, List<string> userGroups)
    {
        if (meta.Visibility == VisibilityMode.Public)
            return $"$Visu/Public/{meta.Name}";

        // Group topics are published for Shared panels only, and user topics under the
        // SharedUsers spelling of the name.
        var matchedGroup = meta.Visibility != VisibilityMode.Shared ? null : meta.SharedGroups.FirstOrDefault(g =>
            userGroups.Any(ug => string.Equals(ug, g, StringComparison.OrdinalIgnoreCase)));
        if (matchedGroup != null)
            return $"$Visu/Groups/{matchedGroup}/{meta.Name}";

        var sharedUser = meta.SharedUsers.FirstOrDefault(u => string.Equals(u, username, StringComparison.OrdinalIgnoreCase));
        return $"$Visu/Users/{sharedUser ?? username}/{meta.Name}";
    }

    /// <summary>
    /// Null or blank input is returned as is. Blocks are trimmed by the split, and several blocks
    /// are rejoined with a blank line.
    /// </summary>
    public static string? EnsureAgentPanelPublishingDefaults(string? definition)
    {
        if (string.IsNullOrWhiteSpace(definition))
            return definition;

        var chunks = SplitVisusText(definition);
        if (chunks.Count == 0)
            return definition;

        if (chunks.Count == 1)
            return EnsureAgentPanelPublishingDefaultsSingle(chunks[0]);

        return string.Join(Environment.NewLine + Environment.NewLine,
            chunks.Select(EnsureAgentPanelPublishingDefaultsSingle));
    }

    /// <summary>
    /// Forces every WITH STATE and WITH VISIBILITY clause in the block to PUBLISHED and PUBLIC, not
    /// only the panel's own. A missing clause is inserted as its own line before the first ADD
    /// COMPONENT line, and nothing is inserted if there is none. Example: "DEFINE PANEL X\nADD
    /// COMPONENT ..." becomes "DEFINE PANEL X\nWITH STATE PUBLISHED\nWITH VISIBILITY PUBLIC\nADD
    /// COMPONENT ...".
    /// </summary>
    private static string EnsureAgentPanelPublishingDefaultsSingle(string chunk)
    {
        var text = AgentPanelStateNonPublished.Replace(chunk, "WITH STATE PUBLISHED");

        if (!AgentPanelStateAny.IsMatch(text))
        {
            var anchor = AgentFirstAddComponent.Match(text);
            if (anchor.Success)
                text = text.Insert(anchor.Index, "WITH STATE PUBLISHED\n");
        }

        text = AgentPanelVisibilityNonPublic.Replace(text, "WITH VISIBILITY PUBLIC");

        if (!AgentPanelVisibilityAny.IsMatch(text))
        {
            var anchor = AgentFirstAddComponent.Match(text);
            if (anchor.Success)
                text = text.Insert(anchor.Index, "WITH VISIBILITY PUBLIC\n");
        }

        return text;
    }

    /// <summary>
    /// Splits before each DEFINE line via a lookahead, so each block keeps its header. Without
    /// Multiline, ^ means only the start of the text. Non-blank text before the first DEFINE
    /// becomes its own block, and pieces are trimmed with blanks dropped. Example: "notes\nDEFINE
    /// PANEL A\nDEFINE PANEL B" gives ["notes", "DEFINE PANEL A", "DEFINE PANEL B"].
    /// </summary>
    private static List<string> SplitVisusText(string text)
    {
        const string pattern = @"(?=(?:^|\n)\s*DEFINE\s+(?:VISU|PANEL)\b)";
        return Regex.Split(text ?? string.Empty, pattern, RegexOptions.IgnoreCase)
            .Select(p => p.Trim())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .ToList();
    }

    /// <summary>
    /// Reads the name from the first line and matches only a single space between DEFINE and the
    /// keyword. A quoted name is taken between the first pair of quotes, so "DEFINE PANEL \"My
    /// Panel\"" gives My Panel. Otherwise the first word is used with quotes trimmed, so "DEFINE
    /// PANEL Boiler WITH STATE DRAFT" gives Boiler.
    /// </summary>
    private static string? GetVisuName(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Trim also removes the carriage return left by a CRLF line ending.
        var firstLine = text.Split('\n').First().Trim();

        string? afterKeyword = null;
        if (firstLine.StartsWith("DEFINE PANEL", StringComparison.OrdinalIgnoreCase))
            afterKeyword = firstLine["DEFINE PANEL".Length..].TrimStart();
        else if (firstLine.StartsWith("DEFINE VISU", StringComparison.OrdinalIgnoreCase))
            afterKeyword = firstLine["DEFINE VISU".Length..].TrimStart();

        if (afterKeyword == null) return null;

        if (afterKeyword.StartsWith("\""))
        {
            var closeQuote = afterKeyword.IndexOf('"', 1);
            if (closeQuote > 1)
                return afterKeyword.Substring(1, closeQuote - 1);
        }

        var spaceParts = afterKeyword.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (spaceParts.Length == 0) return null;

        return spaceParts[0].Trim('"');
    }

    /// <summary>
    /// Only the two-character sequence backslash-n is converted; other escapes stay as they are,
    /// including backslash-n inside quoted strings.
    /// </summary>
    private static string UnescapeVisuText(string text) => text.Replace("\\n", "\n");
}
