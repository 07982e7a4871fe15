namespace TalroTix.LOT;

/// <summary>
/// One INPUT of a callable action: its name and LOT type name (null when not given).
/// </summary>
public class ActionParameter
{
    public string Name { get; set; }
    public string? Type { get; set; }
}
