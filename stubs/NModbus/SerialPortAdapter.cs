// Stand-in for SerialPortAdapter of NModbus.Serial (not served here), written from its caller
// (src/Routes/OT/ModbusAdapter.cs): lets the Modbus RTU master talk over an open SerialPort.
using System.IO.Ports;

namespace NModbus.Serial
{
    public class SerialPortAdapter : IStreamResource
    {
        private readonly SerialPort _serialPort;

        public SerialPortAdapter(SerialPort serialPort)
        {
            _serialPort = serialPort ?? throw new ArgumentNullException(nameof(serialPort));
        }

        public int Read(byte[] buffer, int offset, int count) => _serialPort.Read(buffer, offset, count);

        public void Write(byte[] buffer, int offset, int count) => _serialPort.Write(buffer, offset, count);

        public void DiscardInBuffer() => _serialPort.DiscardInBuffer();
    }
}
