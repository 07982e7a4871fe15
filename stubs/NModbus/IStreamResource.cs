// Stand-in for IStreamResource of NModbus (not served here), written from its callers
// (src/Routes/OT/ModbusAdapter.cs, through NModbus.Serial.SerialPortAdapter, and the RTU master
// in ModbusMaster.cs): the byte stream a Modbus RTU master talks over.
namespace NModbus
{
    public interface IStreamResource
    {
        /// <summary>Reads up to count bytes; throws TimeoutException when nothing arrives in time.</summary>
        int Read(byte[] buffer, int offset, int count);

        void Write(byte[] buffer, int offset, int count);

        /// <summary>Drops bytes received but not yet read.</summary>
        void DiscardInBuffer();
    }
}
