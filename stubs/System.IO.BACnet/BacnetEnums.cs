// Stand-in for the enumerations of System.IO.BACnet (not served here), written from their callers
// (src/Routes/OT/BACnetClient.cs, BACnetAlarmHelper.cs, BacnetAckRequest.cs, BACnetAdapter.cs).
// Values are the BACnet standard's numbers. The device and its protocol stack are not rebuilt.
namespace System.IO.BACnet
{
    public enum BacnetObjectTypes : uint
    {
        OBJECT_ANALOG_INPUT = 0,
        OBJECT_ANALOG_OUTPUT = 1,
        OBJECT_ANALOG_VALUE = 2,
        OBJECT_BINARY_INPUT = 3,
        OBJECT_BINARY_OUTPUT = 4,
        OBJECT_BINARY_VALUE = 5,
        OBJECT_DEVICE = 8,
        OBJECT_MULTI_STATE_INPUT = 13,
        OBJECT_MULTI_STATE_OUTPUT = 14,
        OBJECT_MULTI_STATE_VALUE = 19
    }

    public enum BacnetEventStates
    {
        EVENT_STATE_NORMAL = 0,
        EVENT_STATE_FAULT = 1,
        EVENT_STATE_OFFNORMAL = 2,
        EVENT_STATE_HIGH_LIMIT = 3,
        EVENT_STATE_LOW_LIMIT = 4,
        EVENT_STATE_LIFE_SAFETY_ALARM = 5
    }

    public enum BacnetEventTypes
    {
        EVENT_CHANGE_OF_VALUE = 2,
        EVENT_FLOATING_LIMIT = 4
    }

    public enum BacnetNotifyTypes
    {
        NOTIFY_ALARM = 0,
        NOTIFY_EVENT = 1,
        NOTIFY_ACK_NOTIFICATION = 2
    }

    public enum BacnetTimestampTags
    {
        TIME_STAMP_TIME = 0,
        TIME_STAMP_SEQUENCE = 1,
        TIME_STAMP_DATETIME = 2
    }
}
