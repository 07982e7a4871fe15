// Stand-in for the enumerations of System.IO.BACnet (not served here), written from their callers
// (src/Routes/OT/BACnetClient.cs, BACnetAlarmHelper.cs, BacnetAckRequest.cs, BACnetAdapter.cs),
// with the properties and application tags BACnetAdapter reads and writes.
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
        EVENT_FLOATING_LIMIT = 4,
        EVENT_OUT_OF_RANGE = 5
    }

    public enum BacnetPropertyIds : uint
    {
        PROP_ACKED_TRANSITIONS = 0,
        PROP_COV_INCREMENT = 22,
        PROP_DESCRIPTION = 28,
        PROP_EVENT_STATE = 36,
        PROP_HIGH_LIMIT = 45,
        PROP_LOW_LIMIT = 59,
        PROP_OBJECT_NAME = 77,
        PROP_OUT_OF_SERVICE = 81,
        PROP_PRESENT_VALUE = 85,
        PROP_RELINQUISH_DEFAULT = 104,
        PROP_STATUS_FLAGS = 111,
        PROP_UNITS = 117
    }

    /// <summary>The application tag of a value: which BACnet type it holds.</summary>
    public enum BacnetApplicationTags
    {
        BACNET_APPLICATION_TAG_NULL = 0,
        BACNET_APPLICATION_TAG_BOOLEAN = 1,
        BACNET_APPLICATION_TAG_UNSIGNED_INT = 2,
        BACNET_APPLICATION_TAG_SIGNED_INT = 3,
        BACNET_APPLICATION_TAG_REAL = 4,
        BACNET_APPLICATION_TAG_DOUBLE = 5,
        BACNET_APPLICATION_TAG_CHARACTER_STRING = 7,
        BACNET_APPLICATION_TAG_BIT_STRING = 8,
        BACNET_APPLICATION_TAG_ENUMERATED = 9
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
