namespace TalroTix.LOT;

/// <summary>
/// Source run through Steps in order (FILTER, REPLACE, TRIM, SPLIT TO CSV), each step working on
/// the previous step's output; chained with AND_THEN.
/// </summary>
public class TransformExpression : ASTNode
{
    public ASTNode Source { get; set; }
    public List<TransformationNode> Steps { get; } = new List<TransformationNode>();
}
