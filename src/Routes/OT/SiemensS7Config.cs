/*
 * Holds the settings for one Siemens S7 connection: address, CPU type, rack, slot, port and
 * connection type. It also holds the retry count and interval, the refresh period in milliseconds,
 * and the read and write timeouts.
 */
using S7.Net;
using ModelContextProtocol.Server;

namespace TalroTix.Routes.OT
{
    public class SiemensS7Config
    {
        public short Rack { get; set; }
        public string IP { get; set; } = "192.168.0.1";
        public CpuType CpuType { get; set; } = CpuType.S71200;
        public short Slot { get; set; } = 1;
        public int Port { get; set; } = 102;
        public S7ConnectionType ConnectionType { get; set; } = S7ConnectionType.PG;

        public int RetryAttempts { get; set; } = 3;
        public int RetryTimeInSeconds { get; set; } = 5;
        public int RefreshTimeInMilliseconds { get; set; } = 1000;
        public int ReadTimeout { get; set; } = 5000;
        public int WriteTimeout { get; set; } = 5000;
    }
}
