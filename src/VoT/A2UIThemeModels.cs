namespace TalroTix.VoT;

/// <summary>
/// Represents one parsed DEFINE THEME block.
///
/// TEXT syntax:
///   DEFINE THEME OceanBlue EXTENDS Professional
///       SET COLOR_PRIMARY       WITH "#0A66C2"
///       SET COLOR_ERROR         WITH "#f00"
///       SET BUTTON_TEXT_PADDING WITH "12px 24px"
///
/// Published on $SYS/Calrorel/VoT/Themes/OceanBlue as the compiled JSON,
/// carrying the resolved tokens both as CSS custom properties ("tokens",
/// e.g. "--color-primary") and as camelCase keys ("jsonTokens", e.g. "colorPrimary").
/// </summary>
public class ThemeDefinition
{
    /// <summary>Theme name — e.g. "Dark", "Light", "Brand"</summary>
    public string Name { get; set; } = null!;

    /// <summary>Optional parent theme name to inherit tokens from</summary>
    public string? Extends { get; set; }

    /// <summary>Flat token dictionary — TOKEN_NAME → CSS value</summary>
    public Dictionary<string, string> Tokens { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Mode this theme targets: "dark", "light", or "auto".
    /// Null means this is a plain theme (not mode-aware).
    /// Example text: SET MODE WITH dark
    /// </summary>
    public string? Mode { get; set; }

    /// <summary>Browser prefers-color-scheme is the authority (SET SYSTEM_PREFERENCE WITH TRUE)</summary>
    public bool SystemPreference { get; set; }

    /// <summary>Dark/light switch is time-driven within dark_start–dark_end window</summary>
    public bool TimeBased { get; set; }

    /// <summary>Hour the dark window begins, e.g. "21:00"</summary>
    public string? DarkStart { get; set; }

    /// <summary>Hour the dark window ends, e.g. "06:00"</summary>
    public string? DarkEnd { get; set; }

    /// <summary>IANA timezone for the dark window, e.g. "UTC" or "America/New_York"</summary>
    public string? Timezone { get; set; }

    /// <summary>Original source text, persisted to the Vot.Themes file</summary>
    public string? SourceText { get; set; }

    /// <summary>
    /// Per-token overrides that activate when the specified mode is current.
    /// Key is "dark" or "light" (the WHEN MODE value, lowercased).
    /// Filled from WHEN MODE DARK / WHEN MODE LIGHT blocks in the theme definition.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> ModeTokens { get; set; }
        = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Represents one parsed DEFINE THEME_VARIANT block.
///
/// TEXT syntax:
///   DEFINE THEME_VARIANT Button:primary
///       SET COLOR_PRIMARY WITH "#0A66C2"
///       SET COLOR_ONPRIMARY WITH "#ffffff"
///
/// Published on $SYS/Calrorel/VoT/ThemeVariants/Button/primary as the compiled JSON,
/// carrying the tokens both as CSS custom properties ("tokens") and as camelCase keys ("jsonTokens").
/// </summary>
public class ThemeVariantDefinition
{
    /// <summary>Component type — the part before the colon, e.g. "Button" in "Button:primary"</summary>
    public string Component { get; set; } = null!;

    /// <summary>
    /// The part after the colon. The parser sets "default" when the key has no colon or begins with
    /// one.
    /// </summary>
    public string Variant { get; set; } = null!;

    /// <summary>
    /// Used as the registry key in ThemeHandler.ParsedVariants, which ignores case, so
    /// "button:Primary" and "Button:primary" are the same entry.
    /// </summary>
    public string FullKey => $"{Component}:{Variant}";

    /// <summary>Override token dictionary for this component/variant</summary>
    public Dictionary<string, string> Tokens { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Original source text, persisted to the Vot.Themes file</summary>
    public string? SourceText { get; set; }
}

/// <summary>Result returned by ThemeParser.Parse</summary>
public class ThemeParseResult
{
    /// <summary>
    /// When true, Theme is set if IsVariant is false and Variant is set if it is true. When false,
    /// Errors holds the reasons.
    /// </summary>
    public bool Success { get; set; }

    public ThemeDefinition? Theme { get; set; }

    public ThemeVariantDefinition? Variant { get; set; }

    /// <summary>True when the source was a THEME_VARIANT block</summary>
    public bool IsVariant { get; set; }

    /// <summary>
    /// Can be non-empty even when Success is true, for example when a parser exception is caught
    /// after an object was set.
    /// </summary>
    public List<string> Errors { get; set; } = new();
}
