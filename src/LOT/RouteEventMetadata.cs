namespace TalroTix.LOT;

/// <summary>
/// Which route event an ActionNode built by RouteEventController stands for.
/// </summary>
public class RouteEventMetadata
{
    public string RouteName { get; set; }
    public string EventName { get; set; }
    public string RouteType { get; set; }
}
