// Stand-in for IModbusMaster of NModbus (not served here), written from its caller
// (src/Routes/OT/ModbusAdapter.cs): the Modbus functions a master sends to one slave. The
// implementations in ModbusMaster.cs speak real Modbus TCP and Modbus RTU.
namespace NModbus
{
    public interface IModbusMaster : IDisposable
    {
        /// <summary>Function code 1.</summary>
        bool[] ReadCoils(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        /// <summary>Function code 2.</summary>
        bool[] ReadInputs(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        /// <summary>Function code 3.</summary>
        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        /// <summary>Function code 4.</summary>
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);

        /// <summary>Function code 5.</summary>
        void WriteSingleCoil(byte slaveAddress, ushort coilAddress, bool value);

        /// <summary>Function code 6.</summary>
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);

        /// <summary>Function code 15.</summary>
        void WriteMultipleCoils(byte slaveAddress, ushort startAddress, bool[] data);

        /// <summary>Function code 16.</summary>
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }
}
