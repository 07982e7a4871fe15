using System.Text;
using System.Text.Json;

namespace TalroTix.VoT;

/// <summary>
/// Compiles a fully-resolved ThemeDefinition into a JSON payload ready to be
/// published over MQTT.
///
/// JSON output shape:
/// {
///   "theme": {
///     "name":       "Dark",
///     "extends":    "Grayscale",                        // omitted when no inheritance
///     "jsonTokens": { "colorPrimary": "#111", ... },    // camelCase keys
///     "tokens":     { "--color-primary": "#111", ... }, // flat CSS custom properties
///     "modeTokens": {                                   // omitted when there are no WHEN MODE blocks
///       "dark": { "json": { ... }, "css": { ... } }
///     },
///     "mode": {                       // omitted when theme is plain (non-mode)
///       "mode":             "dark",   // or "light" / "auto"
///       "systemPreference": true,
///       "timeBased":        true,
///       "darkStart":        "21:00",
///       "darkEnd":          "06:00",
///       "timezone":         "UTC"
///     }
///   }
/// }
/// </summary>
public static class A2UIThemeCompiler
{
    public static string Compile(ThemeDefinition theme, IReadOnlyDictionary<string, ThemeDefinition>? allThemes = null)
    {
        allThemes ??= new Dictionary<string, ThemeDefinition>();

        // The visited set starts empty on every call, so a cycle is cut once per compile. Name
        // lookups ignore case, matching the ParsedThemes registry.
        var resolvedTokens = ResolveInheritance(theme, allThemes, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        var (jsonTokens, cssTokens) = BuildMaps(resolvedTokens);

        // Only the resolved base tokens inherit from parents. ModeTokens are taken from this theme
        // alone, and "extends" is emitted even when the parent is not in allThemes.
        var entry = new
        {
            name     = theme.Name,
            extends  = theme.Extends,
            jsonTokens  = jsonTokens,
            tokens      = cssTokens,
            modeTokens = theme.ModeTokens.Count > 0
                ? theme.ModeTokens.ToDictionary(
                    kvp => kvp.Key,
                    kvp => { var (json, css) = BuildMaps(kvp.Value); return (object)new { json, css }; },
                    StringComparer.OrdinalIgnoreCase)
                : null,
            mode        = BuildModeConfig(theme)
        };

        // The camelCase policy renames only the anonymous-object properties. Dictionary keys keep
        // the spelling TokenToJsonKey and TokenToCssVar gave them, because no DictionaryKeyPolicy
        // is set.
        return JsonSerializer.Serialize(new { theme = entry }, _json);
    }

    public static string CompileVariant(ThemeVariantDefinition variant)
    {
        // Variants have no inheritance or mode blocks, so their tokens go straight to the two
        // maps.
        var (jsonTokens, cssTokens) = BuildMaps(variant.Tokens);

        var entry = new
        {
            component  = variant.Component,
            variant    = variant.Variant,
            jsonTokens = jsonTokens,  // camelCase JSON object — for other frontends
            tokens     = cssTokens,   // CSS custom properties — spread onto the variant wrapper div
        };

        return JsonSerializer.Serialize(new { variant = entry }, _json);
    }

    // ─── Inheritance resolution ───────────────────────────────────────────────

    /// <summary>
    /// Walks the EXTENDS chain bottom-up, merging parent tokens first, then
    /// overlaying the child's own tokens on top.
    /// Prevents circular inheritance loops.
    /// </summary>
    private static Dictionary<string, string> ResolveInheritance(
        ThemeDefinition theme,
        IReadOnlyDictionary<string, ThemeDefinition> allThemes,
        HashSet<string> visited)
    {
        // Falls back to the theme's own tokens when there is no EXTENDS, the parent is not
        // registered, or this name was already walked. For A EXTENDS B EXTENDS A, the second visit
        // to A stops the walk and returns A's own tokens.
        if (!string.IsNullOrEmpty(theme.Extends)
            && !visited.Contains(theme.Name)
            && allThemes.TryGetValue(theme.Extends!, out var parent))
        {
            // Marks the child before recursing, so a cycle is detected when the walk comes back to
            // this name.
            visited.Add(theme.Name);
            var resolved = ResolveInheritance(parent, allThemes, visited);
            // The child is applied after the parent, so its values win. The dictionary from the
            // base case ignores case, so COLOR_PRIMARY in a child replaces color_primary from its
            // parent.
            foreach (var (key, value) in theme.Tokens)
                resolved[key] = value;
            return resolved;
        }

        return new Dictionary<string, string>(theme.Tokens, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds matched JSON-key and CSS-var maps from a source token dictionary.
    /// Shared by the default and mode branches.
    /// </summary>
    private static (Dictionary<string, object?> json, Dictionary<string, object?> css) BuildMaps(
        IEnumerable<KeyValuePair<string, string>> source)
    {
        // Keys here are compared ordinally. Two tokens that map to the same key collapse, and the
        // later one wins. COLOR__BG and COLOR_BG both become colorBg, but their CSS names differ,
        // so the two maps can end up with different counts.
        var json = new Dictionary<string, object?>();
        var css  = new Dictionary<string, object?>();
        foreach (var (key, value) in source)
        {
            json[TokenToJsonKey(key)] = value;
            css[TokenToCssVar(key)]   = value;
        }
        return (json, css);
    }

    // ─── Token helpers ────────────────────────────────────────────────────────

    /// <summary>COLOR_PRIMARY → colorPrimary</summary>
    internal static string TokenToJsonKey(string token)
    {
        if (string.IsNullOrEmpty(token)) return token ?? string.Empty;
        // Empty segments from doubled, leading or trailing underscores are skipped. "_X" gives
        // "X", and "COLOR__BG" gives "colorBg".
        var parts = token.ToLowerInvariant().Split('_');
        if (parts.Length == 1) return parts[0];
        var sb = new StringBuilder(parts[0]);
        for (int i = 1; i < parts.Length; i++)
        {
            if (parts[i].Length == 0) continue;
            sb.Append(char.ToUpperInvariant(parts[i][0]));
            if (parts[i].Length > 1)
                sb.Append(parts[i], 1, parts[i].Length - 1);
        }
        return sb.ToString();
    }

    /// <summary>COLOR_PRIMARY → --color-primary</summary>
    internal static string TokenToCssVar(string token)
        => "--" + (token ?? string.Empty).ToLowerInvariant().Replace('_', '-');

    // ─── Mode config ──────────────────────────────────────────────────────────

    private static object? BuildModeConfig(ThemeDefinition theme)
    {
        // Only emit the mode block when at least one mode-related attribute was set
        if (theme.Mode is null && !theme.SystemPreference && !theme.TimeBased)
            return null;

        // False flags become null and are left out by WhenWritingNull. DarkStart, DarkEnd or
        // Timezone set alone do not open the block.
        return new
        {
            mode             = theme.Mode,
            systemPreference = theme.SystemPreference ? true : (bool?)null,
            timeBased        = theme.TimeBased        ? true : (bool?)null,
            darkStart        = theme.DarkStart,
            darkEnd          = theme.DarkEnd,
            timezone         = theme.Timezone,
        };
    }

    /// <summary>
    /// Null members such as extends, modeTokens and mode are dropped from the output instead of
    /// written as null.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        WriteIndented          = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy   = JsonNamingPolicy.CamelCase
    };
}
