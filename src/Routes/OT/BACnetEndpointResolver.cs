/*
 * Turns a BACnet endpoint string into an IPv4 address string. The input is trimmed first. A
 * numeric address is checked for address family and returned through IPAddress.ToString. Anything
 * else goes to DNS, and the first IPv4 result is used. Blank input, an IPv6 literal, or a name
 * with no IPv4 address in the DNS result all throw.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace TalroTix.Routes.OT
{
    /// Resolve a BACnet endpoint string to a literal IPv4 address. Accepts either (a) a numeric
    /// IPv4 (returned verbatim) or (b) a hostname (DNS-resolved).
    public static class BACnetEndpointResolver
    {
        public static async Task<string> ResolveIPv4Async(string hostOrIp)
        {
            if (string.IsNullOrWhiteSpace(hostOrIp))
                throw new ArgumentException("IP or HOST must be set for BACnet/IP.", nameof(hostOrIp));

            var trimmed = hostOrIp.Trim();
            if (IPAddress.TryParse(trimmed, out var parsed))
            {
                if (parsed.AddressFamily == AddressFamily.InterNetwork) return parsed.ToString();
                // An IPv6 literal is rejected here instead of falling through to a DNS lookup.
                throw new ArgumentException($"BACnet/IP requires an IPv4 address; '{trimmed}' is {parsed.AddressFamily}.", nameof(hostOrIp));
            }

            var addresses = await Dns.GetHostAddressesAsync(trimmed).ConfigureAwait(false);
            // When DNS returns several IPv4 addresses, their order decides which one is used.
            var ipv4 = Array.Find(addresses, a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ipv4 != null) return ipv4.ToString();

            var families = string.Join(", ", addresses.Select(a => a.AddressFamily).Distinct());
            throw new InvalidOperationException($"No IPv4 address found for BACnet host '{trimmed}' (DNS returned: {families}).");
        }
    }
}
