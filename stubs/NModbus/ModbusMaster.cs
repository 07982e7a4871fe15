// Stand-in for the Modbus masters of NModbus (not served here), written from their caller
// (src/Routes/OT/ModbusAdapter.cs): a small real Modbus master for function codes 1, 2, 3, 4, 5,
// 6, 15 and 16, over Modbus TCP (MBAP header) and over Modbus RTU (slave address and CRC-16).
// One request is on the wire at a time; an exception response or a response that does not fit the
// request throws.
using System.Net.Sockets;

namespace NModbus
{
    internal abstract class ModbusMaster : IModbusMaster
    {
        private readonly object _transactionLock = new();
        private bool _disposed;

        /// <summary>Sends one request PDU to the slave and returns the response PDU.</summary>
        protected abstract byte[] Transact(byte slaveAddress, byte[] requestPdu);

        public bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadBits(1, slaveAddress, startAddress, numberOfPoints);

        public bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadBits(2, slaveAddress, startAddress, numberOfPoints);

        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadRegisters(3, slaveAddress, startAddress, numberOfPoints);

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) =>
            ReadRegisters(4, slaveAddress, startAddress, numberOfPoints);

        public void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value) =>
            Write(slaveAddress, new byte[] { 5, Hi(coilAddress), Lo(coilAddress), (byte)(value ? 0xFF : 0x00), 0x00 });

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value) =>
            Write(slaveAddress, new byte[] { 6, Hi(registerAddress), Lo(registerAddress), Hi(value), Lo(value) });

        public void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data)
        {
            var byteCount = (data.Length + 7) / 8;
            var pdu = new byte[6 + byteCount];
            pdu[0] = 15;
            SetHeader(pdu, startAddress, (ushort)data.Length);
            pdu[5] = (byte)byteCount;
            // Coils are packed low bit first: the first coil is bit 0 of the first data byte.
            for (int i = 0; i < data.Length; i++)
                if (data[i]) pdu[6 + i / 8] |= (byte)(1 << (i % 8));
            Write(slaveAddress, pdu);
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            var pdu = new byte[6 + data.Length * 2];
            pdu[0] = 16;
            SetHeader(pdu, startAddress, (ushort)data.Length);
            pdu[5] = (byte)(data.Length * 2);
            for (int i = 0; i < data.Length; i++)
            {
                pdu[6 + i * 2] = Hi(data[i]);
                pdu[7 + i * 2] = Lo(data[i]);
            }
            Write(slaveAddress, pdu);
        }

        public void Dispose() => _disposed = true;

        private bool[] ReadBits(byte function, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            var pdu = new byte[5];
            pdu[0] = function;
            SetHeader(pdu, startAddress, numberOfPoints);
            var response = Send(slaveAddress, pdu);
            var byteCount = (numberOfPoints + 7) / 8;
            if (response.Length < 2 || response[1] != byteCount || response.Length < 2 + byteCount)
                throw new IOException($"Modbus response to function code {function} has {response.Length} bytes, expected {2 + byteCount}");
            var bits = new bool[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                bits[i] = (response[2 + i / 8] & (1 << (i % 8))) != 0;
            return bits;
        }

        private ushort[] ReadRegisters(byte function, byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            var pdu = new byte[5];
            pdu[0] = function;
            SetHeader(pdu, startAddress, numberOfPoints);
            var response = Send(slaveAddress, pdu);
            if (response.Length < 2 || response[1] != numberOfPoints * 2 || response.Length < 2 + numberOfPoints * 2)
                throw new IOException($"Modbus response to function code {function} has {response.Length} bytes, expected {2 + numberOfPoints * 2}");
            var registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                registers[i] = (ushort)((response[2 + i * 2] << 8) | response[3 + i * 2]);
            return registers;
        }

        /// <summary>A write is answered with the function code and the request's first four data bytes.</summary>
        private void Write(byte slaveAddress, byte[] pdu)
        {
            var response = Send(slaveAddress, pdu);
            if (response.Length < 5 || response[1] != pdu[1] || response[2] != pdu[2] || response[3] != pdu[3] || response[4] != pdu[4])
                throw new IOException($"Modbus response to function code {pdu[0]} does not echo the request");
        }

        private byte[] Send(byte slaveAddress, byte[] pdu)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            byte[] response;
            lock (_transactionLock)
                response = Transact(slaveAddress, pdu);

            if (response.Length >= 2 && response[0] == (pdu[0] | 0x80))
                throw new InvalidOperationException($"Modbus slave {slaveAddress} answered function code {pdu[0]} with exception code {response[1]} ({ExceptionName(response[1])})");
            if (response.Length == 0 || response[0] != pdu[0])
                throw new InvalidOperationException($"Function code {(response.Length > 0 ? response[0] : 0)} is not supported as the response to function code {pdu[0]}");
            return response;
        }

        /// <summary>
        /// The length of the response PDU that starts with these two bytes (function code and
        /// first data byte), or 0 for a function code the master never sends.
        /// </summary>
        protected static int ResponsePduLength(byte function, byte firstDataByte)
        {
            if ((function & 0x80) != 0) return 2;
            return function switch
            {
                1 or 2 or 3 or 4 => 2 + firstDataByte,
                5 or 6 or 15 or 16 => 5,
                _ => 0
            };
        }

        private static string ExceptionName(byte code) => code switch
        {
            1 => "illegal function",
            2 => "illegal data address",
            3 => "illegal data value",
            4 => "slave device failure",
            5 => "acknowledge",
            6 => "slave device busy",
            8 => "memory parity error",
            10 => "gateway path unavailable",
            11 => "gateway target device failed to respond",
            _ => "unknown"
        };

        private static void SetHeader(byte[] pdu, ushort address, ushort quantity)
        {
            pdu[1] = Hi(address);
            pdu[2] = Lo(address);
            pdu[3] = Hi(quantity);
            pdu[4] = Lo(quantity);
        }

        protected static byte Hi(ushort value) => (byte)(value >> 8);
        protected static byte Lo(ushort value) => (byte)(value & 0xFF);
    }

    /// <summary>
    /// Modbus TCP: each PDU goes in an MBAP frame (transaction id, protocol 0, length, unit id).
    /// Timeouts are the socket's ReceiveTimeout and SendTimeout.
    /// </summary>
    internal sealed class ModbusTcpMaster : ModbusMaster
    {
        private readonly TcpClient _client;
        private ushort _transactionId;

        public ModbusTcpMaster(TcpClient client)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
        }

        protected override byte[] Transact(byte slaveAddress, byte[] requestPdu)
        {
            var stream = _client.GetStream();
            var id = ++_transactionId;
            var frame = new byte[7 + requestPdu.Length];
            frame[0] = Hi(id);
            frame[1] = Lo(id);
            frame[4] = Hi((ushort)(requestPdu.Length + 1));
            frame[5] = Lo((ushort)(requestPdu.Length + 1));
            frame[6] = slaveAddress;
            requestPdu.CopyTo(frame, 7);
            stream.Write(frame, 0, frame.Length);

            while (true)
            {
                var header = ReadExactly(stream, 7);
                var length = (header[4] << 8) | header[5];
                if (length < 2)
                    throw new IOException($"Modbus TCP frame with length {length}");
                var pdu = ReadExactly(stream, length - 1);
                // A late answer to an earlier, timed-out request is skipped.
                if (((header[0] << 8) | header[1]) == id)
                    return pdu;
            }
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n == 0)
                    throw new IOException("Modbus TCP connection closed by the device");
                read += n;
            }
            return buffer;
        }
    }

    /// <summary>
    /// Modbus RTU: slave address, PDU, CRC-16 (polynomial 0xA001, low byte first). Timeouts are
    /// those of the stream resource.
    /// </summary>
    internal sealed class ModbusRtuMaster : ModbusMaster
    {
        private readonly IStreamResource _stream;

        public ModbusRtuMaster(IStreamResource stream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        protected override byte[] Transact(byte slaveAddress, byte[] requestPdu)
        {
            var frame = new byte[requestPdu.Length + 3];
            frame[0] = slaveAddress;
            requestPdu.CopyTo(frame, 1);
            var crc = Crc16(frame, frame.Length - 2);
            frame[^2] = Lo(crc);
            frame[^1] = Hi(crc);
            _stream.DiscardInBuffer();
            _stream.Write(frame, 0, frame.Length);

            var start = ReadExactly(3);
            if (start[0] != slaveAddress)
                throw new IOException($"Modbus RTU response from slave {start[0]}, expected slave {slaveAddress}");
            var pduLength = ResponsePduLength(start[1], start[2]);
            if (pduLength == 0)
                throw new InvalidOperationException($"Function code {start[1]} is not supported as the response to function code {requestPdu[0]}");
            // The rest of the PDU and the two CRC bytes.
            var rest = ReadExactly(pduLength);
            var response = new byte[1 + pduLength + 2];
            start.CopyTo(response, 0);
            rest.CopyTo(response, 3);
            var expected = Crc16(response, response.Length - 2);
            if (response[^2] != Lo(expected) || response[^1] != Hi(expected))
                throw new IOException("Modbus RTU response has a wrong CRC");
            return response[1..^2];
        }

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
                read += _stream.Read(buffer, read, count - read);
            return buffer;
        }

        private static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}
