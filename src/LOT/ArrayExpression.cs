namespace TalroTix.LOT;

/// <summary>
/// An array value [a, b, ...]; typed ARRAY.
/// </summary>
public class ArrayExpression : ASTNode
{
    public List<ASTNode> Elements { get; } = new List<ASTNode>();
}
