namespace TalroTix.LOT;

/// <summary>
/// PUBLISH MODEL name [TO topic] WITH field = expression, ...: publishes the model's fields under
/// Topic (the model's base topic when none is given).
/// </summary>
public class PublishModelStatement : ASTNode
{
    public string ModelName { get; set; }
    public ASTNode? Topic { get; set; }
    public Dictionary<string, ASTNode> Assignments { get; } = new Dictionary<string, ASTNode>();
}
