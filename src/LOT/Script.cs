namespace TalroTix.LOT;

/// <summary>
/// What ASTParser.Parse returns: RunActions holds the parsed entity (ActionNode, ModelProvider,
/// RouteProvider or RuleProvider).
/// </summary>
public class Script
{
    public ASTNode? Start { get; set; }
    public ASTNode? RunActions { get; set; }
    public ASTNode? Trigger { get; set; }
}
