namespace TalroTix.LOT;

/// <summary>
/// Left Operator Right, for arithmetic, comparison and logical operators.
/// </summary>
public class BinaryExpression : ASTNode
{
    public ASTNode Left { get; set; }
    public TokenType Operator { get; set; }
    public ASTNode Right { get; set; }
}
