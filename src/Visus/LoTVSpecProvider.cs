namespace TalroTix.Visus;

using System.Collections.Frozen;
using System.Reflection;
using System.Text;

/// <summary>
/// Loads the embedded LoT Visual Language Specification (LoTVisuSpec.md) into memory
/// once and serves it in section-sized slices for MCP consumption.
///
/// The Markdown is delivered to MCP clients section-by-section so the LLM only loads
/// the parts it requests.
/// </summary>
public static class LoTVSpecProvider
{
    /// <summary>Embedded resource name as seen by <see cref="Assembly.GetManifestResourceStream(string)"/>.</summary>
    private const string EmbeddedResourceName = "TalroTix.Visus.LoTVisuSpec.md";

    /// <summary>Lazy-loaded, immutable spec cache. Built on the first call that needs it.</summary>
    private static SpecCache? _cache;

    /// <summary>Lock used to serialize the single one-shot build across threads.</summary>
    private static readonly object _loadLock = new();

    // ---------------------------------------------------------------------
    // Public API
    // ---------------------------------------------------------------------

    /// <summary>
    /// Returns the canonical display names of every top-level (<c>## N. Title</c>) section
    /// in the spec, in document order.
    /// </summary>
    public static string[] GetSupportedSections()
    {
        var cache = Load();
        // A failed load yields an empty list rather than throwing, so callers see no sections
        // instead of an error.
        if (cache.LoadError is not null) return [];
        // Clone so callers can never mutate the cache
        var result = new string[cache.CanonicalDisplayNames.Length];
        Array.Copy(cache.CanonicalDisplayNames, result, result.Length);
        return result;
    }

    /// <summary>
    /// Returns the table of contents (rendered from the spec's own headings) plus a hint
    /// describing valid section names + aliases.
    /// </summary>
    public static string GetTableOfContents()
    {
        var cache = Load();
        if (cache.LoadError is not null)
        {
            return $"[LoTVSpecProvider] spec unavailable: {cache.LoadError}";
        }
        return cache.TableOfContents;
    }

    /// <summary>
    /// Extracts a single top-level section (or returns the full TOC for <c>"toc"</c> /
    /// the entire spec for <c>"all"</c>).
    /// </summary>
    /// <param name="sectionName">
    /// A canonical display name (case-insensitive), an alias (case-, space-, dash-insensitive),
    /// <c>"toc"</c> / <c>"index"</c> / <c>"contents"</c>, or <c>"all"</c> / <c>"full"</c>.
    /// </param>
    public static string GetSectionForAgent(string sectionName)
    {
        var cache = Load();
        if (cache.LoadError is not null)
        {
            return $"[LoTVSpecProvider] spec unavailable: {cache.LoadError}";
        }

        if (string.IsNullOrWhiteSpace(sectionName))
        {
            return BuildUnknownSectionMessage("(empty)", cache);
        }

        var normalized = Normalize(sectionName);

        // Meta-keys short-circuit
        if (normalized is "toc" or "index" or "contents" or "tableofcontents")
        {
            return cache.TableOfContents;
        }
        if (normalized is "all" or "full" or "everything" or "entirespec")
        {
            return cache.FullText;
        }

        // Resolve to canonical via alias table
        if (!cache.AliasToCanonical.TryGetValue(normalized, out var canonical))
        {
            return BuildUnknownSectionMessage(sectionName, cache);
        }
        // Section keys are stored normalized, so the canonical name is normalized again here. A
        // canonical found in the alias map but missing from Sections falls back to the
        // unknown-section message.
        if (!cache.Sections.TryGetValue(Normalize(canonical), out var sectionText))
        {
            return BuildUnknownSectionMessage(sectionName, cache);
        }

        var sb = new StringBuilder(sectionText.Length + 256);
        sb.Append("# LoT Visual Language Specification — Section: ").Append(canonical)
          .AppendLine();
        sb.AppendLine();
        sb.AppendLine("> Source: `docs/visu/LoTVisuSpec.md` (embedded). Use `broker.get_visu_spec(\"toc\")` for the full index.");
        sb.AppendLine();
        sb.Append(sectionText);
        return sb.ToString();
    }

