using TalroTix.Rules;

namespace TalroTix.LOT;

/// <summary>
/// A parsed DEFINE RULE: the operation it guards, its priority (lower runs first), the topic
/// filter, its statements, and its source and compiled script.
/// </summary>
public class RuleProvider : ASTNode
{
    public string Name { get; set; }
    public int Priority { get; set; }
    public OperationType Operation { get; set; }
    public string Topic { get; set; }
    public string OriginalCode { get; set; }
    public LOTScript CompiledCode { get; set; }
    public List<ASTNode> Body { get; set; } = new List<ASTNode>();
}
