using System.Linq.Expressions;
using TalroTix.Helpers;
using TalroTix.Station;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalroTix.Users;
using Newtonsoft.Json;
using MQTTnet;
using MQTTnet.AspNetCore;
using MQTTnet.Server; 

namespace TalroTix.MQTT
{
    /// <summary>
    /// MQTT Broker Configuration. Serialized as JSON file with property names matching
    /// the C# property names exactly.
    /// </summary>
    public class MqttServiceConfiguration
    {
        public string Name { get; set; }

        public string ProjectPath { get; set; }
        /// <summary>
        /// When true, broker logs are written as JSON to stdout.
        /// </summary>
        public bool CloudLogging { get; set; } = false;

        /// <summary>
        /// Optional: path to a plaintext users JSON file (JSON array of MQTTUser objects).
        /// When set and readable, the broker uses these users at startup instead of the encrypted store.
        /// </summary>
        public string? UsersFile { get; set; } = null;

        /// <summary>
        /// Optional: path to an .envs directory.
        /// </summary>
        public string? EnvsPath { get; set; } = null;

        /// <summary>
        /// Optional: path to a secrets directory.
        /// </summary>
        public string? SecretsPath { get; set; } = null;

        public bool FullDebugLog { get; set; } = false;
        public bool AnonymousLogin { get; set; } = false;
        public string BindIPForMQTT { get; set; }
        public string BindIPForMQTTwithTls { get; set; }
        public string BindIpForWebSockets { get; set; }
        public string BindIpForWebSocketsTls { get; set; }
        public string ServerCertificatePath { get; set; }
        public string ServerCertificateKeyPath { get; set; }
        public string? ServerCertificatePassword { get; set; }
        public string RootCACertificatePath { get; set; }
        public string ClientCertificateSourcePath { get; set; }
        public bool ClientCertificationValidation { get; set; }
        public string ClientCertificateRevocationListPath { get; set; }
        public bool CheckCertificateRevokationList { get; set; }
        public bool CheckCertificateChainValidation { get; set; }
        public bool ResendRetainTopics { get; set; }
        public int Port { get; set; } = 1883;
        public int TlsPort { get; set; } = 8883;
        public int WebsocketPortTls { get; set; } = 443;
        public int WebsocketPort { get; set; } = 5000;
        public int MaxPendingMessagesPerClient { get; set; } = 20000;

        /// <summary>
        /// When true, client sessions are not persisted.
        /// Default is FALSE (persistent sessions allowed).
        /// </summary>
        public bool CleanSession { get; set; } = false;

        /// <summary>
        /// Session expiry interval in seconds.
        /// </summary>
        public uint SessionExpiryInterval { get; set; } = 0;

        /// <summary>
        /// Validates that values in the configuration are valid before loading 
        /// </summary>
        /// <exception cref="Exception">Throws exceptions if any value is wrongly written</exception>
        /// <returns>True if configuration is valid to be loaded</returns>
        public bool IsValidToLoad()
        {
            // Validates the global Config.MQTTConfig, not this instance, so it must be assigned
            // before this is called. All errors are collected first so a single exception reports
            // every bad value at once.
            var errors = new List<string>();
            var port = Config.MQTTConfig.Port;
            // Ports must fall in 1..65535; zero and negatives are rejected along with anything
            // above ushort.MaxValue.
            if (port <= 0 || port > ushort.MaxValue) 
            {
                errors.Add($"The port {Config.MQTTConfig.Port} is invalid");
            }
            if(Helpers.Helpers.isIPAdress(Config.MQTTConfig.BindIPForMQTT) is false)
            {
                errors.Add($"The Bind IP {Config.MQTTConfig.BindIPForMQTT} for default protocol is invalid");
            }

            if(Helpers.Helpers.isIPAdress(Config.MQTTConfig.BindIPForMQTTwithTls) is false)
            {
                errors.Add($"The Bind IP {Config.MQTTConfig.BindIPForMQTTwithTls} for Encrypted protocol is invalid");
            }

            // Only the TLS WebSocket bind address is checked here; the plain WebSocket address and
            // WebsocketPort are not validated on load.
            if(Helpers.Helpers.isIPAdress(Config.MQTTConfig.BindIpForWebSocketsTls) is false)
            {
                errors.Add($"The Bind IP {Config.MQTTConfig.BindIpForWebSocketsTls} for websockets protocol is invalid");
            }

            port = Config.MQTTConfig.TlsPort;
            if (port <= 0 || port > ushort.MaxValue)
            {
                errors.Add($"The TLS port {Config.MQTTConfig.TlsPort} is invalid");
            }

            port = Config.MQTTConfig.WebsocketPortTls;
            if (port <= 0 || port > ushort.MaxValue)
            {
                errors.Add($"The Websocket TLS port {Config.MQTTConfig.WebsocketPortTls} is invalid");
            }

            // MaxPendingMessagesPerClient must lie in 1..100000; the default of 20000 passes.
            if (Config.MQTTConfig.MaxPendingMessagesPerClient <= 0)
            {
                errors.Add($"MaxPendingMessagesPerClient must be greater than 0 (current: {Config.MQTTConfig.MaxPendingMessagesPerClient})");
            }

            if (Config.MQTTConfig.MaxPendingMessagesPerClient > 100000)
            {
                errors.Add($"MaxPendingMessagesPerClient must not exceed 100000 (current: {Config.MQTTConfig.MaxPendingMessagesPerClient})");
            }


            
            // Validate only certificate files that are set in the configuration
            if (!string.IsNullOrWhiteSpace(Config.MQTTConfig.ServerCertificatePath) && !System.IO.File.Exists((string?)Config.MQTTConfig.ServerCertificatePath))
            {
                // Certificate problems are only logged at Information level and never added to
                // errors, so a missing certificate file or password does not stop loading.
                Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Fail, "CertificateCheck", "The certificate path " + Config.MQTTConfig.ServerCertificatePath + " does not exist", "");
            }
            // Path.Exists accepts either a file or a directory for the client certificate source.
            if (!string.IsNullOrWhiteSpace(Config.MQTTConfig.ClientCertificateSourcePath) && (!System.IO.Path.Exists((string?)Config.MQTTConfig.ClientCertificateSourcePath)))
            {
                Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Fail, "CertificateCheck", "The certificate path " + Config.MQTTConfig.ClientCertificateSourcePath + " does not exist", "");
            }
            // A server certificate path without a password is reported, even though some
            // certificates need none.
            if (!string.IsNullOrWhiteSpace(Config.MQTTConfig.ServerCertificatePath) && string.IsNullOrWhiteSpace(Config.MQTTConfig.ServerCertificatePassword)) 
            {
                Logger.LogActionAsync(Logger.Level.Information, Logger.Outcome.Fail, "CertificateCheck", "The certificate password is not set", "");
            }

