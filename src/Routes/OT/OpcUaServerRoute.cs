using TalroTix.Routes.Base.Certificates;
using TalroTix.Station;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TalroTix.Routes.OT
{
    /// <summary>
    /// OT route that runs an embedded OPC UA <i>server</i>: external OPC UA clients connect to this
    /// broker and read/write the route's tags. Topic values bridge into the node tree via
    /// <c>OnTagValueChangedAsync</c>; OPC UA writes from clients are published into the topic space.
    /// </summary>
    public class OpcUaServerRoute : OTServerRouteBase, ICertificateManagedRoute
    {
        private readonly OpcUaConfig _config;
        private OpcUaServerEngine _engine;

        public OpcUaServerRoute(OpcUaConfig config, string routeName) : base(routeName)
        {
            _config = config;
        }

        public IReadOnlyList<CertStoreInfo> GetCertificateStores()
        {
            return OpcUaCertificateStores.Build(_config.PkiDir);
        }

        public IReadOnlyList<string> GetActiveCertificateThumbprints()
        {
            return _engine?.GetActiveCertificateThumbprints() ?? Array.Empty<string>();
        }

        public async Task RequestReconnectAsync(CertificateChangeKind changeKind = CertificateChangeKind.TrustStore, CancellationToken cancellationToken = default)
        {
            // Only own-certificate changes need the engine to reload its application instance
            // certificate, hence the engine restart in that case only.
            if (changeKind != CertificateChangeKind.OwnCertificate || _engine == null || !_isRunning)
                return;

            try
            {
                await _engine.ReloadOwnCertificateAsync();
                Status.RecordConnected();
            }
            catch (Exception ex)
            {
                Status.RecordError();
                await Logger.LogEventAsync(Logger.Level.Error, Logger.Outcome.Fail, nameof(OpcUaServerRoute),
                    nameof(RequestReconnectAsync), $"Failed to reload server certificate for route '{Name}': {ex.Message}");
            }
        }

        protected override int ServerPort => _config.ServerPort;

        /// <summary>The URL external clients should connect to (host part from <c>Dns.GetHostName()</c>).</summary>
        public string EndpointUrl => _engine?.EndpointUrl ?? $"opc.tcp://<host>:{_config.ServerPort}{_config.EndpointPath}";

        public int SessionCount => _engine?.SessionCount ?? 0;

        protected override async Task StartServerAsync()
        {
            _engine = new OpcUaServerEngine(_config, Name, GetAllTags(), (tag, value) =>
            {
                PublishTagValue(tag, value);
            });
            await _engine.StartAsync();
        }

        protected override async Task StopServerAsync()
        {
            if (_engine != null)
            {
                await _engine.StopAsync();
                _engine = null;
            }
        }

        protected override Task OnTagValueChangedAsync(OTTag tag, string payload, string topic)
        {
            _engine?.NodeManager?.UpdateTagValue(tag, payload);
            return Task.CompletedTask;
        }

        protected override Task OnWildcardTopicMessageAsync(string mappingName, string topic, string payload)
        {
            _engine?.NodeManager?.UpdateDynamicNode(topic, payload);
            return Task.CompletedTask;
        }

    }
}
