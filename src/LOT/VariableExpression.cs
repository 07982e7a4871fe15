namespace TalroTix.LOT;

/// <summary>
/// A reference to a variable or model field by name.
/// </summary>
public class VariableExpression : ASTNode
{
    public string Name { get; set; }
}
