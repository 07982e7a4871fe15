namespace TalroTix.LOT;

/// <summary>
/// CALL ACTION name WITH input = expression, ... RETURN output, ...: runs a callable action and
/// copies the named outputs into variables of the caller.
/// </summary>
public class CallActionStatement : ASTNode
{
    public string ActionName { get; set; }
    public Dictionary<string, ASTNode> Arguments { get; } = new Dictionary<string, ASTNode>();
    public List<string> ReturnVariables { get; } = new List<string>();
}
