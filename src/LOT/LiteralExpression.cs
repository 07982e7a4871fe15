namespace TalroTix.LOT;

/// <summary>
/// A literal value token. isEmpty and isNull mark the EMPTY and NULL literals.
/// </summary>
public class LiteralExpression : ASTNode
{
    public Token Value { get; set; }
    public bool isEmpty { get; set; }
    public bool isNull { get; set; }
}
