/*
 * Converts BACnet object addresses to a canonical TYPE:INSTANCE form, matches route tags against
 * them, maps event states to short names, fundamental states and transitions, and turns MQTT
 * acknowledge payloads into a BacnetAckRequest. TryParseAckPayload chooses by the payload's shape
 * between a colon command, an explicit ACK JSON and alarm-shaped JSON. Each path normalizes the
 * state name with NormalizeEventStateShort and rejects post-acknowledgement composite states
 * through TryValidateAckEventState before it builds the request. Address matching relies on
 * NormalizeObjectAddress, so different spellings of the same object compare equal.
 */
using System.IO.BACnet;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.OT;

/// <summary>
/// Address + tag helpers for self-contained bidirectional BACnet alarms.
/// </summary>
public static class BACnetAlarmHelper
{
    /// <summary>Normalizes ANSI abbreviated or type:instance addresses to type:instance.</summary>
    public static string NormalizeObjectAddress(string address)
    {
        // Blank input yields the empty string, which ObjectAddressesMatch treats as never
        // matching.
        if (string.IsNullOrWhiteSpace(address))
            return "";
        try
        {
            // When BACnetAdapter.ParseObjectId accepts the address, it is rendered again through
            // FormatAddressShort, so different spellings of one object collapse to a single string
            // such as AI:3.
            var objId = BACnetAdapter.ParseObjectId(address.Trim());
            return FormatAddressShort(objId.Type, objId.Instance);
        }
        catch (ArgumentException)
        {
            // Addresses that the adapter rejects with ArgumentException are kept as trimmed
            // upper-case text, so they still equal the same spelling in another case.
            return address.Trim().ToUpperInvariant();
        }
    }

