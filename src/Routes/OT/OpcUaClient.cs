/*
 * Connects a tag-polling route to an OPC UA server through an OpcUaAdapter, and also runs one-off
 * READ and WRITE operations described in JSON. For cyclic tag reads, the base route calls the
 * overrides here. ParseTagValue decodes raw bytes and puts text values into a cache keyed by tag
 * name, and PublishTag then takes them from that cache, so for a given tag the parse must come
 * before the publish. For message-driven work, ExecuteLegacyQuery fills topic and parameter
 * placeholders into a JSON operation, ExecuteOpcUaOperationAsync runs it and builds a JSON reply,
 * and the reply is published through StationRuntime to a wildcard-mapped topic.
 * StartContinuousPolling repeats one operation on a timer or in a fast loop, StopAsync disposes
 * the timers before the base route stops, and GetOpcUaConfig builds connection settings from a
 * route's config block.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json;
using TalroTix.Routes.Base;
using TalroTix.LOT;
using TalroTix.Station;
using Opc.Ua;
using Opc.Ua.Client;
using System.Text.Json;
using Newtonsoft.Json.Linq;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// OPC UA client route implementation using the OPC UA adapter
    /// </summary>
    public class OpcUaClient : OTRouteBase
    {
        /// <summary>
        /// Never null after construction, because the constructor throws when config is null.
        /// </summary>
        private readonly OpcUaConfig _config;
        /// <summary>
        /// Refers to the same object as the base class's _adapter, typed as OpcUaAdapter so the
        /// operation methods below can call its ReadAsync and WriteAsync with node IDs and type
        /// names.
        /// </summary>
        private readonly OpcUaAdapter _opcuaAdapter;

        // Continuous polling
        private readonly ConcurrentDictionary<string, System.Threading.Timer> _continuousPollingTimers = new();
        
        // String value cache
        private readonly ConcurrentDictionary<string, object> _stringValueCache = new();

        /// <summary>
        /// The adapter is created inside the base constructor call, before the null check on config
        /// runs. It is later taken back from _adapter with a cast.
        /// </summary>
        public OpcUaClient(OpcUaConfig config, string name)
            : base(new OpcUaAdapter(config, name), name)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _opcuaAdapter = (OpcUaAdapter)_adapter;
            _disableBatching = true; // OPC UA doesn't support traditional batching - each tag must be read individually

            // A constructor cannot await, so the logging task is discarded and any logging failure
            // is not observed here.
            _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OpcUaClient", "Constructor",
                $"OpcUaClient '{name}' created for server at {config.EndpointUrl}");
        }

        /// <summary>
        /// Sizes are the byte widths of each type. STRING uses the tag's Length when it is above 1
        /// and 256 otherwise, so a Length of 0 or 1 gives 256. Any type not listed counts as 1.
        /// </summary>
        protected override int GetTagSizeInAddressUnits(OTTag tag)
        {
            // For OPC UA, size is already in request/read unit (tags)
            return tag.DataType switch
            {
                OTDataType.BOOL => 1,
                OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,
                OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WORD => 2,
                OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.DWORD => 4,
                OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                OTDataType.STRING => tag.Length > 1 ? tag.Length : 256,
                _ => 1
            };
        }

        /// <summary>
        /// Returns the whole buffer unchanged, so whatever the base passes in for a tag is parsed
        /// as that tag's data.
        /// </summary>
        protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            // OPC UA doesn't use batch reads, so this is not used
            return batchData;
        }

        /// <summary>
        /// Returns 0 for every input, including null or empty strings, without looking at it.
        /// </summary>
        protected override int ParseAddressNumeric(string address)
        {
            // OPC UA doesn't use numeric addresses - node IDs are strings like "ns=2;i=1001"
            return 0;
        }

        protected override object ParseTagValue(byte[] data, OTTag tag)
        {
            // Missing or empty data is not treated as an error. STRING tags get an empty string,
            // and every other type, including CHAR and arrays, gets integer 0.
            if (data == null || data.Length == 0)
                return tag.DataType == OTDataType.STRING ? string.Empty : (object)0;

            try
            {
                // Check if this is a string/array/char type that was cached by OPC UA adapter
                if (tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR || tag.IsArray)
                {
                    // STRING, CHAR and array tags are all decoded as UTF-8, including arrays of
                    // numbers. The result is keyed by tag name, so two tags that share a name
                    // share one cache slot.
                    var stringValue = System.Text.Encoding.UTF8.GetString(data);
                    // Cache the string value with the tag name as key
                    _stringValueCache[tag.Name] = stringValue;
                    // The 0 only travels through the base pipeline. PublishTag swaps in the cached
                    // text, so code that reads this return value directly sees 0, not the string.
                    return 0; // Placeholder value, actual string cached
                }

                // Numeric types use BitConverter in host byte order, and a buffer shorter than the
                // type's width gives the zero value instead of throwing. Example: INT32 with bytes
                // 01 00 00 00 gives 1 on a little-endian host, while a 2-byte buffer gives 0. BOOL
                // is true for any nonzero first byte.
                return tag.DataType switch
                {
                    OTDataType.BOOL => data.Length >= 1 ? BitConverter.ToBoolean(data, 0) : false,
                    OTDataType.INT8 => (sbyte)data[0],
                    OTDataType.UINT8 => data[0],
                    OTDataType.INT16 => data.Length >= 2 ? BitConverter.ToInt16(data, 0) : 0,
                    OTDataType.UINT16 => data.Length >= 2 ? BitConverter.ToUInt16(data, 0) : 0,
                    OTDataType.INT32 => data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0,
                    OTDataType.UINT32 => data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : 0,
                    OTDataType.INT64 => data.Length >= 8 ? BitConverter.ToInt64(data, 0) : 0L,
                    OTDataType.UINT64 => data.Length >= 8 ? BitConverter.ToUInt64(data, 0) : 0UL,
                    OTDataType.FLOAT => data.Length >= 4 ? BitConverter.ToSingle(data, 0) : 0f,
                    OTDataType.DOUBLE => data.Length >= 8 ? BitConverter.ToDouble(data, 0) : 0.0,
                    OTDataType.CHAR => ((char)data[0]).ToString(),
                    _ => 0
                };
            }
            catch (Exception ex)
            {
                // Any decoding exception is logged and mapped to the same defaults as empty input,
                // so decoding errors never escape this method.
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OpcUaClient", "ParseTagValue",
                    $"Error parsing tag {tag.Name}: {ex.Message}");
                return tag.DataType == OTDataType.STRING ? string.Empty : (object)0;
            }
        }

        protected override void PublishTag(OTTag tag, object value)
        {
            // Check if this tag has a cached string value from the OPC UA adapter
            if (tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR || tag.IsArray)
            {
                // This entry was written by ParseTagValue, so that parse must run before this
                // publish for the same tag. The entry is removed after use, so a second publish
                // without a fresh parse falls back to the placeholder value passed in.
                if (_stringValueCache.TryGetValue(tag.Name, out var cachedValue))
                {
                    // Use the cached string value instead of the placeholder int
                    base.PublishTag(tag, cachedValue);
                    _stringValueCache.TryRemove(tag.Name, out _); // Clean up cache entry
                    return;
                }
            }
            
            // Use base implementation to apply mapping and publish to MQTT
            base.PublishTag(tag, value);
        }

        protected override string GetWriteParameterForAdapter(OTTag tag)
        {
            // Passes the enum member name as the adapter's type argument; for example,
            // OTDataType.FLOAT becomes 'FLOAT'.
            return tag.DataType.ToString();
        }

        protected override byte[] ConvertValueToBytes(double value, OTTag tag)
        {
            // The base result is adjusted in two steps, and their order matters. First the bytes
            // are fully reversed for big-endian tags on a little-endian host. Then values of 4 or
            // 8 bytes with little-endian word order are word-swapped. Other lengths, such as
            // 2-byte values, are never word-swapped.
            byte[] bytes = base.ConvertValueToBytes(value, tag);

            // Apply OPC UA byte order logic
            if (tag.ByteOrder == ByteOrder.BigEndian && BitConverter.IsLittleEndian)
            {
                // Example: if the base returned 01 00 00 00 for a big-endian tag, the bytes become
                // 00 00 00 01.
                Array.Reverse(bytes);
            }
            // Reads ignore word order, so the base's word swap is undone.
            if (tag.WordOrder == WordOrder.LittleEndian && bytes.Length is 4 or 8)
                bytes = SwapWords(bytes);

            return bytes;
        }

        public override async Task StopAsync()
        {
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OpcUaClient", "StopAsync",
                $"Stopping OPC UA route '{Name}'...");

            // Stop continuous polling timers
            var timerCount = _continuousPollingTimers.Count;
            // Only the slower-interval timers live in this dictionary. Fast polling tasks are not
            // disposed here; they exit only when their loop sees _isRunning false or the token
            // cancelled. The count logged below was taken before Clear.
            foreach (var timer in _continuousPollingTimers.Values)
            {
                timer?.Dispose();
            }
            _continuousPollingTimers.Clear();

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OpcUaClient", "StopAsync",
                $"Disposed {timerCount} continuous polling timers");

            // The timers are disposed before the base stop, so no new ticks are scheduled while
            // the base is stopping.
            await base.StopAsync();

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OpcUaClient", "StopAsync",
                $"OPC UA route '{Name}' stopped successfully");
        }

        /// <summary>
        /// Executes legacy query format with topic parameter replacement
        /// </summary>
        protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object> parameters = null)
        {
            // The steps run in a fixed order: topic placeholders, then named parameters through
            // ParameterReplacer, then the operation, then an optional publish. Example:
            // SourceTopic 'plant/+/read' with topic 'plant/line1/read' has three segments on each
            // side, so {topic[1]} and {+} both become 'line1', after EscapeJsonText, before
            // ParameterReplacer sees the text.
            try
            {
                var topicQuery = dbEvent.Query;

                // Replace topic components in the operation
                if (parameters != null && parameters.ContainsKey("topic"))
                {
                    // Get the source topic from parameters (could be remapped topic)
                    var topic = parameters["topic"].ToString() ?? "";
                    // A null SourceTopic throws here, and the catch below rethrows it. Only the
                    // segment counts are compared, not their text, so 'a/+/c' against 'x/y/z'
                    // still goes ahead with substitution.
                    var sourceTopicParts = dbEvent.SourceTopic.Split('/');
                    var actualTopicParts = topic.Split('/');

                    // When the segment counts differ, no {topic[n]} or {+} placeholder is
                    // replaced, and they reach ParameterReplacer unchanged.
                    if (sourceTopicParts.Length == actualTopicParts.Length)
                    {
                        // Replace {topic[n]} placeholders
                        for (int i = 0; i < actualTopicParts.Length; i++)
                        {
                            var placeholder = $"{{topic[{i}]}}";
                            if (topicQuery.Contains(placeholder))
                            {
                                // Each segment goes through EscapeJsonText before it is inserted,
                                // because the query is later parsed as JSON.
                                topicQuery = topicQuery.Replace(placeholder, EscapeJsonText(actualTopicParts[i]));
                            }
                        }

                        // Handle single-level wildcards ({+}) - replace with actual topic values
                        if (topicQuery.Contains("{+}"))
                        {
                            // Find the position of the wildcard in the source topic
                            for (int i = 0; i < sourceTopicParts.Length; i++)
                            {
                                // Replace swaps every '{+}' in the query, and all of them get the
                                // segment at the first '+' position. A second '+' in SourceTopic
                                // never supplies a value.
                                if (sourceTopicParts[i] == "+")
                                {
                                    // Replace {+} with the actual topic value at the same position
                                    topicQuery = topicQuery.Replace("{+}", EscapeJsonText(actualTopicParts[i]));
                                    break; // Only replace the first {+} found
                                }
                            }
                        }
                    }
                }

                // Replace parameters in the operation
                if (parameters != null)
                {
                    // This runs after topic substitution, so text inserted from topic segments is
                    // itself open to parameter replacement.
                    topicQuery = ParameterReplacer.ReplaceParameters(topicQuery, parameters);
                }

                // Execute OPC UA operation and get result
                var result = await ExecuteOpcUaOperationAsync(topicQuery);

                // Handle response if destination topic is specified
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    var destinationTopic = dbEvent.DestinationTopic;

                    // Prepare parameters for wildcard mapping
                    var sourceTopic = dbEvent.SourceTopic;
                    // 'source_topic' is read separately from 'topic'. When it is absent, the
                    // mapper gets an empty string.
                    var effectiveSourceTopic = parameters != null && parameters.TryGetValue("source_topic", out var sourceTopicParam)
                        ? sourceTopicParam?.ToString() ?? ""
                        : "";

                    // Use the unified wildcard-aware topic mapper
                    var finalDestinationTopic = TalroTix.Routes.Base.TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, effectiveSourceTopic);

                    // The result is published whether it reports success or an error, because
                    // ExecuteOpcUaOperationAsync returns error JSON instead of throwing.
                    await PublishToTopic(finalDestinationTopic, result);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OpcUaClient", "ExecuteLegacyQuery",
                    $"Failed to execute legacy query in route '{Name}': {ex.Message}");
                // The exception is rethrown after logging so the caller sees the failure. Errors
                // that reach here come from placeholder handling, ParameterReplacer or the topic
                // mapper, because the operation and publish steps catch their own exceptions.
                throw;
            }
        }

        /// <summary>
        /// Executes legacy JSON message format
        /// </summary>
        protected override async Task ExecuteLegacyQuery(string payload)
        {
            // The reply JSON is discarded, since this overload has no destination topic to publish
            // to.
            await ExecuteOpcUaOperationAsync(payload);
        }

        /// <summary>
        /// Executes an OPC UA operation based on JSON parameters
        /// </summary>
        private async Task<string> ExecuteOpcUaOperationAsync(string operationJson)
        {
            // Failures in parsing or in adapter calls never escape. Each one becomes a JSON object
            // with success false, so callers publish errors the same way as results.
            try
            {
                // Extract valid JSON from TCL-style format
                string jsonToparse = operationJson;
                // Text counts as proper JSON only when its first non-blank characters are an
                // opening brace followed by a double quote. Anything else, including a brace
                // followed by a space, goes through ConvertCleanJsonToProperJson first.
                if (!operationJson.TrimStart().StartsWith("{\""))
                {
                    // Use ParameterReplacer to convert TCL-style JSON to proper JSON
                    jsonToparse = ParameterReplacer.ConvertCleanJsonToProperJson(operationJson);
                }

                // For plain JSON scalars, Newtonsoft fills the dictionary with long, double, bool
                // or string values, so each field is converted to a string before use. A key that
                // is present with a null value makes ToString throw, and that ends up in the
                // catch.
                var operationParams = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonToparse);
                // Defaults for missing keys are READ, node 'ns=2;i=2', INT32 and count 1.
                // Operation and type are upper-cased, so 'read' and 'int32' work, while node_id
                // keeps its case.
                var operation = operationParams.GetValueOrDefault("operation", "READ").ToString().ToUpper();
                var nodeId = operationParams.GetValueOrDefault("node_id", "ns=2;i=2").ToString();
                var dataType = operationParams.GetValueOrDefault("data_type", "INT32").ToString().ToUpper();
                // count must hold integer text. A value such as 'two' makes int.Parse throw, which
                // produces the error reply.
                var count = int.Parse(operationParams.GetValueOrDefault("count", "1").ToString());

                switch (operation)
                {
                    case "READ":
                        // READ returns count slots, and any slot the returned bytes do not cover
                        // stays null.
                        var data = await _opcuaAdapter.ReadAsync(nodeId, count, dataType);
                        var readValues = ParseOpcUaData(data, dataType, count);
                        return FormatOpcUaResponse("READ", nodeId, readValues);

                    case "WRITE":
                        var writeValue = operationParams.GetValueOrDefault("value", "");
                        // Numbers are formatted with the invariant culture, so 1.5 stays '1.5' on
                        // any host locale. Booleans are not IFormattable and become 'True' or
                        // 'False', which bool.Parse accepts.
                        var writeString = writeValue is IFormattable wf
                            ? wf.ToString(null, System.Globalization.CultureInfo.InvariantCulture)
                            : writeValue?.ToString() ?? "";
                        var writeData = ConvertValueToOpcUaBytes(writeString, dataType);
                        await _opcuaAdapter.WriteAsync(nodeId, writeData, dataType);

                        // Read back the value to verify the write operation
                        var readbackData = await _opcuaAdapter.ReadAsync(nodeId, 1, dataType);
                        // The read-back always asks for one value whatever count is, so only the
                        // first element is verified.
                        var readbackValues = ParseOpcUaData(readbackData, dataType, 1);
                        var actualValue = readbackValues.Length > 0 ? readbackValues[0] : null;

                        // success is passed as true whenever the write call returned, so a
                        // mismatch shows up only in value_matches.
                        return FormatOpcUaWriteResponse("WRITE", nodeId, true, writeString, actualValue);

                    default:
                        // Any other operation name, for example SUBSCRIBE, throws here and the
                        // catch turns it into the error reply.
                        throw new ArgumentException($"Unsupported OPC UA operation: {operation}");
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OpcUaClient", "ExecuteOpcUaOperationAsync",
                    $"Error executing OPC UA operation: {ex.Message}");

                // The error reply has no operation or node_id, only the route name, the exception
                // message and a UTC timestamp.
                return Newtonsoft.Json.JsonConvert.SerializeObject(new
                {
                    success = false,
                    route_name = Name,
                    error = ex.Message,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
            }
        }

        /// <summary>
        /// Parse OPC UA data based on data type
        /// </summary>
        private object[] ParseOpcUaData(byte[] data, string dataType, int count)
        {
            // Always returns exactly count slots. Multi-value types fill slots while whole
            // elements remain in data and leave the rest null. CHAR, WCHAR, TIME, DATE, TOD,
            // STRING and unknown names fill only slot 0. Example: INT32 with count 3 and 8 bytes
            // gives two integers and a null. With count 0, the single-value types throw on slot 0,
            // and the caller's catch reports that.
            var result = new object[count];

            switch (dataType)
            {
                case "BOOLEAN":
                case "BOOL":
                    for (int i = 0; i < count && i < data.Length; i++)
                        result[i] = data[i] != 0;
                    break;

                case "SINT":
                case "SBYTE":
                    for (int i = 0; i < count && i < data.Length; i++)
                        result[i] = (sbyte)data[i];
                    break;

                case "BYTE":
                case "USINT":
                    for (int i = 0; i < count && i < data.Length; i++)
                        result[i] = data[i];
                    break;

                case "WORD":
                case "INT16":
                case "INT":
                    // The guard i * 2 + 1 < data.Length checks that both bytes of element i exist.
                    // Example: 5 bytes with count 3 gives two values, and the lone fifth byte is
                    // ignored.
                    for (int i = 0; i < count && i * 2 + 1 < data.Length; i++)
                        result[i] = BitConverter.ToInt16(data, i * 2);
                    break;

                case "UINT":
                case "UINT16":
                    for (int i = 0; i < count && i * 2 + 1 < data.Length; i++)
                        result[i] = BitConverter.ToUInt16(data, i * 2);
                    break;

                case "DINT":
                case "INT32":
                    for (int i = 0; i < count && i * 4 + 3 < data.Length; i++)
                        result[i] = BitConverter.ToInt32(data, i * 4);
                    break;

                case "UDINT":
                case "DWORD":
                case "UINT32":
                    for (int i = 0; i < count && i * 4 + 3 < data.Length; i++)
                        result[i] = BitConverter.ToUInt32(data, i * 4);
                    break;

                case "LINT":
                case "INT64":
                    for (int i = 0; i < count && i * 8 + 7 < data.Length; i++)
                        result[i] = BitConverter.ToInt64(data, i * 8);
                    break;

                case "ULINT":
                case "LWORD":
                case "UINT64":
                    for (int i = 0; i < count && i * 8 + 7 < data.Length; i++)
                        result[i] = BitConverter.ToUInt64(data, i * 8);
                    break;

                case "FLOAT32":
                case "REAL":
                case "FLOAT":
                    for (int i = 0; i < count && i * 4 + 3 < data.Length; i++)
                        result[i] = BitConverter.ToSingle(data, i * 4);
                    break;

                case "FLOAT64":
                case "LREAL":
                case "DOUBLE":
                    for (int i = 0; i < count && i * 8 + 7 < data.Length; i++)
                        result[i] = BitConverter.ToDouble(data, i * 8);
                    break;

                case "CHAR":
                    result[0] = data.Length >= 1 ? ((char)data[0]).ToString() : "";
                    break;

                case "WCHAR":
                    // Decodes only the first two bytes, as one UTF-16 little-endian code unit; for
                    // example, 41 00 gives 'A'.
                    result[0] = data.Length >= 2 ? System.Text.Encoding.Unicode.GetString(data, 0, 2) : "";
                    break;

                case "TIME":
                    // TIME is returned as the raw signed 32-bit integer, with no unit conversion.
                    result[0] = data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0;
                    break;

                case "DATE":
                    if (data.Length >= 4)
                    {
                        // DATE is read as unsigned seconds since 1970-01-01 UTC, and only the date
                        // part is kept. Example: 86400 gives 1970-01-02, and data shorter than 4
                        // bytes gives the epoch date.
                        var timestamp = BitConverter.ToUInt32(data, 0);
                        result[0] = DateTimeOffset.FromUnixTimeSeconds(timestamp).UtcDateTime.ToString("yyyy-MM-dd");
                    }
                    else
                    {
                        result[0] = "1970-01-01";
                    }
                    break;

                case "TOD":
                case "TIME_OF_DAY":
                    if (data.Length >= 4)
                    {
                        var milliseconds = BitConverter.ToUInt32(data, 0);
                        // TOD is read as unsigned milliseconds; for example, 3723004 gives
                        // 01:02:03.004. The hh format shows the hour within a day, so 25 hours
                        // prints as 01.
                        result[0] = TimeSpan.FromMilliseconds(milliseconds).ToString(@"hh\:mm\:ss\.fff");
                    }
                    else
                    {
                        result[0] = "00:00:00.000";
                    }
                    break;

                case "STRING":
                    // Decodes the whole buffer as UTF-8 into slot 0 and ignores count.
                    result[0] = System.Text.Encoding.UTF8.GetString(data);
                    break;

                default:
                    // Unknown type names produce dash-separated hex; for example, bytes 01 0A give
                    // '01-0A'.
                    result[0] = BitConverter.ToString(data);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Convert value to OPC UA bytes based on data type
        /// </summary>
        private byte[] ConvertValueToOpcUaBytes(string value, string dataType)
        {
            // Covers the same type names as ParseOpcUaData and uses host byte order. Integer
            // parses use the current culture, while FLOAT and DOUBLE use the invariant one. Text
            // that is not numeric or is out of range throws, for example '300' for BYTE. SINT
            // parses as sbyte and then reinterprets the bits, so '-1' becomes FF. CHAR keeps only
            // the low byte of the first character. WCHAR always yields two bytes, which are zeros
            // for empty input. Unknown names fall back to UTF-8 text.
            return dataType switch
            {
                "BOOLEAN" or "BOOL" => BitConverter.GetBytes(bool.Parse(value)),
                "SINT" or "SBYTE" => new byte[] { (byte)sbyte.Parse(value) },
                "BYTE" or "USINT" => new byte[] { byte.Parse(value) },
                "WORD" or "INT16" or "INT" => BitConverter.GetBytes(short.Parse(value)),
                "UINT" or "UINT16" => BitConverter.GetBytes(ushort.Parse(value)),
                "DINT" or "INT32" => BitConverter.GetBytes(int.Parse(value)),
                "UDINT" or "DWORD" or "UINT32" => BitConverter.GetBytes(uint.Parse(value)),
                "LINT" or "INT64" => BitConverter.GetBytes(long.Parse(value)),
                "ULINT" or "LWORD" or "UINT64" => BitConverter.GetBytes(ulong.Parse(value)),
                "FLOAT32" or "REAL" or "FLOAT" => BitConverter.GetBytes(float.Parse(value, System.Globalization.CultureInfo.InvariantCulture)),
                "FLOAT64" or "LREAL" or "DOUBLE" => BitConverter.GetBytes(double.Parse(value, System.Globalization.CultureInfo.InvariantCulture)),
                "CHAR" => new byte[] { value.Length > 0 ? (byte)value[0] : (byte)0 },
                "WCHAR" => System.Text.Encoding.Unicode.GetBytes(value.Length > 0 ? value.Substring(0, 1) : "\0") is var wcharBytes && wcharBytes.Length >= 2 ? [wcharBytes[0], wcharBytes[1]] : new byte[2],
                "TIME" => BitConverter.GetBytes(int.Parse(value)),
                "DATE" => BitConverter.GetBytes(uint.Parse(value)),
                "TOD" or "TIME_OF_DAY" => BitConverter.GetBytes(uint.Parse(value)),
                "STRING" => System.Text.Encoding.UTF8.GetBytes(value),
                _ => System.Text.Encoding.UTF8.GetBytes(value)
            };
        }

        /// <summary>
        /// Format OPC UA response as JSON
        /// </summary>
        private string FormatOpcUaResponse(string operation, string nodeId, object[] values)
        {
            // Values are keyed value_0, value_1 and so on, in order. count reports the number of
            // slots, including null slots, so three slots with the last one null serialise as
            // count 3 with value_2 null.
            var valuesDict = new Dictionary<string, object>();
            for (int i = 0; i < values.Length; i++)
            {
                valuesDict[$"value_{i}"] = values[i];
            }

            // The timestamp is UtcNow formatted to milliseconds, and the trailing Z is written as
            // a literal character.
            return Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                success = true,
                route_name = Name,
                operation = operation,
                node_id = nodeId,
                count = values.Length,
                data = valuesDict,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        /// <summary>
        /// Format OPC UA write response as JSON with verification
        /// </summary>
        private string FormatOpcUaWriteResponse(string operation, string nodeId, bool success, string? writtenValue = null, object? verifiedValue = null)
        {
            // value_matches stays null when either side is missing, for example a read-back that
            // returned no bytes. Otherwise both sides are compared as invariant text, ignoring
            // case. Written 'true' matches a read-back of True, but a written string '1.50' does
            // not match a float 1.5.
            bool? valueMatches = null;
            if (writtenValue != null && verifiedValue != null)
            {
                var verifiedString = verifiedValue is IFormattable vf
                    ? vf.ToString(null, System.Globalization.CultureInfo.InvariantCulture)
                    : verifiedValue.ToString();
                valueMatches = string.Equals(writtenValue, verifiedString, StringComparison.OrdinalIgnoreCase);
            }

            var response = new
            {
                success = success,
                route_name = Name,
                operation = operation,
                node_id = nodeId,
                written_value = writtenValue,
                verified_value = verifiedValue,
                value_matches = valueMatches,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };
            
            return Newtonsoft.Json.JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Publish response to MQTT topic
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
        {
            // The publish call is not awaited. The method is async only so a failure can be logged
            // with await, and it never rethrows.
            try
            {
                // Use the StationRuntime to enqueue the message for publishing
                StationRuntime.SendPublishOfTopic(topic, payload, "OpcUaClient", 0, false);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OpcUaClient", "PublishToTopic",
                    $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        /// <summary>
        /// Parse schedule interval from "value unit" format to seconds (for legacy compatibility)
        /// </summary>
        public static int ParseScheduleToSeconds(string schedule)
        {
            // Integer division truncates, so 1500 ms becomes 1 second and anything under 1000 ms
            // becomes 0.
            return ParseScheduleToMilliseconds(schedule) / 1000;
        }

        /// <summary>
        /// Creates OPC UA client configuration from route
        /// </summary>
        public static OpcUaConfig GetOpcUaConfig(RouteProvider route)
        {
            // The first config whose type is OPCUA_CONFIG or OPC_UA_CONFIG, in any letter case,
            // wins; later matches are ignored.
            var opcConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("OPCUA_CONFIG", StringComparison.OrdinalIgnoreCase) ||
                c.ConfigType.Equals("OPC_UA_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (opcConfig == null)
                throw new Exception($"OPCUA_CONFIG not found in route {route.Name}");

            // Every setting is optional, and a missing key leaves the OpcUaConfig default in
            // place. Values pass through RouteHandler.ResolveConfigValue before parsing, and
            // malformed booleans or integers make bool.Parse or int.Parse throw out of this
            // method.
            var config = new OpcUaConfig();

            // Basic connection settings
            if (opcConfig.Settings.TryGetValue("ENDPOINT_URL", out var endpointUrl))
                config.EndpointUrl = RouteHandler.ResolveConfigValue(endpointUrl);
            if (opcConfig.Settings.TryGetValue("AUTO_ACCEPT_UNTRUSTED_CERTIFICATES", out var autoAccept))
                config.AutoAcceptUntrustedCertificates = bool.Parse(RouteHandler.ResolveConfigValue(autoAccept));
            if (opcConfig.Settings.TryGetValue("SUPPRESS_NONCE_VALIDATION_ERRORS", out var nonceErrors))
                config.SuppressNonceValidationErrors = bool.Parse(RouteHandler.ResolveConfigValue(nonceErrors));

            // Authentication
            if (opcConfig.Settings.TryGetValue("AUTH_MODE", out var authMode))
                config.AuthMode = int.Parse(RouteHandler.ResolveConfigValue(authMode)) switch
                {
                    0 => OpcUaAuthMode.Anonymous,
                    1 => OpcUaAuthMode.UserPassword,
                    2 => OpcUaAuthMode.Certificate,
                    _ => OpcUaAuthMode.Anonymous
                };

            // Security
            if (opcConfig.Settings.TryGetValue("USE_SECURITY", out var useSecurity))
                config.UseSecurity = bool.Parse(RouteHandler.ResolveConfigValue(useSecurity));
            // Codes outside the listed ones fall back to None instead of failing; for example, 9
            // gives OpcUaSecurityPolicy.None. AUTH_MODE and MESSAGE_SECURITY fall back the same
            // way, to Anonymous and None.
            if (opcConfig.Settings.TryGetValue("SECURITY_POLICY", out var securityPolicy))
                config.SecurityPolicy = int.Parse(RouteHandler.ResolveConfigValue(securityPolicy)) switch
                {
                    0 => OpcUaSecurityPolicy.None,
                    1 => OpcUaSecurityPolicy.Basic128Rsa15,
                    2 => OpcUaSecurityPolicy.Basic256,
                    3 => OpcUaSecurityPolicy.Basic256Sha256,
                    4 => OpcUaSecurityPolicy.Aes128_Sha256_RsaOaep,
                    5 => OpcUaSecurityPolicy.Aes256_Sha256_RsaPss,
                    _ => OpcUaSecurityPolicy.None
                };
            if (opcConfig.Settings.TryGetValue("MESSAGE_SECURITY", out var messageSecurity))
                config.MessageSecurity = int.Parse(RouteHandler.ResolveConfigValue(messageSecurity)) switch
                {
                    0 => OpcUaMessageSecurity.None,
                    1 => OpcUaMessageSecurity.Sign,
                    2 => OpcUaMessageSecurity.SignAndEncrypt,
                    _ => OpcUaMessageSecurity.None
                };

            // Username/Password (support both USERNAME and legacy USER)
            if (opcConfig.Settings.TryGetValue("USERNAME", out var username))
                config.User = RouteHandler.ResolveConfigValue(username);
            else if (opcConfig.Settings.TryGetValue("USER", out var legacyUser))
                config.User = RouteHandler.ResolveConfigValue(legacyUser);

            // The username branch above prefers USERNAME and reads USER only when USERNAME is
            // absent. PASSWORD is read independently of both.
            if (opcConfig.Settings.TryGetValue("PASSWORD", out var password))
                config.Password = RouteHandler.ResolveConfigValue(password);

            // Timeouts and intervals
            if (opcConfig.Settings.TryGetValue("TIMEOUT", out var timeout))
                config.Timeout = int.Parse(RouteHandler.ResolveConfigValue(timeout));
            if (opcConfig.Settings.TryGetValue("SESSION_TIMEOUT", out var sessionTimeout))
                config.SessionTimeout = int.Parse(RouteHandler.ResolveConfigValue(sessionTimeout));
            if (opcConfig.Settings.TryGetValue("KEEP_ALIVE_INTERVAL", out var keepAlive))
                config.KeepAliveInterval = int.Parse(RouteHandler.ResolveConfigValue(keepAlive));

            // Browsing
            if (opcConfig.Settings.TryGetValue("USE_BROWSE_PATH", out var useBrowsePath))
                config.UseBrowsePath = bool.Parse(RouteHandler.ResolveConfigValue(useBrowsePath));
            if (opcConfig.Settings.TryGetValue("BROWSE_ROOT_PATH", out var browseRoot))
                config.BrowseRootPath = RouteHandler.ResolveConfigValue(browseRoot);
            if (opcConfig.Settings.TryGetValue("BROWSE_NAMESPACE_INDEX", out var browseNs))
                config.BrowseNamespaceIndex = int.Parse(RouteHandler.ResolveConfigValue(browseNs));

            return config;
        }

        /// <summary>
        /// Start continuous polling for a mapping - legacy method support
        /// </summary>
        public void StartContinuousPolling(string mappingName, string query, string destinationTopic, int intervalMs)
        {
            // For sub-100ms polling, create a dedicated high-frequency task instead of Timer
            // Windows Timer resolution is limited (~15ms minimum), so we use a Task loop for better precision
            if (intervalMs <= 100)
            {
                // Intervals of 100 ms or less use a loop instead of a timer. Each pass waits
                // intervalMs (at least 10 ms) after publishing, so the period is the operation time
                // plus that wait. After an error the loop waits 1 s before it retries.
                var fastPollingTask = Task.Run(async () =>
                {
                    try
                    {
                        // The condition is checked once per pass, and the loop ends only when
                        // _isRunning or the base token changes. ExecuteOpcUaOperationAsync and
                        // PublishToTopic catch their own failures, so a failed read is normally
                        // published as error JSON and the loop keeps its normal pace without the 1
                        // s back-off.
                        while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            try
                            {
                                // Execute the OPC UA operation
                                var result = await ExecuteOpcUaOperationAsync(query);
                                
                                // Publish the result
                                await PublishToTopic(destinationTopic, result);
                                
                                // Minimal delay for fast polling (use Task.Delay for precision)
                                await Task.Delay(Math.Max(intervalMs, 10), _cancellationTokenSource.Token); // 10ms minimum granularity
                            }
                            catch (OperationCanceledException)
                            {
                                // Cancellation during the delay ends the loop instead of being
                                // treated as an error.
                                break;
                            }
                            catch (Exception ex)
                            {
                                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OpcUaClient", "FastContinuousPolling",
                                    $"Error in fast continuous polling for mapping '{mappingName}': {ex.Message}");
                                
                                // On error, wait a bit longer before retrying
                                try
                                {
                                    // The back-off delay is also cancellable, so a stop request
                                    // does not have to wait out the full second.
                                    await Task.Delay(1000, _cancellationTokenSource.Token);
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
                        // Task was cancelled, clean exit
                    }
                    finally
                    {
                        // Logged on every exit path, whether through cancellation or the loop
                        // condition turning false.
                        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "OpcUaClient", "FastContinuousPolling",
                            $"Fast polling task for mapping '{mappingName}' has exited");
                    }
                }, _cancellationTokenSource.Token);
                
                // Store the task reference for cleanup in _fastPollingTasks dictionary
                _fastPollingTasks[mappingName] = fastPollingTask;
            }
            else
            {
                // Use Timer for slower polling intervals (> 100ms)
                var timer = new System.Threading.Timer(async _ =>
                {
                    // The callback is an async lambda, so the timer does not wait for a tick to
                    // finish, and with an operation slower than intervalMs the ticks overlap. A
                    // due time of TimeSpan.Zero makes the first tick run at once.
                    try
                    {
                        // Execute the OPC UA operation
                        var result = await ExecuteOpcUaOperationAsync(query);
                        
                        // Publish the result
                        await PublishToTopic(destinationTopic, result);
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "OpcUaClient", "ContinuousPolling",
                            $"Error in continuous polling for mapping '{mappingName}': {ex.Message}");
                    }
                }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(intervalMs));

                // Stored under the mapping name so StopAsync can find and dispose it.
                _continuousPollingTimers[mappingName] = timer;
            }
        }
    }
}
