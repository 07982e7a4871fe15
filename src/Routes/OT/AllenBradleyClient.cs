using System.Text;
using Newtonsoft.Json;
using TalroTix.LOT;
using TalroTix.Station;
using TalroTix.Routes.Base;
using System.Collections.Concurrent;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Allen Bradley client that extends OTRouteBase to gain continuous polling and cyclic publishing capabilities.
    /// Supports both legacy and tag-based configuration formats.
    /// </summary>
    public class AllenBradleyClient : OTRouteBase
    {
        /// <summary>
        /// Settings are fixed at construction; the adapter built in the base call receives the same
        /// instance, so later edits to this object are not reread here.
        /// </summary>
        private readonly AllenBradleyConfig _config;
        private readonly AllenBradleyAdapter _allenBradleyAdapter;
        
        // Continuous polling timers for cyclic mode
        private readonly ConcurrentDictionary<string, Timer> _continuousPollingTimers = new();
        
        // Cache for STRING values that have been parsed but not yet published
        // When a STRING tag is parsed, we cache the value here so PublishTag can use it
        private readonly ConcurrentDictionary<string, object> _stringValueCache = new();

        public AllenBradleyClient(AllenBradleyConfig config, string name)
        : base(new AllenBradleyAdapter(config, name), name)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _allenBradleyAdapter = (AllenBradleyAdapter)_adapter;
            
            // Disable batching so each tag gets its own message
            _disableBatching = true;
            
            Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "AllenBradleyClient",
                "Constructor",
                $"AllenBradleyClient '{name}' created for PLC at {config.IP}"
            );
        }

        /// <summary>
        /// Extracts AllenBradleyConfig from RouteProvider configuration.
        /// </summary>
        public static AllenBradleyConfig GetAllenBradleyConfig(RouteProvider route)
        {
            var config = route.Configs.FirstOrDefault(c => c.ConfigType.Equals("ALLEN_BRADLEY_CONFIG", StringComparison.OrdinalIgnoreCase));
            if (config == null)
            {
                throw new Exception($"ALLEN_BRADLEY_CONFIG not found in route {route.Name}");
            }

            var allenBradleyConfig = new AllenBradleyConfig();

            // Connection parameters
            if (config.Settings.TryGetValue("IP", out var ip))
            {
                allenBradleyConfig.IP = RouteHandler.ResolveConfigValue(ip) ?? "127.0.0.1";
            }

            if (config.Settings.TryGetValue("PORT", out var port))
            {
                var portValue = RouteHandler.ResolveConfigValue(port);
                if (int.TryParse(portValue, out int portNum))
                    allenBradleyConfig.Port = portNum;
            }

            // PLC Configuration
            if (config.Settings.TryGetValue("DEVICE_FAMILY", out var deviceFamily))
            {
                var deviceFamilyValue = RouteHandler.ResolveConfigValue(deviceFamily);
                if (int.TryParse(deviceFamilyValue, out int deviceFamilyNum))
                {
                    allenBradleyConfig.DeviceFamily = (AllenBradleyDeviceFamily)deviceFamilyNum;
                }
            }

            if (config.Settings.TryGetValue("SLOT", out var slot))
            {
                var slotValue = RouteHandler.ResolveConfigValue(slot);
                if (int.TryParse(slotValue, out int slotNum))
                    allenBradleyConfig.Slot = slotNum;
            }

            if (config.Settings.TryGetValue("PATH", out var path))
            {
                allenBradleyConfig.Path = RouteHandler.ResolveConfigValue(path) ?? "1,0";
            }

            if (config.Settings.TryGetValue("TIMEOUT", out var timeout))
            {
                var timeoutValue = RouteHandler.ResolveConfigValue(timeout);
                if (int.TryParse(timeoutValue, out int timeoutMs))
                    allenBradleyConfig.Timeout = timeoutMs;
            }

            return allenBradleyConfig;
        }

        // ==================== OTRouteBase Abstract Methods ====================

        /// <summary>
        /// Gets the size of a tag in bytes (address units = bytes for Allen Bradley).
        /// </summary>
        protected override int GetTagSizeInAddressUnits(OTTag tag)
        {
            // Size depends on data type
            return tag.DataType switch
            {
                OTDataType.BOOL => 1,   // Stored as byte
                OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,
                OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WORD => 2,
                OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.DWORD => 4,
                OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                OTDataType.TIME => 4,
                OTDataType.STRING => 88, // 4 bytes count + 84 bytes string
                _ => 1
            };
        }

        /// <summary>
        /// Extracts data for a specific tag from batch data.
        /// For Allen Bradley, batch data is the response for a single tag (not batched).
        /// </summary>
        protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            // Allen Bradley doesn't batch tags (each tag is separate), so just return the data
            return batchData;
        }

        /// <summary>
        /// Parses address tag to numeric for Allen Bradley.
        /// Allen Bradley uses string-based addresses, so this is not used for address parsing.
        /// </summary>
        protected override int ParseAddressNumeric(string address)
        {
            // Allen Bradley uses variable names, not numeric addresses
            return 0;
        }

        /// <summary>
        /// Parses tag value from byte array based on tag's data type.
        /// </summary>
        protected override object ParseTagValue(byte[] data, OTTag tag)
        {
            if (data == null || data.Length == 0)
            {
                // Empty or null data gives "" for STRING and TIME and 0 for the rest. Nothing is
                // cached on this path, so PublishTag publishes the value passed in, not a cached
                // string.
                return tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.TIME ? "" : 0;
            }

            try
            {
                // Handle TIME type specially (format as Allen Bradley time string)
                if (tag.DataType == OTDataType.TIME)
                {
                    if (data.Length >= 4)
                    {
                        var milliseconds = BitConverter.ToInt32(data, 0);
                        var formattedTime = FormatAllenBradleyTime(milliseconds);
                        
                        // CRITICAL: Cache the formatted time string so PublishTag can use it
                        _stringValueCache[tag.Name] = formattedTime;
                        
                        // Return 0 as a placeholder that will be properly cached and replaced in PublishTag
                        return 0;
                    }
                    // TIME data shorter than 4 bytes caches nothing. PublishTag then publishes
                    // this 0, or a leftover cached value if one is still present for the tag.
                    return 0;
                }

                // Handle STRING types (format as AB string per protocol documentation)
                if (tag.DataType == OTDataType.STRING)
                {
                    // Parse Allen Bradley string format according to protocol documentation
                    var stringValue = "";
                    if (_config.DeviceFamily == AllenBradleyDeviceFamily.Micro800)
                    {
                        // Micro800 Series: [length:byte][text]
                        // Read actual string length from first byte
                        if (data.Length >= 1)
                        {
                            var actualLength = data[0];
                            // A zero length, or a length byte larger than the bytes actually
                            // received, leaves the string empty rather than reading past the
                            // buffer. Example: data {3,'A','B'} is 3 bytes, but 1 + 3 = 4 are
                            // needed, so the result is "".
                            if (actualLength > 0 && data.Length >= 1 + actualLength)
                            {
                                stringValue = Encoding.ASCII.GetString(data, 1, actualLength);
                            }
                        }
                    }
                    else
                    {
                        // Logix Series: [count:UDINT][text]
                        // Read actual count from first 4 bytes as little-endian uint32
                        if (data.Length >= 4)
                        {
                            // The count is read as signed. A count with the top bit set becomes
                            // negative and fails the > 0 test, so the result is "".
                            var actualLength = BitConverter.ToInt32(data, 0);
                            // Example: count 5 needs at least 9 bytes; the 88-byte polled buffer
                            // holds up to 84 characters after the count.
                            if (actualLength > 0 && data.Length >= 4 + actualLength)
                            {
                                stringValue = Encoding.ASCII.GetString(data, 4, actualLength);
                            }
                        }
                    }
                    
                    // CRITICAL: Cache the formatted string so PublishTag can use it
                    _stringValueCache[tag.Name] = stringValue;
                    
                    // Return 0 as a placeholder that will be properly cached and replaced in PublishTag
                    return 0;
                }

                // Parse other data types
                object parsedValue = tag.DataType switch
                {
                    OTDataType.BOOL => data.Length >= 1 && data[0] != 0,
                    OTDataType.INT8 => (sbyte)data[0],
                    OTDataType.UINT8 => data[0],
                    OTDataType.INT16 => data.Length >= 2 ? BitConverter.ToInt16(data, 0) : 0,
                    OTDataType.UINT16 => data.Length >= 2 ? BitConverter.ToUInt16(data, 0) : 0,
                    OTDataType.INT32 => data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0,
                    OTDataType.UINT32 => data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : 0,
                    OTDataType.INT64 => data.Length >= 8 ? BitConverter.ToInt64(data, 0) : 0L,
                    OTDataType.UINT64 => data.Length >= 8 ? BitConverter.ToUInt64(data, 0) : 0L,
                    OTDataType.FLOAT => data.Length >= 4 ? BitConverter.ToSingle(data, 0) : 0.0f,
                    OTDataType.DOUBLE => data.Length >= 8 ? BitConverter.ToDouble(data, 0) : 0.0,
                    OTDataType.CHAR => ((char)data[0]).ToString(), // CHAR type parsed as string
                    _ => 0
                };

                return parsedValue;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "AllenBradleyClient",
                    nameof(ParseTagValue),
                    $"Error parsing tag {tag.Name}: {ex.Message}"
                );
                
                // Return appropriate default value
                return tag.DataType == OTDataType.STRING ? "" : 0;
            }
        }

        /// <summary>
        /// Publishes a tag value to MQTT, using cached string/time value if available.
        /// </summary>
        protected override void PublishTag(OTTag tag, object value)
        {
            // Check if this is a STRING or TIME type and if we have a cached value
            if (tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.TIME)
            {
                // If the tag is STRING or TIME but nothing is cached, the placeholder value is
                // published unchanged.
                if (_stringValueCache.TryGetValue(tag.Name, out var cachedValue))
                {
                    // Use the cached formatted value instead of the placeholder
                    base.PublishTag(tag, cachedValue);
                    
                    // Remove from cache after publishing
                    _stringValueCache.TryRemove(tag.Name, out _);
                    return;
                }
            }
            
            // For all other types or if no cached value, use the standard publish
            base.PublishTag(tag, value);
        }

        /// <summary>
        /// Tag writes name the tag's data type to the adapter, which needs it for the CIP type
        /// code, as the legacy path does.
        /// </summary>
        protected override string GetWriteParameterForAdapter(OTTag tag) => tag.DataType.ToString();

        /// <summary>CIP values are little-endian, whatever byte or word order the tag names (reads ignore them too).</summary>
        protected override byte[] ConvertValueToBytes(double value, OTTag tag)
        {
            var bytes = base.ConvertValueToBytes(value, tag);
            if (tag.ByteOrder == ByteOrder.BigEndian && BitConverter.IsLittleEndian)
                Array.Reverse(bytes);
            if (tag.WordOrder == WordOrder.LittleEndian && bytes.Length is 4 or 8)
                bytes = SwapWords(bytes);
            return bytes;
        }

        /// <summary>STRING tags are written in the family's string layout, CHAR as one byte.</summary>
        protected override byte[] ConvertStringToBytes(string value, OTTag tag) =>
            ConvertValueToAllenBradleyBytes(value, tag.DataType.ToString());

        /// <summary>
        /// Override StopAsync to clean up all continuous polling timers.
        /// </summary>
        public override async Task StopAsync()
        {
            await Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "AllenBradleyClient",
                nameof(StopAsync),
                $"Stopping Allen Bradley route '{this.Name}'..."
            );
            
            // Dispose all continuous polling timers
            var timerCount = _continuousPollingTimers.Count;
            // Timers are disposed before base.StopAsync runs, so no polling callback fires against
            // a route that is shutting down.
            foreach (var timer in _continuousPollingTimers.Values)
            {
                timer?.Dispose();
            }
            _continuousPollingTimers.Clear();
            
            await Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "AllenBradleyClient",
                nameof(StopAsync),
                $"Disposed {timerCount} continuous polling timers"
            );
            
            // Call base implementation to handle common cleanup
            await base.StopAsync();
            
            await Logger.LogEventAsync(
                Logger.Level.Information,
                Logger.Outcome.Success,
                "AllenBradleyClient",
                nameof(StopAsync),
                $"Allen Bradley route '{this.Name}' stopped successfully"
            );
        }

        // ==================== Legacy Support Methods ====================

        /// <summary>
        /// Executes Allen Bradley operations with parameter substitution support for legacy query-based configuration.
        /// </summary>
        protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object>? parameters = null)
        {
            try
            {
                var payload = dbEvent.Query;

                // --- TOPIC WILDCARD REPLACEMENT (Allen Bradley-specific) ---
                if (parameters != null && parameters.ContainsKey("topic"))
                {
                    var messageTopic = parameters["topic"].ToString() ?? "";
                    // Placeholders are substituted by position only, and only when the subscribed
                    // pattern and the incoming topic have the same segment count. Example: pattern
                    // "a/+/c" with topic "a/x/c" turns {topic[1]} into "x" and {+} into "x".
                    var sourceTopicParts = dbEvent.SourceTopic.Split('/');
                    var messageTopicParts = messageTopic.Split('/');
                    
                    // Replace pattern matching (position-based)
                    if (sourceTopicParts.Length == messageTopicParts.Length)
                    {
                        for (int i = 0; i < messageTopicParts.Length; i++)
                        {
                            var patternToReplace = $"{{topic[{i}]}}";
                            if (payload.Contains(patternToReplace))
                            {
                                payload = payload.Replace(patternToReplace, EscapeJsonText(messageTopicParts[i]));
                            }
                        }
                    
                        // Replace MQTT wildcard positions
                        if (payload.Contains("{+}"))
                        {
                            for (int i = 0; i < sourceTopicParts.Length; i++)
                            {
                                if (sourceTopicParts[i] == "+")
                                {
                                    // Only the first '+' position is used, but Replace changes
                                    // every {+} in the payload to that one segment.
                                    payload = payload.Replace("{+}", EscapeJsonText(messageTopicParts[i]));
                                    break;
                                }
                            }
                        }
                    }
                }
                
                if (parameters != null)
                {
                    // Topic placeholders are replaced before the general parameter replacement, so
                    // topic values are already in the text that ReplaceParameters sees.
                    payload = ParameterReplacer.ReplaceParameters(payload, parameters);
                }
                
                // Execute Allen Bradley operation with enhanced parameter handling
                var resultPayload = await ExecuteAllenBradleyOperationAsync(payload);

                // Publish result if destination topic is configured
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    // TOPIC MAPPING: Use wildcard-aware topic mapping for Allen Bradley operations
                    var sourceTopic = dbEvent.SourceTopic; // Subscribed topic pattern
                    var destinationTopic = dbEvent.DestinationTopic; // Destination pattern
                    // The concrete incoming topic comes from the "source_topic" parameter. When it
                    // is absent, an empty string is passed to the mapper.
                    var actualSourceTopic = parameters?.TryGetValue("source_topic", out var sourceTopicObj) == true ? 
                        sourceTopicObj?.ToString() ?? "" : "";
                    var dynamicDestTopic = TopicMapper.MapTopicWithMultipleWildcards(
                        sourceTopic, destinationTopic, actualSourceTopic);
                    
                    await PublishToTopic(dynamicDestTopic, resultPayload);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "AllenBradleyClient",
                    nameof(ExecuteLegacyQuery),
                    $"Failed to execute legacy query in route '{Name}': {ex.Message}"
                );
                // The exception is rethrown after logging. This differs from
                // ExecuteAllenBradleyOperationAsync, which turns errors into a JSON result
                // instead.
                throw;
            }
        }

        protected override async Task ExecuteLegacyQuery(string payload)
        {
            // The result JSON is discarded on this overload; nothing is published.
            await ExecuteAllenBradleyOperationAsync(payload);
        }

        /// <summary>
        /// Executes Allen Bradley operations (read/write variables) with enhanced parameter handling.
        /// </summary>
        private async Task<string> ExecuteAllenBradleyOperationAsync(string operationJson)
        {
            try
            {
                // A stopped route answers with an error JSON instead of touching the adapter.
                if (!_isRunning || _allenBradleyAdapter == null)
                {
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        route = Name,
                        error = "Route is stopped or adapter is not available",
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    });
                }

                // Check if the JSON is already in proper format (starts with {" )
                // If not, it's from a CleanJSON payload that needs conversion
                var jsonToProcess = operationJson;
                // Only text starting with {" (after leading whitespace) counts as proper JSON.
                // Anything else, including JSON that begins {  " with a space, goes through the
                // CleanJSON conversion.
                if (!operationJson.TrimStart().StartsWith("{\""))
                {
                    jsonToProcess = ParameterReplacer.ConvertCleanJsonToProperJson(operationJson);
                }

                // Parse the operation JSON
                var operationData = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsonToProcess);
                // Defaults apply only when a key is absent: operation READ, data_type INT. A key
                // present with a JSON null value would throw on ToString and come back as the
                // error JSON.
                var operationType = operationData.GetValueOrDefault("operation", "READ").ToString().ToUpper();
                var variableName = operationData.GetValueOrDefault("variable", "").ToString();
                var dataType = operationData.GetValueOrDefault("data_type", "INT").ToString().ToUpper();

                switch (operationType)
                {
                    case "READ":
                        // Read sizes come from the PLC type names (DINT, REAL, ...), not from
                        // OTDataType. Unknown names read 4 bytes and decode as DINT.
                        var dataSize = GetDataTypeSize(dataType);
                        var readData = await _allenBradleyAdapter.ReadAsync(variableName, dataSize, "SYMBOL");
                        var parsedValues = ParseAllenBradleyData(readData, dataType);
                        return FormatAllenBradleyResponse(operationType, variableName, parsedValues);

                    case "WRITE":
                        // Value is required for WRITE operations
                        if (!operationData.ContainsKey("value"))
                        {
                            throw new ArgumentException("Write operation requires 'value' field in the payload");
                        }
                        
                        var valueStr = operationData["value"].ToString();
                        // A whitespace-only value is rejected here, before any type conversion, so
                        // BOOL and CHAR never receive empty input.
                        if (string.IsNullOrWhiteSpace(valueStr))
                        {
                            throw new ArgumentException("Write operation 'value' field cannot be empty");
                        }
                        
                        var writeBytes = ConvertValueToAllenBradleyBytes(valueStr, dataType);
                        await _allenBradleyAdapter.WriteAsync(variableName, writeBytes, dataType);
                        // Success is reported as true because WriteAsync returned without
                        // throwing; any throw becomes the error JSON below.
                        return FormatAllenBradleyWriteResponse(operationType, variableName, true);

                    default:
                        throw new ArgumentException($"Unsupported Allen Bradley operation: {operationType}");
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(
                    Logger.Level.Error,
                    Logger.Outcome.Fail,
                    "AllenBradleyClient",
                    nameof(ExecuteAllenBradleyOperationAsync),
                    $"Error executing Allen Bradley operation: {ex.Message}"
                );
                
                return JsonConvert.SerializeObject(new
                {
                    success = false,
                    route = Name,
                    error = ex.Message,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
            }
        }

        /// <summary>
        /// Gets the size in bytes for an Allen Bradley data type.
        /// </summary>
        private int GetDataTypeSize(string dataType)
        {
            return dataType.ToUpper() switch
            {
                "BOOL" => 1,
                "SINT" or "BYTE" or "USINT" or "CHAR" => 1,
                "INT" or "UINT" or "WORD" or "WCHAR" => 2,
                "DINT" or "UDINT" or "DWORD" or "REAL" or "FLOAT" or "TIME" or "DATE" or "TOD" => 4,
                "LINT" or "ULINT" or "LWORD" or "LREAL" or "DOUBLE" => 8,
                "STRING" => 256, // Max string size
                _ => 4
            };
        }

        /// <summary>
        /// Parses Allen Bradley data bytes into typed values (for legacy queries).
        /// </summary>
        private object[] ParseAllenBradleyData(byte[] data, string dataType)
        {
            var values = new object[1]; // Single value per variable in Allen Bradley
            
            switch (dataType.ToUpper())
            {
                case "BOOL":
                    values[0] = data.Length >= 1 ? data[0] != 0 : false;
                    break;
                case "SINT":
                    // SINT and the numeric cases below index data without a length check. A short
                    // buffer throws, and the caller reports that as an error JSON.
                    values[0] = (sbyte)data[0];
                    break;
                case "BYTE" or "USINT":
                    values[0] = data[0];
                    break;
                case "INT":
                    values[0] = BitConverter.ToInt16(data, 0);
                    break;
                case "UINT" or "WORD":
                    values[0] = BitConverter.ToUInt16(data, 0);
                    break;
                case "DINT":
                    values[0] = BitConverter.ToInt32(data, 0);
                    break;
                case "UDINT" or "DWORD":
                    values[0] = BitConverter.ToUInt32(data, 0);
                    break;
                case "LINT":
                    values[0] = BitConverter.ToInt64(data, 0);
                    break;
                case "ULINT" or "LWORD":
                    values[0] = BitConverter.ToUInt64(data, 0);
                    break;
                case "REAL" or "FLOAT":
                    values[0] = BitConverter.ToSingle(data, 0);
                    break;
                case "LREAL" or "DOUBLE":
                    values[0] = BitConverter.ToDouble(data, 0);
                    break;
                case "CHAR":
                    values[0] = data.Length >= 1 ? ((char)data[0]).ToString() : "";
                    break;
                case "WCHAR":
                    values[0] = data.Length >= 2 ? Encoding.Unicode.GetString(data, 0, 2) : "";
                    break;
                case "DATE":
                    if (data.Length >= 4)
                    {
                        var dateValue = BitConverter.ToUInt32(data, 0);
                        // DATE is read as unsigned seconds since 1970-01-01 UTC. Example: 86400
                        // gives "1970-01-02".
                        values[0] = DateTimeOffset.FromUnixTimeSeconds((long)dateValue).UtcDateTime.ToString("yyyy-MM-dd");
                    }
                    else
                        values[0] = "1970-01-01";
                    break;
                case "TOD" or "TIME_OF_DAY":
                    if (data.Length >= 4) {
                        // TOD is milliseconds since midnight. Example: 3723004 gives
                        // "01:02:03.004". The hh format shows hours modulo 24, so values of one
                        // day or more lose the day part.
                        var tickValue = BitConverter.ToUInt32(data, 0);
                        var timeSpan = TimeSpan.FromMilliseconds(tickValue);
                        values[0] = timeSpan.ToString("hh\\:mm\\:ss\\.fff");
                    }
                    else
                        values[0] = "00:00:00.000";
                    break;
                case "TIME":
                    if (data.Length >= 4)
                    {
                        var timeValue = BitConverter.ToInt32(data, 0);
                        values[0] = FormatAllenBradleyTime(timeValue);
                    }
                    else
                        values[0] = "T#0ms";
                    break;
                case "STRING":
                    // STRING format per Allen Bradley documentation:
                    // Micro800 Series: [length:byte][text]
                    // Logix Series: [count:UDINT][text]
                    if (_config.DeviceFamily == AllenBradleyDeviceFamily.Micro800)
                    {
                        // Micro800: Read length from first byte
                        if (data.Length >= 1)
                        {
                            var actualLength = data[0];
                            if (actualLength > 0 && data.Length >= 1 + actualLength)
                            {
                                values[0] = Encoding.ASCII.GetString(data, 1, actualLength);
                            }
                            else
                            {
                                values[0] = "";
                            }
                        }
                        else
                        {
                            values[0] = "";
                        }
                    }
                    else
                    {
                        // Logix: Read count from first 4 bytes as little-endian uint32
                        if (data.Length >= 4)
                        {
                            var actualLength = BitConverter.ToInt32(data, 0);
                            if (actualLength > 0 && data.Length >= 4 + actualLength)
                            {
                                values[0] = Encoding.ASCII.GetString(data, 4, actualLength);
                            }
                            else
                            {
                                values[0] = "";
                            }
                        }
                        else
                        {
                            values[0] = "";
                        }
                    }
                    break;
                default:
                    // Unknown types decode as a 32-bit DINT, matching the 4-byte default size
                    // requested for the read.
                    values[0] = BitConverter.ToInt32(data, 0);
                    break;
            }
            
            return values;
        }

        /// <summary>
        /// Converts string value to Allen Bradley data bytes for write operations.
        /// </summary>
        private byte[] ConvertValueToAllenBradleyBytes(string value, string dataType)
        {
            switch (dataType.ToUpper())
            {
                case "BOOL":
                    // Accept: "true", "false", "1", "0" - case insensitive
                    var boolValue = value.ToLower().Trim();
                    if (boolValue == "true" || boolValue == "1")
                        return new byte[] { (byte)1 };
                    else if (boolValue == "false" || boolValue == "0")
                        return new byte[] { (byte)0 };
                    else
                        throw new ArgumentException($"Invalid BOOL value '{value}'. Expected: true, false, 1, or 0");
                        
                case "SINT":
                    // Parse throws FormatException or OverflowException on bad or out-of-range
                    // text. These messages are returned to the requester as the error field.
                    return new byte[] { (byte)sbyte.Parse(value) };
                    
                case "BYTE" or "USINT":
                    return new byte[] { byte.Parse(value) };
                    
                case "INT":
                    return BitConverter.GetBytes(short.Parse(value));
                    
                case "UINT" or "WORD":
                    return BitConverter.GetBytes(ushort.Parse(value));
                    
                case "DINT":
                    return BitConverter.GetBytes(int.Parse(value));
                    
                case "UDINT" or "DWORD":
                    return BitConverter.GetBytes(uint.Parse(value));
                    
                case "LINT":
                    return BitConverter.GetBytes(long.Parse(value));
                    
                case "ULINT" or "LWORD":
                    return BitConverter.GetBytes(ulong.Parse(value));
                    
                case "REAL" or "FLOAT":
                    // float.Parse and double.Parse use the current culture, so the decimal
                    // separator depends on the host locale.
                    return BitConverter.GetBytes(float.Parse(value));
                    
                case "LREAL" or "DOUBLE":
                    return BitConverter.GetBytes(double.Parse(value));
                    
                case "CHAR":
                    // Only the first character is sent, truncated to its low byte.
                    return new byte[] { (byte)(value.Length > 0 ? value[0] : '\0') };
                    
                case "WCHAR":
                    var wcharBytes = Encoding.Unicode.GetBytes(value.Length > 0 ? value.Substring(0, 1) : "\0");
                    if (wcharBytes.Length >= 2)
                        return new byte[] { wcharBytes[0], wcharBytes[1] };
                    else
                        return new byte[] { 0, 0 };
                        
                case "DATE":
                    // Value is a Unix timestamp in seconds
                    return BitConverter.GetBytes(uint.Parse(value));
                    
                case "TOD" or "TIME_OF_DAY":
                    // Value is the time of day in milliseconds
                    return BitConverter.GetBytes(uint.Parse(value));
                    
                case "STRING":
                    // Per Allen Bradley protocol documentation:
                    // Micro800: byte length (1 byte) + string data
                    // Logix: UDINT count (4 bytes) + string data
                    if (_config.DeviceFamily == AllenBradleyDeviceFamily.Micro800)
                    {
                        var stringBytes = Encoding.ASCII.GetBytes(value);
                        var micro800Result = new byte[1 + stringBytes.Length];
                        // The length is written as one byte, so strings over 255 bytes get a
                        // wrapped prefix that no longer matches the data written after it.
                        micro800Result[0] = (byte)stringBytes.Length;
                        Array.Copy(stringBytes, 0, micro800Result, 1, stringBytes.Length);
                        return micro800Result;
                    }
                    else
                    {
                        var stringBytes = Encoding.ASCII.GetBytes(value);
                        // The write buffer is always 86 bytes. Text is cut at 82 characters and
                        // the rest is zero-filled; the count holds the truncated length. Example:
                        // "HELLO" gives count 5 followed by 81 zero bytes.
                        var logixResult = new byte[86]; // Fixed 86 bytes for Logix: 4 byte count + 82 byte string
                        var countBytes = BitConverter.GetBytes((uint)Math.Min(stringBytes.Length, 82));
                        Array.Copy(countBytes, 0, logixResult, 0, 4);
                        var dataLength = Math.Min(stringBytes.Length, 82); // Max 82 characters
                        Array.Copy(stringBytes, 0, logixResult, 4, dataLength);
                        return logixResult;
                    }
                    
                case "TIME":
                    // Handle T#... format or milliseconds - convert to 32-bit DINT
                    if (value.StartsWith("T#", StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: "T#1m30s" parses to 90000 ms. Plain digits with no prefix are
                        // taken directly as milliseconds.
                        return BitConverter.GetBytes(ParseAllenBradleyTimeString(value));
                    }
                    return BitConverter.GetBytes(int.Parse(value));
                    
                default:
                    // Default to DINT
                    return BitConverter.GetBytes(int.Parse(value));
            }
        }

        /// <summary>
        /// Formats milliseconds into Allen Bradley time string format (e.g., T#1d2h3m4s5ms).
        /// </summary>
        private string FormatAllenBradleyTime(int milliseconds)
        {
            var totalMs = milliseconds;
            // Example: 93784005 ms becomes 1 day, 2 h, 3 m, 4 s and 5 ms, formatted as
            // "T#1d2h3m4s5ms".
            var days = totalMs / (24 * 60 * 60 * 1000);
            totalMs %= (24 * 60 * 60 * 1000);
            var hours = totalMs / (60 * 60 * 1000);
            totalMs %= (60 * 60 * 1000);
            var minutes = totalMs / (60 * 1000);
            totalMs %= (60 * 1000);
            var seconds = totalMs / 1000;
            var ms = totalMs % 1000;

            var timeParts = new List<string>();
            // Negative input gives negative parts that fail every > 0 test, so any negative
            // duration formats as "T#0ms".
            if (days > 0) timeParts.Add($"{days}d");
            if (hours > 0) timeParts.Add($"{hours}h");
            if (minutes > 0) timeParts.Add($"{minutes}m");
            if (seconds > 0) timeParts.Add($"{seconds}s");
            if (ms > 0) timeParts.Add($"{ms}ms");

            // Zero-valued units are omitted. Example: 60000 gives "T#1m", not "T#0d0h1m0s0ms".
            return timeParts.Count > 0 ? $"T#{string.Join("", timeParts)}" : "T#0ms";
        }

        /// <summary>
        /// Parses Allen Bradley time string format (e.g., T#1d2h3m4s5ms) to milliseconds.
        /// </summary>
        private int ParseAllenBradleyTimeString(string timeString)
        {
            var totalMs = 0;
            // The T# prefix is removed anywhere in the string, not just at the start. Unit letters
            // are matched case-sensitively in lowercase only.
            var input = timeString.Replace("T#", "", StringComparison.OrdinalIgnoreCase).Trim();
            
            var numberBuffer = "";
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                if (char.IsDigit(c))
                {
                    // Digits build up until a unit letter closes the number. A trailing number
                    // with no unit is dropped, and an unknown letter discards its number. Example:
                    // "T#5" gives 0.
                    numberBuffer += c;
                }
                else if (numberBuffer.Length > 0)
                {
                    var value = int.Parse(numberBuffer);
                    // There is no overflow check. int arithmetic is unchecked by default, so 25d
                    // wraps to a negative value.
                    if (c == 'd') totalMs += value * 24 * 60 * 60 * 1000;
                    else if (c == 'h') totalMs += value * 60 * 60 * 1000;
                    else if (c == 'm') 
                    {
                        // Check if next char is 's' for milliseconds
                        if (i + 1 < input.Length && input[i + 1] == 's')
                        {
                            totalMs += value;
                            i++; // Skip the 's'
                        }
                        else
                        {
                            totalMs += value * 60 * 1000; // minutes
                        }
                    }
                    else if (c == 's') totalMs += value * 1000;
                    numberBuffer = "";
                }
            }
            return totalMs;
        }

        /// <summary>
        /// Formats Allen Bradley response for MQTT publishing.
        /// </summary>
        private string FormatAllenBradleyResponse(string operation, string variable, object[] values)
        {
            return JsonConvert.SerializeObject(new
                {
                    success = true,
                    route = Name,
                    operation = operation,
                    variable = variable,
                    values = values,
                    timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                });
        }

        /// <summary>
        /// Formats Allen Bradley write operation response for MQTT publishing.
        /// </summary>
        private string FormatAllenBradleyWriteResponse(string operation, string variable, bool success)
        {
            return JsonConvert.SerializeObject(new
                        {
                            success = success,
                            route = Name,
                    operation = operation,
                            variable = variable,
                            timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                        });
        }

        /// <summary>
        /// Publishes payload to specified MQTT topic.
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
                {
                    try
                    {
                        var retain = false;
                        // The publish uses QoS 0 without retain. Failures are only logged, so the
                        // caller never sees them.
                        StationRuntime.SendPublishOfTopic(topic, payload, "AllenBradleyClient", 0, retain);
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(
                            Logger.Level.Error,
                            Logger.Outcome.Fail,
                            "AllenBradleyClient",
                            nameof(PublishToTopic),
                            $"Failed to publish to topic '{topic}': {ex.Message}"
                        );
            }
        }
    }

    /// <summary>
    /// Configuration class for Allen Bradley client.
    /// </summary>
    public class AllenBradleyConfig
    {
        public string IP { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 44818;
        public AllenBradleyDeviceFamily DeviceFamily { get; set; }
        public int Slot { get; set; }
        public string Path { get; set; } = "1,0";
        public int Timeout { get; set; } = 5000;
    }
}
