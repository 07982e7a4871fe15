namespace TalroTix.LOT;

/// <summary>
/// CALL MCP "Route.Tool": named arguments, and the variable the result goes to.
/// </summary>
public class CallMcpToolStatement : ASTNode
{
    public string RouteName { get; set; }
    public string ToolName { get; set; }
    public Dictionary<string, ASTNode> Arguments { get; } = new Dictionary<string, ASTNode>();
    public string? ReturnVariable { get; set; }
}
