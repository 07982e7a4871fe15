namespace TalroTix.LOT;

/// <summary>
/// Operand AS type: the operand converted to TargetType; typed as the target.
/// </summary>
public class CastExpression : ASTNode
{
    public ASTNode Operand { get; set; }
    public ExpressionVarHolder.KeywordType TargetType { get; set; }
}
