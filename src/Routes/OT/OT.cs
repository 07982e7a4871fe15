using System;
using ModelContextProtocol.Client;
using System.Text.Json;
using System.Net.Sockets;
using Coravel.Invocable;
using S7.Net;
using TalroTix.Station;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Represents a tag in an OT protocol
    /// </summary>
    public class OTTag
    {
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        
        // Addressing
        public string Address { get; set; } = string.Empty;  // Address string - format depends on protocol
        public string AddressType { get; set; } = string.Empty;  // Type of address (coil, holding register, etc.)
        /// <summary>
        /// -1 means no bit is selected.
        /// </summary>
        public int BitAddress { get; set; } = -1;  // For bit-level operations (-1 if not used)
        
        // Data
        public OTDataType DataType { get; set; } = OTDataType.INT16;
        /// <summary>
        /// For bit tags this counts bits. The adapter turns it into bytes based on the type parsed
        /// from the address.
        /// </summary>
        public int Length { get; set; } = 1;  // For array types or bit length
        
        // Array-specific configuration (for mixed-type arrays)
        public bool IsArray { get; set; } = false;  // Explicit flag to indicate this is an array
        public OTDataType ArrayElementType { get; set; } = OTDataType.INT16;  // Type of each array element
        public int ArrayElementLength { get; set; } = 1;  // Length of each element (for STRING/struct types)
        /// <summary>
        /// 0 means the element count comes from Length.
        /// </summary>
        public int ArraySize { get; set; } = 0;  // Number of elements in the array (0 = use Length field)
        public int ArrayStartOffset { get; set; } = 0;  // Offset at which array elements start (for skipping headers)
        
        // Raw byte extraction from array elements
        public int ArrayElementHeaderSize { get; set; } = 0;  // Bytes to skip at start of each element (0 = read from element start)
        
        // Scaling and conversion
        public double Scaling { get; set; } = 1.0;  // Multiply value by this factor
        public double Offset { get; set; } = 0.0;  // Add this offset after scaling
        public int DecimalPlaces { get; set; } = 2;  // For floating point values
        public string Unit { get; set; } = string.Empty;  // Engineering unit
        
        // Change detection
        public double Deadband { get; set; } = 0.0;  // For analog values
        public double? MinValue { get; set; } = null;  // Validation min
        public double? MaxValue { get; set; } = null;  // Validation max
        
        // Publishing
        public bool PublishOnChange { get; set; } = false;
        public OTPublishMode PublishMode { get; set; } = OTPublishMode.VALUE_ONLY;
        public bool Writable { get; set; } = false;  // Can this tag be written?
        public bool IncludeQuality { get; set; } = true;

        // Internal state
        public DateTime LastPublished { get; set; } = DateTime.MinValue;
        public object? LastValue { get; set; } = null;
        public OTQuality Quality { get; set; } = OTQuality.UNCERTAIN;
        
        // Routing/destination
        public string SourceTopic { get; set; } = string.Empty;
        public string DestinationTopic { get; set; } = string.Empty;

        // Byte/Word Order Configuration
        /// <summary>
        /// Byte order within 16-bit words (big-endian is standard for Modbus)
        /// </summary>
        public ByteOrder ByteOrder { get; set; } = ByteOrder.BigEndian;
        
        /// <summary>
        /// Word order for multi-word values (high word first is standard for Modbus)
        /// </summary>
        public WordOrder WordOrder { get; set; } = WordOrder.BigEndian;
        
        // ODVA Join Attribute Support
        /// <summary>
        /// Enable ODVA CIP Join Attributes for explicit addressing
        /// </summary>
        public bool EnableJoinAttribute { get; set; } = false;
        
        /// <summary>
        /// ODVA CIP Class ID for explicit addressing (FFFFFFFF = full wildcard)
        /// </summary>
        public int JoinClassId { get; set; } = 0;
        
        /// <summary>
        /// ODVA CIP Instance ID for explicit addressing (FFFFFFFF = full wildcard)
        /// </summary>
        public int JoinInstanceId { get; set; } = 0;
        
        /// <summary>
        /// ODVA CIP Attribute ID for explicit addressing (FFFFFFFF = full wildcard)
        /// </summary>
        public int JoinAttributeId { get; set; } = 0;
        
        /// <summary>
        /// Starting index within the attribute value for partial reads
        /// </summary>
        public int JoinIndex { get; set; } = 0;
        
        /// <summary>
        /// Number of bytes to read from the attribute value
        /// </summary>
        public int JoinLength { get; set; } = 0;
        
        // EIP CIP Change Of State Lifetime (CIP COS Lifetime)
        /// <summary>
        /// Enable CIP Change of State subscription for this tag/attribute
        /// </summary>
        public bool EnableCov { get; set; } = false;
        
        /// <summary>
        /// Lifetime of the CIP COS subscription in seconds
        /// </summary>
        public uint? CovLifetime { get; set; } = null;
        
        /// <summary>
        /// Whether the COS connection is confirmed
        /// </summary>
        public bool? CovConfirmed { get; set; } = null;

        /// <summary>
        /// Struct field definitions for ARRAY_STRUCT type (e.g., ['INT16', 'REAL', 'STRING'])
        /// Used to properly decode array elements with different data types per element index
        /// </summary>
        public string StructFieldDefinitions { get; set; } = "";

        /// <summary>
        /// Persistence override of this tag; it beats the mapping override, and null inherits it
        /// </summary>
        public bool? PersistOverride { get; set; } = null;

        // BACnet alarms
        /// <summary>
        /// Whether alarms of this tag's BACnet object are routed to the tag
        /// </summary>
        public bool EnableAlarm { get; set; } = false;

        /// <summary>
        /// Topic for this tag's alarms (empty = the route's alarm topic)
        /// </summary>
        public string AlarmTopic { get; set; } = string.Empty;
    }

    /// <summary>
    /// Represents a batch of tags read from Siemens S7 PLC in a single operation
    /// </summary>
    public class TagBatch
    {
        /// <summary>
        /// Starting byte address for this batch (e.g., "0.0" for DB1.DBX0.0)
        /// Uses Siemens S7 convention: byte.bit for bit addresses, byte for other types
        /// </summary>
        public string StartAddress { get; set; } = string.Empty;
        
        /// <summary>
        /// Prefix describing the address type (e.g., "DB", "I", "Q", "M") - NOT the actual byte offset
        /// </summary>
        public string AddressType { get; set; } = string.Empty;
        
        /// <summary>
        /// Starting byte address as integer (e.g., 0 for DB1.DBX0.0, 10 for MW10)
        /// This is the actual starting byte offset to use in PLC read operations
        /// For bit addresses, this is the byte number (bits are handled during parsing, not here)
        /// </summary>
        public int StartAddressNumeric { get; set; }
        
        /// <summary>
        /// Total number of contiguous bytes in this batch
        /// </summary>
        public int Length { get; set; }
        
        /// <summary>
        /// List of tags included in this batch
        /// </summary>
        public List<OTTag> Tags { get; set; } = new List<OTTag>();
    }

    /// <summary>
    /// Adapter for Siemens S7 PLCs using S7.Net library
    /// </summary>
    public class SiemensS7Adapter : IOTAdapter
    {
        /// <summary>
        /// Volatile so reads and writes on other threads see the latest instance set by connect or
        /// disconnect without taking _connectionLock.
        /// </summary>
        private volatile S7.Net.Plc? _plc;
        private readonly SiemensS7Config _config;
        private readonly object _connectionLock = new object();
        private readonly string _routeName;
        /// <summary>
        /// Holds parsed results per address and addressType. It is never cleared, not even on
        /// disconnect, which is fine because parsing depends only on the strings.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, (S7.Net.DataType varType, int db, int startByteAddress, VarType varDataType)> _addressCache = new();

        public string ProtocolName => "Siemens S7";
        /// <summary>
        /// Reads the live socket state of the current instance. It is false both before any connect
        /// and after a failed Open.
        /// </summary>
        public bool IsConnected => _plc?.IsConnected ?? false;

        public SiemensS7Adapter(SiemensS7Config config, string routeName = "")
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _routeName = routeName;
        }
        
        /// <summary>
        /// Gets the log name, including route name if available
        /// </summary>
        private string GetLogName()
        {
            // Route name is added only when non-empty so log sources from several adapters can be
            // told apart.
            return string.IsNullOrEmpty(_routeName) 
                ? "SiemensS7Adapter" 
                : $"SiemensS7Adapter ({_routeName})";
        }

        /// <summary>
        /// Connects to the PLC
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            try
            {
                // Create a task for the blocking Open operation with its own timeout handling
                var connectTask = Task.Run(() =>
                {
                    // The lock serialises connect and disconnect so _plc is not replaced while
                    // another call is closing it. Reads and writes never take it and work on their
                    // own copy of the reference.
                    lock (_connectionLock)
                    {
                        try
                        {
                            _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync",
                                $"Attempting to connect to Siemens S7 PLC at {_config.IP} (CPU: {_config.CpuType}, Rack: {_config.Rack}, Slot: {_config.Slot})");

                            // Any previous instance is closed first so its socket is released.
                            try { _plc?.Close(); }
                            catch (Exception closeEx)
                            {
                                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ConnectAsync",
                                    $"Error closing previous PLC connection: {closeEx.Message}");
                            }

                            // A new Plc is made on every attempt and stored before Open, so even a
                            // failed Open leaves _plc pointing at an unopened instance;
                            // IsConnected then reports false.
                            _plc = new S7.Net.Plc(_config.CpuType, _config.IP, _config.Port, _config.Rack, _config.Slot);

                            _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync",
                                "PLC object created, opening connection...");

                            _plc.Open();

                            var isConnected = _plc.IsConnected;
                            if (isConnected)
                            {
                                _ = Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync",
                                    $"Successfully connected to Siemens S7 PLC at {_config.IP}");
                            }
                            else
                            {
                                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ConnectAsync",
                                    $"Connection to {_config.IP} opened but IsConnected returned false");
                            }

                            return isConnected;
                        }
                        catch (Exception ex)
                        {
                            _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ConnectAsync",
                                $"Failed to connect to Siemens S7 PLC at {_config.IP}: {ex.Message}");
                            return false;
                        }
                    }
                });

                // Wait for the connection task with config-based timeout
                var timeoutMs = _config.ReadTimeout > 0 ? _config.ReadTimeout : 5000;
                // When the delay wins, the Open task keeps running and still holds
                // _connectionLock, so a DisconnectAsync or another ConnectAsync queues behind it
                // until Open returns. Its late result may still set _plc.
                if (await Task.WhenAny(connectTask, Task.Delay(timeoutMs)) == connectTask)
                {
                    return await connectTask;
                }
                else
                {
                    _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ConnectAsync",
                        $"Connection attempt to {_config.IP} timed out after {timeoutMs}ms");
                    return false;
                }
            }
            catch (Exception ex)
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ConnectAsync",
                    $"Exception during connection to {_config.IP}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Disconnects from the PLC
        /// </summary>
        public async Task DisconnectAsync()
        {
            await Task.Run(() =>
            {
                lock (_connectionLock)
                {
                    try
                    {
                        // Close is only called on a connected instance, but _plc is cleared either
                        // way so the next ConnectAsync starts fresh. If Close throws, the
                        // assignment is skipped and the old instance stays.
                        if (_plc != null && _plc.IsConnected)
                        {
                            _plc.Close();
                        }
                        _plc = null;
                    }
                    catch (Exception ex)
                    {
                        _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "DisconnectAsync",
                            $"Error disconnecting from PLC: {ex.Message}");
                    }
                }
            });
        }

        /// <summary>
        /// Reads data from the PLC at the specified address
        /// </summary>
        /// <param name="address">Address string (e.g., "DB1.DBX0.0", "M0.0", "IW0", "QW0")</param>
        /// <param name="length">Number of bytes to read</param>
        /// <param name="addressType">Type of address (not used for S7, included for interface consistency)</param>
        public async Task<byte[]> ReadAsync(string address, int length, string addressType)
        {
            // Copy reference to avoid race condition
            var plc = _plc;
            if (plc == null || !plc.IsConnected)
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadAsync",
                    $"Cannot read - PLC is not connected (PLC null: {plc == null}, IsConnected: {plc?.IsConnected ?? false})");
                throw new InvalidOperationException("Siemens S7 PLC is not connected");
            }

            // Parse Siemens S7 address format and convert to native S7.Net types
            var (varType, db, startByteAddress, varDataType) = GetOrParseCachedAddress(address, addressType);
            
            // Calculate length based on data type
            int bytesToRead = CalculateBytesToRead(length, varDataType);

            // Add additional safety timeout around S7.Net operation (S7.Net may not always respect ReadTimeout)
            // Make safety timeout significantly larger than the configured timeout to let S7.Net timeout naturally first
            var safetyTimeout = Math.Max(_config.ReadTimeout + 1000, _config.ReadTimeout * 3 / 2);
            try
            {
                // WaitAsync only stops the wait; the ReadBytes call keeps running on the pool
                // thread after a timeout and its result is dropped.
                return await Task.Run(() =>
                {
                    // Use ReadBytes because the extension methods ReadByte()/ReadWord()/ReadInt32 explicitly force lengths to 1, 2, or 4
                    byte[] result = plc.ReadBytes(varType, db, startByteAddress, bytesToRead);
                    return result;
                }).WaitAsync(TimeSpan.FromMilliseconds(safetyTimeout)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadAsync",
                    $"S7 read operation timed out after {safetyTimeout}ms for address {address}");
                throw new TimeoutException($"S7 read operation timed out after {safetyTimeout}ms");
            }
            catch (Exception ex) when (!(ex is TimeoutException))
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadAsync",
                    $"Error reading from address {address}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Reads raw bytes from the PLC without attempting length conversion
        /// Used for batch reading where the exact byte count needed is already known
        /// </summary>
        /// <param name="address">Address string (e.g., "DB1.DBX0.0", "M0.0", "IW0", "QW0")</param>
        /// <param name="byteCount">Exact number of bytes to read</param>
        /// <param name="addressType">Type of address (not used for S7, included for interface consistency)</param>
        public async Task<byte[]> ReadRawBytesAsync(string address, int byteCount, string addressType)
        {
            // Copy reference to avoid race condition
            var plc = _plc;
            if (plc == null || !plc.IsConnected)
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadRawBytesAsync",
                    $"Cannot read - PLC is not connected (PLC null: {plc == null}, IsConnected: {plc?.IsConnected ?? false})");
                throw new InvalidOperationException("Siemens S7 PLC is not connected");
            }

            // Parse Siemens S7 address format and convert to native S7.Net types
            var (varType, db, startByteAddress, _) = GetOrParseCachedAddress(address, addressType);

            // Read raw bytes directly without conversion - we need the exact number of bytes
            // Add additional safety timeout around S7.Net operation (S7.Net may not always respect ReadTimeout)
            // Make safety timeout significantly larger than the configured timeout to let S7.Net timeout naturally first
            var safetyTimeout = Math.Max(_config.ReadTimeout + 1000, _config.ReadTimeout * 3 / 2);
            // byteCount is passed through as given. The parsed type is ignored, so "DB1.DBD0" with
            // byteCount 3 reads exactly 3 bytes.
            try
            {
                return await Task.Run(() =>
                {
                    byte[] result = plc.ReadBytes(varType, db, startByteAddress, byteCount);
                    return result;
                }).WaitAsync(TimeSpan.FromMilliseconds(safetyTimeout)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadRawBytesAsync",
                    $"S7 read operation timed out after {safetyTimeout}ms for address {address}");
                throw new TimeoutException($"S7 read operation timed out after {safetyTimeout}ms");
            }
            catch (Exception ex) when (!(ex is TimeoutException))
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadRawBytesAsync",
                    $"Error reading from address {address}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Writes data to the PLC at the specified address
        /// </summary>
        public async Task WriteAsync(string address, byte[] data, string addressType)
        {
            // Copy reference to avoid race condition
            var plc = _plc;
            if (plc == null || !plc.IsConnected)
            {
                // Unlike the read paths, this failure is thrown without being logged.
                throw new InvalidOperationException("Siemens S7 PLC is not connected");
            }

            // Parse Siemens S7 address format and convert to native S7.Net types
            var (varType, db, startByteAddress, varDataType) = GetOrParseCachedAddress(address, addressType);

            // Add additional safety timeout around S7.Net operation (S7.Net may not always respect WriteTimeout)
            // Make safety timeout significantly larger than the configured timeout to let S7.Net timeout naturally first
            var safetyTimeout = Math.Max(_config.WriteTimeout + 1000, _config.WriteTimeout * 3 / 2);
            try
            {
                await Task.Run(() =>
                {
                    // Write data using S7's native WriteBytes method (needed for multi-byte tag sizes like arrays/strings)
                    plc.WriteBytes(varType, db, startByteAddress, data);
                }).WaitAsync(TimeSpan.FromMilliseconds(safetyTimeout)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "WriteAsync",
                    $"S7 write operation timed out after {safetyTimeout}ms for address {address}");
                throw new TimeoutException($"S7 write operation timed out after {safetyTimeout}ms");
            }
            catch (Exception ex) when (!(ex is TimeoutException))
            {
                _ = Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "WriteAsync",
                    $"Error writing to address {address}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Gets cached address parsing or parses and cache the result
        /// </summary>
        private (S7.Net.DataType varType, int db, int startByteAddress, VarType varDataType) GetOrParseCachedAddress(string address, string addressType)
        {
            // Key joins address and addressType with '|' because addressType can change the result
            // for addresses without a known prefix. Case and spacing are not normalised here, so
            // "db1.dbw0" and "DB1.DBW0" become two entries that parse the same.
            string cacheKey = $"{address}|{addressType}";
            // GetOrAdd may run ParseS7Address more than once for the same key under contention;
            // only one result is stored, which holds because parsing has no side effects. A parse
            // that throws stores nothing, so a bad address fails again on every call.
            return _addressCache.GetOrAdd(cacheKey, _ => ParseS7Address(address, addressType));
        }

        /// <summary>
        /// Parses S7 address format and converts to native S7.Net types
        /// </summary>
        private (S7.Net.DataType varType, int db, int startByteAddress, VarType varDataType) ParseS7Address(string address, string addressType)
        {
            address = address.Trim().ToUpper();
            addressType = addressType.ToUpper();

            S7.Net.DataType varType = S7.Net.DataType.DataBlock;
            int db = 0;
            int startByteAddress = 0;
            VarType varDataType = VarType.Word;

            // Parse address based on prefix
            if (address.StartsWith("DB"))
            {
                // DB format: DB1.DBX0.0, DB1.DBB0, DB1.DBW0, DB1.DBD0
                varType = S7.Net.DataType.DataBlock;
                
                // Only the first two segments are used; the bit number after a second '.' (the 0
                // in DBX0.0) is dropped. Bit addresses resolve to their byte only. With a single
                // segment such as "DB1", db and the offset stay 0.
                var parts = address.Split('.');
                if (parts.Length >= 2)
                {
                    // Extract DB number from first part (e.g., "DB1" -> 1)
                    db = int.Parse(parts[0].Substring(2));
                    
                    // Parse the area descriptor (e.g., "DBX0", "DBB0", "DBW0", "DBD0")
                    var areaPart = parts[1];
                    if (areaPart.StartsWith("DBX"))
                    {
                        varDataType = VarType.Bit;
                        startByteAddress = int.Parse(areaPart.Substring(3));
                    }
                    else if (areaPart.StartsWith("DBB"))
                    {
                        varDataType = VarType.Byte;
                        startByteAddress = int.Parse(areaPart.Substring(3));
                    }
                    else if (areaPart.StartsWith("DBW"))
                    {
                        varDataType = VarType.Word;
                        startByteAddress = int.Parse(areaPart.Substring(3));
                    }
                    else if (areaPart.StartsWith("DBD"))
                    {
                        varDataType = VarType.DWord;
                        startByteAddress = int.Parse(areaPart.Substring(3));
                    }
                    else
                    {
                        // Try to parse as a plain number (fallback)
                        startByteAddress = int.Parse(new string(areaPart.Where(char.IsDigit).ToArray()));
                    }
                }
            }
            else if (address.StartsWith("M"))
            {
                // Memory area format: M0.0, MW0, MD0
                varType = S7.Net.DataType.Memory;
                varDataType = ParseMemoryType(address, out startByteAddress);
            }
            else if (address.StartsWith("I"))
            {
                // Input area format: I0.0, IW0, ID0
                varType = S7.Net.DataType.Input;
                varDataType = ParseMemoryType(address, out startByteAddress);
            }
            else if (address.StartsWith("Q"))
            {
                // Output area format: Q0.0, QW0, QD0
                varType = S7.Net.DataType.Output;
                varDataType = ParseMemoryType(address, out startByteAddress);
            }
            else if (address.StartsWith("T"))
            {
                // Timer format: T0, T1, etc.
                varType = S7.Net.DataType.Timer;
                // Timers and counters keep the default VarType.Word, so a read with length n
                // requests 2n bytes from the timer or counter number used as the start.
                startByteAddress = int.Parse(address.Substring(1));
            }
            else if (address.StartsWith("C"))
            {
                // Counter format: C0, C1, etc.
                varType = S7.Net.DataType.Counter;
                startByteAddress = int.Parse(address.Substring(1));
            }
            else if (addressType.Contains("DB") || addressType.Contains("DATABLOCK"))
            {
                // Fallback: use addressType parameter if address doesn't match standard prefixes
                varType = S7.Net.DataType.DataBlock;
                startByteAddress = int.Parse(new string(address.Where(char.IsDigit).ToArray()));
            }
            else
            {
                // Default to assuming DB format without explicit DB designation
                startByteAddress = int.Parse(new string(address.Where(char.IsDigit).ToArray()));
            }

            return (varType, db, startByteAddress, varDataType);
        }

        /// <summary>
        /// Parses memory type designation (W, D, or byte.bit format)
        /// </summary>
        private VarType ParseMemoryType(string address, out int startByteAddress)
        {
            var memPart = address.Substring(1);  // Remove the M/I/Q prefix
            
            if (memPart.Contains("."))
            {
                // Bit access: M0.0, I0.1, Q0.0
                var parts = memPart.Split('.');
                startByteAddress = int.Parse(parts[0]);
                return VarType.Bit;
            }
            else if (memPart.StartsWith("W"))
            {
                // Word access: MW0, IW0, QW0
                startByteAddress = int.Parse(memPart.Substring(1));
                return VarType.Word;
            }
            else if (memPart.StartsWith("D"))
            {
                // DWord access: MD0, ID0, QD0
                startByteAddress = int.Parse(memPart.Substring(1));
                return VarType.DWord;
            }
            else if (memPart.StartsWith("B"))
            {
                // Byte access: MB0, IB0, QB0
                startByteAddress = int.Parse(memPart.Substring(1));
                return VarType.Byte;
            }
            else
            {
                // Fallback - treat as byte offset
                startByteAddress = int.Parse(new string(memPart.Where(char.IsDigit).ToArray()));
                return VarType.Byte;
            }
        }

        /// <summary>
        /// Calculates number of bytes to read based on data type
        /// </summary>
        private int CalculateBytesToRead(int length, VarType varDataType)
        {
            // Example: 9 bits round up to 2 bytes. Zero gives 0 bytes, and a negative length is
            // passed through unchanged to ReadBytes.
            return varDataType switch
            {
                VarType.Bit => (length + 7) / 8,  // Round up to nearest byte
                VarType.Byte => length,
                VarType.Word => length * 2,       // Each word = 2 bytes
                VarType.DWord => length * 4,      // Each dword = 4 bytes
                VarType.Int => length * 2,        // Each int = 2 bytes
                VarType.DInt => length * 4,       // Each dint = 4 bytes
                VarType.Real => length * 4,       // Each real = 4 bytes
                _ => length * 2                   // Default to word size
            };
        }
    }
}
