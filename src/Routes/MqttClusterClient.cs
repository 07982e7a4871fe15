/*
 * Keeps one MQTT 5 connection for a cluster route. It publishes messages by wrapping each one's
 * topic, payload, QoS and retain flag into a binary envelope with a fresh id and an expiry time,
 * sent to a topic named after the route. StartAsync builds the options, including TLS and an
 * optional client certificate, attaches handlers and connects; connection errors are only logged.
 * When an established connection drops, the disconnect handler runs the retry loop, which calls
 * StartAsync again until the client reports itself connected or the configured attempts run out.
 * StopAsync unhooks the disconnect handler before disconnecting.
 */
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TalroTix.Station;
using System.Text;
namespace TalroTix.Routes
{
    public class MqttClusterClient
    {
        private readonly MqttClusterConfig _config;
        private readonly string _routeName;
        /// <summary>
        /// Replaced by a new client on every StartAsync call, including each retry. It is null
        /// until the first call, which PublishClusterMessage checks for.
        /// </summary>
        private IMqttClient _mqttClient;
        public MqttClusterClient(MqttClusterConfig config, string routeName)
        {
            _config = config;
            _routeName = routeName;
        }
        /// <summary>
        /// Each call creates a new client and attaches both handlers to it.
        /// </summary>
        public async Task StartAsync()
        {
            try
            {
                var factory = new MqttFactory();
                _mqttClient = factory.CreateMqttClient();
                MqttClientOptionsBuilder optionsBuilder = new MqttClientOptionsBuilder()
                 .WithTcpServer(_config.BrokerAddress, _config.BrokerPort, AddressFamily.Unspecified)
                 .WithCredentials(_config.Username, _config.Password)
                 .WithClientId(_config.ClientId)
                 .WithCleanSession(true)
                 .WithProtocolVersion(MqttProtocolVersion.V500);
                if (_config.UseTls)
                {
                    // AllowUntrustedCertificates turns on all three relaxations together, and TLS
                    // is pinned to version 1.2.
                    var tlsParameters = new MqttClientOptionsBuilderTlsParameters
                    {
                        UseTls = true,
                        SslProtocol = SslProtocols.Tls12,
                        AllowUntrustedCertificates = _config.AllowUntrustedCertificates,
                        IgnoreCertificateChainErrors = _config.AllowUntrustedCertificates,
                        IgnoreCertificateRevocationErrors = _config.AllowUntrustedCertificates
                    };
                    if (_config.AllowUntrustedCertificates == false)
                    {


                        // Certificates first holds the configured trust certificates; if a client
                        // certificate loads below, this list is replaced by one holding only that
                        // certificate.
                        tlsParameters.Certificates = _config.Certificates
                            .Select(cert => new X509Certificate2(cert))
                            .ToList();
                        // After rejecting a host name mismatch, validation builds a chain that
                        // trusts only config.Certificates as roots, with no revocation check and
                        // no URL fetching. Certificates must be non-null when untrusted
                        // certificates are not allowed, since both the list above and this loop
                        // enumerate it.
                        tlsParameters.CertificateValidationHandler = context =>
                        {
                            // Custom certificate validation logic.
                            var chain = new X509Chain();
                            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                            chain.ChainPolicy.VerificationTime = DateTime.Now;
                            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 0);
                            foreach (var cert in _config.Certificates)
                            {
                                chain.ChainPolicy.CustomTrustStore.Add(new X509Certificate2(cert));
                            }
                            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                            // This check runs after the trust store is filled but before the chain
                            // is built, and it refuses without logging.
                            if ((context.SslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                            {
                                return false;
                            }
                            var certificate = new X509Certificate2(context.Certificate);
                            var isValid = chain.Build(certificate);
                            if (!isValid)
                            {
                                foreach (var chainStatus in chain.ChainStatus)
                                {
                                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                                        "Certificate Validation", "Chain error", chainStatus.StatusInformation.Trim() ?? "");
                                }
                                return isValid;
                            }
                            return isValid;
                        };
                    }
                    // If the file is missing, it is skipped silently and the connection continues
                    // without a client certificate.
                    if (!string.IsNullOrEmpty(_config.ClientCertificatePath) && File.Exists(_config.ClientCertificatePath))
                    {
                        try
                        {
                            X509Certificate2 clientCertificate;
                            if (string.IsNullOrEmpty(_config.ClientKeyPassword))
                            {
                                // A null key path means the private key is read from the
                                // certificate PEM itself; this method reads no separate key path.
                                clientCertificate = X509Certificate2.CreateFromPemFile(_config.ClientCertificatePath, null);
                            }
                            else
                            {
                                clientCertificate = X509Certificate2.CreateFromEncryptedPemFile(
                                    _config.ClientCertificatePath,
                                    _config.ClientKeyPassword,
                                    null
                                );
                            }
                            // A certificate without a private key cannot authenticate the client,
                            // so it is refused here. The throw falls to the generic catch below,
                            // is logged and rethrown, and is finally swallowed by the outer catch.
                            if (!clientCertificate.HasPrivateKey)
                            {
                                throw new InvalidOperationException("The provided client certificate does not contain a private key.");
                            }
                            tlsParameters.Certificates = new List<X509Certificate2> { clientCertificate };
                            Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                                "Certificate Validation", "Client certificate", "loaded successfully for mTLS");
                        }
                        catch (CryptographicException cryptoEx)
                        {
                            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                                "Certificate Validation", "Client certificate", "Error loading client certificate: " + cryptoEx.Message);
                            // The wrapped exception also ends in the outer catch, so no connect is
                            // attempted.
                            throw new InvalidOperationException("Failed to load the client certificate. Please verify the PEM file and password.", cryptoEx);
                        }
                        catch (Exception ex)
                        {
                            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                                "Certificate Validation", "Client certificate", "Unexpected error while loading client certificate: " + ex.Message);
                            throw;
                        }
                    }
                    optionsBuilder.WithTls(tlsParameters);
                }
                var options = optionsBuilder.Build();
                // Handlers are attached before ConnectAsync so that a drop right after connecting
                // is seen.
                _mqttClient.ConnectedAsync += OnConnectedAsync;
                _mqttClient.DisconnectedAsync += OnDisconnectedAsync;
                await _mqttClient.ConnectAsync(options);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed rather than rethrown, so a caller such as
                // RetryConnectionAsync must check the connection state to see whether it failed.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    _routeName, "Connecting",
                    $"Error connecting to MQTT Broker {_config.BrokerAddress}: {ex.Message}");
            }
        }
        /// <summary>
        /// Nothing happens on connect; this client sends no subscriptions and only publishes.
        /// </summary>
        private Task OnConnectedAsync(MqttClientConnectedEventArgs e)
        {
            return Task.CompletedTask;
        }
        private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs e)
        {
            // This is fire and forget. The disconnect event returns at once while reconnection
            // runs in the background with no guard against overlapping attempts. A failed connect
            // attempt also ends here; the retry loop that made it goes on.
            if (!e.ClientWasConnected)
                return Task.CompletedTask;
            RetryConnectionAsync(_config);
            return Task.CompletedTask;
        }

        /// <summary>
        /// StartAsync swallows its own errors, so success is judged by IsConnected after each call,
        /// with five seconds passing after each failed attempt. Example: with ReconnectionRetries
        /// of 3 and the broker down, three attempts take about fifteen seconds before the failure
        /// is logged. A count of zero or less skips the loop and logs at once.
        /// </summary>
        private async Task RetryConnectionAsync(MqttClusterConfig config)
        {
            int retryCount = 0;
            int maxRetries = config.ReconnectionRetries;
            while (retryCount < maxRetries)
            {
                try
                {
                    await StartAsync();
                    if (_mqttClient != null && _mqttClient.IsConnected)
                    {
                        break;
                    }
                    retryCount++;
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
                catch (Exception ex)
                {
                    // Any exception that escapes StartAsync counts the same as a failed attempt.
                    retryCount++;
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
            }
            // The loop ends early only when a connection is established; otherwise this failure
            // log is reached after maxRetries attempts.
            if (retryCount >= maxRetries)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "MqttClusterClient", "RetryConnectionAsync", $"Failed to reconnect after {maxRetries} attempts.");
            }
        }
        /// <summary>
        /// Publishes a cluster message by constructing the binary package.
        /// </summary>
        public async Task PublishClusterMessage(string realTopic, byte[] realPayload, MqttQualityOfServiceLevel qos, bool retain)
        {
            // Does nothing, without logging, when the client is missing or not connected, so
            // messages sent during a reconnection are dropped. Publish errors are logged, not
            // thrown.
            if (_mqttClient != null && _mqttClient.IsConnected)
            {
                try
                {
                    // Generate the GUID and calculate expiry.
                    var messageGuid = Guid.NewGuid();
                    DateTime expiryUtc = DateTime.UtcNow;
                    // With MessageValiditySeconds of 30, the expiry is 300,000,000 ticks (30 ×
                    // 10,000,000 ticks per second) past the current UTC ticks.
                    expiryUtc = expiryUtc.AddSeconds(_config.MessageValiditySeconds);
                    var expiryTicks = expiryUtc.Ticks;
                    // Cast qos to byte.
                    byte qosValue = (byte)qos;
                    // Build the binary package.
                    var clusterPayload = BuildClusterPayload(messageGuid, expiryTicks, qosValue, retain, realTopic, realPayload);
                    // Each route name gets its own topic. The name is inserted as is, so a name
                    // containing '/' adds topic levels.
                    string clusterTopic = $"$SYS/Calrorel/Routes/Cluster/{_routeName}";
                    // The outer message is always QoS 0 and not retained; the caller's QoS and
                    // retain travel only inside the envelope.
                    var msg = new MqttApplicationMessageBuilder()
                        .WithTopic(clusterTopic)
                        .WithPayload(clusterPayload)
                        .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce)
                        .WithRetainFlag(false)
                        .Build();
                    await _mqttClient.PublishAsync(msg);
                }
                catch (Exception ex)
                {
                    await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                        "MqttClusterClient", "PublishClusterMessage", $"Failed to publish cluster message: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Builds a byte array with the following binary layout:
        /// [16 bytes]  : Message GUID
        /// [8 bytes]   : Expiry Ticks (UTC DateTime ticks)
        /// [1 byte]    : QoS
        /// [1 byte]    : Retain (0 for false, 1 for true)
        /// [4 bytes]   : Topic length (N)
        /// [N bytes]   : Topic (UTF8-encoded)
        /// [4 bytes]   : Payload length (M)
        /// [M bytes]   : Payload
        /// </summary>
        private static byte[] BuildClusterPayload(Guid guid, long expiryTicks, byte qos, bool retain, string topic, byte[] payload)
        {
            // Lengths are UTF-8 byte counts, not character counts; "é", for example, adds 2 bytes.
            byte[] topicBytes = Encoding.UTF8.GetBytes(topic);
            int topicLen = topicBytes.Length;
            int payloadLen = payload?.Length ?? 0;
            // Total length: 16 (Guid) + 8 (Ticks) + 1 (QoS) + 1 (Retain) + 4 (TopicLen) + topicLen + 4 (PayloadLen) + payloadLen
            int totalLen = 16 + 8 + 1 + 1 + 4 + topicLen + 4 + payloadLen;
            // Worked example: topic "a/b" (3 bytes) and a 5-byte payload give 16+8+1+1+4+3+4+5 =
            // 42 bytes. The topic length sits at offset 26, the topic at 30 to 32, the payload
            // length at 33 and the payload at 37 to 41.
            byte[] packetBytes = new byte[totalLen];
            Span<byte> span = packetBytes.AsSpan();
            // Write GUID (16 bytes)
            guid.TryWriteBytes(span.Slice(0, 16));
            // The GUID uses the same byte order as ToByteArray, so passing these 16 bytes to the
            // Guid byte-array constructor returns the same id.
            int offset = 16;
            // Write Expiry Ticks (8 bytes, little-endian)
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(offset, 8), expiryTicks);
            // Little-endian is written explicitly, so the layout is the same on any host.
            offset += 8;
            // Write QoS (1 byte)
            span[offset] = qos;
            offset += 1;
            // Write Retain flag (1 byte)
            span[offset] = retain ? (byte)1 : (byte)0;
            offset += 1;
            // Write topic length (4 bytes, 32-bit little-endian)
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), topicLen);
            offset += 4;
            // Write the topic (N bytes)
            topicBytes.CopyTo(span.Slice(offset, topicLen));
            offset += topicLen;
            // Write payload length (4 bytes, 32-bit little-endian)
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), payloadLen);
            offset += 4;
            // Write the payload (M bytes)
            if (payloadLen > 0)
            {
                // A null payload was counted as length 0 above, so nothing is copied and the
                // envelope ends at the payload length field.
                payload.CopyTo(span.Slice(offset, payloadLen));
            }
            return packetBytes;
        }
        /// <summary>
        /// Unhooks the disconnect handler first so the deliberate disconnect does not start a retry
        /// loop, then disconnects and disposes the client. Errors are logged, not thrown.
        /// </summary>
        public async Task StopAsync()
        {
            try
            {
                if (_mqttClient != null)
                {
                    _mqttClient.DisconnectedAsync -= OnDisconnectedAsync;
                    await _mqttClient.DisconnectAsync();
                    _mqttClient.Dispose();
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "MqttClusterClient", "Disconnecting", $"Error disconnecting: {ex.Message}");
            }
        }
    }
}
