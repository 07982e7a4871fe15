namespace TalroTix.LOT;

/// <summary>
/// CALL AGENT "Route.Method": named arguments, and the variable the reply goes to.
/// </summary>
public class CallAgentStatement : ASTNode
{
    public string RouteName { get; set; }
    public string Method { get; set; }
    public Dictionary<string, ASTNode> Arguments { get; } = new Dictionary<string, ASTNode>();
    public string? ReturnVariable { get; set; }
}
