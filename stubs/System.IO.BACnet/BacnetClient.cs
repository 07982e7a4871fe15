// Stand-in for BacnetClient and its transports of System.IO.BACnet (not served here), written from
// its caller (src/Routes/OT/BACnetAdapter.cs). The BACnet network, its encoding and the devices
// are not rebuilt: each device is kept in this process, one per address (IP and port, or MS/TP
// serial port), holding the properties the station writes. A property never written reads as its
// object type's default (present value 0, or 1 for multi-state; event state NORMAL; out of service
// false); other properties never written are unknown. A device answers Who-Is with the first
// device id asked of it, sends its COV subscribers the present value on subscribing and on every
// change, and, for an analog object with HIGH_LIMIT or LOW_LIMIT written, raises an out-of-range
// event to the clients that found it when the present value leaves the limits or comes back; an
// acknowledgement is accepted for the event state last raised and not yet acknowledged.
using System.Collections.Concurrent;

namespace System.IO.BACnet
{
    public enum BacnetAddressTypes
    {
        IP,
        MSTP
    }

    /// <summary>A device's address: "ip:port" for BACnet/IP, the serial port name for MS/TP.</summary>
    public class BacnetAddress
    {
        public BacnetAddressTypes type;
        public string Adr;

        public BacnetAddress(BacnetAddressTypes type, string adr)
        {
            this.type = type;
            Adr = adr;
        }

        public override string ToString() => Adr;
    }

    public interface IBacnetTransport
    {
        BacnetAddressTypes Type { get; }

        /// <summary>The medium a broadcast goes out on (the serial port of MS/TP).</summary>
        string Medium { get; }
    }

    public class BacnetIpUdpProtocolTransport : IBacnetTransport
    {
        public BacnetIpUdpProtocolTransport(int port) => LocalPort = port;

        public int LocalPort { get; }
        public BacnetAddressTypes Type => BacnetAddressTypes.IP;
        public string Medium => "255.255.255.255:47808";
    }

    public class BacnetMstpProtocolTransport : IBacnetTransport
    {
        public BacnetMstpProtocolTransport(string portName, int baudRate, byte sourceAddress) => Medium = portName;

        public BacnetAddressTypes Type => BacnetAddressTypes.MSTP;
        public string Medium { get; }
    }

    /// <summary>A value and its application tag (REAL holds float, UNSIGNED_INT and ENUMERATED uint, BOOLEAN bool, CHARACTER_STRING string).</summary>
    public struct BacnetValue
    {
        public BacnetApplicationTags Tag;
        public object? Value;

        public BacnetValue(BacnetApplicationTags tag, object? value)
        {
            Tag = tag;
            Value = value;
        }
    }

    public struct BacnetPropertyValue
    {
        public BacnetPropertyIds property;
        public IList<BacnetValue> value;
    }

    public delegate void IamHandler(BacnetClient sender, BacnetAddress adr, uint deviceId);

    public delegate void COVNotificationHandler(BacnetClient sender, BacnetAddress adr, uint subscriberProcessIdentifier, BacnetObjectId monitoredObjectIdentifier, bool needConfirm, IList<BacnetPropertyValue> values);

    public delegate void EventNotificationHandler(BacnetClient sender, BacnetAddress adr, BacnetEventNotificationData eventData, bool needConfirm);

    public class BacnetClient : IDisposable
    {
        private sealed class Device
        {
            public uint Id;
            public readonly Dictionary<(BacnetObjectId, BacnetPropertyIds), BacnetValue> Properties = new();
            public readonly List<(BacnetClient Client, uint ProcessId, BacnetObjectId Object, bool Confirmed)> Subscriptions = new();
            public readonly HashSet<BacnetClient> Clients = new();
            public readonly Dictionary<BacnetObjectId, BacnetEventStates> Unacknowledged = new();
        }

        private static readonly ConcurrentDictionary<string, Device> Devices = new();

        private readonly IBacnetTransport _transport;
        private bool _started;

        public BacnetClient(IBacnetTransport transport, int timeout = 1000, int retries = 3) => _transport = transport;

