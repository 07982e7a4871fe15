/*
 * Holds the connection settings for one MqttBridgeClient: broker endpoint, credentials, TLS
 * switches, trust roots and client certificate files.
 */
using MQTTnet;
using System;
using System.Collections.Generic;

namespace TalroTix.Routes
{
    public class MqttConfig
    {
        public string BrokerAddress { get; set; }
        public int BrokerPort { get; set; } = 1883;
        public string ClientId { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool UseTls { get; set; } = false;
        public bool AllowUntrustedCertificates { get; set; } = false;
        /// <summary>
        /// Certificate bytes used as the only trusted roots when UseTls is on and
        /// AllowUntrustedCertificates is off.
        /// </summary>
        public List<byte[]> Certificates { get; set; }
        public string ClientCertificatePath { get; set; }
        /// <summary>
        /// When left empty, the key is read from the certificate file.
        /// </summary>
        public string ClientKeyPath { get; set; }
        public string ClientKeyPassword { get; set; }
        public int ReconnectionRetries { get; set; } = 5;
        public bool Self { get; set; } = false;
        public Func<MqttClientCertificateValidationEventArgs, bool> CertificateValidationCallback { get; set; }
    }
}
