/*
 * Keeps an MQTT 5 connection to a cluster broker, optionally over TLS 1.2 with a client
 * certificate and CA-bundle chain checks, and forwards messages to it wrapped in a binary envelope
 * on a per-route topic. StartAsync builds a fresh client and its options, then connects. The
 * Connected and Disconnected handlers update the shared RouteStatus, and an unexpected disconnect
 * starts RetryConnectionAsync, which calls StartAsync again up to the configured count, pausing 5
 * seconds after each failure. PublishClusterMessage returns without sending while no client is
 * connected; otherwise it packs the original topic, payload, QoS and retain flag with
 * BuildClusterPayload. StopAsync sets _stopped before disconnecting, so the disconnect event it
 * causes starts no retry.
 */
using TalroTix.Station;
using TalroTix.Routes.Base;
using MQTTnet;
using MQTTnet.Protocol;
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace TalroTix.Routes.Structural
{
    public class MqttClusterClient : IMonitoredRoute
    {
        private readonly MqttClusterConfig _config;
        /// <summary>
        /// Null until the first StartAsync, which PublishClusterMessage and StopAsync check for;
        /// each StartAsync call, retries included, replaces it with a new client.
        /// </summary>
        private IMqttClient _mqttClient;
        private readonly string _routeName;
        // Set by StopAsync, so the disconnect it causes starts no reconnection.
        private bool _stopped;

        public string Name => _routeName;
        /// <summary>
        /// Shared by the event handlers, the retry loop, publishing and StopAsync to record
        /// connection state, successes and errors.
        /// </summary>
        public RouteStatus Status { get; } = new(20);

        public MqttClusterClient(MqttClusterConfig config, string routeName)
        {
            _config = config;
            _routeName = routeName;
        }

        public async Task StartAsync()
        {
            try
            {
                // create client
                var factory = new MqttClientFactory();
                // A new client is created on every call, so each retry attempt connects with its
                // own client and attaches the handlers to it.
                _mqttClient = factory.CreateMqttClient();

                // configure client options
                var options = new MqttClientOptionsBuilder()
                    .WithTcpServer(_config.BrokerAddress, _config.BrokerPort, AddressFamily.Unspecified)
                    .WithCredentials(_config.Username, _config.Password)
                    .WithClientId(_config.ClientId)
                    .WithCleanSession(true)
                    .WithProtocolVersion(MQTTnet.Formatter.MqttProtocolVersion.V500);

                // use tls/ssl if the certificates are provided
                if (_config.UseTls)
                {
                    // Stays null when no Certificates are configured; the validation branch below
                    // treats null the same as an empty list.
                    var caCerts = _config.Certificates?.Select(
                        cert => new X509Certificate2(cert)).ToList();

                    // client certificates (for mTLS authentication)
                    var clientCerts = new List<X509Certificate2>();
                    // A client certificate is offered only when a path is set and the file exists;
                    // otherwise the connection goes ahead without one.
                    if (!string.IsNullOrEmpty(_config.ClientCertificatePath) &&
                        File.Exists(_config.ClientCertificatePath))
                    {
                        try
                        {
                            clientCerts.Add(MqttBridgeClient.LoadClientCertificate(
                                _config.ClientCertificatePath,
                                _config.ClientKeyPath,
                                _config.ClientKeyPassword));
                        }
                        catch (System.Security.Cryptography.CryptographicException ex)
                        {
                            _ = Logger.LogEventAsync(
                                Logger.Level.Warning, Logger.Outcome.Fail,
                                "Certificate Validation",
                                "Client certificate",
                                $"Error loading client certificate: {ex.Message}");
                            // Crypto failures are turned into an InvalidOperationException with
                            // setup guidance; the outer catch of StartAsync logs it again and
                            // rethrows it.
                            throw new InvalidOperationException(
                                "Failed to load the client certificate. Verify CLIENT_CERT_PATH points to a valid PEM certificate, CLIENT_KEY_PATH (if set) points to the matching private key, and CLIENT_CERT_PASS is correct if the key is encrypted.",
                                ex);
                        }
                        catch (Exception ex)
                        {
                            _ = Logger.LogEventAsync(
                                Logger.Level.Warning, Logger.Outcome.Fail,
                                "Certificate Validation",
                                "Client certificate",
                                $"Unexpected error while loading client certificate: {ex.Message}");
                            throw;
                        }
                    }
                    
                    options.WithTlsOptions(tls =>
                    {
                        // Only TLS 1.2 is enabled for the handshake.
                        tls.WithSslProtocols(SslProtocols.Tls12);
                        
                        // configure client certificates for mTLS
                        if (clientCerts.Count > 0)
                        {
                            tls.WithClientCertificates(clientCerts);
                        }

                        // only one behavior at a time: trust anything, or chain against
                        // a CA bundle.
                        if (_config.AllowUntrustedCertificates)
                        {
                            // AllowUntrustedCertificates wins over any CA bundle: every server
                            // certificate is accepted.
                            tls.WithCertificateValidationHandler(_ => true);
                        }
                        else if (caCerts != null && caCerts.Count > 0)
                        {
                            tls.WithCertificateValidationHandler(context =>
                            {
                                // A host name mismatch is rejected at once; other platform policy
                                // errors, such as an unknown root, are left to the custom chain
                                // build below.
                                if ((context.SslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                                    return false;
                                var chain = new X509Chain();
                                // Revocation is not checked, and URL retrieval has a zero timeout.
                                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                                chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                                chain.ChainPolicy.VerificationTime = DateTime.Now;
                                chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 0);

                                foreach (var caCert in caCerts)
                                {
                                    chain.ChainPolicy.CustomTrustStore.Add(caCert);
                                }

                                // CustomRootTrust makes the chain valid only if it ends at one of
                                // the configured CA certificates rather than the system store.
                                chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                                var x509Cert = new X509Certificate2(context.Certificate);
                                // Build returns false on any chain problem; each reported status
                                // is then logged as a warning and the certificate is rejected.
                                var isValid = chain.Build(x509Cert);

                                if (!isValid)
                                {
                                    foreach (var chainStatus in chain.ChainStatus)
                                    {
                                        Logger.LogEventAsync(
                                            Logger.Level.Warning, Logger.Outcome.Fail,
                                            "Certificate Validation",
                                            "Chain error", chainStatus.StatusInformation.Trim() ?? "");
                                    }
                                }
                                return isValid;
                            });
                        }
                        // else: fall back to MQTTnet's default validation, which for
                        // WithTcpServer() is the system trust store.
                    });
                }

                // Built after the TLS block so the TLS settings and validation handler are part of
                // the options.
                var mqttClientOptions = options.Build();

                // attach to client events
                _mqttClient.ConnectedAsync += OnConnectedAsync;
                // Handlers are attached before ConnectAsync so this attempt's Connected event is
                // seen.
                _mqttClient.DisconnectedAsync += OnDisconnectedAsync;                

                // start MQTT Client connection
                await _mqttClient.ConnectAsync(mqttClientOptions);
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, _routeName, "Connecting", $"Error connecting to MQTT Broker {_config.BrokerAddress}: {ex.Message}");
                // Rethrown so RetryConnectionAsync counts the attempt and waits before the next.
                throw;
            }
        }

        // MQTT Client events

        private Task OnConnectedAsync(MqttClientConnectedEventArgs e)
        {
            Status.RecordConnected();
            return Task.CompletedTask;
        }

        private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs e)
        {
            // A failed connect attempt also ends here; the retry loop that made it goes on.
            if (_stopped || !e.ClientWasConnected)
                return Task.CompletedTask;
            Status.RecordDisconnected();
            // kick off retry loop, fire and forget
            _ = RetryConnectionAsync(_config);
            return Task.CompletedTask;
        }

        /// <summary>
        /// With ReconnectionRetries = 3 and a broker that stays down, StartAsync runs three times,
        /// each failure is followed by a 5-second delay, so about 15 seconds pass before the final
        /// disconnected record and log. A count of zero or less skips the loop and goes straight to
        /// that record and log.
        /// </summary>
        private async Task RetryConnectionAsync(MqttClusterConfig config)
        {
            Status.RecordReconnecting();
            int retryCount = 0;
            int maxRetries = config.ReconnectionRetries;

            while (retryCount < maxRetries)
            {
                try
                {
                    // On success, the new client's Connected event records the connection; if it
                    // drops later, its handler starts a new loop.
                    await StartAsync();
                    return;
                }
                catch (Exception)
                {
                    retryCount++;
                    Status.RecordError();
                }

                await Task.Delay(5000);
            }

            Status.RecordDisconnected();
            await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                "MqttClusterClient", "RetryConnectionAsync",
                $"Failed to reconnect after {maxRetries} attempts.");
        }
        #region MQTT Cluster Client Publishing

        /// <summary>
        /// The qos and retain arguments are not applied to the outgoing message; they are carried
        /// inside the envelope for the receiver.
        /// </summary>
        public async Task PublishClusterMessage(string realTopic, byte[] realPayload, MqttQualityOfServiceLevel qos, bool retain)
        {
            if (_mqttClient is null || !_mqttClient.IsConnected)
                return;

            try
            {
                // calculate expiry as absolute UTC ticks
                var expiryTicks = DateTime.UtcNow.AddSeconds(_config.MessageValiditySeconds).Ticks;

                // encode cluster envelope
                var encodedPayload = BuildClusterPayload(Guid.NewGuid(), expiryTicks, (byte)qos, retain, realTopic, realPayload);

                // One topic per route, built from the route name.
                var clusterTopic = $"$SYS/Calrorel/Routes/Cluster/{_routeName}";

                var clusterMessage = new MqttApplicationMessageBuilder()
                    .WithTopic(clusterTopic)
                    .WithPayload(encodedPayload)
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce)
                    .WithRetainFlag(false)
                    .Build();

                await _mqttClient.PublishAsync(clusterMessage);
                // Success is recorded only after PublishAsync completes without throwing.
                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                Status.RecordError();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail,
                    "MqttClusterClient", "PublishClusterMessage",
                    $"Failed to publish cluster message: {ex.Message}");
            }

        }

        /// <summary>
        /// Layout: 16-byte identifier, 8-byte expiry ticks, 1-byte QoS, 1-byte retain flag (1 or
        /// 0), 4-byte topic length, topic UTF-8 bytes, 4-byte payload length, payload bytes;
        /// integers are little-endian. For topic "a/b" (3 bytes) and a 10-byte payload the buffer
        /// is 16+8+1+1+4+3+4+10 = 47 bytes.
        /// </summary>
        private static byte[] BuildClusterPayload(Guid guid, long expiryTicks, byte qos, bool retain, string topic, byte[] payload)
        {
            var topicBytes = System.Text.Encoding.UTF8.GetBytes(topic);
            var topicLen = topicBytes.Length;
            // A null payload is encoded as length 0 with no payload bytes.
            var payloadLen = payload?.Length ?? 0;

            // 34 fixed bytes plus the topic and payload; the offsets below must add up to this
            // size exactly.
            var buffer = new byte[16 + 8 + 1 + 1 + 4 + topicLen + 4 + payloadLen];
            var span = buffer.AsSpan();
            int offset = 0;

            // identifier -> 16 bytes
            guid.TryWriteBytes(span.Slice(offset, 16));
            // The slice is exactly 16 bytes, the size TryWriteBytes needs.
            offset += 16;

            // message expiry timestamp as absolute UTC ticks -> 8 bytes
            BinaryPrimitives.WriteInt64LittleEndian(span.Slice(offset, 8), expiryTicks);
            offset += 8;

            // QoS -> 1 byte
            span[offset] = qos;
            offset += 1;

            // retain flag -> 1 byte
            span[offset] = retain ? (byte)1 : (byte)0;
            offset += 1;

            // topic length (4 bytes, little-endian)
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), topicLen);
            offset += 4;
            // topic bytes
            topicBytes.CopyTo(span.Slice(offset, topicLen));
            offset += topicLen;

            // payload length (4 bytes, little-endian)
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), payloadLen);
            offset += 4;
            // payload bytes
            if (payloadLen > 0)
                payload.CopyTo(span.Slice(offset, payloadLen));

            return buffer;
        }
        #endregion

        public async Task StopAsync()
        {
            // Set before DisconnectAsync so OnDisconnectedAsync ignores the disconnect this
            // causes.
            _stopped = true;
            try
            {
                if (_mqttClient != null)
                {
                    await _mqttClient.DisconnectAsync();
                    // Disposed after disconnecting; a later StartAsync creates a new client
                    // anyway.
                    _mqttClient.Dispose();
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MqttClusterClient", "Disconnecting", $"Error disconnecting: {ex.Message}");
            }
            finally
            {
                // In finally, so the status reads disconnected even when disconnecting threw.
                Status.RecordDisconnected();
            }
        }
    }
}