        /// <summary>Priority (1-16) of the writes that follow.</summary>
        public byte WritePriority { get; set; } = 16;

        public event IamHandler? OnIam;
        public event COVNotificationHandler? OnCOVNotification;
        public event EventNotificationHandler? OnEventNotify;

        public void Start() => _started = true;

        public void Dispose()
        {
            _started = false;
            foreach (var device in Devices.Values)
                lock (device)
                {
                    device.Clients.Remove(this);
                    device.Subscriptions.RemoveAll(s => s.Client == this);
                }
        }

        /// <summary>Asks the devices in [lowLimit, highLimit] (all if -1) at receiver (or on the medium) to answer with I-Am.</summary>
        public void WhoIs(int lowLimit = -1, int highLimit = -1, BacnetAddress? receiver = null)
        {
            if (!_started) throw new InvalidOperationException("BACnet client is not started");
            var adr = receiver ?? new BacnetAddress(_transport.Type, _transport.Medium);
            var device = Devices.GetOrAdd(adr.Adr, _ => new Device { Id = lowLimit >= 0 ? (uint)lowLimit : 1 });
            if (lowLimit >= 0 && (device.Id < lowLimit || device.Id > highLimit)) return;
            lock (device) device.Clients.Add(this);
            Task.Run(() => OnIam?.Invoke(this, adr, device.Id));
        }

        public bool ReadPropertyRequest(BacnetAddress adr, BacnetObjectId objectId, BacnetPropertyIds propertyId, out IList<BacnetValue> valueList)
        {
            valueList = new List<BacnetValue>();
            if (!_started || !Devices.TryGetValue(adr.Adr, out var device)) return false;
            lock (device)
            {
                var value = Read(device, objectId, propertyId);
                if (value == null) return false;
                valueList.Add(value.Value);
                return true;
            }
        }

        public bool WritePropertyRequest(BacnetAddress adr, BacnetObjectId objectId, BacnetPropertyIds propertyId, IEnumerable<BacnetValue> valueList)
        {
            if (!_started || !Devices.TryGetValue(adr.Adr, out var device)) return false;
            var notifications = new List<Action>();
            lock (device)
            {
                device.Properties[(objectId, propertyId)] = valueList.First();
                if (propertyId == BacnetPropertyIds.PROP_PRESENT_VALUE)
                    foreach (var s in device.Subscriptions.Where(s => s.Object.Equals(objectId)))
                        notifications.Add(CovNotification(device, adr, s));
                if (propertyId is BacnetPropertyIds.PROP_PRESENT_VALUE or BacnetPropertyIds.PROP_HIGH_LIMIT or BacnetPropertyIds.PROP_LOW_LIMIT)
                    notifications.AddRange(EvaluateLimits(device, adr, objectId));
            }
            foreach (var notify in notifications) Task.Run(notify);
            return true;
        }

        public bool SubscribeCOVRequest(BacnetAddress adr, BacnetObjectId objectId, uint subscribeId, bool cancel, bool issueConfirmedNotifications, uint lifetime)
        {
            if (!_started || !Devices.TryGetValue(adr.Adr, out var device)) return false;
            Action? initial = null;
            lock (device)
            {
                device.Subscriptions.RemoveAll(s => s.Client == this && s.ProcessId == subscribeId);
                if (!cancel)
                {
                    var subscription = (this, subscribeId, objectId, issueConfirmedNotifications);
                    device.Subscriptions.Add(subscription);
                    initial = CovNotification(device, adr, subscription);
                }
            }
            if (initial != null) Task.Run(initial);
            return true;
        }

        public bool AlarmAcknowledgement(BacnetAddress adr, BacnetObjectId objectId, BacnetEventStates eventState, string ackText, BacnetGenericTime eventTimeStamp, BacnetGenericTime ackTimeStamp)
        {
            if (!_started || !Devices.TryGetValue(adr.Adr, out var device)) return false;
            List<Action> notifications;
            lock (device)
            {
                if (!device.Unacknowledged.TryGetValue(objectId, out var state) || state != eventState) return false;
                device.Unacknowledged.Remove(objectId);
                notifications = EventNotifications(device, adr, objectId, eventState, eventState, BacnetNotifyTypes.NOTIFY_ACK_NOTIFICATION);
            }
            foreach (var notify in notifications) Task.Run(notify);
            return true;
        }

