namespace TalroTix.LOT;

/// <summary>
/// IF condition THEN TrueBody, then either an ELSE_IF chain (ElseIfStatement) or ELSE FalseBody.
/// </summary>
public class IfStatement : ASTNode
{
    public ASTNode Condition { get; set; }
    public List<ASTNode> TrueBody { get; set; }
    public List<ASTNode> FalseBody { get; set; }
    public IfStatement? ElseIfStatement { get; set; }
}
