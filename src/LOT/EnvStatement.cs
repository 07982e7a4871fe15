namespace TalroTix.LOT;

/// <summary>
/// KEEP ENV|SECRET "name" WITH value, or DELETE ENV|SECRET "name" (Value null).
/// </summary>
public class EnvStatement : ASTNode
{
    public string Name { get; set; }
    public bool IsSecret { get; set; }
    public bool IsDelete { get; set; }
    public ASTNode? Value { get; set; }
}