        private static BacnetValue? Read(Device device, BacnetObjectId objectId, BacnetPropertyIds propertyId)
        {
            if (device.Properties.TryGetValue((objectId, propertyId), out var stored)) return stored;
            var name = objectId.Type.ToString();
            return propertyId switch
            {
                BacnetPropertyIds.PROP_PRESENT_VALUE when name.Contains("ANALOG") => new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL, 0f),
                BacnetPropertyIds.PROP_PRESENT_VALUE when name.Contains("BINARY") => new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, 0u),
                BacnetPropertyIds.PROP_PRESENT_VALUE when name.Contains("MULTI_STATE") => new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT, 1u),
                BacnetPropertyIds.PROP_EVENT_STATE => new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, 0u),
                BacnetPropertyIds.PROP_OUT_OF_SERVICE => new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN, false),
                _ => null
            };
        }

        private static Action CovNotification(Device device, BacnetAddress adr, (BacnetClient Client, uint ProcessId, BacnetObjectId Object, bool Confirmed) s)
        {
            var values = new List<BacnetPropertyValue>
            {
                new() { property = BacnetPropertyIds.PROP_PRESENT_VALUE, value = new List<BacnetValue> { Read(device, s.Object, BacnetPropertyIds.PROP_PRESENT_VALUE)!.Value } }
            };
            return () => s.Client.OnCOVNotification?.Invoke(s.Client, adr, s.ProcessId, s.Object, s.Confirmed, values);
        }

        /// <summary>Out-of-range state of an analog object from its present value and limits; a change is raised as an alarm.</summary>
        private static List<Action> EvaluateLimits(Device device, BacnetAddress adr, BacnetObjectId objectId)
        {
            var high = device.Properties.TryGetValue((objectId, BacnetPropertyIds.PROP_HIGH_LIMIT), out var h) ? Convert.ToSingle(h.Value) : (float?)null;
            var low = device.Properties.TryGetValue((objectId, BacnetPropertyIds.PROP_LOW_LIMIT), out var l) ? Convert.ToSingle(l.Value) : (float?)null;
            var presentValue = Read(device, objectId, BacnetPropertyIds.PROP_PRESENT_VALUE);
            if (high == null && low == null || presentValue?.Tag != BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL) return new();

            var value = Convert.ToSingle(presentValue.Value.Value);
            var newState = value > high ? BacnetEventStates.EVENT_STATE_HIGH_LIMIT
                : value < low ? BacnetEventStates.EVENT_STATE_LOW_LIMIT
                : BacnetEventStates.EVENT_STATE_NORMAL;
            var oldState = (BacnetEventStates)Convert.ToUInt32(Read(device, objectId, BacnetPropertyIds.PROP_EVENT_STATE)!.Value.Value);
            if (newState == oldState) return new();

            device.Properties[(objectId, BacnetPropertyIds.PROP_EVENT_STATE)] = new BacnetValue(BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED, (uint)newState);
            device.Unacknowledged[objectId] = newState;
            return EventNotifications(device, adr, objectId, oldState, newState, BacnetNotifyTypes.NOTIFY_ALARM);
        }

        private static List<Action> EventNotifications(Device device, BacnetAddress adr, BacnetObjectId objectId, BacnetEventStates fromState, BacnetEventStates toState, BacnetNotifyTypes notifyType)
        {
            var data = new BacnetEventNotificationData
            {
                processIdentifier = device.Id,
                eventObjectIdentifier = objectId,
                eventType = BacnetEventTypes.EVENT_OUT_OF_RANGE,
                fromState = fromState,
                toState = toState,
                notifyType = notifyType
            };
            return device.Clients.Select(client => (Action)(() => client.OnEventNotify?.Invoke(client, adr, data, false))).ToList();
        }
    }
}
