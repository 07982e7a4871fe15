using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using Newtonsoft.Json;
using static TalroTix.Station.Logger;



namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Client for interacting with EtherNet/IP devices.
    /// </summary>
    public class EthernetIPClient : OTRouteBase
    {
        private readonly EthernetIPConfig _config;
        private readonly EthernetIPAdapter _eipAdapter;
        private readonly ConcurrentDictionary<string, Timer> _continuousPollingTimers = new();
        private readonly ConcurrentDictionary<string, object> _stringValueCache = new();
        private readonly ConcurrentDictionary<string, DateTime> _lastJoinErrorLog = new();
        private static readonly TimeSpan _joinErrorLogInterval = TimeSpan.FromMinutes(5);

        public EthernetIPClient(EthernetIPConfig config, string name) : base(new EthernetIPAdapter(config, name), name)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // The adapter built in the base-constructor call is recovered from _adapter, so both
            // fields refer to the same instance.
            _eipAdapter = (EthernetIPAdapter)_adapter;
            // Each EIP tag is read on its own; ExtractTagData still copes with multi-tag batches
            // by offset.
            _disableBatching = true;
            // Blocks on the log call so the creation message is written before the constructor
            // returns.
            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(EthernetIPClient), "Constructor", $"EthernetIPClient '{name}' created for device at {config.IP}:{config.Port}").Wait();
        }

        // ── Address / tag sizing ─────────────────────────────────────────────

        /// <summary>
        /// Returns the byte count every tag occupies in the EIP batch response.
        /// Scalars map directly to their natural byte width.
        /// </summary>
        protected override int GetTagSizeInAddressUnits(OTTag tag)
        {
            if (tag.DataType == OTDataType.ARRAY)
            {
                // STRING and STRUCT elements fall back to 256 bytes when ArrayElementLength is not
                // positive.
                int elementSize = tag.ArrayElementType switch
                {
                    OTDataType.BOOL => 1,
                    OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,
                    OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WCHAR or OTDataType.DATE or OTDataType.WORD => 2,
                    OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.TIME or OTDataType.TOD or OTDataType.DWORD => 4,
                    OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                    OTDataType.STRING => tag.ArrayElementLength > 0 ? tag.ArrayElementLength : 256,
                    OTDataType.STRUCT => tag.ArrayElementLength > 0 ? tag.ArrayElementLength : 256,
                    _ => 1
                };
                // A configured element length above 1 overrides the type size, as in ParseArrayValue.
                if (tag.ArrayElementLength > 1)
                    elementSize = tag.ArrayElementLength;
                // Total bytes for the start offset plus the whole array, e.g. offset 0 and 10 INT32
                // elements give 4 * 10 = 40 bytes.
                return tag.ArrayStartOffset + elementSize * tag.ArraySize;
            }

            return tag.DataType switch
            {
                OTDataType.BOOL => GetBoolReadByteWidth(tag),
                OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,
                OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WCHAR or OTDataType.DATE or OTDataType.WORD => 2,
                OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.TIME or OTDataType.TOD or OTDataType.DWORD => 4,
                OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.DATETIME or OTDataType.LWORD => 8,
                OTDataType.STRING => tag.Length > 1 ? tag.Length : 256,
                OTDataType.STRUCT => tag.Length > 1 ? tag.Length : 256,
                _ => 1
            };
        }

        /// <summary>
        /// Picks a byte width for a BOOL tag's read from its bit address:
        /// the smallest of 1, 2, 4 or 8 bytes that contains the addressed bit.
        /// </summary>
        private static int GetBoolReadByteWidth(OTTag tag)
        {
            // BIT_ADDRESS 0..7 fits entirely in a single byte.
            if (tag.BitAddress <= 7) return 1;

            // For example BIT_ADDRESS 12 needs 2 bytes, 20 needs 4, and 40 (or any value above 31)
            // needs 8.
            if (tag.BitAddress <= 15) return 2;
            if (tag.BitAddress <= 31) return 4;
            return 8;
        }

        // ── Tag data extraction within a batch response ──────────────────────

        protected override byte[] ExtractTagData(byte[] batchData, OTTag tag, TagBatch batch)
        {
            // Offset is the tag's numeric address minus the batch start; with batching disabled
            // this is normally 0.
            int offset = ParseAddressNumeric(tag.Address) - batch.StartAddressNumeric;
            int size = GetTagSizeInAddressUnits(tag);

            // A lone tag at offset 0 whose device reply is shorter than its type width is shrunk
            // to the reply length, with a warning, instead of failing the bounds check below.
            if (batch.Tags.Count == 1 && offset == 0 && batchData.Length < size)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(EthernetIPClient), nameof(ExtractTagData),
                    $"Tag '{tag.Name}' at address {tag.Address}: expected {size} bytes for {tag.DataType} " +
                    $"but device returned {batchData.Length} bytes. " +
                    $"Verify DATA_TYPE matches the device attribute type.");
                size = batchData.Length;
            }

            // Any other overrun throws, so a misaligned tag inside a multi-tag batch is never
            // silently truncated.
            if (offset + size > batchData.Length)
            {
                throw new System.InvalidOperationException(
                    $"Tag {tag.Name} data exceeds batch bounds. " +
                    $"Batch length: {batchData.Length}, Tag offset: {offset}, Tag size: {size}");
            }

            var data = new byte[size];
            Array.Copy(batchData, offset, data, 0, size);
            return data;
        }

        // ── Post-processing (join attribute) ─────────────────────────────────

        /// <summary>
        /// If the tag has a join attribute enabled, read the join attribute
        /// (CLASS.INSTANCE.ATTRIBUTE.INDEX) and append it to the primary buffer.
        ///
        /// When the join read returns no data or fails, the primary buffer is
        /// returned unchanged so the tag still reports its normal value. Error
        /// messages are throttled per tag and join address.
        /// </summary>
        protected override async Task<byte[]> PostProcessReadAsync(byte[] rawData, OTTag tag)
        {
            // Join is skipped unless both enabled and given a positive length; the primary buffer
            // passes through as is.
            if (!tag.EnableJoinAttribute || tag.JoinLength <= 0) return rawData;

            string joinAddress = $"{tag.JoinClassId}.{tag.JoinInstanceId}.{tag.JoinAttributeId}.{tag.JoinIndex}";

            // Track per-join error throttling using the tag name and the join address.
            string throttleKey = tag.Name + "|" + joinAddress;

            try
            {
                // A null AddressType is passed to the adapter as an empty string.
                byte[] joinData = await _eipAdapter.ReadAsync(joinAddress, tag.JoinLength, tag.AddressType ?? "");
                if (joinData == null || joinData.Length == 0)
                {
                    if (ShouldLogJoinError(throttleKey))
                    {
                        await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(EthernetIPClient), nameof(PostProcessReadAsync),
                            $"Tag '{tag.Name}': join read of '{joinAddress}' returned no data; falling back to primary buffer. " +
                            $"(suppressing further messages for this join for {_joinErrorLogInterval.TotalMinutes:F0} min)");
                    }
                    // Returning the unmodified primary buffer keeps the tag publishing its normal
                    // value when the join yields nothing.
                    return rawData;
                }

                // A null primary buffer is treated as length 0, so the result is just the join
                // bytes.
                int primaryLen = rawData?.Length ?? 0;
                var combined = new byte[primaryLen + joinData.Length];
                if (primaryLen > 0) Buffer.BlockCopy(rawData!, 0, combined, 0, primaryLen);
                // Join bytes always follow the primary bytes, e.g. 4 primary + 2 join bytes give a
                // 6-byte buffer with the join at offset 4.
                Buffer.BlockCopy(joinData, 0, combined, primaryLen, joinData.Length);

                // A throttle entry only exists after a logged failure, so removing it marks
                // recovery and logs it once.
                if (_lastJoinErrorLog.TryRemove(throttleKey, out _))
                {
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, nameof(EthernetIPClient), nameof(PostProcessReadAsync),
                        $"Tag '{tag.Name}': join read of '{joinAddress}' recovered.");
                }

                return combined;
            }
            catch (Exception ex)
            {
                if (ShouldLogJoinError(throttleKey))
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(EthernetIPClient), nameof(PostProcessReadAsync),
                        $"Tag '{tag.Name}': join read of '{joinAddress}' failed ({ex.Message}); falling back to primary buffer. " +
                        $"(suppressing further messages for this join for {_joinErrorLogInterval.TotalMinutes:F0} min)");
                }
                return rawData;
            }
        }

        private bool ShouldLogJoinError(string key)
        {
            var now = DateTime.UtcNow;
            var last = _lastJoinErrorLog.TryGetValue(key, out var dt) ? dt : DateTime.MinValue;
            // Returns false when the last message for this key is at most five minutes old; a
            // never-seen key uses MinValue and always logs.
            if (now - last <= _joinErrorLogInterval)
            {
                return false;
            }

            // Recording the time only when logging means the window starts at the last logged
            // message, not the last failure.
            _lastJoinErrorLog[key] = now;
            return true;
        }

        // ── Value parsing ────────────────────────────────────────────────────

        protected override object? ParseTagValue(byte[] data, OTTag tag)
        {
            // Empty data yields "" for text-like types and 0 for everything else, so no exception
            // reaches the publisher.
            if (data == null || data.Length == 0)
                return tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.ARRAY || tag.DataType == OTDataType.STRUCT ? "" : 0;

            if (tag.DataType == OTDataType.ARRAY)
            {
                // Parse array and store as JSON string, return 0 to avoid flow interference
                var arrayValues = ParseArrayValue(data, tag);
                string jsonString = JsonConvert.SerializeObject(arrayValues);
                // The decoded value is parked in the cache by tag name; PublishTag picks it up and
                // publishes it in place of the 0 returned here.
                _stringValueCache[tag.Name] = jsonString;
                return 0; // Return 0 to prevent PublishTag from failing
            }

            if (tag.DataType == OTDataType.STRUCT)
            {
                // Parse struct and store as JSON string, return 0 to avoid flow interference
                var structValue = ParseStructElement(data, tag);
                // A struct without field definitions, or one that failed to parse, comes back as a
                // hyphenated hex string rather than a dictionary.
                string jsonString = structValue is Dictionary<string, object> dict
                    ? JsonConvert.SerializeObject(dict)
                    : structValue.ToString() ?? "";
                _stringValueCache[tag.Name] = jsonString;
                return 0; // Return 0 to prevent PublishTag from failing
            }

            // CIP STRING (2-byte length prefix + ASCII). Handled before bit extraction
            // so a BIT_ADDRESS on the tag is not applied to the string value.
            if (tag.DataType == OTDataType.STRING)
            {
                string text = ParseCIPString(data);
                _stringValueCache[tag.Name] = text;
                return 0; // Don't confuse the standard publisher
            }

            // Handle CHAR type specially - convert byte to character
            if (tag.DataType == OTDataType.CHAR)
            {
                // Only the first byte is used; it is cast directly to a char, so bytes above 127
                // map to the matching Latin-1 code point.
                string charValue = ((char)data[0]).ToString();
                _stringValueCache[tag.Name] = charValue; // Store as string for JSON serialization
                return 0; // Don't confuse the standard publisher
            }

            // Bit extraction: if BIT_ADDRESS is set on an integer-family tag, return
            // the requested bit as a boolean.
            if (tag.BitAddress >= 0 && IsBitExtractableType(tag.DataType))
            {
                // Bit extraction runs before the byte-order override, so BIT_ADDRESS always reads
                // the buffer as little-endian here.
                return ExtractBitFromIntegerData(data, tag);
            }

            // Save original byte order and force little-endian
            var originalByteOrder = tag.ByteOrder;
            // The tag's own ByteOrder is overridden for the base parser and restored in finally,
            // even if parsing throws.
            tag.ByteOrder = ByteOrder.LittleEndian;

            try
            {


                // Parse the data
                return base.ParseTagValue(data, tag);
            }
            finally
            {
                // Restore original byte order
                tag.ByteOrder = originalByteOrder;
            }
        }

        /// <summary>
        /// True for fixed-width integer tags whose value can be addressed
        /// bit-by-bit via <see cref="OTTag.BitAddress"/>.
        /// </summary>
        private static bool IsBitExtractableType(OTDataType dataType) => dataType switch
        {
            OTDataType.BOOL or
            OTDataType.INT8 or OTDataType.UINT8 or
            OTDataType.INT16 or OTDataType.UINT16 or
            OTDataType.INT32 or OTDataType.UINT32 or
            OTDataType.INT64 or OTDataType.UINT64 or
            OTDataType.DATETIME => true,
            _ => false
        };

        /// <summary>
        /// Extracts a single bit from a little-endian integer response buffer
        /// (up to 8 bytes): <c>(value >> tag.BitAddress) &amp; 1</c>.
        /// An empty buffer or a BIT_ADDRESS beyond the response width returns
        /// false (with a warning log) rather than throwing.
        /// </summary>
        private bool ExtractBitFromIntegerData(byte[] data, OTTag tag)
        {
            // Only the first 8 bytes are considered; longer buffers are treated as 64-bit values.
            int width = Math.Min(data.Length, 8);
            if (width <= 0)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(EthernetIPClient), nameof(ExtractBitFromIntegerData),
                    $"Tag '{tag.Name}': empty buffer, cannot extract bit {tag.BitAddress}.");
                return false;
            }

            // For a 2-byte reply the highest addressable bit is 2 * 8 - 1 = 15.
            int maxBit = width * 8 - 1;
            if (tag.BitAddress > maxBit)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, nameof(EthernetIPClient), nameof(ExtractBitFromIntegerData),
                    $"Tag '{tag.Name}': BIT_ADDRESS {tag.BitAddress} exceeds the {width}-byte response width " +
                    $"(max bit {maxBit}). Returning false.");
                return false;
            }

            // Read the buffer as a little-endian unsigned value and shift by BIT_ADDRESS.
            ulong value;
            switch (width)
            {
                case 1: value = data[0]; break;
                case 2: value = BitConverter.ToUInt16(data, 0); break;
                // A 3-byte reply is zero-padded to 4 bytes before conversion, e.g. bytes 01 02 03
                // read as 0x00030201.
                case <= 4: value = ReadUInt32Padded(data, width); break;
                default: value = ReadUInt64Padded(data, width); break;
            }

            // Example: value 0x0004 with BIT_ADDRESS 2 gives (4 >> 2) & 1 = 1, so true.
            return ((value >> tag.BitAddress) & 1UL) == 1UL;
        }

        private static uint ReadUInt32Padded(byte[] data, int width)
        {
            // BitConverter.ToUInt32 requires 4 bytes; pad on the upper side with zeroes.
            Span<byte> padded = stackalloc byte[4];
            // The span slice requires width <= data.Length, which the caller guarantees by taking
            // the minimum with data.Length.
            data.AsSpan(0, width).CopyTo(padded);
            return BitConverter.ToUInt32(padded);
        }

        private static ulong ReadUInt64Padded(byte[] data, int width)
        {
            Span<byte> padded = stackalloc byte[8];
            data.AsSpan(0, width).CopyTo(padded);
            return BitConverter.ToUInt64(padded);
        }

        // ── Value serialization (for writes) ─────────────────────────────────

        protected override byte[] ConvertValueToBytes(double value, OTTag tag)
        {
            // Save original byte order and force little-endian
            var originalByteOrder = tag.ByteOrder;
            // Writes always go out little-endian regardless of the tag's configured order; the
            // original is restored in finally.
            tag.ByteOrder = ByteOrder.LittleEndian;

            try
            {
                // Convert the value
                return base.ConvertValueToBytes(value, tag);
            }
            finally
            {
                // Restore original byte order
                tag.ByteOrder = originalByteOrder;
            }
        }

        /// <summary>
        /// All string writes are sent as CIP STRING, whatever text-like data type the tag declares.
        /// </summary>
        protected override byte[] ConvertStringToBytes(string value, OTTag tag)
        {
            // Build a CIP String: 2-byte little-endian length prefix + ASCII bytes.
            return BuildCIPStringBytes(value);
        }

        /// <summary>
        /// Cached text-like values replace the placeholder 0; if nothing is cached, the value
        /// passed in is published instead.
        /// </summary>
        protected override void PublishTag(OTTag tag, object? value)
        {
            // String, CHAR, ARRAY and STRUCT values are stored in cache and returned as 0
            // in ParseTagValue; republish them with the actual value from cache.
            if (tag.DataType == OTDataType.STRING || tag.DataType == OTDataType.CHAR ||
                tag.DataType == OTDataType.ARRAY || tag.DataType == OTDataType.STRUCT)
            {
                // Get the string/array/struct value from cache
                if (_stringValueCache.TryGetValue(tag.Name, out var cachedValue))
                {
                    // Republish with the actual value ( String, CHAR, ARRAY, or STRUCT as JSON )
                    base.PublishTag(tag, cachedValue);

                    // Remove from cache after successful publish
                    _stringValueCache.TryRemove(tag.Name, out _);
                    // The cache entry is removed after publishing so a later cycle cannot
                    // republish a stale value.
                    return;
                }
            }

            // Normal publish for all other cases
            base.PublishTag(tag, value);
        }

        /// <summary>
        /// Timers are disposed before the base stop so no TIMER callback starts after shutdown;
        /// FAST tasks end through the shared cancellation token.
        /// </summary>
        public override async Task StopAsync()
        {
            // Clean up timers
            foreach (var timer in _continuousPollingTimers.Values)
            {
                timer?.Dispose();
            }
            _continuousPollingTimers.Clear();

            // Call base cleanup via the RouteBase interface method
            await base.StopAsync();
        }


        /// <summary>
        /// Start continuous polling with support for FAST and TIMER modes
        /// </summary>
        public void StartContinuousPolling(string mappingName, string query, string destinationTopic, int intervalMs)
        {
            // Determine polling mode based on interval
            string pollingMode = intervalMs <= 100 ? "FAST" : "TIMER";

            // The interval decides the mode: 100 ms or less runs a dedicated loop, anything longer
            // uses a Timer.
            Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(EthernetIPClient), nameof(StartContinuousPolling),
                $"Starting continuous polling for mapping '{mappingName}' with interval {intervalMs}ms (mode: {pollingMode})").Wait();

            if (pollingMode == "FAST")
            {
                // The loop waits until the route is running, then polls until stopped or
                // cancelled.
                var fastPollingTask = Task.Run(async () =>
                {
                    try
                    {
                        // Wait for initial connection
                        while (!_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            await Task.Delay(100, _cancellationTokenSource.Token);
                        }

                        while (_isRunning && !_cancellationTokenSource.Token.IsCancellationRequested)
                        {
                            try
                            {
                                var result = await ExecuteLegacyQuery(query);

                                // Use SendPublishOfTopic for fast polling
                                StationRuntime.SendPublishOfTopic(destinationTopic, result, Name, 0, false);

                                // The pause between polls is never below 10 ms, even for an
                                // interval of 0.
                                await Task.Delay(Math.Max(10, intervalMs), _cancellationTokenSource.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                break;
                            }
                            catch (Exception ex)
                            {
                                await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(EthernetIPClient), "FastContinuousPolling",
                                    $"Error in fast polling: {ex.Message}");
                                // After an error the loop pauses a fixed second before retrying; a
                                // cancel during this pause ends the task through the outer catch.
                                await Task.Delay(1000, _cancellationTokenSource.Token); // Wait longer on error for EtherNet/IP
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Expected during shutdown
                    }
                    finally
                    {
                        await Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(EthernetIPClient), "FastContinuousPolling",
                            $"Fast polling task for mapping '{mappingName}' has exited");
                    }
                }, _cancellationTokenSource.Token);

                // Assigning by mapping name overwrites any earlier task handle for the same
                // mapping without stopping it.
                _fastPollingTasks[mappingName] = fastPollingTask;
            }
            else // TIMER mode
            {
                // Create a timer-based polling approach
                var timer = new Timer(async _ =>
                {
                    // Ticks that fire before the route is running, or after it stops, do nothing.
                    if (!_isRunning) return;

                    try
                    {
                        var result = await ExecuteLegacyQuery(query);
                        StationRuntime.SendPublishOfTopic(destinationTopic, result, Name, 0, false);
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(EthernetIPClient), "ContinuousPolling",
                            $"Error in timer polling: {ex.Message}");
                    }
                }, null, 0, intervalMs);

                // TryAdd leaves an existing timer for this mapping in place; the new timer is
                // still running but not tracked.
                var addedTimer = _continuousPollingTimers.TryAdd(mappingName, timer);
                Logger.LogEventAsync(Level.Information, Outcome.Success, nameof(EthernetIPClient), nameof(StartContinuousPolling),
                    $"Registered timer for mapping '{mappingName}'").Wait();
            }
        }

        /// <summary>
        /// Execute EtherNet/IP operation from a DatabaseEvent (used by flow engine).
        /// </summary>
        protected override async Task ExecuteLegacyQuery(DatabaseEvent dbEvent, Dictionary<string, object>? parameters = null)
        {
            try
            {
                // Parse query JSON
                var query = dbEvent.Query;

                // Apply topic() replacement: {topic[N]} and {+}
                if (parameters != null && parameters.ContainsKey("topic"))
                {
                    // Topic substitution needs the parameter key "topic"; without it only named
                    // parameter placeholders are replaced.
                    var actualTopic = parameters["topic"].ToString() ?? "";
                    var sourceTopicParts = dbEvent.SourceTopic.Split('/');
                    var actualTopicParts = actualTopic.Split('/');

                    // Only apply topic replacement if lengths match
                    if (sourceTopicParts.Length == actualTopicParts.Length)
                    {
                        // Replace {topic[N]} patterns
                        for (int i = 0; i < actualTopicParts.Length; i++)
                        {
                            var topicPattern = $"{{topic[{i}]}}";
                            if (query.Contains(topicPattern))
                            {
                                query = query.Replace(topicPattern, EscapeTopicSegment(actualTopicParts[i]));
                            }
                        }

                        // Replace {+} pattern - finds first {+} in source and replaces with corresponding position
                        if (query.Contains("{+}"))
                        {
                            for (int i = 0; i < sourceTopicParts.Length; i++)
                            {
                                if (sourceTopicParts[i] == "+")
                                {
                                    // Only the first "+" segment is used, but string.Replace
                                    // substitutes every {+} in the query with that one segment.
                                    query = query.Replace("{+}", EscapeTopicSegment(actualTopicParts[i]));
                                    break; // Only replace first {+}
                                }
                            }
                        }
                    }
                }

                // Apply parameter placeholders ({ParamName} format)
                if (parameters != null)
                {
                    // Named parameters are applied after topic substitution, so topic placeholders
                    // are resolved first.
                    query = ParameterReplacer.ReplaceParameters(query, parameters);
                }

                // Escaped quotes are unescaped so a query stored with backslash-quoted JSON still
                // deserializes.
                query = query.Replace("\\\"", "\"");

                var queryObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(query);

                if (queryObj == null)
                    throw new ArgumentException("Invalid query format");

                // Extract operation type
                string? operation = queryObj.GetValueOrDefault("OPERATION", "READ")?.ToString()?.ToUpper();

                string result;
                // Unlike the string overload, any operation other than WRITE, including unknown
                // ones, is treated as a read.
                if (operation == "WRITE")
                {
                    result = await ExecuteEIPWriteAsync(queryObj);

                }
                else // READ or nothing defined
                {
                    result = await ExecuteEIPReadAsync(queryObj);
                }

                // Publish the result when a destination topic is set
                if (!string.IsNullOrEmpty(dbEvent.DestinationTopic))
                {
                    StationRuntime.SendPublishOfTopic(dbEvent.DestinationTopic, result, Name, 0, false);
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(EthernetIPClient), nameof(ExecuteLegacyQuery),
                    $"Error executing EtherNet/IP operation: {ex.Message}");
                // Errors are logged and rethrown so the caller still sees the failure.
                throw;
            }
        }

        /// <summary>
        /// Encodes backslashes and quotes in a topic segment as JSON unicode escapes.
        /// </summary>
        private static string EscapeTopicSegment(string segment)
        {
            return segment.Replace("\\", "\\u005c").Replace("\"", "\\u0022");
        }

        /// <summary>
        /// Execute EtherNet/IP operation from legacy query format (used by ExecuteQueryAsync).
        /// </summary>
        protected override async Task<string> ExecuteLegacyQuery(string query)
        {
            try
            {
                // Parse the JSON query
                query = query.Replace("\\\"", "\"");
                var queryObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(query);
                if (queryObj == null)
                    throw new ArgumentException("Invalid query format");

                // Extract operation type
                string? operation = queryObj.GetValueOrDefault("OPERATION", "READ")?.ToString()?.ToUpper();

                // Here an unknown OPERATION throws NotSupportedException rather than falling back
                // to READ.
                return operation switch
                {
                    "READ" => await ExecuteEIPReadAsync(queryObj),
                    "WRITE" => await ExecuteEIPWriteAsync(queryObj),
                    _ => throw new NotSupportedException($"Unsupported EtherNet/IP operation: {operation}")
                };
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(EthernetIPClient), nameof(ExecuteLegacyQuery),
                    $"Error executing EtherNet/IP operation: {ex.Message}");
                throw;
            }
        }

        private async Task<string> ExecuteEIPReadAsync(Dictionary<string, object> query)
        {
            // Missing address parts default to "0", so a query with no IDs reads address 0.0.0.0.
            string classId = query.GetValueOrDefault("CLASS_ID")?.ToString() ?? "0";
            string instanceId = query.GetValueOrDefault("INSTANCE_ID")?.ToString() ?? "0";
            string attributeId = query.GetValueOrDefault("ATTRIBUTE_ID")?.ToString() ?? "0";
            // ATTRIBUTE_INDEX is optional and defaults to 0; it forms the last part of the
            // dotted address (CLASS.INSTANCE.ATTRIBUTE.INDEX).
            string attributeIndex = query.GetValueOrDefault("ATTRIBUTE_INDEX")?.ToString() ?? "0";
            string dataType = query.GetValueOrDefault("DATA_TYPE")?.ToString() ?? "UINT16";
            // LENGTH defaults to 1; a non-numeric LENGTH throws FormatException from int.Parse.
            int length = int.Parse(query.GetValueOrDefault("LENGTH", "1")?.ToString() ?? "1");

            // Build EtherNet/IP address (CLASS.INSTANCE.ATTRIBUTE.INDEX)
            string address = $"{classId}.{instanceId}.{attributeId}.{attributeIndex}";

            // Read from device
            byte[] data = await _eipAdapter.ReadAsync(address, length, dataType);

            // Parse the data according to data type
            object? value = ParseEIPData(data, dataType, length);

            // Return result as JSON
            var result = new Dictionary<string, object?>
            {
                ["address"] = address,
                ["value"] = value,
                ["data_type"] = dataType,
                ["timestamp"] = DateTime.UtcNow.ToString("o")
            };

            return JsonConvert.SerializeObject(result);
        }

        private async Task<string> ExecuteEIPWriteAsync(Dictionary<string, object> query)
        {

            string classId = query.GetValueOrDefault("CLASS_ID")?.ToString() ?? "0";
            string instanceId = query.GetValueOrDefault("INSTANCE_ID")?.ToString() ?? "0";
            string attributeId = query.GetValueOrDefault("ATTRIBUTE_ID")?.ToString() ?? "0";
            // ATTRIBUTE_INDEX is optional and defaults to 0; it forms the last part of the
            // dotted address (CLASS.INSTANCE.ATTRIBUTE.INDEX).
            string attributeIndex = query.GetValueOrDefault("ATTRIBUTE_INDEX")?.ToString() ?? "0";
            string dataType = query.GetValueOrDefault("DATA_TYPE")?.ToString() ?? "UINT16";
            // VALUE is required, but its type is left to ConvertValueToEIPBytes, which throws for
            // unsupported data types.
            var value = query.GetValueOrDefault("VALUE");

            if (value == null)
            {
                throw new ArgumentException("VALUE is required for WRITE operation");
            }

            // Build EtherNet/IP address (CLASS.INSTANCE.ATTRIBUTE.INDEX)
            string address = $"{classId}.{instanceId}.{attributeId}.{attributeIndex}";

            // Convert value to bytes
            var valueBytes = ConvertValueToEIPBytes(value, dataType);

            // Write to device
            await _eipAdapter.WriteAsync(address, valueBytes, dataType);

            // Return success result
            var result = new Dictionary<string, object>
            {
                ["address"] = address,
                ["status"] = "success",
                ["timestamp"] = DateTime.UtcNow.ToString("o")
            };

            return JsonConvert.SerializeObject(result);
        }

        private object? ParseEIPData(byte[] data, string dataType, int length)
        {
            // Null or empty device data yields a JSON null value rather than an exception.
            if (data == null || data.Length == 0)
                return null;

            // Type names are matched case-insensitively; unknown names fall through to a
            // hyphenated hex dump.
            switch (dataType.ToUpper())
            {
                case "BOOLEAN":
                case "BOOL":
                    return data[0] != 0;
                case "BYTE":
                case "USINT":
                    return data[0];
                case "SINT":
                    return (sbyte)data[0];
                case "INT16":
                case "INT":
                    return BitConverter.ToInt16(data, 0);
                case "UINT":
                case "WORD":
                case "UINT16":
                    return BitConverter.ToUInt16(data, 0);
                case "DINT":
                case "INT32":
                    return BitConverter.ToInt32(data, 0);
                case "UDINT":
                case "DWORD":
                case "UINT32":
                    return BitConverter.ToUInt32(data, 0);
                case "LINT":
                case "INT64":
                    return BitConverter.ToInt64(data, 0);
                case "ULINT":
                case "LWORD":
                case "UINT64":
                    return BitConverter.ToUInt64(data, 0);
                case "FLOAT32":
                case "REAL":
                case "FLOAT":
                    return BitConverter.ToSingle(data, 0);
                case "FLOAT64":
                case "LREAL":
                case "DOUBLE":
                    return BitConverter.ToDouble(data, 0);
                case "CHAR":
                    return data.Length >= 1 ? ((char)data[0]).ToString() : "";
                case "WCHAR":
                    return data.Length >= 2 ? System.Text.Encoding.Unicode.GetString(data, 0, 2) : "";
                case "TIME":
                    return data.Length >= 4 ? BitConverter.ToInt32(data, 0) : 0; // Milliseconds
                case "DATE":
                    // Convert Unix timestamp to date if 4 bytes are provided
                    if (data.Length >= 4)
                    {
                        // CIP DATE is typically relative to Unix epoch (Jan 1, 1970)
                        uint unixSeconds = BitConverter.ToUInt32(data, 0);
                        // Example: 86400 seconds decodes to "1970-01-02".
                        DateTimeOffset dt = DateTimeOffset.FromUnixTimeSeconds(unixSeconds);
                        return dt.UtcDateTime.ToString("yyyy-MM-dd");
                    }
                    return "1970-01-01";
                case "TOD":
                case "TIME_OF_DAY":
                    // Convert milliseconds to time string if 4 bytes are provided
                    if (data.Length >= 4)
                    {
                        uint todMs = BitConverter.ToUInt32(data, 0);
                        TimeSpan time = TimeSpan.FromMilliseconds(todMs);
                        // The hh format wraps past 24 hours, e.g. 90,000,000 ms shows as
                        // "01:00:00.000".
                        return time.ToString(@"hh\:mm\:ss\.fff");
                    }
                    return "00:00:00.000";
                case "ASCII":
                    return System.Text.Encoding.ASCII.GetString(data).TrimEnd('\0');
                case "STRING":
                    // CIP String: UINT16-LE length prefix followed by ASCII bytes.
                    return ParseCIPString(data);
                default:
                    // Default output is hex pairs joined by hyphens, e.g. bytes 0A FF give
                    // "0A-FF".
                    return BitConverter.ToString(data);
            }
        }

        /// <summary>
        /// Decodes a raw CIP STRING (2-byte little-endian length + ASCII bytes) into a .NET
        /// string. When the length prefix does not fit the buffer, the whole buffer is
        /// decoded as ASCII.
        /// </summary>
        private static string ParseCIPString(byte[] data)
        {
            // Null and empty buffers both yield an empty string.
            if (data == null || data.Length == 0) return string.Empty;

            // Standard layout: 2-byte LE length prefix followed by the characters.
            if (data.Length >= 2)
            {
                // The prefix is read as UInt16, so cipLen is always 0..65535 and never negative.
                int cipLen = BitConverter.ToUInt16(data, 0);
                int avail = data.Length - 2;
                // Example: bytes 03 00 41 42 43 decode to "ABC"; a prefix larger than the
                // remaining bytes falls back to decoding the whole buffer.
                if (cipLen >= 0 && cipLen <= avail)
                {
                    return System.Text.Encoding.ASCII.GetString(data, 2, cipLen).TrimEnd('\0');
                }
            }

            // No usable length prefix: decode the whole buffer.
            return System.Text.Encoding.ASCII.GetString(data).TrimEnd('\0');
        }

        private byte[] ConvertValueToEIPBytes(object value, string dataType)
        {
            // strValue feeds the text-like types; numeric types convert from the original object
            // and throw on out-of-range values.
            string strValue = value?.ToString() ?? "";

            switch (dataType.ToUpper())
            {
                case "BOOLEAN":
                case "BOOL":
                    return new byte[] { (byte)(ConvertToBoolean(value) ? 1 : 0) };
                case "BYTE":
                case "USINT":
                    return new byte[] { Convert.ToByte(value) };
                case "SINT":
                    // Goes through Int16 so values like -1 survive, then reinterprets as a byte
                    // (-1 becomes 0xFF); values outside -128..127 wrap.
                    return new byte[] { unchecked((byte)(sbyte)Convert.ToInt16(value)) };
                case "INT16":
                case "INT":
                    return BitConverter.GetBytes(Convert.ToInt16(value));
                case "UINT":
                case "WORD":
                case "UINT16":
                    return BitConverter.GetBytes(Convert.ToUInt16(value));
                case "DINT":
                case "INT32":
                    return BitConverter.GetBytes(Convert.ToInt32(value));
                case "UDINT":
                case "DWORD":
                case "UINT32":
                    return BitConverter.GetBytes(Convert.ToUInt32(value));
                case "LINT":
                case "INT64":
                    return BitConverter.GetBytes(Convert.ToInt64(value));
                case "ULINT":
                case "LWORD":
                case "UINT64":
                    return BitConverter.GetBytes(Convert.ToUInt64(value));
                case "FLOAT32":
                case "REAL":
                case "FLOAT":
                    return BitConverter.GetBytes(Convert.ToSingle(value));
                case "FLOAT64":
                case "LREAL":
                case "DOUBLE":
                    return BitConverter.GetBytes(Convert.ToDouble(value));
                case "CHAR":
                    // Only the first character is sent, truncated to one byte; an empty string
                    // sends a zero byte.
                    return new byte[] { (byte)(strValue.Length > 0 ? strValue[0] : '\0') };
                case "WCHAR":
                    // UTF-16 little-endian, first character only, giving 2 bytes.
                    return System.Text.Encoding.Unicode.GetBytes(strValue.Length > 0 ? strValue.Substring(0, 1) : "\0");
                case "TIME":
                    return BitConverter.GetBytes(Convert.ToInt32(value)); // Milliseconds
                case "DATE":
                    // Convert to Unix timestamp bytes
                    return BitConverter.GetBytes(Convert.ToUInt32(value)); // Assuming Unix timestamp seconds
                case "TOD":
                case "TIME_OF_DAY":
                    // Convert milliseconds to bytes
                    return BitConverter.GetBytes(Convert.ToUInt32(value));
                case "ASCII":
                    return System.Text.Encoding.ASCII.GetBytes(strValue);
                case "STRING":
                    return BuildCIPStringBytes(strValue); // Length prefix + ASCII
                default:
                    // Unlike reads, an unknown data type fails here instead of writing a hex
                    // fallback.
                    throw new NotSupportedException($"Unsupported data type: {dataType}");
            }
        }

        /// <summary>
        /// Produces a CIP String byte buffer: 2-byte little-endian length prefix + ASCII bytes.
        /// </summary>
        private static byte[] BuildCIPStringBytes(string value)
        {
            byte[] strBytes = System.Text.Encoding.ASCII.GetBytes(value ?? "");
            // Example: "AB" becomes 02 00 41 42; text over 65535 bytes would wrap the prefix
            // through the ushort cast.
            var cipString = new byte[2 + strBytes.Length];
            BitConverter.GetBytes((ushort)strBytes.Length).CopyTo(cipString, 0);
            strBytes.CopyTo(cipString, 2);
            return cipString;
        }

        // ── Array parsing ────────────────────────────────────────────────────

        private List<object?> ParseArrayValue(byte[] data, OTTag tag)
        {
            var arrayValues = new List<object?>();

            try
            {
                // Determine element length (use element length or calculate from type)
                int elementLength;
                // An element length of 0 or 1 counts as unset and is derived from the element
                // type.
                if (tag.ArrayElementLength > 1)
                {
                    elementLength = tag.ArrayElementLength;
                }
                else
                {
                    elementLength = tag.ArrayElementType switch
                    {
                        OTDataType.BOOL => 1,
                        OTDataType.INT8 or OTDataType.UINT8 or OTDataType.CHAR => 1,
                        OTDataType.INT16 or OTDataType.UINT16 or OTDataType.WCHAR or OTDataType.DATE or OTDataType.WORD => 2,
                        OTDataType.INT32 or OTDataType.UINT32 or OTDataType.FLOAT or OTDataType.TIME or OTDataType.TOD or OTDataType.DWORD => 4,
                        OTDataType.INT64 or OTDataType.UINT64 or OTDataType.DOUBLE or OTDataType.LWORD => 8,
                        OTDataType.STRING => 256,
                        OTDataType.STRUCT => 256,
                        _ => 1
                    };
                }

                // Parse each element in the array
                int currentOffset = tag.ArrayStartOffset;
                // Header bytes at the start of each element are skipped; payloadSize is what
                // remains for the value.
                int payloadSize = elementLength - tag.ArrayElementHeaderSize;

                // Parsing stops at ArraySize elements or at the first element that would run past
                // the buffer, so short replies give shorter lists.
                for (int i = 0; i < tag.ArraySize && currentOffset < data.Length; i++)
                {
                    // Ensure we have enough data for this element
                    if (currentOffset + elementLength > data.Length)
                        break;

                    // Extract element data (skip header if present)
                    int dataOffset = currentOffset + tag.ArrayElementHeaderSize;
                    // Stays all zeros if the payload would overrun the buffer, so that element
                    // decodes as its zero value.
                    byte[] elementData = new byte[payloadSize];
                    if (dataOffset + payloadSize <= data.Length)
                    {
                        Array.Copy(data, dataOffset, elementData, 0, payloadSize);
                    }

                    // Parse element based on type
                    object? elementValue = tag.ArrayElementType switch
                    {
                        OTDataType.BOOL => elementData.Length >= 1 && elementData[0] != 0,
                        OTDataType.INT8 => (sbyte)elementData[0],
                        OTDataType.UINT8 => elementData[0],
                        OTDataType.INT16 => elementData.Length >= 2 ? BitConverter.ToInt16(elementData, 0) : 0,
                        OTDataType.UINT16 => elementData.Length >= 2 ? BitConverter.ToUInt16(elementData, 0) : 0,
                        OTDataType.INT32 => elementData.Length >= 4 ? BitConverter.ToInt32(elementData, 0) : 0,
                        OTDataType.UINT32 => elementData.Length >= 4 ? BitConverter.ToUInt32(elementData, 0) : 0,
                        OTDataType.INT64 => elementData.Length >= 8 ? BitConverter.ToInt64(elementData, 0) : 0,
                        OTDataType.UINT64 => elementData.Length >= 8 ? BitConverter.ToUInt64(elementData, 0) : 0,
                        OTDataType.FLOAT => elementData.Length >= 4 ? BitConverter.ToSingle(elementData, 0) : 0,
                        OTDataType.DOUBLE => elementData.Length >= 8 ? BitConverter.ToDouble(elementData, 0) : 0,
                        OTDataType.CHAR => ((char)elementData[0]).ToString(),
                        OTDataType.STRING => ParseCIPString(elementData),
                        OTDataType.STRUCT => ParseStructElement(elementData, tag),
                        OTDataType.WORD => elementData.Length >= 2 ? BitConverter.ToUInt16(elementData, 0) : 0,
                        OTDataType.DWORD => elementData.Length >= 4 ? BitConverter.ToUInt32(elementData, 0) : 0,
                        OTDataType.LWORD => elementData.Length >= 8 ? BitConverter.ToUInt64(elementData, 0) : 0,
                        OTDataType.TIME => elementData.Length >= 4 ? BitConverter.ToInt32(elementData, 0) : 0,
                        OTDataType.TOD => elementData.Length >= 4 ? TimeSpan.FromMilliseconds(BitConverter.ToUInt32(elementData, 0)).ToString(@"hh\:mm\:ss\.fff") : "00:00:00.000",
                        _ => (object?)0
                    };

                    // Elements already parsed before an exception are still returned by the catch
                    // below.
                    arrayValues.Add(elementValue);
                    currentOffset += elementLength; // Move to next element
                }
            }
            catch (Exception ex)
            {
                // Logging is not awaited so parsing stays synchronous.
                Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(EthernetIPClient), nameof(ParseArrayValue),
                    $"Error parsing array for tag {tag.Name}: {ex.Message}");
                // Return the elements parsed so far on error
            }

            return arrayValues;
        }

        /// <summary>
        /// Parse structure element using field definitions (format: "fieldName:offset:dataType:length,fieldName2:offset2:dataType2:length2")
        /// Returns a dictionary with field names as keys.
        /// </summary>
        private object ParseStructElement(byte[] data, OTTag tag)
        {
            // If no field definitions, return as hex string
            if (string.IsNullOrEmpty(tag.StructFieldDefinitions))
            {
                return BitConverter.ToString(data);
            }

            try
            {
                var structFields = new Dictionary<string, object?>();
                // Empty entries from stray commas are dropped before parsing.
                var fieldDefinitions = tag.StructFieldDefinitions.Split(',', StringSplitOptions.RemoveEmptyEntries);

                foreach (var fieldDef in fieldDefinitions)
                {
                    // Parse field definition: "fieldName:offset:dataType:length"
                    var parts = fieldDef.Trim().Split(':', StringSplitOptions.RemoveEmptyEntries);
                    // Definitions with fewer than four parts are skipped rather than failing the
                    // whole struct.
                    if (parts.Length < 4)
                        continue;

                    string fieldName = parts[0].Trim();
                    // A non-numeric offset or length throws, which drops to the catch and returns
                    // the hex dump of the whole struct.
                    int fieldOffset = int.Parse(parts[1]);
                    string fieldDataType = parts[2].ToUpper().Trim();
                    int fieldLength = int.Parse(parts[3]);

                    // Ensure we have enough data for this field
                    if (fieldOffset + fieldLength > data.Length)
                        continue;

                    // Extract field data
                    byte[] fieldData = new byte[fieldLength];
                    Array.Copy(data, fieldOffset, fieldData, 0, fieldLength);

                    // Parse field based on its type
                    object? fieldValue = fieldDataType switch
                    {
                        "BOOL" or "BOOLEAN" => fieldData[0] != 0,
                        "BYTE" or "USINT" or "UINT8" => fieldData[0],
                        "SINT" or "INT8" => (sbyte)fieldData[0],
                        "INT16" or "INT" => fieldLength >= 2 ? BitConverter.ToInt16(fieldData, 0) : 0,
                        "UINT" or "WORD" or "UINT16" => fieldLength >= 2 ? BitConverter.ToUInt16(fieldData, 0) : 0,
                        "DINT" or "INT32" => fieldLength >= 4 ? BitConverter.ToInt32(fieldData, 0) : 0,
                        "UDINT" or "DWORD" or "UINT32" => fieldLength >= 4 ? BitConverter.ToUInt32(fieldData, 0) : 0,
                        "LINT" or "INT64" => fieldLength >= 8 ? BitConverter.ToInt64(fieldData, 0) : 0,
                        "ULINT" or "LWORD" or "UINT64" => fieldLength >= 8 ? BitConverter.ToUInt64(fieldData, 0) : 0,
                        "REAL" or "FLOAT" => fieldLength >= 4 ? BitConverter.ToSingle(fieldData, 0) : 0,
                        "LREAL" or "DOUBLE" => fieldLength >= 8 ? BitConverter.ToDouble(fieldData, 0) : 0,
                        "CHAR" => ((char)fieldData[0]).ToString(),
                        "STRING" => ParseCIPString(fieldData),
                        "TIME" or "LTIME" => fieldLength >= 4 ? BitConverter.ToInt32(fieldData, 0) : 0,
                        "TOD" or "TIME_OF_DAY" => fieldLength >= 4 ? TimeSpan.FromMilliseconds(BitConverter.ToUInt32(fieldData, 0)).ToString(@"hh\:mm\:ss\.fff") : "00:00:00.000",
                        _ => BitConverter.ToString(fieldData)
                    };

                    // A later definition with the same field name overwrites the earlier value.
                    structFields[fieldName] = fieldValue;
                }

                return structFields;
            }
            catch (Exception ex)
            {
                Logger.LogEventAsync(Level.Error, Outcome.Fail, nameof(EthernetIPClient), nameof(ParseStructElement),
                    $"Error parsing struct for tag {tag.Name}: {ex.Message}");
                // Fallback to byte array representation
                return BitConverter.ToString(data);
            }
        }

        private bool ConvertToBoolean(object value)
        {
            if (value == null) return false;

            string? strValue = value.ToString();
            // "1" and "0" are accepted explicitly because Convert.ToBoolean only understands
            // "True"/"False" strings; other input may throw.
            if (strValue == "1") return true;
            if (strValue == "0") return false;

            return Convert.ToBoolean(value);
        }

