namespace TalroTix.LOT;

/// <summary>
/// Object CONTAINS Item.
/// </summary>
public class ContainsExpression : ASTNode
{
    public ASTNode Object { get; set; }
    public ASTNode Item { get; set; }
}
