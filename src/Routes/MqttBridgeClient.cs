/*
 * Bridges messages between mapped MQTT topics. Each instance holds one broker connection, for
 * either the source side (subscribing to each mapping's source topic) or the destination side
 * (subscribing to its destination topic). StartAsync builds a fresh client from the config, hooks
 * the connect, disconnect and message handlers, and connects; each connect then resubscribes.
 * Incoming messages that pass the mapping filters are raised through OnMessageReceived. Publish
 * sends outgoing messages tagged with this client's id, so their echo is dropped on receipt. An
 * unexpected disconnect starts a short, guarded reconnection loop, which StopAsync suppresses by
 * setting the stopped flag first.
 */
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using System.Buffers;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TalroTix.Station;
using TalroTix.Routes.Base;
using System.Net.Sockets;
using System.Net.Security;

namespace TalroTix.Routes
{
    /// <summary>
    /// Connection state is exposed through Status, which each connection stage and each publish
    /// updates.
    /// </summary>
    public class MqttBridgeClient : IMonitoredRoute
    {
        /// <summary>
        /// Replaced with a new client on every StartAsync call, including each reconnection
        /// attempt. It is null until the first call, so a Publish made before StartAsync fails
        /// inside its try block and is counted as an error.
        /// </summary>
        private IMqttClient _mqttClient;
        /// <summary>
        /// Holds the caller's list itself, not a copy, so the subscription set and the receive
        /// filter both see later changes made through that list.
        /// </summary>
        private List<TopicMapping> _topicMappings;
        public MqttConfig _config;
        /// <summary>
        /// Raised with the topic and the payload as a byte array, once per mapping that accepts the
        /// topic.
        /// </summary>
        public event Action<string, byte[]> OnMessageReceived;
        /// <summary>
        /// Selects which side of each mapping this client handles, for both subscribing and
        /// filtering: source topics when true, destination topics when false.
        /// </summary>
        private bool _isSourceBroker;
        /// <summary>
        /// Keeps a second reconnection loop from starting while one runs; only RetryConnectionAsync
        /// sets and clears it.
        /// </summary>
        private bool _isRetryingConnection = false;
        /// <summary>
        /// Set after a connect succeeds; StopAsync only disconnects when it is true.
        /// </summary>
        private bool _isConnected = false;
        // Set by StopAsync, so the disconnect it causes starts no reconnection.
        private bool _stopped;
        public string Name => _config.ClientId;
        public RouteStatus Status { get; } = new RouteStatus(20);
        public MqttBridgeClient(MqttConfig config, List<TopicMapping> mappings, bool isSourceBroker)
        {
            _config = config;
            _topicMappings = mappings;
            _isSourceBroker = isSourceBroker;
        }
        /// <summary>
        /// Runs after every successful connect, including reconnections. The options ask for a
        /// clean start, so the broker keeps no subscriptions and they are sent again here. Distinct
        /// drops repeated filters: three mappings sharing source topic "a/#" yield a single filter.
        /// </summary>
        private async Task OnConnectedAsync(MqttClientConnectedEventArgs e)
        {
            var topicsToSubscribe = _isSourceBroker
                    ? _topicMappings.Select(m => m.SourceTopic).Distinct()
                    : _topicMappings.Select(m => m.DestinationTopic).Distinct();
            // An empty mapping list gives no filters, and the subscribe call is skipped, since an
            // MQTT subscribe request needs at least one topic filter.
            if (topicsToSubscribe.Any())
            {
                var subscribeOptionsBuilder = new MqttClientSubscribeOptionsBuilder();
                foreach (var topic in topicsToSubscribe)
                {
                    // QoS 0 here matches the QoS used by Publish, so delivery is at most once.
                    subscribeOptionsBuilder.WithTopicFilter(f =>
                        f.WithTopic(topic)
                         .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce));
                }
                var subscribeOptions = subscribeOptionsBuilder.Build();
                await _mqttClient.SubscribeAsync(subscribeOptions);
            }
        }
        /// <summary>
        /// Records the disconnect and starts reconnection unless StopAsync caused it, a loop is
        /// already running, or the client reports itself connected. The retry task is not awaited,
        /// so this handler returns at once while reconnection proceeds in the background.
        /// </summary>
        private Task OnDisconnectedAsync(MqttClientDisconnectedEventArgs e)
        {
            Status.RecordDisconnected();


            if (!_stopped && !_isRetryingConnection && !_mqttClient.IsConnected)
            {

                RetryConnectionAsync();
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Tries StartAsync up to two times, waiting five seconds after each failure; a success
        /// ends the loop early. Trace: both attempts throw, retryCount goes 0 to 1 to 2, about ten
        /// seconds pass, and the timeout is logged. Each attempt builds a new client, and any
        /// disconnect raised meanwhile is ignored because the guard flag is already set.
        /// </summary>
        private async Task RetryConnectionAsync()
        {
            if (_isRetryingConnection)
                return;
            _isRetryingConnection = true;
            Status.RecordReconnecting();
            int retryCount = 0;
            int maxRetries = 2;
            // Once StopAsync sets _stopped, the loop ends before the next attempt; retryCount may
            // then stay below maxRetries, and no timeout is logged.
            while (retryCount < maxRetries && !_stopped)
            {
                try
                {
                    await StartAsync();
                    break;
                }
                catch (Exception ex)
                {
                    retryCount++;
                    await Task.Delay(TimeSpan.FromSeconds(5));
                }
            }
            // True only when every attempt threw.
            if (retryCount >= maxRetries)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, _config.BrokerAddress, "Reconnection timed out", $"Failed to reconnect after {maxRetries} attempts.");
            }
            // Cleared after the loop so that a later disconnect can start a new reconnection.
            _isRetryingConnection = false;
        }
        /// <summary>
        /// Drops messages carrying this client's id in the bridge-origin user property, which
        /// Publish adds, so a message this client sent that returns through its own subscription is
        /// not forwarded again. Otherwise the event fires once per accepting mapping, so a topic
        /// accepted by two mappings is raised twice.
        /// </summary>
        private void HandleMessageReceived(MqttApplicationMessageReceivedEventArgs e)
        {
            var topic = e.ApplicationMessage.Topic;
            // The payload is copied into an array once, and that same array is passed to every
            // handler invocation.
            var payload = e.ApplicationMessage.Payload.ToArray();
            // Null when the message has no user properties or no bridge-origin entry; such
            // messages pass the check only when ClientId is set.
            string bridgeOrigin = e.ApplicationMessage.UserProperties?
                .FirstOrDefault(p => p.Name == "bridge-origin")?.Value;
            if (bridgeOrigin == _config.ClientId)
            {
                return;
            }
            foreach (TopicMapping mapping in _topicMappings)
            {
                // Uses the mapping's source or destination topic as the filter, chosen by
                // _isSourceBroker, matching what OnConnectedAsync subscribed to.
                if ((_isSourceBroker && TalroTix.Helpers.Helpers.IsAllowedTopic(mapping.SourceTopic, topic) == true) || (!_isSourceBroker && TalroTix.Helpers.Helpers.IsAllowedTopic(mapping.DestinationTopic, topic) == true))
                    OnMessageReceived?.Invoke(topic, payload);
            }
        }
        /// <summary>
        /// Creates a new client on each call, so handlers attach to that instance only. On failure
        /// the status is marked as an error, the address and port are logged, and the exception is
        /// rethrown, which lets RetryConnectionAsync count the attempt.
        /// </summary>
        public async Task StartAsync()
        {
            try
            {
                Status.RecordConnecting();
                var factory = new MqttClientFactory();
                _mqttClient = factory.CreateMqttClient();
                var options = BuildClientOptions(_config, _config.ClientId);
                // Handlers are attached before ConnectAsync, so the subscribing handler is in
                // place when the connection completes.
                _mqttClient.ConnectedAsync += OnConnectedAsync;
                _mqttClient.DisconnectedAsync += OnDisconnectedAsync;
                _mqttClient.ApplicationMessageReceivedAsync += e => { HandleMessageReceived(e); return Task.CompletedTask; };
                await _mqttClient.ConnectAsync(options);
                // Reached only when ConnectAsync returned without throwing.
                _isConnected = true;
                Status.RecordConnected();
            }
            catch (Exception ex)
            {
                Status.RecordError();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MQTT Broker", "Connecting",
                  $"The host is not reachable. Please verify the IP address, port, and network connectivity for  {_config.BrokerAddress}:{_config.BrokerPort}");
                throw;
            }
        }

        /// <summary>
        /// Connects once with the given settings and client id, then disconnects. Returns whether
        /// the connection succeeded within the timeout, and the error text when it did not.
        /// </summary>
        public static async Task<(bool Success, string Message)> TryConnectOnceAsync(MqttConfig config, TimeSpan timeout, string clientId)
        {
            // Static, so it touches no instance state. The timeout token bounds only the connect,
            // not the disconnect call, and a success returns a null message.
            try
            {
                using var client = new MqttClientFactory().CreateMqttClient();
                using var cts = new CancellationTokenSource(timeout);
                await client.ConnectAsync(BuildClientOptions(config, clientId), cts.Token);
                await client.DisconnectAsync();
                return (true, null);
            }
            catch (OperationCanceledException)
            {
                // Cancellation from the timeout token lands here; a 5 second timeout yields "...
                // timed out after 5 seconds."
                return (false, $"Connection to {config.BrokerAddress}:{config.BrokerPort} timed out after {timeout.TotalSeconds} seconds.");
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Loads a PEM client certificate with its private key, either from keyPath or from the
        /// certificate file itself, decrypting the key with password when one is given.
        /// </summary>
        public static X509Certificate2 LoadClientCertificate(string certificatePath, string keyPath, string password)
        {
            // An empty string becomes null, which the PEM loaders take as "read the key from the
            // certificate file".
            if (string.IsNullOrEmpty(keyPath))
                keyPath = null;
            X509Certificate2 clientCertificate;
            if (string.IsNullOrEmpty(password))
            {
                clientCertificate = X509Certificate2.CreateFromPemFile(certificatePath, keyPath);
            }
            else
            {
                clientCertificate = X509Certificate2.CreateFromEncryptedPemFile(
                    certificatePath,
                    password,
                    keyPath
                );
            }
            // Turns a loaded certificate without a private key into an InvalidOperationException,
            // because mutual TLS needs the key to prove the client's identity.
            if (!clientCertificate.HasPrivateKey)
            {
                throw new InvalidOperationException("The provided client certificate does not contain a private key.");
            }
            return clientCertificate;
        }

        /// <summary>
        /// Shared by StartAsync and TryConnectOnceAsync so both connect with the same settings,
        /// with only the client id differing. TLS is pinned to 1.2. AllowUntrustedCertificates
        /// switches three relaxations on together: untrusted roots, chain errors and revocation
        /// errors.
        /// </summary>
        private static MqttClientOptions BuildClientOptions(MqttConfig config, string clientId)
        {
            // MQTT 5 with a clean start means the broker keeps no session state between
            // connections, which is why OnConnectedAsync resubscribes each time.
            MqttClientOptionsBuilder optionsBuilder = new MqttClientOptionsBuilder()
                .WithClientId(clientId)
                .WithCredentials(config.Username, config.Password)
                .WithTcpServer(config.BrokerAddress, config.BrokerPort, AddressFamily.Unspecified)
                .WithProtocolVersion(MqttProtocolVersion.V500)
                .WithCleanSession(true);
            if (config.UseTls)
            {
                var clientCertificates = new List<X509Certificate2>();
                // If the configured path names a file that does not exist, it is skipped without a
                // log entry, and the connection goes ahead with no client certificate.
                if (!string.IsNullOrEmpty(config.ClientCertificatePath) && File.Exists(config.ClientCertificatePath))
                {
                    try
                    {
                        clientCertificates.Add(LoadClientCertificate(config.ClientCertificatePath, config.ClientKeyPath, config.ClientKeyPassword));
                        Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success,
                            "Certificate Validation", "Client certificate", "loaded successfully for mTLS");
                    }
                    catch (CryptographicException cryptoEx)
                    {
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                            "Certificate Validation", "Client certificate", "Error loading client certificate: " + cryptoEx.Message);
                        // Wraps crypto failures, such as an unreadable PEM or a wrong password,
                        // into an operator-facing message and keeps the original as the inner
                        // exception. The throw reaches StartAsync's catch, or
                        // TryConnectOnceAsync's error result.
                        throw new InvalidOperationException("Failed to load the client certificate. Please verify the PEM file and password.", cryptoEx);
                    }
                    catch (Exception ex)
                    {
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                            "Certificate Validation", "Client certificate", "Unexpected error while loading client certificate: " + ex.Message);
                        throw;
                    }
                }
                optionsBuilder.WithTlsOptions(tls =>
                {
                    tls.UseTls()
                       .WithSslProtocols(SslProtocols.Tls12)
                       .WithAllowUntrustedCertificates(config.AllowUntrustedCertificates)
                       .WithIgnoreCertificateChainErrors(config.AllowUntrustedCertificates)
                       .WithIgnoreCertificateRevocationErrors(config.AllowUntrustedCertificates);
                    if (clientCertificates.Count > 0)
                    {
                        tls.WithClientCertificates(clientCertificates);
                    }
                    // When untrusted certificates are allowed, no handler is set, and the relaxed
                    // flags above decide.
                    if (config.AllowUntrustedCertificates == false)
                    {
                        // The handler first rejects a host name mismatch, then accepts the server
                        // certificate only if a chain builds to one of config.Certificates.
                        // Revocation is not checked, and the zero retrieval timeout means no URLs
                        // are fetched. Certificates must be non-null here, or the loop throws
                        // during the handshake.
                        tls.WithCertificateValidationHandler(context =>
                        {
                            // Custom certificate validation logic.
                            if ((context.SslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0)
                            {
                                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                                    "Certificate Validation", "Name error", "Certificate name does not match the broker host.");
                                return false;
                            }
                            var chain = new X509Chain();
                            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                            chain.ChainPolicy.VerificationTime = DateTime.Now;
                            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 0);
                            foreach (var cert in config.Certificates)
                            {
                                chain.ChainPolicy.CustomTrustStore.Add(new X509Certificate2(cert));
                            }
                            // CustomRootTrust makes only the added certificates act as roots; the
                            // machine's trust store is not consulted.
                            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                            var certificate = new X509Certificate2(context.Certificate);
                            var isValid = chain.Build(certificate);
                            if (!isValid)
                            {
                                // Each chain problem is logged separately before the handshake is
                                // refused.
                                foreach (var chainStatus in chain.ChainStatus)
                                {
                                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail,
                                        "Certificate Validation", "Chain error", chainStatus.StatusInformation.Trim() ?? "");
                                }
                                return isValid;
                            }
                            return isValid;
                        });
                    }
                });
            }
            return optionsBuilder.Build();
        }
        /// <summary>
        /// Setting _stopped also ends a running retry loop before its next attempt. Disconnect
        /// errors are logged, not thrown.
        /// </summary>
        public async Task StopAsync()
        {
            _stopped = true;
            try
            {
                if (_isConnected)
                {
                    await _mqttClient.DisconnectAsync();
                }
            }
            catch (Exception ex)
            {
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MQTT Broker", "Disconnecting",
                    $"Error disconnecting from MQTT Broker {_config.BrokerAddress}: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Blocks the calling thread until the publish completes. Sends at QoS 0 without retain,
        /// and tags the message with bridge-origin so HandleMessageReceived on a client with the
        /// same id drops it. Errors, including a call made before StartAsync, are counted in Status
        /// and logged rather than thrown.
        /// </summary>
        public void Publish(string topic, byte[] payload)
        {
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(payload)
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce)
                .WithRetainFlag(false)
                .WithUserProperty("bridge-origin", _config.ClientId)
                .Build();
            try
            {
                _mqttClient.PublishAsync(message).GetAwaiter().GetResult();
                Status.RecordSuccess();
            }
            catch (Exception ex)
            {
                Status.RecordError();
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, "MqttBridge", "Publish", $"Failed to publish message to {topic}: {ex.Message}").Wait();
            }

        }
    }
}
