// Stand-in for ModbusFactory of NModbus (not served here), written from its caller
// (src/Routes/OT/ModbusAdapter.cs): makes a Modbus TCP master over a connected TcpClient or a
// Modbus RTU master over a stream resource (a serial port).
using System.Net.Sockets;

namespace NModbus
{
    public class ModbusFactory
    {
        public IModbusMaster CreateMaster(TcpClient client) => new ModbusTcpMaster(client);

        public IModbusMaster CreateRtuMaster(IStreamResource streamResource) => new ModbusRtuMaster(streamResource);
    }
}
