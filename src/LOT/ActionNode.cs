namespace TalroTix.LOT;

/// <summary>
/// A parsed DEFINE ACTION: how it is triggered, its statements, and its scheduling state
/// (timestamps in Unix seconds, or milliseconds for the ms timer).
/// </summary>
public class ActionNode : ASTNode
{
    public string Name { get; set; }
    public string Description { get; set; }
    public string Topic { get; set; }
    public triggerType Trigger { get; set; }
    public ActionTriggerType TriggerType { get; set; }
    public string TriggerCondition { get; set; }
    public bool IsCallable { get; set; }
    public bool IsRouteEvent { get; set; }
    public RouteEventMetadata? RouteMetadata { get; set; }
    public long NextExecutionTimestamp { get; set; }
    public long LastExecutionTimestamp { get; set; }
    public List<DependentTopic> DependentTopics { get; set; } = new List<DependentTopic>();
    public List<ASTNode> Body { get; set; } = new List<ASTNode>();
    public List<ActionParameter> Inputs { get; set; } = new List<ActionParameter>();
    public List<string> Outputs { get; set; } = new List<string>();
}
