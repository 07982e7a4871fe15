/*
 * Loads permission rules written in the LOT rule language, compiles each one into a script, and
 * answers permission checks by operation, user and topic. Initialize reads the rules file, writing
 * the built-in defaults there when it is absent. ParseRules splits the text into single rules,
 * turns each into generated C# wrapped in a LOTScript, and files it twice: under its operation in
 * RulesByOperation and by name in CompiledScripts. AddRule appends one rule to the file and
 * registers it in memory, while RemoveRule rewrites the file and reloads every rule.
 * CheckPermission reads both tables to choose and run scripts, and Initialize sets the file path
 * that AddRule and RemoveRule depend on.
 */
using TalroTix.Commands;
using TalroTix.Helpers;
using TalroTix.LOT;
using TalroTix.Station;
using TalroTix.Users;
using System.Buffers;
using System.Text.RegularExpressions;

namespace TalroTix.Rules
{
    public static class PermissionRules
    {
        /// <summary>
        /// Path of the rules file, set only by Initialize; AddRule appends to it and RemoveRule
        /// reads and rewrites it, so both depend on Initialize having run first.
        /// </summary>
        private static string rulesFilePath;
        // Dictionary to organize rules by OperationType
        public static Dictionary<OperationType, List<TalroTix.LOT.RuleProvider>> RulesByOperation { get; private set; }
                = new Dictionary<OperationType, List<TalroTix.LOT.RuleProvider>>();


        // Dictionary to map rule names to their compiled LOTScripts
        public static Dictionary<string, TalroTix.LOT.LOTScript> CompiledScripts { get; private set; }
            = new Dictionary<string, TalroTix.LOT.LOTScript>();

        /// <summary>
        /// The path is kept in the static field before loading because later rule edits write back
        /// to that same file.
        /// </summary>
        public static void Initialize()
        {
            rulesFilePath = StationRuntime.ConfigPathRules;
            LoadRulesFromFile(rulesFilePath);
            CompileRules();
        }