    public static bool ObjectAddressesMatch(string left, string right)
    {
        var a = NormalizeObjectAddress(left);
        var b = NormalizeObjectAddress(right);
        // Two blank addresses both normalize to empty and are reported as not matching, so a tag
        // with no address never matches a blank alarm address.
        return !string.IsNullOrEmpty(a) && a.Equals(b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Mapped route tags sharing a BACnet object address.</summary>
    public static IReadOnlyList<BacnetAlarmTagRef> ResolveTagsForAddress(
        string alarmAddress,
        IEnumerable<OTTag> routeTags)
    {
        if (string.IsNullOrWhiteSpace(alarmAddress) || routeTags == null)
            return Array.Empty<BacnetAlarmTagRef>();

        // Each tag whose address matches yields one reference, and a null SourceTopic or
        // AlarmTopic becomes an empty string. The query is materialized so callers get a fixed
        // list.
        return routeTags
            .Where(tag => ObjectAddressesMatch(alarmAddress, tag.Address))
            .Select(tag => new BacnetAlarmTagRef
            {
                Name = tag.Name,
                Topic = tag.SourceTopic ?? "",
                AlarmTopic = tag.AlarmTopic ?? ""
            })
            .ToList();
    }

    /// <summary>Mapped tags with <c>EnableAlarm</c> sharing a BACnet object address.</summary>
    public static IReadOnlyList<BacnetAlarmTagRef> ResolveAlarmTagsForAddress(
        string alarmAddress,
        IEnumerable<OTTag> routeTags)
    {
        if (string.IsNullOrWhiteSpace(alarmAddress) || routeTags == null)
            return Array.Empty<BacnetAlarmTagRef>();

        // Same as ResolveTagsForAddress, except that only tags with EnableAlarm set are kept.
        return routeTags
            .Where(tag => tag.EnableAlarm && ObjectAddressesMatch(alarmAddress, tag.Address))
            .Select(tag => new BacnetAlarmTagRef
            {
                Name = tag.Name,
                Topic = tag.SourceTopic ?? "",
                AlarmTopic = tag.AlarmTopic ?? ""
            })
            .ToList();
    }

    public static string FormatAddressShort(BacnetObjectTypes objectType, uint instance)
    {
        // Common object types get short codes, and any other type falls back to
        // BACnetAdapter.FormatObjectType. For example, OBJECT_BINARY_VALUE with instance 12
        // becomes BV:12.
        var typeCode = objectType switch
        {
            BacnetObjectTypes.OBJECT_ANALOG_INPUT => "AI",
            BacnetObjectTypes.OBJECT_ANALOG_OUTPUT => "AO",
            BacnetObjectTypes.OBJECT_ANALOG_VALUE => "AV",
            BacnetObjectTypes.OBJECT_BINARY_INPUT => "BI",
            BacnetObjectTypes.OBJECT_BINARY_OUTPUT => "BO",
            BacnetObjectTypes.OBJECT_BINARY_VALUE => "BV",
            BacnetObjectTypes.OBJECT_MULTI_STATE_INPUT => "MSI",
            BacnetObjectTypes.OBJECT_MULTI_STATE_OUTPUT => "MSO",
            BacnetObjectTypes.OBJECT_MULTI_STATE_VALUE => "MSV",
            BacnetObjectTypes.OBJECT_DEVICE => "DEV",
            _ => BACnetAdapter.FormatObjectType(objectType)
        };
        return $"{typeCode}:{instance}";
    }

    /// <summary>
    /// Composite states that describe an alarm after acknowledgement or a return to normal.
    /// TryValidateAckEventState rejects these case-insensitively, because an acknowledge must name
    /// the specific state being acknowledged.
    /// </summary>
    private static readonly HashSet<string> InvalidAckStateNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "OFFNORMAL_ACKNOWLEDGED",
        "OFF_NORMAL_ACKNOWLEDGED",
        "FAULT_ACKNOWLEDGED",
        "RETURN_TO_NORMAL",
        "RETURN TO NORMAL"
    };

    /// <summary>Normalizes ack-capable <c>EVENT_STATE_*</c> names (HIGH_LIMIT, FAULT, …).</summary>
    public static string NormalizeEventStateShort(string stateName)
    {
        // A missing state is treated as NORMAL.
        if (string.IsNullOrWhiteSpace(stateName))
            return "NORMAL";
        var state = stateName.Trim();
        // Strips the 12-character EVENT_STATE_ prefix, then maps hyphens to underscores and
        // upper-cases the rest, so event_state_high-limit becomes HIGH_LIMIT.
        if (state.StartsWith("EVENT_STATE_", StringComparison.OrdinalIgnoreCase))
            state = state[12..];
        return state.Replace('-', '_').ToUpperInvariant();
    }

    public static string DeriveFundamentalState(BacnetEventStates state)
    {
        // Only NORMAL and FAULT keep their identity; every other event state, such as HIGH_LIMIT,
        // is folded into OFFNORMAL.
        return state switch
        {
            BacnetEventStates.EVENT_STATE_NORMAL => "NORMAL",
            BacnetEventStates.EVENT_STATE_FAULT => "FAULT",
            _ => "OFFNORMAL"
        };
    }

    public static string DeriveFundamentalState(string stateShort)
    {
        // Normalizes first, so EVENT_STATE_FAULT, fault and FAULT all give FAULT, and blank input
        // gives NORMAL.
        var normalized = NormalizeEventStateShort(stateShort);
        return normalized switch
        {
            "NORMAL" => "NORMAL",
            "FAULT" => "FAULT",
            _ => "OFFNORMAL"
        };
    }

    /// <summary>Derives an ack-capable fundamental transition for MQTT clients.</summary>
    public static string DeriveTransition(string fromStateShort, string toStateShort)
    {
        // NORMAL gives TO_NORMAL, FAULT gives TO_FAULT and anything else gives TO_OFFNORMAL; a
        // blank target normalizes to NORMAL and so yields TO_NORMAL.
        var to = NormalizeEventStateShort(toStateShort);
        if (to == "NORMAL")
            return "TO_NORMAL";
        return to == "FAULT" ? "TO_FAULT" : "TO_OFFNORMAL";
    }

    public static string DeriveEventStateToAck(BacnetEventStates toState)
    {
        // Uses the enum member name, so EVENT_STATE_HIGH_LIMIT becomes HIGH_LIMIT.
        return NormalizeEventStateShort(toState.ToString());
    }

    public static string DeriveEventStateToAck(string toStateShort)
    {
        return NormalizeEventStateShort(toStateShort);
    }

    public static string FormatBacnetTimestamp(BacnetGenericTime timestamp)
    {
        // A default Time counts as absent and is replaced by the current UTC time; either way the
        // result is an ISO 8601 UTC string with milliseconds.
        if (timestamp.Time != default)
            return timestamp.Time.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
    }

    public static BacnetGenericTime? ParseBacnetTimestamp(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        // Text without an offset is read as UTC and wrapped as a time-type BACnet timestamp.
        // Unparseable text gives null instead of an error, so a bad bacnet_timestamp leaves the
        // acknowledge without an event timestamp.
        if (DateTime.TryParse(value, null, System.Globalization.DateTimeStyles.AdjustToUniversal
            | System.Globalization.DateTimeStyles.AssumeUniversal, out var dt))
            return new BacnetGenericTime(dt.ToUniversalTime(), BacnetTimestampTags.TIME_STAMP_TIME, 0);
        return null;
    }

    public static bool TryValidateAckEventState(string? eventStateName, out string? error)
    {
        // Only names in InvalidAckStateNames fail; any other name passes here.
        if (InvalidAckStateNames.Contains(eventStateName!))
        {
            error = $"Invalid event_state '{eventStateName}' for AcknowledgeAlarm — " +
                    "use the specific BACnet state (e.g. HIGH_LIMIT, FAULT, NORMAL), not a post-acknowledgement composite state.";
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>
    /// Accepts full alarm JSON (from bacnet/out/alarms), minimal compat JSON, or explicit
    /// <c>{{ "operation": "ACK", ... }}</c> JSON. Rejects invalid post-acknowledgement states.
    /// </summary>
    public static bool TryParseAckPayload(string payload, out BacnetAckRequest request, out string? error)
    {
        request = default;
        error = null;
        // Empty payloads are rejected at once, with an error naming the accepted forms.
        if (string.IsNullOrWhiteSpace(payload))
        {
            error = "ACK payload is empty — publish alarm JSON with ack_text or an explicit ACK command";
            return false;
        }

        var trimmed = payload.Trim();
        // A payload that contains a colon but is not a JSON object is handled as the
        // ACK:TYPE:INSTANCE:STATE[:TEXT] command form.
        if (trimmed.Contains(':') && !trimmed.StartsWith("{"))
            return TryParseColonAck(trimmed, out request, out error);

        // Anything else that is not an object, such as a bare word, is rejected before JSON
        // parsing.
        if (!trimmed.StartsWith("{"))
        {
            error = "ACK payload must be alarm JSON or an ACK:OBJECT:INSTANCE:STATE[:TEXT] command";
            return false;
        }

        JObject json;
        // Malformed JSON is reported through error instead of being thrown.
        try { json = JObject.Parse(trimmed); }
        catch (Newtonsoft.Json.JsonException ex)
        {
            error = $"Invalid ACK JSON: {ex.Message}";
            return false;
        }

        // An operation of ACK, in any case, selects the explicit form; any other operation, or
        // none, is read as published alarm JSON.
        var operation = json["operation"]?.ToString()?.ToUpperInvariant();
        if (operation == "ACK")
            return TryParseExplicitAckJson(json, out request, out error);

        // Alarm JSON shared with the publisher: transition + event_state_to_ack + ack_text
        return TryParseAlarmShapedAckJson(json, out request, out error);
    }

    private static bool TryParseColonAck(string command, out BacnetAckRequest request, out string? error)
    {
        request = default;
        error = null;
        // The command needs at least ACK, type, instance and state. ACK:ai:3:high-limit:operator:
        // ok gives address AI:3, state HIGH_LIMIT and text 'operator: ok', because every part
        // after the fourth is joined back with colons.
        var parts = command.Split(':');
        if (parts.Length < 4 || !parts[0].Equals("ACK", StringComparison.OrdinalIgnoreCase))
        {
            error = $"Invalid ACK command format: {command}";
            return false;
        }

        // The state is normalized before validation, so spellings with EVENT_STATE_ or hyphens are
        // checked in their canonical form.
        var stateName = NormalizeEventStateShort(parts[3]);
        if (!TryValidateAckEventState(stateName, out error))
            return false;

        request = new BacnetAckRequest
        {
            Address = $"{parts[1].ToUpperInvariant()}:{parts[2]}",
            EventState = BACnetAdapter.ParseEventState(stateName),
            EventStateName = stateName,
            AckText = parts.Length >= 5 ? string.Join(":", parts.Skip(4)) : "",
            EventTimestamp = null
        };
        return true;
    }

    private static bool TryParseExplicitAckJson(JObject json, out BacnetAckRequest request, out string? error)
    {
        request = default;
        error = null;
        if (!TryResolveAddress(json, out var address, out error))
            return false;

        // Takes event_state first, then event_state_to_ack, then to_state_short.
        var stateName = NormalizeEventStateShort(
            json["event_state"]?.ToString()
            ?? json["event_state_to_ack"]?.ToString()
            ?? json["to_state_short"]?.ToString());
        // to_state is consulted only when none of the three direct fields has text, and
        // DeriveEventStateToAck normalizes it the same way.
        if (string.IsNullOrEmpty(json["event_state"]?.ToString())
            && string.IsNullOrEmpty(json["event_state_to_ack"]?.ToString())
            && string.IsNullOrEmpty(json["to_state_short"]?.ToString())
            && !string.IsNullOrEmpty(json["to_state"]?.ToString()))
        {
            stateName = DeriveEventStateToAck(json["to_state"]?.ToString());
        }

        if (string.IsNullOrEmpty(stateName))
        {
            error = "ACK JSON requires event_state, event_state_to_ack, or to_state";
            return false;
        }
        if (!TryValidateAckEventState(stateName, out error))
            return false;

        // An explicit ACK without ack_text sends empty text; a parseable bacnet_timestamp is
        // carried as the event timestamp.
        request = new BacnetAckRequest
        {
            Address = address,
            EventState = BACnetAdapter.ParseEventState(stateName),
            EventStateName = stateName,
            AckText = json["ack_text"]?.ToString() ?? "",
            EventTimestamp = ParseBacnetTimestamp(json["bacnet_timestamp"]?.ToString())
        };
        return true;
    }

    private static bool TryParseAlarmShapedAckJson(JObject json, out BacnetAckRequest request, out string? error)
    {
        request = default;
        error = null;
        if (!TryResolveAddress(json, out var address, out error))
            return false;

        // Alarm-shaped JSON ignores event_state and takes event_state_to_ack, then to_state_short,
        // then to_state.
        var stateName = NormalizeEventStateShort(
            json["event_state_to_ack"]?.ToString()
            ?? json["to_state_short"]?.ToString());
        if (string.IsNullOrEmpty(json["event_state_to_ack"]?.ToString())
            && string.IsNullOrEmpty(json["to_state_short"]?.ToString())
            && !string.IsNullOrEmpty(json["to_state"]?.ToString()))
            stateName = DeriveEventStateToAck(json["to_state"]?.ToString());

        if (string.IsNullOrEmpty(stateName))
        {
            error = "Alarm JSON is missing to_state / event_state_to_ack — cannot derive ACK event_state";
            return false;
        }
        if (!TryValidateAckEventState(stateName, out error))
            return false;

        // A missing ack_text defaults to "ack" here, unlike the empty text of the explicit form.
        request = new BacnetAckRequest
        {
            Address = address,
            EventState = BACnetAdapter.ParseEventState(stateName),
            EventStateName = stateName,
            AckText = json["ack_text"]?.ToString() ?? "ack",
            EventTimestamp = ParseBacnetTimestamp(json["bacnet_timestamp"]?.ToString())
        };
        return true;
    }

    private static bool TryResolveAddress(JObject json, out string address, out string? error)
    {
        error = null;
        address = "";
        // A non-blank address field wins and is passed on trimmed but not normalized; otherwise
        // object_type and instance are joined as type:instance.
        var addr = json["address"]?.ToString();
        if (!string.IsNullOrWhiteSpace(addr))
        {
            address = addr.Trim();
            return true;
        }

        var objectType = json["object_type"]?.ToString();
        var instance = json["instance"]?.ToString();
        if (!string.IsNullOrWhiteSpace(objectType) && !string.IsNullOrWhiteSpace(instance))
        {
            address = $"{objectType}:{instance}";
            return true;
        }

        error = "ACK payload requires address or object_type + instance";
        return false;
    }
}
