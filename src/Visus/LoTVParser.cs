using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalroTix.Visus
{
    /// <summary>
    /// Parses LoTV visualization source (indentation-aware) into a PanelDefinition AST.
    /// </summary>
    public static class LoTVParser
    {
        /// <summary>
        /// This is the entry point. Every exception is turned into an error entry, so callers
        /// always get a result and must check Success. Errors and warnings added before the
        /// exception are kept.
        /// </summary>
        public static LoTVParseResult Parse(string source)
        {
            var result = new LoTVParseResult();
            try
            {
                var panel = ParsePanel(source, result);
                // An error recorded on the way, such as an ADD COMPONENT without an id, refuses
                // the panel as well.
                if (panel != null && result.Errors.Count == 0)
                {
                    // The source text is attached only to a panel that parsed successfully.
                    panel.SourceText = source;
                    result.Panel = panel;
                    result.Success = true;
                }
                else
                {
                    result.Success = false;
                    // The generic message is only added when no specific error was already
                    // recorded.
                    if (result.Errors.Count == 0)
                        result.Errors.Add("Failed to parse panel definition.");
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Errors.Add("Parser exception: " + ex.Message);
            }
            return result;
        }

        // ──────────────────────────────────────────────────────────────
        // Tokenizer (simple)
        // ──────────────────────────────────────────────────────────────

        private static readonly Regex _reString = new Regex(@"^""((?:[^""\\]|\\.)*)""", RegexOptions.Compiled);
        /// <summary>
        /// A number is an optional minus sign, digits and an optional fraction. Exponents and a
        /// leading dot are not matched. For example, "12px" reads as "12" followed by "px".
        /// </summary>
        private static readonly Regex _reNumber = new Regex(@"^(-?\d+(?:\.\d+)?)", RegexOptions.Compiled);
        /// <summary>
        /// Identifiers may contain '-', ':' and '.', so "a.b-c:d" is a single token. They cannot
        /// start with a digit or '-', so "-5" falls through to the number pattern.
        /// </summary>
        private static readonly Regex _reIdent = new Regex(@"^([A-Za-z_][A-Za-z0-9_\-:\.]*)", RegexOptions.Compiled);
        private static readonly Regex _reIndent = new Regex(@"^(\s*)", RegexOptions.Compiled);

        /// <summary>
        /// Returns the non-empty lines with their indent. The indent counts leading whitespace
        /// characters, so a tab counts as one, the same as a space.
        /// </summary>
        private static List<(int indent, string text)> SplitLines(string source)
        {
            var lines = new List<(int, string)>();
            foreach (var raw in source.Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                var trimmedStart = line.TrimStart();
                if (string.IsNullOrWhiteSpace(trimmedStart)) continue;
                // Only whole lines starting with // are comments; a // later in a line is kept as
                // part of the text.
                if (trimmedStart.StartsWith("//")) continue;
                var indent = line.Length - trimmedStart.Length;
                lines.Add((indent, trimmedStart));
            }
            return lines;
        }

        private static string ReadString(string s)
        {
            if (s.StartsWith("\"") && s.Length >= 2)
                return s.Substring(1, s.Length - 2);
            return s;
        }

        /// <summary>
        /// Reads one token, in the order quoted string, identifier, number, and advances rest past
        /// it and any whitespace. Quotes are removed from strings.
        /// </summary>
        private static string ConsumeToken(ref string rest)
        {
            rest = rest.TrimStart();
            if (string.IsNullOrEmpty(rest)) return null;

            // A quote that is never closed does not match the string pattern. It then fails the
            // other two patterns as well, so it goes to the single-character fallback.
            if (rest[0] == '"')
            {
                var ms = _reString.Match(rest);
                if (ms.Success)
                {
                    rest = rest.Substring(ms.Length).TrimStart();
                    return ms.Groups[1].Value;
                }
            }

            var mi = _reIdent.Match(rest);
            if (mi.Success)
            {
                rest = rest.Substring(mi.Length).TrimStart();
                return mi.Groups[1].Value;
            }

            var mn = _reNumber.Match(rest);
            if (mn.Success)
            {
                rest = rest.Substring(mn.Length).TrimStart();
                return mn.Groups[1].Value;
            }

            // fallback — single char
            rest = rest.Substring(1).TrimStart();
            return null;
        }

        /// <summary>
        /// The "placement form" that follows a `WITH POSITION` clause. The three
        /// forms are (1) grid (col, row, colspan, rowspan), (2) 2-number pair
        /// (pixel x, y), and (3) labelled pair (X&lt;n&gt;, Y&lt;n&gt;).
        /// </summary>
        private enum PositionForm { Unknown, TwoNumbers, FourNumbers, XYPair }

        /// <summary>
        /// Peeks at the form of the position without changing the caller's rest. Only the local
        /// copy, scratch, is advanced.
        /// </summary>
        private static PositionForm DetectPositionForm(string rest)
        {
            if (string.IsNullOrEmpty(rest?.TrimStart())) return PositionForm.Unknown;
            // Peek tokens without consuming
            var scratch = rest;
            var first = PeekToken(scratch);
            if (first == null) return PositionForm.Unknown;

            // Labelled pair: X <num> Y <num>
            if (first.Equals("X", StringComparison.OrdinalIgnoreCase) ||
                first.Equals("Y", StringComparison.OrdinalIgnoreCase))
                return PositionForm.XYPair;

            // Count consecutive bare numeric tokens at the head (comma
            // separators are trimmed between tokens). Grid form has 4, pixel has 2.
            int numCount = 0;
            // At most four leading numbers are counted. Commas and blanks between them are
            // skipped, and the count stops at the first token that is not numeric.
            while (numCount < 4)
            {
                scratch = scratch.TrimStart(',', ' ', '\t').TrimStart();
                if (string.IsNullOrEmpty(scratch)) break;
                var t = ConsumeToken(ref scratch);
                if (t == null) break;
                if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) break;
                numCount++;
            }

            // Exactly four numbers means grid form, and exactly two means pixel form. One or three
            // numbers give Unknown, so "1, 2, 3" is not accepted as either form.
            if (numCount >= 4) return PositionForm.FourNumbers;
            if (numCount == 2) return PositionForm.TwoNumbers;
            return PositionForm.Unknown;
        }

        /// <summary>
        /// Reads the same token ConsumeToken would, without advancing. It returns null, instead of
        /// skipping, for a string that is not closed or a character that cannot be read.
        /// </summary>
        private static string PeekToken(string rest)
        {
            rest = rest.TrimStart();
            if (string.IsNullOrEmpty(rest)) return null;

            if (rest[0] == '"')
            {
                var ms = _reString.Match(rest);
                if (!ms.Success) return null;
                return ms.Groups[1].Value;
            }
            var mi = _reIdent.Match(rest);
            if (mi.Success) return mi.Groups[1].Value;
            var mn = _reNumber.Match(rest);
            if (mn.Success) return mn.Groups[1].Value;
            return null;
        }

        // ──────────────────────────────────────────────────────────────
        // Panel parsing
        // ──────────────────────────────────────────────────────────────

        private static PanelDefinition ParsePanel(string source, LoTVParseResult result)
        {
            var lines = SplitLines(source);
            if (lines.Count == 0)
            {
                result.Errors.Add("Empty source.");
                return null;
            }

            // Only the first non-blank, non-comment line is checked for the header,
            // case-insensitively.
            var (_, header) = lines[0];
            if (!header.StartsWith("DEFINE PANEL", StringComparison.OrdinalIgnoreCase) &&
                !header.StartsWith("DEFINE VISU", StringComparison.OrdinalIgnoreCase))
            {
                result.Errors.Add("Source must start with DEFINE PANEL or DEFINE VISU.");
                return null;
            }

            var panel = new PanelDefinition();
            // DEFINE PANEL and DEFINE VISU are aliases; the longer of the two matching prefixes is
            // cut off before reading the name.
            var rest = header.StartsWith("DEFINE PANEL", StringComparison.OrdinalIgnoreCase)
                        ? header.Substring("DEFINE PANEL".Length).TrimStart()
                        : header.Substring("DEFINE VISU".Length).TrimStart();
            // The name may be quoted or a bare identifier. A number is also accepted, because
            // ConsumeToken falls back to the number pattern.
            panel.Name = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(panel.Name))
            {
                result.Errors.Add("Panel has no name after DEFINE PANEL.");
                return null;
            }
            // The title defaults to the name; a later WITH TITLE replaces it.
            panel.Title = panel.Name;

            // optional inline WITH on header
            ParsePanelInlineOptions(rest, panel);

            // Normalize panel-level WITH statements above the first ADD COMPONENT.
            // The LoTV recommended style is:
            //     DEFINE PANEL "x"
            //         WITH VISIBILITY "SHARED"
            //         ADD COMPONENT "mycard" WITH TYPE "card"
            // When those WITH lines are indented inconsistently, every one that sits
            // shallower than the deepest of them (or than the first ADD COMPONENT line)
            // is moved to that indent, and a warning is emitted.
            int firstAddComponentIdx = -1;
            // The search starts at 1 because line 0 is the DEFINE header. With no ADD COMPONENT at
            // all, the whole file counts as the panel body.
            for (int i = 1; i < lines.Count; i++)
            {
                if (lines[i].text.StartsWith("ADD COMPONENT", StringComparison.OrdinalIgnoreCase))
                {
                    firstAddComponentIdx = i;
                    break;
                }
            }
            int panelBodyEnd = firstAddComponentIdx < 0 ? lines.Count : firstAddComponentIdx;

            int panelBodyMaxIndent = -1;
            int panelBodyMinIndentForMaxCalc = Int32.MaxValue;
            // Only WITH lines between the header and the first ADD COMPONENT are measured. WITH
            // lines inside components are not part of this calculation.
            for (int i = 1; i < panelBodyEnd; i++)
            {
                bool isPanelOpt = lines[i].text.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase);

                if (isPanelOpt)
                {
                    if (lines[i].indent > panelBodyMaxIndent) panelBodyMaxIndent = lines[i].indent;
                    if (lines[i].indent < panelBodyMinIndentForMaxCalc) panelBodyMinIndentForMaxCalc = lines[i].indent;
                }
            }
            // Taking the first ADD COMPONENT indent into account pulls shallow panel WITH lines
            // down to the component level. Otherwise, at a shallower indent, they would set the
            // component indent lower than the components themselves.
            if (firstAddComponentIdx >= 0 && lines[firstAddComponentIdx].indent > panelBodyMaxIndent)
                panelBodyMaxIndent = lines[firstAddComponentIdx].indent;

            // Normalization only runs when the WITH lines actually differ in indent, or sit above
            // the ADD COMPONENT indent. For example, WITH at 2 and at 4 with ADD COMPONENT at 4
            // gives max 4 and min 2, so the indent-2 line is moved to 4 and one warning is added.
            if (panelBodyMaxIndent > 0 && panelBodyMinIndentForMaxCalc < panelBodyMaxIndent)
            {
                for (int i = 1; i < panelBodyEnd; i++)
                {
                    if (lines[i].text.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase) &&
                        lines[i].indent < panelBodyMaxIndent)
                        lines[i] = (panelBodyMaxIndent, lines[i].text);
                }
                result.Warnings.Add(
                    $"Panel '{panel.Name}' had mixed panel-level WITH indentation " +
                    $"(some lines at indent {panelBodyMinIndentForMaxCalc}, others at {panelBodyMaxIndent}); " +
                    $"normalized to {panelBodyMaxIndent} spaces. " +
                    "Recommended style: indent every panel-level WITH line and every top-level ADD COMPONENT line 4 spaces under DEFINE PANEL.");
            }

            // The component indent is the shallowest indent of any WITH or ADD COMPONENT
            // line. Statements at or above it belong to the panel body; deeper ones
            // belong to the open component.
            int componentIndent = -1;
            // The shallowest WITH or ADD COMPONENT line anywhere, after normalization, becomes the
            // panel-body depth. For example, with components at 4 and their WITH lines at 8, the
            // result is 4.
            for (int i = 1; i < lines.Count; i++)
            {
                var (ind, txt) = lines[i];
                if (txt.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase) ||
                    txt.StartsWith("ADD COMPONENT", StringComparison.OrdinalIgnoreCase))
                {
                    if (componentIndent < 0 || ind < componentIndent) componentIndent = ind;
                }
            }
            // A file with no WITH or ADD COMPONENT lines falls back to 4. Every body line is then
            // compared against that indent.
            if (componentIndent < 0) componentIndent = 4;

            var compStack = new Stack<(ComponentDefinition comp, int indent)>();
            ComponentDefinition curComp = null;
            VisuEventHandler curHandler = null;
            int curHandlerIndent = -1;

            // buffering for multi-line strings (SET/WITH lines with an open quote)
            string pendingLine = null;
            int pendingQuoteCount = 0;

            // Mapping continuation: after a `BIND … MAPPING` line or a `MAPPING`
            // header line, deeper-indented `"K" -> "V"` lines are added to that
            // binding's mapping. `currentBindingIndent` is the indent floor.
            DataBinding currentBindingForMapping = null;
            int currentBindingIndent = -1;

            // The order of the checks in this loop matters. Buffered multi-line strings come
            // first, then the body of an open event handler, then mapping continuation lines, then
            // detection of a new open string, and only then structural placement. Moving a check
            // later would let a continuation line be taken for a new statement.
            for (int i = 1; i < lines.Count; i++)
            {
                var (indent, text) = lines[i];

                // Buffering mode — join continuing lines until the quotes balance
                if (pendingLine != null)
                {
                    // Continuation lines are joined with a single space, so the indentation of a
                    // wrapped string is replaced by one space. The joined text goes to the current
                    // component even if its indent would otherwise have closed that component.
                    pendingLine = pendingLine + " " + text;
                    pendingQuoteCount += CountUnescapedQuotes(text);
                    // An even total means every opened quote is closed. Until that happens, every
                    // following line is swallowed, whatever its indent or keyword. A string that
                    // is never closed therefore consumes the rest of the file and is never parsed.
                    if (pendingQuoteCount % 2 == 0) // balanced
                    {
                        // With no open component the buffered line is dropped, but the buffer is
                        // still reset.
                        if (curComp != null)
                            ParseComponentLine(pendingLine, curComp, result);
                        pendingLine = null;
                        pendingQuoteCount = 0;
                    }
                    continue;
                }

                // Lines strictly deeper than the ON line that opened the handler are its actions.
                // The first line at the same indent or shallower ends the handler and falls
                // through to normal handling.
                if (curHandler != null && indent > curHandlerIndent)
                {
                    ParseActionsInline(text, curHandler.Actions, result);
                    continue;
                }
                else if (curHandler != null)
                {
                    curHandler = null;
                    curHandlerIndent = -1;
                }

                // Lines strictly deeper than the BIND or MAPPING line are read as "K" -> "V" pairs
                // for that binding, whatever keyword they start with. A SET line indented under a
                // BIND … MAPPING header is therefore taken as a mapping pair, not a property.
                if (currentBindingForMapping != null && indent > currentBindingIndent)
                {
                    var mappingText = text;
                    ParseMappingClause(ref mappingText, currentBindingForMapping);
                    continue;
                }
                else if (currentBindingForMapping != null)
                {
                    currentBindingForMapping = null;
                    currentBindingIndent = -1;
                }

                // A SET/WITH line whose string is still open continues on the next physical line.
                if (curComp != null &&
                    (text.StartsWith("SET ", StringComparison.OrdinalIgnoreCase) ||
                     text.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase)) &&
                    CountUnescapedQuotes(text) % 2 == 1)
                {
                    pendingLine = text;
                    pendingQuoteCount = CountUnescapedQuotes(text);
                    continue;
                }

                // A statement at or shallower than the component indent belongs to the panel body.
                // Every open component is closed; because the indent does not change inside the
                // loop, the while empties the whole stack. From here only WITH and ADD COMPONENT
                // lines have an effect, and every other panel-level line is silently skipped.
                if (indent <= componentIndent)
                {
                    // Panel-body statement: close every open component.
                    while (compStack.Count > 0 && indent <= componentIndent)
                        compStack.Pop();
                    curComp = null;

                    if (text.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase))
                    {
                        ParsePanelWith(text, panel, result);
                        continue;
                    }

                    if (!text.StartsWith("ADD COMPONENT", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var comp = ParseComponentHeader(text, null, result);
                    if (comp == null) continue;

                    EnsureComponentId(comp, panel);
                    panel.Components.Add(comp);
                    compStack.Push((comp, indent));
                    curComp = comp;
                    continue;
                }

                // Close the components whose header indent is at or deeper than this
                // statement; the remaining top of the stack owns it.
                while (compStack.Count > 0 && indent <= compStack.Peek().indent)
                    compStack.Pop();
                // If the stack is empty, the line has no owner: body lines are ignored, and an ADD
                // COMPONENT becomes a component with no parent.
                curComp = compStack.Count > 0 ? compStack.Peek().comp : null;

                if (text.StartsWith("ADD COMPONENT", StringComparison.OrdinalIgnoreCase))
                {
                    var child = ParseComponentHeader(text, curComp?.Id, result);
                    if (child != null)
                    {
                        EnsureComponentId(child, panel);
                        panel.Components.Add(child);
                        // Children are stored twice, in the flat panel list and in the parent's
                        // Children list. The duplicate-id check and the top-level count below rely
                        // on the flat list.
                        curComp?.Children.Add(child);
                        compStack.Push((child, indent));
                        curComp = child;
                    }
                }
                else if (curComp != null)
                {
                    if (text.StartsWith("ON ", StringComparison.OrdinalIgnoreCase))
                    {
                        ParseEventHandler(text, curComp, result);
                        var handler = curComp.EventHandlers.Count > 0
                            ? curComp.EventHandlers[curComp.EventHandlers.Count - 1]
                            : null;
                        // A handler without inline actions takes its actions from the deeper lines below it.
                        if (handler != null && handler.Actions.Count == 0)
                        {
                            curHandler = handler;
                            curHandlerIndent = indent;
                        }
                    }
                    else if (IsBindMappingHeader(text) && curComp.Bindings.Count > 0)
                    {
                        var binding = curComp.Bindings[curComp.Bindings.Count - 1];
                        // Keys are compared ordinally, so "On" and "on" are separate entries. A
                        // later pair with the same key replaces the earlier value.
                        binding.Mapping ??= new Dictionary<string, string>(StringComparer.Ordinal);
                        var mappingText = StripMappingHeaderPrefix(text);
                        if (!string.IsNullOrWhiteSpace(mappingText))
                            ParseMappingClause(ref mappingText, binding);
                        currentBindingForMapping = binding;
                        currentBindingIndent = indent;
                    }
                    else
                    {
                        int bindingsBefore = curComp.Bindings.Count;
                        ParseComponentLine(text, curComp, result);
                        // Continuation mode is only entered when this BIND line added a binding
                        // and ends with the bare word MAPPING. That is the case where the pairs
                        // follow on deeper lines.
                        if (curComp.Bindings.Count > bindingsBefore &&
                            text.StartsWith("BIND ", StringComparison.OrdinalIgnoreCase) &&
                            EndsWithMappingKeyword(text))
                        {
                            var binding = curComp.Bindings[curComp.Bindings.Count - 1];
                            binding.Mapping ??= new Dictionary<string, string>(StringComparer.Ordinal);
                            currentBindingForMapping = binding;
                            currentBindingIndent = indent;
                        }
                    }
                }
            }

            // Duplicate-id check: the hub keys components by id, so a later component
            // with the same id overwrites an earlier one.
            foreach (var dupGroup in panel.Components
                .Where(c => !string.IsNullOrEmpty(c.Id))
                .GroupBy(c => c.Id, StringComparer.Ordinal)
                .Where(g => g.Count() > 1))
            {
                result.Warnings.Add(
                    $"Panel '{panel.Name}': component id \"{dupGroup.Key}\" is used by {dupGroup.Count()} components. " +
                    "The hub keys components by id; later " +
                    "occurrences silently overwrite earlier ones. Add WITH ID <unique-name> to each to disambiguate.");
            }

            // Warning: a panel that lists several top-level components without a
            // WITH LAYOUT line renders "vertical" (every widget full-width, stacked).
            // Surface the issue as a non-fatal warning with a recommended grid size.
            if (string.IsNullOrEmpty(panel.Layout))
            {
                // Components without a ParentId are top-level. Children added under a parent are
                // not counted.
                int topLevelCount = panel.Components.Count(c => string.IsNullOrEmpty(c.ParentId));
                if (topLevelCount >= 2)
                {
                    // The suggested column count is the number of components for 2 or 3, 3 for 4
                    // to 6, and 4 above that. For example, 5 components suggest COLUMNS 3 and 8
                    // suggest COLUMNS 4.
                    int recommendedCols = topLevelCount <= 3 ? topLevelCount
                                        : topLevelCount <= 6 ? 3
                                        : 4;
                    result.Warnings.Add(
                        $"Panel '{panel.Name}' has {topLevelCount} top-level components " +
                        "but no WITH LAYOUT line; defaulting to 'vertical' (every widget " +
                        "renders full-width, stacked top-to-bottom). Emit 'WITH LAYOUT \"grid\" COLUMNS " +
                        $"{recommendedCols}' " +
                        "(rule: N=count if <=3, else 3 for 4-6 components, else 4) or " +
                        "'WITH LAYOUT \"positioned\"' for an HMI / SCADA screen.");
                }
            }

            return panel;
        }

        // ──────────────────────────────────────────────────────────────
        // Component id assignment
        // ──────────────────────────────────────────────────────────────

        /// <summary>
        /// Guarantees that <paramref name="comp"/> carries a non-empty id by the time it leaves
        /// the parser. We mint a stable type-derived name (`{Type}-{N}`, e.g. "container-2") and
        /// walk the panel's existing ids first to avoid collisions with explicitly-named peers.
        /// </summary>
        private static void EnsureComponentId(ComponentDefinition comp, PanelDefinition panel)
        {
            // An id given explicitly, quoted on the header or through WITH ID on the header, is
            // kept as it is.
            if (!string.IsNullOrEmpty(comp.Id)) return;
            var baseType = string.IsNullOrEmpty(comp.Type) ? "component" : comp.Type;
            // Only ids of components already added to the panel are collected. A component added
            // later with an explicit id equal to a minted one is caught by the duplicate-id
            // warning instead.
            var taken = new HashSet<string>(
                panel.Components.Where(c => !string.IsNullOrEmpty(c.Id)).Select(c => c.Id),
                StringComparer.Ordinal);
            int suffix = 1;
            string candidate;
            // The suffix starts at 1 and goes up until it is free. For example, if "card-1" is
            // taken, the result is "card-2"; a component with no type gets "component-1".
            do { candidate = $"{baseType}-{suffix++}"; } while (taken.Contains(candidate));
            comp.Id = candidate;
        }

        // ──────────────────────────────────────────────────────────────
        // Panel inline options
        // ──────────────────────────────────────────────────────────────

        private static void ParsePanelInlineOptions(string rest, PanelDefinition panel)
        {
            // The header's inline options are read as WITH <key> <value> pairs. Any other token is
            // skipped, one at a time.
            while (!string.IsNullOrEmpty(rest))
            {
                var key = ConsumeToken(ref rest);
                if (key == null) break;

                if (key.Equals("WITH", StringComparison.OrdinalIgnoreCase))
                {
                    var sub = ConsumeToken(ref rest);
                    if (sub != null)
                        ParsePanelWithKey(sub, ref rest, panel);
                }
            }
        }

        /// <summary>
        /// A single panel-level WITH line can carry several key/value pairs in a row, for example
        /// WITH LAYOUT "grid" COLUMNS 3.
        /// </summary>
        private static void ParsePanelWith(string line, PanelDefinition panel, LoTVParseResult result)
        {
            string rest = line.Substring("WITH ".Length).TrimStart();
            while (!string.IsNullOrEmpty(rest))
            {
                var key = ConsumeToken(ref rest);
                if (key == null) break;
                ParsePanelWithKey(key, ref rest, panel);
            }
        }

        private static void ParsePanelWithKey(string key, ref string rest, PanelDefinition panel)
        {
            rest = rest.TrimStart();
            switch (key.ToUpperInvariant())
            {
                case "TITLE":
                    // A missing value keeps the current title instead of clearing it.
                    panel.Title = ConsumeToken(ref rest) ?? panel.Title;
                    break;
                case "VISIBILITY":
                    var visVal = ConsumeToken(ref rest);
                    if (visVal != null)
                        panel.Visibility = ParseVisibility(visVal, panel);
                    break;
                case "STATE":
                    var stateVal = ConsumeToken(ref rest);
                    if (stateVal != null)
                        panel.State = ParseState(stateVal);
                    break;
                case "LAYOUT":
                    panel.Layout = ConsumeToken(ref rest) ?? panel.Layout;
                    break;
                case "COLUMNS":
                    var colStr = ConsumeToken(ref rest);
                    // A value that is not an integer leaves Columns unchanged, with no warning.
                    if (int.TryParse(colStr, out var cols))
                        panel.Columns = cols;
                    break;
                case "ROWS":
                    var rowStr = ConsumeToken(ref rest);
                    if (int.TryParse(rowStr, out var rows))
                        panel.Rows = rows;
                    break;
                case "THEME":
                    panel.Theme = ConsumeToken(ref rest) ?? panel.Theme;
                    break;
                // SHARE and SHARED take the same TO GROUP|USER <name> trailer. Any other kind word
                // is read and ignored, and the name is consumed as well.
                case "SHARE":
                    var shareTo = ConsumeToken(ref rest);
                    if (string.IsNullOrEmpty(shareTo) || !shareTo.Equals("TO", StringComparison.OrdinalIgnoreCase))
                        break;
                    var kind = ConsumeToken(ref rest);
                    var name = ConsumeToken(ref rest);
                    if (kind == null || name == null)
                        break;
                    if (kind.Equals("GROUP", StringComparison.OrdinalIgnoreCase))
                        panel.SharedGroups.Add(name);
                    else if (kind.Equals("USER", StringComparison.OrdinalIgnoreCase))
                        panel.SharedUsers.Add(name);
                    break;
                case "SHARED":
                    // SHARED [TO GROUP <name>|TO USER <name>]
                    var sharedTo = ConsumeToken(ref rest);
                    if (!string.IsNullOrEmpty(sharedTo) && sharedTo.Equals("TO", StringComparison.OrdinalIgnoreCase))
                    {
                        var kind2 = ConsumeToken(ref rest);
                        var name2 = ConsumeToken(ref rest);
                        if (kind2 != null && name2 != null)
                        {
                            if (kind2.Equals("GROUP", StringComparison.OrdinalIgnoreCase))
                                panel.SharedGroups.Add(name2);
                            else if (kind2.Equals("USER", StringComparison.OrdinalIgnoreCase))
                                panel.SharedUsers.Add(name2);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Unknown visibility words default to Private.
        /// </summary>
        private static VisibilityMode ParseVisibility(string token, PanelDefinition panel)
        {
            switch (token.ToUpperInvariant())
            {
                case "PUBLIC": return VisibilityMode.Public;
                case "SHARED": return VisibilityMode.Shared;
                case "PRIVATE": return VisibilityMode.Private;
                default: return VisibilityMode.Private;
            }
        }

        /// <summary>
        /// Unknown states, including a misspelled PUBLISHED, default to Draft.
        /// </summary>
        private static VisuState ParseState(string token)
        {
            switch (token.ToUpperInvariant())
            {
                case "PUBLISHED": return VisuState.Published;
                case "ARCHIVED": return VisuState.Archived;
                default: return VisuState.Draft;
            }
        }

        // ──────────────────────────────────────────────────────────────
        // Component header
        // ──────────────────────────────────────────────────────────────

        private static ComponentDefinition ParseComponentHeader(string line, string parentId, LoTVParseResult result)
        {
            // ADD COMPONENT "id" [AS] type [...]
            var rest = line.Substring("ADD COMPONENT".Length).TrimStart();

            // Detect canonical form: the identifier is quoted (ADD COMPONENT "<id>" ...).
            // The legacy non-canonical form is `ADD COMPONENT <id> AS <type>` — we
            // still accept it but emit a warning so the agent/LLM learns to fix it
            // on the next compile.
            bool hadQuotedId = rest.StartsWith("\"");

            var idOrType = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(idOrType))
            {
                result.Errors.Add("ADD COMPONENT missing identifier.");
                return null;
            }

            var comp = new ComponentDefinition { ParentId = parentId };

            // In the quoted form the type has to come later, from TYPE, WITH TYPE or AS.
            if (hadQuotedId)
            {
                comp.Id = idOrType;
            }
            else
            {
                // bare word first, so type = idOrType
                comp.Type = idOrType;
                // In the bare form a quoted token right after the type is taken as the id, for
                // example ADD COMPONENT gauge "g1".
                if (rest.StartsWith("\""))
                {
                    var maybeId = ConsumeToken(ref rest);
                    if (!string.IsNullOrEmpty(maybeId))
                        comp.Id = maybeId;
                }
            }

            // subsequent option keywords
            while (!string.IsNullOrEmpty(rest))
            {
                var key = ConsumeToken(ref rest);
                if (key == null) break;

                if (key.Equals("WITH", StringComparison.OrdinalIgnoreCase))
                {
                    ParseComponentWith(ref rest, comp, result);
                }
                else if (key.Equals("AT", StringComparison.OrdinalIgnoreCase))
                {
                    ParseAt(ref rest, comp);
                }
                else if (key.Equals("TYPE", StringComparison.OrdinalIgnoreCase))
                {
                    // A header TYPE replaces any type already set, including the leading bare
                    // word, without a warning.
                    comp.Type = ConsumeToken(ref rest);
                }
                else if (key.Equals("AS", StringComparison.OrdinalIgnoreCase))
                {
                    // Legacy non-canonical form: "ADD COMPONENT <unquotedId> AS <type>".
                    // Auto-correct by promoting the leading word to the component id and the
                    // trailing word to the type, but surface a warning so the agent learns to
                    // use the canonical quoted form.
                    var asId = ConsumeToken(ref rest);
                    if (!string.IsNullOrEmpty(asId))
                    {
                        // The leading word becomes the id only when it was bare, no id has been
                        // set since, and it is still stored as the type. For example, ADD
                        // COMPONENT pump1 AS gauge gives id "pump1" and type "gauge".
                        if (!hadQuotedId && string.IsNullOrEmpty(comp.Id) && !string.IsNullOrEmpty(comp.Type) &&
                            string.Equals(comp.Type, idOrType, StringComparison.Ordinal))
                        {
                            // the leading word was taken as the type; it is the id
                            comp.Id = idOrType;
                        }
                        // AS always sets the type and always adds a warning, even when the id was
                        // quoted.
                        comp.Type = asId;
                        result.Warnings.Add(
                            $"Component '{comp.Id ?? asId}': 'ADD COMPONENT {idOrType} AS {asId}' " +
                            "is non-canonical. The canonical form is " +
                            $"'ADD COMPONENT \"{idOrType}\" WITH TYPE \"{asId.ToLowerInvariant()}\"' " +
                            "(quoted id, lowercase kebab-case type). Auto-corrected for this deploy.");
                    }
                }
            }

            if (!string.IsNullOrEmpty(comp.Type))
            {
                // Normalization runs after every header keyword has been applied, so it sees the
                // final type. The warning text still shows the original spelling.
                var canonical = NormalizeComponentType(comp.Type);
                if (!string.Equals(canonical, comp.Type, StringComparison.Ordinal))
                {
                    result.Warnings.Add(
                        $"Component '{comp.Id ?? canonical}' type '{comp.Type}' is not a canonical " +
                        $"LoTV type token. Use the kebab-case lowercase form '{canonical}' (the Hub " +
                        "renderer matches types case-sensitively; PascalCase types render as a blank " +
                        "card placeholder). Auto-corrected for this deploy — please update the source.");
                    comp.Type = canonical;
                }
            }

            return comp;
        }

        // ──────────────────────────────────────────────────────────────
        // Component type canonicalization
        // ──────────────────────────────────────────────────────────────
        //
        // The Hub renderer matches component types case-sensitively against the
        // kebab-case lowercase canonical tokens below. PascalCase, snake_case and
        // other aliases are normalized here so they don't render as a blank card
        // placeholder.

        /// <summary>
        /// Canonical kebab-case lowercase tokens that the Hub renderer recognises
        /// verbatim. Anything not in this set must be normalized before being
        /// stored on the LoTV model.
        /// </summary>
        private static readonly HashSet<string> CanonicalComponentTypes = new HashSet<string>(StringComparer.Ordinal)
        {
            "gauge", "indicator", "value", "text", "card", "chart", "realtime-chart",
            "table", "list",
            "button", "switch", "toggle", "slider",
            "input", "text-field", "number-field", "select", "date-picker",
            "map", "markers", "trace",
            "svg", "image", "video", "camera", "barcode", "audio",
            "frame", "header",
        };

        /// <summary>
        /// Legacy / casing variants we still accept on parse and rewrite to
        /// their canonical lowercase token: PascalCase forms (e.g. "RealtimeChart",
        /// "TextField"), snake_case forms (e.g. "realtime_chart", "text_field")
        /// and space separated words (e.g. "realtime chart").
        ///
        /// The alias lookup is case-insensitive for the key side; the output is
        /// always one of the canonical tokens above.
        /// </summary>
        private static readonly Dictionary<string, string> ComponentTypeAliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                // PascalCase multi-word (most common agent regression).
                ["realtimechart"]       = "realtime-chart",
                ["realtime_chart"]      = "realtime-chart",
                ["realtime chart"]      = "realtime-chart",
                ["livechart"]           = "realtime-chart",
                ["live-chart"]          = "realtime-chart",
                ["textfield"]           = "text-field",
                ["text_field"]          = "text-field",
                ["numberfield"]         = "number-field",
                ["number_field"]        = "number-field",
                ["datepicker"]          = "date-picker",
                ["date_picker"]         = "date-picker",

                ["label"]          = "text",

            };

        private static readonly HashSet<string> KnownBindTargets = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "VALUE", "STATE", "CONTENT", "COLOR", "TITLE", "LABEL", "MAX", "MIN", "VISIBLE",
            "DATA", "SPEED", "LOCATION", "MARKERS", "TRACE",
            // SVG/CSS-targeted binding targets
            "TEXT", "ELEMENT", "CSS",
        };

        /// <summary>
        /// Maps a raw type token to its canonical form: exact canonical match,
        /// alias, lowercase, lowercase alias, then kebab-cased. Unknown types are
        /// returned unchanged.
        /// </summary>
        private static string NormalizeComponentType(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return raw;
            if (CanonicalComponentTypes.Contains(raw)) return raw;
            if (ComponentTypeAliases.TryGetValue(raw, out var alias)) return alias;

            var lower = raw.ToLowerInvariant();
            if (CanonicalComponentTypes.Contains(lower)) return lower;
            if (ComponentTypeAliases.TryGetValue(lower, out alias)) return alias;

            // Kebab case is a last attempt. A result that is not canonical is thrown away and the
            // raw text is kept, so types the parser does not know pass through unchanged.
            var kebab = ToKebabCase(raw);
            if (CanonicalComponentTypes.Contains(kebab)) return kebab;

            return raw;
        }

        private static string ToKebabCase(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new StringBuilder(s.Length + 4);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (char.IsUpper(ch))
                {
                    // A dash goes before a capital letter that follows a lowercase letter, or that
                    // starts a new word after a run of capitals. For example, "RealtimeChart"
                    // becomes "realtime-chart" and "HTMLView" becomes "html-view". A leading
                    // capital never gets a dash.
                    if (i > 0 && (char.IsLower(s[i - 1]) || (i + 1 < s.Length && char.IsLower(s[i + 1]))))
                        sb.Append('-');
                    sb.Append(char.ToLowerInvariant(ch));
                }
                else if (ch == '_' || ch == ' ')
                {
                    // Underscores and spaces become dashes, so "date_picker" becomes
                    // "date-picker".
                    sb.Append('-');
                }
                else
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }

        // ──────────────────────────────────────────────────────────────
        // Component body lines
        // ──────────────────────────────────────────────────────────────

        private static void ParseComponentLine(string line, ComponentDefinition comp, LoTVParseResult result)
        {
            if (line.StartsWith("BIND ", StringComparison.OrdinalIgnoreCase))
            {
                ParseBind(line, comp, result);
                return;
            }
            if (line.StartsWith("ON ", StringComparison.OrdinalIgnoreCase))
            {
                ParseEventHandler(line, comp, result);
                return;
            }
            if (line.StartsWith("SET ", StringComparison.OrdinalIgnoreCase))
            {
                ParseSet(line, comp);
                return;
            }
            if (line.StartsWith("WITH ", StringComparison.OrdinalIgnoreCase))
            {
                var withRest = line.Substring("WITH ".Length).TrimStart();
                ParseComponentWith(ref withRest, comp, result);
                return;
            }
            if (line.StartsWith("AT ", StringComparison.OrdinalIgnoreCase))
            {
                var atRest = line.Substring("AT ".Length).TrimStart();
                ParseAt(ref atRest, comp);
            }
        }

        private static void ParseComponentWith(ref string rest, ComponentDefinition comp, LoTVParseResult result)
        {
            // Handles one WITH clause. The caller's rest is advanced past it, so the header loop
            // can continue with more keywords.
            var key = ConsumeToken(ref rest);
            if (key == null) return;
            // Unknown or grammatically-invalid clauses emit a warning rather than
            // silently dropping the input, so the agent can self-correct.
            switch (key.ToUpperInvariant())
            {
                case "TYPE":
                    var v = ConsumeToken(ref rest);
                    if (!string.IsNullOrEmpty(v))
                    {
                        // If the header already set a different type, the header wins and a
                        // warning tells the agent to delete the redundant clause.
                        if (string.IsNullOrEmpty(comp.Type) ||
                            string.Equals(comp.Type, v, StringComparison.OrdinalIgnoreCase))
                        {
                            comp.Type = v;
                        }
                        else
                        {
                            result.Warnings.Add(
                                $"Component '{comp.Id ?? comp.Type}': 'WITH TYPE \"{v}\"' was " +
                                $"IGNORED because the component type was already set to \"{comp.Type}\" " +
                                "on the 'ADD COMPONENT' header. Remove the duplicate 'WITH TYPE' line — " +
                                "the header's type is authoritative.");
                        }
                    }
                    break;
                case "ID":
                    var id = ConsumeToken(ref rest);
                    if (!string.IsNullOrEmpty(id)) comp.Id = id;
                    break;
                case "COLUMN_SPAN":
                    var cs = ConsumeToken(ref rest);
                    if (int.TryParse(cs, out var csi)) comp.ColSpan = csi;
                    break;
                case "ROW_SPAN":
                    var rs = ConsumeToken(ref rest);
                    if (int.TryParse(rs, out var rsi)) comp.RowSpan = rsi;
                    break;
                case "TOPIC":
                    // Pragmatic shorthand: "WITH TOPIC "<topic>"". Treat as single binding value.
                    var topicRef = ConsumeToken(ref rest);
                    // The TOPIC shorthand always adds a VALUE binding from a topic.
                    if (topicRef != null)
                        comp.Bindings.Add(new DataBinding { Target = BindTarget.Value, Source = BindSource.Topic, Reference = topicRef });
                    break;
                case "INTERACT":
                    ParseInteract(ref rest, comp);
                    break;
                case "INTERACT_DENY":
                    var deny = ConsumeToken(ref rest);
                    // Only NOTIFY selects Notify. Any other word, or no word, means Silent.
                    comp.DenyMode = (deny != null && deny.Equals("NOTIFY", StringComparison.OrdinalIgnoreCase))
                        ? InteractDenyMode.Notify
                        : InteractDenyMode.Silent;
                    break;
                case "BIND":
                    // WITH BIND TOPIC "<t>" — alternative shorthand for the bare form
                    if (!(PeekToken(rest)?.Equals("TOPIC", StringComparison.OrdinalIgnoreCase) ?? false))
                        break;
                    ConsumeToken(ref rest);
                    var r = ConsumeToken(ref rest);
                    if (r != null)
                        comp.Bindings.Add(new DataBinding { Target = BindTarget.Value, Source = BindSource.Topic, Reference = r });
                    break;
                case "LABEL":
                    comp.Props["label"] = ConsumeToken(ref rest) ?? "";
                    break;
                case "STYLE":
                    comp.Props["style"] = ConsumeToken(ref rest) ?? "";
                    break;
                case "TEXT":
                    comp.Props["content"] = ConsumeToken(ref rest) ?? "";
                    break;
                case "MIN":
                    comp.Props["min"] = ConsumeToken(ref rest) ?? "";
                    break;
                case "MAX":
                    comp.Props["max"] = ConsumeToken(ref rest) ?? "";
                    break;
                case "RANGE":
                    // WITH RANGE may be one of:
                    //   WITH RANGE "min,max"           (quoted CSV — non-canonical, auto-corrected)
                    //   WITH RANGE min TO max
                    //   WITH RANGE min - max           (dash separator)
                    // The renderer reads Props["min"]/["max"] as numbers, so only numeric
                    // values are written, and a warning points to `SET RANGE FROM … TO …`.
                    {
                        var first = ConsumeToken(ref rest);
                        string second = null;
                        bool wasCsvSplit = false;
                        // A single token such as "0,200", usually a quoted one, is split into min
                        // and max when both halves are numeric.
                        if (!string.IsNullOrEmpty(first) && TrySplitNumericPair(first, out var splitMin, out var splitMax))
                        {
                            first = splitMin;
                            second = splitMax;
                            wasCsvSplit = true;
                        }
                        else
                        {
                            // Skip separator characters between the bounds, then an optional TO.
                            rest = rest.TrimStart(',', '-', ' ', '\t').TrimStart();
                            // Peek for the canonical TO keyword and skip it (case-insensitive).
                            if (PeekToken(rest)?.Equals("TO", StringComparison.OrdinalIgnoreCase) ?? false)
                                ConsumeToken(ref rest);
                            second = ConsumeToken(ref rest);
                        }

                        bool firstNumeric = IsNumericLiteral(first);
                        bool secondNumeric = IsNumericLiteral(second);

                        // Only numeric bounds are written, so a word as a bound never replaces an
                        // existing min or max.
                        if (first != null && firstNumeric)
                            comp.Props["min"] = first;
                        if (second != null && secondNumeric)
                            comp.Props["max"] = second;

                        // Only a non-numeric first bound that was not split is reported here. A
                        // non-numeric second bound is silently not written, but the third warning
                        // below still fires.
                        if (!wasCsvSplit && first != null && !firstNumeric)
                        {
                            result.Warnings.Add(
                                $"Component '{comp.Id ?? comp.Type}': 'WITH RANGE \"{first}\"' is not " +
                                "a recognised numeric range. The min/max were NOT written — gauges " +
                                "with a non-numeric range render as NaN. Rewrite as an indented " +
                                "'SET RANGE FROM <min> TO <max>' line under the component, with " +
                                "bare numbers (e.g. 'SET RANGE FROM 0 TO 200').");
                        }
                        else if (wasCsvSplit && first != null && second != null)
                        {
                            // Auto-corrected: the quoted CSV is recognised, but the canonical
                            // form is a line-oriented `SET RANGE FROM … TO …` with BARE NUMBERS.
                            result.Warnings.Add(
                                $"Component '{comp.Id ?? comp.Type}': 'WITH RANGE \"{first},{second}\"' " +
                                "(quoted CSV) is non-canonical and used to silently render gauges as NaN " +
                                "because the entire \"min,max\" string was stored as `min` and `max` was " +
                                $"never set. Auto-corrected to min={first}, max={second}, but please " +
                                $"rewrite as an indented 'SET RANGE FROM {first} TO {second}' line " +
                                "under the component.");
                        }
                        else if (first != null && second != null)
                        {
                            result.Warnings.Add(
                                $"Component '{comp.Id ?? comp.Type}': 'WITH RANGE {first} … {second}' " +
                                "is non-canonical. Auto-corrected to min/max, but please rewrite as an " +
                                $"indented 'SET RANGE FROM {first} TO {second}' line under the " +
                                "component. The canonical SET form is line-oriented and avoids the " +
                                "comma/dash tokenization trap.");
                        }
                    }
                    break;
                case "SERIES":
                    // WITH SERIES "<label>" — there is no canonical `SERIES` clause; the label
                    // is shifted onto the last binding for the component, with a warning.
                    var seriesLabel = ConsumeToken(ref rest);
                    if (!string.IsNullOrEmpty(seriesLabel))
                    {
                        // The series label goes onto the most recent binding when there is one.
                        // Otherwise it is kept in Props under "seriesLabel".
                        if (comp.Bindings.Count > 0)
                        {
                            // append to last binding
                            var last = comp.Bindings[comp.Bindings.Count - 1];
                            last.SeriesLabel = seriesLabel;
                        }
                        else
                        {
                            // hold on component level
                            comp.Props["seriesLabel"] = seriesLabel;
                        }
                    }
                    // This warning is added even when the label is empty and nothing was stored.
                    result.Warnings.Add(
                        $"Component '{comp.Id ?? comp.Type}': 'WITH SERIES \"{seriesLabel}\"' is " +
                        "not a valid LoTV clause. For realtime-chart series, write " +
                        $"'BIND VALUE TO TOPIC \"...\"' and put the label on an indented " +
                        $"'SET SERIES_LABEL \"{seriesLabel}\"' line under the BIND. " +
                        "Auto-corrected to the last binding on this component.");
                    break;
                case "POSITION":
                    {
                        // Auto-correct any `WITH POSITION …` form. The accepted forms are:
                        //   WITH POSITION 0, 0, 12, 8          — grid (col, row, colspan, rowspan)
                        //   WITH POSITION 0 0 12 8             — same as above without commas
                        //   WITH POSITION X 4 Y 0              — labelled pair
                        //   WITH POSITION 4, 0                 — pixel-position pair (x, y)
                        //   WITH POSITION 4 0                  — same as above without commas
                        // We detect the placement form by peeking without consuming, then
                        // dispatch: grid info lands on comp.Column / Row / ColSpan / RowSpan,
                        // pixel info on Props["x"] / Props["y"]. Each auto-correction emits
                        // a warning telling the agent the right form to use.
                        var placementForm = DetectPositionForm(rest);
                        // Four numbers always mean grid placement, whatever the panel layout. The
                        // four tokens are read in order with the commas between them skipped.
                        if (placementForm == PositionForm.FourNumbers)
                        {
                            // grid placement on a component header. The canonical form is
                            // 'AT COLUMN <n> ROW <m> SPAN <x> COLUMNS SPAN <y> ROWS'
                            // on the ADD COMPONENT header.
                            var nCol = ConsumeToken(ref rest);
                            rest = rest.TrimStart(',', ' ', '\t').TrimStart();
                            var nRow = ConsumeToken(ref rest);
                            rest = rest.TrimStart(',', ' ', '\t').TrimStart();
                            var nSpanX = ConsumeToken(ref rest);
                            rest = rest.TrimStart(',', ' ', '\t').TrimStart();
                            var nSpanY = ConsumeToken(ref rest);

                            // Apply the grid intent — works for layout=grid, ignored
                            // (no pixel x/y in Props) for layout=positioned.
                            if (int.TryParse(nCol, out var gridCol)) comp.Column = gridCol;
                            if (int.TryParse(nRow, out var gridRow)) comp.Row = gridRow;
                            if (int.TryParse(nSpanX, out var gridSpanX)) comp.ColSpan = gridSpanX;
                            if (int.TryParse(nSpanY, out var gridSpanY)) comp.RowSpan = gridSpanY;

                            result.Warnings.Add(
                                $"Component '{comp.Id ?? comp.Type}': 'WITH POSITION {nCol}, {nRow}, {nSpanX}, {nSpanY}' is " +
                                "not a canonical LoTV clause. Auto-corrected " +
                                $"to grid placement. Rewrite as 'AT COLUMN {nCol} ROW {nRow} " +
                                $"SPAN {nSpanX} COLUMNS SPAN {nSpanY} ROWS' on the ADD COMPONENT " +
                                "header. If this panel is 'WITH LAYOUT \"positioned\"', use 'SET " +
                                "POSITION X n Y n' + 'SET WIDTH n' + 'SET HEIGHT n' instead — " +
                                "grid-cell coordinates collapse to pixel x,y on a positioned " +
                                "canvas.");
                            break;
                        }

                        // An Unknown form consumes only its first token and adds a warning. The
                        // rest of the text goes back to the caller's loop.
                        if (placementForm != PositionForm.XYPair && placementForm != PositionForm.TwoNumbers)
                        {
                            var unknownPos = ConsumeToken(ref rest);
                            result.Warnings.Add(
                                $"Component '{comp.Id ?? comp.Type}': 'WITH POSITION {unknownPos} …' could " +
                                "not be interpreted as either grid (col, row, colspan, rowspan) or pixel " +
                                "(X n Y n) placement. Use 'AT COLUMN n ROW m SPAN x COLUMNS SPAN y ROWS' " +
                                "on the ADD COMPONENT header for grid layouts, or 'SET POSITION X n Y n' + " +
                                "'SET WIDTH n' + 'SET HEIGHT n' for positioned layouts.");
                            break;
                        }

                        string nx = null, ny = null;
                        if (placementForm == PositionForm.XYPair)
                        {
                            // X and Y labels can come in any order and be repeated; the last value
                            // wins. The loop stops at the first token that is not X or Y.
                            while (true)
                            {
                                // Peek the next keyword. Terminate when there is
                                // no tokenizable content left OR when the next
                                // token is not one of X/Y.
                                var nextKey = PeekToken(rest);
                                if (nextKey == null) break;
                                if (nextKey.Equals("X", StringComparison.OrdinalIgnoreCase))
                                {
                                    ConsumeToken(ref rest);
                                    nx = ConsumeToken(ref rest);
                                }
                                else if (nextKey.Equals("Y", StringComparison.OrdinalIgnoreCase))
                                {
                                    ConsumeToken(ref rest);
                                    ny = ConsumeToken(ref rest);
                                }
                                else
                                {
                                    break;
                                }
                            }
                        }
                        else if (placementForm == PositionForm.TwoNumbers)
                        {
                            // The pixel pair is stored as the text of the tokens, in the order x,
                            // y.
                            nx = ConsumeToken(ref rest);
                            // Skip any comma separators BEFORE looking for Y.
                            rest = rest.TrimStart(',', ' ', '\t').TrimStart();
                            ny = ConsumeToken(ref rest);
                        }

                        if (nx != null) comp.Props["x"] = nx;
                        if (ny != null) comp.Props["y"] = ny;

                        result.Warnings.Add(
                            $"Component '{comp.Id ?? comp.Type}': 'WITH POSITION {nx} {ny}' is " +
                            "non-canonical for a component header. Auto-corrected to pixel x/y " +
                            "for 'positioned' layout. Rewrite as an indented 'SET POSITION X " +
                            $"{nx} Y {ny}' (plus 'SET WIDTH n' and 'SET HEIGHT n') under the " +
                            "component. For grid layouts, use 'AT COLUMN n ROW m SPAN x COLUMNS SPAN y ROWS' " +
                            "on the ADD COMPONENT header instead.");
                        break;
                    }
                default:
                    // Canonical SET-style property names accepted on the component header
                    // (e.g. `WITH WIDTH 200`). They are applied like the SET form, with a warning.
                    if (TryApplyCanonicalSetKey(key, ref rest, comp))
                    {
                        result.Warnings.Add(
                            $"Component '{comp.Id ?? comp.Type}': 'WITH {key.ToUpperInvariant()}' " +
                            "is non-canonical for a component property. Use an indented " +
                            $"'SET {key.ToUpperInvariant()}' line under the component instead. " +
                            "Auto-corrected.");
                        break;
                    }
                    // Same drift pattern for binding-scoped properties: `WITH LAT_FIELD "..."`
                    // / `WITH TRACE_DEPTH 90` / `WITH MARKER_ICON_FIELD "..."`. The canonical
                    // form is a SET line under the BIND; apply to the last binding.
                    if (TryParseBindingSet(key, ref rest, comp))
                    {
                        result.Warnings.Add(
                            $"Component '{comp.Id ?? comp.Type}': 'WITH {key.ToUpperInvariant()}' " +
                            "is a binding-scoped property. Put it on an indented " +
                            $"'SET {key.ToUpperInvariant()}' line under the relevant 'BIND' " +
                            "line. Auto-corrected to the last binding.");
                        break;
                    }
                    {
                        // An unknown key is stored lowercased with a single token as its value.
                        // The warning is added even when no value followed.
                        var k = key.ToLowerInvariant();
                        var val = ConsumeToken(ref rest);
                        if (val != null)
                            comp.Props[k] = val;
                        result.Warnings.Add(
                            $"Component '{comp.Id ?? comp.Type}': unknown 'WITH {key.ToUpperInvariant()}' " +
                            "key. Stored as a generic lowercased prop — the hub renderer may not recognise it. " +
                            "If this is a canonical property, use the indented 'SET' form.");
                        break;
                    }
            }
        }

        // ──────────────────────────────────────────────────────────────
        // INTERACT / AT
        // ──────────────────────────────────────────────────────────────

        private static void ParseInteract(ref string rest, ComponentDefinition comp)
        {
            // INTERACT with nothing after it, or with any word other than FOR, gives Public scope.
            var peek = PeekToken(rest);
            if (peek == null)
            {
                comp.Interact.Scope = InteractScope.Public;
                return;
            }
            if (peek.Equals("FOR", StringComparison.OrdinalIgnoreCase))
            {
                ConsumeToken(ref rest); // FOR
                var kind = ConsumeToken(ref rest);
                var name = ConsumeToken(ref rest);
                // FOR with a kind other than GROUP or USER, or with a missing name, leaves the
                // scope unchanged. The tokens are consumed anyway.
                if (kind != null && name != null)
                {
                    if (kind.Equals("GROUP", StringComparison.OrdinalIgnoreCase))
                    {
                        comp.Interact.Scope = InteractScope.ForGroup;
                        // Each GROUP or USER clause adds one name to its list and sets the scope.
                        // When both kinds are given, the last clause decides the scope.
                        comp.Interact.Groups.Add(name);
                    }
                    else if (kind.Equals("USER", StringComparison.OrdinalIgnoreCase))
                    {
                        comp.Interact.Scope = InteractScope.ForUser;
                        comp.Interact.Users.Add(name);
                    }
                }
            }
            else
            {
                comp.Interact.Scope = InteractScope.Public;
            }
        }

        private static void ParseAt(ref string rest, ComponentDefinition comp)
        {
            // AT keywords can come in any order and be repeated. Other tokens are skipped.
            while (!string.IsNullOrEmpty(rest))
            {
                var tok = ConsumeToken(ref rest);
                if (tok == null) break;
                switch (tok.ToUpperInvariant())
                {
                    case "COLUMN":
                        var c = ConsumeToken(ref rest);
                        if (int.TryParse(c, out var cv)) comp.Column = cv;
                        break;
                    case "ROW":
                        var r = ConsumeToken(ref rest);
                        if (int.TryParse(r, out var rv)) comp.Row = rv;
                        break;
                    case "SPAN":
                        var sp1 = ConsumeToken(ref rest);
                        var dir = ConsumeToken(ref rest);
                        if (dir != null && int.TryParse(sp1, out var sp1v))
                        {
                            // A direction word starting with COL, such as COLUMN or COLUMNS, sets
                            // ColSpan. Any other word, such as ROWS, sets RowSpan.
                            if (dir.StartsWith("COL", StringComparison.OrdinalIgnoreCase))
                                comp.ColSpan = sp1v;
                            else
                                comp.RowSpan = sp1v;
                        }
                        break;
                }
            }
        }

        // ──────────────────────────────────────────────────────────────
        // BIND
        // ──────────────────────────────────────────────────────────────

        private static void ParseBind(string line, ComponentDefinition comp, LoTVParseResult result)
        {
            // BIND <target> TO <source-kind> "<id>" [AS type] [WITH JSON_PATH ...]
            //   - <source-kind> = TOPIC | MODEL | QUERY
            //
            // Specialised SVG/CSS bind shapes (handled by branch dispatcher below):
            //   BIND TEXT    "<element-id>" TO (TOPIC | MODEL | QUERY) "<source-id>"
            //   BIND ELEMENT "<selector>" (SET PROPERTY "<prop>" | "<prop>")? TO (TOPIC | MODEL | QUERY) "<source-id>"
            //   BIND CSS     "<css-var>" TO (TOPIC | MODEL | QUERY) "<source-id>"
            //
            // Shorthand forms (`BIND TOPIC "x"`, or a missing TO) are auto-corrected
            // with a warning so the agent learns the canonical shape.
            var rest = line.Substring("BIND ".Length).TrimStart();
            var target = ConsumeToken(ref rest);
            if (target == null) return;

            // Specialised SVG/CSS branches — each owns its own structural shape and
            // clause trailer. See ParseBindText / ParseBindElement / ParseBindCss.
            switch (target.ToUpperInvariant())
            {
                case "TEXT":
                    ParseBindText(ref rest, comp, result);
                    return;
                case "ELEMENT":
                    ParseBindElement(ref rest, comp, result);
                    return;
                case "CSS":
                    ParseBindCss(ref rest, comp, result);
                    return;
            }

            string targetVal;
            string sourceKind;
            string topicRef;
            bool autoCorrected = false;
            string autoCorrectNote = null;

            // A source word in target position is the shorthand BIND TOPIC "x". It becomes a VALUE
            // binding unless TO follows. In that case the source word is kept as the target and
            // then reported as unknown.
            if (IsBindSourceKeyword(target))
            {
                // Pragmatic alias: "BIND TOPIC "x"" — corrected to the canonical
                // `BIND VALUE TO <KIND> "<id>"` form with a warning so the agent learns.
                var afterSource = PeekToken(rest);
                if (afterSource == null || !afterSource.Equals("TO", StringComparison.OrdinalIgnoreCase))
                {
                    var topicOnly = ConsumeToken(ref rest);
                    if (string.IsNullOrEmpty(topicOnly))
                        return;
                    targetVal = "VALUE";
                    sourceKind = target;
                    topicRef = topicOnly;
                    autoCorrected = true;
                    autoCorrectNote =
                        $"'BIND {target.ToUpperInvariant()} \"{topicOnly}\"' is shorthand that used to " +
                        $"silently drop the binding. Auto-corrected to canonical " +
                        $"'BIND VALUE TO {target.ToUpperInvariant()} \"{topicOnly}\"'. " +
                        "Please update the source — the canonical form makes the bind target explicit.";
                }
                else
                {
                    targetVal = target;
                    ConsumeToken(ref rest); // TO
                    sourceKind = ConsumeToken(ref rest);
                    if (string.IsNullOrEmpty(sourceKind))
                        return;
                    topicRef = ConsumeToken(ref rest);
                    if (string.IsNullOrEmpty(topicRef))
                        return;
                }
            }
            else
            {
                targetVal = target;
                var maybeKind = ConsumeToken(ref rest);
                if (maybeKind == null)
                    return;
                // A source word straight after the target means TO is missing. The next token is
                // taken as the reference.
                if (IsBindSourceKeyword(maybeKind) && !maybeKind.Equals("TO", StringComparison.OrdinalIgnoreCase))
                {
                    // Auto-corrected: "BIND VALUE TOPIC "x"" (missing TO). Tolerate by
                    // consuming the source keyword and the id; warn so the agent fixes the
                    // source on next compile.
                    topicRef = ConsumeToken(ref rest);
                    if (string.IsNullOrEmpty(topicRef))
                        return;
                    sourceKind = maybeKind;
                    autoCorrected = true;
                    autoCorrectNote =
                        $"'BIND {targetVal.ToUpperInvariant()} {maybeKind.ToUpperInvariant()} \"{topicRef}\"' " +
                        "is missing the mandatory 'TO' keyword. Auto-corrected to " +
                        $"'BIND {targetVal.ToUpperInvariant()} TO {maybeKind.ToUpperInvariant()} \"{topicRef}\"'. " +
                        "Please update the source.";
                }
                else
                {
                    sourceKind = ConsumeToken(ref rest);
                    if (string.IsNullOrEmpty(sourceKind))
                        return;
                    topicRef = ConsumeToken(ref rest);
                    if (string.IsNullOrEmpty(topicRef))
                        return;
                }
            }

            // The unknown-target and unknown-source warnings exclude each other. A binding with
            // both problems reports only the target.
            if (!IsKnownBindTarget(targetVal))
            {
                var extraHint = targetVal.Equals("SERIES", StringComparison.OrdinalIgnoreCase)
                    ? " For realtime-chart series, write 'BIND VALUE TO TOPIC \"...\"' and put the label on an indented 'SET SERIES_LABEL \"...\"' line."
                    : "";
                result.Warnings.Add(
                    $"Component '{comp.Id ?? comp.Type}' uses unknown BIND target '{targetVal}'. " +
                    "Valid targets: VALUE, STATE, CONTENT, COLOR, TITLE, LABEL, MAX, MIN, VISIBLE, DATA, SPEED, LOCATION, MARKERS, TRACE. " +
                    "Falling back to VALUE — the binding will almost certainly subscribe to the wrong topic." + extraHint);
            }
            else if (!IsBindSourceKeyword(sourceKind))
            {
                // unknown source kind falls back to TOPIC
                result.Warnings.Add($"Component '{comp.Id ?? comp.Type}' BIND statement expected TOPIC, MODEL, or QUERY after 'TO' but found '{sourceKind}'. Falling back to TOPIC.");
            }
            if (autoCorrected && !string.IsNullOrEmpty(autoCorrectNote))
            {
                result.Warnings.Add($"Component '{comp.Id ?? comp.Type}': {autoCorrectNote}");
            }

            // Unknown targets map to VALUE and unknown sources to TOPIC, so a binding is always
            // added once a reference was read.
            var d = new DataBinding
            {
                Target = ParseBindTarget(targetVal),
                Source = ParseBindSource(sourceKind),
                Reference = topicRef
            };

            // Only AS, MAPPING and WITH JSON_PATH are read after the reference. Any other word is
            // skipped. A MAPPING at the end of the line takes its pairs from the deeper lines,
            // through the line-based continuation in ParsePanel.
            while (!string.IsNullOrEmpty(rest))
            {
                var tok = ConsumeToken(ref rest);
                if (tok == null) break;
                if (tok.Equals("AS", StringComparison.OrdinalIgnoreCase))
                {
                    d.AsType = ConsumeToken(ref rest);
                }
                else if (tok.Equals("MAPPING", StringComparison.OrdinalIgnoreCase))
                {
                    ParseMappingClause(ref rest, d);
                }
                else if (tok.Equals("WITH", StringComparison.OrdinalIgnoreCase))
                {
                    var withKw = ConsumeToken(ref rest);
                    if (withKw != null && withKw.Equals("JSON_PATH", StringComparison.OrdinalIgnoreCase))
                        d.JsonPath = ConsumeToken(ref rest);
                }
            }

            comp.Bindings.Add(d);
        }

        // ──────────────────────────────────────────────────────────────
        // BIND TEXT / ELEMENT / CSS — specialised SVG/CSS-targeting binding forms
        //
        //   BIND TEXT    "<element-id>" TO (TOPIC|MODEL|QUERY) "<source-id>" [<trailers>]
        //   BIND ELEMENT "<selector>" (SET PROPERTY "<prop>" | <bareword>)? TO
        //                  (TOPIC|MODEL|QUERY) "<source-id>" [<trailers>]
        //   BIND CSS     "<css-var>" TO (TOPIC|MODEL|QUERY) "<source-id>" [<trailers>]
        //
        // Structural rules that separate these from the generic form:
        //   1. The first positional argument is the selector/element-id.
        //   2. BIND ELEMENT carries an additional property selector (quoted OR bareword).
        //   3. `TO` is MANDATORY. Missing it drops the binding with a warning.
        //
        // Trailing clauses (RANGE / OUTPUT / MAPPING / UNIT / SUFFIX / DECIMALS /
        // FORMAT / JSON_PATH / AS) are parsed by a shared trailing loop.
        // ──────────────────────────────────────────────────────────────

        private static void ParseBindText(ref string rest, ComponentDefinition comp, LoTVParseResult result)
        {
            var elementId = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(elementId))
            {
                result.Warnings.Add(
                    $"Component '{comp.Id ?? comp.Type}': 'BIND TEXT' missing element id. " +
                    "Expected 'BIND TEXT \"element-id\" TO TOPIC \"...\"'.");
                return;
            }
            // TO is mandatory for the SVG and CSS forms. Without it the binding is dropped and a
            // warning is added.
            if (!ExpectToKeyword(ref rest, result, comp, "BIND TEXT"))
                return;
            // The source word is not checked here: any word, or none, ends up as TOPIC through
            // ParseBindSource.
            var sourceKind = ConsumeToken(ref rest);
            var topicRef = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(topicRef))
            {
                result.Warnings.Add(
                    $"Component '{comp.Id ?? comp.Type}': 'BIND TEXT \"{elementId}\" TO' missing topic. " +
                    "Expected 'TO TOPIC \"...\"'.");
                return;
            }
            var d = new DataBinding
            {
                Target = BindTarget.SvgText,
                Source = ParseBindSource(sourceKind),
                Reference = topicRef,
                ElementId = elementId
            };
            ParseBindTrailingClauses(ref rest, d);
            comp.Bindings.Add(d);
        }

        private static void ParseBindElement(ref string rest, ComponentDefinition comp, LoTVParseResult result)
        {
            // First positional arg may be quoted ("#id") or bareword (icon).
            var selector = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(selector))
            {
                result.Warnings.Add(
                    $"Component '{comp.Id ?? comp.Type}': 'BIND ELEMENT' missing selector. " +
                    "Expected 'BIND ELEMENT \"#id\" SET PROPERTY \"prop\" TO TOPIC \"...\"' or " +
                    "'BIND ELEMENT \"#id\" FILL TO TOPIC \"...\"'.");
                return;
            }

            // Optional 'SET PROPERTY "..."' or bareword property selector before TO.
            string property = null;
            // The property is either SET PROPERTY "<prop>" or one bare word before TO. When the
            // next token is TO straight away, there is no property and the binding is dropped.
            var maybeSet = PeekToken(rest);
            if (maybeSet != null && maybeSet.Equals("SET", StringComparison.OrdinalIgnoreCase))
            {
                ConsumeToken(ref rest); // SET
                var maybeProperty = ConsumeToken(ref rest);
                if (maybeProperty == null || !maybeProperty.Equals("PROPERTY", StringComparison.OrdinalIgnoreCase))
                {
                    result.Warnings.Add(
                        $"Component '{comp.Id ?? comp.Type}': 'BIND ELEMENT \"{selector}\" SET …' expected " +
                        "the keyword PROPERTY next. Got '" + (maybeProperty ?? "<end>") + "'.");
                    return;
                }
                property = ConsumeToken(ref rest);
            }
            else if (maybeSet != null && !maybeSet.Equals("TO", StringComparison.OrdinalIgnoreCase))
            {
                // Bareword attribute selector (e.g. `BIND ELEMENT "icon" FILL TO …`).
                property = ConsumeToken(ref rest);
            }

            if (string.IsNullOrEmpty(property))
            {
                result.Warnings.Add(
                    $"Component '{comp.Id ?? comp.Type}': 'BIND ELEMENT \"{selector}\"' missing property. " +
                    "Expected either 'SET PROPERTY \"prop\"' or a bareword property keyword " +
                    "(FILL, STROKE, HEIGHT, ROTATION, TEXT, VISIBLE, …).");
                return;
            }
            if (!ExpectToKeyword(ref rest, result, comp, "BIND ELEMENT"))
                return;
            var sourceKind = ConsumeToken(ref rest);
            var topicRef = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(topicRef))
            {
                result.Warnings.Add(
                    $"Component '{comp.Id ?? comp.Type}': 'BIND ELEMENT \"{selector}\" … TO' missing topic.");
                return;
            }

            // A "text" property is a text binding on the element id; anything else targets the element.
            var propLower = property.ToLowerInvariant();
            var isText = string.Equals(propLower, "text", StringComparison.Ordinal);
            var targetKind = isText ? BindTarget.SvgText : BindTarget.SvgElement;

            var d = new DataBinding
            {
                Target = targetKind,
                Source = ParseBindSource(sourceKind),
                Reference = topicRef,
                Selector = selector,
                Property = isText ? null : propLower,
                ElementId = isText ? StripSelectorPrefix(selector) : null
            };
            ParseBindTrailingClauses(ref rest, d);
            comp.Bindings.Add(d);
        }

        private static void ParseBindCss(ref string rest, ComponentDefinition comp, LoTVParseResult result)
        {
            var cssVarName = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(cssVarName))
            {
                result.Warnings.Add(
                    $"Component '{comp.Id ?? comp.Type}': 'BIND CSS' missing variable name. " +
                    "Expected 'BIND CSS \"--var\" TO TOPIC \"...\"'.");
                return;
            }
            if (!ExpectToKeyword(ref rest, result, comp, "BIND CSS"))
                return;
            var sourceKind = ConsumeToken(ref rest);
            var topicRef = ConsumeToken(ref rest);
            if (string.IsNullOrEmpty(topicRef))
            {
                result.Warnings.Add(
                    $"Component '{comp.Id ?? comp.Type}': 'BIND CSS \"{cssVarName}\" TO' missing topic.");
                return;
            }
            var d = new DataBinding
            {
                Target = BindTarget.CssVar,
                Source = ParseBindSource(sourceKind),
                Reference = topicRef,
                CssVar = cssVarName
            };
            ParseBindTrailingClauses(ref rest, d);
            comp.Bindings.Add(d);
        }

        private static bool ExpectToKeyword(ref string rest, LoTVParseResult result, ComponentDefinition comp, string ctx)
        {
            // This consumes the token even when it is not TO, so rest has moved past it on
            // failure; the caller then discards the binding.
            var peek = ConsumeToken(ref rest);
            if (peek == null || !peek.Equals("TO", StringComparison.OrdinalIgnoreCase))
            {
                result.Warnings.Add(
                    $"Component '{comp.Id ?? comp.Type}': '{ctx}' missing mandatory 'TO' keyword " +
                    "before the source. Got '" + (peek ?? "<end>") + "'.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Strips a leading selector sigil (`#id` → `id`, `.classname` → `classname`).
        /// Used by <see cref="ParseBindElement"/> when the bound property is "text"
        /// so downstream consumers get the bare element id.
        /// </summary>
        private static string StripSelectorPrefix(string selector)
        {
            // Removes a single '#' or '.', for example "#lbl" gives "lbl". Other selectors, and a
            // second prefix character, are left as they are.
            if (string.IsNullOrEmpty(selector)) return selector;
            return (selector[0] == '#' || selector[0] == '.')
                ? selector.Substring(1)
                : selector;
        }

        private static void ParseBindTrailingClauses(ref string rest, DataBinding binding)
        {
            // Trailing clauses can come in any order. Unknown words are skipped. A WITH at the
            // very end stops the loop, and an unknown WITH subkeyword is dropped without consuming
            // a value.
            while (!string.IsNullOrEmpty(rest.TrimStart()))
            {
                var tok = ConsumeToken(ref rest);
                if (tok == null) break;
                switch (tok.ToUpperInvariant())
                {
                    case "WITH":
                        var withKw = ConsumeToken(ref rest);
                        if (withKw == null) return;
                        switch (withKw.ToUpperInvariant())
                        {
                            case "MAPPING":
                                ParseMappingClause(ref rest, binding);
                                break;
                            case "JSON_PATH":
                                binding.JsonPath = ConsumeToken(ref rest);
                                break;
                        }
                        break;
                    case "MAPPING":
                        ParseMappingClause(ref rest, binding);
                        break;
                    case "RANGE":
                        ParseRangeClause(ref rest, binding);
                        break;
                    case "OUTPUT":
                        ParseOutputClause(ref rest, binding);
                        break;
                    case "UNIT":
                        binding.OutputUnit = ConsumeToken(ref rest);
                        break;
                    case "SUFFIX":
                        binding.Suffix = ConsumeToken(ref rest);
                        break;
                    case "DECIMALS":
                        var dec = ConsumeToken(ref rest);
                        if (int.TryParse(dec, out var decVal)) binding.Decimals = decVal;
                        break;
                    case "FORMAT":
                        binding.Format = ConsumeToken(ref rest);
                        break;
                    case "AS":
                        binding.AsType = ConsumeToken(ref rest);
                        break;
                }
            }
        }

        /// <summary>
        /// Consumes `"key" -> "value", ...` pairs after `MAPPING` or `WITH MAPPING`.
        /// Stops at a trailing clause keyword or a token that cannot be read.
        /// </summary>
        private static void ParseMappingClause(ref string rest, DataBinding binding)
        {
            binding.Mapping ??= new Dictionary<string, string>(StringComparer.Ordinal);
            // Pairs are read until a clause keyword, a token that cannot be read, or a key with no
            // value. Pairs that came before the stop are kept.
            while (!string.IsNullOrEmpty(rest.TrimStart()))
            {
                var peek = PeekToken(rest);
                if (peek == null) break;
                // Stop on clause keywords: RANGE, OUTPUT, UNIT, SUFFIX, DECIMALS, FORMAT, AS, WITH, MAPPING.
                if (IsBindTrailingKeyword(peek)) break;
                var mapKey = ConsumeToken(ref rest);
                if (string.IsNullOrEmpty(mapKey)) break;
                // Consume the `->` arrow (may appear as `->` between string tokens).
                rest = rest.TrimStart('-', '>', ' ', '\t').TrimStart();
                var mapVal = ConsumeToken(ref rest);
                if (mapVal == null) break;
                binding.Mapping[mapKey] = mapVal;
                // Commas between pairs are optional.
                rest = rest.TrimStart(',', ' ', '\t').TrimStart();
            }
        }

        private static void ParseRangeClause(ref string rest, DataBinding binding)
        {
            // RANGE may be 'FROM <min> TO <max>', 'from' lowercase, or a bare pair.
            if (PeekToken(rest)?.Equals("FROM", StringComparison.OrdinalIgnoreCase) ?? false)
                ConsumeToken(ref rest);
            var minStr = ConsumeToken(ref rest);
            if (TryParseInvariantDouble(minStr, out var minVal)) binding.RangeMin = minVal;
            if (PeekToken(rest)?.Equals("TO", StringComparison.OrdinalIgnoreCase) ?? false)
                ConsumeToken(ref rest);
            var maxStr = ConsumeToken(ref rest);
            if (TryParseInvariantDouble(maxStr, out var maxVal)) binding.RangeMax = maxVal;
        }

        private static void ParseOutputClause(ref string rest, DataBinding binding)
        {
            if (PeekToken(rest)?.Equals("FROM", StringComparison.OrdinalIgnoreCase) ?? false)
                ConsumeToken(ref rest);
            var outMinStr = ConsumeToken(ref rest);
            if (TryParseInvariantDouble(outMinStr, out var outMinVal)) binding.OutputMin = outMinVal;
            if (PeekToken(rest)?.Equals("TO", StringComparison.OrdinalIgnoreCase) ?? false)
                ConsumeToken(ref rest);
            var outMaxStr = ConsumeToken(ref rest);
            if (TryParseInvariantDouble(outMaxStr, out var outMaxVal)) binding.OutputMax = outMaxVal;
            // A UNIT directly after the output bounds is read here; it can also appear later as
            // its own trailing clause.
            if (PeekToken(rest)?.Equals("UNIT", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                ConsumeToken(ref rest);
                binding.OutputUnit = ConsumeToken(ref rest);
            }
        }

        private static bool TryParseInvariantDouble(string s, out double value)
        {
            // Null or empty never parses, so callers can pass the result of ConsumeToken directly.
            if (string.IsNullOrEmpty(s)) { value = 0; return false; }
            // The invariant culture means '.' is always the decimal separator, whatever the
            // machine's locale.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Returns true when <paramref name="s"/> parses as an invariant-culture
        /// floating-point number (incl. negatives, integers, and decimals).
        /// </summary>
        private static bool IsNumericLiteral(string s) =>
            TryParseInvariantDouble(s, out _);

        /// <summary>
        /// Split a single concatenated token of the form `"min,max"` or
        /// `"min-max"` (also `;`, `/`, `:`) into its two numeric halves. We
        /// intentionally ONLY split when both halves look numeric.
        /// </summary>
        private static bool TrySplitNumericPair(string token, out string min, out string max)
        {
            min = null;
            max = null;
            if (string.IsNullOrEmpty(token)) return false;

            // A token that is already numeric is not a pair.
            if (IsNumericLiteral(token)) return false;

            // Try the separators in order. A `-` at position 0 is a negative
            // sign on `min`, never a separator.
            foreach (var sep in new[]{',', ';', '/', ':', '-'})
            {
                // Skip a leading dash as the separator location.
                var sepStart = (sep == '-' && token.Length > 0 && token[0] == '-') ? 1 : 0;
                var sepIdx   = token.IndexOf(sep, sepStart);
                // A separator at the very start or end is rejected, as is a second copy of the
                // same separator. For example, "1-2-3" is not a pair, and neither is "5,".
                if (sepIdx <= 0 || sepIdx >= token.Length - 1) continue;
                // Only one separator — `"1-2-3"` is not a min/max pair.
                var sepIdx2  = token.IndexOf(sep, sepIdx + 1);
                if (sepIdx2 >= 0) continue;

                var lhs = token.Substring(0, sepIdx).Trim();
                var rhs = token.Substring(sepIdx + 1).Trim();
                if (lhs.Length == 0 || rhs.Length == 0) continue;
                if (!IsNumericLiteral(lhs)) continue;
                if (!IsNumericLiteral(rhs)) continue;

                min = lhs;
                max = rhs;
                return true;
            }
            return false;
        }

        /// <summary>
        /// True for a component-body line that starts a mapping block for the
        /// previous binding: `WITH MAPPING …` or `MAPPING …`.
        /// </summary>
        private static bool IsBindMappingHeader(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            var t = line.TrimStart();
            if (t.StartsWith("WITH MAPPING", StringComparison.OrdinalIgnoreCase))
                return t.Length == "WITH MAPPING".Length || char.IsWhiteSpace(t["WITH MAPPING".Length]);
            return t.StartsWith("MAPPING", StringComparison.OrdinalIgnoreCase) &&
                   (t.Length == "MAPPING".Length || char.IsWhiteSpace(t["MAPPING".Length]));
        }

        private static string StripMappingHeaderPrefix(string line)
        {
            var t = line.TrimStart();
            if (t.StartsWith("WITH MAPPING", StringComparison.OrdinalIgnoreCase))
                return t.Substring("WITH MAPPING".Length).TrimStart();
            if (t.StartsWith("MAPPING", StringComparison.OrdinalIgnoreCase))
                return t.Substring("MAPPING".Length).TrimStart();
            return t;
        }

        /// <summary>
        /// True when a line ends with the word MAPPING (ignoring trailing commas
        /// and whitespace), i.e. the mapping pairs follow on the next lines.
        /// </summary>
        private static bool EndsWithMappingKeyword(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            var t = line.TrimEnd();
            int end = t.Length;
            // Trailing commas and whitespace are ignored, so "BIND … MAPPING ," still counts.
            while (end > 0 && (t[end - 1] == ',' || char.IsWhiteSpace(t[end - 1])))
                end--;
            // 7 is the length of "MAPPING". The word must either start the line or come after
            // whitespace, so "XMAPPING" does not count.
            if (end < 7) return false;
            if (!t.Substring(end - 7, 7).Equals("MAPPING", StringComparison.OrdinalIgnoreCase)) return false;
            if (end - 7 == 0) return true;
            return char.IsWhiteSpace(t[end - 8]);
        }

        private static bool IsBindTrailingKeyword(string s) =>
            !string.IsNullOrEmpty(s) &&
            (s.Equals("WITH", StringComparison.OrdinalIgnoreCase) ||
             s.Equals("RANGE", StringComparison.OrdinalIgnoreCase) ||
             s.Equals("OUTPUT", StringComparison.OrdinalIgnoreCase) ||
             s.Equals("UNIT", StringComparison.OrdinalIgnoreCase) ||
             s.Equals("SUFFIX", StringComparison.OrdinalIgnoreCase) ||
             s.Equals("DECIMALS", StringComparison.OrdinalIgnoreCase) ||
             s.Equals("FORMAT", StringComparison.OrdinalIgnoreCase) ||
             s.Equals("AS", StringComparison.OrdinalIgnoreCase) ||
             s.Equals("MAPPING", StringComparison.OrdinalIgnoreCase));

        private static bool IsBindSourceKeyword(string s) =>
            !string.IsNullOrEmpty(s) &&
            (s.Equals("TOPIC", StringComparison.OrdinalIgnoreCase) ||
             s.Equals("MODEL", StringComparison.OrdinalIgnoreCase) ||
             s.Equals("QUERY", StringComparison.OrdinalIgnoreCase));

        private static bool IsKnownBindTarget(string s) =>
            !string.IsNullOrEmpty(s) && KnownBindTargets.Contains(s);

        /// <summary>
        /// Unknown targets fall back to VALUE, in any case.
        /// </summary>
        private static BindTarget ParseBindTarget(string s)
        {
            switch (s.ToUpperInvariant())
            {
                case "VALUE": return BindTarget.Value;
                case "STATE": return BindTarget.State;
                case "CONTENT": return BindTarget.Content;
                case "COLOR": return BindTarget.Color;
                case "TITLE": return BindTarget.Title;
                case "LABEL": return BindTarget.Label;
                case "MAX": return BindTarget.Max;
                case "MIN": return BindTarget.Min;
                case "VISIBLE": return BindTarget.Visible;
                case "DATA": return BindTarget.Data;
                case "SPEED": return BindTarget.Speed;
                case "LOCATION": return BindTarget.Location;
                case "MARKERS": return BindTarget.Markers;
                case "TRACE": return BindTarget.Trace;
                // SVG bindings have their own BindTarget variants.
                case "TEXT": return BindTarget.SvgText;
                case "ELEMENT": return BindTarget.SvgElement;
                case "CSS": return BindTarget.CssVar;
                default: return BindTarget.Value;
            }
        }

        private static BindSource ParseBindSource(string s)
        {
            // Anything other than MODEL or QUERY, including null turned to upper case, becomes
            // TOPIC. The argument must not be null, because ToUpperInvariant is called on it.
            switch (s.ToUpperInvariant())
            {
                case "MODEL": return BindSource.Model;
                case "QUERY": return BindSource.Query;
                default: return BindSource.Topic;
            }
        }

        // ──────────────────────────────────────────────────────────────
        // ON (event handler)
        // ──────────────────────────────────────────────────────────────

        private static void ParseEventHandler(string line, ComponentDefinition comp, LoTVParseResult result)
        {
            // ON <event> ["<modifier>"] DO [actions...]
            var rest = line.Substring("ON ".Length).TrimStart();
            var evt = ConsumeToken(ref rest);
            if (evt == null) return;

            // Event names are stored upper case; the modifier keeps its original case.
            var h = new VisuEventHandler { Event = evt.ToUpperInvariant() };

            var peek = PeekToken(rest);
            // Up to two tokens before DO or an action verb make up the modifier, joined with a
            // space. For example, KEYPRESS "Left" gives the modifier "Left", and a second token is
            // appended.
            if (peek != null && !peek.Equals("DO", StringComparison.OrdinalIgnoreCase) && !IsActionHead(peek))
            {
                // optional event modifier — could be a quoted key, an ident,
                // or even a bare number. We capture it as a single token.
                h.EventModifier = ConsumeToken(ref rest);
                // optionally allow a second quoted/ident/number segment after the
                // first (e.g. KEYPRESS "Left" or KEYPRESS 39 or KEYPRESS a)
                var peek2 = PeekToken(rest);
                if (peek2 != null && !peek2.Equals("DO", StringComparison.OrdinalIgnoreCase) && !IsActionHead(peek2))
                {
                    h.EventModifier = h.EventModifier + " " + ConsumeToken(ref rest);
                }
            }

            var kw = PeekToken(rest);
            // DO is optional; actions can follow the event or its modifier directly.
            if (kw != null && kw.Equals("DO", StringComparison.OrdinalIgnoreCase))
                ConsumeToken(ref rest);

            // A handler with `ON ... DO` alone at end-of-line gets its actions from
            // the deeper-indented lines that follow (see ParsePanel).
            rest = rest.TrimStart();
            // Actions are parsed only when text remains after DO. Otherwise the handler has no
            // actions, and ParsePanel then fills it from the deeper lines below.
            if (!string.IsNullOrEmpty(rest))
                ParseActionsInline(rest, h.Actions, result);

            comp.EventHandlers.Add(h);
        }

        private static void ParseActionsInline(string line, List<VisuAction> actions, LoTVParseResult result)
        {
            var rest = line.TrimStart();
            // Actions are read one after another until one is not recognised. That one, and
            // everything after it on the line, is dropped.
            while (!string.IsNullOrEmpty(rest))
            {
                var act = TryParseNextAction(ref rest, result);
                if (act == null) break;
                actions.Add(act);
            }
        }

        /// <summary>
        /// Parses a single action starting at the token at <paramref name="rest"/>
        /// and advances past it. Returns null if the head token isn't a
        /// recognisable action verb (so the caller can stop consuming).
        /// </summary>
        internal static VisuAction TryParseNextAction(ref string rest, LoTVParseResult result)
        {
            rest = rest.TrimStart();
            var head = PeekToken(rest);
            if (head == null)
                return null;

            switch (head.ToUpperInvariant())
            {
                case "PUBLISH":  return ParsePublishAction(ref rest, result);
                case "NAVIGATE": return ParseNavigateAction(ref rest, result);
                case "INVOKE":   return ParseInvokeAction(ref rest, result);
                case "TRIGGER":  return ParseTriggerRouteAction(ref rest, result);
                case "SET":      return ParseSetModelAction(ref rest, result);
                case "IF":       return ParseConditionalAction(ref rest, result);
                // An unknown head token is consumed and null is returned, which ends the caller's
                // action list.
                default:
                    ConsumeToken(ref rest);
                    return null;
            }
        }

        private static VisuAction ParsePublishAction(ref string rest, LoTVParseResult result)
        {
            ConsumeToken(ref rest); // PUBLISH
            // The fixed words VALUE and TO are consumed by position without being checked, so the
            // topic must be the third token and the value the fifth.
            ConsumeToken(ref rest); // VALUE
            var topic = ConsumeToken(ref rest);
            ConsumeToken(ref rest); // TO
            var val = ConsumeToken(ref rest) ?? "";

            // handle concatenation: e.g. "A" CONCAT "B"
            var sb = new StringBuilder(val);
            // Every token after the value, up to the next action verb, is appended with a single
            // space. For example, "A" CONCAT "B" gives "A CONCAT B".
            while (!string.IsNullOrEmpty(rest.TrimStart()))
            {
                var nxt = PeekToken(rest);
                if (nxt == null || IsActionVerb(nxt)) break;
                sb.Append(" ").Append(ConsumeToken(ref rest));
            }

            return new VisuAction
            {
                Kind = ActionKind.Publish,
                Topic = topic,
                PublishValue = sb.ToString().Trim()
            };
        }

        private static VisuAction ParseNavigateAction(ref string rest, LoTVParseResult result)
        {
            ConsumeToken(ref rest); // NAVIGATE
            var next = PeekToken(rest);
            // NAVIGATE BACK needs no target. Any other form expects TO PANEL <name>, with those
            // two words consumed by position.
            if (next != null && next.Equals("BACK", StringComparison.OrdinalIgnoreCase))
            {
                ConsumeToken(ref rest);
                return new VisuAction { Kind = ActionKind.NavigateBack };
            }
            // NAVIGATE TO PANEL "X"
            ConsumeToken(ref rest); // TO
            ConsumeToken(ref rest); // PANEL
            var target = ConsumeToken(ref rest);
            var nav = new VisuAction { Kind = ActionKind.Navigate, TargetPanel = target };

            // optional WITH TRANSITION or WITH ... (key=val)
            if (PeekToken(rest)?.Equals("WITH", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                ConsumeToken(ref rest);
                var next2 = PeekToken(rest);
                // WITH TRANSITION takes one value. Any other WITH is read as key/value pairs up to
                // the next action verb.
                if (next2 != null && next2.Equals("TRANSITION", StringComparison.OrdinalIgnoreCase))
                {
                    ConsumeToken(ref rest);
                    nav.Transition = ConsumeToken(ref rest);
                }
                else
                {
                    ParseKeyValuePairs(ref rest, nav.ActionParameters, result);
                }
            }

            return nav;
        }

        private static VisuAction ParseInvokeAction(ref string rest, LoTVParseResult result)
        {
            ConsumeToken(ref rest); // INVOKE
            // The word after INVOKE is consumed by position without being checked; the action name
            // is the third token.
            ConsumeToken(ref rest); // LOT
            var actionName = ConsumeToken(ref rest);

            var inv = new VisuAction { Kind = ActionKind.InvokeLotAction, ActionName = actionName };

            if (PeekToken(rest)?.Equals("WITH", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                ConsumeToken(ref rest);
                ParseKeyValuePairs(ref rest, inv.ActionParameters, result);
            }

            return inv;
        }

        private static VisuAction ParseTriggerRouteAction(ref string rest, LoTVParseResult result)
        {
            // ROUTE and EVENT are consumed by position, so the route name and event name must be
            // the third and fifth tokens.
            ConsumeToken(ref rest); // TRIGGER
            ConsumeToken(ref rest); // ROUTE
            var routeName = ConsumeToken(ref rest);
            ConsumeToken(ref rest); // EVENT
            var evName = ConsumeToken(ref rest);

            var act = new VisuAction
            {
                Kind = ActionKind.TriggerRouteEvent,
                RouteName = routeName,
                EventName = evName
            };

            if (PeekToken(rest)?.Equals("WITH", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                ConsumeToken(ref rest);
                ParseKeyValuePairs(ref rest, act.RouteParameters, result);
            }

            return act;
        }

        private static VisuAction ParseSetModelAction(ref string rest, LoTVParseResult result)
        {
            ConsumeToken(ref rest); // SET
            var next = PeekToken(rest);

            // Only SET MODEL <path> TO <value> is an action. Other SET forms are skipped up to the
            // next verb and return null, which ends the action list.
            if (next != null && next.Equals("MODEL", StringComparison.OrdinalIgnoreCase))
            {
                ConsumeToken(ref rest); // MODEL
                var path = ConsumeToken(ref rest);
                ConsumeToken(ref rest); // TO
                var value = ConsumeToken(ref rest);
                return new VisuAction
                {
                    Kind = ActionKind.SetModelField,
                    ModelPath = path,
                    ModelValue = value
                };
            }

            // Any other SET is not an action: skip its tokens up to the next action verb.
            while (!string.IsNullOrEmpty(rest.TrimStart()))
            {
                // Stop at a keyword verb that starts another action.
                var peek = PeekToken(rest);
                if (peek == null) break;
                if (IsActionVerb(peek)) break;

                ConsumeToken(ref rest);
            }
            return null;
        }

        private static VisuAction ParseConditionalAction(ref string rest, LoTVParseResult result)
        {
            ConsumeToken(ref rest); // IF
            var cond = ConsumeToken(ref rest); // topic ref
            var op = ConsumeToken(ref rest);   // operator
            var val = ConsumeToken(ref rest);  // value
            // optional THEN keyword
            if (PeekToken(rest)?.Equals("THEN", StringComparison.OrdinalIgnoreCase) ?? false)
                ConsumeToken(ref rest);

            var cma = new VisuAction
            {
                Kind = ActionKind.Conditional,
                ConditionTopic = cond,
                ConditionOperator = op,
                ConditionValue = val,
                ThenActions = new List<VisuAction>(),
                ElseActions = new List<VisuAction>()
            };

            // then actions — recursive
            var subAct = TryParseNextAction(ref rest, result);
            if (subAct != null)
                cma.ThenActions.Add(subAct);

            if (PeekToken(rest)?.Equals("ELSE", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                ConsumeToken(ref rest); // ELSE
                var subAct2 = TryParseNextAction(ref rest, result);
                if (subAct2 != null)
                    cma.ElseActions.Add(subAct2);
            }

            return cma;
        }

        private static void ParseKeyValuePairs(ref string rest, Dictionary<string, string> dict, LoTVParseResult result)
        {
            while (!string.IsNullOrEmpty(rest.TrimStart()))
            {
                var peek = PeekToken(rest);
                if (peek == null) break;
                // stop at new action verbs
                if (IsActionVerb(peek)) break;
                var k = ConsumeToken(ref rest);
                if (k == null) break;
                // optional '='
                rest = rest.TrimStart();
                // The '=' between a key and its value is optional and has to be handled here,
                // because ConsumeToken cannot read it.
                if (rest.StartsWith("=")) rest = rest.Substring(1).TrimStart();
                var v = ConsumeToken(ref rest);
                // A key with no value is dropped, and a repeated key keeps the last value.
                if (v != null) dict[k] = v;
            }
        }

        // ──────────────────────────────────────────────────────────────
        // SET
        // ──────────────────────────────────────────────────────────────

        /// <summary>
        /// Try to apply a binding sub-property (`LAT_FIELD`, `TRACE_DEPTH`,
        /// `MARKER_ICON_FIELD`, …) to the last declared binding of
        /// <paramref name="comp"/>. Returns false when the component has no
        /// binding or the key isn't one of those properties — the caller falls
        /// through to its component-level handler in that case.
        /// </summary>
        private static bool TryParseBindingSet(string key, ref string rest, ComponentDefinition comp)
        {
            // Binding properties always go to the most recent binding. With no binding, false is
            // returned, so the key falls through to the caller's component-level handling.
            if (comp.Bindings.Count == 0) return false;
            var bind = comp.Bindings[comp.Bindings.Count - 1];
            switch (key.ToUpperInvariant())
            {
                case "LAT_FIELD":
                    bind.LatField = ConsumeToken(ref rest);
                    return true;
                case "LNG_FIELD":
                    bind.LngField = ConsumeToken(ref rest);
                    return true;
                case "MARKER_ID_FIELD":
                    bind.MarkerIdField = ConsumeToken(ref rest);
                    return true;
                case "MARKER_LABEL_FIELD":
                    bind.MarkerLabelField = ConsumeToken(ref rest);
                    return true;
                case "MARKER_ICON_FIELD":
                    bind.MarkerIconField = ConsumeToken(ref rest);
                    return true;
                case "TRACE_DEPTH":
                    var tdVal = ConsumeToken(ref rest);
                    // A value that is not an integer leaves TraceDepth unchanged but still counts
                    // as handled.
                    if (int.TryParse(tdVal, out var tdInt))
                        bind.TraceDepth = tdInt;
                    return true;
                case "TRACE_COLOR":
                    bind.TraceColor = ConsumeToken(ref rest);
                    return true;
                case "TRACE_WIDTH":
                    var twVal = ConsumeToken(ref rest);
                    if (int.TryParse(twVal, out var twInt))
                        bind.TraceWidth = twInt;
                    return true;
                case "SERIES_LABEL":
                    bind.SeriesLabel = ConsumeToken(ref rest);
                    return true;
                case "SERIES_COLOR":
                    bind.SeriesColor = ConsumeToken(ref rest);
                    return true;
                case "SERIES_LABEL_FIELD":
                    bind.SeriesLabelField = ConsumeToken(ref rest);
                    return true;
                case "STALE_AFTER":
                    var saVal = ConsumeToken(ref rest);
                    if (int.TryParse(saVal, out var saInt))
                        bind.StaleAfter = saInt;
                    return true;
                default:
                    return false;
            }
        }

        private static void ParseSet(string line, ComponentDefinition comp)
        {
            var rest = line.Substring("SET ".Length).TrimStart();
            var key = ConsumeToken(ref rest);
            if (key == null) return;

            // Route the two scopes
            //   - BIND-scoped: `SET LAT_FIELD / SET TRACE_DEPTH / SET MARKER_ICON_FIELD / ...`
            //     → attach to the most-recent DataBinding on this component.
            //   - component-scoped: `SET LABEL / SET X / SET POSITION` → component.Props
            if (TryParseBindingSet(key, ref rest, comp))
                return;

            // First-class canonical component-level `SET` properties. Unknown
            // keys fall through to the generic prop bag.
            if (TryApplyCanonicalSetKey(key, ref rest, comp))
                return;

            // An unknown SET key is stored lowercased with one token as its value, for example SET
            // FOO "x" gives Props["foo"].
            var val = ConsumeToken(ref rest);
            if (val != null)
                comp.Props[key.ToLowerInvariant()] = val;
        }

        /// <summary>
        /// Applies the first-class (canonical) LoTV component properties.
        /// Returning <c>false</c> tells the caller to fall through to its
        /// generic prop bag.
        /// </summary>
        private static bool TryApplyCanonicalSetKey(string key, ref string rest, ComponentDefinition comp)
        {
            switch (key.ToUpperInvariant())
            {
                case "LABEL":
                    comp.Props["label"] = ConsumeToken(ref rest) ?? "";
                    return true;

                case "UNIT":
                    comp.Props["unit"] = ConsumeToken(ref rest) ?? "";
                    return true;

                case "PLACEHOLDER":
                    comp.Props["placeholder"] = ConsumeToken(ref rest) ?? "";
                    return true;

                case "STYLE":
                    comp.Props["style"] = ConsumeToken(ref rest) ?? "";
                    return true;

                case "VISIBLE":
                    var v = ConsumeToken(ref rest);
                    if (v != null)
                        comp.Props["visible"] = v;   // string "true"/"false" — caller decides
                    return true;

                case "RANGE":
                    // SET RANGE FROM min TO max — the only sanctioned form.
                    // The renderer reads props.min / props.max, so the AST stores
                    // under those names directly.
                    ConsumeToken(ref rest); // FROM
                    var minStr = ConsumeToken(ref rest);
                    ConsumeToken(ref rest); // TO
                    var maxStr = ConsumeToken(ref rest);
                    if (minStr != null) comp.Props["min"] = minStr;
                    if (maxStr != null) comp.Props["max"] = maxStr;
                    return true;

                case "POSITION":
                    // SET POSITION X <num> Y <num> — positioned-layout x/y.
                    // SET POSITION X <num> Y <num> Z <num> — 3-axis variant.
                    // SET POSITION <num> <num> — 2-number pixel-pair shortcut.
                    // Labelled X/Y/Z values are read until another token appears;
                    // a bare token instead starts the two-value x/y form.
                    while (true)
                    {
                        var nextKey = PeekToken(rest);
                        if (nextKey == null) break;
                        if (nextKey.Equals("X", StringComparison.OrdinalIgnoreCase))
                        {
                            ConsumeToken(ref rest);
                            var valX = ConsumeToken(ref rest);
                            if (valX != null)
                                comp.Props["x"] = valX;
                        }
                        else if (nextKey.Equals("Y", StringComparison.OrdinalIgnoreCase))
                        {
                            ConsumeToken(ref rest);
                            var valY = ConsumeToken(ref rest);
                            if (valY != null)
                                comp.Props["y"] = valY;
                        }
                        else if (nextKey.Equals("Z", StringComparison.OrdinalIgnoreCase))
                        {
                            ConsumeToken(ref rest);
                            var valZ = ConsumeToken(ref rest);
                            if (valZ != null)
                                comp.Props["z"] = valZ;
                        }
                        else
                        {
                            // Bare two-value form.
                            var p1 = ConsumeToken(ref rest);
                            var p2 = ConsumeToken(ref rest);
                            if (p1 != null) comp.Props["x"] = p1;
                            if (p2 != null) comp.Props["y"] = p2;
                            break;
                        }
                    }
                    return true;

                case "X":
                    var valX2 = ConsumeToken(ref rest);
                    if (valX2 != null)
                        comp.Props["x"] = valX2;
                    return true;

                case "Y":
                    var valY2 = ConsumeToken(ref rest);
                    if (valY2 != null)
                        comp.Props["y"] = valY2;
                    return true;

                case "WIDTH":
                    var valW = ConsumeToken(ref rest);
                    if (valW != null)
                        comp.Props["width"] = valW;
                    return true;

                case "HEIGHT":
                    var valH = ConsumeToken(ref rest);
                    if (valH != null)
                        comp.Props["height"] = valH;
                    return true;

                // Both spellings are stored under the same key, "zIndex".
                case "Z_INDEX":
                case "ZINDEX":
                    var valZ2 = ConsumeToken(ref rest);
                    if (valZ2 != null)
                        comp.Props["zIndex"] = valZ2;
                    return true;

                case "ROTATION":
                    var valR = ConsumeToken(ref rest);
                    if (valR != null)
                        comp.Props["rotation"] = valR;
                    return true;

                case "DECIMALS":
                    // SET DECIMALS with no value stores "0" instead of an empty string.
                    comp.Props["decimals"] = ConsumeToken(ref rest) ?? "0";
                    return true;

                case "CHART_TYPE":
                    comp.Props["chartType"] = ConsumeToken(ref rest) ?? "";
                    return true;

                case "X_AXIS":
                    comp.Props["xAxis"] = ConsumeToken(ref rest) ?? "";
                    return true;

                case "Y_AXIS":
                    comp.Props["yAxis"] = ConsumeToken(ref rest) ?? "";
                    return true;

                case "ZOOM":
                    comp.Props["zoom"] = ConsumeToken(ref rest) ?? "";
                    return true;

                case "CENTER_LAT":
                    comp.Props["centerLat"] = ConsumeToken(ref rest) ?? "";
                    return true;

                case "CENTER_LON":
                    comp.Props["centerLon"] = ConsumeToken(ref rest) ?? "";
                    return true;

                case "CLUSTER":
                    // SET CLUSTER with no value stores "false".
                    comp.Props["cluster"] = ConsumeToken(ref rest) ?? "false";
                    return true;

                case "TILE_URL":
                    comp.Props["tileUrl"] = ConsumeToken(ref rest) ?? "";
                    return true;

                case "Y_MIN":
                    comp.Props["yMin"] = ConsumeToken(ref rest) ?? "";
                    return true;

                case "Y_MAX":
                    comp.Props["yMax"] = ConsumeToken(ref rest) ?? "";
                    return true;

                case "TYPE":
                    // SET TYPE sets the input type prop, not the component type.
                    comp.Props["inputType"] = ConsumeToken(ref rest) ?? "";
                    return true;

                default:
                    return false;
            }
        }

        // ──────────────────────────────────────────────────────────────
        // helpers
        // ──────────────────────────────────────────────────────────────

        private static bool IsActionVerb(string token)
        {
            // These are the words that end a run of free tokens in PUBLISH values, key/value lists
            // and skipped SET text. ELSE is included so the then-branch of an IF stops before it.
            return token != null && (token.ToUpperInvariant() == "PUBLISH"
                                     || token.ToUpperInvariant() == "NAVIGATE"
                                     || token.ToUpperInvariant() == "INVOKE"
                                     || token.ToUpperInvariant() == "TRIGGER"
                                     || token.ToUpperInvariant() == "IF"
                                     || token.ToUpperInvariant() == "ELSE");
        }

        private static bool IsActionHead(string token) =>
            token != null && (IsActionVerb(token) || token.Equals("SET", StringComparison.OrdinalIgnoreCase));

        private static int CountUnescapedQuotes(string line)
        {
            int count = 0;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '"')
                {
                    // A quote directly after a backslash does not count. The check looks only at
                    // the previous character, so \\" also counts as escaped.
                    if (i == 0 || line[i - 1] != '\\')
                        count++;
                }
            }
            return count;
        }
    }
}
