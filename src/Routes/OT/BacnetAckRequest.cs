using System.IO.BACnet;

namespace TalroTix.Routes.OT;

/// <summary>
/// One parsed BACnet AcknowledgeAlarm request: the object address (type:instance), the event
/// state being acknowledged (as enum and as its short name), the acknowledgement text and the
/// device time stamp of the event, when the payload carried one.
/// </summary>
public struct BacnetAckRequest
{
    public string Address { get; init; }
    public BacnetEventStates EventState { get; init; }
    public string EventStateName { get; init; }
    public string AckText { get; init; }
    public BacnetGenericTime? EventTimestamp { get; init; }
}
