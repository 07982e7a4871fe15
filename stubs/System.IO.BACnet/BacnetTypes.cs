// Stand-in for the data types of System.IO.BACnet (not served here), written from their callers
// (src/Routes/OT/BACnetClient.cs, BACnetAlarmHelper.cs, BacnetAckRequest.cs, BACnetAdapter.cs):
// an object identifier, a BACnet time stamp and the content of an event notification. The device
// and its protocol stack are not rebuilt.
namespace System.IO.BACnet
{
    /// <summary>A BACnet object: its type and instance number.</summary>
    public struct BacnetObjectId
    {
        public BacnetObjectTypes Type { get; }
        public uint Instance { get; }

        public BacnetObjectId(BacnetObjectTypes type, uint instance)
        {
            Type = type;
            Instance = instance;
        }

        public override string ToString() => $"{Type}:{Instance}";
    }

    /// <summary>A BACnet time stamp: a time, a sequence number or a date and time, as its tag says.</summary>
    public struct BacnetGenericTime
    {
        public DateTime Time;
        public BacnetTimestampTags Tag;
        public ushort Sequence;

        public BacnetGenericTime(DateTime time, BacnetTimestampTags tag, ushort sequence = 0)
        {
            Time = time;
            Tag = tag;
            Sequence = sequence;
        }
    }

    /// <summary>
    /// The content of an event notification: who sent it, for which object, the transition, and
    /// the value of the change-of-value or floating-limit algorithm.
    /// </summary>
    public class BacnetEventNotificationData
    {
        public uint processIdentifier;
        public BacnetObjectId eventObjectIdentifier;
        public BacnetEventTypes eventType;
        public BacnetEventStates fromState;
        public BacnetEventStates toState;
        public BacnetNotifyTypes notifyType;
        public float changeOfValue_changeValue;
        public float floatingLimit_referenceValue;
    }
}
