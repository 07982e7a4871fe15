/*
 * Connects to an OPC UA server as a client, reads node values as byte arrays and writes byte
 * arrays back as typed values. ConnectAsync tears down any previous session, builds the client
 * configuration and certificate, picks an endpoint by discovery and opens a session with a
 * keep-alive handler. ReadAsync, ReadManyAsync and WriteAsync throw InvalidOperationException
 * until that has succeeded. Each of them turns its text address into a NodeId through ParseNodeId,
 * which resolves browse paths on the live session and caches them until the next successful
 * connect. Keep-alive failures and repeated read errors set shared flags that IsConnected reports,
 * so the owning route can detect the loss and reconnect.
 */
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using TalroTix.Station;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Connection health is tracked in three places that IsConnected combines: the session object,
    /// the keep-alive flag and the consecutive read error counter.
    /// </summary>
    public class OpcUaAdapter : IOTAdapter
    {
        #region Fields

        /// <summary>
        /// Null whenever no session is open. It is swapped under _connectionLock in ConnectAsync
        /// and DisconnectAsync, but the read and write paths read it without the lock.
        /// </summary>
        private ISession _session;
        /// <summary>
        /// Set during ConnectAsync before GetUserIdentity runs, because Certificate auth mode takes
        /// its user certificate from this instance's configuration.
        /// </summary>
        private ApplicationInstance _application;
        private readonly OpcUaConfig _config;
        /// <summary>
        /// Copied from the config once at construction, so ParseNodeId always uses the mode the
        /// adapter was built with.
        /// </summary>
        private bool _useBrowsePath;
        private readonly string _routeName;
        private readonly object _connectionLock = new object();
        /// <summary>
        /// Incremented by read timeouts and connection-type read errors. It is reset to 0 by any
        /// successful read or connect, and IsConnected reports false once it reaches 3.
        /// </summary>
        private int _consecutiveReadErrors;
        /// <summary>
        /// Starts at MinValue so the first connection warning is logged at once. ReadAsync and
        /// ReadManyAsync share it, so together they log at most one such warning per interval.
        /// </summary>
        private DateTime _lastConnectionErrorLog = DateTime.MinValue;
        /// <summary>
        /// At most one "not connected" warning is logged every 30 seconds, however often the poll
        /// loop calls in while the server is down.
        /// </summary>
        private readonly TimeSpan _connectionErrorLogInterval = TimeSpan.FromSeconds(30);
        // Throttled "BAD status" warnings, keyed by NodeId
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, DateTime> _lastBadNodeLog = new();
        /// <summary>
        /// A tag that stays bad is logged once and then again only after 5 minutes, tracked
        /// separately for each address in _lastBadNodeLog.
        /// </summary>
        private readonly TimeSpan _badNodeLogInterval = TimeSpan.FromMinutes(5);
        private DateTime _lastBulkSummaryLog = DateTime.MinValue;
        /// <summary>
        /// A bulk read that has bad tags logs its good/bad summary at most once a minute.
        /// </summary>
        private readonly TimeSpan _bulkSummaryLogInterval = TimeSpan.FromMinutes(1);
        /// <summary>
        /// UTC time of the last successful read or connect, updated by both read paths and by
        /// ConnectAsync.
        /// </summary>
        private DateTime _lastSuccessfulRead = DateTime.UtcNow;
        /// <summary>
        /// Set from the SDK's keep-alive callback and read by the read and write paths without a
        /// lock, so it is volatile to keep those reads current.
        /// </summary>
        private volatile bool _keepAliveFailed;
        /// <summary>
        /// Holds the exact delegate that was subscribed, because only that same instance can be
        /// removed from the session's KeepAlive event before disposal.
        /// </summary>
        private KeepAliveEventHandler _keepAliveHandler;

        // Cache for browse path to NodeId mappings
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, NodeId> _browsePathCache = new();

        #endregion

        #region Constructor

        /// <summary>
        /// Only the config is required. An empty route name just makes log entries use the plain
        /// source name.
        /// </summary>
        public OpcUaAdapter(OpcUaConfig config, string routeName = "")
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _routeName = routeName;
            _useBrowsePath = config.UseBrowsePath;
        }

        /// <summary>
        /// Adds the route name to the log source so that several adapters in one process can be
        /// told apart.
        /// </summary>
        private string GetLogName()
        {
            return string.IsNullOrEmpty(_routeName) ? "OpcUaAdapter" : $"OpcUaAdapter ({_routeName})";
        }

        #endregion

        #region IOTAdapter Implementation

        public string ProtocolName => "OPC UA";

        /// <summary>
        /// The checks run from cheapest to most expensive. A null session, a failed keep-alive or 3
        /// or more consecutive read errors each report false before the SDK session is queried at
        /// all.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                lock (_connectionLock)
                {
                    if (_session == null)
                        return false;

                    // KeepAlive failure is the fastest deterministic signal that the server
                    // is gone — trust it directly instead of waiting for OpcUaRoute's threshold.
                    if (_keepAliveFailed)
                        return false;

                    // A series of consecutive read errors while the session still believes
                    // it's connected also counts as disconnected (OpcUaRoute uses the same
                    // threshold to trigger its reconnect).
                    if (_consecutiveReadErrors >= 3)
                        return false;

                    // Session properties are read inside a try so that a session being torn down
                    // on another thread reads as disconnected instead of throwing out of a
                    // property getter.
                    try
                    {
                        return _session.Connected && !_session.Disposed;
                    }
                    catch
                    {
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when the new session reports Connected. All failures are logged and
        /// return false instead of throwing, so callers can retry in a loop. Any previous session
        /// is always discarded first, even if the new attempt fails.
        /// </summary>
        public async Task<bool> ConnectAsync()
        {
            try
            {
                // The old session is torn down under the lock, so IsConnected never sees a
                // half-disposed session.
                lock (_connectionLock)
                {
                    if (_session != null)
                    {
                        try
                        {
                            // Unsubscribing first stops the old session's keep-alive events from
                            // reaching this adapter and setting _keepAliveFailed while the
                            // replacement session is being built.
                            if (_keepAliveHandler != null)
                            {
                                _session.KeepAlive -= _keepAliveHandler;
                                _keepAliveHandler = null;
                            }
                            if (_session.Connected)
                            {
                                _session.Close();
                            }
                            _session.Dispose();
                        }
                        catch { }
                        // Cleared even if Close or Dispose threw, because the empty catch above
                        // swallows those errors and a fresh session must be created regardless.
                        _session = null;
                    }
                    // A stale keep-alive failure would otherwise make IsConnected and the read
                    // paths reject the new session straight away.
                    _keepAliveFailed = false;
                }

                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", $"Attempting to connect to OPC UA server at {_config.EndpointUrl}");

                // Create application configuration (SDK 1.5.x API)
                var appConfig = new ApplicationConfiguration
                {
                    ApplicationName = "CyleLix_OpcUaClient",
                    ApplicationUri = $"urn:{Dns.GetHostName()}:CyleLix_OpcUaClient",
                    ApplicationType = ApplicationType.Client,
                    SecurityConfiguration = new SecurityConfiguration
                    {
                        AutoAcceptUntrustedCertificates = _config.AutoAcceptUntrustedCertificates,
                        SuppressNonceValidationErrors = _config.SuppressNonceValidationErrors,
                        ApplicationCertificate = new CertificateIdentifier
                        {
                            StoreType = CertificateStoreType.Directory,
                            StorePath = "%LocalApplicationData%/OPC Foundation/pki/own",
                            SubjectName = "CN=CyleLix_OpcUaClient, O=Calrorel"
                        },
                        TrustedIssuerCertificates = new CertificateTrustList
                        {
                            StorePath = "%LocalApplicationData%/OPC Foundation/pki/issuer",
                            StoreType = CertificateStoreType.Directory
                        },
                        TrustedPeerCertificates = new CertificateTrustList
                        {
                            StorePath = "%LocalApplicationData%/OPC Foundation/pki/trusted",
                            StoreType = CertificateStoreType.Directory
                        },
                        RejectedCertificateStore = new CertificateStoreIdentifier
                        {
                            StorePath = "%LocalApplicationData%/OPC Foundation/pki/rejected",
                            StoreType = CertificateStoreType.Directory
                        }
                    },
                    TransportConfigurations = new TransportConfigurationCollection(),
                    TransportQuotas = new TransportQuotas
                    {
                        OperationTimeout = _config.Timeout
                    },
                    ClientConfiguration = new ClientConfiguration
                    {
                        DefaultSessionTimeout = _config.SessionTimeout
                    }
                };

                // Validation runs before the ApplicationInstance is created, because the
                // certificate check and the session factory both use this configuration.
                await appConfig.ValidateAsync(ApplicationType.Client);
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", "Application configuration validated");

                // Create application instance
                _application = new ApplicationInstance
                {
                    ApplicationConfiguration = appConfig
                };

                // Check application certificate - with timeout
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", "Checking/creating application certificate...");
                // Stays false on timeout and on exception, and the connect attempt carries on
                // either way. Only a warning records the missing certificate.
                bool haveAppCertificate = false;
                try
                {
                    // The check races a 30000 ms delay. If the delay wins, certTask is left
                    // running unobserved and haveAppCertificate stays false.
                    var certTask = _application.CheckApplicationInstanceCertificatesAsync(false, 0).AsTask();
                    if (await Task.WhenAny(certTask, Task.Delay(30000)) == certTask)
                    {
                        haveAppCertificate = await certTask;
                    }
                }
                catch (Exception certEx)
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ConnectAsync", $"Certificate check failed: {certEx.Message}. Continuing without application certificate.");
                }
                
                // The certificate result only decides which log line is written. The connection is
                // attempted in both cases.
                if (haveAppCertificate)
                {
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", "Application certificate ready");
                }
                else
                {
                    await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ConnectAsync", "Application certificate could not be created. Connection may fail.");
                }

                // Handle certificate validation if needed
                if (_config.AutoAcceptUntrustedCertificates)
                {
                    // Only the BadCertificateUntrusted error is overridden. Any other validation
                    // error on the server certificate still leaves Accept false.
                    appConfig.CertificateValidator.CertificateValidation += (s, e) =>
                    {
                        if (e.Error != null && e.Error.StatusCode.Code == StatusCodes.BadCertificateUntrusted)
                        {
                            e.Accept = true;
                        }
                    };
                }

                // Discover endpoints and select the best one
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", $"Starting endpoint discovery at {_config.EndpointUrl}...");
                // Ordinary discovery failures do not throw here, because
                // DiscoverAndSelectEndpointAsync falls back to a built-in no-security endpoint
                // description.
                var endpointDescription = await DiscoverAndSelectEndpointAsync(_config.EndpointUrl);
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", $"Endpoint selected: SecurityMode={endpointDescription.SecurityMode}, SecurityPolicy={endpointDescription.SecurityPolicyUri}");

                // Override security settings if explicitly configured
                if (_config.UseSecurity && _config.SecurityPolicy != OpcUaSecurityPolicy.None)
                {
                    // Explicitly configured security wins over whatever discovery chose, including
                    // its built-in fallback description, so the session is requested with the
                    // configured policy and mode.
                    endpointDescription.SecurityPolicyUri = GetSecurityPolicyUri(_config.SecurityPolicy);
                    endpointDescription.SecurityMode = GetMessageSecurityMode(_config.MessageSecurity);
                }

                // Create endpoint configuration
                var endpointConfiguration = EndpointConfiguration.Create(appConfig);
                // Both the transport quota and this endpoint configuration use _config.Timeout in
                // milliseconds, so every service call shares the same limit.
                endpointConfiguration.OperationTimeout = _config.Timeout;

                // Get user identity
                IUserIdentity userIdentity = GetUserIdentity();

                // Create session
                await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", $"Creating OPC UA session (operationTimeout={_config.Timeout}ms, sessionTimeout={_config.SessionTimeout}ms, keepAlive={_config.KeepAliveInterval}ms)...");
                // The two false flags are the factory's updateBeforeConnect and checkDomain
                // options, and the trailing null leaves preferred locales to the server. The
                // session timeout is cast to uint, as the factory requires.
                var newSession = await DefaultSessionFactory.Instance.CreateAsync(
                    appConfig,
                    new ConfiguredEndpoint(null, endpointDescription, endpointConfiguration),
                    false,
                    false,
                    "CyleLix_Session",
                    (uint)_config.SessionTimeout,
                    userIdentity,
                    null);

                // The new session and its keep-alive subscription are installed together under the
                // lock, so IsConnected never sees a session without its handler.
                lock (_connectionLock)
                {
                    _session = newSession;

                    // Configure keep-alive interval to detect disconnections
                    if (_session != null)
                    {
                        // The keep-alive interval decides how quickly OnSessionKeepAlive can flag
                        // a dead server, and therefore how quickly IsConnected turns false.
                        _session.KeepAliveInterval = _config.KeepAliveInterval;

                        // A fresh delegate is kept in _keepAliveHandler so that the next
                        // ConnectAsync or DisconnectAsync can unsubscribe this exact instance.
                        _keepAliveHandler = new KeepAliveEventHandler(OnSessionKeepAlive);
                        _session.KeepAlive += _keepAliveHandler;
                    }
                }

                // Checked again after leaving the lock, because a factory can return a session
                // that is not actually connected.
                if (_session != null && _session.Connected)
                {
                    await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ConnectAsync", $"Successfully connected to OPC UA server at {_config.EndpointUrl}");
                    // Resetting these counters and flags lets the read paths and IsConnected treat
                    // the new session as healthy straight away.
                    _lastConnectionErrorLog = DateTime.MinValue;
                    _consecutiveReadErrors = 0;
                    _keepAliveFailed = false;
                    _lastSuccessfulRead = DateTime.UtcNow;
                    // Cached NodeIds, including NodeId.Null entries from earlier failed
                    // translations, were resolved against the previous session, so every path is
                    // resolved again on the new one.
                    _browsePathCache.Clear(); // Clear cache on new connection
                    return true;
                }
            else
            {
                // This branch is reached when the factory returned null or a session that reports
                // not connected.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ConnectAsync", $"Failed to establish session with OPC UA server at {_config.EndpointUrl}");
                return false;
            }
            }
            catch (Exception ex)
            {
                // By this point the previous session has already been disposed, so the adapter
                // stays disconnected until a later ConnectAsync succeeds.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ConnectAsync", $"Exception during connection to {_config.EndpointUrl}: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Work runs synchronously under the lock, and the method completes only after the session
        /// has been closed and disposed.
        /// </summary>
        public async Task DisconnectAsync()
        {
            lock (_connectionLock)
            {
                try
                {
                    if (_session != null)
                    {
                        if (_keepAliveHandler != null)
                        {
                            // Unsubscribing is wrapped on its own so that a failure here does not
                            // stop the close and dispose that follow.
                            try { _session.KeepAlive -= _keepAliveHandler; } catch { }
                            _keepAliveHandler = null;
                        }
                        // CloseAsync is waited on synchronously because await is not allowed
                        // inside a lock block.
                        _session.CloseAsync().GetAwaiter().GetResult();
                        _session.Dispose();
                        _session = null;
                    }
                }
                catch (Exception ex)
                {
                    // The log call is not awaited, since await cannot be used inside the lock.
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "DisconnectAsync", $"Error disconnecting from OPC UA server: {ex.Message}");
                }
                finally
                {
                    // Always cleared in finally so that a later ConnectAsync starts without a
                    // stale keep-alive failure.
                    _keepAliveFailed = false;
                }
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Only sets the flag and never clears it, so a good keep-alive after a bad one does not
        /// restore IsConnected. Only ConnectAsync and DisconnectAsync reset it.
        /// </summary>
        private void OnSessionKeepAlive(ISession session, KeepAliveEventArgs e)
        {
            if (e == null) return;

            // Any bad status counts as a failure. From then on IsConnected returns false and every
            // read and write throws until the adapter reconnects.
            if (ServiceResult.IsBad(e.Status))
            {
                _keepAliveFailed = true;
                Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "OnSessionKeepAlive",
                    $"OPC UA keep-alive failed: {e.Status}. Session will be reconnected.");
            }
        }

        /// <summary>
        /// Single-tag read. Kept for external callers (MCP, browse, diagnostics) — the
        /// poll loop uses ReadManyAsync to amortize per-request overhead.
        /// </summary>
        public async Task<byte[]> ReadAsync(string address, int length, string addressType)
        {
            // Fails fast without contacting the server. The warning is throttled by
            // _connectionErrorLogInterval, but the exception is thrown on every call so the caller
            // always sees the failure.
            if (_session == null || !_session.Connected || _keepAliveFailed)
            {
                if (DateTime.UtcNow - _lastConnectionErrorLog > _connectionErrorLogInterval)
                {
                    _lastConnectionErrorLog = DateTime.UtcNow;
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ReadAsync", "Cannot read - OPC UA session is not connected. Reconnection will be attempted automatically.");
                }
                throw new InvalidOperationException("OPC UA session is not connected");
            }

            // The token is cancelled after _config.Timeout milliseconds and bounds only the
            // ReadValueAsync call below, not any browse path translation done inside ParseNodeId.
            using var cts = new CancellationTokenSource(_config.Timeout);
            try
            {
                // Browse path addresses may block here on synchronous Translate or Browse calls
                // the first time, and are served from the cache after that.
                NodeId nodeId = ParseNodeId(address);

                var readValue = await _session.ReadValueAsync(nodeId, cts.Token).ConfigureAwait(false);

                // A bad StatusCode is turned into an exception so that a bad value never reaches
                // the caller as bytes. It then goes through the general catch below.
                if (StatusCode.IsBad(readValue.StatusCode))
                {
                    throw new ServiceResultException(readValue.StatusCode.Code, $"Read failed with status: {readValue.StatusCode}");
                }

                byte[] result = ConvertOpcUaValueToBytes(readValue.Value);
                // Any good read clears the error streak, so the 3-error threshold in IsConnected
                // only counts consecutive failures.
                _consecutiveReadErrors = 0;
                _lastSuccessfulRead = DateTime.UtcNow;
                return result;
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadAsync", $"OPC UA read timed out after {_config.Timeout}ms for NodeId {address}");
                _consecutiveReadErrors++;
                throw new TimeoutException($"OPC UA read operation timed out after {_config.Timeout}ms");
            }
            catch (Exception ex)
            {
                // A failure counts toward the reconnect threshold only when it looks like a
                // connection problem or the session already shows it is down. Other failures, such
                // as a bad status on a healthy session, are logged as errors and leave the counter
                // unchanged.
                if (OTRouteBase.IsConnectionError(ex) || (_session != null && !_session.Connected) || _keepAliveFailed)
                {
                    _consecutiveReadErrors++;
                    if (DateTime.UtcNow - _lastConnectionErrorLog > _connectionErrorLogInterval)
                    {
                        _lastConnectionErrorLog = DateTime.UtcNow;
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ReadAsync", $"Connection issue while reading NodeId {address}: {ex.Message}. Consecutive errors: {_consecutiveReadErrors}. Reconnection will be attempted automatically.");
                    }
                }
                else
                {
                    Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadAsync", $"Error reading from NodeId {address}: {ex.Message}");
                }
                // The original exception is rethrown after logging, so callers still see the real
                // cause.
                throw;
            }
        }

        /// <summary>
        /// Reads many NodeIds in one OPC UA Read service request. Results are returned in the
        /// SAME ORDER as the input reads (Channel Output tags publish independently), so a tag
        /// that comes back BAD doesn't block the others from getting their fresh values.
        /// </summary>
        public async Task<byte[][]> ReadManyAsync(IReadOnlyList<(string Address, int Length, string AddressType)> reads)
        {
            // An empty or null request returns at once, before the connection check, so it never
            // throws for a disconnected session.
            if (reads == null || reads.Count == 0)
            {
                return Array.Empty<byte[]>();
            }

            // Uses the same fail-fast rule and shared log throttle as ReadAsync.
            if (_session == null || !_session.Connected || _keepAliveFailed)
            {
                if (DateTime.UtcNow - _lastConnectionErrorLog > _connectionErrorLogInterval)
                {
                    _lastConnectionErrorLog = DateTime.UtcNow;
                    Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ReadManyAsync", "Cannot read - OPC UA session is not connected. Reconnection will be attempted automatically.");
                }
                throw new InvalidOperationException("OPC UA session is not connected");
            }

            // Addresses are resolved before the timeout token exists and outside the try, so any
            // error raised while resolving one does not count toward _consecutiveReadErrors.
            var readValueIds = new ReadValueIdCollection(reads.Count);
            foreach (var (address, _, _) in reads)
            {
                readValueIds.Add(new ReadValueId
                {
                    NodeId = ParseNodeId(address),
                    AttributeId = Attributes.Value
                });
            }

            using var cts = new CancellationTokenSource(_config.Timeout);
            try
            {
                // A single Read service call with the full node list — the session handles
                // batching internally against MaxNodesPerRead.
                var response = await _session.ReadAsync(
                    requestHeader: null,
                    maxAge: 0,
                    timestampsToReturn: TimestampsToReturn.Neither,
                    nodesToRead: readValueIds,
                    ct: cts.Token).ConfigureAwait(false);

                // Results must match the requests one to one, because position i of the output is
                // taken to belong to reads[i].
                var dataValues = response.Results;
                if (dataValues == null || dataValues.Count != reads.Count)
                {
                    throw new InvalidOperationException($"OPC UA bulk read returned {dataValues?.Count ?? 0} results for {reads.Count} requests");
                }

                // Example: for reads A, B, C where only B comes back bad, the result is [bytes of
                // A, null, bytes of C] and badCount is 1.
                var resultBytes = new byte[reads.Count][];
                int badCount = 0;
                var now = DateTime.UtcNow;

                for (int i = 0; i < reads.Count; i++)
                {
                    var dv = dataValues[i];
                    if (StatusCode.IsBad(dv.StatusCode))
                    {
                        // Mark ONLY this tag's payload as unavailable — the caller decides
                        // whether a null means "hold last value" or "skip this cycle".
                        resultBytes[i] = null;
                        badCount++;

                        // Throttle the warning per-NodeId: broken tags stay bad every cycle and
                        // would otherwise flood the log file forever.
                        var address = reads[i].Address;
                        // Example: a tag that has been bad since 10:00 logs at 10:00, stays silent
                        // during 10:01 to 10:05, and logs again on the first bad read more than 5
                        // minutes after 10:00.
                        if (!_lastBadNodeLog.TryGetValue(address, out var lastLog) || now - lastLog > _badNodeLogInterval)
                        {
                            _lastBadNodeLog[address] = now;
                            Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ReadManyAsync", $"OPC UA tag '{address}' returned bad status {dv.StatusCode}. Other tags in this read continue to publish; only this one is marked BAD. (Suppressing further warnings for this NodeId for {_badNodeLogInterval.TotalMinutes:F0} minutes.)");
                        }
                    }
                    else
                    {
                        resultBytes[i] = ConvertOpcUaValueToBytes(dv.Value);
                    }
                }

                // A response that arrives counts as success for connection health, even if every
                // tag in it was bad, because the server did answer.
                _consecutiveReadErrors = 0;
                _lastSuccessfulRead = now;

                // Concise periodic summary of how many tags are actually returning values —
                // this is what lets you spot "one bad tag is holding the whole cycle back"
                // vs. "the whole network is bad".
                if (badCount > 0 && now - _lastBulkSummaryLog > _bulkSummaryLogInterval)
                {
                    // Example: with 10 reads and 2 bad tags, the summary reads "8/10 tags returned
                    // values, 2 marked BAD", and it is written at most once a minute.
                    _lastBulkSummaryLog = now;
                    int goodCount = reads.Count - badCount;
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "ReadManyAsync", $"Bulk read OK: {goodCount}/{reads.Count} tags returned values, {badCount} marked BAD this cycle.");
                }

                return resultBytes;
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // A timeout counts toward the reconnect threshold, just like a connection error.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "ReadManyAsync", $"OPC UA bulk read timed out after {_config.Timeout}ms ({reads.Count} tags)");
                _consecutiveReadErrors++;
                throw new TimeoutException($"OPC UA bulk read timed out after {_config.Timeout}ms");
            }
            catch (Exception ex)
            {
                // Unlike ReadAsync, errors that do not look like connection problems are rethrown
                // without being logged here.
                if (OTRouteBase.IsConnectionError(ex) || (_session != null && !_session.Connected) || _keepAliveFailed)
                {
                    _consecutiveReadErrors++;
                    if (DateTime.UtcNow - _lastConnectionErrorLog > _connectionErrorLogInterval)
                    {
                        _lastConnectionErrorLog = DateTime.UtcNow;
                        Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "ReadManyAsync", $"Connection issue during bulk read ({reads.Count} tags): {ex.Message}. Consecutive errors: {_consecutiveReadErrors}. Reconnection will be attempted automatically.");
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Writes use the same connection precondition as reads but neither change
        /// _consecutiveReadErrors nor throttle their logging.
        /// </summary>
        public async Task WriteAsync(string address, byte[] data, string addressType)
        {
            if (_session == null || !_session.Connected || _keepAliveFailed)
            {
                throw new InvalidOperationException("OPC UA session is not connected");
            }

            using var cts = new CancellationTokenSource(_config.Timeout);
            try
            {
                NodeId nodeId = ParseNodeId(address);
                // addressType picks the target type. Example: "INT16" with bytes [0x2C, 0x01]
                // gives 300 on a little-endian machine, because BitConverter follows the machine's
                // byte order.
                var value = ConvertBytesToValue(data, addressType);

                var writeValueCollection = new WriteValueCollection
                {
                    new WriteValue
                    {
                        NodeId = nodeId,
                        AttributeId = Attributes.Value,
                        Value = new Opc.Ua.DataValue(new Variant(value))
                    }
                };

                // Bound by the same timeout token as reads, with a single WriteValue in the
                // request.
                var response = await _session.WriteAsync(null, writeValueCollection, cts.Token).ConfigureAwait(false);
                
                // Results[0] belongs to the only WriteValue sent. A bad status becomes an
                // exception that the general catch logs and rethrows.
                if (StatusCode.IsBad(response.Results[0]))
                {
                    throw new ServiceResultException(response.Results[0].Code, $"Write failed with status: {response.Results[0]}");
                }
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "WriteAsync", $"OPC UA write timed out after {_config.Timeout}ms for NodeId {address}");
                throw new TimeoutException($"OPC UA write operation timed out after {_config.Timeout}ms");
            }
            catch (Exception ex)
            {
                // Every non-timeout failure is logged as an error, including bad write statuses
                // and conversion errors from ConvertBytesToValue.
                Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "WriteAsync", $"Error writing to NodeId {address}: {ex.Message}");
                throw;
            }
        }

        #endregion

        #region OPC UA Specific Methods

        /// <summary>
        /// Returns an endpoint description in every case. If discovery throws, or no endpoint is
        /// found, the catch returns a built-in no-security description for the same URL.
        /// </summary>
        private async Task<EndpointDescription> DiscoverAndSelectEndpointAsync(string endpointUrl)
        {
            try
            {
                var config = EndpointConfiguration.Create();
                
                // Set a reasonable endpoint discovery timeout (capped at 15s)
                var discoveryTimeout = Math.Min(_config.Timeout, 15000);
                // Discovery is capped at 15000 ms. Example: a Timeout of 60000 gives 15000, while
                // a Timeout of 5000 stays 5000.
                config.OperationTimeout = discoveryTimeout;

                using (DiscoveryClient discoveryClient = DiscoveryClient.Create(new Uri(endpointUrl), config))
                {
                    // Passing null asks the server for endpoints without profile filtering.
                    var endpoints = await discoveryClient.GetEndpointsAsync(null);
                    
                    EndpointDescription selectedEndpoint = null;
                    
                    // Find endpoint matching our security requirements
                    if (_config.UseSecurity && _config.SecurityPolicy != OpcUaSecurityPolicy.None)
                    {
                        var requiredPolicy = GetSecurityPolicyUri(_config.SecurityPolicy);
                        var requiredMode = GetMessageSecurityMode(_config.MessageSecurity);
                        
                        // With explicit security, both the policy URI and the message mode must
                        // match exactly. Otherwise selection falls through to the default rule
                        // below.
                        selectedEndpoint = endpoints.FirstOrDefault(e => 
                            e.SecurityPolicyUri == requiredPolicy && 
                            e.SecurityMode == requiredMode);
                    }
                    
                    // Default to None security for local testing/simpler setups
                    if (selectedEndpoint == null)
                    {
                        // The first no-security endpoint is preferred, then the first endpoint of
                        // any kind. Example: if a server offers only Sign endpoints, the first of
                        // them is taken.
                        selectedEndpoint = endpoints.FirstOrDefault(e => e.SecurityMode == MessageSecurityMode.None) 
                            ?? endpoints.FirstOrDefault();
                    }
                    
                    if (selectedEndpoint == null)
                    {
                        // Thrown only when the server returned no endpoints at all. The catch
                        // below turns it into the default description.
                        throw new Exception("No suitable endpoint found");
                    }
                    
                    return selectedEndpoint;
                }
            }
            catch (Exception ex)
            {
                // The default description asks for no security and lists anonymous, user name and
                // certificate token policies, so any identity from GetUserIdentity has a matching
                // policy.
                await Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, GetLogName(), "DiscoverAndSelectEndpointAsync", $"Endpoint discovery failed, using default: {ex.Message}");
                
                // Return a default endpoint description
                return new EndpointDescription
                {
                    EndpointUrl = endpointUrl,
                    SecurityMode = MessageSecurityMode.None,
                    SecurityPolicyUri = SecurityPolicies.None,
                    Server = new ApplicationDescription { ApplicationUri = endpointUrl, ApplicationType = ApplicationType.Server },
                    UserIdentityTokens = new UserTokenPolicyCollection(
                        new[] 
                        { 
                            new UserTokenPolicy(UserTokenType.Anonymous),
                            new UserTokenPolicy(UserTokenType.UserName),
                            new UserTokenPolicy(UserTokenType.Certificate)
                        })
                };
            }
        }

        /// <summary>
        /// Resolution follows three rules in order: browse path mode, any address containing '/',
        /// and then NodeId text. Browse paths are resolved once per full path and then served from
        /// _browsePathCache.
        /// </summary>
        private NodeId ParseNodeId(string address)
        {
            // Check if we should use browse path mode
            if (_useBrowsePath)
            {
                // If the address doesn't start with "Root/" or "Objects/", prepend the browse root path
                string fullBrowsePath = address;
                // The check is case-insensitive, so "root/..." and "objects/..." also count as
                // absolute paths and are not prefixed.
                if (!address.StartsWith("Root/", StringComparison.OrdinalIgnoreCase) && 
                    !address.StartsWith("Objects/", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: with BrowseRootPath "Objects/Plant", the address "Line1/Temp"
                    // becomes "Objects/Plant/Line1/Temp", so a relative and an absolute spelling
                    // of one tag share one cache entry. An empty root leaves a leading '/', which
                    // the later split drops.
                    fullBrowsePath = _config.BrowseRootPath + "/" + address;
                }
                
                // Use browse path translation to NodeId
                return _browsePathCache.GetOrAdd(fullBrowsePath, path => TranslateBrowsePathOrNull(path));
            }

            // Otherwise, check if address contains '/' which indicates browse path
            if (address.Contains("/"))
            {
                // Use browse path translation to NodeId
                return _browsePathCache.GetOrAdd(address, path => TranslateBrowsePathOrNull(path));
            }

            // Handle NodeId string format like "ns=2;s=Device1.Tag1" - use as-is
            try
            {
                // NodeId text such as "ns=2;s=Device1.Tag1" is used as written. Any address
                // containing '/' never reaches this point, because it is treated as a browse path
                // first.
                return NodeId.Parse(address);
            }
            catch
            {
                // Try to treat as simple string identifier
                return new NodeId(address, 2);
            }
        }

        /// <summary>
        /// Lets ConcurrentDictionary.GetOrAdd store NodeId.Null for a path that cannot be resolved,
        /// so ParseNodeId does not throw on it. The Read call then reports a bad status for that
        /// tag only.
        /// </summary>
        private NodeId TranslateBrowsePathOrNull(string browsePath)
        {
            try
            {
                return TranslateBrowsePathToNodeId(browsePath);
            }
            catch
            {
                // Unresolved paths map to a null NodeId until the next connection clears the cache;
                // the server then reports a bad status for that tag only.
                return NodeId.Null;
            }
        }

        /// <summary>
        /// Resolution starts at the Objects folder. It tries TranslateBrowsePathsToNodeIds once for
        /// each candidate namespace, and then falls back to walking the tree one segment at a time
        /// with Browse.
        /// </summary>
        private NodeId TranslateBrowsePathToNodeId(string browsePath)
        {
            if (_session == null || !_session.Connected)
            {
                throw new InvalidOperationException("Session not connected");
            }

            // Split the path into segments
            var pathParts = browsePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            
            // Start from the Objects folder (standard OPC UA root)
            NodeId startingNode = ObjectIds.ObjectsFolder;
            
            // If path starts with "Root" or "Objects", skip those segments
            int startIndex = 0;
            // Example: "Root/Objects/Server/ServerStatus" gives startIndex 2, so only "Server" and
            // "ServerStatus" are resolved below the Objects folder. "Objects" is skipped only when
            // it is the first segment or comes right after "Root".
            if (pathParts.Length > 0 && pathParts[0].Equals("Root", StringComparison.OrdinalIgnoreCase))
            {
                startIndex = 1;
            }
            if (pathParts.Length > startIndex && pathParts[startIndex].Equals("Objects", StringComparison.OrdinalIgnoreCase))
            {
                startIndex += 1;
            }

            // Try different namespace indexes - try all candidates to find namespace 0 nodes
            // when they're mixed with namespace 2 nodes in the same path
            ushort[] namespacesToTry = GetNamespacesToTry();
            
            // The first namespace that yields a target wins. A null result or an exception from
            // one namespace just moves on to the next.
            foreach (ushort nsIndex in namespacesToTry)
            {
                try
                {
                    var result = TryTranslateBrowsePath(startingNode, pathParts, startIndex, nsIndex);
                    if (result != null)
                    {
                        return result;
                    }
                }
                catch (Exception)
                {
                    // Continue with next namespace index
                }
            }

            // Final fallback: manually walk the hierarchy via Browse. TranslateBrowsePathsToNodeIds only
            // accepts a single namespace index per query, so paths whose segments live in *different*
            // namespaces (common on public demo servers and any server with mixed node authorship) can
            // never be resolved through it alone.
            try
            {
                // Reached only when every namespace candidate failed. Each segment is matched by
                // name alone, so segments from different namespaces can be mixed in one path.
                var iterativeResult = TryIterativeBrowse(pathParts, startIndex);
                if (iterativeResult != null)
                {
                    Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "TranslateBrowsePathToNodeId", $"Resolved browse path '{browsePath}' via iterative browse (mixed-namespace hierarchy): {iterativeResult}");
                    return iterativeResult;
                }
            }
            catch (Exception)
            {
                // fall through to final error below
            }

            // The thrown exception is caught by TranslateBrowsePathOrNull, which caches
            // NodeId.Null for this path until the next successful connect.
            Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, GetLogName(), "TranslateBrowsePathToNodeId", $"Error translating browse path '{browsePath}': Could not find node in any namespace. " +
                             $"Tried namespaces: [{string.Join(", ", namespacesToTry)}] and iterative browse fallback.");
            throw new Exception($"Could not translate browse path '{browsePath}' to NodeId");
        }

        /// <summary>
        /// Returns the list of namespaces to try for browse path translation.
        /// If BrowseNamespaceIndex is explicitly set (not -1), only that namespace is used.
        /// Otherwise, all candidate namespaces are returned to handle mixed namespace paths.
        /// </summary>
        private ushort[] GetNamespacesToTry()
        {
            // If explicitly configured, only try that namespace
            if (_config.BrowseNamespaceIndex >= 0)
            {
                // A configured index of 0 or above restricts every translation to that one
                // namespace. A negative value selects the candidate list below.
                return new ushort[] { (ushort)_config.BrowseNamespaceIndex };
            }

            // Try all candidate namespaces: 0 (standard OPC UA), 2, 1, and any custom ones
            // This is CRITICAL for paths mixing ns=0 nodes under Objects/ with ns=2 application nodes
            var namespaces = new System.Collections.Generic.List<ushort> { 0, 2, 1 };
            
            // Add any custom namespace URIs found on the session
            if (_session?.NamespaceUris != null)
            {
                // Indexes from 3 up to the session's namespace count are added, capped below 10.
                // Example: with 6 namespace URIs the order is [0, 2, 1, 3, 4, 5], and with 15 URIs
                // it stops at 9.
                for (ushort nsi = 3; nsi < Math.Min(_session.NamespaceUris.Count, 10); nsi++)
                {
                    if (!namespaces.Contains(nsi))
                    {
                        namespaces.Add(nsi);
                    }
                }
            }

            return namespaces.ToArray();
        }

        /// <summary>
        /// Every segment is qualified with the same namespaceIndex, which is why a path whose
        /// segments sit in different namespaces cannot match here.
        /// </summary>
        private NodeId TryTranslateBrowsePath(NodeId startingNode, string[] pathParts, int startIndex, ushort namespaceIndex)
        {
            // Create browse path
            var browsePathCollection = new BrowsePathCollection();

            var browsePath = new BrowsePath
            {
                StartingNode = startingNode,
                RelativePath = new RelativePath()
            };

            // Add path elements for each segment after the starting index
            for (int i = startIndex; i < pathParts.Length; i++)
            {
                // Following any hierarchical reference, subtypes included, lets a segment match
                // Organizes, HasComponent, HasProperty and similar children.
                var element = new RelativePathElement
                {
                    ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences,
                    IsInverse = false,
                    IncludeSubtypes = true,
                    TargetName = new QualifiedName(pathParts[i], namespaceIndex)
                };

                browsePath.RelativePath.Elements.Add(element);
            }

            browsePathCollection.Add(browsePath);

            // Call TranslateBrowsePathsToNodeIds
            _session.TranslateBrowsePathsToNodeIds(
                null, 
                browsePathCollection,
                out BrowsePathResultCollection results, 
                out DiagnosticInfoCollection diagnosticInfos);
            
            // Only the first target of the single browse path is used. If several nodes match, the
            // one the server lists first wins, and no match returns null.
            if (results != null && results.Count > 0 && results[0].Targets.Count > 0)
            {
                // Use ExpandedNodeId.ToNodeId to properly resolve namespace indices
                var targetExpandedNodeId = results[0].Targets[0].TargetId;
                // The target is an ExpandedNodeId, so it is converted against the session's
                // namespace table to get a NodeId usable in Read and Write requests.
                return ExpandedNodeId.ToNodeId(targetExpandedNodeId, _session.NamespaceUris);
            }

            return null;
        }

        /// <summary>
        /// Manually resolves a browse path segment-by-segment using Browse / BrowseNext,
        /// without requiring all segments to live in the same namespace. Used as a last-resort
        /// fallback when TranslateBrowsePathsToNodeIds fails across every namespace candidate
        /// (which happens whenever a path mixes ns=0 and ns=2 nodes under the same parent).
        /// </summary>
        private NodeId TryIterativeBrowse(string[] pathParts, int startIndex)
        {
            // Returns null instead of throwing when disconnected, so TranslateBrowsePathToNodeId
            // goes on to its final error.
            if (_session == null || !_session.Connected)
            {
                return null;
            }

            // Starts from the same Objects folder as TryTranslateBrowsePath, so startIndex means
            // the same thing on both routes.
            NodeId current = ObjectIds.ObjectsFolder;

            // Each found child becomes the parent for the next segment. A single missing segment
            // ends the walk with null.
            for (int i = startIndex; i < pathParts.Length; i++)
            {
                var target = BrowseForChild(current, pathParts[i]);
                if (target == null)
                {
                    return null;
                }

                current = target;
            }

            return current;
        }

        /// <summary>
        /// Browses for direct children of <paramref name="parentNode"/> and returns the first
        /// child whose BrowseName.Name matches <paramref name="targetName"/> (case-insensitive).
        /// Follows the continuation-point pattern for parents with more child references than
        /// fit in one Browse response page.
        /// </summary>
        private NodeId BrowseForChild(NodeId parentNode, string targetName)
        {
            // NodeClassMask 0 returns children of every node class. BrowseName must be in the
            // result mask because FindMatchInReferences compares against it.
            var nodesToBrowse = new BrowseDescriptionCollection
            {
                new BrowseDescription
                {
                    NodeId = parentNode,
                    BrowseDirection = BrowseDirection.Forward,
                    ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences,
                    IncludeSubtypes = true,
                    NodeClassMask = 0,
                    ResultMask = (uint)(BrowseResultMask.NodeClass | BrowseResultMask.BrowseName | BrowseResultMask.DisplayName)
                }
            };

            // The two nulls are the request header and view, and 0 leaves the page size to the
            // server. Larger child lists then come back in pages with continuation points.
            _session.Browse(null, null, 0, nodesToBrowse, out BrowseResultCollection browseResults, out DiagnosticInfoCollection _);

            if (browseResults == null || browseResults.Count == 0)
            {
                return null;
            }

            // Only one node was browsed, so the first result holds all of its references.
            var result = browseResults[0];
            var match = FindMatchInReferences(result.References, targetName);
            if (match != null)
            {
                return match;
            }

            // Pages are fetched until a match is found or the server stops returning continuation
            // points.
            while (result.ContinuationPoint != null && result.ContinuationPoint.Length > 0)
            {
                var continuationPoints = new ByteStringCollection { result.ContinuationPoint };
                // Passing false asks for the next page rather than releasing the continuation
                // point.
                _session.BrowseNext(null, false, continuationPoints, out BrowseResultCollection nextResults, out DiagnosticInfoCollection _);

                if (nextResults == null || nextResults.Count == 0)
                {
                    break;
                }

                result = nextResults[0];
                match = FindMatchInReferences(result.References, targetName);
                if (match != null)
                {
                    // Release the remaining continuation point so the session doesn't leak it.
                    if (result.ContinuationPoint != null && result.ContinuationPoint.Length > 0)
                    {
                        // Called only when a match is found before the final page, so the server
                        // does not keep the unread pages.
                        ReleaseContinuationPoint(result.ContinuationPoint);
                    }
                    return match;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches on the browse name text alone, ignoring case and namespace, and returns the
        /// first hit. Example: "temperature" matches a child named Temperature in any namespace.
        /// </summary>
        private NodeId FindMatchInReferences(ReferenceDescriptionCollection references, string targetName)
        {
            if (references == null)
            {
                return null;
            }

            foreach (var reference in references)
            {
                if (string.Equals(reference.BrowseName.Name, targetName, StringComparison.OrdinalIgnoreCase))
                {
                    return ExpandedNodeId.ToNodeId(reference.NodeId, _session.NamespaceUris);
                }
            }

            return null;
        }

        /// <summary>
        /// Passing true to BrowseNext tells the server to release the point instead of returning
        /// the next page.
        /// </summary>
        private void ReleaseContinuationPoint(byte[] continuationPoint)
        {
            try
            {
                var continuationPoints = new ByteStringCollection { continuationPoint };
                _session.BrowseNext(null, true, continuationPoints, out BrowseResultCollection _, out DiagnosticInfoCollection _);
            }
            catch
            {
                // Best-effort cleanup only — failing to release just means the server
                // keeps the continuation point alive until it times out.
            }
        }

        /// <summary>
        /// Any auth mode without its own case falls back to anonymous. Certificate mode uses the
        /// application certificate loaded in ConnectAsync, which can be null if no certificate
        /// could be created.
        /// </summary>
        private UserIdentity GetUserIdentity()
        {
            switch (_config.AuthMode)
            {
                case OpcUaAuthMode.Anonymous:
                    return new UserIdentity(new AnonymousIdentityToken());

                case OpcUaAuthMode.UserPassword:
                    return new UserIdentity(_config.User, _config.Password);

                case OpcUaAuthMode.Certificate:
                    return new UserIdentity(_application?.ApplicationConfiguration?.SecurityConfiguration?.ApplicationCertificate?.Certificate);
                
                default:
                    return new UserIdentity(new AnonymousIdentityToken());
            }
        }

        /// <summary>
        /// Maps the config enum to the SDK's policy URI. Any value without a case maps to the
        /// no-security policy.
        /// </summary>
        private string GetSecurityPolicyUri(OpcUaSecurityPolicy policy)
        {
            switch (policy)
            {
                case OpcUaSecurityPolicy.None:
                    return SecurityPolicies.None;
                case OpcUaSecurityPolicy.Basic128Rsa15:
                    return SecurityPolicies.Basic128Rsa15;
                case OpcUaSecurityPolicy.Basic256:
                    return SecurityPolicies.Basic256;
                case OpcUaSecurityPolicy.Basic256Sha256:
                    return SecurityPolicies.Basic256Sha256;
                case OpcUaSecurityPolicy.Aes128_Sha256_RsaOaep:
                    return SecurityPolicies.Aes128_Sha256_RsaOaep;
                case OpcUaSecurityPolicy.Aes256_Sha256_RsaPss:
                    return SecurityPolicies.Aes256_Sha256_RsaPss;
                default:
                    return SecurityPolicies.None;
            }
        }

        /// <summary>
        /// Maps the config enum to the SDK's message mode. Any value without a case maps to None.
        /// </summary>
        private MessageSecurityMode GetMessageSecurityMode(OpcUaMessageSecurity mode)
        {
            switch (mode)
            {
                case OpcUaMessageSecurity.None:
                    return MessageSecurityMode.None;
                case OpcUaMessageSecurity.Sign:
                    return MessageSecurityMode.Sign;
                case OpcUaMessageSecurity.SignAndEncrypt:
                    return MessageSecurityMode.SignAndEncrypt;
                default:
                    return MessageSecurityMode.None;
            }
        }

        /// <summary>
        /// Converts an OPC UA value to bytes.
        /// If the value is an array, it serializes it to JSON first, otherwise uses binary conversion.
        /// </summary>
        private byte[] ConvertOpcUaValueToBytes(object value)
        {
            // Null gives an empty array, so callers get zero bytes rather than null for a good
            // read that carries no value.
            if (value == null) return Array.Empty<byte>();

            // Handle arrays by serializing to JSON (since requirement is to publish arrays)
            if (value is Array array)
            {
                // Serialize array to JSON string
                string json = JsonConvert.SerializeObject(array);
                // Every array is published as UTF-8 JSON. Example: an int[] {1, 2} becomes the 5
                // bytes of "[1,2]". Because byte[] is also an Array, a ByteString value is
                // serialized too, and Newtonsoft writes it as a base64 JSON string.
                return Encoding.UTF8.GetBytes(json);
            }

            // Handle single values based on type
            switch (value)
            {
                // Scalars use BitConverter in the machine's byte order. Example: int 300 becomes
                // [0x2C, 0x01, 0x00, 0x00] on a little-endian machine, and a bool becomes 1 byte.
                case bool b: return BitConverter.GetBytes(b);
                case sbyte sb: return new byte[] { (byte)sb };
                case byte bVal: return new byte[] { bVal };
                case short s: return BitConverter.GetBytes(s);
                case ushort us: return BitConverter.GetBytes(us);
                case int i: return BitConverter.GetBytes(i);
                case uint ui: return BitConverter.GetBytes(ui);
                case long l: return BitConverter.GetBytes(l);
                case ulong ul: return BitConverter.GetBytes(ul);
                case float f: return BitConverter.GetBytes(f);
                case double d: return BitConverter.GetBytes(d);
                case string str: return Encoding.UTF8.GetBytes(str);
                // Types without a case, such as DateTime or NodeId values, are published as the
                // UTF-8 text of ToString().
                default: return Encoding.UTF8.GetBytes(value.ToString() ?? "");
            }
        }

        /// <summary>
        /// Converts a value based on the provided DataType string.
        /// DEPRECATED: Use ConvertOpcUaValueToBytes instead for Read operations.
        /// </summary>
        private byte[] ConvertValueToBytes(object value, string dataType)
        {
            // The value is converted to the named type first, so Convert throws when the value
            // cannot be converted. A null value gives an empty array.
            if (value == null) return Array.Empty<byte>();

            // The type name is matched in upper case, so "Int32", "int32" and "INT32" select the
            // same case.
            switch (dataType.ToUpper())
            {
                case "BOOLEAN":
                    return BitConverter.GetBytes(Convert.ToBoolean(value));
                case "SBYTE":
                    // The sbyte is reinterpreted as a byte. Example: -1 becomes 0xFF.
                    return new byte[] { (byte)Convert.ToSByte(value) };
                case "BYTE":
                    return new byte[] { Convert.ToByte(value) };
                case "INT16":
                    return BitConverter.GetBytes(Convert.ToInt16(value));
                case "UINT16":
                    return BitConverter.GetBytes(Convert.ToUInt16(value));
                case "INT32":
                    return BitConverter.GetBytes(Convert.ToInt32(value));
                case "UINT32":
                    return BitConverter.GetBytes(Convert.ToUInt32(value));
                case "INT64":
                    return BitConverter.GetBytes(Convert.ToInt64(value));
                case "UINT64":
                    return BitConverter.GetBytes(Convert.ToUInt64(value));
                case "FLOAT32":
                case "FLOAT":
                    return BitConverter.GetBytes(Convert.ToSingle(value));
                case "FLOAT64":
                case "DOUBLE":
                    return BitConverter.GetBytes(Convert.ToDouble(value));
                case "STRING":
                    return Encoding.UTF8.GetBytes(value.ToString() ?? "");
                default:
                    // Unknown type names fall back to UTF-8 text, just like "STRING".
                    return Encoding.UTF8.GetBytes(value.ToString() ?? "");
            }
        }

        /// <summary>
        /// Reads from offset 0 and ignores any extra bytes. An empty array makes data[0] throw
        /// IndexOutOfRangeException, and too few bytes for the chosen type make BitConverter throw.
        /// "BOOL" is accepted here as an alias for "BOOLEAN".
        /// </summary>
        private object ConvertBytesToValue(byte[] data, string dataType)
        {
            switch (dataType.ToUpper())
            {
                case "BOOLEAN":
                case "BOOL":
                    // Any non-zero first byte decodes as true.
                    return BitConverter.ToBoolean(data, 0);
                case "SBYTE":
                    // Example: the byte 0xFF becomes -1.
                    return (sbyte)data[0];
                case "BYTE":
                    return data[0];
                case "INT16":
                    return BitConverter.ToInt16(data, 0);
                case "UINT16":
                    return BitConverter.ToUInt16(data, 0);
                case "INT32":
                    return BitConverter.ToInt32(data, 0);
                case "UINT32":
                    return BitConverter.ToUInt32(data, 0);
                case "INT64":
                    return BitConverter.ToInt64(data, 0);
                case "UINT64":
                    return BitConverter.ToUInt64(data, 0);
                case "FLOAT32":
                case "FLOAT":
                    return BitConverter.ToSingle(data, 0);
                case "FLOAT64":
                case "DOUBLE":
                    return BitConverter.ToDouble(data, 0);
                case "STRING":
                    return Encoding.UTF8.GetString(data);
                default:
                    // Unknown type names decode as UTF-8 text, so the node is written a string
                    // Variant.
                    return Encoding.UTF8.GetString(data);
            }
        }

        #endregion
    }
}
