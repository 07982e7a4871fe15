namespace TalroTix.LOT;

/// <summary>
/// CALL LLM "Route.Method": named arguments, and the variable the reply goes to.
/// </summary>
public class CallLlmStatement : ASTNode
{
    public string RouteName { get; set; }
    public string Method { get; set; }
    public Dictionary<string, ASTNode> Arguments { get; } = new Dictionary<string, ASTNode>();
    public string? ReturnVariable { get; set; }
}
