namespace TalroTix.LOT;

/// <summary>
/// A model's STORE IN clause: the route the model's values are stored through.
/// </summary>
public class StoreDefinition
{
    public string ConnectionName { get; set; }
}
