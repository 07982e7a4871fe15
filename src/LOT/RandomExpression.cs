namespace TalroTix.LOT;

/// <summary>
/// RANDOM [INT|DOUBLE] BETWEEN Min AND Max, or RANDOM UUID|GUID|ULID (Kind holds the word).
/// </summary>
public class RandomExpression : ASTNode
{
    public string Kind { get; set; }
    public ASTNode? Min { get; set; }
    public ASTNode? Max { get; set; }
}
