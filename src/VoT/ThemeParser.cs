using System.Text;

namespace TalroTix.VoT;

/// <summary>
/// Parses DEFINE THEME and DEFINE THEME_VARIANT source text into ThemeDefinition /
/// ThemeVariantDefinition objects.
///
/// DEFINE THEME syntax:
/// ─────────────────────────────────────────────────────────────────────────────
/// DEFINE THEME Dark EXTENDS Grayscale
///     SET COLOR_PRIMARY    WITH "#111111"
///     SET COLOR_BG         WITH "#000000"
///     SET COLOR_ERROR      WITH "#f00"
///     SET BUTTON_TEXT_PADDING WITH "12px 24px"
///
/// DEFINE THEME OceanBlue EXTENDS Professional
///     SET COLOR_PRIMARY       WITH "#0A66C2"
///     SET COLOR_ERROR         WITH "#f00"
///     SET BUTTON_TEXT_PADDING WITH "12px 24px"
///     SET LETTER_SPACING      WITH "1.2px"
///
/// Rules:
///   • "DEFINE THEME &lt;Name&gt;" is the required opener.
///   • "EXTENDS &lt;ParentName&gt;" is optional — names the theme to inherit tokens from.
///   • Each "SET &lt;TOKEN&gt; WITH &lt;value&gt;" line defines one token.
///   • Token names are case-insensitive; the parser normalises them to upper case.
///   • Values can be bare words or quoted strings.
///   • Lines starting with // are ignored as comments.
///
/// DEFINE THEME_VARIANT syntax:
/// ─────────────────────────────────────────────────────────────────────────────
/// DEFINE THEME_VARIANT Button:primary
///     SET COLOR_PRIMARY   WITH "#0A66C2"
///     SET COLOR_ONPRIMARY WITH "#ffffff"
///
/// DEFINE THEME_VARIANT Button:secondary
///     SET COLOR_PRIMARY WITH "#666"
///     SET COLOR_BORDER  WITH "1px solid #ccc"
/// </summary>
public static class ThemeParser
{
    // ─── Public API ──────────────────────────────────────────────────────────

    public static ThemeParseResult Parse(string source)
    {
        ThemeParseResult result = new();
        try
        {
            var trimmed = (source ?? string.Empty).TrimStart();
            // THEME_VARIANT is checked first because "DEFINE THEME" is a prefix of it and would
            // also match a variant.
            if (trimmed.StartsWith(KwDefineThemeVariant, StringComparison.OrdinalIgnoreCase))
            {
                result.IsVariant = true;
                result.Variant   = ParseVariant(source!, result);
                result.Success   = result.Variant != null;
            }
            else if (trimmed.StartsWith(KwDefineTheme, StringComparison.OrdinalIgnoreCase))
            {
                result.IsVariant = false;
                result.Theme     = ParseTheme(source!, result);
                result.Success   = result.Theme != null;
            }
            else
            {
                result.Errors.Add("Source must start with DEFINE THEME or DEFINE THEME_VARIANT.");
            }
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.Errors.Add("Parser exception: " + ex.Message);
        }
        return result;
    }

    /// <summary>
    /// Splits a multi-line string (e.g. the Vot.Themes file) into individual
    /// DEFINE THEME blocks.  Each block starts with a "DEFINE THEME" line
    /// (leading whitespace is ignored).
    /// </summary>
    public static List<string> SplitBlocks(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return new List<string>();

        // This prefix also matches DEFINE THEME_VARIANT lines, so theme and variant blocks split
        // the same way.
        var blocks  = new List<string>();
        var current = new StringBuilder();

        // Splitting on '\n' leaves any '\r' at line ends. GetLines removes it during parsing.
        foreach (var rawLine in text.Split('\n'))
        {
            bool isNewBlock = rawLine.TrimStart()
                .StartsWith(KwDefineTheme, StringComparison.OrdinalIgnoreCase);

            // Text before the first DEFINE line forms a block of its own. Parse then rejects it.
            if (isNewBlock && current.Length > 0)
            {
                var block = current.ToString().Trim();
                if (!string.IsNullOrWhiteSpace(block)) blocks.Add(block);
                current.Clear();
            }

            current.AppendLine(rawLine);
        }

        var last = current.ToString().Trim();
        if (!string.IsNullOrWhiteSpace(last)) blocks.Add(last);

        return blocks;
    }

    /// <summary>
    /// Extracts just the theme/variant name from a raw source block.
    /// Returns "ThemeName" or "Component:Variant".
    /// </summary>
    public static string? ExtractName(string source)
    {
        try
        {
            var result = Parse(source);
            // Returns null when the source does not parse, so such entries never match a name in
            // RemoveAll.
            if (!result.Success) return null;
            return result.IsVariant ? result.Variant?.FullKey : result.Theme?.Name;
        }
        catch { return null; }
    }

    // ─── DEFINE THEME ────────────────────────────────────────────────────────

