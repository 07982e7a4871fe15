using System.Buffers.Binary;
using System.IO.BACnet;
using System.Text;
using TalroTix.Station;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// BACnet adapter over System.IO.BACnet (BACnet/IP or MS/TP): read and write property (writes
    /// at WritePriority), COV subscriptions, event notifications and alarm acknowledgement.
    /// Addresses are "TYPE:instance" (ANALOG_INPUT:3, OBJECT_ANALOG_INPUT:3 or AI:3); the address
    /// type names the property (PRESENT_VALUE when empty). Values travel as big-endian bytes: REAL
    /// as a 4-byte float, DOUBLE as 8 bytes, unsigned, signed and enumerated as 4-byte integers,
    /// BOOLEAN as one byte, strings as UTF-8.
    /// Connecting finds the device by Who-Is (sent to IP:PORT, or on the MS/TP port) unless
    /// DIRECT_IP is set, and subscribes the COV tags again.
    /// </summary>
    public class BACnetAdapter : IOTAdapter
    {
        private readonly BACnetConfig _config;
        private readonly string _routeName;
        private readonly object _subscriptionLock = new();
        private BacnetClient? _client;
        private BacnetAddress? _device;
        private Timer? _renewTimer;
        private List<OTTag> _covTags = new();
        private readonly Dictionary<uint, OTTag> _subscriptions = new();
        private Action<OTTag, byte[]>? _onCovData;
        private Action<BacnetEventNotificationData, bool>? _onAlarmEvent;

        private static readonly Dictionary<string, BacnetObjectTypes> ShortTypeNames = new(StringComparer.OrdinalIgnoreCase)
        {
            ["AI"] = BacnetObjectTypes.OBJECT_ANALOG_INPUT,
            ["AO"] = BacnetObjectTypes.OBJECT_ANALOG_OUTPUT,
            ["AV"] = BacnetObjectTypes.OBJECT_ANALOG_VALUE,
            ["BI"] = BacnetObjectTypes.OBJECT_BINARY_INPUT,
            ["BO"] = BacnetObjectTypes.OBJECT_BINARY_OUTPUT,
            ["BV"] = BacnetObjectTypes.OBJECT_BINARY_VALUE,
            ["MSI"] = BacnetObjectTypes.OBJECT_MULTI_STATE_INPUT,
            ["MSO"] = BacnetObjectTypes.OBJECT_MULTI_STATE_OUTPUT,
            ["MSV"] = BacnetObjectTypes.OBJECT_MULTI_STATE_VALUE,
            ["DEV"] = BacnetObjectTypes.OBJECT_DEVICE
        };

        public BACnetAdapter(BACnetConfig config, string routeName = "")
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _routeName = routeName;
        }

        public string ProtocolName => "BACnet";
        public bool IsConnected => _client != null && _device != null;

        private string GetLogName() => string.IsNullOrEmpty(_routeName) ? "BACnetAdapter" : $"BACnetAdapter ({_routeName})";

        public async Task<bool> ConnectAsync()
        {
            try
            {
                await DisconnectAsync();
                IBacnetTransport transport = _config.Transport == BACnetTransport.MSTP
                    ? new BacnetMstpProtocolTransport(_config.ComPort, _config.BaudRate, _config.MstpNodeId)
                    : new BacnetIpUdpProtocolTransport(_config.LocalPort);
                var client = new BacnetClient(transport, _config.Timeout * 1000, _config.Retries);
                client.OnCOVNotification += HandleCovNotification;
                client.OnEventNotify += HandleEventNotification;
                client.Start();

                var target = _config.Transport == BACnetTransport.IP
                    ? new BacnetAddress(BacnetAddressTypes.IP, $"{await BACnetEndpointResolver.ResolveIPv4Async(_config.IP)}:{_config.Port}")
                    : null;
                if (target == null || !_config.DirectIp)
                {
                    var found = new TaskCompletionSource<BacnetAddress>(TaskCreationOptions.RunContinuationsAsynchronously);
                    client.OnIam += (sender, adr, deviceId) => { if (deviceId == _config.DeviceId) found.TrySetResult(adr); };
                    client.WhoIs((int)_config.DeviceId, (int)_config.DeviceId, target);
                    if (await Task.WhenAny(found.Task, Task.Delay(TimeSpan.FromSeconds(_config.DiscoveryTimeout))) != found.Task)
                    {
                        client.Dispose();
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ConnectAsync",
                            $"BACnet device {_config.DeviceId} did not answer Who-Is within {_config.DiscoveryTimeout} s");
                        return false;
                    }
                    target = found.Task.Result;
                }

                _client = client;
                _device = target;
                SubscribeCovTags();
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync",
                    $"Connected to BACnet device {_config.DeviceId} at {_device} via {_config.Transport}");
                return true;
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ConnectAsync",
                    $"Failed to connect to BACnet device {_config.DeviceId}: {ex.Message}");
                return false;
            }
        }

        public Task DisconnectAsync()
        {
            _renewTimer?.Dispose();
            _renewTimer = null;
            _client?.Dispose();
            _client = null;
            _device = null;
            return Task.CompletedTask;
        }

        public Task<byte[]> ReadAsync(string address, int length, string addressType)
        {
            var (client, device) = GetConnection();
            var objectId = ParseObjectId(address);
            var property = ParseProperty(addressType);
            if (!client.ReadPropertyRequest(device, objectId, property, out var values) || values.Count == 0)
                throw new InvalidOperationException($"BACnet device {_config.DeviceId} refused to read {FormatObjectType(objectId.Type)}:{objectId.Instance} {property}");
            return Task.FromResult(EncodeValue(values[0]));
        }

        public Task WriteAsync(string address, byte[] data, string addressType)
        {
            var (client, device) = GetConnection();
            var objectId = ParseObjectId(address);
            var property = ParseProperty(addressType);
            var tag = client.ReadPropertyRequest(device, objectId, property, out var current) && current.Count > 0
                ? current[0].Tag
                : DefaultTag(objectId.Type);
            client.WritePriority = _config.WritePriority;
            if (!client.WritePropertyRequest(device, objectId, property, new[] { DecodeValue(tag, data) }))
                throw new InvalidOperationException($"BACnet device {_config.DeviceId} refused to write {FormatObjectType(objectId.Type)}:{objectId.Instance} {property}");
            return Task.CompletedTask;
        }

        /// <summary>
        /// Keeps the COV tags and the callbacks for their values and for event notifications (null:
        /// alarms off); the tags are subscribed now if connected, else on connecting.
        /// </summary>
        public void ConfigureSubscriptions(List<OTTag> covTags, Action<OTTag, byte[]> onCovData, Action<BacnetEventNotificationData, bool>? onAlarmEvent)
        {
            _covTags = covTags;
            _onCovData = onCovData;
            _onAlarmEvent = onAlarmEvent;
            if (IsConnected) SubscribeCovTags();
        }

        /// <summary>Acknowledges the event state of the object; throws if the device refuses.</summary>
        public Task AcknowledgeAlarmAsync(string address, BacnetEventStates eventState, string ackText)
        {
            var (client, device) = GetConnection();
            var objectId = ParseObjectId(address);
            var now = new BacnetGenericTime(DateTime.Now, BacnetTimestampTags.TIME_STAMP_TIME);
            if (!client.AlarmAcknowledgement(device, objectId, eventState, ackText, now, now))
                throw new InvalidOperationException($"BACnet device {_config.DeviceId} refused to acknowledge {FormatObjectType(eventState)} of {FormatObjectType(objectId.Type)}:{objectId.Instance}");
            return Task.CompletedTask;
        }

        /// <summary>OBJECT_ANALOG_INPUT → ANALOG_INPUT.</summary>
        public static string FormatObjectType(BacnetObjectTypes objectType) => FormatObjectType((Enum)objectType);

        private static string FormatObjectType(Enum value)
        {
            var name = value.ToString();
            return name.StartsWith("OBJECT_") ? name[7..] : name.StartsWith("EVENT_STATE_") ? name[12..] : name;
        }

        /// <summary>HIGH_LIMIT, EVENT_STATE_HIGH_LIMIT, OFF_NORMAL, high-limit... → BacnetEventStates.</summary>
        public static BacnetEventStates ParseEventState(string eventState)
        {
            var name = (eventState ?? "").Trim().ToUpperInvariant().Replace('-', '_').Replace(' ', '_');
            if (name.StartsWith("EVENT_STATE_")) name = name[12..];
            if (name == "OFF_NORMAL") name = "OFFNORMAL";
            return Enum.TryParse<BacnetEventStates>("EVENT_STATE_" + name, out var state) && Enum.IsDefined(state)
                ? state
                : throw new ArgumentException($"Unknown BACnet event state '{eventState}'", nameof(eventState));
        }

        /// <summary>Parses "TYPE:instance"; throws ArgumentException on an unparsable address.</summary>
        public static BacnetObjectId ParseObjectId(string address)
        {
            var parts = (address ?? "").Trim().Split(':');
            if (parts.Length != 2 || !uint.TryParse(parts[1].Trim(), out var instance))
                throw new ArgumentException($"Invalid BACnet address '{address}': expected TYPE:instance", nameof(address));

            var typeName = parts[0].Trim().ToUpperInvariant().Replace('-', '_').Replace(' ', '_');
            if (ShortTypeNames.TryGetValue(typeName, out var shortType))
                return new BacnetObjectId(shortType, instance);
            if (!typeName.StartsWith("OBJECT_")) typeName = "OBJECT_" + typeName;
            return Enum.TryParse<BacnetObjectTypes>(typeName, out var type) && Enum.IsDefined(type)
                ? new BacnetObjectId(type, instance)
                : throw new ArgumentException($"Invalid BACnet address '{address}': unknown object type '{parts[0]}'", nameof(address));
        }

        private static BacnetPropertyIds ParseProperty(string addressType)
        {
            var name = string.IsNullOrWhiteSpace(addressType) ? "PRESENT_VALUE" : addressType.Trim().ToUpperInvariant();
            if (!name.StartsWith("PROP_")) name = "PROP_" + name;
            return Enum.TryParse<BacnetPropertyIds>(name, out var property) && Enum.IsDefined(property)
                ? property
                : throw new ArgumentException($"Unknown BACnet property '{addressType}'");
        }

        private (BacnetClient Client, BacnetAddress Device) GetConnection()
        {
            var client = _client;
            var device = _device;
            return client != null && device != null
                ? (client, device)
                : throw new InvalidOperationException($"BACnet device {_config.DeviceId} is not connected");
        }

        private static BacnetApplicationTags DefaultTag(BacnetObjectTypes type) => type switch
        {
            BacnetObjectTypes.OBJECT_ANALOG_INPUT or BacnetObjectTypes.OBJECT_ANALOG_OUTPUT or BacnetObjectTypes.OBJECT_ANALOG_VALUE => BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL,
            BacnetObjectTypes.OBJECT_BINARY_INPUT or BacnetObjectTypes.OBJECT_BINARY_OUTPUT or BacnetObjectTypes.OBJECT_BINARY_VALUE => BacnetApplicationTags.BACNET_APPLICATION_TAG_ENUMERATED,
            _ => BacnetApplicationTags.BACNET_APPLICATION_TAG_UNSIGNED_INT
        };

        private static byte[] EncodeValue(BacnetValue value)
        {
            var bytes = value.Tag switch
            {
                BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL => BitConverter.GetBytes(Convert.ToSingle(value.Value)),
                BacnetApplicationTags.BACNET_APPLICATION_TAG_DOUBLE => BitConverter.GetBytes(Convert.ToDouble(value.Value)),
                BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN => new[] { (byte)(Convert.ToBoolean(value.Value) ? 1 : 0) },
                BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT => BitConverter.GetBytes(Convert.ToInt32(value.Value)),
                BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING => Encoding.UTF8.GetBytes(value.Value?.ToString() ?? ""),
                BacnetApplicationTags.BACNET_APPLICATION_TAG_NULL => Array.Empty<byte>(),
                _ => BitConverter.GetBytes(Convert.ToUInt32(value.Value))
            };
            if (BitConverter.IsLittleEndian && value.Tag != BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING)
                Array.Reverse(bytes);
            return bytes;
        }

        /// <summary>
        /// Big-endian bytes to a value with the property's tag: 4 bytes are a float for REAL (and a
        /// float written whole to an integer property, as JSON writes send numbers), 8 bytes a
        /// double, 1 and 2 bytes an integer.
        /// </summary>
        private static BacnetValue DecodeValue(BacnetApplicationTags tag, byte[] data)
        {
            if (tag == BacnetApplicationTags.BACNET_APPLICATION_TAG_CHARACTER_STRING)
                return new BacnetValue(tag, Encoding.UTF8.GetString(data).TrimEnd('\0'));

            double number = data.Length switch
            {
                1 => data[0],
                2 => BinaryPrimitives.ReadInt16BigEndian(data),
                4 when tag == BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL => BinaryPrimitives.ReadSingleBigEndian(data),
                4 when BinaryPrimitives.ReadUInt32BigEndian(data) > 0xFFFFFF && BinaryPrimitives.ReadSingleBigEndian(data) % 1 == 0 => BinaryPrimitives.ReadSingleBigEndian(data),
                4 => BinaryPrimitives.ReadInt32BigEndian(data),
                8 => BinaryPrimitives.ReadDoubleBigEndian(data),
                _ => throw new ArgumentException($"Cannot write {data.Length} bytes as a BACnet {tag}")
            };
            return tag switch
            {
                BacnetApplicationTags.BACNET_APPLICATION_TAG_REAL => new BacnetValue(tag, (float)number),
                BacnetApplicationTags.BACNET_APPLICATION_TAG_DOUBLE => new BacnetValue(tag, number),
                BacnetApplicationTags.BACNET_APPLICATION_TAG_BOOLEAN => new BacnetValue(tag, number != 0),
                BacnetApplicationTags.BACNET_APPLICATION_TAG_SIGNED_INT => new BacnetValue(tag, (int)number),
                _ => new BacnetValue(tag, (uint)number)
            };
        }

        /// <summary>Subscribes every COV tag (confirmed or not, for CovLifetime seconds) and renews the subscriptions at half their lifetime.</summary>
        private void SubscribeCovTags()
        {
            var (client, device) = GetConnection();
            lock (_subscriptionLock)
            {
                _subscriptions.Clear();
                uint processId = 0;
                foreach (var tag in _covTags)
                {
                    processId++;
                    _subscriptions[processId] = tag;
                    var confirmed = tag.CovConfirmed ?? _config.CovConfirmed;
                    var lifetime = tag.CovLifetime ?? _config.CovLifetime;
                    if (!client.SubscribeCOVRequest(device, ParseObjectId(tag.Address), processId, false, confirmed, lifetime))
                        _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "SubscribeCovTags",
                            $"BACnet device {_config.DeviceId} refused the COV subscription of tag '{tag.Name}' ({tag.Address})");
                }
            }

            var renewSeconds = _covTags.Select(t => t.CovLifetime ?? _config.CovLifetime).Where(l => l > 0).DefaultIfEmpty(0u).Min() / 2;
            _renewTimer?.Dispose();
            _renewTimer = renewSeconds > 0 && _covTags.Count > 0
                ? new Timer(_ =>
                {
                    try
                    {
                        if (IsConnected) SubscribeCovTags();
                    }
                    catch (Exception ex)
                    {
                        _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "SubscribeCovTags",
                            $"Renewing the COV subscriptions failed: {ex.Message}");
                    }
                }, null, TimeSpan.FromSeconds(renewSeconds), Timeout.InfiniteTimeSpan)
                : null;
        }

        private void HandleCovNotification(BacnetClient sender, BacnetAddress adr, uint subscriberProcessIdentifier, BacnetObjectId monitoredObjectIdentifier, bool needConfirm, IList<BacnetPropertyValue> values)
        {
            OTTag? tag;
            lock (_subscriptionLock)
                _subscriptions.TryGetValue(subscriberProcessIdentifier, out tag);
            var property = ParseProperty(tag?.AddressType ?? "");
            var changed = values.FirstOrDefault(v => v.property == property);
            if (tag != null && changed.value?.Count > 0)
                _onCovData?.Invoke(tag, EncodeValue(changed.value[0]));
        }

        private void HandleEventNotification(BacnetClient sender, BacnetAddress adr, BacnetEventNotificationData eventData, bool needConfirm) =>
            _onAlarmEvent?.Invoke(eventData, needConfirm);
    }
}
