namespace TalroTix.LOT;

/// <summary>
/// SWITCH Subject, then CASE value THEN body entries and an optional DEFAULT THEN body.
/// </summary>
public class SwitchStatement : ASTNode
{
    public ASTNode Subject { get; set; }
    public List<(ASTNode Value, List<ASTNode> Body)> Cases { get; } = new List<(ASTNode Value, List<ASTNode> Body)>();
    public List<ASTNode>? DefaultBody { get; set; }
}
