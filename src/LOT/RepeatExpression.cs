namespace TalroTix.LOT;

/// <summary>
/// LOOP Statements UNTIL Condition: the body runs at least once, then again while the condition
/// is false.
/// </summary>
public class RepeatExpression : ASTNode
{
    public ASTNode Condition { get; }
    public List<ASTNode> Statements { get; }

    public RepeatExpression(ASTNode condition, List<ASTNode> statements)
    {
        Condition = condition;
        Statements = statements;
    }
}