        /// <summary>
        /// When the file is missing, the defaults are both parsed and written to the path, so a
        /// later AddRule appends to a complete file and RemoveRule can find the default rules by
        /// name.
        /// </summary>
        private static void LoadRulesFromFile(string filePath)
        {
            // Read the file or fallback to our defaults if the file doesn't exist
            string rulesText = File.Exists(filePath) ? File.ReadAllText(filePath) : GetDefaultRules();

            // If the file doesn't exist, write out the default rules so as to have some
            if (!File.Exists(filePath))
                File.WriteAllText(filePath, rulesText);        
            // ParseRules clears only the operation table and adds to CompiledScripts with Add, so
            // callers reloading rules clear CompiledScripts first, as RemoveRule does, to avoid
            // name collisions.
            ParseRules(rulesText);
        }
        /// <summary>
        /// In the built-in rule set every rule has priority 1. Most rules allow an operation only
        /// to users holding a named permission or having a given user name, while Publish and
        /// Subscribe to the "#" topic filter are allowed with no condition.
        /// </summary>
        private static string GetDefaultRules()
        {
            return @"
DEFINE RULE AllowUserCreation WITH PRIORITY 1 FOR UserManagementCreation
    IF USER HAS AllowedUserManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowUserRemoval WITH PRIORITY 1 FOR UserManagementRemove
    IF USER HAS AllowedUserManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowUserParameterChange WITH PRIORITY 1 FOR UserManagementUpdate
    IF USER HAS AllowedUserManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowUserPasswordChange WITH PRIORITY 1 FOR UserManagementPasswordChange
    IF USER HAS AllowedUserManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowAssetInstall WITH PRIORITY 1 FOR AssetManagementCreation
    IF USER HAS AllowedAssetManipulation OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowAssetUninstall WITH PRIORITY 1 FOR AssetManagementRemove
    IF USER HAS AllowedAssetManipulation OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowAssetStart WITH PRIORITY 1 FOR AssetManagementStart
    IF USER HAS AllowedAssetManipulation OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowAssetStop WITH PRIORITY 1 FOR AssetManagementStop
    IF USER HAS AllowedAssetManipulation OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowAssetPolicySet WITH PRIORITY 1 FOR AssetManagementPolicySet
    IF USER HAS AllowedAssetManipulation OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowConfigurationChange WITH PRIORITY 1 FOR SystemConfiguration
    IF USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowLogTraceCreation WITH PRIORITY 1 FOR LogManagementCreation
    IF USER HAS AllowedLogManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowLogTraceRemoval WITH PRIORITY 1 FOR LogManagementRemove
    IF USER HAS AllowedLogManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowLogTraceChange WITH PRIORITY 1 FOR LogManagementUpdate
    IF USER HAS AllowedLogManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowSubscribeSysClient WITH PRIORITY 1 FOR SubscribeSys TO TOPIC ""$SYS/#""
    IF USER IS ""root"" OR USER HAS AllowedSystemConfiguration OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowShellCommandExecution WITH PRIORITY 1 FOR ShellCommand
    IF USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowCommandExecution WITH PRIORITY 1 FOR CommandCall
    IF USER HAS AllowedUserManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowRuleCreation WITH PRIORITY 1 FOR RuleManagementCreation
    IF USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowRuleDelete WITH PRIORITY 1 FOR RuleManagementRemove
    IF USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowPublishSysCommand WITH PRIORITY 1 FOR PublishSys TO TOPIC ""$SYS/Calrorel/Command""
    IF USER HAS AllowedAssetManipulation OR USER HAS AllowedSystemConfiguration OR USER HAS AllowedUserManagement OR USER HAS AllowedLogManagement THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowPublishSysConfigNew WITH PRIORITY 1 FOR PublishSys TO TOPIC ""$SYS/Calrorel/Config/New""
    IF USER HAS AllowedSystemConfiguration OR USER IS ""root"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowPublishTopic WITH PRIORITY 1 FOR Publish TO TOPIC ""#""
    ALLOW
DEFINE RULE AllowSubscribeTopic WITH PRIORITY 1 FOR Subscribe TO TOPIC ""#""
    ALLOW
DEFINE RULE AllowModelAdd WITH PRIORITY 1 FOR ModelManagementCreation
    IF USER HAS AllowedModelManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowModelRemove WITH PRIORITY 1 FOR ModelManagementRemove
    IF USER HAS AllowedModelManagement OR USER HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowRouteAdd WITH PRIORITY 1 FOR RouteManagementCreation
    IF USER  HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowRouteRemove WITH PRIORITY 1 FOR RouteManagementRemove
    IF USER  HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowActionAdd WITH PRIORITY 1 FOR ActionManagementCreation
    IF USER  HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowActionRemove WITH PRIORITY 1 FOR ActionManagementRemove
    IF USER  HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
DEFINE RULE AllowActionRun WITH PRIORITY 1 FOR ActionManagementRun
    IF USER  HAS AllowedSystemConfiguration OR USER IS ""root"" OR USER IS ""admin"" THEN
        ALLOW
    ELSE
        DENY
";

        }
        /// <summary>
        /// Builds the rule tables from a block of rule text. Each rule is lexed, parsed in rule
        /// mode and generated into C#; a rule that throws at any step is logged and skipped, and
        /// the remaining rules still load.
        /// </summary>
        public static void ParseRules(string rulesText)
        {
            // Counts only rules that parsed, because the increment comes after Parse; a malformed
            // rule therefore never takes up a slot under the tier limit.
            int count = 0;
            List<string> rules = SplitRulesText(rulesText);
            RulesByOperation.Clear();

            foreach (var ruleText in rules)
            {
                try
                {
                    Lexer lexer = new Lexer();
                    ASTParser parser = new ASTParser(lexer.Tokenize(ruleText));
                    Script program = parser.Parse(ruleText, ParseType.Rule);
                    // Example: with RuleLimit 3, the fourth and later parsed rules push count to
                    // 4, 5 and so on, so each of them is skipped with a warning and is never
                    // compiled or registered.
                    if (++count > TierLimits.RuleLimit)
                    {
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "ParseRules", $"Rules count exceeds the tier limit. Additional Rules are ignored." + @" Please contact Calrorel: <a href=""https://calrorel.example/contact"">Calrorel.example</a>",
                            "Excess Rules ignored");
                        continue;
                    }
                    // In rule mode the parser's RunActions holds the rule header (name, priority,
                    // operation, topic); any other result fails the cast and ends up in the catch
                    // below.
                    LOT.RuleProvider parsedRule = (LOT.RuleProvider)program.RunActions;
                    CSharpGenerator csharpGenerator = new LOT.CSharpGenerator();
                    // The whole parsed program, including its IF, ALLOW and DENY body, becomes C#
                    // source, which LOTScript stores under the rule's name.
                    string compiledCodeRules = csharpGenerator.Generate(program);

                    // Create LOTScript using the compiled code from the rule
                    var lotScript = new LOT.LOTScript(parsedRule.Name, compiledCodeRules);

                    // A fresh provider joins the parsed header with the source text and its
                    // compiled script; CheckPermission later finds the script again through Name
                    // in CompiledScripts.
                    LOT.RuleProvider rule = new LOT.RuleProvider()
                    {
                        Priority = parsedRule.Priority,
                        OriginalCode = ruleText,
                        CompiledCode = lotScript,
                        Name = parsedRule.Name,
                        Operation = parsedRule.Operation,
                        Topic = parsedRule.Topic
                    };

                    // A list is created the first time an operation is seen. An operation that has
                    // no rules therefore has no key, and CheckPermission denies it.
                    if (!RulesByOperation.TryGetValue(rule.Operation, out var rulesForOperation))
                    {
                        rulesForOperation = new List<LOT.RuleProvider>();
                        RulesByOperation[rule.Operation] = rulesForOperation;
                    }

                    rulesForOperation.Add(rule);

                    // Store the compiled LOTScript
                    CompiledScripts.Add(parsedRule.Name, lotScript);
                }
                catch (Exception ex)
                {

                    // Only the exception message is logged, and the loop then moves on, so one bad
                    // rule does not stop the rules after it from loading.
                    Station.Logger.LogActionAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail,
                                          "Parse Rules", "Failed to parse rule: {Message}", ex.Message);
                    continue;
                }
            }

