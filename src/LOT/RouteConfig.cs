namespace TalroTix.LOT;

/// <summary>
/// One ADD &lt;X&gt;_CONFIG block of a route: the TokenType name of the block and its key/value
/// settings.
/// </summary>
public class RouteConfig
{
    public string ConfigType { get; set; }
    public Dictionary<string, string> Settings { get; } = new Dictionary<string, string>();
}
