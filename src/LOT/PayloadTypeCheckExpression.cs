namespace TalroTix.LOT;

/// <summary>
/// Source ==PROTO (IsProto true) or Source ==JSON (IsProto false): whether a payload is of that
/// kind.
/// </summary>
public class PayloadTypeCheckExpression : ASTNode
{
    public ASTNode Source { get; set; }
    public bool IsProto { get; set; }
}