    /// <summary>Returns the entire spec (large; prefer section-by-section retrieval).</summary>
    public static string GetFullSpec()
    {
        var cache = Load();
        return cache.LoadError is not null
            ? $"[LoTVSpecProvider] spec unavailable: {cache.LoadError}"
            : cache.FullText;
    }

    // ---------------------------------------------------------------------
    // Loading & parsing
    // ---------------------------------------------------------------------

    /// <summary>Thread-safe lazy load of the embedded spec, sections and TOC.</summary>
    private static SpecCache Load()
    {
        // Double-checked locking: the volatile read lets the common path skip the lock once the
        // cache is published. The second read inside the lock stops two threads from both building
        // it.
        var cached = Volatile.Read(ref _cache);
        if (cached is not null) return cached;

        lock (_loadLock)
        {
            cached = Volatile.Read(ref _cache);
            if (cached is not null) return cached;

            // A failed load is cached too, so a missing resource is reported on every call and
            // never retried for the life of the process.
            cached = BuildCache();
            Volatile.Write(ref _cache, cached);
            return cached;
        }
    }

    /// <summary>Reads the embedded resource, splits it into sections, and builds lookups.</summary>
    private static SpecCache BuildCache()
    {
        string? text = null;
        string? loadError = null;

        try
        {
            var asm = typeof(LoTVSpecProvider).Assembly;
            using var stream = asm.GetManifestResourceStream(EmbeddedResourceName);
            if (stream is null)
            {
                // Stream is null when LogicalName drifted from csproj (e.g. renamed file).
                // Surface the available logical names so the next maintainer can fix it.
                var available = string.Join(", ", asm.GetManifestResourceNames());
                loadError = $"embedded resource '{EmbeddedResourceName}' not found. Available: {available}";
            }
            else
            {
                using var reader = new StreamReader(stream, Encoding.UTF8);
                text = reader.ReadToEnd();
            }
        }
        catch (Exception ex)
        {
            loadError = $"{ex.GetType().Name}: {ex.Message}";
        }

        if (text is null)
        {
            // With no text, every lookup map is empty and LoadError carries the reason. The public
            // methods check LoadError before touching anything else.
            return new SpecCache(string.Empty,
                                 FrozenDictionary<string, string>.Empty,
                                 FrozenDictionary<string, string>.Empty,
                                 [],
                                 string.Empty,
                                 loadError);
        }

        var (sectionsDict, canonicalNames) = ParseSections(text);
        // The parse dictionary is case-insensitive on display names, but this frozen map is
        // ordinal. Keys must therefore pass through Normalize at both build and lookup.
        var sections = sectionsDict.ToFrozenDictionary(
            kv => Normalize(kv.Key),
            kv => kv.Value,
            StringComparer.Ordinal);
        var aliasMap = BuildAliasMap(canonicalNames);
        var toc = BuildTableOfContents(canonicalNames);

        return new SpecCache(text, sections, aliasMap, canonicalNames, toc, LoadError: null);
    }

