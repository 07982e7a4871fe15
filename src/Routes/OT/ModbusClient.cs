/*
 * Reads and writes MODBUS coils and registers for a route, turning raw register bytes into typed
 * tag values and JSON operation requests into adapter calls. On the tag path, ExtractTagData cuts
 * a tag's bytes from a batch, ParseTagValue normalises word and byte order before
 * DecodeHostNativeBytes converts them, and ConvertValueToBytes lays values out in the tag's order
 * for writing. On the query path, ExecuteLegacyQuery fills topic placeholders,
 * ExecuteModbusOperationAsync parses the JSON, calls the shared ModbusAdapter and builds a JSON
 * reply, and PublishToTopic sends it. StartContinuousPolling repeats a query on a task loop or a
 * timer, and GetModbusConfig builds settings with defaults.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalroTix.Routes.Base;
using TalroTix.LOT;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// MODBUS client that polls registers from MODBUS servers.
    /// </summary>
    public class ModbusClient : OTRouteBase
    {
        private readonly ModbusConfig _config;
        /// <summary>
        /// Typed reference to the same adapter the base class holds, used for the
        /// address-type-aware ReadAsync and WriteAsync calls in ExecuteModbusOperationAsync.
        /// </summary>
        private readonly ModbusAdapter _modbusAdapter;
        /// <summary>
        /// One timer per mapping name for polls slower than 100 ms; StopAsync disposes and clears
        /// them, while faster polls are kept in _fastPollingTasks instead.
        /// </summary>
        private readonly ConcurrentDictionary<string, Timer> _continuousPollingTimers = new ConcurrentDictionary<string, Timer>();

        public ModbusClient(ModbusConfig config, string name)
            : base(new ModbusAdapter(config, name), name)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // The cast relies on _adapter being the ModbusAdapter handed to the base constructor
            // above, which has already run by this point.
            _modbusAdapter = (ModbusAdapter)_adapter;
        }

        /// <summary>
        /// MODBUS transmits multi-register data in big-endian order.  Before
        /// decoding multi-byte tags the requested word and byte order is
        /// normalised to big-endian, and the byte array is then reversed on
        /// little-endian hosts so that BitConverter.ToUInt32/ToInt32/ToSingle
        /// produces the correct numeric value.
        /// </summary>
        protected override object ParseTagValue(byte[] data, OTTag tag)
        {
            // MODBUS registers are stored in two possible layouts, controlled
            // by the independent ByteOrder (within a 2-byte register) and
            // WordOrder (which of two registers comes first) tag attributes:
            //
            //   word_order   byte_order   behaviour
            //   ──────────   ──────────   ───────────────────────────────
            //   BigEndian    BigEndian    standard Modbus — no swap
            //   BigEndian    LittleEndian swap bytes within each register
            //   LittleEndian BigEndian    swap word order
            //   LittleEndian LittleEndian swap words AND bytes
            //
            // Only the combos that actually need work are normalised to
            // canonical big-endian here.
            if (data.Length < 2 || tag.DataType is OTDataType.BOOL or OTDataType.UINT8 or OTDataType.INT8 or OTDataType.STRING or OTDataType.WSTRING)
                return base.ParseTagValue(data, tag);

            // Data under 2 bytes and one-byte or string types have already gone to the base
            // untouched; the rest is copied so the in-place swaps below never rearrange the
            // caller's bytes.
            var normalized = (byte[])data.Clone();
            // Word swapping needs at least two registers, and SwapWordsInPlace only acts on
            // exactly 4 or 8 bytes. Example for UINT32 0x12345678 with low word first: received 56
            // 78 12 34 becomes 12 34 56 78.
            if (data.Length >= 4 && tag.WordOrder == WordOrder.LittleEndian)
                SwapWordsInPlace(normalized);               // undo non-standard word order → Modbus big-endian words
            // Runs after the word swap; for a little/little tag the two swaps together turn
            // received 78 56 34 12 back into 12 34 56 78.
            if (tag.ByteOrder == ByteOrder.LittleEndian)
                SwapBytesInEachWordInPlace(normalized);     // undo non-standard byte order within each register

            // Reversing the canonical array puts the least significant byte first, so 12 34 56 78
            // becomes 78 56 34 12, which BitConverter.ToUInt32 reads as 0x12345678; big-endian
            // hosts read the canonical order directly.
            if (BitConverter.IsLittleEndian)
                Array.Reverse(normalized);   // convert Modbus big-endian → host little-endian

            return DecodeHostNativeBytes(normalized, tag);
        }

        /// <summary>
        /// Decodes a byte array that is already in host-native byte order
        /// (i.e. the output of the two normalisation steps + the
        /// Array.Reverse on little-endian hosts).
        /// </summary>
        private static object DecodeHostNativeBytes(byte[] data, OTTag tag)
        {
            // Minimum byte count per type; any type not listed maps to 0, skips the length check
            // and falls through to the final switch.
            var expectedSize = tag.DataType switch
            {
                OTDataType.INT16  or OTDataType.UINT16 or OTDataType.WCHAR or OTDataType.DATE or OTDataType.WORD => 2,
                OTDataType.INT32  or OTDataType.UINT32 or OTDataType.FLOAT  or OTDataType.TIME or OTDataType.TOD  or OTDataType.DWORD => 4,
                OTDataType.INT64  or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                _ => 0
            };
            // Too little data is logged without awaiting and decoded as 0 instead of throwing,
            // e.g. a FLOAT tag that received only 2 bytes.
            if (expectedSize > 0 && data.Length < expectedSize)
            {
                _ = Station.Logger.LogEventAsync(Station.Logger.Level.Warning, Station.Logger.Outcome.Fail, nameof(ModbusClient), nameof(ParseTagValue),
                    $"Tag '{tag.Name}': expected {expectedSize} bytes for {tag.DataType} but received {data.Length} bytes. " +
                    $"Verify DATA_TYPE matches the register layout.");
                // The caller gets an int 0 here whatever the tag's declared type is.
                return 0;
            }
            // Numeric types come back as their native boxed type; WORD, DWORD, LWORD, WCHAR and
            // TOD come back as strings. Example: DWORD 0x12345678 prints as 16#1234_5678, TOD
            // 3723004 ms prints as 01:02:03.004, and WCHAR reads the reversed bytes as UTF-16
            // little-endian, so register 0x0041 gives A.
            return tag.DataType switch
            {
                OTDataType.INT16  => BitConverter.ToInt16(data, 0),
                OTDataType.UINT16 => BitConverter.ToUInt16(data, 0),
                OTDataType.INT32  => BitConverter.ToInt32(data, 0),
                OTDataType.UINT32 => BitConverter.ToUInt32(data, 0),
                OTDataType.INT64  => BitConverter.ToInt64(data, 0),
                OTDataType.UINT64 => BitConverter.ToUInt64(data, 0),
                OTDataType.FLOAT  => BitConverter.ToSingle(data, 0),
                OTDataType.DOUBLE => BitConverter.ToDouble(data, 0),
                OTDataType.WORD   => $"16#{BitConverter.ToUInt16(data, 0):X4}",
                OTDataType.DWORD  => $"16#{BitConverter.ToUInt32(data, 0) >> 16:X4}_{BitConverter.ToUInt32(data, 0) & 0xFFFF:X4}",
                OTDataType.LWORD  => $"16#{BitConverter.ToUInt64(data, 0) >> 48:X4}_{BitConverter.ToUInt64(data, 0) >> 32 & 0xFFFF:X4}_{BitConverter.ToUInt64(data, 0) >> 16 & 0xFFFF:X4}_{BitConverter.ToUInt64(data, 0) & 0xFFFF:X4}",
                OTDataType.WCHAR  => Encoding.Unicode.GetString(data, 0, 2),
                OTDataType.TIME   => BitConverter.ToInt32(data, 0),
                OTDataType.DATE   => BitConverter.ToUInt16(data, 0),
                OTDataType.TOD    => TimeSpan.FromMilliseconds(BitConverter.ToUInt32(data, 0)).ToString(@"hh\:mm\:ss\.fff"),
                _                 => 0
            };
        }

        /// <summary>
        /// Write-side counterpart of the multi-byte read normalisation above.
        /// The value is first converted with big-endian byte order; the
        /// requested tag.ByteOrder / tag.WordOrder then determine which
        /// non-standard layouts the value is written in (so a PLC configured
        /// LittleEndian/LittleEndian receives the swapped form).
        /// </summary>
        protected override byte[] ConvertValueToBytes(double value, OTTag tag)
        {
            // 1-byte and string-like tags have no multi-byte layout — behave
            // exactly as before.
            if (tag.DataType is OTDataType.BOOL or OTDataType.UINT8 or OTDataType.INT8 or OTDataType.STRING or OTDataType.WSTRING)
                return base.ConvertValueToBytes(value, tag);

            // Build the canonical big-endian representation first.
            var savedByteOrder = tag.ByteOrder;
            // The tag's layout attributes are changed in place only for the base conversion and
            // restored in finally, so the tag is left as it was even when the base throws.
            var savedWordOrder = tag.WordOrder;
            tag.ByteOrder = ByteOrder.BigEndian;   // force the inner numeric conversion to big-endian
            tag.WordOrder = WordOrder.BigEndian;   // the word order is applied below, not by the base
            byte[] bigEndian;
            try
            {
                // With both orders forced to BigEndian the base yields the canonical Modbus
                // layout, e.g. UINT32 0x12345678 as 12 34 56 78.
                bigEndian = base.ConvertValueToBytes(value, tag);
            }
            finally
            {
                tag.ByteOrder = savedByteOrder;
                tag.WordOrder = savedWordOrder;
            }

            // Apply the requested layout.
            if (savedByteOrder == ByteOrder.LittleEndian)
                SwapBytesInEachWordInPlace(bigEndian);   // little-endian bytes within each 2-byte register
            // tag.WordOrder has already been restored and equals the saved value. For
            // little/little, 12 34 56 78 becomes 34 12 78 56 after the byte swap and 78 56 34 12
            // after this word swap; ParseTagValue undoes both.
            if (bigEndian.Length >= 4 && tag.WordOrder == WordOrder.LittleEndian)
                SwapWordsInPlace(bigEndian);              // little-endian word (low-word-first) order

            // The array the base produced is returned, rearranged in place.
            return bigEndian;
        }

        /// <summary>Swaps register order for 4-byte (two registers) or 8-byte (four registers) values.</summary>
        private static void SwapWordsInPlace(byte[] data)
        {
            // Exchanges whole 2-byte registers: 4 bytes R0 R1 become R1 R0, and 8 bytes R0 R1 R2
            // R3 become R3 R2 R1 R0; any other length is left untouched. Applying it twice
            // restores the input, which lets the read and write paths share it.
            if (data.Length == 4)
            {
                (data[0], data[2]) = (data[2], data[0]);
                (data[1], data[3]) = (data[3], data[1]);
            }
            else if (data.Length == 8)
            {
                (data[0], data[6]) = (data[6], data[0]);
                (data[1], data[7]) = (data[7], data[1]);
                (data[2], data[4]) = (data[4], data[2]);
                (data[3], data[5]) = (data[5], data[3]);
            }
        }

        /// <summary>Swaps the two bytes inside each 2-byte register.</summary>
        private static void SwapBytesInEachWordInPlace(byte[] data)
        {
            // Steps two bytes at a time; an odd trailing byte has no partner and stays in place.
            // Like the word swap, it is its own inverse.
            for (var i = 0; i + 1 < data.Length; i += 2)
                (data[i], data[i + 1]) = (data[i + 1], data[i]);
        }

        /// <summary>
        /// Extracts tag data from a MODBUS batch, handling the 2:1 byte mapping.
        /// Each MODBUS register = 16 bits = 2 bytes, but MODBUS addresses register indices.
        /// Converts byte offsets to register indices before extraction.
        /// </summary>
        protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            // Tag and batch start addresses are compared as numbers; how the difference maps into
            // batchData depends on whether one address holds one bit or one 16-bit register.
            var modbusAddress = ParseAddressNumeric(tag.Address);
            // A missing address type becomes an empty string and therefore takes the register
            // branch.
            var addressType = tag.AddressType?.ToUpper() ?? "";

            // Handle bit-level data (coils and discrete inputs - 1 bit per address)
            if (addressType is "COIL" or "COILS" or "DISCRETE_INPUT" or "DISCRETE_INPUTS")
            {
                // Coil and discrete-input batches pack eight addresses per byte, lowest address in
                // bit 0. Example: batch start 10 and tag address 19 give offset 9, byte 1, bit 1.
                var bitOffset = modbusAddress - batch.StartAddressNumeric;
                var byteIndex = bitOffset / 8;
                var bitIndex = bitOffset % 8;

                // Out-of-range bits throw instead of returning a default value.
                if (byteIndex >= batchData.Length)
                    throw new IndexOutOfRangeException(
                        $"Tag {tag.Name} data exceeds batch bounds. " +
                        $"BitOffset: {bitOffset}, ByteIndex: {byteIndex}, BatchLength: {batchData.Length}");

                // The bit is returned as a one-byte 0 or 1 array, the same shape the BOOL register
                // path below returns.
                var bitValue = (batchData[byteIndex] & (1 << bitIndex)) != 0;
                return new byte[] { (byte)(bitValue ? 1 : 0) };
            }
            else
            {
                // Handle register-based data
                // Convert address difference to byte offset (multiply by 2 for 16-bit registers)
                var modbusRegisterOffset = (modbusAddress - batch.StartAddressNumeric) * 2; // Convert to byte offset

                // Each 16-bit register address unit holds 2 bytes.
                var byteSize = GetTagSizeInAddressUnits(tag) * 2;

                // Example: batch start 40, tag address 42 and a two-register tag give offset 4 and
                // size 4, so batchData must hold at least 8 bytes.
                if (modbusRegisterOffset + byteSize > batchData.Length)
                    throw new IndexOutOfRangeException(
                        $"Tag {tag.Name} data exceeds batch bounds. " +
                        $"Offset: {modbusRegisterOffset}, Size: {byteSize}, BatchLength: {batchData.Length}");

                var tagData = new byte[byteSize];
                // The copied registers stay in wire order; ParseTagValue does the word and byte
                // reordering later.
                Array.Copy(batchData, modbusRegisterOffset, tagData, 0, byteSize);

                // BOOL bit extraction
                if (tag.BitAddress >= 0 && tag.DataType == OTDataType.BOOL)
                {
                    // The first byte of the register is its high byte, so BitAddress 0 is the
                    // lowest bit of the second byte and BitAddress 15 the highest bit of the
                    // first. Example: bytes 0x00 0x08 with BitAddress 3 give 1.
                    var word = (ushort)((tagData[0] << 8) | tagData[1]);
                    var bitSet = (word >> tag.BitAddress & 1) == 1;
                    return new byte[] { (byte)(bitSet ? 1 : 0) };
                }

                // Non-BOOL tags, and BOOL tags with a negative BitAddress, get the raw register
                // bytes.
                return tagData;
            }
        }

        /// <summary>
        /// Dispose all timers in collections
        /// </summary>
        public override async Task StopAsync()
        {
            // Timers are disposed before the base stop runs, and the dictionary is cleared so a
            // later StartContinuousPolling starts with no entries.
            foreach (var timer in _continuousPollingTimers.Values)
            {
                timer?.Dispose();
            }
            _continuousPollingTimers.Clear();
            await base.StopAsync();
        }

        /// <summary>
        /// Legacy single-query execution - kept for backward compatibility.
        /// </summary>
        protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object>? parameters = null)
        {

            try
            {
                // Replace wildcards in query with actual topic values
                var query = dbEvent.Query;
                // Topic placeholders are filled only when a topic parameter is present.
                if (parameters != null && parameters.ContainsKey("topic"))
                {
                    var actualTopic = (parameters["topic"].ToString() ?? "");
                    var sourceTopic = dbEvent.SourceTopic;
                    
                    // Split topics into segments
                    var sourceSegments = sourceTopic.Split('/');
                    var actualSegments = actualTopic.Split('/');
                    
                    // Replace wildcards in query with actual topic segments
                    if (sourceSegments.Length == actualSegments.Length)
                    {
                        // Segments are matched by position, so substitution happens only when both
                        // topics have the same number of segments. Example: source plant/+/temp
                        // and actual plant/line1/temp turn {topic[1]} into line1.
                        for (int i = 0; i < actualSegments.Length; i++)
                        {
                            var wildcardPlaceholder = $"{{topic[{i}]}}";
                            // Each segment is JSON-escaped before insertion because the query is
                            // parsed as JSON afterwards.
                            if (query.Contains(wildcardPlaceholder))
                                query = query.Replace(wildcardPlaceholder, EscapeJsonText(actualSegments[i]));
                        }
                        
                        // Also replace {+} with the segment at the first '+' wildcard position
                        if (query.Contains("{+}"))
                        {
                            // {+} takes the actual segment at the first '+' in the source topic;
                            // with source plant/+/+ and actual plant/a/b it becomes a.
                            for (int i = 0; i < sourceSegments.Length; i++)
                            {
                                if (sourceSegments[i] == "+")
                                {
                                    query = query.Replace("{+}", EscapeJsonText(actualSegments[i]));
                                    break; // Only the first '+' wildcard is used
                                }
                            }
                        }
                    }
                }
                
                // Also replace other parameters
                if (parameters != null)
                    query = ParameterReplacer.ReplaceParameters(query, parameters);
                
                // Failures inside the operation come back as a JSON payload with success false
                // instead of an exception, and that payload is still published below.
                var response = await ExecuteModbusOperationAsync(query);
                
                // Without a destination topic the response is dropped.
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    var sourceTopic = dbEvent.SourceTopic;
                    var destinationTopic = dbEvent.DestinationTopic;
                    
                    // Handle multiple wildcards
                    var actualTopic = (parameters != null && parameters.TryGetValue("source_topic", out var sourceTopicValue) ? sourceTopicValue?.ToString() : null) ?? "";
                    // The mapping uses the source_topic parameter, not topic; when it is absent an
                    // empty actual topic is passed to the mapper.
                    var mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(sourceTopic, destinationTopic, actualTopic);
                    await PublishToTopic(mappedTopic, response);
                }
            }
            catch (Exception ex)
            {
                await Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, nameof(ModbusClient), nameof(ExecuteLegacyQuery), $"Failed to execute legacy query in route '{Name}': {ex.Message}");
                // Rethrows after logging so the caller sees the failure as well.
                throw;
            }
        }

        /// <summary>
        /// Executes legacy query from payload format.
        /// </summary>
        protected override async Task ExecuteLegacyQuery(string payload)
        {

            // The response JSON from this path is not published.
            await ExecuteModbusOperationAsync(payload);
        }

        /// <summary>
        /// Executes a MODBUS operation from JSON (CleanJson to ProperJson inside parsing block).
        /// </summary>
        private async Task<string> ExecuteModbusOperationAsync(string operationJson)
        {

            try
            {
                // Convert CleanJson to ProperJson
                var convertedJson = operationJson;
                // Input that begins with {" after leading whitespace is taken as standard JSON;
                // anything else goes through the clean-JSON conversion first.
                if (!operationJson.TrimStart().StartsWith("{\""))
                    convertedJson = ParameterReplacer.ConvertCleanJsonToProperJson(operationJson);

                // Arrays inside the request arrive as JArray values and scalars as their JSON
                // types, which is why the reads below go through ToString.
                var operationData = JsonConvert.DeserializeObject<Dictionary<string, object>>(convertedJson);
                // Defaults are READ_HOLDING_REGISTERS, start address 0 and count 1; the operation
                // name is upper-cased, so its letter case in the request does not matter.
                var operationType = operationData.GetValueOrDefault("operation", "READ_HOLDING_REGISTERS").ToString().ToUpper();
                // ushort.Parse rejects negatives and values above 65535; like every exception in
                // this method, that ends in the error response built by the catch block.
                var startAddress = ushort.Parse(operationData.GetValueOrDefault("start_address", "0").ToString());
                var count = ushort.Parse(operationData.GetValueOrDefault("count", "1").ToString());

                // Map operation to configured address type
                var addressType = operationType switch
                {
                    "READ_COILS" => "COIL",
                    "READ_DISCRETE_INPUTS" => "DISCRETE_INPUT",
                    "READ_HOLDING_REGISTERS" => "HOLDING_REGISTER",
                    "READ_INPUT_REGISTERS" => "INPUT_REGISTER",
                    "WRITE_SINGLE_COIL" => "COIL",
                    "WRITE_SINGLE_REGISTER" => "HOLDING_REGISTER",
                    "WRITE_MULTIPLE_COILS" => "COIL",
                    "WRITE_MULTIPLE_REGISTERS" => "HOLDING_REGISTER",
                    _ => "HOLDING_REGISTER"
                };

                // Enum.Parse throws for names outside ModbusOperation, and parsed names without a
                // case reach the default throw; both end in the catch block.
                switch (Enum.Parse<ModbusOperation>(operationType))
                {
                    case ModbusOperation.READ_COILS:
                    case ModbusOperation.READ_DISCRETE_INPUTS:
                        var boolData = await _modbusAdapter.ReadAsync(startAddress.ToString(), count, addressType);
                        // Unpacks exactly count flags, lowest address in bit 0 of the first byte.
                        var boolValues = ConvertBytesToBools(boolData, count);
                        return FormatModbusResponse(operationType, startAddress, boolValues);

                    case ModbusOperation.READ_HOLDING_REGISTERS:
                    case ModbusOperation.READ_INPUT_REGISTERS:
                        var regData = await _modbusAdapter.ReadAsync(startAddress.ToString(), count, addressType);
                        // Registers are decoded high byte first into plain ushort values, with no
                        // tag typing applied.
                        var regValues = ConvertBytesToRegisters(regData);
                        return FormatModbusResponse(operationType, startAddress, regValues);

                    case ModbusOperation.WRITE_SINGLE_COIL:
                        // Accepts true or false in any letter case; a JSON boolean arrives as a
                        // bool whose ToString gives True or False.
                        var singleBoolValue = bool.Parse(operationData.GetValueOrDefault("value", "false").ToString());
                        // A single coil is sent as one byte holding 0 or 1.
                        await _modbusAdapter.WriteAsync(startAddress.ToString(), new[] { (byte)(singleBoolValue ? 1 : 0) }, addressType);
                        return FormatModbusWriteResponse(operationType, startAddress, 1, true);

                    case ModbusOperation.WRITE_SINGLE_REGISTER:
                        // The value must fit in 0 to 65535 and is written high byte first.
                        ushort regValue = ushort.Parse(operationData.GetValueOrDefault("value", "0").ToString());
                        var regBytes = ConvertRegistersToBytes(new[] { regValue });
                        await _modbusAdapter.WriteAsync(startAddress.ToString(), regBytes, addressType);
                        return FormatModbusWriteResponse(operationType, startAddress, 1, true);

                    case ModbusOperation.WRITE_MULTIPLE_COILS:
                        var coilValues = ParseValuesToBools(operationData.GetValueOrDefault("values", ""));
                        var coilBytes = ConvertBoolsToBytes(coilValues);
                        await _modbusAdapter.WriteAsync(startAddress.ToString(), coilBytes, addressType);
                        // The reported count is the number of parsed values, not a count field
                        // from the request.
                        return FormatModbusWriteResponse(operationType, startAddress, (ushort)coilValues.Length, true);

                    case ModbusOperation.WRITE_MULTIPLE_REGISTERS:
                        var registerValues = ParseValuesToUshorts(operationData.GetValueOrDefault("values", ""));
                        var registerBytes = ConvertRegistersToBytes(registerValues);
                        await _modbusAdapter.WriteAsync(startAddress.ToString(), registerBytes, addressType);
                        return FormatModbusWriteResponse(operationType, startAddress, (ushort)registerValues.Length, true);

                    default:
                        throw new ArgumentException($"Unsupported MODBUS operation: {operationType}");
                }
            }
            catch (Exception ex)
            {
                await Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, nameof(ModbusClient), nameof(ExecuteModbusOperationAsync), $"Error executing MODBUS operation: {ex.Message}");
                // The error payload keeps the route name and timestamp format of the success
                // replies and is returned instead of thrown.
                return JsonConvert.SerializeObject(new { success = false, route = Name, error = ex.Message, timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ") });
            }
        }

        /// <summary>
        /// Bits are read LSB-first: byte 0x05 with count 3 gives true, false, true. If bytes holds
        /// fewer than count bits, the remaining entries stay false.
        /// </summary>
        private bool[] ConvertBytesToBools(byte[] bytes, int count)
        {
            var result = new bool[count];
            for (int i = 0; i < count && i < bytes.Length * 8; i++)
            {
                result[i] = (bytes[i / 8] & (1 << i % 8)) != 0;
            }
            return result;
        }

        /// <summary>
        /// The inverse packing; the length rounds up, so 10 flags need 2 bytes, and true, false,
        /// true gives 0x05.
        /// </summary>
        private byte[] ConvertBoolsToBytes(bool[] bools)
        {
            var bytes = new byte[(bools.Length + 7) / 8];
            for (int i = 0; i < bools.Length; i++)
            {
                if (bools[i]) bytes[i / 8] |= (byte)(1 << i % 8);
            }
            return bytes;
        }

        private ushort[] ParseValuesToUshorts(object valuesObj)
        {
            // Null or blank input yields an empty array, so a write with no values sends zero
            // bytes.
            if (valuesObj == null || (valuesObj is string valuesText && string.IsNullOrWhiteSpace(valuesText)))
                return Array.Empty<ushort>();
            
            if (valuesObj is Newtonsoft.Json.Linq.JArray jArray)
            {
                // Convert.ToUInt16 throws for any element outside 0 to 65535, which ends in the
                // caller's catch block.
                return jArray.Select(t => Convert.ToUInt16(t)).ToArray();
            }
            
            var valuesStr = valuesObj.ToString().Trim();
            
            // Handle JSON array string format like "[16416, 16417]"
            if (valuesStr.StartsWith("["))
            {
                // A JSON array literal passed as a string; a literal null deserializes to null and
                // becomes an empty array.
                return JsonConvert.DeserializeObject<ushort[]>(valuesStr) ?? Array.Empty<ushort>();
            }
            
            // Handle comma-separated string format like "16416, 16417"
            return valuesStr.Split(',').Select(v => ushort.Parse(v.Trim())).ToArray();
        }

        /// <summary>
        /// Mirrors ParseValuesToUshorts for coils; in the comma-separated form each item goes
        /// through bool.Parse and must be true or false.
        /// </summary>
        private bool[] ParseValuesToBools(object valuesObj)
        {
            if (valuesObj == null || (valuesObj is string valuesText && string.IsNullOrWhiteSpace(valuesText)))
                return Array.Empty<bool>();
            
            if (valuesObj is Newtonsoft.Json.Linq.JArray jArray)
            {
                return jArray.Select(t => Convert.ToBoolean(t)).ToArray();
            }
            
            var valuesStr = valuesObj.ToString().Trim();
            
            // Handle JSON array string format like "[true, false, true]"
            if (valuesStr.StartsWith("["))
            {
                return JsonConvert.DeserializeObject<bool[]>(valuesStr) ?? Array.Empty<bool>();
            }
            
            // Handle comma-separated string format like "True, False, True"
            return valuesStr.Split(',').Select(v => bool.Parse(v.Trim())).ToArray();
        }

        /// <summary>
        /// Consumes two bytes per register, high byte first: 0x12 0x34 gives 0x1234. An odd
        /// trailing byte is ignored.
        /// </summary>
        private ushort[] ConvertBytesToRegisters(byte[] bytes)
        {
            var registers = new ushort[bytes.Length / 2];
            for (int i = 0; i < registers.Length; i++)
            {
                // MODBUS sends data in big-endian format, so use proper byte ordering
                if (BitConverter.IsLittleEndian)
                {
                    // Convert from big-endian (network) to little-endian (system)
                    registers[i] = (ushort)((bytes[i * 2] << 8) | bytes[i * 2 + 1]);
                }
                else
                {
                    // On a big-endian host the native read already matches the wire order.
                    registers[i] = BitConverter.ToUInt16(bytes, i * 2);
                }
            }
            return registers;
        }

        private byte[] ConvertRegistersToBytes(ushort[] registers)
        {
            var bytes = new byte[registers.Length * 2];
            for (int i = 0; i < registers.Length; i++)
            {
                // BitConverter.GetBytes returns host order, so little-endian hosts exchange the
                // two bytes; 0x1234 is sent as 0x12 0x34 either way.
                var regBytes = BitConverter.GetBytes(registers[i]);
                // Convert to big-endian format for MODBUS transmission
                if (BitConverter.IsLittleEndian)
                {
                    // Convert from little-endian (system) to big-endian (network)
                    bytes[i * 2] = regBytes[1];      // High byte first
                    bytes[i * 2 + 1] = regBytes[0];  // Low byte second
                }
                else
                {
                    // System is already big-endian, keep as is
                    bytes[i * 2] = regBytes[0];
                    bytes[i * 2 + 1] = regBytes[1];
                }
            }
            return bytes;
        }

        /// <summary>
        /// Keys are address_ plus the absolute address. startAddress + i is an int, so a start of
        /// 65535 with two values gives address_65535 and address_65536.
        /// </summary>
        private string FormatModbusResponse(string operation, ushort startAddress, bool[] values)
        {
            var response = new Dictionary<string, object>();
            for (int i = 0; i < values.Length; i++)
            {
                response[$"address_{startAddress + i}"] = values[i];
            }

            // count is values.Length, which for coil reads equals the requested count because
            // ConvertBytesToBools always returns that many entries.
            return JsonConvert.SerializeObject(new
            {
                success = true,
                route = Name,
                operation = operation,
                start_address = startAddress,
                count = values.Length,
                values = response,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        /// <summary>
        /// Same layout as the bool overload, with each register as an unsigned number; here count
        /// is the adapter reply length divided by 2.
        /// </summary>
        private string FormatModbusResponse(string operation, ushort startAddress, ushort[] values)
        {
            var response = new Dictionary<string, object>();
            for (int i = 0; i < values.Length; i++)
            {
                response[$"address_{startAddress + i}"] = values[i];
            }

            return JsonConvert.SerializeObject(new
            {
                success = true,
                route = Name,
                operation = operation,
                start_address = startAddress,
                count = values.Length,
                values = response,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        private string FormatModbusWriteResponse(string operation, ushort startAddress, ushort count, bool success)
        {
            // Write replies carry no values. Every call above passes success as true, because
            // failures go to the catch block instead.
            return JsonConvert.SerializeObject(new
            {
                success = success,
                route = Name,
                operation = operation,
                start_address = startAddress,
                count = count,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            });
        }

        /// <summary>
        /// Publishing is synchronous; failures are logged and not rethrown, so a polling loop keeps
        /// running after a failed publish.
        /// </summary>
        private async Task PublishToTopic(string topic, string payload)
        {
            try
            {
                Station.StationRuntime.SendPublishOfTopic(
                    topic:   topic,
                    payload: payload,
                    clientid: nameof(ModbusClient));
            }
            catch (Exception ex)
            {
                await Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, nameof(ModbusClient), nameof(PublishToTopic), $"Failed to publish to topic '{topic}': {ex.Message}");
            }
        }

        public static int ParseScheduleToSeconds(string schedule)
        {
            // Integer division truncates: 1500 ms gives 1, and anything under 1000 ms gives 0.
            return ParseScheduleToMilliseconds(schedule) / 1000;
        }

        /// <summary>
        /// Gets Modbus configuration from RouteProvider using the standard MODBUS_CONFIG type.
        /// </summary>
        public static ModbusConfig GetModbusConfig(RouteProvider route)
        {
            // The first config whose type matches MODBUS_CONFIG in any letter case is used; a
            // route with none throws.
            var modbusConfig = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("MODBUS_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (modbusConfig == null)
                throw new Exception($"MODBUS_CONFIG not found in route {route.Name}");

            var settings = modbusConfig.Settings;
            var config = new ModbusConfig();

            // Check connection type
            var connectionType = RouteHandler.GetResolvedSetting(settings, "CONNECTION_TYPE", "TCP")?.ToUpper() ?? "TCP";
            // Any CONNECTION_TYPE other than SERIAL, including unknown values, selects TCP.
            config.ConnectionType = connectionType == "SERIAL"
                ? ModbusConnectionType.SERIAL
                : ModbusConnectionType.TCP;

            // TCP-specific settings — HOST is a fallback alias for IP
            if (config.ConnectionType == ModbusConnectionType.TCP)
            {
                // IP takes precedence over HOST, which takes precedence over localhost.
                config.IP = RouteHandler.GetResolvedSetting(settings, "IP", RouteHandler.GetResolvedSetting(settings, "HOST", "localhost")) ?? "localhost";
                // int.Parse throws for non-numeric text, so a malformed setting stops config
                // building instead of falling back to the default.
                config.Port = int.Parse(RouteHandler.GetResolvedSetting(settings, "PORT", "502") ?? "502");
            }
            // Serial-specific settings
            else
            {
                // Only the chosen transport's fields are read; the others keep the defaults from
                // ModbusConfig's initializers.
                config.ComPort = RouteHandler.GetResolvedSetting(settings, "COM_PORT", "COM1") ?? "COM1";
                config.BaudRate = int.Parse(RouteHandler.GetResolvedSetting(settings, "BAUD_RATE", "9600") ?? "9600");
                config.Parity = RouteHandler.GetResolvedSetting(settings, "PARITY", "None") ?? "None";
                config.DataBits = int.Parse(RouteHandler.GetResolvedSetting(settings, "DATA_BITS", "8") ?? "8");
                config.StopBits = RouteHandler.GetResolvedSetting(settings, "STOP_BITS", "One") ?? "One";
            }

            // Common settings
            config.SlaveId = byte.Parse(RouteHandler.GetResolvedSetting(settings, "SLAVE_ID", "1") ?? "1");
            config.ConnectionTimeout = int.Parse(RouteHandler.GetResolvedSetting(settings, "CONNECTION_TIMEOUT", "5000") ?? "5000");
            config.ReadTimeout = int.Parse(RouteHandler.GetResolvedSetting(settings, "READ_TIMEOUT", "1000") ?? "1000");
            config.WriteTimeout = int.Parse(RouteHandler.GetResolvedSetting(settings, "WRITE_TIMEOUT", "1000") ?? "1000");
            config.RetryCount = int.Parse(RouteHandler.GetResolvedSetting(settings, "RETRY_COUNT", "3") ?? "3");
            config.RetryDelay = int.Parse(RouteHandler.GetResolvedSetting(settings, "RETRY_DELAY", "100") ?? "100");

            return config;
        }

        /// <summary>
        /// Starts continuous MODBUS polling for a query mapping.
        /// </summary>
        public void StartContinuousPolling(string mappingName, string query, string destinationTopic, int intervalMs)
        {
            // Intervals of 100 ms or less loop continuously with a pause of intervalMs (at least
            // 10 ms) between cycles; errors back off for 1 s.
            if (intervalMs <= 100)
            {
                // Fast polling with dedicated task
                _fastPollingTasks[mappingName] = Task.Run(async () =>
                {
                    try
                    {
                        // Checked before each cycle: the loop ends when _isRunning turns false or
                        // the shared cancellation token is cancelled.
                        while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            try
                            {
                                var response = await ExecuteModbusOperationAsync(query);
                                await PublishToTopic(destinationTopic, response);
                                // The pause follows the publish, so one cycle lasts the operation
                                // time plus the delay; an interval of 0 still waits 10 ms.
                                await Task.Delay(Math.Max(intervalMs, 10), _cancellationTokenSource.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                // Cancellation during the delay ends the loop instead of being
                                // logged as an error.
                                break;
                            }
                            catch (Exception ex)
                            {
                                await Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, nameof(ModbusClient), "FastContinuousPolling", $"Error in fast continuous polling for mapping '{mappingName}': {ex.Message}");
                                try
                                {
                                    // After an error the loop waits 1 s, still honouring
                                    // cancellation, before it tries again.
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
                        // Expected when task is cancelled during shutdown
                    }
                    finally
                    {
                        // Logged on every exit, including cancellation during shutdown.
                        await Station.Logger.LogEventAsync(Station.Logger.Level.Information, Station.Logger.Outcome.Success, nameof(ModbusClient), "FastContinuousPolling", $"Fast polling task for mapping '{mappingName}' has exited");
                    }
                }, _cancellationTokenSource.Token);
            }
            else
            {
                // Timer-based polling for slower intervals
                var timer = new Timer(async _ =>
                {
                    // Each tick runs one operation and one publish; errors are logged, and the
                    // timer keeps firing.
                    try
                    {
                        var response = await ExecuteModbusOperationAsync(query);
                        await PublishToTopic(destinationTopic, response);
                    }
                    catch (Exception ex)
                    {
                        await Station.Logger.LogEventAsync(Station.Logger.Level.Error, Station.Logger.Outcome.Fail, nameof(ModbusClient), "ContinuousPolling", $"Error in continuous polling for mapping '{mappingName}': {ex.Message}");
                    }
                }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(intervalMs));
                // The timer first fires at once (due time zero) and then every intervalMs; storing
                // it under the mapping name lets StopAsync dispose it.
                _continuousPollingTimers[mappingName] = timer;
            }
        }

    }

    /// <summary>
    /// Configuration for MODBUS client/server.
    /// </summary>
    public class ModbusConfig
    {
        /// <summary>
        /// With no initializer this starts at the enum's default value; GetModbusConfig always sets
        /// it explicitly.
        /// </summary>
        public ModbusConnectionType ConnectionType { get; set; }
        /// <summary>
        /// These defaults match the fallback strings in GetModbusConfig, so a missing setting gives
        /// the same value on either path.
        /// </summary>
        public string IP { get; set; } = "localhost";
        public int Port { get; set; } = 502;
        public string ComPort { get; set; } = "COM1";
        public int BaudRate { get; set; } = 9600;
        public string Parity { get; set; } = "None";
        public int DataBits { get; set; } = 8;
        public string StopBits { get; set; } = "One";
        /// <summary>
        /// The byte type limits the id to 0 to 255; GetModbusConfig's byte.Parse throws for
        /// SLAVE_ID values outside that range.
        /// </summary>
        public byte SlaveId { get; set; } = 1;
        public int ConnectionTimeout { get; set; } = 5000;
        public int ReadTimeout { get; set; } = 1000;
        public int WriteTimeout { get; set; } = 1000;
        public int RetryCount { get; set; } = 3;
        public int RetryDelay { get; set; } = 100;
    }
}
