namespace TalroTix.LOT;

/// <summary>
/// TRIGGER "mapping" TO route WITH data: hands Data to a route's mapping or event.
/// </summary>
public class TriggerStatement : ASTNode
{
    public string MappingName { get; set; }
    public string RouteName { get; set; }
    public ASTNode? Data { get; set; }
}
