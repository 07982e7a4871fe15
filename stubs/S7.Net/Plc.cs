// Stand-in for Plc of S7.Net (S7netplus, not served here), written from its caller
// (src/Routes/OT/OT.cs, SiemensS7Adapter). The S7 device and its ISO-on-TCP protocol are not
// rebuilt: the PLC's memory is kept in this process, one store per IP and port, so the bytes the
// project writes are the bytes it reads back. Memory never written reads as zero.
using System.Collections.Concurrent;

namespace S7.Net
{
    public class Plc
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<(DataType, int), byte[]>> Devices = new();

        private readonly ConcurrentDictionary<(DataType, int), byte[]> _memory;

        private readonly string _ip;

        public bool IsConnected { get; private set; }

        public Plc(CpuType cpu, string ip, int port, short rack, short slot)
        {
            _ip = ip;
            _memory = Devices.GetOrAdd($"{ip}:{port}", _ => new());
        }

        public void Open() => IsConnected = true;

        public void Close() => IsConnected = false;

        /// <summary>Reads count bytes of the area (db is the block number of DataBlock) from startByteAdr.</summary>
        public byte[] ReadBytes(DataType dataType, int db, int startByteAdr, int count)
        {
            EnsureOpen();
            var result = new byte[count];
            lock (_memory)
            {
                var area = _memory.GetOrAdd((dataType, db), _ => Array.Empty<byte>());
                if (startByteAdr < area.Length)
                    Array.Copy(area, startByteAdr, result, 0, Math.Min(count, area.Length - startByteAdr));
            }
            return result;
        }

        /// <summary>Writes the bytes into the area (db is the block number of DataBlock) from startByteAdr.</summary>
        public void WriteBytes(DataType dataType, int db, int startByteAdr, byte[] value)
        {
            EnsureOpen();
            lock (_memory)
            {
                var area = _memory.GetOrAdd((dataType, db), _ => Array.Empty<byte>());
                if (area.Length < startByteAdr + value.Length)
                    Array.Resize(ref area, startByteAdr + value.Length);
                Array.Copy(value, 0, area, startByteAdr, value.Length);
                _memory[(dataType, db)] = area;
            }
        }

        private void EnsureOpen()
        {
            if (!IsConnected)
                throw new InvalidOperationException($"PLC {_ip} is not connected");
        }
    }
}