    private const string KwDefineThemeVariant = "DEFINE THEME_VARIANT";
    private const string KwDefineTheme        = "DEFINE THEME";

    private static ThemeDefinition? ParseTheme(string source, ThemeParseResult result)
    {
        var lines = GetLines(source);
        if (lines.Count == 0) { result.Errors.Add("Empty theme source."); return null; }

        // First line: DEFINE THEME <Name> [EXTENDS <Parent>]
        var theme = new ThemeDefinition { SourceText = source };
        var rest  = SkipKeyword(lines[0].Content, KwDefineTheme);

        // ReadToken returns null for an unterminated quoted name, and the check below rejects
        // that.
        theme.Name = ReadToken(ref rest)!;
        if (string.IsNullOrEmpty(theme.Name))
        { result.Errors.Add("No theme name found after DEFINE THEME."); return null; }

        rest = rest.TrimStart();
        if (rest.StartsWith("EXTENDS", StringComparison.OrdinalIgnoreCase))
        {
            rest = rest["EXTENDS".Length..].TrimStart();
            theme.Extends = ReadToken(ref rest);
        }

        // Mode sections are detected by indent, so this depth decides where a WHEN MODE block
        // ends.
        int bodyIndent  = GetBodyIndent(lines);
        string? modeKey = null;        // non-null while inside a WHEN MODE block

        for (int i = 1; i < lines.Count; i++)
        {
            var (indent, content) = lines[i];

            // ── WHEN MODE <dark|light> ──────────────────────────────────────
            if (content.StartsWith("WHEN ", StringComparison.OrdinalIgnoreCase))
            {
                var rest2 = content["WHEN ".Length..].TrimStart();
                if (rest2.StartsWith("MODE", StringComparison.OrdinalIgnoreCase))
                {
                    rest2   = rest2["MODE".Length..].TrimStart();
                    modeKey = ReadToken(ref rest2)?.ToLowerInvariant();
                    // Ensure the dict has an entry for this mode even if empty
                    if (modeKey != null && !theme.ModeTokens.ContainsKey(modeKey))
                        theme.ModeTokens[modeKey] = new(StringComparer.OrdinalIgnoreCase);
                }
                continue; // don't treat WHEN line as a token SET
            }

            // ── End mode block when indent drops back to body level ──────────
            if (modeKey != null && indent <= bodyIndent
                && content.StartsWith("SET ", StringComparison.OrdinalIgnoreCase))
            {
                modeKey = null; // fall through to normal token parsing
            }

            if (content.StartsWith("SET ", StringComparison.OrdinalIgnoreCase))
            {
                var (key, value) = ParseSetLine(content);
                if (key == null) continue;

                // Meta keys always set theme fields, even inside a WHEN MODE block.
                if (IsMetaKey(key))
                    ApplyMeta(theme, key, value);
                else if (modeKey != null)
                    theme.ModeTokens[modeKey][key] = value ?? string.Empty;       // mode-conditional token
                else
                    theme.Tokens[key] = value ?? string.Empty;                    // plain token
            }
            else if (modeKey == null && indent > bodyIndent)
            {
                // Space-nested sub-setting at body level
                ApplySubSetting(theme, content);
            }
        }

        return theme;
    }

    // ─── DEFINE THEME_VARIANT ────────────────────────────────────────────────

    private static ThemeVariantDefinition? ParseVariant(string source, ThemeParseResult result)
    {
        var lines = GetLines(source);
        if (lines.Count == 0) { result.Errors.Add("Empty variant source."); return null; }

        var rest       = SkipKeyword(lines[0].Content, KwDefineThemeVariant);
        var fullKey    = ReadToken(ref rest)!;
        if (string.IsNullOrEmpty(fullKey))
        { result.Errors.Add("No variant key found after DEFINE THEME_VARIANT."); return null; }

        int colonIdx   = fullKey.IndexOf(':');
        // Splits only at the first colon. "Button:a:b" gives component "Button" and variant "a:b".
        // A key with no colon gets variant "default".
        string component = colonIdx > 0 ? fullKey[..colonIdx]        : fullKey;
        string variant   = colonIdx > 0 ? fullKey[(colonIdx + 1)..] : "default";

        var variantDef = new ThemeVariantDefinition
        {
            Component  = component,
            Variant    = variant,
            SourceText = source
        };

        for (int i = 1; i < lines.Count; i++)
        {
            var content = lines[i].Content;
            // Variant bodies have no WHEN or meta handling. A SET MODE line here becomes an
            // ordinary token.
            if (!content.StartsWith("SET ", StringComparison.OrdinalIgnoreCase)) continue;
            var (key, value) = ParseSetLine(content);
            if (key != null) variantDef.Tokens[key] = value ?? string.Empty;
        }

        return variantDef;
    }

    // ─── Shared helpers ──────────────────────────────────────────────────────

