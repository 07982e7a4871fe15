/*
 * Holds the settings for an OpenSearch connection: base URL, index, username and password, plus
 * two TLS switches, where SSL defaults to on and ignoring certificate errors defaults to off.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using TalroTix.LOT;
using TalroTix.Routes.Base;
using TalroTix.Station;
using static TalroTix.Station.Logger;

namespace TalroTix.Routes
{
    /// <summary>
    /// Configuration for OpenSearch connection
    /// </summary>
    public class OpenSearchConfig
    {
        public string BaseUrl { get; set; }
        public string IndexName { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool UseSsl { get; set; } = true;
        public bool IgnoreCertificateErrors { get; set; } = false;
    }
}
