using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Net.Sockets;
using System.Threading.Tasks;
using TalroTix.Station;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// EtherNet/IP client over one TCP session: explicit CIP Get/Set Attribute Single requests
    /// wrapped in Send RR Data. Connects lazily on first read or write, and a non-CIP failure marks
    /// the session for reconnection.
    /// </summary>
    public class EthernetIPAdapter : IOTAdapter
    {
        private readonly EthernetIPConfig _config;
        private TcpClient _tcpClient;
        private NetworkStream _stream;
        private bool _isConnected = false;
        /// <summary>
        /// Zero means no registered session; RegisterSession rejects a zero handle for this reason.
        /// </summary>
        private uint _sessionHandle = 0;
        private readonly string _routeName;

        /// <summary>
        /// Shared by read and write throttling: at most one error log per address per five minutes.
        /// </summary>
        private static readonly TimeSpan _errorLogInterval = TimeSpan.FromMinutes(5);

        // Coalesce Connect attempts: only one connect can be in-flight every other concurrent
        // caller awaits the same task instead of starting a parallel TCP handshake.
        
        private Task<bool> _connectTask = null;
        /// <summary>
        /// Guards _isConnected, _tcpClient, _stream and _connectTask; it is never held across an
        /// await.
        /// </summary>
        private readonly object _lock = new object();
        
        // CIP serializes Send RR Data over a single TCP session: one outstanding request at a time, or the
        // stream interleaves and the next read waits for bytes another request already claimed.
        private readonly SemaphoreSlim _streamLock = new SemaphoreSlim(1, 1);

        // Log storm suppression: 5 min throttle per address for failing rules.
        // log on first failure, recovery event on next success, throttle in between.
        private readonly ConcurrentDictionary<string, DateTime> _lastReadErrorLog =
            new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Kept apart from the read map so a failing write does not silence read errors for the
        /// same address, or the reverse.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTime> _lastWriteErrorLog =
            new ConcurrentDictionary<string, DateTime>();

        public EthernetIPAdapter(EthernetIPConfig config, string routeName = "")
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _routeName = routeName;
        }

        private string GetLogName()
        {
            return string.IsNullOrEmpty(_routeName) ? "EthernetIPAdapter" : $"EthernetIPAdapter ({_routeName})";
        }

        /// <summary>
        /// Returns true and stamps the time when the last log for this key is older than the
        /// interval. A missing key counts as MinValue, so the first failure always logs. Check and
        /// set are not atomic, so two racing callers can both log once.
        /// </summary>
        private static bool ShouldLogError(ConcurrentDictionary<string, DateTime> map, string key)
        {
            var now = DateTime.UtcNow;
            var lastLog = map.TryGetValue(key, out var stored) ? stored : DateTime.MinValue;
            if ((now - lastLog) <= _errorLogInterval)
                return false;
            // The stamp is only refreshed on a logged error, so suppression ends five minutes
            // after the last logged message, not the last failure.
            map[key] = now;
            return true;
        }

        public async Task<bool> ConnectAsync()
        {
            // Coalesce concurrent Connect attempts through a shared Task reference, created and
            // captured inside the lock so concurrent callers never start parallel sessions.
            Task<bool> taskToAwait;
            lock (_lock)
            {
                // Both the flag and the socket state must agree; a flag left true over a dropped
                // socket still triggers a new attempt.
                if (_isConnected && (_tcpClient?.Connected ?? false))
                    return true;
                if (_connectTask == null)
                    _connectTask = PerformConnectAsync();
                taskToAwait = _connectTask;
            }

            try
            {
                return await taskToAwait;
            }
            finally
            {
                lock (_lock)
                {
                    // Only the caller that still sees its own task clears the slot, so a newer
                    // attempt started after this one finished is never wiped out.
                    if (ReferenceEquals(_connectTask, taskToAwait))
                        _connectTask = null;
                }
            }
        }

        /// <summary>
        /// Never throws: every failure, including a timeout, is logged and reported as false.
        /// </summary>
        private async Task<bool> PerformConnectAsync()
        {
            try
            {
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync",
                    $"Attempting to connect to EtherNet/IP device at {_config.IP}:{_config.Port}");

                var newClient = new TcpClient
                {
                    SendTimeout = _config.ReadWriteTimeout,
                    ReceiveTimeout = _config.ReadWriteTimeout
                };

                var connectTask = newClient.ConnectAsync(_config.IP, _config.Port);
                // ConnectionTimeout is in milliseconds, as the timeout message shows. On timeout
                // the pending connect is abandoned and its client closed.
                if (await Task.WhenAny(connectTask, Task.Delay(_config.ConnectionTimeout)) == connectTask)
                {
                    await connectTask; // Ensure any exception is thrown

                    // The swap and the session registration hold the stream lock, so they never
                    // close or interleave with a request another caller has in flight.
                    await _streamLock.WaitAsync();
                    try
                    {
                        lock (_lock)
                        {
                            // The old client is closed only once the new one is connected, so a failed
                            // attempt leaves the previous objects in place.
                            _tcpClient?.Close();
                            _tcpClient = newClient;
                            _stream = _tcpClient.GetStream();
                        }

                        // Register session
                        await RegisterSessionAsync();
                    }
                    finally
                    {
                        _streamLock.Release();
                    }

                    lock (_lock)
                    {
                        // Set only after RegisterSession succeeds, so readers never see a
                        // connected state without a session handle.
                        _isConnected = true;
                    }

                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync",
                        $"Successfully connected to EtherNet/IP device at {_config.IP}:{_config.Port} (session: 0x{_sessionHandle:X8})");
                    return true;
                }
                else
                {
                    newClient?.Close();
                    throw new TimeoutException($"Connection timeout after {_config.ConnectionTimeout}ms");
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ConnectAsync",
                    $"Failed to connect to EtherNet/IP device at {_config.IP}:{_config.Port}. Error: {ex.Message}");
                lock (_lock)
                {
                    // The new client is not closed here if RegisterSession failed; _stream then
                    // still points at it while _isConnected stays false.
                    _isConnected = false;
                }
                return false;
            }
        }

        private async Task RegisterSessionAsync()
        {
            // Build RegisterSession encapsulation message
            // Command: 0x0065 (RegisterSession)
            // Length: 4 (protocol version + options)
            // Session Handle: 0
            // Status: 0
            // Sender Context: 8 bytes (can be zeros)
            // Options: 0

            var registerPacket = new System.Collections.Generic.List<byte>();
            // BitConverter follows machine byte order; the encapsulation header is little-endian,
            // so this layout assumes a little-endian host.
            registerPacket.AddRange(BitConverter.GetBytes((ushort)0x0065)); // Command
            // Four bytes follow the 24-byte header: protocol version (2) and option flags (2),
            // giving a 28-byte packet.
            registerPacket.AddRange(BitConverter.GetBytes((ushort)4));      // Length
            registerPacket.AddRange(BitConverter.GetBytes((uint)0));        // Session Handle
            registerPacket.AddRange(BitConverter.GetBytes((uint)0));        // Status
            registerPacket.AddRange(new byte[8]);                            // Sender Context
            registerPacket.AddRange(BitConverter.GetBytes((uint)0));        // Options
            registerPacket.AddRange(BitConverter.GetBytes((ushort)1));      // Protocol Version
            registerPacket.AddRange(BitConverter.GetBytes((ushort)0));      // Options Flags

            // Socket timeouts do not apply to async reads, so the reply wait is bounded by a token.
            using var cts = new CancellationTokenSource(_config.ReadWriteTimeout > 0 ? _config.ReadWriteTimeout : Timeout.Infinite);
            var registerBuffer = registerPacket.ToArray();
            await _stream.WriteAsync(registerBuffer, 0, registerBuffer.Length).ConfigureAwait(false);
            // Same flush as ReadAsync/WriteAsync: TCP_NODELAY=false, so the 28-byte register packet
            // can otherwise still be buffered locally when we sit on ReadAsync below.
            await _stream.FlushAsync().ConfigureAwait(false);

            // Read response header (24 bytes minimum)
            var responseHeader = new byte[24];
            int totalBytesRead = 0;
            while (totalBytesRead < responseHeader.Length)
            {
                int bytesRead = await _stream.ReadAsync(responseHeader, totalBytesRead, responseHeader.Length - totalBytesRead, cts.Token).ConfigureAwait(false);
                if (bytesRead == 0)
                    throw new InvalidOperationException("Connection closed during RegisterSession response");
                totalBytesRead += bytesRead;
            }

            // Check length field - if > 0, there's additional payload
            ushort length = BitConverter.ToUInt16(responseHeader, 2);
            // Any payload must be drained, or its bytes would be read as the start of the next
            // response header.
            if (length > 0)
            {
                // Read and discard the payload
                var payload = new byte[length];
                totalBytesRead = 0;
                while (totalBytesRead < payload.Length)
                {
                    int bytesRead = await _stream.ReadAsync(payload, totalBytesRead, payload.Length - totalBytesRead, cts.Token).ConfigureAwait(false);
                    if (bytesRead == 0)
                        throw new InvalidOperationException("Connection closed during RegisterSession payload");
                    totalBytesRead += bytesRead;
                }
            }

            // Parse response: Status at offset 8 (4 bytes), Session Handle at offset 4 (4 bytes)
            uint status = BitConverter.ToUInt32(responseHeader, 8);
            if (status != 0)
                throw new InvalidOperationException($"RegisterSession failed with status 0x{status:X8}");

            // Stored before the zero check, so a zero reply leaves _sessionHandle at zero, which
            // also means no session.
            _sessionHandle = BitConverter.ToUInt32(responseHeader, 4);

            if (_sessionHandle == 0)
                throw new InvalidOperationException("RegisterSession returned invalid session handle 0");

            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "RegisterSessionAsync",
                $"Session registered: 0x{_sessionHandle:X8}");
        }

        private async Task UnRegisterSessionAsync()
        {
            // Nothing to unregister without a handle or a stream; a failed connect or an earlier
            // disconnect returns here.
            if (_sessionHandle == 0 || _stream == null)
                return;

            try
            {
                var unregisterPacket = new System.Collections.Generic.List<byte>();
                unregisterPacket.AddRange(BitConverter.GetBytes((ushort)0x0066)); // Command
                unregisterPacket.AddRange(BitConverter.GetBytes((ushort)0));      // Length
                unregisterPacket.AddRange(BitConverter.GetBytes(_sessionHandle)); // Session Handle
                unregisterPacket.AddRange(BitConverter.GetBytes((uint)0));        // Status
                unregisterPacket.AddRange(new byte[8]);                           // Sender Context
                unregisterPacket.AddRange(BitConverter.GetBytes((uint)0));        // Options

                var unregisterBuffer = unregisterPacket.ToArray();
                await _stream.WriteAsync(unregisterBuffer, 0, unregisterBuffer.Length).ConfigureAwait(false);
                await _stream.FlushAsync().ConfigureAwait(false); // Ensure buffered bytes go out before the socket is freed.

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "UnRegisterSessionAsync",
                    $"Session unregistered: 0x{_sessionHandle:X8}");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "UnRegisterSessionAsync",
                    "Failed to unregister session: " + ex.Message);
            }
            finally
            {
                // Cleared even if the send failed, so later disconnects do not try again on a
                // broken stream.
                _sessionHandle = 0;
            }
        }

        /// <summary>
        /// Errors are logged, not thrown, so callers can always call this during shutdown.
        /// </summary>
        public async Task DisconnectAsync()
        {
            try
            {
                await UnRegisterSessionAsync();

                lock (_lock)
                {
                    _isConnected = false;
                    _sessionHandle = 0;
                    _stream?.Close();
                    _tcpClient?.Close();
                    _stream = null;
                    _tcpClient = null;
                }

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "DisconnectAsync",
                    "Disconnected from EtherNet/IP device");
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "DisconnectAsync",
                    "Error disconnecting: " + ex.Message);
            }
        }

        public async Task<byte[]> ReadAsync(string address, int length, string addressType)
        {
            // Read without the lock: a stale value either reconnects needlessly or fails on the
            // stream and falls into the reconnect path below.
            if (!_isConnected || _stream == null)
            {
                if (!await ConnectAsync())
                {
                    throw new InvalidOperationException("Not connected to EtherNet/IP device");
                }
            }

            // Serialize the CIP transaction: send request+response strictly without any other route
            // interleaving on the same shared TcpClient/NetworkStream.
            await _streamLock.WaitAsync();
            try
            {
                // Address format: ClassID.InstanceID.AttributeID.AttributeIndex
                // Example: "1.1.7.0" = Identity object, instance 1, attribute 7
                var parts = address.Split('.');
                if (parts.Length < 4)
                {
                    throw new ArgumentException($"Invalid EtherNet/IP address format: {address}. Expected format: ClassID.InstanceID.AttributeID.AttributeIndex");
                }

                int classID = int.Parse(parts[0]);
                int instanceID = int.Parse(parts[1]);
                int attributeID = int.Parse(parts[2]);
                int attributeIndex = int.Parse(parts[3]);
                if (parts.Length > 4)
                {
                    _ = int.Parse(parts[4]);
                }

                // Build CIP Get Attribute Single request
                var cipMessage = BuildReadRequest(classID, instanceID, attributeID, attributeIndex, length);

                var extracted = await ExchangeAsync(cipMessage);
                // If this address had been failing, announce the recovery once now that a good
                // response came back.
                if (_lastReadErrorLog.TryRemove(address, out _))
                {
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ReadAsync",
                        $"Address {address} recovered after previous CIP error.");
                }
                return extracted;
            }
            catch (CipStatusException cipEx)
            {
                // CIP status errors don't indicate connection issues - keep connection alive.
                // Per-address throttle: log once per 5 min per address, then suppress until recovery.
                if (ShouldLogError(_lastReadErrorLog, address))
                {
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadAsync",
                        $"Error reading from {address}: {cipEx.Message} (suppressing further messages for this address for {_errorLogInterval.TotalMinutes:F0} min)");
                }
                throw;
            }
            catch (Exception ex)
            {
                if (ShouldLogError(_lastReadErrorLog, address))
                {
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadAsync",
                        $"Error reading from {address}: {ex.Message} (suppressing further messages for this address for {_errorLogInterval.TotalMinutes:F0} min)");
                }
                // Actual connection errors (IO, Socket, Serialization) - mark as disconnected for reconnection
                lock (_lock)
                {
                    // Any other failure may leave unread bytes on the stream, so the next call
                    // reconnects instead of reading misaligned data.
                    _isConnected = false;
                }
                throw;
            }
            finally
            {
                // Released in finally so a throwing request never blocks later callers.
                _streamLock.Release();
            }
        }

        /// <summary>
        /// Sends one CIP request wrapped in Send RR Data and returns the reply data after the CIP
        /// reply header. Callers hold the stream lock.
        /// </summary>
        private async Task<byte[]> ExchangeAsync(byte[] cipMessage)
        {
            // Wrap in EtherNet/IP encapsulation
            var encapsulatedMessage = EncapsulateMessage(cipMessage);
            using var cts = new CancellationTokenSource(_config.ReadWriteTimeout > 0 ? _config.ReadWriteTimeout : Timeout.Infinite);

            // Send request
            await _stream.WriteAsync(encapsulatedMessage, 0, encapsulatedMessage.Length);
            await _stream.FlushAsync(); // (TCP_NODELAY=false)

            // Read response with proper loop to handle partial reads
            // First read the encapsulation header (24 bytes minimum for Send RR Data with CPF)
            var responseHeader = new byte[24];
            int totalBytesRead = 0;

            while (totalBytesRead < responseHeader.Length)
            {
                int bytesRead = await _stream.ReadAsync(responseHeader, totalBytesRead, responseHeader.Length - totalBytesRead, cts.Token);
                // Zero bytes means the peer closed the socket; without this check the loop
                // would spin forever.
                if (bytesRead == 0)
                {
                    throw new InvalidOperationException($"Incomplete response header received (got {totalBytesRead} bytes)");
                }
                totalBytesRead += bytesRead;
            }

            // Parse encapsulation status to check for errors
            uint encapsStatus = BitConverter.ToUInt32(responseHeader, 8);
            if (encapsStatus != 0)
            {
                throw new InvalidOperationException($"EtherNet/IP encapsulation error: status 0x{encapsStatus:X8}");
            }

            // Get the data length from header
            int dataLength = BitConverter.ToUInt16(responseHeader, 2);

            // Now read the complete CIP response data
            var responseData = new byte[dataLength];
            totalBytesRead = 0;

            while (totalBytesRead < responseData.Length)
            {
                int bytesRead = await _stream.ReadAsync(responseData, totalBytesRead, responseData.Length - totalBytesRead, cts.Token);
                if (bytesRead == 0)
                {
                    throw new InvalidOperationException($"Incomplete response data received (got {totalBytesRead} of {dataLength} bytes)");
                }
                totalBytesRead += bytesRead;
            }

            // Throws CipStatusException when the device reports a nonzero CIP status.
            return ExtractDataFromResponse(responseData);
        }

        /// <summary>
        /// Sends a CIP request built by another adapter on this session (connecting first if
        /// needed) and returns the reply data. A CIP status error keeps the session; any other
        /// failure marks it lost.
        /// </summary>
        internal async Task<byte[]> SendCipRequestAsync(byte[] cipMessage)
        {
            if (!_isConnected || _stream == null)
            {
                if (!await ConnectAsync())
                {
                    throw new InvalidOperationException("Not connected to EtherNet/IP device");
                }
            }

            await _streamLock.WaitAsync();
            try
            {
                return await ExchangeAsync(cipMessage);
            }
            catch (Exception ex) when (ex is not CipStatusException)
            {
                lock (_lock)
                {
                    _isConnected = false;
                }
                throw;
            }
            finally
            {
                _streamLock.Release();
            }
        }

        /// <summary>
        /// Unlike ReadAsync, extra address parts beyond four are ignored without parsing. A nonzero
        /// CIP status in the reply throws CipStatusException.
        /// </summary>
        public async Task WriteAsync(string address, byte[] data, string addressType)
        {
            if (!_isConnected || _stream == null)
            {
                if (!await ConnectAsync())
                {
                    throw new InvalidOperationException("Not connected to EtherNet/IP device");
                }
            }

            await _streamLock.WaitAsync();
            try
            {
                var parts = address.Split('.');
                if (parts.Length < 4)
                {
                    throw new ArgumentException($"Invalid EtherNet/IP address format: {address}");
                }

                int classID = int.Parse(parts[0]);
                int instanceID = int.Parse(parts[1]);
                int attributeID = int.Parse(parts[2]);
                int attributeIndex = int.Parse(parts[3]);

                // Build CIP Set Attribute Single request
                var cipMessage = BuildWriteRequest(classID, instanceID, attributeID, attributeIndex, data);

                // Wrap in EtherNet/IP encapsulation
                var encapsulatedMessage = EncapsulateMessage(cipMessage);
                using var cts = new CancellationTokenSource(_config.ReadWriteTimeout > 0 ? _config.ReadWriteTimeout : Timeout.Infinite);

                // Send request
                await _stream.WriteAsync(encapsulatedMessage, 0, encapsulatedMessage.Length);
                await _stream.FlushAsync(); // (TCP_NODELAY=false)

                // Read response with proper loop to handle partial reads
                var responseHeader = new byte[24];
                int totalBytesRead = 0;

                while (totalBytesRead < responseHeader.Length)
                {
                    int bytesRead = await _stream.ReadAsync(responseHeader, totalBytesRead, responseHeader.Length - totalBytesRead, cts.Token);
                    if (bytesRead == 0)
                    {
                        throw new InvalidOperationException($"Incomplete write acknowledgment received (got {totalBytesRead} bytes, expected 24)");
                    }
                    totalBytesRead += bytesRead;
                }

                // Check encapsulation status first
                uint encapsStatus = BitConverter.ToUInt32(responseHeader, 8);
                if (encapsStatus != 0)
                {
                    throw new InvalidOperationException($"EtherNet/IP write encapsulation error: status 0x{encapsStatus:X8}");
                }

                // Check length field - if > 0, there's CIP response or error data
                int payloadLength = BitConverter.ToUInt16(responseHeader, 2);
                // The payload is drained, keeping the stream aligned for the next request, and
                // its CIP status checked.
                if (payloadLength > 0)
                {
                    var responsePayload = new byte[payloadLength];
                    totalBytesRead = 0;
                    while (totalBytesRead < responsePayload.Length)
                    {
                        int bytesRead = await _stream.ReadAsync(responsePayload, totalBytesRead, responsePayload.Length - totalBytesRead, cts.Token);
                        if (bytesRead == 0)
                        {
                            throw new InvalidOperationException($"Incomplete write response payload (got {totalBytesRead} bytes, expected {payloadLength})");
                        }
                        totalBytesRead += bytesRead;
                    }
                    ExtractDataFromResponse(responsePayload);
                }

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "WriteAsync",
                    $"Successfully wrote {data.Length} bytes to {address}");
                if (_lastWriteErrorLog.TryRemove(address, out _))
                {
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "WriteAsync",
                        $"Address {address} write recovered after previous CIP error.");
                }
            }
            catch (CipStatusException cipEx)
            {
                if (ShouldLogError(_lastWriteErrorLog, address))
                {
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "WriteAsync",
                        $"Error writing to {address}: {cipEx.Message} (suppressing further messages for this address for {_errorLogInterval.TotalMinutes:F0} min)");
                }
                throw;
            }
            catch (Exception ex)
            {
                if (ShouldLogError(_lastWriteErrorLog, address))
                {
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "WriteAsync",
                        $"Error writing to {address}: {ex.Message} (suppressing further messages for this address for {_errorLogInterval.TotalMinutes:F0} min)");
                }
                lock (_lock)
                {
                    _isConnected = false;
                }
                throw;
            }
            finally
            {
                _streamLock.Release();
            }
        }

        public bool IsConnected
        {
            get
            {
                lock (_lock)
                {
                    // Locked so the flag and the client reference are read together.
                    return _isConnected && (_tcpClient?.Connected ?? false);
                }
            }
        }

        public string ProtocolName => "EtherNet/IP";

        /// <summary>
        /// Example: value 7 gives 2 bytes (type, 7); value 300 gives 4 bytes (16-bit type, pad
        /// 0x00, 0x2C, 0x01). Both sizes are whole 16-bit words, so a path length in words stays
        /// exact. Values above 65535 are truncated by the ushort cast.
        /// </summary>
        private static void AddCipSegment(System.Collections.Generic.List<byte> message, byte segmentType8, byte segmentType16, int value)
        {
            if (value <= 255)
            {
                message.Add(segmentType8);
                message.Add((byte)value);
            }
            else
            {
                message.Add(segmentType16);
                message.Add(0x00);
                message.AddRange(BitConverter.GetBytes((ushort)value));
            }
        }

        private byte[] BuildReadRequest(int classID, int instanceID, int attributeID, int attributeIndex, int length)
        {
            var message = new System.Collections.Generic.List<byte>();

            // Path segments (16-bit segments emitted for IDs > 255)
            AddCipSegment(message, 0x20, 0x21, classID);
            AddCipSegment(message, 0x24, 0x25, instanceID);
            AddCipSegment(message, 0x30, 0x31, attributeID);
            // Attribute index is not encoded in the path.

            // Build request: Service + Path size + Path
            var request = new System.Collections.Generic.List<byte>
            {
                0x0E, // Service: Get Attribute Single
                (byte)(message.Count / 2) // Path size in words (not bytes)
            };
            request.AddRange(message);

            return request.ToArray();
        }

        private byte[] BuildWriteRequest(int classID, int instanceID, int attributeID, int attributeIndex, byte[] data)
        {
            var message = new System.Collections.Generic.List<byte>();

            // Path segments (16-bit segments emitted for IDs > 255)
            AddCipSegment(message, 0x20, 0x21, classID);
            AddCipSegment(message, 0x24, 0x25, instanceID);
            AddCipSegment(message, 0x30, 0x31, attributeID);
            // Attribute index is not encoded in the path.

            // Build request: Service + Path size + Path + Data
            var request = new System.Collections.Generic.List<byte>
            {
                0x10, // Service: Set Attribute Single
                (byte)(message.Count / 2) // Path size in words (not bytes)
            };
            request.AddRange(message);
            request.AddRange(data);

            return request.ToArray();
        }

        private byte[] EncapsulateMessage(byte[] cipMessage)
        {
            var packet = new System.Collections.Generic.List<byte>();

            // EtherNet/IP Encapsulation Header (24 bytes)
            packet.AddRange(BitConverter.GetBytes((ushort)0x006F)); // Command: Send RR Data
            // The 16 bytes are interface handle 4, timeout 2, item count 2 and two item headers of
            // 4 each. Example: a 8-byte CIP request gives length 24.
            packet.AddRange(BitConverter.GetBytes((ushort)(cipMessage.Length + 16))); // Length: CIP message + interface handle + timeout + CPF
            packet.AddRange(BitConverter.GetBytes(_sessionHandle)); // Session Handle
            packet.AddRange(BitConverter.GetBytes((uint)0)); // Status
            packet.AddRange(new byte[8]); // Sender Context (can be zeros)
            packet.AddRange(BitConverter.GetBytes((uint)0)); // Options

            // Common Packet Format (CPF) Header
            packet.AddRange(BitConverter.GetBytes((uint)0)); // Interface Handle
            // Example: with a 8-byte CIP request the full packet is 24 + 16 + 8 = 48 bytes.
            packet.AddRange(BitConverter.GetBytes((ushort)0)); // Timeout (0 = no timeout)
            packet.AddRange(BitConverter.GetBytes((ushort)2)); // Item Count

            // Null Address Item (required by spec)
            packet.AddRange(BitConverter.GetBytes((ushort)0x0000)); // Type ID: Null Address
            packet.AddRange(BitConverter.GetBytes((ushort)0)); // Length: 0

            // Unconnected Data Item
            packet.AddRange(BitConverter.GetBytes((ushort)0x00B2)); // Type ID: Unconnected Data
            packet.AddRange(BitConverter.GetBytes((ushort)cipMessage.Length)); // Length of CIP message

            // CIP Message Data
            packet.AddRange(cipMessage);

            return packet.ToArray();
        }

        /// <summary>
        /// Returns an empty array for malformed or empty replies, so callers cannot tell those
        /// apart from a zero-length value; only a nonzero CIP status throws.
        /// </summary>
        private byte[] ExtractDataFromResponse(byte[] response)
        {
            // The response format from Send RR Data (after the 24-byte encapsulation header):
            // - 4 bytes: Interface Handle
            // - 2 bytes: Timeout
            // - 2 bytes: Item Count
            // - For each item: 2 bytes Type ID + 2 bytes Length + Item Data
            // - One of the items will be the unconnected data (Type ID 0x00B2) containing CIP response
            // The CIP response itself is: Reply Service (1) + Reserved (1) + General Status (1) + Extended Status Size (1) + Extended Status (variable) + Data

            if (response.Length < 8)
            {
                // Blocks on the async logger; this method runs inside ReadAsync while the stream
                // lock is held.
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ExtractDataFromResponse",
                    $"Response too short to contain CPF data ({response.Length} bytes, minimum 8)").Wait();
                return Array.Empty<byte>();
            }

            // Offset 6 because the response buffer here starts after the 24-byte header, at the
            // interface handle.
            int index = 6; // Skip interface handle (4) and timeout (2)

            // Read item count
            ushort itemCount = BitConverter.ToUInt16(response, index);
            index += 2;

            // Parse items to find unconnected data item (0x00B2 = Unconnected Data Item)
            byte[] cipData = null;
            for (int i = 0; i < itemCount; i++)
            {
                if (index + 4 > response.Length) break;

                ushort typeId = BitConverter.ToUInt16(response, index);
                index += 2; // Type ID

                ushort length = BitConverter.ToUInt16(response, index);
                index += 2; // Length

                // A truncated item ends the search and the empty-result path reports it.
                if (index + length > response.Length) break;

                if (typeId == 0xB2 || typeId == 0xB1) // Unconnected or Connected Data Item
                {
                    cipData = new byte[length];
                    Array.Copy(response, index, cipData, 0, length);
                    break;
                }

                index += length;
            }

            if (cipData == null || cipData.Length < 4)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ExtractDataFromResponse",
                    $"No CIP data item found in CPF response ({itemCount} items, response {response.Length} bytes)").Wait();
                return Array.Empty<byte>();
            }

            // CIP response structure:
            // - Byte 0: Reply Service (0x8E = Get Attribute Single response)
            // - Byte 1: Reserved
            // - Byte 2: General Status
            // - Byte 3: Extended Status Size (number of 16-bit words)
            // - Bytes 4+: Data

            // Check general status
            ushort generalStatus = cipData[2];
            if (generalStatus != 0)
            {
                // Throw specific exception for CIP errors that don't indicate connection issues
                throw new CipStatusException(generalStatus);
            }

            // Extract data (skip the 4-byte header and the extended status words)
            int dataStart = 4 + cipData[3] * 2;

            int dataLength = cipData.Length - dataStart;
            if (dataLength <= 0)
            {
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ExtractDataFromResponse",
                    $"CIP response contains no data after 4-byte header (service reply: 0x{cipData[0]:X2})").Wait();
                return Array.Empty<byte>();
            }

            var data = new byte[dataLength];
            Array.Copy(cipData, dataStart, data, 0, dataLength);

            return data;
        }
    }

    /// <summary>
    /// Marks a device-level CIP error: the adapter keeps the session up for this type and
    /// disconnects for every other exception.
    /// </summary>
    public sealed class CipStatusException : InvalidOperationException
    {
        public ushort StatusCode { get; }
        public CipStatusException(ushort statusCode) : base($"CIP Error: Status code 0x{statusCode:X4}") =>
            StatusCode = statusCode;
    }
}