    /// <summary>Splits the spec into top-level <c>## N. Title</c> sections.</summary>
    /// <returns>Dictionary keyed by canonical display name → full section text (incl. heading),
    /// plus an ordered list of canonical names in document order.</returns>
    private static (Dictionary<string, string> Sections, string[] Order) ParseSections(string text)
    {
        var sections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var order = new List<string>();

        var span = text.AsSpan();
        int sectionStart = -1;
        string? pendingDisplay = null;

        int pos = 0;
        bool isFirstLine = true;

        // Iteration is driven by the second index-of at the bottom of the loop, which sets pos to
        // just past each newline. The isFirstLine reset means the skip block at the top never
        // advances pos on later passes.
        while (pos <= span.Length)
        {
            // Per-line bookkeeping
            if (!isFirstLine)
            {
                // advance past the newline (handle "\r\n" via the inner Span cut)
                int nl = span.Slice(pos).IndexOf('\n');
                if (nl < 0) break;
                pos += nl + 1;
            }
            isFirstLine = false;

            var nlIdx = span.Slice(pos).IndexOf('\n');
            var lineStart = pos;
            // The last line has no trailing newline, so it runs to the end of the text.
            var lineEnd = nlIdx < 0 ? span.Length : pos + nlIdx;
            var line = span.Slice(lineStart, lineEnd - lineStart);
            // Trim trailing CR (handles Windows line endings cleanly)
            if (line.Length > 0 && line[^1] == '\r') line = line[..^1];

            // Only H2 headings split sections. H3 and deeper lines stay inside the current
            // section's body.
            if (IsH2(line, out var displayName))
            {
                bool isTOC = string.Equals(displayName, "Table of Contents", StringComparison.OrdinalIgnoreCase);

                // Close out the previous top-level section
                if (sectionStart >= 0 && pendingDisplay is not null)
                {
                    // A section runs from its own heading up to the start of the next H2 line,
                    // with trailing whitespace trimmed.
                    int end = lineStart;
                    var body = text[sectionStart..end].TrimEnd();
                    // On a duplicate heading name the first section wins and later ones are
                    // dropped, keeping order and the dictionary in step.
                    if (!sections.ContainsKey(pendingDisplay))
                    {
                        sections[pendingDisplay] = body;
                        order.Add(pendingDisplay);
                    }
                }

                // Text under a "Table of Contents" H2 is discarded until the next H2, because
                // sectionStart is reset.
                if (isTOC)
                {
                    // The TOC's own heading-of-headings is not a content section we surface.
                    sectionStart = -1;
                    pendingDisplay = null;
                }
                else
                {
                    sectionStart = lineStart;
                    pendingDisplay = displayName;
                }
            }

            if (nlIdx < 0) break;
            pos = lineEnd + 1; // skip past the newline (with \r already trimmed)
            isFirstLine = true;
        }

        // Final open section closes at EOF
        if (sectionStart >= 0 && pendingDisplay is not null && !sections.ContainsKey(pendingDisplay))
        {
            var body = text[sectionStart..].TrimEnd();
            sections[pendingDisplay] = body;
            order.Add(pendingDisplay);
        }

        return (sections, order.ToArray());
    }

    /// <summary>Returns <c>true</c> for <c>## Title</c> or <c>## N. Title</c> lines.</summary>
    private static bool IsH2(ReadOnlySpan<char> line, out string displayName)
    {
        displayName = string.Empty;
        // Four characters is the shortest possible heading: two hashes, a space, and one title
        // character.
        if (line.Length < 4) return false; // need "## X"
        if (line[0] != '#' || line[1] != '#' || line[2] != ' ') return false;
        // reject "### " (H3) lines
        if (line.Length >= 3 && line[2] == '#') return false;

        var rest = line[3..].TrimStart();

        // Strip optional "N." prefix
        int dotIdx = 0;
        while (dotIdx < rest.Length && char.IsDigit(rest[dotIdx])) dotIdx++;
        // The digits are stripped only when followed by a dot. For example, "## 12. Data Types"
        // gives "Data Types", while "## 2D Engine Specification" keeps "2D" because no dot follows
        // it.
        if (dotIdx > 0 && dotIdx < rest.Length && rest[dotIdx] == '.')
        {
            rest = rest[(dotIdx + 1)..].TrimStart();
        }

        var s = rest.TrimEnd().ToString();
        // A heading that is empty after stripping, such as "## 3.", is not treated as a section.
        if (string.IsNullOrEmpty(s)) return false;
        displayName = s;
        return true;
    }