#region Helpers

        /// <summary>
        /// Extract EthernetIP configuration from RouteProvider.
        /// </summary>
        public static EthernetIPConfig GetEIPConfig(RouteProvider route)
        {
            // Either config type name is accepted, case-insensitively, and the first match wins.
            var config = route.Configs.FirstOrDefault(c =>
                c.ConfigType.Equals("ETHERNETIP_CONFIG", StringComparison.OrdinalIgnoreCase) ||
                c.ConfigType.Equals("EIP_CONFIG", StringComparison.OrdinalIgnoreCase));

            if (config == null)
                throw new Exception($"ETHERNETIP_CONFIG not found in route {route.Name}");

            var eipConfig = new EthernetIPConfig();

            if (config.Settings.TryGetValue("IP", out var ip))
                eipConfig.IP = RouteHandler.ResolveConfigValue(ip);

            if (config.Settings.TryGetValue("PORT", out var port))
                eipConfig.Port = int.Parse(RouteHandler.ResolveConfigValue(port));

            if (config.Settings.TryGetValue("POLLING_MS", out var pollMs))
                eipConfig.PollingMs = int.Parse(RouteHandler.ResolveConfigValue(pollMs));

            if (config.Settings.TryGetValue("CONNECTION_TIMEOUT", out var connTimeout))
                eipConfig.ConnectionTimeout = int.Parse(RouteHandler.ResolveConfigValue(connTimeout));

            if (config.Settings.TryGetValue("READ_WRITE_TIMEOUT", out var rwTimeout))
                eipConfig.ReadWriteTimeout = int.Parse(RouteHandler.ResolveConfigValue(rwTimeout));

            if (config.Settings.TryGetValue("RETRY_ATTEMPTS", out var retries))
                eipConfig.RetryAttempts = int.Parse(RouteHandler.ResolveConfigValue(retries));

            if (config.Settings.TryGetValue("RETRY_TIME_SECONDS", out var retryDelay))
                eipConfig.RetryTimeSeconds = int.Parse(RouteHandler.ResolveConfigValue(retryDelay));

            // Settings not present keep whatever defaults EthernetIPConfig sets.
            return eipConfig;
        }

#endregion Helpers
    }
}
