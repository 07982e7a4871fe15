namespace TalroTix.LOT;

/// <summary>
/// Base of every LOT syntax tree node. Acumulator holds the type worked out for the node, None
/// until the parser types it.
/// </summary>
public abstract class ASTNode
{
    public ExpressionVarHolder Acumulator { get; set; } = new ExpressionVarHolder(ExpressionVarHolder.KeywordType.None, "");
}
