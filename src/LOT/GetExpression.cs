namespace TalroTix.LOT;

/// <summary>
/// GET TOPIC topic: the current payload of the topic TopicExpr gives.
/// </summary>
public class GetExpression : ASTNode
{
    public ASTNode TopicExpr { get; set; }
}
