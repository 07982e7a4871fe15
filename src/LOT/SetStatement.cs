namespace TalroTix.LOT;

/// <summary>
/// SET VariableName TO Value: assigns a variable of the running action.
/// </summary>
public class SetStatement : ASTNode
{
    public string VariableName { get; set; }
    public ASTNode Value { get; set; }
}
