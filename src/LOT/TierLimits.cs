namespace TalroTix.LOT;

/// <summary>
/// What the current licence tier allows. The licence code sets these; until it does, the
/// Community tier's limits apply.
/// </summary>
public static class TierLimits
{
    public static int ActionLimit { get; set; } = 10;
    public static int ModelLimit { get; set; } = 10;
    public static int RuleLimit { get; set; } = 40; // the 29 default rules and a few of the user's own
    public static int RouteLimit { get; set; } = 5;
    public static int VisuLimit { get; set; } = 3;
    public static int ArtifactLimit { get; set; } = 30;
    public static bool RBACEnabled { get; set; } = false;
    public static bool AdvancedRoutesEnabled { get; set; } = false;
}
