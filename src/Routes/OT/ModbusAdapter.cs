/*
 * Implements IOTAdapter over NModbus for one device, reached either by TCP or by a serial RTU line
 * as chosen by ModbusConfig.ConnectionType. ConnectAsync tears down any previous transport and
 * then builds a new client or port with a matching master. ReadAsync and WriteAsync refuse to run
 * until that has succeeded. Each read or write runs the blocking NModbus call on the thread pool
 * against a safety timeout, and on serial lines a one-permit semaphore keeps requests one at a
 * time. Addresses pass through ToZeroBasedAddress; registers travel as big-endian byte pairs, and
 * coils as bits packed lowest-first into bytes.
 */
using TalroTix.Station;
using Microsoft.AspNetCore.Mvc;
using NModbus;
using NModbus.Serial;
using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes.OT
{
    public class ModbusAdapter : IOTAdapter
    {
        /// <summary>
        /// Set only inside _connectionLock by ConnectAsync, and reset to null by ConnectAsync and
        /// DisconnectAsync. ReadAsync and WriteAsync throw InvalidOperationException while it is
        /// null.
        /// </summary>
        private IModbusMaster _master;
        private TcpClient _tcpClient;
        private SerialPort _serialPort;
        private readonly ModbusConfig _config;
        private readonly string _routeName;
        /// <summary>
        /// Guards the replacement of _master, _tcpClient and _serialPort, and the IsConnected
        /// check, so the three fields are swapped together.
        /// </summary>
        private readonly object _connectionLock = new object();
        /// <summary>
        /// Single permit shared by serial reads and writes. It is released either in their finally
        /// block or, after a safety timeout, by a continuation on the abandoned task. Releasing
        /// twice would exceed the maximum of 1 and throw SemaphoreFullException.
        /// </summary>
        private readonly SemaphoreSlim _serialSemaphore = new SemaphoreSlim(1, 1);

        public string ProtocolName => "MODBUS";
        /// <summary>
        /// Checks only the transport for the configured type: the TCP client's Connected flag or
        /// the serial port's IsOpen. It is false when no client or port exists yet.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                lock (_connectionLock)
                {
                    if (_config.ConnectionType == ModbusConnectionType.TCP)
                        return _tcpClient?.Connected ?? false;
                    else
                        return _serialPort?.IsOpen ?? false;
                }
            }
        }

        /// <summary>
        /// Throws ArgumentNullException for a null config; routeName only changes the name used in
        /// log entries.
        /// </summary>
        public ModbusAdapter(ModbusConfig config, string routeName = "")
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _routeName = routeName;
        }

        private string GetLogName()
        {
            return !string.IsNullOrEmpty(_routeName) ? $"ModbusAdapter ({_routeName})" : "ModbusAdapter";
        }

        /// <summary>
        /// Connection failures do not throw: every exception after teardown is logged and turned
        /// into false. Calling it again reconnects, because the first block disposes the master,
        /// socket and port before anything new is created. Close errors are swallowed there since a
        /// broken transport may fail to close.
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            lock (_connectionLock)
            {
                // Always clean up existing connections first
                _master?.Dispose();
                _master = null;

                if (_tcpClient != null)
                {
                    try { _tcpClient.Close(); } catch { }
                    _tcpClient.Dispose();
                    _tcpClient = null;
                }

                if (_serialPort != null)
                {
                    try { if (_serialPort.IsOpen) _serialPort.Close(); } catch { }
                    _serialPort.Dispose();
                    _serialPort = null;
                }
            }

            try
            {
                if (_config.ConnectionType == ModbusConnectionType.TCP)
                {
                    await Logger.LogEventAsync(Level.Information, Outcome.Success, GetLogName(), "ConnectAsync",
                        $"Attempting to connect to MODBUS TCP device at {_config.IP}:{_config.Port}");

                    var newClient = new TcpClient();
                    var connectTask = newClient.ConnectAsync(_config.IP, _config.Port);

                    // Races the connect against ConnectionTimeout milliseconds. If the delay wins,
                    // the pending client is closed and a TimeoutException is thrown, which the
                    // catch below turns into false.
                    if (await Task.WhenAny(connectTask, Task.Delay(_config.ConnectionTimeout)) == connectTask)
                    {
                        // Awaiting the finished task rethrows a connect failure, such as a refused
                        // connection, which WhenAny alone would not surface.
                        await connectTask;
                        // ReadTimeout and WriteTimeout, in milliseconds, bound each blocking
                        // socket call that NModbus makes on this client.
                        newClient.ReceiveTimeout = _config.ReadTimeout;
                        newClient.SendTimeout = _config.WriteTimeout;

                        // Client and master are published together under the lock so IsConnected
                        // and later calls see a matching pair.
                        lock (_connectionLock)
                        {
                            _tcpClient = newClient;
                            var factory = new ModbusFactory();
                            _master = factory.CreateMaster(_tcpClient);
                        }

                        await Logger.LogEventAsync(Level.Information, Outcome.Success, GetLogName(), "ConnectAsync",
                            $"Successfully connected to MODBUS TCP device at {_config.IP}:{_config.Port}");
                        return true;
                    }
                    else
                    {
                        newClient.Close();
                        newClient.Dispose();
                        throw new TimeoutException($"Connection timeout after {_config.ConnectionTimeout}ms");
                    }
                }
                else // SERIAL
                {
                    await Logger.LogEventAsync(Level.Information, Outcome.Success, GetLogName(), "ConnectAsync",
                        $"Attempting to open MODBUS Serial port {_config.ComPort} at {_config.BaudRate} baud");

                    // Unknown or null parity and stop-bit strings fall back to None and One
                    // through ParseParity and ParseStopBits.
                    var serialPort = new SerialPort(_config.ComPort)
                    {
                        BaudRate = _config.BaudRate,
                        DataBits = _config.DataBits,
                        Parity = ParseParity(_config.Parity),
                        StopBits = ParseStopBits(_config.StopBits),
                        ReadTimeout = _config.ReadTimeout,
                        WriteTimeout = _config.WriteTimeout
                    };

                    // Open throws if the port cannot be opened. The catch below logs it and
                    // returns false, and nothing is stored in the fields.
                    serialPort.Open();

                    // CreateRtuMaster over this adapter gives RTU framing on the serial line,
                    // while the TCP branch uses CreateMaster on the TcpClient.
                    var serialAdapter = new SerialPortAdapter(serialPort);

                    lock (_connectionLock)
                    {
                        _serialPort = serialPort;
                        var factory = new ModbusFactory();
                        _master = factory.CreateRtuMaster(serialAdapter);
                    }

                    await Logger.LogEventAsync(Level.Information, Outcome.Success, GetLogName(), "ConnectAsync",
                        $"Successfully opened MODBUS Serial port {_config.ComPort}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Level.Error, Outcome.Fail, GetLogName(), "ConnectAsync",
                    $"Failed to connect to MODBUS device. Error: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Runs teardown on the thread pool under _connectionLock and swallows any error, so it
        /// does not throw even when nothing is connected.
        /// </summary>
        public async Task DisconnectAsync()
        {
            await Task.Run(() =>
            {
                lock (_connectionLock)
                {
                    try
                    {
                        _master?.Dispose();
                        _master = null;

                        if (_tcpClient != null)
                        {
                            _tcpClient.Close();
                            _tcpClient.Dispose();
                            _tcpClient = null;
                        }

                        if (_serialPort != null && _serialPort.IsOpen)
                        {
                            _serialPort.Close();
                            _serialPort.Dispose();
                            _serialPort = null;
                        }
                    }
                    catch { }
                }
            });
        }

        /// <summary>
        /// Returns the bytes produced by ReadCore, with length counted in registers or coils rather
        /// than bytes. Both paths throw TimeoutException when the safety timeout expires, and
        /// exceptions from the device call surface through the final await.
        /// </summary>
        public async Task<byte[]> ReadAsync(string address, int length, string addressType)
        {
            if (_master == null)
                throw new InvalidOperationException("MODBUS master is not connected");

            if (_config.ConnectionType == ModbusConnectionType.SERIAL)
            {
                // Per-read lock: Modbus RTU is half-duplex (one send → one expected
                // response with the slave's ID echoed). Two concurrent reads on the
                // same serial port would both send requests and read back whichever
                // responses arrive next, causing mismatched slave-ID echoes. We hold
                // the lock only for the actual master.Read*() call, so other async
                // work in the route continues to flow freely between polls.
                var releaseDeferred = false;
                // Waits with no timeout, so a request queues behind any read or write already
                // holding the line.
                await _serialSemaphore.WaitAsync();
                try
                {
                    var readTask = Task.Run(() => ReadCore(address, length, addressType));
                    // The safety timeout is the larger of ReadTimeout plus 1000 ms and one and a
                    // half times ReadTimeout, using integer division. For example, 1000 gives
                    // max(2000, 1500) = 2000, and 4000 gives max(5000, 6000) = 6000.
                    var safetyTimeout = Math.Max(_config.ReadTimeout + 1000, _config.ReadTimeout * 3 / 2);
                    if (await Task.WhenAny(readTask, Task.Delay(safetyTimeout)) != readTask)
                    {
                        // The abandoned read still owns the port, so the permit is handed to its
                        // continuation instead of the finally block, and the next request waits
                        // until that read ends.
                        releaseDeferred = true;
                        _ = readTask.ContinueWith(_ => _serialSemaphore.Release(), TaskScheduler.Default);
                        throw new TimeoutException($"MODBUS read operation timed out after {safetyTimeout}ms");
                    }
                    // Rethrows whatever ReadCore threw, such as ArgumentException for an unknown
                    // type or the wrapped function-code error.
                    return await readTask;
                }
                finally
                {
                    // Released in finally, or when a timed-out read finally ends, so a timeout or
                    // a device error never leaves the serial line locked for later requests.
                    if (!releaseDeferred)
                        _serialSemaphore.Release();
                }
            }

            // TCP path — no serialization needed (TCP is full-duplex per slave)
            var tcpReadTask = Task.Run(() => ReadCore(address, length, addressType));
            // Same formula as the serial path. On timeout the read task is left running and its
            // result is discarded.
            var tcpSafetyTimeout = Math.Max(_config.ReadTimeout + 1000, _config.ReadTimeout * 3 / 2);
            if (await Task.WhenAny(tcpReadTask, Task.Delay(tcpSafetyTimeout)) != tcpReadTask)
                throw new TimeoutException($"MODBUS read operation timed out after {tcpSafetyTimeout}ms");
            return await tcpReadTask;
        }

        /// <summary>
        /// Mirrors ReadAsync: serial writes hold _serialSemaphore, TCP writes do not, and both race
        /// the blocking call against a safety timeout. Only holding registers and coils can be
        /// written. Input registers, discrete inputs and any other type throw ArgumentException
        /// inside the task, which surfaces through the await.
        /// </summary>
        public async Task WriteAsync(string address, byte[] data, string addressType)
        {
            if (_master == null)
                throw new InvalidOperationException("MODBUS master is not connected");

            if (_config.ConnectionType == ModbusConnectionType.SERIAL)
            {
                var releaseDeferred = false;
                await _serialSemaphore.WaitAsync();
                try
                {
                    var writeTask = Task.Run(() =>
                    {
                        var zeroBased = ToZeroBasedAddress(address);
                        switch (addressType.ToUpper())
                        {
                            case "HOLDING_REGISTER":
                            case "HOLDING_REGISTERS":
                                var registers = ConvertBytesToRegisters(data);
                                // One register, made from 1 or 2 data bytes, goes through
                                // WriteSingleRegister. Three bytes become two registers, the last
                                // one padded, and go through WriteMultipleRegisters.
                                if (registers.Length == 1)
                                    _master.WriteSingleRegister(_config.SlaveId, zeroBased, registers[0]);
                                else
                                    _master.WriteMultipleRegisters(_config.SlaveId, zeroBased, registers);
                                break;
                            case "COIL":
                            case "COILS":
                                // A single byte writes one coil, set to true for any nonzero value
                                // and not just for bit 0.
                                if (data.Length == 1)
                                {
                                    var coilValue = data[0] != 0;
                                    _master.WriteSingleCoil(_config.SlaveId, zeroBased, coilValue);
                                }
                                else
                                {
                                    // Longer data expands every byte into 8 coils, so 2 bytes
                                    // always write 16 coils starting at the address.
                                    var coils = ConvertBytesToCoils(data);
                                    _master.WriteMultipleCoils(_config.SlaveId, zeroBased, coils);
                                }
                                break;
                            default:
                                throw new ArgumentException($"Unsupported address type for write: {addressType}");
                        }
                    });
                    // Same formula as the read timeout but based on WriteTimeout; for example, 500
                    // gives max(1500, 750) = 1500 ms.
                    var safetyTimeout = Math.Max(_config.WriteTimeout + 1000, _config.WriteTimeout * 3 / 2);
                    if (await Task.WhenAny(writeTask, Task.Delay(safetyTimeout)) != writeTask)
                    {
                        releaseDeferred = true;
                        // The permit is handed to the abandoned write's continuation, as in
                        // ReadAsync.
                        _ = writeTask.ContinueWith(_ => _serialSemaphore.Release(), TaskScheduler.Default);
                        throw new TimeoutException($"MODBUS write operation timed out after {safetyTimeout}ms");
                    }
                    await writeTask;
                }
                finally
                {
                    if (!releaseDeferred)
                        _serialSemaphore.Release();
                }
            }
            else
            {
                // Same dispatch as the serial branch, without the semaphore.
                var writeTask = Task.Run(() =>
                {
                    var zeroBased = ToZeroBasedAddress(address);
                    switch (addressType.ToUpper())
                    {
                        case "HOLDING_REGISTER":
                        case "HOLDING_REGISTERS":
                            var registers = ConvertBytesToRegisters(data);
                            if (registers.Length == 1)
                                _master.WriteSingleRegister(_config.SlaveId, zeroBased, registers[0]);
                            else
                                _master.WriteMultipleRegisters(_config.SlaveId, zeroBased, registers);
                            break;
                        case "COIL":
                        case "COILS":
                            if (data.Length == 1)
                            {
                                var coilValue = data[0] != 0;
                                _master.WriteSingleCoil(_config.SlaveId, zeroBased, coilValue);
                            }
                            else
                            {
                                var coils = ConvertBytesToCoils(data);
                                _master.WriteMultipleCoils(_config.SlaveId, zeroBased, coils);
                            }
                            break;
                        default:
                            throw new ArgumentException($"Unsupported address type for write: {addressType}");
                    }
                });
                // On timeout the write task keeps running, so the device may still receive the
                // write after the caller has seen TimeoutException.
                var safetyTimeout = Math.Max(_config.WriteTimeout + 1000, _config.WriteTimeout * 3 / 2);
                if (await Task.WhenAny(writeTask, Task.Delay(safetyTimeout)) != writeTask)
                    throw new TimeoutException($"MODBUS write operation timed out after {safetyTimeout}ms");
                await writeTask;
            }
        }

        /// <summary>
        /// Converts a Modbus register address to a zero-based protocol address.
        /// Supports three conventions:
        ///   0-based standard:    0..65535
        ///   1-based standard:    1..65536
        ///   IEC conventional:    400001..465536 (holding), 300001..365536 (input), 100001..165536 (coil)
        /// Returns 0 for non-numeric input (legacy symbolic names from pre-upgrade configs).
        /// </summary>
        private static ushort ToZeroBasedAddress(string address)
        {
            // Negative values also map to 0. For example, "40001" stays 40001 because anything up
            // to 65535 is taken as already zero-based, 400010 gives 9, 300001 gives 0 and 100005
            // gives 4.
            if (!int.TryParse(address, out int parsed) || parsed < 0)
                return 0;

            // 0-based: 0..65535 → as-is
            if (parsed <= 65535)
                return (ushort)parsed;

            // Check IEC ranges first (above 65536 here) — these are distinct from 1-based.
            if (parsed >= 400001 && parsed <= 465536)
                return (ushort)(parsed - 400001);
            if (parsed >= 300001 && parsed <= 365536)
                return (ushort)(parsed - 300001);
            if (parsed >= 100001 && parsed <= 165536)
                return (ushort)(parsed - 100001);

            // 1-based standard: 1..65536 → subtract 1
            // (65536 in this context is ambiguous; 1-based standard wins because IEC
            //  holding-register block requires 400001–465536, which is > 65536.)
            if (parsed >= 1 && parsed <= 65536)
                return (ushort)(parsed - 1);

            // Catch-all IEC variants outside the standard ranges
            if (parsed >= 300000 && parsed <= 399999) return (ushort)(parsed - 300001);
            if (parsed >= 400000 && parsed <= 499999) return (ushort)(parsed - 400001);

            // Remaining values, such as 200000 between the coil and input blocks or anything above
            // 499999, clamp to 65535.
            return (ushort)Math.Clamp(parsed, 0, 65535);
        }

        /// <summary>
        /// Runs one blocking NModbus read for the given type and converts the result to bytes. The
        /// type is matched case-insensitively by its singular or plural name. Length is a register
        /// or coil count, so 4 holding registers give 8 bytes and 10 coils give 2 bytes.
        /// </summary>
        private byte[] ReadCore(string address, int length, string addressType)
        {
            var zeroBased = ToZeroBasedAddress(address);
            try
            {
                switch (addressType.ToUpper())
                {
                    case "HOLDING_REGISTER":
                    case "HOLDING_REGISTERS":
                        var holdingRegisters = _master.ReadHoldingRegisters(_config.SlaveId, zeroBased, (ushort)length);
                        return ConvertRegistersToBytes(holdingRegisters);

                    case "INPUT_REGISTER":
                    case "INPUT_REGISTERS":
                        var inputRegisters = _master.ReadInputRegisters(_config.SlaveId, zeroBased, (ushort)length);
                        return ConvertRegistersToBytes(inputRegisters);

                    case "COIL":
                    case "COILS":
                        var coils = _master.ReadCoils(_config.SlaveId, zeroBased, (ushort)length);
                        return ConvertCoilsToBytes(coils);

                    case "DISCRETE_INPUT":
                    case "DISCRETE_INPUTS":
                        var inputs = _master.ReadInputs(_config.SlaveId, zeroBased, (ushort)length);
                        return ConvertCoilsToBytes(inputs);

                    default:
                        throw new ArgumentException($"Unsupported address type: {addressType}");
                }
            }
            catch (Exception ex) when (ex.Message.Contains("Function code", StringComparison.OrdinalIgnoreCase) &&
                                       ex.Message.Contains("not supported", StringComparison.OrdinalIgnoreCase))
            {
                // Only NModbus errors whose message mentions an unsupported function code are
                // wrapped here. The wrapper adds address, length and slave id and keeps the
                // original as the inner exception; all other errors pass through unchanged.
                throw new InvalidOperationException(
                    $"MODBUS response parsing failed. Request: address={address}, length={length}, " +
                    $"slaveId={_config.SlaveId}. The device response had an unexpected function code " +
                    $"byte (possible serial corruption or non-standard device). {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Writes each register high byte first whatever the host byte order, so 0x1234 becomes
        /// 0x12, 0x34.
        /// </summary>
        private byte[] ConvertRegistersToBytes(ushort[] registers)
        {
            var bytes = new byte[registers.Length * 2];
            for (int i = 0; i < registers.Length; i++)
            {
                var regBytes = BitConverter.GetBytes(registers[i]);
                if (BitConverter.IsLittleEndian)
                {
                    bytes[i * 2] = regBytes[1];    // High byte first (big-endian)
                    bytes[i * 2 + 1] = regBytes[0];  // Low byte second
                }
                else
                {
                    bytes[i * 2] = regBytes[0];
                    bytes[i * 2 + 1] = regBytes[1];
                }
            }
            return bytes;
        }

        private ushort[] ConvertBytesToRegisters(byte[] bytes)
        {
            // Rounds up to whole registers: on a little-endian host, the 3 bytes 0x12, 0x34, 0x56
            // become 0x1234 and 0x5600, with the missing low byte padded with zero.
            var registers = new ushort[(bytes.Length + 1) / 2];
            for (int i = 0; i < registers.Length; i++)
            {
                if (BitConverter.IsLittleEndian)
                {
                    // Swap bytes for big-endian Modbus protocol; pad a missing low byte with zero
                    var low = i * 2 + 1 < bytes.Length ? bytes[i * 2 + 1] : (byte)0;
                    registers[i] = (ushort)((bytes[i * 2] << 8) | low);
                }
                else
                {
                    registers[i] = BitConverter.ToUInt16(bytes, i * 2);
                }
            }
            return registers;
        }

        private byte[] ConvertCoilsToBytes(bool[] coils)
        {
            // Packs coil i into bit i % 8 of byte i / 8, lowest bit first; 10 coils with only
            // coils 0 and 9 set give 0x01, 0x02.
            var bytes = new byte[(coils.Length + 7) / 8];
            for (int i = 0; i < coils.Length; i++)
            {
                if (coils[i])
                    bytes[i / 8] |= (byte)(1 << (i % 8));
            }
            return bytes;
        }

        private bool[] ConvertBytesToCoils(byte[] bytes)
        {
            // The output length is always a multiple of 8, so the byte 0x05 yields true, false,
            // true followed by five false.
            var coils = new bool[bytes.Length * 8];
            for (int i = 0; i < coils.Length; i++)
            {
                coils[i] = (bytes[i / 8] & (1 << (i % 8))) != 0;
            }
            return coils;
        }

        /// <summary>
        /// Case-insensitive; null or unrecognised text gives Parity.None.
        /// </summary>
        private Parity ParseParity(string parity)
        {
            return parity?.ToUpper() switch
            {
                "NONE" => Parity.None,
                "ODD" => Parity.Odd,
                "EVEN" => Parity.Even,
                "MARK" => Parity.Mark,
                "SPACE" => Parity.Space,
                _ => Parity.None
            };
        }

        /// <summary>
        /// Case-insensitive; null or unrecognised text gives StopBits.One.
        /// </summary>
        private StopBits ParseStopBits(string stopBits)
        {
            return stopBits?.ToUpper() switch
            {
                "NONE" => StopBits.None,
                "ONE" => StopBits.One,
                "TWO" => StopBits.Two,
                "ONEPOINTFIVE" => StopBits.OnePointFive,
                _ => StopBits.One
            };
        }
    }
}
