namespace TalroTix.LOT;

/// <summary>
/// A parsed DEFINE ROUTE: its type name, the source text, and its ADD config and mapping blocks.
/// </summary>
public class RouteProvider : ASTNode
{
    public string Name { get; set; }
    public string Type { get; set; }
    public string OriginalCode { get; set; }
    public List<RouteConfig> Configs { get; } = new List<RouteConfig>();
    public List<RouteMapping> Mappings { get; } = new List<RouteMapping>();
}
