/*
 * Runs one BACnet device route: it reads and writes device properties through a BACnetAdapter and
 * publishes the results as tag values or JSON messages. Tags flagged EnableCov are handed to the
 * adapter for change-of-value subscriptions and get their values through HandleCovTagData. All
 * other tags go to the base class's polling through ReadAndPublishTags. Query text in JSON or
 * colon-separated form is sent to ExecuteBACnetOperationAsync, which always returns a JSON
 * response. Routine mappings repeat such a query in a Task loop or on a Timer. GetBACnetConfig
 * builds the BACnetConfig from route settings, ConfigureSubscriptions must run after tags are
 * loaded, and StopAsync disposes the polling timers before it disconnects the adapter and stops
 * the base.
 */
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using System.IO.BACnet;
using System.Text;
using System.Text.Json;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// A BACnet route built on OTRouteBase's tag polling. It adds COV and alarm callbacks, BACnet
    /// byte-order parsing and a command executor.
    /// </summary>
    public class BACnetClient : OTRouteBase
    {
        /// <summary>
        /// Holds the settings that the alarm handling reads at runtime: DeviceId, AlarmsEnabled and
        /// AlarmTopic.
        /// </summary>
        private readonly BACnetConfig _config;
        /// <summary>
        /// The same adapter instance the base class stores in _adapter, kept under its concrete
        /// type so the BACnet-specific calls can be made.
        /// </summary>
        private readonly BACnetAdapter _bacnetAdapter;
        /// <summary>
        /// Timers for Routine mappings whose interval is above 100 ms, keyed by mapping name.
        /// StopAsync disposes and clears them; the faster mappings are kept in _fastPollingTasks
        /// instead.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, Timer> _continuousPollingTimers = new();

        /// <summary>
        /// The adapter is created inside the base constructor call, so the cast at the end of this
        /// constructor always finds a BACnetAdapter in _adapter.
        /// </summary>
        public BACnetClient(BACnetConfig config, string name)
            : base(new BACnetAdapter(config, name), name)
        {
            // The base call runs first, so a null config has already been passed to the
            // BACnetAdapter constructor before this check can throw.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _bacnetAdapter = (BACnetAdapter)_adapter;

            // COV tags arrive on the BACnet transport thread asynchronously,
            // independent from the 10ms tick — batching would hold them to the
            // next tick with no benefit (route only publishes on value change).
            _disableBatching = true;

            // The returned task is not awaited, because a constructor cannot await.
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "BACnetClient", "Constructor",
                $"BACnetClient '{name}' created for device {config.DeviceId} via {config.Transport}");
        }

        /// <summary>
        /// Configure COV and alarm subscriptions after tags have been loaded.
        /// </summary>
        public void ConfigureSubscriptions(IEnumerable<OTTag> allTags)
        {
            // The same EnableCov flag removes these tags from polling in ReadAndPublishTags, so
            // each tag is served either by subscription or by polling, never both.
            var covTags = allTags.Where(t => t.EnableCov).ToList();

            // The alarm callback is passed as null when alarms are disabled in the config, so the
            // adapter gets no alarm handler.
            _bacnetAdapter.ConfigureSubscriptions(
                covTags,
                HandleCovTagData,
                _config.AlarmsEnabled ? HandleAlarmEvent : null);
        }

        /// <summary>
        /// Called by the adapter for each COV notification, with the tag and its raw big-endian
        /// value bytes.
        /// </summary>
        private void HandleCovTagData(OTTag tag, byte[] data)
        {
            try
            {
                // Text and boolean values skip ApplyScaling, and only numeric types are scaled.
                // For example, a FLOAT tag with bytes 42 48 00 00 parses to 50.0 and then goes
                // through the tag's scaling.
                var parsed = ParseTagValue(data, tag);
                var value = tag.DataType == OTDataType.STRING
                         || tag.DataType == OTDataType.CHAR
                         || tag.DataType == OTDataType.BOOL
                         ? parsed
                         : ApplyScaling(parsed, tag);

                // Quality is set to GOOD on every successful parse, even when the value is not
                // published.
                tag.Quality = OTQuality.GOOD;

                // LastValue and LastPublished are updated only inside this branch. ShouldPublish
                // therefore compares against the last value actually published, not the last one
                // received.
                if (ShouldPublish(tag, value))
                {
                    tag.LastValue = value;
                    tag.LastPublished = DateTime.UtcNow;
                    PublishTag(tag, value);
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so a bad value never escapes into the
                // adapter's callback thread.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "BACnetClient", "HandleCovTagData",
                    $"Error publishing COV for tag '{tag.Name}': {ex.Message}");
            }
        }

        private void HandleAlarmEvent(BacnetEventNotificationData eventData, bool confirmed)
        {
            try
            {
                var alarmJson = BuildAlarmJson(eventData, confirmed);
                // With no AlarmTopic configured, a route named "ahu1" publishes alarms to
                // "bacnet/ahu1/alarms".
                var topic = string.IsNullOrEmpty(_config.AlarmTopic)
                    ? $"bacnet/{Name}/alarms"
                    : _config.AlarmTopic;

                PublishToTopic(topic, alarmJson);
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "BACnetClient", "HandleAlarmEvent",
                    $"Error publishing alarm event: {ex.Message}");
            }
        }

        /// <summary>
        /// Serializes an event notification into one flat JSON object. Only change-of-value and
        /// floating-limit events carry a value; every other event type gets a null value.
        /// </summary>
        private string BuildAlarmJson(BacnetEventNotificationData eventData, bool confirmed)
        {
            object? fromValue = null;
            // Extract value from the appropriate union member per BACnet event type
            if (eventData.eventType == BacnetEventTypes.EVENT_CHANGE_OF_VALUE)
                fromValue = eventData.changeOfValue_changeValue;
            else if (eventData.eventType == BacnetEventTypes.EVENT_FLOATING_LIMIT)
                fromValue = eventData.floatingLimit_referenceValue;

            // Enum fields are written as their names through ToString. The timestamp is the local
            // UTC time at publishing, not a time taken from the notification.
            var json = new
            {
                route = Name,
                deviceId = _config.DeviceId,
                processId = eventData.processIdentifier,
                objectType = BACnetAdapter.FormatObjectType(eventData.eventObjectIdentifier.Type),
                objectInstance = eventData.eventObjectIdentifier.Instance,
                eventType = eventData.eventType.ToString(),
                fromState = eventData.fromState.ToString(),
                toState = eventData.toState.ToString(),
                notifyType = eventData.notifyType.ToString(),
                value = fromValue,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                confirmed = confirmed
            };

            return JsonConvert.SerializeObject(json);
        }

        /// <summary>
        /// Narrows the tag list before delegating to the base polling. When every tag uses COV, the
        /// base is not called at all.
        /// </summary>
        protected override async Task ReadAndPublishTags(List<OTTag> tags)
        {
            // Filter out COV tags — they're event-driven, not polled
            var polledTags = tags.Where(t => !t.EnableCov).ToList();
            if (polledTags.Count == 0)
                return;

            await base.ReadAndPublishTags(polledTags).ConfigureAwait(false);
        }

        /// <summary>
        /// Shuts down in this order: timers, then the adapter connection, then the base route, with
        /// log entries around the steps.
        /// </summary>
        public override async Task StopAsync()
        {
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "BACnetClient", "StopAsync", $"Stopping BACnet route '{Name}'...").ConfigureAwait(false);

            // Dispose continuous polling timers (Routine mappings)
            var timerCount = _continuousPollingTimers.Count;
            // Disposing the timers first stops new timer callbacks from being scheduled against
            // the adapter once it disconnects. A callback that is already running may still
            // finish.
            foreach (var timer in _continuousPollingTimers.Values)
            {
                timer?.Dispose();
            }
            _continuousPollingTimers.Clear();

            // Disconnect BACnet adapter
            await _bacnetAdapter.DisconnectAsync().ConfigureAwait(false);

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "BACnetClient", "StopAsync", $"Disposed {timerCount} continuous polling timers").ConfigureAwait(false);

            // The fast polling loops are not touched here. They end when _isRunning turns false or
            // the base cancellation token is cancelled.
            await base.StopAsync().ConfigureAwait(false);
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                "BACnetClient", "StopAsync", $"BACnet route '{Name}' stopped successfully").ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the byte width used to size reads. Most numeric types take 4 bytes, and the
        /// 64-bit types and DOUBLE take 8. A STRING tag uses its Length when that is above 1, so
        /// Length 32 gives 32, while Length 0 or 1 gives 256.
        /// </summary>
        protected override int GetTagSizeInAddressUnits(OTTag tag)
        {
            return tag.DataType switch
            {
                OTDataType.BOOL => 1,
                OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 4,
                OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WORD => 4,
                OTDataType.INT32 or OTDataType.UINT32 or OTDataType.DWORD => 4,
                OTDataType.INT64 or OTDataType.UINT64 or OTDataType.LWORD => 8,
                OTDataType.FLOAT => 4,
                OTDataType.DOUBLE => 8,
                OTDataType.STRING => tag.Length > 1 ? tag.Length : 256,
                _ => 4
            };
        }

        /// <summary>
        /// Takes the instance number after the colon of an "OBJECT_TYPE:INSTANCE" address.
        /// "ANALOG_INPUT:7" gives 7, while "7", "AI:x" and "a:b:7" all give 0.
        /// </summary>
        protected override int ParseAddressNumeric(string address)
        {
            if (string.IsNullOrEmpty(address))
                return 0;

            var parts = address.Split(':');
            return parts.Length == 2 && int.TryParse(parts[1], out var instance) ? instance : 0;
        }

        protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            // Each batch = 1 tag, so the whole response is the value
            return batchData;
        }

        /// <summary>
        /// Decodes big-endian value bytes into the CLR type that matches the tag's DataType. Empty
        /// input and parse failures return "" for STRING and a boxed int 0 for every other type,
        /// including FLOAT and DOUBLE.
        /// </summary>
        protected override object ParseTagValue(byte[] data, OTTag tag)
        {
            if (data == null || data.Length == 0)
                return tag.DataType == OTDataType.STRING ? "" : 0;

            // BACnet values are big-endian on the wire; floats are byte-reversed
            // on little-endian hardware before conversion.
            try
            {
                switch (tag.DataType)
                {
                    case OTDataType.BOOL:
                        return ParseBoolFromBacnetBytes(data);

                    case OTDataType.INT8:
                        // When at least 4 bytes arrive, the low-order byte of the 32-bit value is
                        // taken. For example, 00 00 00 FF gives -1, while shorter input uses the
                        // first byte.
                        return data.Length >= 4 ? (sbyte)data[3] : (data.Length >= 1 ? (sbyte)data[0] : (sbyte)0);

                    case OTDataType.UINT8:
                        return data.Length >= 4 ? data[3] : (data.Length >= 1 ? data[0] : (byte)0);

                    case OTDataType.INT16:
                        // Takes the low 16 bits of a 4-byte value, so 00 00 01 2C gives 300. Input
                        // of 2 or 3 bytes reads the first two bytes, and input under 2 bytes gives
                        // 0.
                        return data.Length >= 4
                            ? (short)((data[2] << 8) | data[3])
                            : (data.Length >= 2 ? (short)((data[0] << 8) | data[1]) : (short)0);

                    case OTDataType.UINT16:
                        return data.Length >= 4
                            ? (ushort)((data[2] << 8) | data[3])
                            : (data.Length >= 2 ? (ushort)((data[0] << 8) | data[1]) : (ushort)0);

                    case OTDataType.INT32:
                        // Needs at least 4 bytes, and only the first four are read. Shorter input
                        // gives 0.
                        return data.Length >= 4 ? ((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]) : 0;

                    case OTDataType.UINT32:
                        // The signed shift result is reinterpreted bit for bit, so FF FF FF FF
                        // gives 4294967295.
                        return data.Length >= 4 ? (uint)((data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3]) : (uint)0;

                    case OTDataType.INT64:
                        // Needs 8 bytes. A 4-byte payload on a 64-bit tag parses to 0L.
                        return data.Length >= 8 ? ((long)data[0] << 56) | ((long)data[1] << 48) | ((long)data[2] << 40) | ((long)data[3] << 32) |
                                                    ((long)data[4] << 24) | ((long)data[5] << 16) | ((long)data[6] << 8) | data[7] : 0L;

                    case OTDataType.UINT64:
                        return data.Length >= 8 ? (ulong)(((long)data[0] << 56) | ((long)data[1] << 48) | ((long)data[2] << 40) | ((long)data[3] << 32) |
                                                    ((long)data[4] << 24) | ((long)data[5] << 16) | ((long)data[6] << 8) | data[7]) : (ulong)0;

                    case OTDataType.FLOAT:
                        // BACnet real is big-endian IEEE 754; reverse on little-endian hardware
                        return data.Length >= 4 ? BitConverter.ToSingle(MaybeReverse(data, 4), 0) : 0f;

                    case OTDataType.DOUBLE:
                        return data.Length >= 8 ? BitConverter.ToDouble(MaybeReverse(data, 8), 0) : 0.0;

                    case OTDataType.STRING:
                        // NUL padding at the end is removed, so "AHU\0\0" becomes "AHU".
                        return Encoding.UTF8.GetString(data).TrimEnd('\0');

                    case OTDataType.CHAR:
                        // The first byte maps directly to a UTF-16 code unit, so only values 0 to
                        // 255 can be produced. Empty input has already returned earlier.
                        return data.Length >= 1 ? ((char)data[0]).ToString() : "\0";

                    default:
                        // Types without a case give a boxed int 0.
                        return 0;
                }
            }
            catch (Exception ex)
            {
                // The log call is not awaited, and the fallback matches the empty-input result
                // above.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "BACnetClient", "ParseTagValue",
                    $"Error parsing tag {tag.Name}: {ex.Message}");
                return tag.DataType == OTDataType.STRING ? "" : 0;
            }
        }

        /// <summary>
        /// Any non-zero 32-bit value is true, so 00 00 00 01 gives true. Input of 1 to 3 bytes
        /// checks only the first byte.
        /// </summary>
        private static bool ParseBoolFromBacnetBytes(byte[] data)
        {
            if (data == null || data.Length == 0)
                return false;

            // BACnet encodes booleans as unsigned ints (non-zero = true)
            if (data.Length >= 4)
            {
                int val = (data[0] << 24) | (data[1] << 16) | (data[2] << 8) | data[3];
                return val != 0;
            }
            return data[0] != 0;
        }

        /// <summary>
        /// Pads/trims the byte array to the expected width and reverses it if the
        /// hardware is little-endian (x86/ARM), transforming BACnet big-endian wire
        /// bytes into the native byte order expected by BitConverter.
        /// </summary>
        private static byte[] MaybeReverse(byte[] data, int length)
        {
            // The result is always exactly length bytes long. Shorter input is zero-padded at the
            // end and longer input is cut, so 42 48 padded to 4 becomes 42 48 00 00 before the
            // reversal.
            var bytes = new byte[length];
            Array.Copy(data, bytes, Math.Min(data.Length, length));
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            return bytes;
        }

        /// <summary>
        /// Encodes a text value into the bytes written to the device, using the tag's DataType to
        /// choose the encoding.
        /// </summary>
        protected override byte[] ConvertStringToBytes(string value, OTTag tag)
        {
            if (tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR)
                return Encoding.UTF8.GetBytes(value);

            if (tag.DataType == OTDataType.BOOL)
            {
                // Only "1" and "true" in any case count as true. Anything else, including "yes",
                // writes a single 0 byte.
                bool boolVal = value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
                return new byte[] { (byte)(boolVal ? 1 : 0) };
            }

            if (tag.DataType == OTDataType.FLOAT)
            {
                // BACnet WriteProperty encodes Real as IEEE 754 big-endian.
                var floatBytes = BitConverter.GetBytes(float.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(floatBytes);
                return floatBytes;
            }

            if (tag.DataType == OTDataType.DOUBLE)
            {
                // Double is encoded as IEEE 754 big-endian.
                var doubleBytes = BitConverter.GetBytes(double.Parse(value, System.Globalization.CultureInfo.InvariantCulture));
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(doubleBytes);
                return doubleBytes;
            }

            // Integer types: encode as BACnet unsigned (4 bytes big-endian)
            if (int.TryParse(value, out var intVal))
            {
                return new byte[]
                {
                    (byte)(intVal >> 24),
                    (byte)(intVal >> 16),
                    (byte)(intVal >> 8),
                    (byte)intVal
                };
            }

            // Fallback for integer tags whose text is not an int: the raw UTF-8 text is sent.
            return Encoding.UTF8.GetBytes(value);
        }

        /// <summary>
        /// Fills topic placeholders and parameters into the event's query, runs it, and publishes
        /// the JSON result when a destination topic is set.
        /// </summary>
        protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object>? parameters = null)
        {
            try
            {
                var query = dbEvent.Query;

                // Placeholders are filled only when the subscribed pattern and the incoming topic
                // have the same number of segments.
                if (parameters != null && parameters.ContainsKey("topic"))
                {
                    var topicStr = parameters["topic"].ToString() ?? "";
                    var sourceTopicParts = dbEvent.SourceTopic.Split('/');
                    var actualTopicParts = topicStr.Split('/');

                    if (sourceTopicParts.Length == actualTopicParts.Length)
                    {
                        for (int i = 0; i < actualTopicParts.Length; i++)
                        {
                            // Each {topic[i]} placeholder takes segment i of the incoming topic.
                            // With source "site/+/temp" and topic "site/ahu1/temp", {topic[1]}
                            // becomes "ahu1" after JSON escaping.
                            var placeholder = $"{{topic[{i}]}}";
                            if (query.Contains(placeholder))
                            {
                                query = query.Replace(placeholder, EscapeJsonText(actualTopicParts[i]));
                            }
                        }

                        // Every {+} takes the incoming segment found at the first "+" in the
                        // source pattern. Later wildcards are not used, because of the break.
                        if (query.Contains("{+}"))
                        {
                            for (int i = 0; i < sourceTopicParts.Length; i++)
                            {
                                if (sourceTopicParts[i] == "+")
                                {
                                    query = query.Replace("{+}", EscapeJsonText(actualTopicParts[i]));
                                    break;
                                }
                            }
                        }
                    }
                }

                if (parameters != null)
                {
                    // Runs after the topic substitution, so the parameter replacement sees query
                    // text that already has its topic placeholders filled.
                    query = ParameterReplacer.ReplaceParameters(query, parameters);
                }

                // This call catches its own errors and returns an error JSON, so failed operations
                // are still published.
                var result = await ExecuteBACnetOperationAsync(query).ConfigureAwait(false);

                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    // When parameters is not null, it must contain "source_topic", because the
                    // dictionary indexer throws for a missing key.
                    var destinationTopic = TopicMapper.MapTopicWithMultipleWildcards(
                        dbEvent.SourceTopic,
                        dbEvent.DestinationTopic,
                        parameters?["source_topic"]?.ToString() ?? ""
                    );
                    PublishToTopic(destinationTopic, result);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "BACnetClient", "ExecuteLegacyQuery",
                    $"Failed to execute legacy query in route '{Name}': {ex.Message}").ConfigureAwait(false);
                // The exception is rethrown after logging so the caller also sees the failure.
                throw;
            }
        }

        /// <summary>
        /// The payload is run directly. The returned JSON is discarded and nothing is published.
        /// </summary>
        protected override async Task ExecuteLegacyQuery(string payload)
        {
            await ExecuteBACnetOperationAsync(payload).ConfigureAwait(false);
        }

        /// <summary>
        /// Parses a command and runs it as READ, WRITE or ACK against the adapter. It returns a
        /// success JSON, or an error JSON with the exception message when any step throws.
        /// </summary>
        private async Task<string> ExecuteBACnetOperationAsync(string operationJson)
        {
            try
            {
                // JSON objects start with "{", so a JSON command containing colons still skips
                // this branch.
                if (operationJson.Contains(":") && !operationJson.TrimStart().StartsWith("{"))
                {
                    // Backward-compat: gpl config files use colon-separated format
                    // e.g. "WRITE:ANALOG_INPUT:0:PRESENT_VALUE:Value|279.0"
                    return await ExecuteColonSeparatedCommand(operationJson).ConfigureAwait(false);
                }

                var jsonToParse = operationJson;
                // Text that does not begin with {" is converted first, so only already-quoted JSON
                // is deserialized unchanged.
                if (!operationJson.TrimStart().StartsWith("{\""))
                {
                    jsonToParse = ParameterReplacer.ConvertCleanJsonToProperJson(operationJson);
                }

                var operation = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonToParse);
                if (operation == null)
                {
                    throw new ArgumentException("Failed to parse operation JSON");
                }

                // Missing keys fall back to these defaults, so "{}" reads PRESENT_VALUE of
                // ANALOG_INPUT:0.
                var operationTypeStr = operation.GetValueOrDefault("operation", "READ")?.ToString()?.ToUpperInvariant() ?? "READ";
                var objectTypeStr = operation.GetValueOrDefault("object_type", "ANALOG_INPUT")?.ToString() ?? "ANALOG_INPUT";
                var instanceStr = operation.GetValueOrDefault("instance", "0")?.ToString() ?? "0";
                var propertyStr = operation.GetValueOrDefault("property", "PRESENT_VALUE")?.ToString() ?? "PRESENT_VALUE";

                var address = $"{objectTypeStr}:{instanceStr}";

                switch (operationTypeStr)
                {
                    case "READ":
                        // A 4-byte read size is passed for every JSON READ, whatever the object
                        // type.
                        var readData = await _bacnetAdapter.ReadAsync(address, 4, propertyStr).ConfigureAwait(false);
                        return FormatReadResponse(address, propertyStr, readData);

                    case "WRITE":
                        var value = operation.GetValueOrDefault("value", "")?.ToString() ?? "";
                        // Any text that parses as a number, integers included, is written as a
                        // 4-byte big-endian float. For example, "72.5" becomes 42 91 00 00, while
                        // other text is sent as UTF-8.
                        var valueBytes = Encoding.UTF8.GetBytes(value);
                        // For numeric values, encode as big-endian IEEE 754 float
                        if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float fval))
                        {
                            valueBytes = BitConverter.GetBytes(fval);
                            if (BitConverter.IsLittleEndian)
                                Array.Reverse(valueBytes);
                        }
                        await _bacnetAdapter.WriteAsync(address, valueBytes, propertyStr).ConfigureAwait(false);
                        return FormatWriteResponse(address, propertyStr, true);

                    case "ACK":
                        // The event state defaults to FAULT and the acknowledgement text to empty.
                        var eventStateStr = operation.GetValueOrDefault("event_state", "FAULT")?.ToString() ?? "FAULT";
                        var ackText = operation.GetValueOrDefault("ack_text", "")?.ToString() ?? "";
                        var eventState = BACnetAdapter.ParseEventState(eventStateStr);
                        await _bacnetAdapter.AcknowledgeAlarmAsync(address, eventState, ackText).ConfigureAwait(false);
                        return FormatAckResponse(address, eventStateStr, true);

                    default:
                        // The throw is caught below, so an unknown operation name produces an
                        // error JSON rather than an exception.
                        throw new ArgumentException($"Unsupported BACnet operation: {operationTypeStr}");
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "BACnetClient", "ExecuteBACnetOperationAsync",
                    $"Error executing BACnet operation: {ex.Message}").ConfigureAwait(false);
                // The error response keeps the success/route/timestamp shape of the success
                // responses and adds the exception message.
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    route = Name,
                    error = ex.Message,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
            }
        }

        // ---- Backward-compatible gpl command parser ----
        //
        // Parses colon-separated format: OPERATION:OBJECT_TYPE:INSTANCE:PROPERTY:VALUE

        private async Task<string> ExecuteColonSeparatedCommand(string command)
        {
            // Splits on every colon. For example, "WRITE:ANALOG_VALUE:3:PRESENT_VALUE:21.5" gives
            // five parts and the address "ANALOG_VALUE:3".
            var parts = command.Split(':');
            // At least operation, object type, instance and one more field are required for any
            // operation.
            if (parts.Length < 4)
            {
                throw new ArgumentException($"Invalid command format: {command}. Expected: OPERATION:OBJECT_TYPE:INSTANCE:...");
            }

            var operation = parts[0].ToUpperInvariant();
            var objectType = parts[1].ToUpperInvariant();
            var instance = parts[2];
            var address = $"{objectType}:{instance}";

            switch (operation)
            {
                case "READ":
                {
                    // READ ignores any parts after the property.
                    var property = parts[3].ToUpperInvariant();
                    var data = await _bacnetAdapter.ReadAsync(address, 4, property).ConfigureAwait(false);
                    return FormatReadResponse(address, property, data);
                }

                case "WRITE":
                {
                    if (parts.Length < 5)
                        throw new ArgumentException($"WRITE command requires a value: {command}");
                    var property = parts[3].ToUpperInvariant();
                    // Only the fifth part is written, so a value that itself contains colons keeps
                    // only its text up to the first colon.
                    var value = parts[4];
                    var valueBytes = Encoding.UTF8.GetBytes(value);
                    if (float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float fval))
                    {
                        valueBytes = BitConverter.GetBytes(fval);
                        if (BitConverter.IsLittleEndian)
                            Array.Reverse(valueBytes);
                    }
                    await _bacnetAdapter.WriteAsync(address, valueBytes, property).ConfigureAwait(false);
                    return FormatWriteResponse(address, property, true);
                }

                case "ACK":
                {
                    if (parts.Length < 4)
                        throw new ArgumentException($"ACK command requires event state: ACK:OBJECT:INSTANCE:STATE[:TEXT]");
                    var eventStateStr = parts[3];
                    // The acknowledgement text is rejoined from part 4 onward, so
                    // "ACK:BINARY_INPUT:2:OFFNORMAL:seen: ok" gives the text "seen: ok".
                    var ackText = parts.Length >= 5 ? string.Join(":", parts.Skip(4)) : "";
                    var eventState = BACnetAdapter.ParseEventState(eventStateStr);
                    await _bacnetAdapter.AcknowledgeAlarmAsync(address, eventState, ackText).ConfigureAwait(false);
                    return FormatAckResponse(address, eventStateStr, true);
                }

                default:
                    throw new ArgumentException($"Unsupported operation: {operation}");
            }
        }

        /// <summary>
        /// The raw bytes carry no type information, so the value type is chosen by length. Exactly
        /// 4 bytes are read as a big-endian float, 1 byte as a boolean, and any other length as
        /// UTF-8 text.
        /// </summary>
        private string FormatReadResponse(string address, string property, byte[] data)
        {
            // Try to decode as float first (most common for analog objects)
            object value;
            if (data.Length == 4)
            {
                // Attempt to reverse for float interpretation
                var floatBytes = new byte[4];
                Array.Copy(data, floatBytes, 4);
                if (BitConverter.IsLittleEndian)
                    Array.Reverse(floatBytes);
                // A 4-byte integer response is also shown as a float here. For example, 00 00 00
                // 01 prints as a tiny denormal value, not as 1.
                value = BitConverter.ToSingle(floatBytes, 0);
            }
            else if (data.Length == 1)
            {
                // Any non-zero byte reads as true.
                value = data[0] != 0;
            }
            else
            {
                // Empty data also lands here and yields an empty string.
                value = Encoding.UTF8.GetString(data).TrimEnd('\0');
            }

            return JsonConvert.SerializeObject(new
            {
                success = true,
                route = Name,
                operation = "READ",
                address = address,
                property = property,
                value = value,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        /// <summary>
        /// Every caller in this class passes true, because failures return through the error JSON
        /// in ExecuteBACnetOperationAsync instead.
        /// </summary>
        private string FormatWriteResponse(string address, string property, bool success)
        {
            return JsonConvert.SerializeObject(new
            {
                success = success,
                route = Name,
                operation = "WRITE",
                address = address,
                property = property,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        private string FormatAckResponse(string address, string eventState, bool success)
        {
            return JsonConvert.SerializeObject(new
            {
                success = success,
                route = Name,
                operation = "ACK",
                address = address,
                event_state = eventState,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        /// <summary>
        /// Publish failures are logged without awaiting and never thrown, so the COV, alarm and
        /// polling callers keep running.
        /// </summary>
        private void PublishToTopic(string topic, string payload)
        {
            try
            {
                StationRuntime.SendPublishOfTopic(topic, payload, "BACnetClient");
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "BACnetClient", "PublishToTopic",
                    $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        // ---- Schedule parsing ----

        public static int ParseScheduleToSeconds(string schedule)
        {
            // Integer division drops the remainder, so a schedule worth 1500 ms gives 1 second.
            return ParseScheduleToMilliseconds(schedule) / 1000;
        }

        /// <summary>
        /// Extracts BACnetConfig from a RouteProvider's RouteConfigs.
        /// </summary>
        public static BACnetConfig GetBACnetConfig(RouteProvider route)
        {
            // The first config whose type matches BACNET_CONFIG in any case is used. Without one,
            // the route cannot be built and an exception is thrown.
            var bacnetConfig = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("BACNET_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (bacnetConfig == null)
                throw new Exception($"BACNET_CONFIG not found in route {route.Name}");

            // Keys absent from the settings leave the BACnetConfig defaults in place.
            var config = new BACnetConfig();

            if (bacnetConfig.Settings.TryGetValue("TRANSPORT", out var transport))
            {
                var resolved = RouteHandler.ResolveConfigValue(transport);
                // Any value other than MSTP, in any case, selects IP.
                config.Transport = resolved.Equals("MSTP", StringComparison.OrdinalIgnoreCase) ? BACnetTransport.MSTP : BACnetTransport.IP;
            }

            // IP wins over HOST, and HOST wins over ADDRESS. Only the first of these keys that is
            // present is read.
            if (bacnetConfig.Settings.TryGetValue("IP", out var ip))
                config.IP = RouteHandler.ResolveConfigValue(ip);
            else if (bacnetConfig.Settings.TryGetValue("HOST", out var host))
                config.IP = RouteHandler.ResolveConfigValue(host);
            else if (bacnetConfig.Settings.TryGetValue("ADDRESS", out var address))
                config.IP = RouteHandler.ResolveConfigValue(address);

            // The numeric settings use Parse, so a value that is not a number, or is out of range,
            // throws and stops the config load.
            if (bacnetConfig.Settings.TryGetValue("PORT", out var port))
                config.Port = int.Parse(RouteHandler.ResolveConfigValue(port));

            if (bacnetConfig.Settings.TryGetValue("LOCAL_PORT", out var localPort))
                config.LocalPort = int.Parse(RouteHandler.ResolveConfigValue(localPort));

            if (bacnetConfig.Settings.TryGetValue("COM_PORT", out var comPort))
                config.ComPort = RouteHandler.ResolveConfigValue(comPort);

            if (bacnetConfig.Settings.TryGetValue("BAUD_RATE", out var baudRate))
                config.BaudRate = int.Parse(RouteHandler.ResolveConfigValue(baudRate));

            if (bacnetConfig.Settings.TryGetValue("MSTP_NODE_ID", out var mstpNodeId))
                config.MstpNodeId = byte.Parse(RouteHandler.ResolveConfigValue(mstpNodeId));

            if (bacnetConfig.Settings.TryGetValue("DEVICE_ID", out var deviceId))
                config.DeviceId = uint.Parse(RouteHandler.ResolveConfigValue(deviceId));

            if (bacnetConfig.Settings.TryGetValue("TIMEOUT", out var timeout))
                config.Timeout = int.Parse(RouteHandler.ResolveConfigValue(timeout));

            if (bacnetConfig.Settings.TryGetValue("RETRIES", out var retries))
                config.Retries = int.Parse(RouteHandler.ResolveConfigValue(retries));

            if (bacnetConfig.Settings.TryGetValue("DISCOVERY_TIMEOUT", out var discoveryTimeout))
                config.DiscoveryTimeout = int.Parse(RouteHandler.ResolveConfigValue(discoveryTimeout));

            if (bacnetConfig.Settings.TryGetValue("MAX_APDU", out var maxApdu))
                config.MaxApdu = int.Parse(RouteHandler.ResolveConfigValue(maxApdu));

            if (bacnetConfig.Settings.TryGetValue("DIRECT_IP", out var directIp))
                config.DirectIp = ParseConfigBoolean(RouteHandler.ResolveConfigValue(directIp));

            if (bacnetConfig.Settings.TryGetValue("WRITE_PRIORITY", out var writePriority))
            {
                var priority = int.Parse(RouteHandler.ResolveConfigValue(writePriority));
                // A value such as 0 or 17 throws here rather than being clamped.
                if (priority < 1 || priority > 16)
                    throw new ArgumentOutOfRangeException(nameof(writePriority), "WRITE_PRIORITY must be between 1 (highest) and 16 (lowest).");
                config.WritePriority = (byte)priority;
            }

            if (bacnetConfig.Settings.TryGetValue("COV_LIFETIME", out var covLifetime))
                config.CovLifetime = uint.Parse(RouteHandler.ResolveConfigValue(covLifetime));

            if (bacnetConfig.Settings.TryGetValue("COV_CONFIRMED", out var covConfirmed))
                config.CovConfirmed = ParseConfigBoolean(RouteHandler.ResolveConfigValue(covConfirmed));

            if (bacnetConfig.Settings.TryGetValue("LOCAL_DEVICE_ID", out var localDeviceId))
                config.LocalDeviceId = uint.Parse(RouteHandler.ResolveConfigValue(localDeviceId));

            // Alarm configs
            if (bacnetConfig.Settings.TryGetValue("ALARMS", out var alarms))
                config.AlarmsEnabled = ParseConfigBoolean(RouteHandler.ResolveConfigValue(alarms));

            if (bacnetConfig.Settings.TryGetValue("ALARM_TOPIC", out var alarmTopic))
                config.AlarmTopic = RouteHandler.ResolveConfigValue(alarmTopic).Trim('"');

            return config;
        }

        /// <summary>
        /// Accepts "true", "1" and "yes" in any case, with whitespace and double quotes stripped
        /// from both ends. Null, blank and every other value, such as "on", give false.
        /// </summary>
        private static bool ParseConfigBoolean(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;
            var normalized = value.Trim().Trim('"').ToLowerInvariant();
            return normalized == "true" || normalized == "1" || normalized == "yes";
        }

        /// <summary>
        /// Starts continuous polling for Routine mappings.
        /// Intervals ≤100ms use a tight Task.Delay loop (no Timer resolution floor).
        /// Intervals >100ms use System.Threading.Timer.
        /// </summary>
        public void StartContinuousPolling(string mappingName, string query, string destinationTopic, int intervalMs)
        {
            // An interval of 0 or a negative interval also takes this branch, and the delay below
            // raises it to 10 ms.
            if (intervalMs <= 100)
            {
                // Tight Task.Delay loop — .NET Timer has ~15.6ms resolution on Windows,
                // which floors any interval below ~15ms back to ~15ms.
                var fastTask = Task.Run(async () =>
                {
                    try
                    {
                        // The running flag and the cancellation are checked before each operation,
                        // so a stop takes effect after the current operation and delay.
                        while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            try
                            {
                                // An error JSON returned by the operation is published like any
                                // other result.
                                var result = await ExecuteBACnetOperationAsync(query).ConfigureAwait(false);
                                PublishToTopic(destinationTopic, result);
                                // The loop delays intervalMs (at least 10 ms) after each publish,
                                // so the effective period is the operation time plus that delay.
                                await Task.Delay(Math.Max(intervalMs, 10), _cancellationTokenSource.Token).ConfigureAwait(false);
                            }
                            catch (OperationCanceledException)
                            {
                                break;
                            }
                            catch (Exception ex)
                            {
                                // After an unexpected error the loop waits 1 second before
                                // retrying instead of using the normal interval.
                                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                                    "BACnetClient", "FastContinuousPolling",
                                    $"Error in fast polling for '{mappingName}': {ex.Message}").ConfigureAwait(false);
                                try
                                {
                                    await Task.Delay(1000, _cancellationTokenSource.Token).ConfigureAwait(false);
                                }
                                catch (OperationCanceledException)
                                {
                                    break;
                                }
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Graceful shutdown
                    }
                }, _cancellationTokenSource.Token);

                // Fast polling is stopped via the cancellation token
                _fastPollingTasks[mappingName] = fastTask;
            }
            else
            {
                // Standard Timer-based polling for intervals >100ms
                var timer = new Timer(async _ =>
                {
                    try
                    {
                        var result = await ExecuteBACnetOperationAsync(query).ConfigureAwait(false);
                        PublishToTopic(destinationTopic, result);
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                            "BACnetClient", "ContinuousPolling",
                            $"Error in polling for '{mappingName}': {ex.Message}").ConfigureAwait(false);
                    }
                }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(intervalMs));

                // Storing again under the same mapping name replaces the dictionary entry, and
                // StopAsync disposes only the timers still held in the dictionary.
                _continuousPollingTimers[mappingName] = timer;
            }
        }
    }
}
