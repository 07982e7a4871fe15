/*
 * Holds the connection settings for an MQTT broker: address, credentials, TLS and
 * client-certificate options, and two integer limits that default to 30 seconds and 20 retries.
 * 1883 is the standard unencrypted MQTT port.
 */
using System.Collections.Generic;

namespace TalroTix.Routes
{

    public class MqttClusterConfig
    {
        public string BrokerAddress { get; set; }
        public int BrokerPort { get; set; } = 1883;
        public string ClientId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string SecretKey { get; set; }

        public bool UseTls { get; set; }
        public bool AllowUntrustedCertificates { get; set; }
        public List<byte[]> Certificates { get; set; }
        public string ClientCertificatePath { get; set; }
        public string ClientKeyPath { get; set; }
        public string ClientKeyPassword { get; set; }

        public int MessageValiditySeconds { get; set; } = 30;
        public int ReconnectionRetries { get; set; } = 20;
    }
}
