namespace TalroTix.Routes.OT;

/// <summary>
/// A mapped route tag that shares a BACnet object address with an alarm: its name, its value
/// topic and its alarm topic.
/// </summary>
public sealed class BacnetAlarmTagRef
{
    public string Name { get; init; } = "";
    public string Topic { get; init; } = "";
    public string AlarmTopic { get; init; } = "";
}
