using TalroTix.Routes.OT;

namespace TalroTix.LOT;

/// <summary>
/// One ADD MAPPING block of a route: scalar settings, list blocks and OT tags.
/// </summary>
public class RouteMapping
{
    public string Name { get; set; }
    public Dictionary<string, string> Settings { get; } = new Dictionary<string, string>();
    public Dictionary<string, List<string>> Blocks { get; } = new Dictionary<string, List<string>>();
    public List<OTTag> Tags { get; } = new List<OTTag>();
}
