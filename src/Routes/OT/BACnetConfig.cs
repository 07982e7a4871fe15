/*
 * Mutable settings bag for a BACnet route; every property except Transport starts with a default,
 * so a bare new instance already holds a full set of values.
 */
namespace TalroTix.Routes.OT
{
    public class BACnetConfig
    {
        public string IP { get; set; } = "192.168.1.1";
        /// <summary>
        /// 47808 is the standard BACnet/IP UDP port.
        /// </summary>
        public int Port { get; set; } = 47808;
        public string ComPort { get; set; } = "COM1";
        public int BaudRate { get; set; } = 38400;
        public byte MstpNodeId { get; set; } = 1;
        public uint DeviceId { get; set; } = 1;
        public int Timeout { get; set; } = 3; // seconds
        public int Retries { get; set; } = 3;
        public int DiscoveryTimeout { get; set; } = 5; // seconds
        public byte WritePriority { get; set; } = 8;
        public int MaxApdu { get; set; } = 1476;

        /// <summary>
        /// With no initializer, Transport starts at its enum's zero value until a caller sets it.
        /// </summary>
        public BACnetTransport Transport { get; set; }
        public int LocalPort { get; set; } = 0;
        public bool DirectIp { get; set; } = false;

        public bool AlarmsEnabled { get; set; } = false;
        public string AlarmTopic { get; set; } = string.Empty;
        public bool CovConfirmed { get; set; } = false;
        public uint CovLifetime { get; set; } = 300;
        public uint LocalDeviceId { get; set; } = 0;
    }
}