    private static List<(int Indent, string Content)> GetLines(string source)
    {
        var result = new List<(int, string)>();
        foreach (var raw in source.Split('\n'))
        {
            var noCr    = raw.TrimEnd('\r');
            var content = noCr.TrimStart();
            // Whole-line comments only. A // after code stays part of the line.
            if (string.IsNullOrWhiteSpace(content) || content.StartsWith("//")) continue;
            // The indent is counted in characters, so a tab counts the same as one space.
            result.Add((noCr.Length - content.Length, content));
        }
        return result;
    }

    /// <summary>
    /// Determines the indentation level that body lines (SET, WHEN MODE) use:
    /// the indent of the first line indented deeper than the header line,
    /// or 4 when no such line exists.
    /// </summary>
    private static int GetBodyIndent(List<(int Indent, string Content)> lines)
    {
        for (int i = 1; i < lines.Count; i++)
            if (lines[i].Indent > lines[0].Indent) return lines[i].Indent;
        return 4;
    }

    private static string SkipKeyword(string line, string keyword) =>
        line.StartsWith(keyword, StringComparison.OrdinalIgnoreCase)
            ? line[keyword.Length..].TrimStart()
            : line;

    /// <summary>
    /// Reads the next whitespace-delimited (or quoted) token from the front of
    /// <paramref name="rest"/>, advances <paramref name="rest"/> past it, and
    /// returns the token without trimming.
    /// </summary>
    private static string? ReadToken(ref string rest)
    {
        rest = (rest ?? string.Empty).TrimStart();
        if (string.IsNullOrEmpty(rest)) return null;

        if (rest[0] == '"')
        {
            int end = rest.IndexOf('"', 1);
            // An unterminated quote yields null and leaves rest unchanged.
            if (end < 1) return null;
            // Quoted tokens have no escape handling. The first closing quote ends the token.
            var tok = rest[1..end];
            rest    = rest[(end + 1)..].TrimStart();
            return tok;
        }

        int sp = rest.IndexOfAny(new[] { ' ', '\t' });
        if (sp < 0) { var t = rest; rest = string.Empty; return t; }
        var token2 = rest[..sp];
        rest = rest[sp..].TrimStart();
        return token2;
    }

    /// <summary>Same as ReadToken but unquotes and unescapes \" sequences.</summary>
    private static string? ReadValue(ref string rest)
    {
        rest = (rest ?? string.Empty).TrimStart();
        if (string.IsNullOrEmpty(rest)) return null;

        if (rest[0] == '"')
        {
            int j = 1;
            while (j < rest.Length && !(rest[j] == '"' && rest[j - 1] != '\\')) j++;
            var val = rest[1..j].Replace("\\\"", "\"");
            rest    = j + 1 < rest.Length ? rest[(j + 1)..].TrimStart() : string.Empty;
            return val;
        }

        int sp = rest.IndexOfAny(new[] { ' ', '\t' });
        if (sp < 0) { var v = rest; rest = string.Empty; return v; }
        var valToken = rest[..sp];
        rest = rest[sp..].TrimStart();
        return valToken;
    }

    private static (string? Key, string? Value) ParseSetLine(string line)
    {
        var rest = line["SET ".Length..].TrimStart();
        var key  = ReadToken(ref rest);
        if (key == null) return (null, null);

        // WITH is optional, so "SET COLOR_BG #000" sets the same value as "SET COLOR_BG WITH
        // #000".
        if (rest.TrimStart().StartsWith("WITH", StringComparison.OrdinalIgnoreCase))
            rest = rest.TrimStart()["WITH".Length..].TrimStart();

        var value = ReadValue(ref rest);
        // Keys are uppercased so the exact comparisons in IsMetaKey match whatever case was
        // written. Values keep their case.
        return (key.ToUpperInvariant(), value);
    }

    private static bool IsMetaKey(string key) =>
        key == "MODE" || key == "SYSTEM_PREFERENCE" ||
        key == "TIME_BASED" || key == "DARK_START" || key == "DARK_END" || key == "TIMEZONE";

    private static void ApplyMeta(ThemeDefinition theme, string key, string? value)
    {
        switch (key)
        {
            case "MODE":              theme.Mode             = value?.ToLowerInvariant(); break;
            // Any value other than "true", ignoring case, sets false, including a missing value.
            case "SYSTEM_PREFERENCE": theme.SystemPreference = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase); break;
            case "TIME_BASED":        theme.TimeBased        = string.Equals(value, "true", StringComparison.OrdinalIgnoreCase); break;
            case "DARK_START":        theme.DarkStart        = value; break;
            case "DARK_END":          theme.DarkEnd          = value; break;
            case "TIMEZONE":          theme.Timezone         = value; break;
        }
    }

    private static void ApplySubSetting(ThemeDefinition theme, string content)
    {
        var rest = content;
        var key  = ReadToken(ref rest)?.ToUpperInvariant();
        // Sub-settings only set the mode fields. Other keys on nested lines are dropped.
        if (key == null || !IsMetaKey(key)) return;
        var val  = ReadValue(ref rest);
        ApplyMeta(theme, key, val);
    }
}
