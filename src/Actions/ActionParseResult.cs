using TalroTix.LOT;

namespace TalroTix.Actions;

/// <summary>
/// Outcome of parsing one action's text, as ModelParseResult is for models.
/// </summary>
public class ActionParseResult
{
    public bool Success { get; set; }
    public ActionNode ParsedAction { get; set; }
    public List<string> Errors { get; set; } = new List<string>();
}
