/*
 * Connects to a TwinCAT PLC over ADS and exposes it as an OT adapter that reads and writes raw
 * bytes by symbol name or by index group and offset. ConnectAsync creates the AdsClient that every
 * other call uses. DisconnectAsync disposes it and sets it back to null. ReadAsync and WriteAsync
 * run the blocking client calls on the thread pool and stop waiting after 7.5 seconds.
 * GetSymbolsAsync probes the PLC's symbol upload info, reads the raw symbol table and turns it
 * into AdsSymbolInfo entries through ParseSymbolData.
 */
using TwinCAT.Ads;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Implements IOTAdapter for the ADS protocol; one instance holds at most one live AdsClient at
    /// a time.
    /// </summary>
    public class AdsAdapter : IOTAdapter
    {
        /// <summary>
        /// Symbol information from ADS PLC
        /// </summary>
        public class AdsSymbolInfo
        {
            /// <summary>
            /// Symbol path as read from the symbol table, e.g. a dotted PLC variable name.
            /// </summary>
            public string Name { get; set; } = "";
            /// <summary>
            /// PLC type name text as stored in the table, not a .NET type.
            /// </summary>
            public string DataType { get; set; } = "";
            /// <summary>
            /// Byte size of the symbol, cast from the uint in the table entry.
            /// </summary>
            public int Size { get; set; }
            /// <summary>
            /// Index group and offset of the symbol, usable as an INDEX address "group,offset".
            /// </summary>
            public uint IndexGroup { get; set; }
            public uint IndexOffset { get; set; }
            public bool IsArray { get; set; }
            /// <summary>
            /// Starts empty and ParseSymbolData never fills it, so entries from GetSymbolsAsync
            /// always keep an empty array.
            /// </summary>
            public int[] ArrayDimensions { get; set; } = Array.Empty<int>();
            public bool IsStruct { get; set; }
            /// <summary>
            /// Null when a symbol has no members; ExtractSubSymbols also returns null rather than
            /// an empty list.
            /// </summary>
            public List<AdsSymbolInfo>? SubSymbols { get; set; }
        }

        /// <summary>
        /// Null until ConnectAsync runs and again after DisconnectAsync; every read, write and
        /// symbol call checks it first.
        /// </summary>
        private TwinCAT.Ads.AdsClient? _adsClient;
        /// <summary>
        /// Supplies TargetNetId and TargetPort for Connect; TargetIp only appears in log text.
        /// </summary>
        private readonly AdsConfig _config;
        private readonly string _routeName;
        /// <summary>
        /// Guards creation, replacement and disposal of _adsClient, and is held for the whole
        /// symbol upload.
        /// </summary>
        private readonly object _connectionLock = new object();

        public string ProtocolName => "ADS";
        public bool IsConnected
        {
            get
            {
                lock (_connectionLock)
                {
                    // Reports false when no client exists instead of throwing, so callers can poll
                    // it before or after a connection.
                    return _adsClient?.IsConnected ?? false;
                }
            }
        }

        public AdsAdapter(AdsConfig config, string routeName = "")
        {
            // A null config fails here, so later members can use _config without checks.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _routeName = routeName;
        }

        /// <summary>
        /// Gets the log name including route name if available.
        /// </summary>
        private string GetLogName()
        {
            // With routeName "Line1" the log source becomes "AdsAdapter (Line1)"; an empty or null
            // name gives plain "AdsAdapter".
            return string.IsNullOrEmpty(_routeName) ? "AdsAdapter" : $"AdsAdapter ({_routeName})";
        }

        public async Task<bool> ConnectAsync()
        {
            try
            {
                // The address in the message comes from TargetIp and TargetPort, while the
                // connection itself uses TargetNetId.
                await LogEventAsync(Level.Information, Outcome.Success, GetLogName(), nameof(ConnectAsync), $"Attempting to connect to ADS target at {_config.TargetIp}:{_config.TargetPort}");

                lock (_connectionLock)
                {
                    // A new client is assigned on each call, so a second ConnectAsync replaces the
                    // field with a fresh instance.
                    _adsClient = new TwinCAT.Ads.AdsClient();
                    _adsClient.Connect(_config.TargetNetId, (int)_config.TargetPort);
                }
                
                // Quick connection check - don't wait long
                if (_adsClient.IsConnected)
                {
                    await LogEventAsync(Level.Information, Outcome.Success, GetLogName(), nameof(ConnectAsync), $"Successfully connected to ADS target at {_config.TargetIp}");
                    // Returns true only when the client reports itself connected right after
                    // Connect; no retry or wait follows.
                    return true;
                }

                await LogEventAsync(Level.Error, Outcome.Fail, GetLogName(), nameof(ConnectAsync), $"Failed to establish ADS connection to {_config.TargetIp}");
                return false;
            }
            catch (Exception ex)
            {
                await LogEventAsync(Level.Error, Outcome.Fail, GetLogName(), nameof(ConnectAsync), $"Exception during ADS connection to {_config.TargetIp}: {ex.Message}");
                // Exceptions are logged and turned into false, so callers only see the boolean
                // result.
                return false;
            }
        }

        public async Task DisconnectAsync()
        {
            // The whole teardown happens inside the lock, and C# does not allow await there, so
            // the warning log below is started without being awaited.
            lock (_connectionLock)
            {
                try
                {
                    if (_adsClient != null)
                    {
                        if (_adsClient.IsConnected)
                        {
                            _adsClient.Disconnect();
                        }
                        _adsClient.Dispose();
                        // Setting the field to null makes IsConnected return false and makes later
                        // reads and writes throw InvalidOperationException.
                        _adsClient = null;
                    }
                }
                catch (Exception ex)
                {
                    _ = LogEventAsync(Level.Warning, Outcome.Fail, GetLogName(), nameof(DisconnectAsync), $"Error disconnecting from ADS target: {ex.Message}");
                }
            }
            // Completes the async signature; all the work above is synchronous.
            await Task.CompletedTask;
        }

        public async Task<byte[]> ReadAsync(string address, int length, string addressType)
        {
            // The connection is checked before the background task starts, so an unconnected call
            // throws synchronously and skips the timeout.
            if (_adsClient == null || !_adsClient.IsConnected)
            {
                _ = LogEventAsync(Level.Error, Outcome.Fail, GetLogName(), nameof(ReadAsync), "Cannot read - ADS client is not connected");
                throw new InvalidOperationException("ADS client is not connected");
            }

            var readTask = Task.Run(() =>
            {
                try
                {
                    // The buffer is zero-filled, so a short read still returns length bytes, with
                    // the missing tail left as zeros.
                    byte[] data = new byte[length];

                    // addressType is compared after ToUpper, so "symbol" and "Symbol" also take
                    // this branch.
                    if (addressType.ToUpper() == "SYMBOL")
                    {
                        // Read by symbol name
                        var symbolHandle = _adsClient.CreateVariableHandle(address);
                        try
                        {
                            // A variable handle is created for each read and released in finally,
                            // so no handle stays open even when Read throws.
                            int bytesRead = _adsClient.Read(symbolHandle, data);
                            if (bytesRead != length)
                            {
                                // A byte-count mismatch is only logged with Outcome.Success; the
                                // data is still returned.
                                _ = LogEventAsync(Level.Warning, Outcome.Success, GetLogName(), nameof(ReadAsync), $"Expected {length} bytes but read {bytesRead} bytes from {address}");
                            }
                        }
                        finally
                        {
                            _adsClient.DeleteVariableHandle(symbolHandle);
                        }
                    }
                    else if (addressType.ToUpper() == "INDEX")
                    {
                        // Read by index group and offset
                        // Address format: "indexGroup,indexOffset" (e.g., "16416,0")
                        var parts = address.Split(',');
                        if (parts.Length != 2)
                        {
                            throw new ArgumentException($"INDEX address format must be 'indexGroup,indexOffset', got: {address}");
                        }
                        
                        // For "16416,0" this gives group 16416 and offset 0; a negative or
                        // non-numeric part makes uint.Parse throw, which the catch below logs and
                        // rethrows.
                        uint indexGroup = uint.Parse(parts[0].Trim());
                        uint indexOffset = uint.Parse(parts[1].Trim());
                        
                        int bytesRead = _adsClient.Read(indexGroup, indexOffset, data);
                        if (bytesRead != length)
                        {
                            _ = LogEventAsync(Level.Warning, Outcome.Success, GetLogName(), nameof(ReadAsync), $"Expected {length} bytes but read {bytesRead} bytes from indexGroup {indexGroup}, offset {indexOffset}");
                        }
                    }
                    else
                    {
                        // Any address type other than SYMBOL or INDEX is rejected here and reaches
                        // the caller after being logged.
                        throw new ArgumentException($"Unsupported address type: {addressType}. Use SYMBOL or INDEX.");
                    }

                    return data;
                }
                catch (Exception ex)
                {
                    _ = LogEventAsync(Level.Error, Outcome.Fail, GetLogName(), nameof(ReadAsync), $"Error reading from address {address}: {ex.Message}");
                    // Rethrowing keeps the original exception, so awaiting readTask below hands
                    // the same error to the caller.
                    throw;
                }
            });

            // Safety timeout at initiator level - 7.5 seconds
            int safetyTimeout = 7500;
            // WhenAny only ends the wait: after 7500 ms the caller gets TimeoutException, while
            // the Task.Run work goes on until the client call returns.
            if (await Task.WhenAny(readTask, Task.Delay(safetyTimeout)) != readTask)
            {
                _ = LogEventAsync(Level.Error, Outcome.Fail, GetLogName(), nameof(ReadAsync), $"ADS read operation timed out after {safetyTimeout}ms for address {address}");
                throw new TimeoutException($"ADS read operation timed out after {safetyTimeout}ms");
            }

            // Awaiting the finished task returns the buffer or rethrows the exception raised
            // inside it.
            return await readTask;
        }

        public async Task WriteAsync(string address, byte[] data, string addressType)
        {
            // Unlike ReadAsync, this check throws without logging first.
            if (_adsClient == null || !_adsClient.IsConnected)
            {
                throw new InvalidOperationException("ADS client is not connected");
            }

            // A tag write names its data type after the address type ("SYMBOL:FLOAT").
            var dataType = addressType.Split(':').ElementAtOrDefault(1);
            // "SYMBOL:FLOAT" gives dataType "FLOAT" and addressType "SYMBOL"; without a colon
            // dataType is null, and the rest is ignored.
            addressType = addressType.Split(':')[0];

            var writeTask = Task.Run(() =>
            {
                try
                {
                    // Only the address type is uppercased; the data type switch below matches
                    // exact uppercase text, so "float" falls through to the raw byte write.
                    if (addressType.ToUpper() == "SYMBOL")
                    {
                        // Write by symbol name
                        var symbolHandle = _adsClient.CreateVariableHandle(address);
                        try
                        {
                            // A number is written as a typed value, so the target keeps the symbol's type.
                            object? value = dataType switch
                            {
                                "BOOL" => data[0] != 0, "INT8" => (sbyte)data[0], "UINT8" => data[0],
                                "INT16" => BitConverter.ToInt16(data), "UINT16" => BitConverter.ToUInt16(data),
                                "INT32" => BitConverter.ToInt32(data), "UINT32" => BitConverter.ToUInt32(data),
                                "INT64" => BitConverter.ToInt64(data), "UINT64" => BitConverter.ToUInt64(data),
                                "FLOAT" => BitConverter.ToSingle(data), "DOUBLE" => BitConverter.ToDouble(data),
                                _ => null
                            };
                            // A null value means an unknown or missing data type, and the bytes
                            // are written unchanged. For "INT16" with bytes 0x2C 0x01,
                            // BitConverter on a little-endian host yields 300, which WriteAny
                            // sends as a typed short.
                            if (value != null)
                                _adsClient.WriteAny(symbolHandle, value);
                            else
                                _adsClient.Write(symbolHandle, data);
                        }
                        finally
                        {
                            // The handle is released even when the typed conversion throws because
                            // data is too short for the chosen type.
                            _adsClient.DeleteVariableHandle(symbolHandle);
                        }
                    }
                    else if (addressType.ToUpper() == "INDEX")
                    {
                        // Write by index group and offset
                        var parts = address.Split(',');
                        if (parts.Length != 2)
                        {
                            throw new ArgumentException($"INDEX address format must be 'indexGroup,indexOffset', got: {address}");
                        }
                        
                        uint indexGroup = uint.Parse(parts[0].Trim());
                        uint indexOffset = uint.Parse(parts[1].Trim());
                        
                        // An index write ignores any data type suffix and always sends the raw
                        // bytes.
                        _adsClient.Write(indexGroup, indexOffset, data);
                    }
                    else
                    {
                        throw new ArgumentException($"Unsupported address type: {addressType}. Use SYMBOL or INDEX.");
                    }
                }
                catch (Exception ex)
                {
                    _ = LogEventAsync(Level.Error, Outcome.Fail, GetLogName(), nameof(WriteAsync), $"Error writing to address {address}: {ex.Message}");
                    throw;
                }
            });

            // Safety timeout at initiator level - 7.5 seconds
            int safetyTimeout = 7500;
            // Same 7500 ms limit as ReadAsync; the write may still reach the PLC after the caller
            // has received TimeoutException.
            if (await Task.WhenAny(writeTask, Task.Delay(safetyTimeout)) != writeTask)
            {
                _ = LogEventAsync(Level.Error, Outcome.Fail, GetLogName(), nameof(WriteAsync), $"ADS write operation timed out after {safetyTimeout}ms for address {address}");
                throw new TimeoutException($"ADS write operation timed out after {safetyTimeout}ms");
            }

            // Awaiting the finished task brings any write exception to the caller.
            await writeTask;
        }

        /// <summary>
        /// Reads all symbols from TwinCAT symbol table
        /// Queries symbol count and size via 0xF00C or 0xF008, reads the symbol data from 0xF00B
        /// </summary>
        public async Task<List<AdsSymbolInfo>> GetSymbolsAsync()
        {
            // The upload runs on the thread pool with _connectionLock held throughout, so
            // DisconnectAsync and ConnectAsync wait until the whole probe and read end.
            return await Task.Run(() =>
            {
                lock (_connectionLock)
                {
                    if (_adsClient == null || !_adsClient.IsConnected)
                    {
                        throw new InvalidOperationException("ADS client is not connected");
                    }

                    try
                    {
                        var symbols = new List<AdsSymbolInfo>();

                        _ = LogEventAsync(Level.Information, Outcome.Success, GetLogName(), nameof(GetSymbolsAsync), "Attempting to read symbol table from PLC...");

                        // Upload info: SymbolCount (uint32), SymbolSize (uint32) in the first 8 bytes
                        
                        bool success = false;
                        
                        // Probes 0xF00C first, then 0xF008. For each group it tries the buffer
                        // sizes 24, 12, 16, 32 and 8 in that order, and stops at the first valid
                        // result.
                        try
                        {
                            // Try index groups for symbol upload info
                            var symbolIndexGroups = new uint[] { 0x0000F00C, 0x0000F008 };
                            
                            foreach (var indexGroup in symbolIndexGroups)
                            {
                                _ = LogEventAsync(Level.Information, Outcome.Success, GetLogName(), nameof(GetSymbolsAsync), $"Trying index group 0x{indexGroup:X} for symbol upload info...");
                                
                                // Try different read sizes
                                var readSizes = new int[] { 24, 12, 16, 32, 8 };
                                
                                foreach (var readSize in readSizes)
                                {
                                    try
                                    {
                                        byte[] data = new byte[readSize];
                                        // Every probe reads from offset 0; a failing read only
                                        // logs and moves on to the next size.
                                        int bytesRead = _adsClient.Read(indexGroup, 0, data);
                                        
                                        _ = LogEventAsync(Level.Information, Outcome.Success, GetLogName(), nameof(GetSymbolsAsync), $"Read returned {bytesRead} bytes (buffer size: {readSize})");
                                        
                                        // Try to parse as symbol count and size (first 8 bytes)
                                        if (bytesRead >= 8)
                                        {
                                            // The first uint is taken as the symbol count and the
                                            // second as the table size in bytes, both in host byte
                                            // order.
                                            uint symbolCount = BitConverter.ToUInt32(data, 0);
                                            uint symbolSize = BitConverter.ToUInt32(data, 4);
                                            
                                            _ = LogEventAsync(Level.Information, Outcome.Success, GetLogName(), nameof(GetSymbolsAsync), $"Parsed: {symbolCount} symbols, {symbolSize} bytes (from index 0x{indexGroup:X}, size {readSize})");
                                            
                                            // Accepts only 1 to 9999 symbols and 1 to 49,999,999
                                            // bytes, so a 24-byte reply with count 120 and size
                                            // 9600 passes, while garbage values are skipped and
                                            // the next size is tried.
                                            if (symbolCount > 0 && symbolCount < 10000 && symbolSize > 0 && symbolSize < 50000000)
                                            {
                                                _ = LogEventAsync(Level.Information, Outcome.Success, GetLogName(), nameof(GetSymbolsAsync), $"Valid symbol info found! Reading {symbolSize} bytes of symbol data...");
                                                
                                                // Read symbols from index group 0xF00B
                                                byte[] symbolData = new byte[symbolSize];
                                                // The table size from the probe sets the buffer
                                                // length, and the whole table is read in one call
                                                // from 0xF00B.
                                                bytesRead = _adsClient.Read(0x0000F00B, 0, symbolData);
                                                
                                                _ = LogEventAsync(Level.Information, Outcome.Success, GetLogName(), nameof(GetSymbolsAsync), $"Symbol data read: {bytesRead} bytes");
                                                
                                                if (bytesRead > 0)
                                                {
                                                    symbols = ParseSymbolData(symbolData, symbolCount);
                                                    success = true;
                                                    // Leaves only the size loop; the success check after
                                                    // it leaves the index group loop too.
                                                    break;
                                                }
                                            }
                                            else if (symbolCount == 0 && symbolSize == 0)
                                            {
                                                // A zero count with a zero size is logged as a
                                                // warning but does not stop the probing, so the
                                                // remaining sizes and groups are still tried.
                                                _ = LogEventAsync(Level.Warning, Outcome.Success, GetLogName(), nameof(GetSymbolsAsync), "PLC reports 0 symbols. The PLC may not have symbols uploaded, or symbol access might be disabled.");
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        _ = LogEventAsync(Level.Information, Outcome.Fail, GetLogName(), nameof(GetSymbolsAsync), $"Read attempt failed (IndexGroup: 0x{indexGroup:X}, Size: {readSize}): {ex.Message}");
                                    }
                                }
                                
                                if (success) break;
                            }
                        }
                        catch (Exception ex)
                        {
                            _ = LogEventAsync(Level.Warning, Outcome.Fail, GetLogName(), nameof(GetSymbolsAsync), $"Symbol upload failed: {ex.Message}");
                        }

                        // When no probe succeeds this still logs success and returns an empty list
                        // rather than throwing.
                        _ = LogEventAsync(Level.Information, Outcome.Success, GetLogName(), nameof(GetSymbolsAsync), $"Successfully loaded {symbols.Count} symbols from PLC");
                        return symbols;
                    }
                    catch (Exception ex)
                    {
                        _ = LogEventAsync(Level.Error, Outcome.Fail, GetLogName(), nameof(GetSymbolsAsync), $"Error loading symbols: {ex.Message}");
                        throw;
                    }
                }
            });
        }

        /// <summary>
        /// Parse symbol data read from the symbol upload
        /// Symbol entry format:
        /// - Entry Size (4 bytes)
        /// - Index Group (4 bytes)
        /// - Index Offset (4 bytes)
        /// - Size (4 bytes)
        /// - Type (4 bytes)
        /// - Flags (4 bytes)
        /// - Name, Type Name and Comment lengths (2 bytes each)
        /// - Name
        /// - Type Name
        /// - Comment
        /// </summary>
        private List<AdsSymbolInfo> ParseSymbolData(byte[] data, uint symbolCount)
        {
            // Whatever was parsed before an exception is kept and returned, so a damaged table
            // yields a partial list.
            var symbols = new List<AdsSymbolInfo>();
            int offset = 0;

            try
            {
                // Stops after symbolCount entries or at the end of the buffer, whichever comes
                // first.
                for (uint i = 0; i < symbolCount && offset < data.Length; i++)
                {
                    // An entry needs 24 fixed bytes; a shorter remainder ends parsing without an
                    // error.
                    if (offset + 24 > data.Length) break; // Not enough data

                    // Read symbol info structure (simplified - actual TwinCAT format may vary)
                    uint entrySize = BitConverter.ToUInt32(data, offset);
                    uint indexGroup = BitConverter.ToUInt32(data, offset + 4);
                    uint indexOffset = BitConverter.ToUInt32(data, offset + 8);
                    uint size = BitConverter.ToUInt32(data, offset + 12);
                    // The field at offset 20 is kept as dataType, and only its lowest bit is used,
                    // for IsArray.
                    uint dataType = BitConverter.ToUInt32(data, offset + 20);
                    
                    // String lengths
                    if (offset + 30 > data.Length) break;
                    
                    // The comment length at offset 28 is not read; strings start at offset 30 of
                    // the entry.
                    ushort nameLen = BitConverter.ToUInt16(data, offset + 24);
                    ushort typeLen = BitConverter.ToUInt16(data, offset + 26);
                    
                    int dataOffset = offset + 30;
                    string name = "";
                    string typeName = "";
                    
                    // Extract null-terminated strings
                    if (dataOffset + nameLen <= data.Length)
                    {
                        name = System.Text.Encoding.ASCII.GetString(data, dataOffset, nameLen).TrimEnd('\0');
                        // Skips the name plus one terminator byte. With nameLen 5 the name fills
                        // bytes 30 to 34, byte 35 is skipped, and the type name starts at 36.
                        dataOffset += nameLen + 1;
                    }
                    
                    if (dataOffset + typeLen <= data.Length)
                    {
                        // If a length runs past the buffer, the string stays empty but the entry
                        // is still added.
                        typeName = System.Text.Encoding.ASCII.GetString(data, dataOffset, typeLen).TrimEnd('\0');
                    }
                    
                    // Create symbol info
                    var symbol = new AdsSymbolInfo
                    {
                        Name = name,
                        DataType = typeName,
                        Size = (int)size,
                        IndexGroup = indexGroup,
                        IndexOffset = indexOffset,
                        IsArray = (dataType & 0x01) != 0, // Simplified flag
                        ArrayDimensions = Array.Empty<int>(),
                        IsStruct = typeName.Contains("STRUCT") || !IsPrimitiveType(typeName),
                        SubSymbols = null
                    };
                    
                    symbols.Add(symbol);
                    // Moves to the next entry by the declared entry size, not by the bytes read
                    // above, so any comment and padding are skipped.
                    offset += (int)entrySize;
                }
            }
            catch (Exception ex)
            {
                _ = LogEventAsync(Level.Warning, Outcome.Fail, GetLogName(), nameof(ParseSymbolData), $"Error parsing symbol data: {ex.Message}");
            }

            return symbols;
        }

        private bool IsPrimitiveType(string typeName)
        {
            // Case is ignored and only prefixes are checked, so "STRING(80)" and "INT" count as
            // primitive, while "ARRAY [0..9] OF INT" does not and ends up with IsStruct true.
            var upper = typeName.ToUpper();
            return upper.StartsWith("BOOL") || upper.StartsWith("BYTE") || upper.StartsWith("WORD") ||
                   upper.StartsWith("DWORD") || upper.StartsWith("LWORD") ||
                   upper.StartsWith("INT") || upper.StartsWith("UINT") || upper.StartsWith("SINT") || upper.StartsWith("USINT") ||
                   upper.StartsWith("DINT") || upper.StartsWith("UDINT") || upper.StartsWith("LINT") || upper.StartsWith("ULINT") ||
                   upper.StartsWith("REAL") || upper.StartsWith("LREAL") || upper.StartsWith("STRING");
        }

        /// <summary>
        /// Reads IsArray and ArrayInfo at run time through dynamic binding; an object without them
        /// throws, and the catch returns an empty array.
        /// </summary>
        private int[] ExtractArrayDimensions(dynamic symbol)
        {
            try
            {
                dynamic dynSymbol = symbol;
                if (!dynSymbol.IsArray) return Array.Empty<int>();
                
                // Try to extract dimensions from various possible properties
                var dims = new List<int>();
                
                // Check for ArrayInfo property (if available on DataTypeInfo)
                var arrayInfo = dynSymbol.ArrayInfo;
                if (arrayInfo != null)
                {
                    foreach (var dim in arrayInfo.Dimensions)
                    {
                        // Each dimension adds its ElementCount, so a 3 by 4 array gives [3, 4].
                        dims.Add(dim.ElementCount);
                    }
                }
                
                return dims.ToArray();
            }
            catch
            {
                return Array.Empty<int>();
            }
        }

        private bool IsStructureType(dynamic symbol)
        {
            try
            {
                dynamic dynSymbol = symbol;
                // Takes DataTypeName first, then TypeName, then an empty string, which counts as a
                // structure because it matches no primitive prefix.
                string dataType = (string)dynSymbol.DataTypeName ?? (string)dynSymbol.TypeName ?? "";
                
                // Check if it has sub-symbols (indicates it's a structure)
                int subSymbolCount = 0;
                try
                {
                    // An object without SubSymbolCount throws here, and the count stays 0 instead
                    // of failing the whole check.
                    subSymbolCount = (int)dynSymbol.SubSymbolCount;
                }
                catch { }
                
                // Any member count decides it: the symbol is a structure whatever its type name.
                if (subSymbolCount > 0) return true;
                
                // Known primitive types
                return !(dataType.StartsWith("BOOL") || dataType.StartsWith("INT") || 
                        dataType.StartsWith("REAL") || dataType.StartsWith("LREAL") || 
                        dataType.StartsWith("STRING"));
            }
            catch
            {
                return false;
            }
        }

        private List<AdsSymbolInfo>? ExtractSubSymbols(dynamic symbol)
        {
            try
            {
                int subCount = 0;
                try
                {
                    subCount = (int)symbol.SubSymbolCount;
                }
                catch { }
                
                // No members, or no readable count, gives null, in line with SubSymbols being null
                // for leaf symbols.
                if (subCount == 0) return null;

                var subSymbols = new List<AdsSymbolInfo>();
                
                // The casts below need each member to expose the listed properties; one missing
                // property sends the whole call to the catch.
                foreach (dynamic subSymbol in symbol.SubSymbols)
                {
                    var subInfo = new AdsSymbolInfo
                    {
                        Name = (string)subSymbol.Name,
                        DataType = (string)(subSymbol.DataTypeName ?? subSymbol.TypeName),
                        Size = (int)subSymbol.Size,
                        IndexGroup = (uint)subSymbol.IndexGroup,
                        IndexOffset = (uint)subSymbol.IndexOffset,
                        IsArray = (bool)subSymbol.IsArray,
                        IsStruct = IsStructureType(subSymbol),
                        SubSymbols = ExtractSubSymbols(subSymbol) // Recursive for nested structures
                    };
                    
                    subSymbols.Add(subInfo);
                }
                
                // An empty member list becomes null, so callers need to check only for null.
                return subSymbols.Count > 0 ? subSymbols : null;
            }
            catch (Exception ex)
            {
                _ = LogEventAsync(Level.Warning, Outcome.Fail, GetLogName(), nameof(ExtractSubSymbols), $"Error extracting sub-symbols: {ex.Message}");
                // A failure at any depth discards the members already collected at that level and
                // returns null.
                return null;
            }
        }
    }
}
