namespace TalroTix.LOT;

/// <summary>
/// An operation (NOT or MINUS) applied to a single operand; its type is the operand's.
/// </summary>
public class UnaryOperationExpression : ASTNode
{
    public TokenType Operator { get; set; }
    public ASTNode Operand { get; set; }
}
