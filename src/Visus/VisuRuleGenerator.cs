using TalroTix.Station;
using TalroTix.Rules;

namespace TalroTix.Visus;

public static class VisuRuleGenerator
{
    /// <summary>
    /// Rules for a panel are replaced as a whole: old ones go first, then one rule per audience and
    /// operation is added. A rule that fails to install is only logged and the loop carries on, so
    /// a panel can end up with part of its rules.
    /// </summary>
    public static void GenerateAndInstallRules(PanelDefinition panel)
    {
        // Remove existing rules for this panel first so we don't accumulate duplicates on edit
        RemoveRules(panel.Name);

        foreach (var rule in BuildRulesForPanel(panel))
        {
            var result = PermissionRules.AddRule(rule);
            if (!result.Success)
            {
                // The logging task is discarded so rule installation never waits on logging.
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                    "VisuRuleGenerator",
                    $"Failed to install rule for panel '{panel.Name}': {result.Message}",
                    "Panel: {PanelName}", panel.Name);
            }
        }
    }

    /// <summary>
    /// Matching is by the "Visu_&lt;escaped panel&gt;_" name prefix, ignoring case, and by a topic
    /// that ends in this panel's name, so panels whose escaped names share a prefix, such as "A"
    /// and "A_B", keep each other's rules.
    /// </summary>
    public static void RemoveRules(string panelName)
    {
        var prefix = $"Visu_{EscapeName(panelName)}_";
        var toRemove = PermissionRules.CompiledScripts.Keys
            .Where(k => k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && PermissionRules.RulesByOperation.Values.Any(rules => rules.Any(r => r.Name == k
                    && (r.Topic.EndsWith("/" + panelName, StringComparison.OrdinalIgnoreCase)
                        || r.Topic.EndsWith("/" + panelName + "/Interact/+", StringComparison.OrdinalIgnoreCase)))))
            .ToList();
        foreach (var name in toRemove)
            PermissionRules.RemoveRule(name);
    }

    /// <summary>
    /// Public panels get no rules, so access falls to whatever other rules apply. Each group or
    /// user yields a View (Subscribe) and an Interact (Publish) rule at priority 100.
    /// </summary>
    private static List<string> BuildRulesForPanel(PanelDefinition panel)
    {
        var rules = new List<string>();
        var safeName = EscapeName(panel.Name);

        switch (panel.Visibility)
        {
            case VisibilityMode.Public:
                break;

            case VisibilityMode.Shared:
                // One pair of rules per shared group
                foreach (var group in panel.SharedGroups)
                {
                    // Only rule names use the escaped form; topics and conditions keep the raw
                    // group name. For example, group "Ops Team" gives rule "..._Ops_Team_View" and
                    // topic "$Visu/Groups/Ops Team/<panel>".
                    var safeGroup = EscapeName(group);
                    rules.Add(BuildRule(
                        $"Visu_{safeName}_{safeGroup}_View",
                        100,
                        "Subscribe",
                        $"$Visu/Groups/{group}/{panel.Name}",
                        $"IF USER IN GROUP \"{group}\" THEN ALLOW ELSE DENY",
                        null));
                    rules.Add(BuildRule(
                        $"Visu_{safeName}_{safeGroup}_Interact",
                        100,
                        "Publish",
                        $"$Visu/Groups/{group}/{panel.Name}/Interact/+",
                        $"IF USER IN GROUP \"{group}\" THEN ALLOW ELSE DENY",
                        null));
                }

                // Individual shared users too — they're listed under Shared visibility
                foreach (var user in panel.SharedUsers)
                {
                    // A user and a group with the same escaped name produce the same rule name for
                    // this panel.
                    var safeUser = EscapeName(user);
                    rules.Add(BuildRule(
                        $"Visu_{safeName}_{safeUser}_View",
                        100,
                        "Subscribe",
                        $"$Visu/Users/{user}/{panel.Name}",
                        $"IF USER IS \"{user}\" THEN ALLOW ELSE DENY",
                        null));
                    rules.Add(BuildRule(
                        $"Visu_{safeName}_{safeUser}_Interact",
                        100,
                        "Publish",
                        $"$Visu/Users/{user}/{panel.Name}/Interact/+",
                        $"IF USER IS \"{user}\" THEN ALLOW ELSE DENY",
                        null));
                }
                break;

            case VisibilityMode.Private:
                // Private panels reuse SharedUsers as the only audience; SharedGroups is ignored
                // here.
                foreach (var user in panel.SharedUsers)
                {
                    var safeUser = EscapeName(user);
                    rules.Add(BuildRule(
                        $"Visu_{safeName}_{safeUser}_View",
                        100,
                        "Subscribe",
                        $"$Visu/Users/{user}/{panel.Name}",
                        $"IF USER IS \"{user}\" THEN ALLOW ELSE DENY",
                        null));
                    rules.Add(BuildRule(
                        $"Visu_{safeName}_{safeUser}_Interact",
                        100,
                        "Publish",
                        $"$Visu/Users/{user}/{panel.Name}/Interact/+",
                        $"IF USER IS \"{user}\" THEN ALLOW ELSE DENY",
                        null));
                }
                break;
        }

        return rules;
    }

    /// <summary>
    /// The output is a header line ending in the FOR clause, and one body line. When allowOrDeny
    /// is non-empty it takes the place of condition. Every caller here passes null, so the
    /// condition is always what gets written.
    /// </summary>
    private static string BuildRule(string name, int priority, string operation,
        string topicPattern, string condition, string? allowOrDeny)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"DEFINE RULE {name} WITH PRIORITY {priority} FOR {operation} TO TOPIC \"{topicPattern}\"");
        if (!string.IsNullOrEmpty(allowOrDeny))
            sb.AppendLine($"    {allowOrDeny}");
        else if (!string.IsNullOrEmpty(condition))
            sb.AppendLine($"    {condition}");
        // TrimEnd drops the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    // Escape characters that have meaning in our DSL topic strings
    private static string EscapeName(string name)
        => name?.Replace(" ", "_").Replace("/", "_").Replace(".", "_") ?? "Unknown";
}