            if (errors.Any())
            {
                foreach(var e in errors)
                {
                    Logger.LogActionAsync(
                        Logger.Level.Fatal,
                        Logger.Outcome.Fail,
                        "ConfigLoad",
                        e, "");
                }
                // On any error this throws, so the method never returns false; callers checking
                // for false never see that branch.
                throw new Exception(string.Join("; ", errors));
            }
            return true;
        }

        /// <summary>
        /// Check if the config information provided is valid for creating the Broker's configuration. Validates only
        /// the IP addresses and ports due to the fact that certs and other fields are not 
        /// generated automatically.
        /// </summary>
        /// <returns></returns>
        public string IsConfigValidToBeCreated()
        {
            // Unlike IsValidToLoad, this returns a newline-separated error list instead of
            // throwing, and "OK!" when nothing failed.
            StringBuilder success = new StringBuilder();
            var port = Config.MQTTConfig.Port;
            if(port <= 0 || port > ushort.MaxValue)
            {
                success.AppendLine("The port is invalid");
            }
            port = Config.MQTTConfig.TlsPort;
            if(port <= 0 || port > ushort.MaxValue)
            {
                success.AppendLine("The TlsPort is invalid");
            }
            if(TalroTix.Helpers.Helpers.isIPAdress(Config.MQTTConfig.BindIPForMQTT) is false)
            {
                success.AppendLine("The Bind IP for default protocol is invalid");
            }
            if(TalroTix.Helpers.Helpers.isIPAdress(Config.MQTTConfig.BindIPForMQTTwithTls) is false)
            {
                success.AppendLine("The Bind IP for Encrypted protocol is invalid");
            }
            if(TalroTix.Helpers.Helpers.isIPAdress(Config.MQTTConfig.BindIpForWebSockets) is false)
            {
                success.AppendLine("The Bind IP for WebSocket protocol is invalid");
            }
            if(TalroTix.Helpers.Helpers.isIPAdress(Config.MQTTConfig.BindIpForWebSocketsTls) is false)
            {
                success.AppendLine("The Bind IP for Websocket Encrypted protocol is invalid");
            }
            // Callers must compare against the exact text "OK!" to detect success.
            return success.Length > 0 ? success.ToString() : "OK!";
        }


    }

    /// <summary>
    /// MQTT configuration globals.
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// Stays null until ConfigureServices assigns it; code reading it before then must handle
        /// null.
        /// </summary>
        public static MqttServiceConfiguration MQTTConfig;

        /// <summary>
        /// Returns false both before the configuration is loaded and if reading the flag throws.
        /// </summary>
        public static bool isDebugFullLog()
        {
            try
            {
                // Guard against MQTTConfig being null before the configuration is loaded.
                return MQTTConfig?.FullDebugLog ?? false;
            }
            catch
            {
                return false;
            }
        }
    }
}
