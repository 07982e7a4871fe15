using System.Net.NetworkInformation;

namespace TalroTix.Station
{
    /// <summary>
    /// The station itself: its identity (kept in the station data file) and the network view used by
    /// the comms health checks.
    /// </summary>
    public class StationDevice
    {
        public Guid Id { get; set; }
        public List<string> LastProcessChecks { get; set; } = new List<string>();

        /// <summary>
        /// Gives a new station its identity; an existing Id is kept.
        /// </summary>
        public void Refresh()
        {
            if (Id == Guid.Empty)
                Id = Guid.NewGuid();
        }

        public List<IpListener> GetAllTCPListeners()
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
                .Select(ep => new IpListener { Address = ep.Address.ToString(), Port = ep.Port })
                .ToList();
        }

        public List<IpListener> GetAllUDPListeners()
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners()
                .Select(ep => new IpListener { Address = ep.Address.ToString(), Port = ep.Port })
                .ToList();
        }

        public List<IpActiveConnection> GetAllActiveConnections()
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                .Select(c => new IpActiveConnection
                {
                    State = c.State.ToString(),
                    RemoteEndPoint = c.RemoteEndPoint.ToString(),
                    LocalEndPoint = c.LocalEndPoint.ToString()
                })
                .ToList();
        }
    }

    public class IpListener
    {
        public string Address { get; set; }
        public int Port { get; set; }
    }

    public class IpActiveConnection
    {
        public string State { get; set; }
        public string RemoteEndPoint { get; set; }
        public string LocalEndPoint { get; set; }
    }
}
