/*
 * Keeps the latest alarm JSON for each active alarm of one route, keyed by normalized object
 * address, and serializes them into one aggregate envelope. UpsertFromAlarmJson adds entries on
 * TO_OFFNORMAL or TO_FAULT and drops them on TO_NORMAL. RemoveByAck drops an entry only when the
 * acknowledged state equals the stored one, and TryHydrateFromRetained rebuilds the map from a
 * serialized envelope. All dictionary access goes through _lock, and SerializeEnvelope copies the
 * values under the lock before building JSON outside it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.OT;

/// <summary>
/// Registry of active BACnet fundamental alarms. KEY: object_address.
/// </summary>
public sealed class BacnetAlarmRegistry
{
    private readonly object _lock = new();
    /// <summary>
    /// Keys are normalized addresses compared case-insensitively; values are the alarm JSON exactly
    /// as received.
    /// </summary>
    private readonly Dictionary<string, string> _alarmsByAddress = new(StringComparer.OrdinalIgnoreCase);

    public string RouteName { get; }
    public uint DeviceId { get; }
    public string AlarmTopic { get; }

    /// <summary>Number of active alarms.</summary>
    public int Count
    {
        get
        {
            lock (_lock)
                return _alarmsByAddress.Count;
        }
    }

    public BacnetAlarmRegistry(string routeName, uint deviceId, string alarmTopic)
    {
        RouteName = routeName ?? throw new ArgumentNullException(nameof(routeName));
        DeviceId = deviceId;
        AlarmTopic = alarmTopic ?? throw new ArgumentNullException(nameof(alarmTopic));
    }

    /// <summary>Adds or removes an alarm from an MQTT alarm JSON payload.</summary>
    public bool UpsertFromAlarmJson(string alarmJson)
    {
        if (string.IsNullOrWhiteSpace(alarmJson))
            return false;

        JObject json;
        try { json = JObject.Parse(alarmJson); }
        catch (JsonException) { return false; }

        var address = BACnetAlarmHelper.NormalizeObjectAddress(json["address"]?.ToString());
        if (string.IsNullOrEmpty(address))
            return false;

        var transition = json["transition"]?.ToString()?.ToUpperInvariant();
        lock (_lock)
        {
            // TO_NORMAL returns whether an entry existed; any other or missing transition leaves
            // the map unchanged and returns false.
            if (transition == "TO_NORMAL")
                return _alarmsByAddress.Remove(address);

            if (transition == "TO_OFFNORMAL" || transition == "TO_FAULT")
            {
                // A repeat alarm for the same address replaces the stored JSON.
                _alarmsByAddress[address] = alarmJson;
                return true;
            }
        }

        return false;
    }

    /// <summary>Removes an alarm after BACnet acknowledge succeeds on the wire.</summary>
    public bool RemoveByAck(BacnetAckRequest ackRequest)
    {
        var address = BACnetAlarmHelper.NormalizeObjectAddress(ackRequest.Address);
        if (string.IsNullOrEmpty(address))
            return false;

        var ackState = BACnetAlarmHelper.NormalizeEventStateShort(ackRequest.EventStateName);
        lock (_lock)
        {
            if (!_alarmsByAddress.TryGetValue(address, out var existing))
                return false;

            try
            {
                var json = JObject.Parse(existing);
                // The stored state is read from event_state_to_ack, then to_state_short, so a
                // retained HIGH_LIMIT alarm is not cleared by an acknowledge of FAULT.
                var stateToAck = json["event_state_to_ack"]?.ToString() ?? json["to_state_short"]?.ToString();
                var retainedState = BACnetAlarmHelper.NormalizeEventStateShort(stateToAck);
                if (!string.Equals(retainedState, ackState, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            catch (JsonException)
            {
                return false;
            }

            return _alarmsByAddress.Remove(address);
        }
    }

    /// <summary>Hydrates from a retained aggregate envelope publication.</summary>
    public bool TryHydrateFromRetained(string payload)
    {
        // Clears first, so a blank or malformed payload leaves the registry empty. The method
        // returns true only if at least one alarm is re-added through the normal upsert path.
        lock (_lock)
            _alarmsByAddress.Clear();

        if (string.IsNullOrWhiteSpace(payload))
            return false;

        JObject root;
        try { root = JObject.Parse(payload); }
        catch (JsonException) { return false; }

        if (root["alarms"] is not JArray alarms)
            return false;

        bool any = false;
        foreach (var item in alarms)
        {
            if (item is JObject alarmJson)
                any |= UpsertFromAlarmJson(alarmJson.ToString(Formatting.None));
        }

        return any;
    }

    /// <summary>Serializes the aggregate <c>bacnet/out/alarms/active</c> envelope.</summary>
    public string SerializeEnvelope()
    {
        List<string> payloads;
        lock (_lock)
            payloads = _alarmsByAddress.Values.ToList();

        return JsonConvert.SerializeObject(new
        {
            route_name = RouteName,
            device_id = DeviceId,
            alarm_topic = AlarmTopic,
            aggregate_topic = $"{AlarmTopic}/active",
            timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
            count = payloads.Count,
            alarms = payloads.Select(JToken.Parse).ToList()
        });
    }
}