    /// <summary>
    /// Builds a dictionary of normalized aliases → canonical display name. Each entry maps
    /// 1:1; aliases preserve every signpost the LLM might use (abbreviations, hyphenated,
    /// singular/plural, etc.).
    /// </summary>
    private static FrozenDictionary<string, string> BuildAliasMap(string[] canonicalDisplayNames)
    {
        // Build the mutable working map first, then freeze it.
        var map = new Dictionary<string, string>(StringComparer.Ordinal);

        static void AddAlias(Dictionary<string, string> map, string alias, string canonical)
        {
            // Canonical keys are added in step 1 before any AddAlias call. This order is what lets
            // the check drop aliases whose target section is absent from this spec.
            if (!map.ContainsKey(Normalize(canonical))) return; // only map onto real sections
            // Both branches normalize the alias, so "data-binding" and "data binding" land on the
            // same key "databinding".
            map[alias.Length == 0 ? Normalize(alias) : Normalize(alias)] = canonical;
        }

        // 1. Canonical display names themselves — these are the sacred keys.
        foreach (var name in canonicalDisplayNames)
        {
            // A later duplicate canonical name can only overwrite an identical entry.
            // ParseSections keeps just the first occurrence of each name.
            map[Normalize(name)] = name;
        }

        // 2. Hand-curated aliases. Grouped by what kind of reference an LLM would naturally type.
        //    Aliases whose target section is not present in the spec are skipped.
        AddAlias(map, "overview",                 "Overview");
        AddAlias(map, "lexical",                  "Lexical Structure");
        AddAlias(map, "grammar",                  "Grammar Definition");
        AddAlias(map, "types",                    "Data Types");
        AddAlias(map, "data-types",               "Data Types");
        AddAlias(map, "panel",                    "Panel Definition");
        AddAlias(map, "panels",                   "Panel Definition");
        AddAlias(map, "component",                "Component Definition");
        AddAlias(map, "components",               "Component Definition");
        AddAlias(map, "binding",                  "Data Binding");
        AddAlias(map, "bindings",                 "Data Binding");
        AddAlias(map, "data-binding",             "Data Binding");
        AddAlias(map, "actions",                  "Actions & Events");
        AddAlias(map, "events",                   "Actions & Events");
        AddAlias(map, "actions-events",           "Actions & Events");
        AddAlias(map, "navigation",               "Navigation");
        AddAlias(map, "nav",                      "Navigation");
        AddAlias(map, "a2ui",                     "A2UI Compilation Rules");
        AddAlias(map, "compilation",              "A2UI Compilation Rules");
        AddAlias(map, "compilation-rules",        "A2UI Compilation Rules");
        AddAlias(map, "examples",                 "Complete Examples");
        AddAlias(map, "errors",                   "Error Handling");
        AddAlias(map, "error-handling",           "Error Handling");
        AddAlias(map, "appendix",                 "Appendix");
        AddAlias(map, "theme",                    "Theme System");
        AddAlias(map, "themes",                   "Theme System");
        AddAlias(map, "svg",                      "SVG & Graphics System");
        AddAlias(map, "graphics",                 "SVG & Graphics System");
        AddAlias(map, "2d",                       "2D Engine Specification");
        AddAlias(map, "3d",                       "3D Engine Specification");
        AddAlias(map, "audio",                    "Audio System");
        AddAlias(map, "video",                    "Video System");
        AddAlias(map, "camera",                   "Camera System");
        AddAlias(map, "barcode",                  "Barcode System");
        AddAlias(map, "version",                  "Version History");
        AddAlias(map, "history",                  "Version History");
        AddAlias(map, "lifecycle",                "Panel Lifecycle Management");
        AddAlias(map, "panel-lifecycle",          "Panel Lifecycle Management");
        AddAlias(map, "alarms",                   "Alarm & Notification System");
        AddAlias(map, "alarm",                    "Alarm & Notification System");
        AddAlias(map, "notifications",            "Alarm & Notification System");
        AddAlias(map, "artifacts",                "Broker Artifact Integration");
        AddAlias(map, "hub",                      "Broker Artifact Integration");
        AddAlias(map, "artifact-integration",     "Broker Artifact Integration");
        AddAlias(map, "agent-authoring",          "Agent-Driven Panel Authoring");
        AddAlias(map, "authoring",                "Agent-Driven Panel Authoring");

        return map.ToFrozenDictionary(StringComparer.Ordinal);
    }

    /// <summary>
    /// Section-name normalizer used for both canonical keys and alias lookups. Lower-cases
    /// and strips whitespace / underscores / hyphens / ampersands / periods / slashes, so
    /// user input is case-insensitive on both sides.
    /// </summary>
    private static string Normalize(string s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            // Strip every separator-style character.
            if (char.IsWhiteSpace(ch) || ch is '_' or '-' or '&' or '.' or '/') continue;
            sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }

    // ---------------------------------------------------------------------
    // Cache record & formatting helpers
    // ---------------------------------------------------------------------

