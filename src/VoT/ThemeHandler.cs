using TalroTix.Commands;
using TalroTix.Station;

namespace TalroTix.VoT;

/// <summary>
/// Manages the lifecycle of VoT themes and theme variants.
///
/// Backing store: the Vot.Themes source file in the station's bin folder.
///
/// On every add/remove operation the handler:
///   1. Updates the in-memory registry (Themes[] + CompiledThemes{} + ParsedThemes{} + ParsedVariants{})
///   2. Writes all source texts back to Vot.Themes
///   3. Publishes a retained MQTT message — available to any browser/device on connect
///
/// MQTT topics:
///   $SYS/Calrorel/VoT/Themes/{ThemeName}                              ← compiled JSON
///   $SYS/Calrorel/VoT/ThemeVariants/{ComponentType}/{Variant}         ← compiled JSON
///
/// On station startup (Initialize):
///   - Reads Vot.Themes, creating it empty when missing
///   - Compiles, registers and publishes each block as a retained MQTT message
///     so browsers see them immediately on connect
/// </summary>
public static class ThemeHandler
{
    // ─── In-memory stores ────────────────────────────────────────────────────

    /// <summary>Raw source text for every registered theme</summary>
    public static List<string> Themes { get; private set; } = new();

    /// <summary>Theme source text, keyed by theme name</summary>
    public static Dictionary<string, string> CompiledThemes { get; private set; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Parsed theme definitions, keyed by theme name</summary>
    public static Dictionary<string, ThemeDefinition> ParsedThemes { get; private set; }
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Parsed theme variants, keyed by "Component:Variant"</summary>
    public static Dictionary<string, ThemeVariantDefinition> ParsedVariants { get; private set; }
        = new(StringComparer.OrdinalIgnoreCase);

    // ─── MQTT topic ───────────────────────────────────────────────────────────
    // Two separate namespaces so clients can subscribe to exactly what they need:
    //   $SYS/Calrorel/VoT/Themes/ThemeName              → design token bundle (theme files only)
    //   $SYS/Calrorel/VoT/ThemeVariants/Component/Var   → per-instance token overrides (variant files only)

    private const string TopicThemes    = "$SYS/Calrorel/VoT/Themes/";
    /// <summary>
    /// Variant topics have two levels, Component then Variant. A component or variant name
    /// containing '/' would add extra topic levels.
    /// </summary>
    private const string TopicVariants  = "$SYS/Calrorel/VoT/ThemeVariants/";
    private const string BrokerClientId = "ThemeHandler";

    private static string? _themeFilePath; // theme source file path, set at init

    // ─── Lifecycle ───────────────────────────────────────────────────────────

    /// <summary>
    /// Called once at station startup.
    /// Loads the Vot.Themes source file; each block is compiled and published as a
    /// retained MQTT message so any browser or device that connects after startup
    /// immediately receives the theme.
    /// </summary>
    public static void Initialize()
    {
        var binPath = Path.Combine(StationRuntime.CFBasePath, "bin");
        Directory.CreateDirectory(binPath);

        // Every later persist and clear writes to this path, so Initialize must run before
        // AddTheme, RemoveTheme or RemoveAllThemes.
        _themeFilePath = Path.Combine(binPath, "Vot.Themes");

        // Synchronous: compile and publish all themes and variants from the file
        LoadFromFile(_themeFilePath);
    }

    private static void LoadFromFile(string filePath)
    {
        // The file is read before it is created, so a first start loads nothing and writes an
        // empty file.
        string text = File.Exists(filePath) ? File.ReadAllText(filePath) : string.Empty;

        if (!File.Exists(filePath))
            File.WriteAllText(filePath, string.Empty);

        // Blocks are published in file order, and each compile sees only the themes registered so
        // far. A child listed before its parent is published without the inherited tokens.
        ParseAndRegisterAll(text, publishToMqtt: true);
    }

    private static void ParseAndRegisterAll(string text, bool publishToMqtt)
    {
        var blocks = ThemeParser.SplitBlocks(text);
        foreach (var block in blocks)
        {
            var result = ThemeParser.Parse(block);
            // Blocks that fail to parse at startup are skipped without logging. They also drop out
            // of the file at the next PersistAll.
            if (!result.Success) continue;

            if (result.IsVariant)
                StoreVariant(result.Variant!, publishToMqtt);
            else
                StoreTheme(result.Theme!, publishToMqtt);
        }
    }

    // ─── ADD ─────────────────────────────────────────────────────────────────

    /// <summary>
    /// Parses, compiles, persists, and publishes a theme or variant.
    ///
    /// Unit: accepts raw source text — DEFINE THEME or DEFINE THEME_VARIANT
    /// Unit: stores back to the theme source file
    /// Unit: publishes retained MQTT message to TopicThemes
    /// </summary>
    public static CommandResult AddTheme(string themeText)
    {
        CommandResult result = new();
        try
        {
            // Any literal backslash-n in the text becomes a newline, including one inside a quoted
            // value.
            themeText = UnescapeText(themeText);

            // Unit: parse all blocks
            var blocks = ThemeParser.SplitBlocks(themeText);
            if (blocks.Count == 0)
            {
                result.Success = false;
                result.Message = "No DEFINE THEME or DEFINE THEME_VARIANT blocks found.";
                return result;
            }

            // Holds the name of the last block stored, so the success message names only that one
            // block.
            string? lastName = null;
            var names = new List<string>();
            foreach (var block in blocks)
            {
                var parsed = ThemeParser.Parse(block);
                // A failed block does not stop the others. The result can be Success with Errors
                // filled in.
                if (!parsed.Success)
                {
                    result.Errors.AddRange(parsed.Errors);
                    continue;
                }

                if (parsed.IsVariant)
                {
                    StoreVariant(parsed.Variant!, publishToMqtt: true);
                    lastName = parsed.Variant!.FullKey;
                }
                else
                {
                    // Storing also publishes right away. Themes that extend this one are not
                    // republished and keep the parent values from their last compile.
                    StoreTheme(parsed.Theme!, publishToMqtt: true);
                    lastName = parsed.Theme!.Name;
                }
                names.Add(lastName);
            }

            // Unit: persist all themes and variants back to file
            PersistAll();

            result.Success = lastName != null;
            result.Message = lastName ?? "";
            result.EntityName = string.Join("\n", names);
        }
        catch (Exception e)
        {
            result.Success = false;
            result.Message = "Error adding theme: " + e.Message;
            result.Errors.Add(e.Message);
        }
        return result;
    }

    // ─── REMOVE ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Removes a theme and publishes an empty retained payload to signal deletion.
    /// </summary>
    public static CommandResult RemoveTheme(string themeName)
    {
        CommandResult result = new();
        try
        {
            themeName = themeName.Trim().Trim('"');

            // Only themes are looked up here. Variant names are not found, and this method never
            // removes variants.
            if (!CompiledThemes.ContainsKey(themeName))
            {
                result.Success = false;
                result.Message = $"Theme '{themeName}' not found.";
                return result;
            }
            // The retained topic carries the name as the theme defines it, whatever case was typed.
            themeName = ParsedThemes[themeName].Name;

            CompiledThemes.Remove(themeName);
            ParsedThemes.Remove(themeName);
            Themes.RemoveAll(t =>
                string.Equals(ThemeParser.ExtractName(t), themeName, StringComparison.OrdinalIgnoreCase));

            PersistAll();

            // Clear the MQTT retained message so browsers get nothing on next connect
            StationRuntime.SendPublishOfTopic(TopicThemes + themeName, string.Empty,
                clientid: BrokerClientId, qos: 1, retain: true);

            result.Success = true;
            result.Message = themeName;
            result.EntityName = themeName;
        }
        catch (Exception e)
        {
            result.Success = false;
            result.Message = "Error removing theme: " + e.Message;
            result.Errors.Add(e.Message);
        }
        return result;
    }

    public static CommandResult RemoveAllThemes()
    {
        CommandResult result = new();
        try
        {
            // Unit: clear MQTT retained messages so browsers stop receiving stale data
            foreach (var name in CompiledThemes.Keys.ToList())
                StationRuntime.SendPublishOfTopic(TopicThemes + name, string.Empty,
                    clientid: BrokerClientId, qos: 1, retain: true);
            // ToList snapshots the values, so the collection is not enumerated while publishing.
            foreach (var variant in ParsedVariants.Values.ToList())
                StationRuntime.SendPublishOfTopic(TopicVariants + variant.Component + "/" + variant.Variant, string.Empty,
                    clientid: BrokerClientId, qos: 1, retain: true);

            CompiledThemes.Clear();
            ParsedThemes.Clear();
            ParsedVariants.Clear();
            Themes.Clear();
            // Truncates the file instead of calling PersistAll, which leaves an empty file that
            // LoadFromFile accepts.
            File.WriteAllText(_themeFilePath!, string.Empty);

            result.Success = true;
            result.Message = "All themes removed successfully.";
        }
        catch (Exception e)
        {
            result.Success = false;
            result.Message = "Error removing all themes: " + e.Message;
            result.Errors.Add(e.Message);
        }
        return result;
    }

    // ─── LIST ────────────────────────────────────────────────────────────────

    /// <summary>
    /// Re-publishes all compiled themes and variants to their respective topics.
    /// </summary>
    public static CommandResult ListThemes()
    {
        CommandResult result = new();
        try
        {
            // Each theme is compiled against the full registry, so the inheritance output here can
            // differ from the startup publish.
            foreach (var theme in ParsedThemes.Values)
                PublishTheme(theme);

            foreach (var variant in ParsedVariants.Values)
                PublishVariant(variant);

            result.Success = true;
            result.Message = ParsedThemes.Count + ParsedVariants.Count > 0
                ? $"Published {ParsedThemes.Count} theme(s) and {ParsedVariants.Count} variant(s)."
                : "No themes registered.";
        }
        catch (Exception e)
        {
            result.Success = false;
            result.Message = "Error listing themes: " + e.Message;
            result.Errors.Add(e.Message);
        }
        return result;
    }

    // ─── Private helpers ─────────────────────────────────────────────────────

    /// <summary>
    /// Stores a theme in the in-memory registry and optionally publishes it via MQTT.
    /// </summary>
    private static void StoreTheme(ThemeDefinition theme, bool publishToMqtt)
    {
        // Keyed by Name, so re-adding a theme replaces the earlier one, ignoring case.
        CompiledThemes[theme.Name] = theme.SourceText!;
        ParsedThemes[theme.Name]   = theme;
        // Reparses every stored text to find a match by name. This keeps Themes at one entry per
        // theme, in the order of the latest update.
        Themes.RemoveAll(t =>
            string.Equals(ThemeParser.ExtractName(t), theme.Name, StringComparison.OrdinalIgnoreCase));
        Themes.Add(theme.SourceText!);

        if (publishToMqtt)
            PublishTheme(theme);
    }

    private static void StoreVariant(ThemeVariantDefinition variant, bool publishToMqtt)
    {
        // A variant is never added to Themes or CompiledThemes. PersistAll reads variants from
        // this store.
        ParsedVariants[variant.FullKey] = variant;

        if (publishToMqtt)
            PublishVariant(variant);
    }

    /// <summary>
    /// Serialises all in-memory theme and variant source texts back to Vot.Themes.
    /// Called after ADD / REMOVE to keep the file consistent with the in-memory state.
    /// </summary>
    private static void PersistAll()
    {
        // Theme blocks are written first and variant blocks after them. On reload, a theme is then
        // always registered before any variant.
        var lines = CompiledThemes.Values
            .Select(t => t.Trim())
            .ToList();

        foreach (var v in ParsedVariants.Values)
        {
            // A variant whose trimmed text exactly matches text already written is not written
            // twice.
            if (!string.IsNullOrEmpty(v.SourceText) &&
                !lines.Any(p => p.Equals(v.SourceText.Trim(), StringComparison.Ordinal)))
                lines.Add(v.SourceText.Trim());
        }

        // Blocks are separated by a blank line. SplitBlocks splits on DEFINE THEME lines, so this
        // spacing is only for readability.
        File.WriteAllText(_themeFilePath!, string.Join(Environment.NewLine + Environment.NewLine, lines));
    }

    private static void PublishTheme(ThemeDefinition theme)
    {
        string compiled;
        try
        {
            // A failed compile is logged, and nothing is published for this theme. The topic keeps
            // whatever message was retained before.
            compiled = A2UIThemeCompiler.Compile(theme, ParsedThemes);
        }
        catch (Exception ex)
        {
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, BrokerClientId,
                "Compilation failed for theme '" + theme.Name + "': " + ex.Message,
                "Theme: {ThemeName}", theme.Name);
            return;
        }
        StationRuntime.SendPublishOfTopic(TopicThemes + theme.Name, compiled,
            clientid: BrokerClientId, qos: 1, retain: true);
    }

    private static void PublishVariant(ThemeVariantDefinition variant)
    {
        string compiled;
        try
        {
            compiled = A2UIThemeCompiler.CompileVariant(variant);
        }
        catch (Exception ex)
        {
            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, BrokerClientId,
                "Compilation failed for variant '" + variant.FullKey + "': " + ex.Message,
                "Variant: {VariantKey}", variant.FullKey);
            return;
        }
        // Sub-topic: ThemeVariants/Button/primary — separate from all theme retained messages
        StationRuntime.SendPublishOfTopic(
            TopicVariants + variant.Component + "/" + variant.Variant,
            compiled, clientid: BrokerClientId, qos: 1, retain: true);
    }

    /// <summary>Converts literal \n sequences (from CLI input) to real newlines.</summary>
    private static string UnescapeText(string text)
        => (text ?? string.Empty).Replace("\\n", "\n");
}
