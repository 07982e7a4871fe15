/*
 * Connects the OT route pipeline to a PLC over ADS: it sizes, decodes and encodes tag values by
 * their OT data type, and runs JSON-described read and write operations for legacy queries and
 * continuous polling. During a scan, ParseTagValue decodes string, char, array and struct values
 * into a per-tag cache keyed by tag name and returns a placeholder; PublishTag then swaps in the
 * cached value and removes the entry, so a parse has to come before its publish for the real value
 * to go out. Legacy queries fill topic segments and parameters into a query text, run it through
 * ExecuteAdsOperationAsync and publish the JSON reply to a mapped topic. When enabled,
 * auto-discovery runs after start: it loads the PLC's symbols, filters them by wildcard patterns,
 * expands them into read-only tags and starts polling them. Continuous polling uses a loop task
 * for intervals of 100 ms or less and a Timer above that, and StopAsync disposes those timers
 * before calling the base stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using TalroTix.Station;
using TalroTix.Routes.Base;
using TalroTix.LOT;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Block reads are switched off in the constructor, so each tag is read on its own and every
    /// byte-level method below works on one tag's buffer at a time.
    /// </summary>
    public class AdsClient : OTRouteBase
    {
        /// <summary>
        /// Target connection and discovery settings; read at start, during symbol filtering and tag
        /// creation, and when sizing discovery polling batches.
        /// </summary>
        private readonly AdsConfig _config;
        /// <summary>
        /// The same adapter instance handed to the base constructor, kept with its concrete type so
        /// that symbol reads, writes and symbol listing can be called without a cast each time.
        /// </summary>
        private readonly AdsAdapter _adsAdapter;
        /// <summary>
        /// Polling timers keyed by mapping name, filled by StartContinuousPolling for intervals
        /// above 100 ms and disposed and cleared by StopAsync.
        /// </summary>
        private readonly ConcurrentDictionary<string, Timer> _continuousPollingTimers = new();

        // Persistent storage for complex values (strings, arrays, structures) between scan and publish
        private readonly ConcurrentDictionary<string, object> _stringValueCache = new();

        /// <summary>
        /// The adapter is built in the base-call argument, so it is constructed from config before
        /// the null check in the body runs.
        /// </summary>
        public AdsClient(AdsConfig config, string name) : base(new AdsAdapter(config, name), name)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // The cast relies on _adapter holding the AdsAdapter that was passed to the base
            // constructor just above.
            _adsAdapter = (AdsAdapter)_adapter;

            // Disable batch reading as ADS doesn't support block reads
            _disableBatching = true;

            // The log call is not awaited, so construction does not wait for the log write to
            // finish.
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "Constructor", $"AdsClient '{name}' created for target at {config.TargetIp}:{config.TargetPort}");
        }

        /// <summary>
        /// The base start runs to completion first; discovery only follows when AutoDiscovery is
        /// set, and its own failures are logged inside it rather than thrown, so StartAsync still
        /// completes.
        /// </summary>
        public override async Task StartAsync()
        {
            await base.StartAsync();

            // Perform AutoDiscovery if enabled
            if (_config.AutoDiscovery)
            {
                // Discovery reads the symbol list through the adapter and then starts polling,
                // which is why it comes after the base start rather than before it.
                await PerformAutoDiscoveryAsync();
            }
        }

        /// <summary>
        /// The adapter gets the tag's data type after its address type ("SYMBOL:FLOAT"), so it
        /// writes the value typed.
        /// </summary>
        protected override string GetWriteParameterForAdapter(OTTag tag) => $"{tag.AddressType}:{tag.DataType}";

        /// <summary>
        /// Returns a size in bytes, which is the unit of the per-tag buffer read for the tag. For
        /// arrays the size is start offset plus element size times element count, e.g. INT16
        /// elements, ArraySize 10 and ArrayStartOffset 4 give 4 + 2 × 10 = 24 bytes.
        /// </summary>
        protected override int GetTagSizeInAddressUnits(OTTag tag)
        {
            // Total bytes that go into the buffer and are available after scan
            int tagSizeInBytes;

            // Handle arrays: total size = start offset + element size × ArraySize
            if (tag.DataType == OTDataType.ARRAY)
            {
                // Element sizes follow the scalar table below, with STRING and STRUCT elements
                // taking ArrayElementLength when it is positive and 256 otherwise.
                int elementSize;
                switch (tag.ArrayElementType)
                {
                    case OTDataType.BOOL:
                        elementSize = 1;
                        break;
                    case OTDataType.INT8:
                    case OTDataType.UINT8:
                    case OTDataType.CHAR:
                        elementSize = 1;
                        break;
                    case OTDataType.INT16:
                    case OTDataType.UINT16:
                    case OTDataType.WORD:
                        elementSize = 2;
                        break;
                    case OTDataType.INT32:
                    case OTDataType.UINT32:
                    case OTDataType.FLOAT:
                    case OTDataType.DWORD:
                        elementSize = 4;
                        break;
                    case OTDataType.INT64:
                    case OTDataType.UINT64:
                    case OTDataType.DOUBLE:
                    case OTDataType.LWORD:
                        elementSize = 8;
                        break;
                    case OTDataType.STRING:
                        elementSize = tag.ArrayElementLength > 0 ? tag.ArrayElementLength : 256;
                        break;
                    case OTDataType.STRUCT:
                        elementSize = tag.ArrayElementLength > 0 ? tag.ArrayElementLength : 256;
                        break;
                    default:
                        elementSize = 1;
                        break;
                }
                // Any ArrayElementLength above 1 replaces the table size for every element type,
                // e.g. INT32 elements with ArrayElementLength 6 are sized at 6 bytes each;
                // ParseArrayValue applies the same rule, so the read size and the parse stride
                // stay in step.
                if (tag.ArrayElementLength > 1)
                    elementSize = tag.ArrayElementLength;
                // Arrays return here directly and never reach the scalar switch.
                return tag.ArrayStartOffset + elementSize * tag.ArraySize;
            }

            // Regular scalar types
            switch (tag.DataType)
            {
                // BOOL takes a whole byte here; ParseTagValue reads it with
                // BitConverter.ToBoolean, so any nonzero byte counts as true.
                case OTDataType.BOOL:
                    tagSizeInBytes = 1;
                    break;
                case OTDataType.INT8:
                case OTDataType.UINT8:
                case OTDataType.CHAR:
                    tagSizeInBytes = 1;
                    break;
                case OTDataType.INT16:
                case OTDataType.UINT16:
                case OTDataType.WORD:
                case OTDataType.WCHAR:
                    tagSizeInBytes = 2;
                    break;
                case OTDataType.INT32:
                case OTDataType.UINT32:
                case OTDataType.FLOAT:
                case OTDataType.DWORD:
                case OTDataType.TIME:
                case OTDataType.DATE:
                case OTDataType.TOD:
                    tagSizeInBytes = 4;
                    break;
                case OTDataType.INT64:
                case OTDataType.UINT64:
                case OTDataType.DOUBLE:
                case OTDataType.LWORD:
                    tagSizeInBytes = 8;
                    break;
                // A Length of 0 or 1 counts as unset and gives 256 bytes; only Length 2 and above
                // is used as given.
                case OTDataType.STRING:
                    // For strings, use the Length if specified, otherwise use default
                    tagSizeInBytes = tag.Length > 1 ? tag.Length : 256;
                    break;
                case OTDataType.STRUCT:
                    // For structures, use the Length if specified, otherwise use default
                    tagSizeInBytes = tag.Length > 1 ? tag.Length : 256;
                    break;
                // Types not listed, including ARRAY reaching this switch by other paths, fall back
                // to a single byte.
                default:
                    tagSizeInBytes = 1;
                    break;
            }

            return tagSizeInBytes;
        }

        /// <summary>
        /// Because batching is disabled, the buffer already holds exactly this tag's bytes, so no
        /// slicing by offset is done.
        /// </summary>
        protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            return batchData;
        }

        /// <summary>
        /// Symbol addresses have no numeric form, so every address maps to 0.
        /// </summary>
        protected override int ParseAddressNumeric(string address)
        {
            // ADS doesn't use numeric addressing
            return 0;
        }

        /// <summary>
        /// Builds a length-prefixed ASCII buffer of stringSize + 1 bytes: the first byte is the
        /// character count and the rest is zero-padded text. E.g. tag Length 11 gives stringSize
        /// 10, and "HELLO" becomes 11 bytes: 5, H, E, L, L, O and five zeros.
        /// </summary>
        protected override byte[] ConvertStringToBytes(string value, OTTag tag)
        {
            // Use tag.Length - 1 for the O/T total size (length prefix + data)
            int stringSize = tag.Length > 1 ? tag.Length - 1 : 80; // Total size -1, or default to 80
            // Longer text is cut to fit, e.g. a 12-character value with stringSize 10 keeps its
            // first 10 characters and the prefix becomes 10.
            if (value.Length > stringSize)
                value = value.Substring(0, stringSize);

            // The new array starts zeroed, which provides the padding after the copied text.
            byte[] buffer = new byte[stringSize + 1];
            buffer[0] = (byte)value.Length;

            // ASCII encoding turns characters outside 0–127 into '?', one byte per character, so
            // the byte count always matches the prefix.
            byte[] valueBytes = System.Text.Encoding.ASCII.GetBytes(value);
            Array.Copy(valueBytes, 0, buffer, 1, valueBytes.Length);

            return buffer;
        }

        /// <summary>
        /// Starts from the base encoding, then reorders bytes for big-endian tags when the host is
        /// little-endian.
        /// </summary>
        protected override byte[] ConvertValueToBytes(double value, OTTag tag)
        {
            byte[] bytes = base.ConvertValueToBytes(value, tag);

            if (tag.ByteOrder == ByteOrder.BigEndian && BitConverter.IsLittleEndian)
            {
                // Reversing the whole array turns host little-endian order into big-endian, e.g. a
                // 4-byte value 01 02 03 04 becomes 04 03 02 01.
                Array.Reverse(bytes);
            }
            // Reads ignore word order, so the base's word swap is undone.
            if (tag.WordOrder == WordOrder.LittleEndian && bytes.Length is 4 or 8)
                bytes = SwapWords(bytes);
            return bytes;
        }

        /// <summary>
        /// Numeric types are decoded and returned directly; STRING, CHAR, WCHAR, ARRAY and STRUCT
        /// are decoded into _stringValueCache and 0 is returned, and PublishTag later replaces that
        /// 0 with the cached text. Every numeric read uses BitConverter, so the host's byte order
        /// applies.
        /// </summary>
        protected override object ParseTagValue(byte[] data, OTTag tag)
        {
            // An empty buffer writes no cache entry, so for CHAR and WCHAR PublishTag falls back
            // to the returned 0, while STRING, ARRAY and STRUCT get an empty string.
            if (data == null || data.Length == 0)
            {
                // Return appropriate default based on data type
                return (tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.ARRAY || tag.DataType == OTDataType.STRUCT) ? (object)"" : 0;
            }

            // Any exception below is logged and turned into the same defaults as for an empty
            // buffer.
            try
            {
                // Check for complex types, which are cached as strings for publishing
                if (tag.DataType == OTDataType.ARRAY)
                {
                    // Parse the array and cache it as a JSON string
                    var arrayJsonString = JsonConvert.SerializeObject(ParseArrayValue(data, tag));
                    // Each scan overwrites the entry for this tag name, so only the latest
                    // unpublished value is kept.
                    _stringValueCache[tag.Name] = arrayJsonString;
                    // kind of bad practice but works good
                    return 0; // Return dummy value - actual value is retrieved in PublishTag
                }
                // STRUCT tags use StructFieldDefinitions to split the buffer into named fields.
                if (tag.DataType == OTDataType.STRUCT)
                {
                    // Parse the structure and cache it as a JSON string
                    var structValue = ParseStructElement(data, tag);
                    string structJsonString;
                    // A Dictionary result is serialized as a JSON object; any other result is the
                    // hex text ParseStructElement returns when there are no definitions or parsing
                    // fails.
                    if (structValue is Dictionary<string, object> dict)
                    {
                        structJsonString = JsonConvert.SerializeObject(dict);
                    }
                    else
                    {
                        structJsonString = structValue.ToString() ?? "";
                    }
                    _stringValueCache[tag.Name] = structJsonString;
                    // kind of bad practice but works good
                    return 0; // Return dummy value - actual value is retrieved in PublishTag
                }

                // Handle single character as string for maximum compatibility
                if (tag.DataType == OTDataType.CHAR)
                {
                    // The byte value becomes the character code directly, e.g. 0x41 gives "A" and
                    // 0xE9 gives "é".
                    var charValue = (char)data[0];
                    var charString = charValue.ToString();
                    // Cache the result and return dummy value for pipeline compatibility
                    _stringValueCache[tag.Name] = charString;
                    // kind of bad practice but works good
                    return 0; // Return dummy value - actual string is retrieved in PublishTag
                }

                // Handle wide character as string
                if (tag.DataType == OTDataType.WCHAR)
                {
                    // Two bytes are decoded as one UTF-16 little-endian code unit, e.g. 41 00
                    // gives "A"; fewer than two bytes gives an empty string.
                    _stringValueCache[tag.Name] = data.Length < 2 ? "" : Encoding.Unicode.GetString(data, 0, 2);
                    return 0; // Return dummy value - actual string is retrieved in PublishTag
                }

                // Handle standard ADS string type with TwinCAT length prefix
                if (tag.DataType == OTDataType.STRING)
                {
                    // This would be a single STRING tag (not array or struct)
                    // Parse using TwinCAT STRING format (length prefix + data)
                    var stringValue = ParseTwinCATStringWithLengthPrefix(data);

                    // Cache the result and return dummy value for pipeline compatibility
                    _stringValueCache[tag.Name] = stringValue;
                    // kind of bad practice but works good
                    return 0; // Return dummy value - actual string is retrieved in PublishTag
                }

                // Handle basic scalar types
                switch (tag.DataType)
                {
                    // The length check keeps a zero-length buffer from reaching BitConverter,
                    // though the empty-buffer check above already returns earlier.
                    case OTDataType.BOOL:
                        return data.Length >= 1 && BitConverter.ToBoolean(data, 0);

                    case OTDataType.INT8:
                        // A single byte is read as a signed value, e.g. 0xFF gives -1.
                        return (sbyte)data[0];

                    case OTDataType.UINT8:
                        return data[0];

                    case OTDataType.INT16:
                        // Each multi-byte case returns a zero when the buffer is shorter than the
                        // type, instead of letting BitConverter throw.
                        return data.Length < 2 ? 0 : BitConverter.ToInt16(data, 0);

                    case OTDataType.UINT16:
                    case OTDataType.WORD:
                        return data.Length < 2 ? 0 : BitConverter.ToUInt16(data, 0);

                    case OTDataType.INT32:
                        return data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0;

                    case OTDataType.UINT32:
                    case OTDataType.DWORD:
                    case OTDataType.TIME:
                    case OTDataType.DATE:
                    case OTDataType.TOD:
                        // TIME, DATE and TOD are returned as raw 32-bit counts here, unlike the
                        // legacy read path, which formats DATE and TOD as text.
                        return data.Length >= 4 ? BitConverter.ToUInt32(data, 0) : 0;

                    case OTDataType.INT64:
                        return data.Length >= 8 ? BitConverter.ToInt64(data, 0) : 0L;

                    case OTDataType.UINT64:
                    case OTDataType.LWORD:
                        return data.Length >= 8 ? BitConverter.ToUInt64(data, 0) : 0L;

                    case OTDataType.FLOAT:
                        return data.Length >= 4 ? BitConverter.ToSingle(data, 0) : 0f;

                    case OTDataType.DOUBLE:
                        return data.Length >= 8 ? BitConverter.ToDouble(data, 0) : 0d;

                    // Types without a case, such as WCHAR arrays or unknown values, publish 0.
                    default:
                        return 0;
                }
            }
            catch (Exception ex)
            {
                // The log call is not awaited, so a parse error costs no waiting in the scan path.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AdsClient", "ParseTagValue",
                    $"Error parsing tag {tag.Name}: {ex.Message}");

                // Return appropriate default value
                return (tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.ARRAY || tag.DataType == OTDataType.STRUCT) ? (object)"" : 0;
            }
        }

        /// <summary>
        /// Walks the buffer from ArrayStartOffset in steps of one element size and decodes each
        /// element, skipping ArrayElementHeaderSize bytes at its start. E.g. STRING elements with
        /// ArrayElementLength 82, header 2, start 0 and ArraySize 3 are read at offsets 0, 82 and
        /// 164, each taking 80 bytes from offset + 2. The values collected before any error are
        /// returned.
        /// </summary>
        private List<object> ParseArrayValue(byte[] data, OTTag tag)
        {
            var values = new List<object>();

            try
            {
                // Calculate element size based on ADS type
                int elementSize;
                

                // The same rule as in GetTagSizeInAddressUnits: an ArrayElementLength above 1 wins
                // over the table for any element type.
                if (tag.ArrayElementLength > 1)
                {
                    elementSize = tag.ArrayElementLength;
                }
                else
                {
                    switch (tag.ArrayElementType)
                    {
                        case OTDataType.BOOL: elementSize = 1; break;
                        case OTDataType.INT8:
                        case OTDataType.UINT8:
                        case OTDataType.CHAR: elementSize = 1; break;
                        case OTDataType.INT16:
                        case OTDataType.UINT16:
                        case OTDataType.WORD: elementSize = 2; break;
                        case OTDataType.INT32:
                        case OTDataType.UINT32:
                        case OTDataType.FLOAT:
                        case OTDataType.DWORD: elementSize = 4; break;
                        case OTDataType.INT64:
                        case OTDataType.UINT64:
                        case OTDataType.DOUBLE:
                        case OTDataType.LWORD: elementSize = 8; break;
                        case OTDataType.STRING: elementSize = 256; break;
                        case OTDataType.STRUCT: elementSize = 256; break;
                        default: elementSize = 1; break;
                    }
                }


                // ArrayStartOffset lets the elements begin after leading bytes in the buffer,
                // matching the start offset added to the read size.
                int requestedOffset = tag.ArrayStartOffset;
                int offset = requestedOffset;
                // This value is the number of bytes copied for each element: the element size
                // minus the header bytes, e.g. 82 − 2 = 80.
                int headerSize = elementSize - tag.ArrayElementHeaderSize;

                // The loop ends at ArraySize elements or at the end of the buffer, whichever comes
                // first.
                for (int i = 0; i < tag.ArraySize && offset < data.Length; i++)
                {
                    // Check if we have enough data for this element
                    if (offset + elementSize > data.Length)
                    {
                        // An element that would run past the buffer stops parsing, and the
                        // elements already decoded are kept, so a short read yields a shorter list
                        // instead of an error.
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, "AdsClient", "ParseArrayValue",
                            $"Array truncated at element {i}: not enough data remaining");
                        break;
                    }

                    // Skip header bytes if configured
                    int dataStart = offset + tag.ArrayElementHeaderSize;
                    // The element buffer starts zeroed.
                    byte[] elementData = new byte[headerSize];
                    // If the header-shifted range would pass the end of the buffer, the copy is
                    // skipped and the element is decoded from zeros.
                    if (dataStart + headerSize <= data.Length)
                    {
                        Array.Copy(data, dataStart, elementData, 0, headerSize);
                    }

                    // Parse element based on type
                    object elementValue = tag.ArrayElementType switch
                    {
                        OTDataType.BOOL => (elementData.Length >= 1 && BitConverter.ToBoolean(elementData, 0)),
                        OTDataType.INT8 => (sbyte)elementData[0],
                        OTDataType.UINT8 => elementData[0],
                        OTDataType.INT16 => elementData.Length < 2 ? 0 : BitConverter.ToInt16(elementData, 0),
                        OTDataType.UINT16 => elementData.Length < 2 ? 0 : BitConverter.ToUInt16(elementData, 0),
                        OTDataType.INT32 => elementData.Length >= 4 ? BitConverter.ToInt32(elementData, 0) : 0,
                        OTDataType.UINT32 => elementData.Length >= 4 ? BitConverter.ToUInt32(elementData, 0) : 0,
                        OTDataType.INT64 => elementData.Length >= 8 ? BitConverter.ToInt64(elementData, 0) : 0L,
                        OTDataType.UINT64 => elementData.Length >= 8 ? BitConverter.ToUInt64(elementData, 0) : 0L,
                        OTDataType.FLOAT => elementData.Length >= 4 ? BitConverter.ToSingle(elementData, 0) : 0f,
                        OTDataType.DOUBLE => elementData.Length >= 8 ? BitConverter.ToDouble(elementData, 0) : 0d,
                        OTDataType.STRING => ParseTwinCATStringWithEncoding(elementData),
                        OTDataType.STRUCT => ParseStructElement(elementData, tag),
                        _ => 0
                    };

                    // Elements are added in buffer order, so list index i is array element i
                    // counted from the start offset.
                    values.Add(elementValue);
                    offset += elementSize;
                }
            }
            catch (Exception ex)
            {
                // After the log, the elements parsed so far are still returned.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AdsClient", "ParseArrayValue",
                    $"Error parsing array for tag {tag.Name}: {ex.Message}");
            }

            return values;
        }

        /// <summary>
        /// Field definitions are comma-separated "name:offset:type:size" entries with offsets
        /// relative to the given buffer. E.g. a 12-byte buffer with
        /// "A:0:DINT:4,B:4:REAL:4,C:8:STRING:32" yields A and B, while C is skipped because 8 + 32
        /// exceeds 12. Array STRUCT elements reuse the same definitions against each element's
        /// bytes.
        /// </summary>
        private object ParseStructElement(byte[] data, OTTag tag)
        {
            // With no definitions the bytes are returned as dash-separated hex, e.g. "01-02-0A".
            if (string.IsNullOrEmpty(tag.StructFieldDefinitions))
            {
                // If no field definitions, return raw bytes as hex string
                return BitConverter.ToString(data);
            }

            // One bad number in any definition sends the whole struct to the hex fallback below,
            // not just that field.
            try
            {
                var structValues = new Dictionary<string, object>();

                // Parse field definitions: "FIELD1:0:INT32:4,FIELD2:4:FLOAT:4,FIELD3:8:STRING:32"
                var fieldDefs = tag.StructFieldDefinitions.Split(',', StringSplitOptions.RemoveEmptyEntries);

                foreach (var fieldDef in fieldDefs)
                {
                    // Entries with fewer than four non-empty parts are ignored without a log.
                    var parts = fieldDef.Trim().Split(':', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 4)
                    {
                        var fieldName = parts[0].Trim();
                        // int.Parse throws on non-numeric text, which ends in the catch.
                        var offset = int.Parse(parts[1]);
                        // Type names are matched case-insensitively and accept both IEC and OT
                        // spellings, e.g. "dint" and "INT32" decode the same way.
                        var fieldType = parts[2].ToUpper().Trim();
                        var fieldSize = int.Parse(parts[3]);

                        // Extract field data
                        if (offset + fieldSize <= data.Length)
                        {
                            var fieldData = new byte[fieldSize];
                            // Only fields that fit inside the buffer get here; fields that don't
                            // fit are left out of the result without notice.
                            Array.Copy(data, offset, fieldData, 0, fieldSize);

                            // Parse field based on type
                            object fieldValue = fieldType switch
                            {
                                "BOOL" or "BOOLEAN" => fieldData[0] != 0,
                                "BYTE" or "USINT" or "UINT8" => fieldData[0],
                                "SINT" or "INT8" => (sbyte)fieldData[0],
                                "INT16" or "INT" => fieldData.Length < 2 ? 0 : BitConverter.ToInt16(fieldData, 0),
                                "UINT" or "WORD" or "UINT16" => fieldData.Length < 2 ? 0 : BitConverter.ToUInt16(fieldData, 0),
                                "DINT" or "INT32" => fieldData.Length >= 4 ? BitConverter.ToInt32(fieldData, 0) : 0,
                                "UDINT" or "DWORD" or "UINT32" => fieldData.Length >= 4 ? BitConverter.ToUInt32(fieldData, 0) : 0,
                                "LINT" or "INT64" => fieldData.Length >= 8 ? BitConverter.ToInt64(fieldData, 0) : 0L,
                                "ULINT" or "LWORD" or "UINT64" => fieldData.Length >= 8 ? BitConverter.ToUInt64(fieldData, 0) : 0L,
                                "REAL" or "FLOAT" => fieldData.Length >= 4 ? BitConverter.ToSingle(fieldData, 0) : 0f,
                                "LREAL" or "DOUBLE" => fieldData.Length >= 8 ? BitConverter.ToDouble(fieldData, 0) : 0d,
                                "STRING" => ParseTwinCATStringWithEncoding(fieldData),
                                "TIME" or "LTIME" => fieldData.Length >= 8 ? BitConverter.ToInt64(fieldData, 0) : 0L,
                                _ => BitConverter.ToString(fieldData) // Fallback to hex string
                            };

                            // A repeated field name keeps the value parsed last.
                            structValues[fieldName] = fieldValue;
                        }
                    }
                }

                // The dictionary holds only the fields that fit; a struct whose fields all fall
                // outside the buffer returns an empty dictionary.
                return structValues;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AdsClient", "ParseStructElement",
                    $"Error parsing struct: {ex.Message}");
                // On failure the whole buffer comes back as hex text, the same form as the
                // no-definitions case.
                return BitConverter.ToString(data);
            }
        }

        /// <summary>
        /// Picks ASCII or UTF-16 with a byte count over the first 20 bytes: printable ASCII
        /// (32–126) and zero bytes are counted, and other bytes count as neither. More than 2
        /// printable and at least as many zeros as printable selects UTF-16; e.g. 5 printable and
        /// 15 zeros gives UTF-16, and 10 printable with 2 zeros gives ASCII.
        /// </summary>
        private string ParseTwinCATStringWithEncoding(byte[] data)
        {
            if (data == null || data.Length == 0)
                return "";

            try
            {
                // Simple heuristic: if strings appear to have alternating null bytes, it's likely Unicode
                bool isUnicode = false;
                int suspiciousPatterns = 0;
                int totalChars = 0;

                for (int i = 0; i < Math.Min(20, data.Length); i++)
                {
                    if (data[i] >= 32 && data[i] <= 126) totalChars++; // Printable ASCII
                    else if (data[i] == 0) suspiciousPatterns++; // Null bytes
                }

                // If we have printable chars interspersed with nulls, likely Unicode
                if (totalChars > 2 && suspiciousPatterns >= totalChars) isUnicode = true;

                if (isUnicode)
                {
                    // Trailing zero characters are cut first, then surrounding whitespace, so
                    // padding and spaces both vanish.
                    return System.Text.Encoding.Unicode.GetString(data).TrimEnd('\0').Trim();
                }
                else
                {
                    // Default to simple ASCII
                    return System.Text.Encoding.ASCII.GetString(data).TrimEnd('\0').Trim();
                }
            }
            catch
            {
                // Any decoding error yields an empty string with no log.
                return ""; // Return empty string on any parsing error
            }
        }

        /// <summary>
        /// Reads the string as a one-byte length prefix followed by ASCII text, e.g. 3, A, B, C, 0,
        /// 0 gives "ABC". A prefix of 0 gives an empty string.
        /// </summary>
        private string ParseTwinCATStringWithLengthPrefix(byte[] data)
        {
            if (data == null || data.Length == 0)
                return "";

            try
            {
                // TwinCAT STRING is always length-prefixed (first byte = actual length)
                int actualStringLength = data[0];
                if (actualStringLength == 0)
                    return "";

                // A prefix larger than the bytes that follow it, e.g. 200 with only two bytes
                // after it, falls back to decoding everything after the prefix and trimming zeros
                // and whitespace.
                if (actualStringLength > data.Length - 1)
                {
                    // If something is wrong with the length, fall back to simple parsing
                    return System.Text.Encoding.ASCII.GetString(data, 1, data.Length - 1).TrimEnd('\0').Trim();
                }

                // Exactly the prefixed count is decoded, without trimming, so leading and trailing
                // spaces inside the string are kept.
                return System.Text.Encoding.ASCII.GetString(data, 1, actualStringLength);
            }
            catch (Exception ex)
            {
                // This log is not awaited; the fallback below decodes the whole buffer, prefix
                // byte included.
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "AdsClient",
                    "ParseTwinCATStringWithLengthPrefix", $"Error parsing TwinCAT string: {ex.Message}. Falling back to simple parsing.");

                // Fallback: if length prefix parsing fails, use simple string parsing
                return System.Text.Encoding.ASCII.GetString(data).TrimEnd('\0').Trim();
            }
        }

        /// <summary>
        /// Has no logic of its own and gives the same result as the heuristic decoder.
        /// </summary>
        private string ParseTwinCATString(byte[] data)
        {
            // Legacy method - keep for backward compatibility but use the new method
            return ParseTwinCATStringWithEncoding(data);
        }

        // Override PublishTag to handle retrieving actual string values from cache
        protected override void PublishTag(OTTag tag, object value)
        {
            // For complex types (arrays, structures, strings), retrieve the actual value from cache
            if (tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.ARRAY || tag.DataType == OTDataType.STRUCT || tag.DataType == OTDataType.CHAR || tag.DataType == OTDataType.WCHAR)
            {
                // For the five cached types, the value stored by ParseTagValue replaces the
                // placeholder; other types always publish the value they were given.
                if (_stringValueCache.TryGetValue(tag.Name, out var cachedValue))
                {
                    // Use the actual string value from cache for publishing
                    base.PublishTag(tag, cachedValue);
                    // Clean up cache entry after use
                    _stringValueCache.TryRemove(tag.Name, out _);
                    // The entry is removed after publishing, so a later publish with no new parse
                    // in between sends the placeholder value instead.
                    return;
                }
            }

            // For regular types or if cache not found, use normal publishing
            base.PublishTag(tag, value);
        }

        /// <summary>
        /// Polling timers are disposed before the base stop, and the route name is logged before
        /// and after.
        /// </summary>
        public override async Task StopAsync()
        {
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "StopAsync",
                $"Stopping ADS route '{Name}'...");

            // Dispose continuous polling timers first
            var timerCount = _continuousPollingTimers.Count;
            // Entries may be null, hence the conditional dispose.
            foreach (var timer in _continuousPollingTimers.Values)
            {
                timer?.Dispose();
            }
            // Clearing lets a later StartContinuousPolling add the same mapping names again.
            _continuousPollingTimers.Clear();

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "StopAsync",
                $"Disposed {timerCount} continuous polling timers");

            // Call base implementation which will handle fast polling tasks
            await base.StopAsync();

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "StopAsync",
                $"ADS route '{Name}' stopped successfully");
        }
       
        #region ADS Legacy Methods

        /// <summary>
        /// Fills a query template from the incoming topic and parameters, runs it as an ADS
        /// operation and publishes the JSON reply. E.g. source "plant/+/cmd" and topic
        /// "plant/line1/cmd" put "line1" into both {topic[1]} and {+}. Errors are logged and
        /// rethrown, but failures inside the ADS operation come back as error JSON and are still
        /// published.
        /// </summary>
        protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object> parameters = null)
        {
            try
            {
                // Execute ADS operation
                string query = dbEvent.Query;

                // Replace complex wildcard patterns if parameters contain topic
                if (parameters != null && parameters.ContainsKey("topic"))
                {
                    // The "topic" parameter may be any object; its string form is split into
                    // segments.
                    var topicStr = parameters["topic"].ToString() ?? "";
                    var sourceParts = dbEvent.SourceTopic.Split('/');
                    var messageParts = topicStr.Split('/');

                    // Placeholder filling happens only when the pattern and the actual topic have
                    // the same number of segments; otherwise the {topic[i]} and {+} placeholders
                    // stay in the query.
                    if (sourceParts.Length == messageParts.Length)
                    {
                        // Replace each position with its wildcard replacement
                        for (int i = 0; i < messageParts.Length; i++)
                        {
                            string placeholder = $"{{topic[{i}]}}";
                            if (query.Contains(placeholder))
                            {
                                // Each segment goes through EscapeJsonText because the finished
                                // query is parsed as JSON later.
                                query = query.Replace(placeholder, EscapeJsonText(messageParts[i]));
                            }
                        }

                        // Replace {+} with single wildcard value
                        if (query.Contains("{+}"))
                        {
                            // Only the first '+' in the source pattern is used, and Replace swaps
                            // every {+} in the query for that one segment.
                            for (int i = 0; i < sourceParts.Length; i++)
                            {
                                if (sourceParts[i] == "+")
                                {
                                    query = query.Replace("{+}", EscapeJsonText(messageParts[i]));
                                    break;
                                }
                            }
                        }
                    }
                }

                // Replace standard parameters
                if (parameters != null)
                {
                    // Named parameters are filled only after the topic placeholders.
                    query = ParameterReplacer.ReplaceParameters(query, parameters);
                }

                // The reply is always a JSON string, either a success record or an error record.
                string result = await ExecuteAdsOperationAsync(query);

                // If we have a destination topic, publish the result
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    string sourcePattern = dbEvent.SourceTopic;
                    string destPattern = dbEvent.DestinationTopic;
                    // A missing "source_topic" parameter maps from an empty topic.
                    string sourceTopic = parameters != null && parameters.TryGetValue("source_topic", out var srcTopic) ? srcTopic?.ToString() ?? "" : "";

                    // The destination is built from both patterns and the actual source topic, so
                    // wildcard segments carry over into the published topic.
                    var mappedTopic = TopicMapper.MapTopicWithMultipleWildcards(sourcePattern, destPattern, sourceTopic);
                    await PublishToTopic(mappedTopic, result);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AdsClient", "ExecuteLegacyQuery",
                    $"Failed to execute legacy query in route '{Name}': {ex.Message}"
                );
                // The exception goes back to the caller after logging.
                throw;
            }
        }

        /// <summary>
        /// Runs the payload as an operation and drops the reply, so nothing is published on this
        /// path.
        /// </summary>
        protected override async Task ExecuteLegacyQuery(string payload)
        {
            await ExecuteAdsOperationAsync(payload);
        }

        // Execute ADS Operation
        private async Task<string> ExecuteAdsOperationAsync(string operationJson)
        {
            // Takes JSON such as
            // {"operation":"READ","symbol_path":"MAIN.nCounter","data_type":"DINT"} and returns
            // JSON. A read gives success, route, operation, symbol_path, values_read, values and a
            // UTC timestamp; every failure inside, including parse errors and unknown operations,
            // becomes an error record with success false instead of an exception.
            try
            {
                // Check if route is still running
                if (!_isRunning || _adsAdapter == null)
                {
                    // A stopped route answers with an error record without touching the adapter.
                    return JsonConvert.SerializeObject(new
                    {
                        success = false,
                        route = Name,
                        error = "Route is stopped or adapter is not available",
                        timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
                    });
                }

                // Handle both standard JSON and custom format with Topic tags
                string standardJson = operationJson;
                // Payloads that don't begin with {" after leading whitespace go through
                // ConvertCleanJsonToProperJson, so text like { "operation" with a space after the
                // brace is converted as well.
                if (!operationJson.TrimStart().StartsWith("{\""))
                {
                    // Convert custom format to standard JSON
                    standardJson = ParameterReplacer.ConvertCleanJsonToProperJson(operationJson);
                }

                // A payload that deserializes to null ends in the catch and yields an error
                // record.
                var operation = JsonConvert.DeserializeObject<Dictionary<string, object>>(standardJson);
                // Missing keys default to a READ of type INT32 on an empty symbol path; operation
                // and type names are upper-cased, so case does not matter.
                string operationType = operation.GetValueOrDefault("operation", "READ").ToString().ToUpper();
                string symbolPath = operation.GetValueOrDefault("symbol_path", "").ToString();
                string dataType = operation.GetValueOrDefault("data_type", "INT32").ToString().ToUpper();

                switch (operationType)
                {
                    // The byte count comes from the type name, e.g. "LREAL" reads 8 bytes and the
                    // default "INT32" falls to the 4-byte fallback, which matches its DINT
                    // decoding.
                    case "READ":
                        // For reads, we need to specify how many bytes to read based on data type
                        int readLength = GetDataTypeSize(dataType);

                        // Read the symbol's data through the adapter
                        byte[] readData = await _adsAdapter.ReadAsync(symbolPath, readLength, "SYMBOL");
                        // The raw bytes are decoded into a one-element array, which
                        // FormatAdsResponse reports as value_0.
                        var readResult = ParseAdsData(readData, dataType);
                        return FormatAdsResponse(operationType, symbolPath, readResult);

                    // The value is taken as text and parsed for the requested type; string_size
                    // defaults to 80 and is parsed from the text form of the JSON value.
                    case "WRITE":

                        string writeValue = operation.GetValueOrDefault("value", "").ToString();
                        int stringSize = 80;
                        if (operation.ContainsKey("string_size"))
                            stringSize = int.Parse(operation["string_size"].ToString());

                        // Parse errors for a value that doesn't fit the type, e.g. "abc" for DINT
                        // or "300" for BYTE, throw here and end as an error record.
                        byte[] writeData = ConvertValueToAdsBytes(writeValue, dataType, stringSize);
                        await _adsAdapter.WriteAsync(symbolPath, writeData, "SYMBOL");
                        // Success is reported once WriteAsync returns; a failing write throws and
                        // takes the catch path.
                        return FormatAdsWriteResponse(operationType, symbolPath, true);

                    default:
                        // The thrown message ends up in the error record's error field.
                        throw new ArgumentException($"Unsupported ADS operation: {operationType}");
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AdsClient",
                    "ExecuteAdsOperationAsync", $"Error executing ADS operation: {ex.Message}");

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
        /// Read length in bytes per IEC type name, e.g. "DINT" → 4 and "LREAL" → 8; STRING reads
        /// 256 bytes and unknown names, including "INT32", read 4.
        /// </summary>
        private int GetDataTypeSize(string dataType)
        {
            return dataType.ToUpper() switch
            {
                "BOOL" => 1,
                "BYTE" or "SINT" or "CHAR" or "USINT" => 1,
                "WORD" or "UINT" or "WCHAR" or "INT" => 2,
                "DINT" or "DATE" or "REAL" or "TIME" or "DWORD" or "UDINT" or "TOD" => 4,
                "LINT" or "LWORD" or "ULINT" or "LREAL" => 8,
                "STRING" => 256, // Default string size
                _ => 4 // Default fallback
            };
        }

        /// <summary>
        /// Decodes one value from the read buffer. Numeric types come out as numbers, while DATE
        /// and TOD come out as formatted text: DATE 86400 gives "1970-01-02" and TOD 3723004 gives
        /// "01:02:03.004". BitConverter throws on buffers shorter than the type, which the caller
        /// turns into an error record.
        /// </summary>
        private object[] ParseAdsData(byte[] data, string dataType)
        {
            object[] result = new object[1];

            switch (dataType.ToUpper())
            {
                case "BOOL":
                    // BOOL reads true for any nonzero first byte and false for an empty buffer.
                    result[0] = data.Length < 1 ? false : data[0] != 0;
                    break;

                case "BYTE" or "USINT":
                    // An empty buffer makes this index throw, which ends as an error record.
                    result[0] = data[0];
                    break;

                case "SINT":
                    result[0] = (sbyte)data[0];
                    break;

                case "WORD" or "UINT":
                    result[0] = BitConverter.ToUInt16(data, 0);
                    break;

                case "INT":
                    result[0] = BitConverter.ToInt16(data, 0);
                    break;

                case "DWORD" or "UDINT":
                    result[0] = BitConverter.ToUInt32(data, 0);
                    break;

                case "DINT" or "INT32":
                    result[0] = BitConverter.ToInt32(data, 0);
                    break;

                case "LWORD" or "ULINT":
                    result[0] = BitConverter.ToUInt64(data, 0);
                    break;

                case "LINT":
                    result[0] = BitConverter.ToInt64(data, 0);
                    break;

                case "REAL":
                    result[0] = BitConverter.ToSingle(data, 0);
                    break;

                case "LREAL":
                    result[0] = BitConverter.ToDouble(data, 0);
                    break;

                case "CHAR":
                    result[0] = data.Length < 1 ? "" : ((char)data[0]).ToString();
                    break;

                case "WCHAR":
                    result[0] = data.Length < 2 ? "" : Encoding.Unicode.GetString(data, 0, 2);
                    break;

                // TIME stays a raw millisecond count, with 0 when fewer than four bytes arrive.
                case "TIME":
                    // Time is typically represented as UDINT (milliseconds)
                    result[0] = data.Length < 4 ? 0 : BitConverter.ToUInt32(data, 0);
                    break;

                // The count is read as seconds from 1970-01-01 UTC and shown as a date only.
                case "DATE":
                    // Date is typically represented as UDINT (seconds since epoch)
                    if (data.Length < 4)
                    {
                        result[0] = "1970-01-01";
                    }
                    else
                    {
                        var seconds = BitConverter.ToUInt32(data, 0);
                        result[0] = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime.ToString("yyyy-MM-dd");
                    }
                    break;

                // The hh format shows only the hours part of the TimeSpan, so counts of a full day
                // or more lose their day part.
                case "TOD" or "TIME_OF_DAY":
                    // Time of Day is typically represented as UDINT (milliseconds since midnight)
                    if (data.Length < 4)
                    {
                        result[0] = "00:00:00.000";
                    }
                    else
                    {
                        var milliseconds = BitConverter.ToUInt32(data, 0);
                        var timeSpan = TimeSpan.FromMilliseconds(milliseconds);
                        result[0] = timeSpan.ToString(@"hh\:mm\:ss\.fff");
                    }
                    break;

                case "STRING":
                    // All returned bytes are decoded as ASCII and only trailing zero bytes are
                    // removed.
                    result[0] = Encoding.ASCII.GetString(data).TrimEnd('\0');
                    break;

                default:
                    // Unknown types come back as dash-separated hex of the raw bytes.
                    result[0] = BitConverter.ToString(data);
                    break;
            }

            return result;
        }

        /// <summary>
        /// Encodes value text as the bytes for one ADS type; any parse error throws to the caller.
        /// Integer types parse with the current culture, while REAL and LREAL use the invariant
        /// culture, so "1.5" parses everywhere. bool.Parse accepts only "true" or "false" in any
        /// case, so "1" throws. STRING gives stringSize + 1 bytes: with stringSize 5, "HI" becomes
        /// 2, H, I, 0, 0, 0 and "HELLO WORLD" becomes 5, H, E, L, L, O. CHAR keeps the low 8 bits
        /// of the first character, WCHAR the first UTF-16 code unit, and unknown types send the
        /// text's ASCII bytes.
        /// </summary>
        private byte[] ConvertValueToAdsBytes(string value, string dataType, int stringSize = 80)
        {
            return dataType.ToUpper() switch
            {
                "BOOL" => BitConverter.GetBytes(bool.Parse(value)),
                "BYTE" or "USINT" => new byte[] { byte.Parse(value) },
                "SINT" => new byte[] { (byte)sbyte.Parse(value) },
                "WORD" or "UINT" => BitConverter.GetBytes(ushort.Parse(value)),
                "INT" => BitConverter.GetBytes(short.Parse(value)),
                "DWORD" or "UDINT" => BitConverter.GetBytes(uint.Parse(value)),
                "DINT" or "INT32" => BitConverter.GetBytes(int.Parse(value)),
                "LWORD" or "ULINT" => BitConverter.GetBytes(ulong.Parse(value)),
                "LINT" => BitConverter.GetBytes(long.Parse(value)),
                "REAL" => BitConverter.GetBytes(float.Parse(value, System.Globalization.CultureInfo.InvariantCulture)),
                "LREAL" => BitConverter.GetBytes(double.Parse(value, System.Globalization.CultureInfo.InvariantCulture)),
                "CHAR" => new byte[] { value.Length > 0 ? (byte)value[0] : (byte)0 },
                "WCHAR" => Encoding.Unicode.GetBytes(value.Length > 0 ? value.Substring(0, 1) : "\0") is var wcharBytes 
                    ? (wcharBytes.Length >= 2 ? new[] { wcharBytes[0], wcharBytes[1] } : new byte[] { 0, 0 }) 
                    : new byte[] { 0, 0 },
                "TIME" => BitConverter.GetBytes(uint.Parse(value)), // Time as UDINT (milliseconds)
                "DATE" => BitConverter.GetBytes(uint.Parse(value)), // Date as UDINT (seconds since epoch)
                "TOD" or "TIME_OF_DAY" => BitConverter.GetBytes(uint.Parse(value)), // ToD as UDINT (milliseconds since midnight)
                "STRING" => (value.Length > stringSize ? value.Substring(0, stringSize) : value) is var trimmedValue
                    ? ((byte[])new byte[] { (byte)trimmedValue.Length }
                        .Concat(Encoding.ASCII.GetBytes(trimmedValue))
                        .Concat(new byte[Math.Max(0, stringSize - trimmedValue.Length)])
                        .Take(stringSize + 1).ToArray())
                    : new byte[stringSize + 1],
                _ => Encoding.ASCII.GetBytes(value)
            };
        }

        /// <summary>
        /// Values are keyed value_0, value_1 and so on in array order; reads always pass one value,
        /// giving values_read 1.
        /// </summary>
        private string FormatAdsResponse(string operation, string symbolPath, object[] values)
        {
            var valuesDict = new Dictionary<string, object>();
            for (int i = 0; i < values.Length; i++)
            {
                // Index-based keys keep the JSON shape the same whatever the value types are.
                valuesDict[$"value_{i}"] = values[i];
            }

            var response = new
            {
                success = true,
                route = Name,
                operation = operation,
                symbol_path = symbolPath,
                values_read = values.Length,
                values = valuesDict,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };

            return JsonConvert.SerializeObject(response);
        }

        /// <summary>
        /// Write replies carry no values, only the outcome, symbol path and timestamp.
        /// </summary>
        private string FormatAdsWriteResponse(string operation, string symbolPath, bool success)
        {
            var response = new
            {
                success = success,
                route = Name,
                operation = operation,
                symbol_path = symbolPath,
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ")
            };

            return JsonConvert.SerializeObject(response);
        }

        // Publish to MQTT Topic
        private async Task PublishToTopic(string topic, string payload)
        {
            // The send is synchronous; a failure is logged and not rethrown, so polling loops and
            // legacy queries carry on after a failed publish.
            try
            {
                // Publish through internal station client
                StationRuntime.SendPublishOfTopic(topic, payload, "AdsClient");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AdsClient", "PublishToTopic",
                    $"Failed to publish to topic '{topic}': {ex.Message}"
                );
            }
        }

        // AutoDiscovery Implementation
        private async Task PerformAutoDiscoveryAsync()
        {
            try
            {
                // Runs load, filter, convert and poll in order; a failure at any step is logged
                // and the remaining steps are skipped, so a failed symbol load leaves nothing
                // polled.
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "PerformAutoDiscoveryAsync", $"Starting AutoDiscovery for route '{Name}'...");

                // Get all symbols from PLC
                var allSymbols = await _adsAdapter.GetSymbolsAsync();

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "PerformAutoDiscoveryAsync", $"Loaded {allSymbols.Count} symbols from PLC");

                // Apply filters
                var filteredSymbols = ApplySymbolFilters(allSymbols);

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "PerformAutoDiscoveryAsync", $"Filtered to {filteredSymbols.Count} symbols based on include/exclude patterns");

                // Convert symbols to OT tags
                var discoveredTags = ConvertSymbolsToTags(filteredSymbols);

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "PerformAutoDiscoveryAsync", $"Created {discoveredTags.Count} tags from discovered symbols");

                // Start polling with discovered tags
                await StartAutoDiscoveryPolling(discoveredTags);

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "PerformAutoDiscoveryAsync", $"AutoDiscovery completed successfully - monitoring {discoveredTags.Count} tags");
            }
            catch (Exception ex)
            {
                // The exception is not passed on, so StartAsync finishes even when discovery
                // fails.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AdsClient", "PerformAutoDiscoveryAsync", $"AutoDiscovery failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Include and exclude lists are comma-separated wildcard patterns matched against each
        /// symbol's own name. An empty include list keeps every symbol, and an exclude match always
        /// wins; e.g. includes "MAIN.*" with excludes "*.tmp*" keep "MAIN.speed" and drop
        /// "MAIN.tmpVal".
        /// </summary>
        private List<AdsAdapter.AdsSymbolInfo> ApplySymbolFilters(List<AdsAdapter.AdsSymbolInfo> symbols)
        {
            var includePatterns = _config.DiscoveryFilterIncludes.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).ToArray();
            var excludePatterns = _config.DiscoveryFilterExcludes.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).ToArray();

            // Only top-level symbols are filtered here; fields and array elements created later
            // are not matched again.
            return symbols.Where(symbol =>
            {
                // Check include patterns (if any are specified)
                bool included = includePatterns.Length == 0 ||
                    includePatterns.Any(pattern => WildcardMatch(symbol.Name, pattern));

                // Check exclude patterns
                bool excluded = excludePatterns.Length > 0 &&
                    excludePatterns.Any(pattern => WildcardMatch(symbol.Name, pattern));

                return included && !excluded;
            }).ToList();
        }

        /// <summary>
        /// '*' matches any run of characters and '?' exactly one; the pattern is anchored and
        /// case-insensitive, e.g. "main.m?tor" matches "MAIN.Motor". Other characters match
        /// literally because the pattern is escaped first.
        /// </summary>
        private bool WildcardMatch(string text, string pattern)
        {
            // Convert wildcard pattern to regex
            var regexPattern = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
                .Replace("\\*", ".*")
                .Replace("\\?", ".") + "$";

            // A regex is built and matched for every symbol and pattern pair.
            return System.Text.RegularExpressions.Regex.IsMatch(text, regexPattern,
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Each symbol is expanded from the root with an empty prefix and depth 0, and the
        /// resulting tag lists are joined in symbol order.
        /// </summary>
        private List<OTTag> ConvertSymbolsToTags(List<AdsAdapter.AdsSymbolInfo> symbols)
        {
            var tags = new List<OTTag>();

            foreach (var symbol in symbols)
            {
                // One symbol may give zero, one or many tags.
                var expandedTags = ExpandSymbolToTags(symbol, "", 0);
                tags.AddRange(expandedTags);
            }

            return tags;
        }

        /// <summary>
        /// Structs with sub-symbols recurse into each field with the dotted path as prefix; arrays
        /// give one tag per leading element; anything else gives a single tag. Recursion stops once
        /// depth exceeds DiscoveryMaxDepth, so with a maximum of 2, symbols at depths 0, 1 and 2
        /// still produce tags.
        /// </summary>
        private List<OTTag> ExpandSymbolToTags(AdsAdapter.AdsSymbolInfo symbol, string prefix, int depth)
        {
            var tags = new List<OTTag>();

            if (depth > _config.DiscoveryMaxDepth)
                return tags;

            // Names join with dots, e.g. prefix "MAIN.Motor" and symbol "Speed" give
            // "MAIN.Motor.Speed".
            string fullName = string.IsNullOrEmpty(prefix) ? symbol.Name : $"{prefix}.{symbol.Name}";

            // Handle structures - expand to individual fields
            if (symbol.IsStruct && symbol.SubSymbols != null && symbol.SubSymbols.Count > 0)
            {
                // Each field is expanded one level deeper, so nested structs count toward the
                // depth limit.
                foreach (var subSymbol in symbol.SubSymbols)
                {
                    var subTags = ExpandSymbolToTags(subSymbol, fullName, depth + 1);
                    tags.AddRange(subTags);
                }
            }
            // Handle arrays - create entries for reasonable array sizes
            else if (symbol.IsArray && symbol.ArrayDimensions.Length > 0)
            {
                // For arrays, create tags for the leading elements only to avoid overwhelming the system
                int maxElements = Math.Min(symbol.ArrayDimensions[0], 10); // Limit to 10 elements per array

                // Only the first dimension is used, and at most 10 elements: a 50-element array
                // gives tags "name[0]" to "name[9]", and a 3-element array gives three.
                for (int i = 0; i < maxElements; i++)
                {
                    // Element tags use the array symbol's own DataType and Size; a type that
                    // doesn't map gives no tag.
                    var arrayTag = CreateOTTagFromSymbol(symbol, $"{fullName}[{i}]");
                    if (arrayTag != null)
                    {
                        tags.Add(arrayTag);
                    }
                }
            }
            // Handle regular scalar types
            else
            {
                var tag = CreateOTTagFromSymbol(symbol, fullName);
                if (tag != null)
                {
                    tags.Add(tag);
                }
            }

            return tags;
        }

        /// <summary>
        /// Builds a read-only SYMBOL tag addressed by its full path; the topic is the base topic
        /// plus the path with dots turned into slashes, e.g. base "plc" and "MAIN.Motor.Speed" give
        /// "plc/MAIN/Motor/Speed". Brackets stay in array element topics, e.g. "plc/MAIN/arr[3]".
        /// Symbols whose type doesn't map, or that fail, return null and are skipped.
        /// </summary>
        private OTTag CreateOTTagFromSymbol(AdsAdapter.AdsSymbolInfo symbol, string fullName)
        {
            try
            {
                // Unmapped types end the method with null before any tag is made.
                var otDataType = MapAdsTypeToOTDataType(symbol.DataType);
                if (otDataType == null)
                    return null;

                // Create topic name from symbol path
                string topicName = _config.DiscoveryBaseTopic + "/" + fullName.Replace(".", "/");

                // Length comes from the symbol's size, which GetTagSizeInAddressUnits uses for
                // STRING tags when it is above 1.
                var tag = new OTTag
                {
                    Name = fullName,
                    Address = fullName, // Use symbol path as address
                    AddressType = "SYMBOL",
                    DataType = otDataType.Value,
                    SourceTopic = topicName,
                    Length = symbol.Size,
                    Writable = false, // Auto-discovered tags are read-only by default
                    Description = $"Auto-discovered: {symbol.DataType}"
                };

                // The tag is returned without being registered; registration happens only through
                // the polling started later.
                return tag;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, "AdsClient",
                    "CreateOTTagFromSymbol", $"Failed to create tag for symbol {fullName}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Upper-cases the IEC type name and maps it to an OT type; struct, array and any other
        /// unlisted names give null, which makes discovery skip the symbol.
        /// </summary>
        private OTDataType? MapAdsTypeToOTDataType(string adsType)
        {
            return adsType.ToUpper() switch
            {
                "BOOL" => OTDataType.BOOL,
                "BYTE" or "USINT" => OTDataType.UINT8,
                "SINT" => OTDataType.INT8,
                "WORD" or "UINT" => OTDataType.UINT16,
                "INT" => OTDataType.INT16,
                "DWORD" or "UDINT" => OTDataType.UINT32,
                "DINT" => OTDataType.INT32,
                "LWORD" or "ULINT" => OTDataType.UINT64,
                "LINT" => OTDataType.INT64,
                "REAL" => OTDataType.FLOAT,
                "LREAL" => OTDataType.DOUBLE,
                "STRING" => OTDataType.STRING,
                "CHAR" => OTDataType.CHAR,
                "WCHAR" => OTDataType.WCHAR,
                // Time/Date mappings
                "TIME" => OTDataType.TIME,
                "DATE" => OTDataType.DATE,
                "TOD" or "TIME_OF_DAY" => OTDataType.TOD,
                _ => null
            };
        }

        /// <summary>
        /// Splits the tags into batches only when parallel reading is on and there are more tags
        /// than one batch holds; e.g. 45 tags with batch size 20 become batches of 20, 20 and 5
        /// named "_AutoDiscovery_Batch0" to "_AutoDiscovery_Batch2". Otherwise all tags go under
        /// the single mapping "_AutoDiscovery". Every mapping uses DiscoveryDefaultCycle.
        /// </summary>
        private async Task StartAutoDiscoveryPolling(List<OTTag> tags)
        {
            // With nothing to poll, a warning is logged and no mapping is started.
            if (tags.Count == 0)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Success, "AdsClient",
                    "StartAutoDiscoveryPolling", $"No tags to poll after autodiscovery");
                return;
            }

            // For ADS, we need to poll each tag individually since ADS doesn't support batch reads
            // Split into batches to avoid overwhelming the PLC
            if (_config.DiscoveryParallelReading && tags.Count > _config.DiscoveryBatchSize)
            {
                // Create batches
                var batches = tags.Select((tag, index) => new { tag, index })
                    .GroupBy(x => x.index / _config.DiscoveryBatchSize)
                    .Select(g => g.Select(x => x.tag).ToList())
                    .ToList();

                // The log shows the configured batch size; the last batch may be smaller.
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient",
                    "StartAutoDiscoveryPolling", $"Starting parallel polling with {batches.Count} batches of ~{_config.DiscoveryBatchSize} tags");

                // Start polling for each batch
                for (int i = 0; i < batches.Count; i++)
                {
                    // Batches are started one after another, each awaited before the next.
                    var batch = batches[i];
                    // Batch names follow list order, so the same tag list gives the same mapping
                    // names on each start.
                    var mappingName = $"_AutoDiscovery_Batch{i}";
                    await ExecuteTagPolling(mappingName, batch, _config.DiscoveryDefaultCycle);
                }
            }
            else
            {
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient",
                    "StartAutoDiscoveryPolling", $"Starting polling for {tags.Count} discovered tags");

                // Start polling for all tags
                var mappingName = "_AutoDiscovery";
                // This path also covers parallel reading when all tags fit in one batch.
                await ExecuteTagPolling(mappingName, tags, _config.DiscoveryDefaultCycle);
            }
        }
        #endregion

        #region Methods


        /// <summary>
        /// Integer division drops the remainder, e.g. 2500 ms gives 2 seconds.
        /// </summary>
        public static int ParseScheduleToSeconds(string schedule)
        {
            return ParseScheduleToMilliseconds(schedule) / 1000;
        }

        /// <summary>
        /// Builds an AdsConfig from the route's first config whose type equals "ADS_CONFIG" in any
        /// case. Each setting is optional, so missing keys keep AdsConfig's defaults. Every value
        /// goes through RouteHandler.ResolveConfigValue first, and int.Parse or bool.Parse throw on
        /// bad text, which aborts the whole config build.
        /// </summary>
        public static AdsConfig GetAdsConfig(RouteProvider route)
        {
            // Later configs of the same type are ignored.
            var config = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("ADS_CONFIG", StringComparison.OrdinalIgnoreCase));

            // A route without the config cannot produce an AdsClient config at all.
            if (config == null) throw new Exception($"ADS_CONFIG not found in route {route.Name}");

            // Starts from the defaults so only keys that are present override fields.
            var adsConfig = new AdsConfig();

            // ADS Settings
            if (config.Settings.TryGetValue("LOCAL_NET_ID", out var localNetId)) adsConfig.LocalNetId = RouteHandler.ResolveConfigValue(localNetId);
            // Identity and routing settings are copied as resolved text without checks.
            if (config.Settings.TryGetValue("LOCAL_ROUTE_TO_TARGET", out var localRouteToTarget)) adsConfig.LocalRouteToTarget = RouteHandler.ResolveConfigValue(localRouteToTarget);
            if (config.Settings.TryGetValue("LOCAL_HOST_NAME", out var localHostName)) adsConfig.LocalHostName = RouteHandler.ResolveConfigValue(localHostName);

            if (config.Settings.TryGetValue("TARGET_NET_ID", out var targetNetId)) adsConfig.TargetNetId = RouteHandler.ResolveConfigValue(targetNetId);
            if (config.Settings.TryGetValue("TARGET_IP", out var targetIp)) adsConfig.TargetIp = RouteHandler.ResolveConfigValue(targetIp);
            // Port, timeout and the numeric discovery settings must resolve to plain integers.
            if (config.Settings.TryGetValue("TARGET_PORT", out var targetPort)) adsConfig.TargetPort = int.Parse(RouteHandler.ResolveConfigValue(targetPort));
            if (config.Settings.TryGetValue("TARGET_ROUTE_TO_LOCAL", out var targetRouteToLocal)) adsConfig.TargetRouteToLocal = RouteHandler.ResolveConfigValue(targetRouteToLocal);
            if (config.Settings.TryGetValue("TARGET_USER", out var targetUser)) adsConfig.TargetUser = RouteHandler.ResolveConfigValue(targetUser);
            if (config.Settings.TryGetValue("TARGET_PASSWORD", out var targetPassword)) adsConfig.TargetPassword = RouteHandler.ResolveConfigValue(targetPassword);

            // The timeout is stored as given; its unit is defined where the adapter uses it.
            if (config.Settings.TryGetValue("TIMEOUT", out var timeout)) adsConfig.Timeout = int.Parse(RouteHandler.ResolveConfigValue(timeout));

            // AutoDiscovery Settings
            if (config.Settings.TryGetValue("AUTO_DISCOVERY", out var autoDiscovery)) adsConfig.AutoDiscovery = bool.Parse(RouteHandler.ResolveConfigValue(autoDiscovery));
            // The discovery base topic prefixes every discovered tag's topic.
            if (config.Settings.TryGetValue("DISCOVERY_BASE_TOPIC", out var discoveryBaseTopic)) adsConfig.DiscoveryBaseTopic = RouteHandler.ResolveConfigValue(discoveryBaseTopic);
            if (config.Settings.TryGetValue("DISCOVERY_DEFAULT_QOS", out var defaultQos)) adsConfig.DiscoveryDefaultQoS = int.Parse(RouteHandler.ResolveConfigValue(defaultQos));
            if (config.Settings.TryGetValue("DISCOVERY_DEFAULT_RETAIN", out var defaultRetain)) adsConfig.DiscoveryDefaultRetain = bool.Parse(RouteHandler.ResolveConfigValue(defaultRetain));
            if (config.Settings.TryGetValue("DISCOVERY_DEFAULT_TRIGGER", out var defaultTrigger)) adsConfig.DiscoveryDefaultTrigger = int.Parse(RouteHandler.ResolveConfigValue(defaultTrigger));
            // The default cycle is the polling interval handed to every discovery mapping.
            if (config.Settings.TryGetValue("DISCOVERY_DEFAULT_CYCLE", out var defaultCycle)) adsConfig.DiscoveryDefaultCycle = int.Parse(RouteHandler.ResolveConfigValue(defaultCycle));
            if (config.Settings.TryGetValue("DISCOVERY_FILTER_INCLUDES", out var filterIncludes)) adsConfig.DiscoveryFilterIncludes = RouteHandler.ResolveConfigValue(filterIncludes);
            if (config.Settings.TryGetValue("DISCOVERY_FILTER_EXCLUDES", out var filterExcludes)) adsConfig.DiscoveryFilterExcludes = RouteHandler.ResolveConfigValue(filterExcludes);
            // The maximum depth bounds struct recursion in ExpandSymbolToTags.
            if (config.Settings.TryGetValue("DISCOVERY_MAX_DEPTH", out var maxDepth)) adsConfig.DiscoveryMaxDepth = int.Parse(RouteHandler.ResolveConfigValue(maxDepth));
            if (config.Settings.TryGetValue("DISCOVERY_PARALLEL_READING", out var parallelReading)) adsConfig.DiscoveryParallelReading = bool.Parse(RouteHandler.ResolveConfigValue(parallelReading));
            // The batch size is used only when parallel reading is on and there are more tags than
            // it.
            if (config.Settings.TryGetValue("DISCOVERY_BATCH_SIZE", out var batchSize)) adsConfig.DiscoveryBatchSize = int.Parse(RouteHandler.ResolveConfigValue(batchSize));

            // The returned object reflects only the keys found; nothing is validated across
            // settings.
            return adsConfig;
        }


        /// <summary>
        /// Start continuous polling task for a mapping
        /// </summary>
        public void StartContinuousPolling(string mappingName, string query, string destinationTopic, int intervalMs)
        {
            // For intervals <= 100ms, use a dedicated fast polling task instead of Timer
            if (intervalMs <= 100)
            {
                // For intervals of 100 ms or less, a loop task runs the operation, publishes the
                // reply, then waits the interval but at least 10 ms, so an interval of 0 becomes
                // 10 ms and the period is operation time plus delay. The task is stored by mapping
                // name, and the loop ends when the route stops or the shared token is cancelled.
                var fastPollingTask = Task.Run(async () =>
                {
                    try
                    {
                        // Waits intervalMs (at least 10 ms) after each read and publish; the loop
                        // ends on stop or cancellation.
                        while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            try
                            {
                                // ExecuteAdsOperationAsync turns its own failures into error JSON,
                                // so an error record is published like any other reply.
                                var result = await ExecuteAdsOperationAsync(query);
                                await PublishToTopic(destinationTopic, result);

                                // Fast polling with minimal spacing between reads
                                await Task.Delay(Math.Max(intervalMs, 10), _cancellationTokenSource.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                // Expected when stopping, just exit the loop
                                break;
                            }
                            catch (Exception ex)
                            {
                                // The called methods already catch most failures, so this handler
                                // mainly sees errors raised outside them.
                                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AdsClient", "FastContinuousPolling",
                                    $"Error in fast continuous polling for mapping '{mappingName}': {ex.Message}");

                                // Add a small delay on error to prevent tight error loops
                                try
                                {
                                    // One second of back-off after an error keeps a failing
                                    // mapping from spinning; cancellation during the wait ends the
                                    // loop.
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
                        // Expected when stopping
                    }
                    finally
                    {
                        // The exit is logged whether the loop ended by stop, cancellation or
                        // break.
                        await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, "AdsClient", "FastContinuousPolling",
                            $"Fast polling task for mapping '{mappingName}' has exited");
                    }
                }, _cancellationTokenSource.Token);

                // Storing under an existing mapping name replaces the earlier entry in the map.
                _fastPollingTasks[mappingName] = fastPollingTask;
                return;
            }

            // For intervals > 100ms, this continuous polling task added to avoid overwhelming the PLC
            var timer = new Timer(async _ =>
            {
                // Check if we're still running before executing
                if (!_isRunning || _cancellationTokenSource?.IsCancellationRequested == true)
                    return;

                // Each tick runs the operation and publishes its reply; failures are logged and
                // the timer keeps ticking. System.Threading.Timer does not wait for a previous
                // callback, so an operation slower than the interval runs alongside the next tick.
                try
                {
                    // The stopped and cancelled checks above make ticks after a stop return at
                    // once, before any ADS call.
                    var result = await ExecuteAdsOperationAsync(query);
                    await PublishToTopic(destinationTopic, result);
                }
                catch (Exception ex)
                {
                    // The mapping name in the log ties errors to the query that failed.
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "AdsClient", "ContinuousPolling",
                        $"Error in continuous polling for mapping '{mappingName}': {ex.Message}");
                }
            }, null, TimeSpan.Zero, TimeSpan.FromMilliseconds(intervalMs));

            // The timer fires at once (due time zero) and then every intervalMs; StopAsync
            // disposes it through this dictionary.
            _continuousPollingTimers[mappingName] = timer;
        }

        #endregion
    }
}