    /// <summary>Immutable snapshot of the parsed spec.</summary>
    private sealed record SpecCache(
        string FullText,
        FrozenDictionary<string, string> Sections,
        FrozenDictionary<string, string> AliasToCanonical,
        string[] CanonicalDisplayNames,
        string TableOfContents,
        string? LoadError);

    /// <summary>Renders an MD TOC (the spec's own listing) as a one-shot banner.</summary>
    private static string BuildTableOfContents(string[] canonicalDisplayNames)
    {
        // The capacity is only a pre-size guess of about 48 characters per row. StringBuilder
        // grows past it if needed.
        var sb = new StringBuilder(256 + canonicalDisplayNames.Length * 48);
        sb.AppendLine("# LoT Visual Language Specification — Table of Contents");
        sb.AppendLine();
        sb.AppendLine("Call `broker.get_visu_spec(\"<alias>\")` to fetch a section. Aliases are");
        sb.AppendLine("case-, space-, and dash-insensitive (e.g. `panel`, `data-binding`,");
        sb.AppendLine("`Data Binding`, `data_binding` all resolve).");
        sb.AppendLine();
        sb.AppendLine("| # | Section | Aliases |");
        sb.AppendLine("|---|---------|---------|");

        for (int i = 0; i < canonicalDisplayNames.Length; i++)
        {
            var canonical = canonicalDisplayNames[i];
            // The alias column is a separate hard-coded list. It must be kept in line with
            // BuildAliasMap by hand, and any unlisted section shows a dash.
            var aliases = SuggestAliasesFor(canonical);
            sb.Append("| ").Append(i + 1).Append(" | ").Append(canonical).Append(" | ")
              .Append(aliases).AppendLine(" |");
        }
        sb.AppendLine();
        sb.AppendLine("Meta-keys: `toc` / `index` (this table), `full` / `all` (entire spec — large).");
        return sb.ToString();
    }

    /// <summary>Compact "known aliases" registry used by <see cref="BuildTableOfContents"/>.</summary>
    private static string SuggestAliasesFor(string canonical) => canonical switch
    {
        "Panel Definition"           => "`panel`",
        "Component Definition"       => "`component`",
        "Data Binding"               => "`binding`, `data-binding`",
        "Actions & Events"           => "`actions`, `events`",
        "Navigation"                 => "`nav`",
        "A2UI Compilation Rules"     => "`a2ui`, `compilation`",
        "Complete Examples"          => "`examples`",
        "Error Handling"             => "`errors`",
        "Theme System"               => "`theme`",
        "SVG & Graphics System"      => "`svg`, `graphics`",
        "2D Engine Specification"    => "`2d`",
        "3D Engine Specification"    => "`3d`",
        "Audio System"               => "`audio`",
        "Video System"               => "`video`",
        "Camera System"              => "`camera`",
        "Barcode System"             => "`barcode`",
        "Version History"            => "`version`, `history`",
        "Panel Lifecycle Management" => "`lifecycle`",
        "Alarm & Notification System"=> "`alarms`, `notifications`",
        "Broker Artifact Integration"=> "`artifacts`, `hub`",
        "Agent-Driven Panel Authoring"=> "`agent-authoring`",
        "Lexical Structure"          => "`lexical`",
        "Grammar Definition"         => "`grammar`",
        "Data Types"                 => "`types`",
        "Overview"                   => "`overview`",
        "Appendix"                   => "`appendix`",
        _                            => "—",
    };

    /// <summary>Build the friendly message returned to callers when a section name doesn't resolve.</summary>
    private static string BuildUnknownSectionMessage(string requested, SpecCache cache)
    {
        var sb = new StringBuilder();
        // The raw request is echoed back unnormalized, so the caller sees exactly what they typed.
        sb.Append("Unknown LoTV spec section: '").Append(requested).AppendLine("'.");
        sb.AppendLine("Supported sections:");
        foreach (var name in cache.CanonicalDisplayNames)
        {
            sb.Append("  - ").AppendLine(name);
        }
        sb.AppendLine();
        sb.AppendLine("Tip: pass `section=\"toc\"` to get the full table of contents with aliases.");
        return sb.ToString();
    }
}
