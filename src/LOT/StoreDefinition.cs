namespace TalroTix.LOT;

/// <summary>
/// A model's STORE IN clause: the route the model's values are stored through, the table (the
/// model's name when none is given), and the WHEN condition that must hold for a store.
/// </summary>
public class StoreDefinition
{
    public string ConnectionName { get; set; }
    public string? TableName { get; set; }
    public ASTNode? Condition { get; set; }
}
