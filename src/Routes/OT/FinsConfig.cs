/*
 * Holds connection and polling settings for a FINS route: target IP and port, local and remote
 * node bytes, timeout, retry count and polling interval, plus the FinsProtocol instance the route
 * uses.
 */
using TalroTix.Station;
using Microsoft.AspNetCore.Mvc;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net.Sockets;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes.OT
{
    public class FinsConfig
    {
        public string IP { get; set; } = "192.168.100.201";
        public int Port { get; set; } = 9600;
        public byte LocalNode { get; set; } = 0xB0;
        public byte RemoteNode { get; set; } = 0xC9;
        public int Timeout { get; set; } = 5;
        public int Retries { get; set; } = 5;
        public int Polling { get; set; } = 200;

        // FINS suuporrt
        public FinsProtocol Protocol { get; set; }
    }
}
