/*
 * Hosts an OPC UA server for one route's tags, built entirely from an OpcUaConfig.
 * OpcUaServerEngine.StartAsync builds the application configuration (four directory PKI stores,
 * exactly one security policy, the user token policies and quotas), requires an application
 * certificate within 30 seconds, then starts a CalrorelOpcUaServer. During start the SDK asks that
 * server for its node manager, and once it has started the server hooks session events to count
 * sessions and to validate user identities. Client writes reach the caller through the
 * onExternalWrite callback, which is handed down to the node manager. StopAsync clears both the
 * server and the application, so each StartAsync, including the one in ReloadOwnCertificateAsync,
 * builds everything afresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Opc.Ua;
using Opc.Ua.Configuration;
using Opc.Ua.Server;
using TalroTix.Station;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// Runs the actual OPC UA *server*: a <see cref="CalrorelOpcUaServer"/> (StandardServer) hosting the
    /// node tree for the route's tags. Owns the application lifecycle (start/stop, certificate handling,
    /// identity token validation, security policies).
    /// </summary>
    public class OpcUaServerEngine
    {
        private readonly OpcUaConfig _config;
        private readonly string _routeName;
        private readonly IEnumerable<OTTag> _tags;
        private readonly Action<OTTag, object> _onExternalWrite;

        /// <summary>
        /// Both stay null before StartAsync and after StopAsync; while they are null, NodeManager
        /// returns null, SessionCount returns 0 and the thumbprint list is empty.
        /// </summary>
        private ApplicationInstance _application;
        private CalrorelOpcUaServer _server;

        /// <summary>
        /// Set only when the SDK calls CreateMasterNodeManager during Start, so it can still be
        /// null just after construction or after a failed start.
        /// </summary>
        public OpcUaNodeManager NodeManager => _server?.NodeManager;
        public int SessionCount => _server?.SessionCount ?? 0;

        /// <summary>
        /// Thumbprints of the certificates currently in use: our own application certificate, plus every
        /// client certificate held by a connected session.
        /// </summary>
        public IReadOnlyList<string> GetActiveCertificateThumbprints()
        {
            var thumbprints = new List<string>();
            // Reads the field once into a local, so a concurrent StopAsync that nulls _server
            // cannot cause a null dereference partway through the method.
            var server = _server;
            if (server == null) return thumbprints;

            // Any link in this chain may be null, for example when no certificate has been loaded;
            // AddThumbprint then skips the null value.
            var own = _application?.ApplicationConfiguration?.SecurityConfiguration?.ApplicationCertificate?.Certificate;
            AddThumbprint(thumbprints, own?.Thumbprint);

            foreach (var thumbprint in server.GetConnectedClientCertificateThumbprints())
                AddThumbprint(thumbprints, thumbprint);

            return thumbprints;
        }

        /// <summary>
        /// Drops null or empty values and ignores case when checking for duplicates, so "AB12"
        /// followed by "ab12" yields one entry, kept as first seen.
        /// </summary>
        private static void AddThumbprint(List<string> thumbprints, string thumbprint)
        {
            if (string.IsNullOrEmpty(thumbprint)) return;
            if (!thumbprints.Contains(thumbprint, StringComparer.OrdinalIgnoreCase))
                thumbprints.Add(thumbprint);
        }

        /// <summary>
        /// Uses the machine's host name, while the server actually binds to the localhost base
        /// address built in StartAsync; this string is used for display and logging.
        /// </summary>
        public string EndpointUrl => $"opc.tcp://{System.Net.Dns.GetHostName()}:{_config.ServerPort}{_config.EndpointPath}";

        public OpcUaServerEngine(OpcUaConfig config, string routeName,
            IEnumerable<OTTag> tags, Action<OTTag, object> onExternalWrite)
        {
            _config = config;
            _routeName = routeName;
            _tags = tags;
            _onExternalWrite = onExternalWrite;
        }

        public async Task StartAsync()
        {
            // Empty config values fall back to defaults; for route "Line1" on host "plc01" the
            // default URI becomes urn:plc01:Calrorel:Line1.
            var applicationName = string.IsNullOrEmpty(_config.ApplicationName) ? "CyleLix_OpcUaServer" : _config.ApplicationName;
            var applicationUri = string.IsNullOrEmpty(_config.ApplicationUri)
                ? $"urn:{System.Net.Dns.GetHostName()}:Calrorel:{_routeName}"
                : _config.ApplicationUri;
            // Trimming trailing slashes keeps the store paths clean: a PkiDir of "/data/pki/"
            // gives "/data/pki/own" rather than "/data/pki//own".
            var pkiRoot = string.IsNullOrEmpty(_config.PkiDir) ? "%LocalApplicationData%/OPC Foundation/pki" : _config.PkiDir.TrimEnd('/');

            // Sessions time out between 10 s and 1 h, publishing intervals range from 100 ms to 1
            // h, and at most 100 sessions and 100 subscriptions are accepted; the transport
            // collection is left empty.
            var appConfig = new ApplicationConfiguration
            {
                ApplicationName = applicationName,
                ApplicationUri = applicationUri,
                ApplicationType = ApplicationType.Server,
                SecurityConfiguration = new SecurityConfiguration
                {
                    ApplicationCertificate = new CertificateIdentifier
                    {
                        StoreType = "Directory",
                        StorePath = $"{pkiRoot}/own",
                        SubjectName = $"CN={applicationName}, O=Calrorel"
                    },
                    TrustedIssuerCertificates = new CertificateTrustList
                    {
                        StoreType = "Directory",
                        StorePath = $"{pkiRoot}/issuer"
                    },
                    TrustedPeerCertificates = new CertificateTrustList
                    {
                        StoreType = "Directory",
                        StorePath = $"{pkiRoot}/trusted"
                    },
                    RejectedCertificateStore = new CertificateStoreIdentifier
                    {
                        StoreType = "Directory",
                        StorePath = $"{pkiRoot}/rejected"
                    },
                    AutoAcceptUntrustedCertificates = _config.AutoAcceptUntrustedCertificates
                },
                TransportConfigurations = new TransportConfigurationCollection(),
                TransportQuotas = new TransportQuotas
                {
                    OperationTimeout = _config.Timeout
                },
                ServerConfiguration = new ServerConfiguration
                {
                    BaseAddresses = { $"opc.tcp://localhost:{_config.ServerPort}{_config.EndpointPath}" },
                    SecurityPolicies = BuildSecurityPolicies(),
                    UserTokenPolicies = BuildUserTokenPolicies(),
                    DiagnosticsEnabled = false,
                    MaxSessionCount = 100,
                    MinSessionTimeout = 10000,
                    MaxSessionTimeout = 3600000,
                    MaxRequestAge = 600000,
                    MinPublishingInterval = 100,
                    MaxPublishingInterval = 3600000,
                    PublishingResolution = 50,
                    MaxSubscriptionLifetime = 3600000,
                    MaxMessageQueueSize = 100,
                    MaxNotificationQueueSize = 100,
                    MaxNotificationsPerPublish = 1000,
                    MaxPublishRequestCount = 20,
                    MaxSubscriptionCount = 100,
                    MinSubscriptionLifetime = 10000
                },
                TraceConfiguration = new TraceConfiguration()
            };

            // Runs before ValidateAsync so that whatever the adapter puts on appConfig is included
            // in validation.
            await OpcUaAdapter.ApplyApplicationInstanceCertificateAsync(appConfig, _config);
            await appConfig.ValidateAsync(ApplicationType.Server);

            _application = new ApplicationInstance
            {
                ApplicationConfiguration = appConfig
            };

            // Races the certificate check against a 30-second delay. If the delay finishes first,
            // certOk is false and the start fails, while the check task is left running.
            var certTask = _application.CheckApplicationInstanceCertificatesAsync(false).AsTask();
            var completedTask = await Task.WhenAny(certTask, Task.Delay(30000));
            // Short-circuiting means certTask is awaited only after it has completed. A false
            // result and a timeout both lead to the exception below, but a faulted check rethrows
            // its own exception here instead.
            bool certOk = completedTask == certTask && await certTask;
            if (!certOk)
            {
                throw new InvalidOperationException(
                    "Application instance certificate could not be created or validated. " +
                    "Check PKI_DIR permissions; an OPC UA server cannot start without one.");
            }

            if (_config.AutoAcceptUntrustedCertificates)
            {
                // Accepts only the BadCertificateUntrusted error; any other validation error, such
                // as an expired certificate, still leads to rejection.
                appConfig.CertificateValidator.CertificateValidation += (s, e) =>
                {
                    if (e.Error != null && e.Error.StatusCode == StatusCodes.BadCertificateUntrusted)
                    {
                        e.Accept = true;
                    }
                };
            }

            // A new server is built on every start. If Start throws, _server and _application stay
            // set until StopAsync clears them.
            _server = new CalrorelOpcUaServer(_config, _routeName, _tags, _onExternalWrite);
            try
            {
                await _application.Start(_server);
            }
            catch (ServiceResultException sre)
            {
                // Logs the full ServiceResult and exception, then rethrows it wrapped, with the
                // short result text, for the caller.
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Success, GetLogName(), "StartAsync.Detail",
                    $"ServiceResult={sre.Result?.ToLongString()} | FullException={sre}");
                throw new InvalidOperationException($"OPC UA server start failed: {sre.Result?.ToLongString() ?? sre.Message}", sre);
            }

            // Mirrors the fallback in BuildSecurityPolicies, where a None policy with security on
            // is shown as Basic256Sha256; MessageSecurity is printed as configured.
            var securityDesc = _config.UseSecurity
                ? $"{(_config.SecurityPolicy != OpcUaSecurityPolicy.None ? _config.SecurityPolicy.ToString() : "Basic256Sha256")}/{_config.MessageSecurity}"
                : "None/None";
            await Logger.LogEventAsync(Logger.Level.Information, Logger.Outcome.Success, GetLogName(), "StartAsync",
                $"OPC UA server started at {EndpointUrl} " +
                $"(policy: {securityDesc}, anonymous: {_config.AllowAnonymous})");
        }

        public Task StopAsync()
        {
            try
            {
                // Safe to call when the server was never started, because of the null-conditional.
                _server?.Stop();
            }
            finally
            {
                // The finally block clears both fields even if Stop throws, so the exception still
                // propagates but a following StartAsync builds a fresh application and server.
                _server = null;
                _application = null;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Stops and restarts the server so a newly-imported application instance certificate takes effect.
        /// </summary>
        public async Task ReloadOwnCertificateAsync()
        {
            // The order matters: stopping first releases the port and the server before StartAsync
            // repeats the whole setup, including the certificate check that loads the new
            // certificate. Connected sessions are dropped. If StartAsync throws, the engine stays
            // stopped with null fields.
            await StopAsync();
            await StartAsync();
        }

        private ServerSecurityPolicyCollection BuildSecurityPolicies()
        {
            // The collection always ends up with exactly one policy.
            var policies = new ServerSecurityPolicyCollection();

            if (!_config.UseSecurity)
            {
                // Without security only the None/None endpoint is offered, whatever SecurityPolicy
                // and MessageSecurity say.
                policies.Add(new ServerSecurityPolicy
                {
                    SecurityMode = MessageSecurityMode.None,
                    SecurityPolicyUri = SecurityPolicies.None
                });
                return policies;
            }

            // With UseSecurity on, a configured policy of None is treated as Basic256Sha256, since
            // a secured endpoint needs a real policy.
            var policy = _config.SecurityPolicy == OpcUaSecurityPolicy.None
                ? OpcUaSecurityPolicy.Basic256Sha256
                : _config.SecurityPolicy;

            // Any enum value not listed here, Basic256Sha256 included, maps to the Basic256Sha256
            // URI.
            string uri = policy switch
            {
                OpcUaSecurityPolicy.Basic128Rsa15 => SecurityPolicies.Basic128Rsa15,
                OpcUaSecurityPolicy.Basic256 => SecurityPolicies.Basic256,
                OpcUaSecurityPolicy.Aes128_Sha256_RsaOaep => SecurityPolicies.Aes128_Sha256_RsaOaep,
                OpcUaSecurityPolicy.Aes256_Sha256_RsaPss => SecurityPolicies.Aes256_Sha256_RsaPss,
                _ => SecurityPolicies.Basic256Sha256
            };

            // Only Sign selects signing alone; every other MessageSecurity value, None included,
            // gives SignAndEncrypt.
            var mode = _config.MessageSecurity == OpcUaMessageSecurity.Sign
                ? MessageSecurityMode.Sign
                : MessageSecurityMode.SignAndEncrypt;

            policies.Add(new ServerSecurityPolicy
            {
                SecurityMode = mode,
                SecurityPolicyUri = uri
            });

            return policies;
        }

        private UserTokenPolicyCollection BuildUserTokenPolicies()
        {
            var policies = new UserTokenPolicyCollection();

            if (_config.AllowAnonymous)
                policies.Add(new UserTokenPolicy(UserTokenType.Anonymous));

            // UserName is offered only when a user is configured, which matches
            // ValidateUserIdentity rejecting every username token when User is empty.
            if (!string.IsNullOrEmpty(_config.User))
                policies.Add(new UserTokenPolicy(UserTokenType.UserName));

            if (_config.AllowCertificateAuth)
                policies.Add(new UserTokenPolicy(UserTokenType.Certificate));

            // Keeps the list from ever being empty. With AllowAnonymous false, an anonymous token
            // advertised through this fallback is still refused by ValidateUserIdentity.
            if (policies.Count == 0)
                policies.Add(new UserTokenPolicy(UserTokenType.Anonymous));

            return policies;
        }

        private string GetLogName() => $"OpcUaServerEngine ({_routeName})";
    }

    /// <summary>
    /// StandardServer wrapper that registers an <see cref="OpcUaNodeManager"/> for the route's tags, and
    /// validates username/password and certificate tokens against the configuration while leaving
    /// anonymous access switchable independently.
    /// </summary>
    public class CalrorelOpcUaServer : StandardServer
    {
        private readonly OpcUaConfig _config;
        private readonly string _routeName;
        private readonly IEnumerable<OTTag> _tags;
        private readonly Action<OTTag, object> _onExternalWrite;
        /// <summary>
        /// Changed only through Interlocked in the session event handlers and read with
        /// Volatile.Read. It counts sessions created minus sessions closing.
        /// </summary>
        private int _sessionCount;
        /// <summary>
        /// Stays null until OnServerStarted runs, so the thumbprint enumeration returns an empty
        /// list before then.
        /// </summary>
        private IServerInternal _serverInternal;

        public OpcUaNodeManager NodeManager { get; private set; }
        public int SessionCount => System.Threading.Volatile.Read(ref _sessionCount);

        public CalrorelOpcUaServer(OpcUaConfig config, string routeName,
            IEnumerable<OTTag> tags, Action<OTTag, object> onExternalWrite)
        {
            _config = config;
            _routeName = routeName;
            _tags = tags;
            _onExternalWrite = onExternalWrite;
        }

        protected override ResourceManager CreateResourceManager(IServerInternal server, ApplicationConfiguration configuration)
        {
            return new ResourceManager(configuration);
        }

        protected override MasterNodeManager CreateMasterNodeManager(IServerInternal server, ApplicationConfiguration configuration)
        {
            // Defaults to urn:calrorel:opcua:Line1 for a route named "Line1", and the root folder
            // defaults to the route name.
            var namespaceUri = string.IsNullOrEmpty(_config.NamespaceUri)
                ? $"urn:calrorel:opcua:{_routeName}"
                : _config.NamespaceUri;

            var rootFolder = string.IsNullOrEmpty(_config.RootFolder) ? _routeName : _config.RootFolder;

            NodeManager = new OpcUaNodeManager(server, configuration, namespaceUri, _routeName, rootFolder, _tags, _onExternalWrite);
            // The master node manager wraps this single custom node manager, which is kept in
            // NodeManager for tag and dynamic-node updates.
            return new MasterNodeManager(server, configuration, null, NodeManager);
        }

        /// <summary>
        /// Thumbprints of the X509 certificate each connected client session is bound to. Returned as an
        /// empty list when no server instance is available yet.
        /// </summary>
        public IReadOnlyList<string> GetConnectedClientCertificateThumbprints()
        {
            var thumbprints = new List<string>();
            // Takes a local copy of the field, as in the engine, so the null check and the use see
            // the same instance.
            var serverInternal = _serverInternal;
            if (serverInternal == null) return thumbprints;

            // If enumeration throws partway, the failure is logged and the thumbprints collected
            // so far are still returned.
            try
            {
                foreach (var session in serverInternal.SessionManager.GetSessions())
                {
                    // Sessions without a client certificate, such as those on a None endpoint, add
                    // nothing to the list.
                    var clientCertificate = session?.ClientCertificate;
                    var thumbprint = clientCertificate?.Thumbprint;
                    if (!string.IsNullOrEmpty(thumbprint))
                        thumbprints.Add(thumbprint);
                }
            }
            catch (Exception ex)
            {
                // The logging task is discarded so the method stays synchronous; it is not
                // awaited.
                _ = Logger.LogEventAsync(Logger.Level.Warning, Logger.Outcome.Fail, $"CalrorelOpcUaServer ({_routeName})",
                    "GetConnectedClientCertificateThumbprints",
                    "Could not enumerate connected client certificates: " + ex.Message);
            }

            return thumbprints;
        }

        protected override void OnServerStarted(IServerInternal server)
        {
            // The base startup runs first, so SessionManager is ready before the handlers are
            // attached.
            base.OnServerStarted(server);

            _serverInternal = server;
            // Each start builds a new server instance, so these handlers are attached once per
            // instance and are never subscribed twice.
            server.SessionManager.ImpersonateUser += ValidateUserIdentity;
            server.SessionManager.SessionCreated += (session, reason) => System.Threading.Interlocked.Increment(ref _sessionCount);
            server.SessionManager.SessionClosing += (session, reason) => System.Threading.Interlocked.Decrement(ref _sessionCount);
        }

        /// <summary>
        /// Handles username, X509 and all other tokens in that order. A rejection sets
        /// IdentityValidationError and also throws, and an accepted username or certificate token
        /// sets args.Identity.
        /// </summary>
        private void ValidateUserIdentity(ISession session, ImpersonateEventArgs args)
        {
            if (args.NewIdentity is UserNameIdentityToken userNameToken)
            {
                // A username token is rejected when no user is configured, when the name differs,
                // or when the password differs. The string comparisons are case-sensitive.
                if (string.IsNullOrEmpty(_config.User)
                    || userNameToken.UserName != _config.User
                    || userNameToken.DecryptedPassword != _config.Password)
                {
                    args.IdentityValidationError = StatusCodes.BadUserAccessDenied;
                    throw new ServiceResultException(StatusCodes.BadUserAccessDenied, "Invalid username or password.");
                }

                args.Identity = new UserIdentity(userNameToken);
                return;
            }

            if (args.NewIdentity is X509IdentityToken x509Token)
            {
                // An X509 token is refused outright when certificate authentication is off, even
                // if the certificate itself would validate.
                if (!_config.AllowCertificateAuth)
                {
                    args.IdentityValidationError = StatusCodes.BadIdentityTokenRejected;
                    throw new ServiceResultException(StatusCodes.BadIdentityTokenRejected, "Certificate user authentication is not enabled on this server.");
                }

                try
                {
                    // Every validation failure is reported as the same untrusted error, and the
                    // inner exception's details are discarded.
                    CertificateValidator.Validate(x509Token.Certificate);
                }
                catch (Exception)
                {
                    args.IdentityValidationError = StatusCodes.BadIdentityTokenRejected;
                    throw new ServiceResultException(StatusCodes.BadIdentityTokenRejected, "The user certificate is not trusted.");
                }

                args.Identity = new UserIdentity(x509Token);
                return;
            }

            // Anonymous tokens, and any token type not handled above, land here. They are allowed
            // only when AllowAnonymous is set, and args.Identity is left unset.
            if (!_config.AllowAnonymous)
            {
                args.IdentityValidationError = StatusCodes.BadIdentityTokenRejected;
                throw new ServiceResultException(StatusCodes.BadIdentityTokenRejected, "Anonymous access is not allowed on this server.");
            }
        }
    }
}