            // Sort rules by descending priority: higher priority rules are evaluated first
            foreach (var rules_ in RulesByOperation.Values)
            {
                // Comparing y to x gives descending order, so priorities 5, 1, 3 become 5, 3, 1.
                // List.Sort is not stable, so rules with equal priority have no fixed relative
                // order.
                rules_.Sort((x, y) => y.Priority.CompareTo(x.Priority));
            }

            // Build topic-bucketed routing map once after all rules are compiled
            LOT.ScriptManager.RebuildTopicRoutingMap();
        }

        /// <summary>
        /// Splits on the exact, case-sensitive marker "DEFINE RULE" and adds it back to each piece.
        /// Example: "DEFINE RULE A ...\nDEFINE RULE B ..." gives two pieces. Any other use of the
        /// marker inside a rule body also starts a new piece.
        /// </summary>
        private static List<string> SplitRulesText(string rulesText)
        {
            List<string> ruleTexts = new List<string>();
            string[] rawRules = rulesText.Split(new[] { "DEFINE RULE" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var raw in rawRules)
            {
                string ruleText = raw.Trim();
                // Pieces that are only whitespace, such as blank lines between rules, are dropped.
                if (string.IsNullOrWhiteSpace(ruleText)) continue;
                ruleTexts.Add("DEFINE RULE " + ruleText);
            }

            return ruleTexts;
        }

        // --- Rule registration ---

        public static void RegisterSingleRuleInMemory(LOT.RuleProvider parsedRule, string ruleText)
        {
            // The text is parsed again here to get the program for code generation; only the
            // header fields are taken from parsedRule.
            Lexer lexer = new Lexer();
            ASTParser parser = new ASTParser(lexer.Tokenize(ruleText));
            Script program = parser.Parse(ruleText, ParseType.Rule);
            // Compile
            CSharpGenerator csharpGenerator = new LOT.CSharpGenerator();
            string compiledCode = csharpGenerator.Generate(program);
            var lotScript = new LOT.LOTScript(parsedRule.Name, compiledCode);

            LOT.RuleProvider rule = new LOT.RuleProvider
            {
                Priority = parsedRule.Priority,
                OriginalCode = ruleText,
                CompiledCode = lotScript,
                Name = parsedRule.Name,
                Operation = parsedRule.Operation,
                Topic = parsedRule.Topic
            };

            // Group by operation and sort by priority
            if (!RulesByOperation.TryGetValue(rule.Operation, out var rulesForOperation))
            {
                rulesForOperation = new List<LOT.RuleProvider>();
                RulesByOperation[rule.Operation] = rulesForOperation;
            }
            rulesForOperation.Add(rule);
            // Re-sorting after each add keeps the list in descending priority for CheckPermission.
            rulesForOperation.Sort((x, y) => y.Priority.CompareTo(x.Priority));

            // Store compiled script
            CompiledScripts[parsedRule.Name] = lotScript;
        }

        /// <summary>
        /// Parses a rule without compiling or registering it. Any exception, including a parse
        /// result that is not a rule, becomes Success false with the exception message as the only
        /// error.
        /// </summary>
        private static ParseResultRule TryParseRule(string ruleText)
        {
            ParseResultRule result = new ParseResultRule();
            try
            {
                Lexer lexer = new Lexer();
                ASTParser parser = new ASTParser(lexer.Tokenize(ruleText));
                Script program = parser.Parse(ruleText, ParseType.Rule);
                result.Success = true;
                result.ParsedRule = (LOT.RuleProvider)program.RunActions;
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Errors.Add(ex.Message);
                return result;
            }
        }

        /// <summary>
        /// The only conflict checked is a name already present in CompiledScripts, matched
        /// case-sensitively by the dictionary's default comparer; rules that share an operation or
        /// a topic are allowed.
        /// </summary>
        private static ConflictResult CheckForConflicts(LOT.RuleProvider newRule)
        {
            ConflictResult result = new ConflictResult();
            result.Success = true;
            if (CompiledScripts.ContainsKey(newRule.Name))
            {
                result.Success = false;
                result.Errors.Add($"A rule with the name '{newRule.Name}' already exists.");
            }

            return result;
        }

        /// <summary>
        /// Adds one rule in this order: strip one pair of outer quotes, turn \n sequences into
        /// newlines, parse, then check the RBAC flag, the rule count and the name. The file is
        /// appended to and memory updated only after every check passes, so each refusal returns
        /// before the file is touched.
        /// </summary>
        public static CommandResult AddRule(string ruleText)
        {
            CommandResult commandResult = new CommandResult();
            try
            {
                // Remove surrounding quotes if present
                if ((ruleText.StartsWith("\"") && ruleText.EndsWith("\"")) ||
                    (ruleText.StartsWith("'") && ruleText.EndsWith("'")))
                {
                    // Example: "'DEFINE RULE X ...'" loses its first and last character, while
                    // text with mixed quotes at the two ends is left unchanged.
                    ruleText = ruleText.Substring(1, ruleText.Length - 2);
                }

                // Unescape characters like \n
                ruleText = UnescapeRuleText(ruleText);

                // Parse and validate the new rule
                ParseResultRule parseResult = TryParseRule(ruleText);

                // A parse failure returns the numbered source lines and any line and column found
                // in the error, so the caller can point at the mistake.
                if (!parseResult.Success)
                {
                    commandResult.Success = false;
                    commandResult.Message = "Failed to parse the rule.";
                    commandResult.Errors = parseResult.Errors;
                    commandResult.EntityType = "Rule";
                    PopulateSourceContext(commandResult, ruleText);

                    return commandResult;
                }
                // This check comes after parsing, so a malformed rule reports its parse errors
                // even when RBAC is disabled.
                if (!TierLimits.RBACEnabled)

                {
                    commandResult.Success = false;
                    commandResult.Message = @"RBAC / Topic Access Control rules require a Growth or Enterprise license. Please contact Calrorel: <a href=""https://calrorel.example/contact"">Calrorel.example</a>";

                    return commandResult;
                }
                // Counts the scripts already compiled. With RuleLimit 10 and 10 scripts loaded,
                // the new rule is refused, so this path never takes the total past the limit.
                if (CompiledScripts.Count >= TierLimits.RuleLimit)
                {
                    commandResult.Success = false;
                    commandResult.Message = $"Tier limit exceeded: Maximum allowed rules are {TierLimits.RuleLimit}." +
                 @" Please contact Calrorel: <a href=""https://calrorel.example/contact"">Calrorel.example</a>";

                    return commandResult;
                }

                // Check for conflicts
                ConflictResult conflictResult = CheckForConflicts(parseResult.ParsedRule);

                if (!conflictResult.Success)
                {
                    commandResult.Success = false;
                    commandResult.Message = "Rule conflicts with existing rules.";
                    commandResult.Errors = conflictResult.Errors;

                    return commandResult;
                }

                // Append the new rule to the rules file
                File.AppendAllText(rulesFilePath, Environment.NewLine + ruleText);

                // Instead of reloading all rules, compile and add the new rule to the engine
                RegisterSingleRuleInMemory(parseResult.ParsedRule, ruleText);

                commandResult.Success = true;

                // On success the message holds the rule name read back from the text, not a
                // sentence.
                commandResult.Message = GetRuleName(ruleText);
            }
            catch (Exception ex)
            {
                // Unexpected exceptions, including a failed file append, are returned in the
                // result instead of being thrown.
                commandResult.Success = false;
                commandResult.Message = "An unexpected error occurred while adding the rule.";
                commandResult.Errors.Add(ex.Message);
            }

            return commandResult;
        }
        /// <summary>
        /// Adds numbered source lines and the error position to a failed result. Keys start at 1
        /// and a trailing \r is stripped, so CRLF and LF text give the same lines.
        /// </summary>
        private static void PopulateSourceContext(CommandResult result, string sourceCode)
        {
            // Nothing is added when there is no text or no error to point at.
            if (string.IsNullOrEmpty(sourceCode) || result.Errors.Count == 0)
                return;

            string[] lines = sourceCode.Split('\n');
            result.SourceLines = new Dictionary<int, string>();
            for (int i = 0; i < lines.Length; i++)
            {
                result.SourceLines[i + 1] = lines[i].TrimEnd('\r');
            }

            Match match = Regex.Match(result.Errors.LastOrDefault() ?? "", @"at line (\d+), column (\d+)");
            if (match.Success)
            {
                result.ErrorLine = int.Parse(match.Groups[1].Value);
                result.ErrorColumn = int.Parse(match.Groups[2].Value);
            }
        }

        /// <summary>
        /// Only the two-character sequence backslash-n is converted; other sequences such as \t
        /// pass through unchanged.
        /// </summary>
        private static string UnescapeRuleText(string ruleText)
        {
            // Replace escaped characters
            ruleText = ruleText.Replace("\\n", "\n"); // literal "\n" from console
            return ruleText;
        }

        /// <summary>
        /// Removes a rule by name from the file and then rebuilds every table from the rewritten
        /// file, instead of editing the dictionaries in place.
        /// </summary>
        public static CommandResult RemoveRule(string ruleName)
        {
            CommandResult result = new CommandResult();
            try
            {
                // The name is trimmed and then compared exactly and case-sensitively with
                // GetRuleName; when several rules share a name, only the first one found is
                // removed.
                ruleName = ruleName.Trim();
                // Read existing rules
                string rulesText = File.ReadAllText(rulesFilePath);
                List<string> existingRules = SplitRulesText(rulesText);
                // Find the rule to remove
                string ruleToRemove = existingRules.FirstOrDefault(ruleText => GetRuleName(ruleText) == ruleName);
                if (ruleToRemove != null)
                {
                    // Remove the rule
                    existingRules.Remove(ruleToRemove);
                    // The file is rewritten from the trimmed pieces, so the whitespace between
                    // rules becomes exactly one platform newline.
                    string newRulesText = String.Join(Environment.NewLine, existingRules);

                    File.WriteAllText(rulesFilePath, newRulesText);

                    // Reload and compile rules
                    RulesByOperation.Clear();
                    // Both tables are cleared before reloading because ParseRules adds to
                    // CompiledScripts with Add, which throws for a name already present.
                    CompiledScripts.Clear();
                    // The reload goes through ParseRules, which also sorts by priority again and
                    // rebuilds the topic routing map.
                    LoadRulesFromFile(rulesFilePath);
                    CompileRules();
                    LOT.ScriptManager.RebuildTopicRoutingMap();

                    result.Success = true;

                    result.Message = ruleName;
                }
                else
                {
                    result.Success = false;
                    // The file and the tables are left untouched when no rule matches.
                    result.Message = $"Rule '{ruleName}' not found.";
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "An error occurred while removing the rule.";
                result.Errors.Add(ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Returns the rule name from the header line, or null when the text does not start with
        /// DEFINE RULE. Example: "DEFINE RULE AllowX WITH PRIORITY 1 FOR Y" gives "AllowX", and
        /// without WITH PRIORITY the first word after the marker is used.
        /// </summary>
        private static string GetRuleName(string ruleText)
        {
            // The split uses Environment.NewLine, so text with other line endings stays as one
            // line; the name is still the text before WITH PRIORITY or the first word.
            string[] lines = ruleText.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            if (lines.Length > 0)
            {
                string firstLine = lines[0].Trim();
                // Assuming rule starts with "DEFINE RULE <RuleName> WHEN ..."
                if (firstLine.StartsWith("DEFINE RULE", StringComparison.OrdinalIgnoreCase))
                {
                    string ruleHeader = firstLine.Substring("DEFINE RULE".Length).Trim();
                    // Rule name is the first word after "DEFINE RULE"
                    // Supports both "DEFINE RULE Name WHEN ..." and "DEFINE RULE Name WITH PRIORITY N FOR ..."
                    int withPriorityIndex = ruleHeader.IndexOf("WITH PRIORITY", StringComparison.OrdinalIgnoreCase);
                    if (withPriorityIndex >= 0)
                    {
                        return ruleHeader.Substring(0, withPriorityIndex).Trim();
                    }
                    string[] ruleParts = ruleHeader.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (ruleParts.Length > 0)
                    {
                        return ruleParts[0];
                    }
                }
            }

            return null;
        }



        private static void CompileRules()
        {
            foreach (var lotRule in CompiledScripts.Values)
            {
            }
        }
        /// <summary>
        /// Defaults to deny. Returns false when no rule exists for the operation or none survives
        /// the topic filter. Otherwise the first matching script in priority order that reaches
        /// ALLOW or DENY decides; none deciding denies.
        /// </summary>
        public static bool CheckPermission(OperationType operation, MQTTUser user, string topic = null, string clientId = null)
        {
            // Use the username, or "anonymous" when there is no user
            string userName = user?.UserName ?? "anonymous";
            // Get rules for the requested operation
            if (!PermissionRules.RulesByOperation.TryGetValue(operation, out var rules) || rules.Count == 0)
            {
                // No rules => default deny
                return false;
            }

            // A rented array can be longer than rules.Count, so localCount tracks the slots
            // actually filled and only that prefix is used later.
            var localRules = ArrayPool<LOT.RuleProvider>.Shared.Rent(rules.Count);
            int localCount = 0;
            try
            {
                // For publish, pre-filter rules by topic.
                if (operation == OperationType.Publish || operation == OperationType.PublishSys)
                {
                    // Only Publish and PublishSys are narrowed by topic here. Other operations run
                    // all their rules and get the topic through the globals; a rule whose topic
                    // does not cover it returns no decision.
                    for (int i = 0; i < rules.Count; i++)
                        if (Helpers.Helpers.IsAllowedTopic(rules[i].Topic, topic))
                            localRules[localCount++] = rules[i];
                }
                else
                {
                    // Other operations take every rule. Both branches keep the descending priority
                    // order the lists were sorted into at load time.
                    rules.CopyTo(localRules, 0);
                    localCount = rules.Count;
                }

                // Example: a publish to a topic that no rule's pattern accepts leaves localCount
                // at 0 and is denied without running any script.
                if (localCount == 0)
                    return false;

                // Scripts are found by rule name, so every rule in RulesByOperation is expected to
                // have an entry in CompiledScripts.
                var compiledScripts = ArrayPool<LOT.LOTScript>.Shared.Rent(localCount);
                try
                {
                    for (int i = 0; i < localCount; i++)
                        compiledScripts[i] = CompiledScripts[localRules[i].Name];

                    // The globals carry the call's context into each script: the user name
                    // (anonymous when there is no user), the topic, and the client id, which is an
                    // empty string when null.
                    var lm = new LOT.LOTGlobals("CheckPermission", null, userName, topic, "", "", Guid.Empty, clientId ?? "");
                    // The span limits the run to the filled prefix of the rented array, in the
                    // same priority order.
                    return LOT.ScriptManager.RunRulesSequentially(compiledScripts.AsSpan(0, localCount), lm);
                }
                finally
                {
                    // Clearing on return drops the references to scripts and rules, so the pooled
                    // arrays do not keep them alive. The inner array is returned before the outer
                    // one.
                    ArrayPool<LOT.LOTScript>.Shared.Return(compiledScripts, clearArray: true);
                }
            }
            finally
            {
                ArrayPool<LOT.RuleProvider>.Shared.Return(localRules, clearArray: true);
            }
        }

    }
}
