// Stand-in for the session, session factory and discovery client of Opc.Ua.Client (OPC Foundation
// UA .NET Standard, not served here), written from their caller (src/Routes/OT/OpcUaAdapter.cs).
// The OPC UA protocol is not rebuilt: a session talks to the in-process server of its endpoint URL
// (InProcessServer.cs), so it is connected from creation until it is closed, keep-alives never
// fail, and the user identity and security settings are taken as given (nothing signs in).
using Opc.Ua;

namespace Opc.Ua.Client
{
    public delegate void KeepAliveEventHandler(ISession session, KeepAliveEventArgs e);

    public class KeepAliveEventArgs : EventArgs
    {
        public ServiceResult Status { get; }

        public KeepAliveEventArgs(ServiceResult status)
        {
            Status = status;
        }
    }

    public interface ISession : IDisposable
    {
        bool Connected { get; }
        bool Disposed { get; }
        int KeepAliveInterval { get; set; }
        NamespaceTable NamespaceUris { get; }
        event KeepAliveEventHandler KeepAlive;

        StatusCode Close();
        Task<StatusCode> CloseAsync(CancellationToken ct = default);

        Task<DataValue> ReadValueAsync(NodeId nodeId, CancellationToken ct = default);
        Task<ReadResponse> ReadAsync(RequestHeader? requestHeader, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead, CancellationToken ct);
        Task<WriteResponse> WriteAsync(RequestHeader? requestHeader, WriteValueCollection nodesToWrite, CancellationToken ct);

        void TranslateBrowsePathsToNodeIds(RequestHeader? requestHeader, BrowsePathCollection browsePaths, out BrowsePathResultCollection results, out DiagnosticInfoCollection diagnosticInfos);
        void Browse(RequestHeader? requestHeader, ViewDescription? view, uint requestedMaxReferencesPerNode, BrowseDescriptionCollection nodesToBrowse, out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos);
        void BrowseNext(RequestHeader? requestHeader, bool releaseContinuationPoints, ByteStringCollection continuationPoints, out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos);
    }

    internal sealed class InProcessSession : ISession
    {
        private readonly InProcessServer _server;

        public InProcessSession(InProcessServer server)
        {
            _server = server;
        }

        public bool Connected { get; private set; } = true;
        public bool Disposed { get; private set; }
        public int KeepAliveInterval { get; set; }
        public NamespaceTable NamespaceUris => _server.NamespaceUris;
        public event KeepAliveEventHandler? KeepAlive { add { } remove { } }

        public StatusCode Close()
        {
            Connected = false;
            return StatusCodes.Good;
        }

        public Task<StatusCode> CloseAsync(CancellationToken ct = default) => Task.FromResult(Close());

        public void Dispose()
        {
            Close();
            Disposed = true;
        }

        public Task<DataValue> ReadValueAsync(NodeId nodeId, CancellationToken ct = default)
        {
            EnsureConnected();
            return Task.FromResult(_server.Read(nodeId));
        }

        public Task<ReadResponse> ReadAsync(RequestHeader? requestHeader, double maxAge, TimestampsToReturn timestampsToReturn, ReadValueIdCollection nodesToRead, CancellationToken ct)
        {
            EnsureConnected();
            var response = new ReadResponse();
            foreach (var item in nodesToRead)
                response.Results.Add(item.AttributeId == Attributes.Value && item.NodeId != null
                    ? _server.Read(item.NodeId)
                    : new DataValue(new Variant(null), StatusCodes.BadAttributeIdInvalid));
            return Task.FromResult(response);
        }

        public Task<WriteResponse> WriteAsync(RequestHeader? requestHeader, WriteValueCollection nodesToWrite, CancellationToken ct)
        {
            EnsureConnected();
            var response = new WriteResponse();
            foreach (var item in nodesToWrite)
                response.Results.Add(item.AttributeId == Attributes.Value && item.NodeId != null && item.Value != null
                    ? _server.Write(item.NodeId, item.Value)
                    : StatusCodes.BadAttributeIdInvalid);
            return Task.FromResult(response);
        }

        public void TranslateBrowsePathsToNodeIds(RequestHeader? requestHeader, BrowsePathCollection browsePaths, out BrowsePathResultCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            EnsureConnected();
            results = new BrowsePathResultCollection();
            results.AddRange(browsePaths.Select(_server.Translate));
            diagnosticInfos = new DiagnosticInfoCollection();
        }

        /// <summary>The in-process server has no address space, so every node has no references.</summary>
        public void Browse(RequestHeader? requestHeader, ViewDescription? view, uint requestedMaxReferencesPerNode, BrowseDescriptionCollection nodesToBrowse, out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            EnsureConnected();
            results = new BrowseResultCollection();
            results.AddRange(nodesToBrowse.Select(_ => new BrowseResult()));
            diagnosticInfos = new DiagnosticInfoCollection();
        }

        public void BrowseNext(RequestHeader? requestHeader, bool releaseContinuationPoints, ByteStringCollection continuationPoints, out BrowseResultCollection results, out DiagnosticInfoCollection diagnosticInfos)
        {
            EnsureConnected();
            results = new BrowseResultCollection();
            results.AddRange(continuationPoints.Select(_ => new BrowseResult()));
            diagnosticInfos = new DiagnosticInfoCollection();
        }

        private void EnsureConnected()
        {
            if (!Connected)
                throw new ServiceResultException(StatusCodes.BadNotConnected, "BadNotConnected: the session is closed.");
        }
    }

    public class DefaultSessionFactory
    {
        public static DefaultSessionFactory Instance { get; } = new();

        public Task<ISession> CreateAsync(
            ApplicationConfiguration configuration,
            ConfiguredEndpoint endpoint,
            bool updateBeforeConnect,
            bool checkDomain,
            string sessionName,
            uint sessionTimeout,
            IUserIdentity identity,
            IList<string>? preferredLocales,
            CancellationToken ct = default) =>
            Task.FromResult<ISession>(new InProcessSession(InProcessServer.For(endpoint.Description.EndpointUrl)));
    }

    /// <summary>The in-process server offers one endpoint, without security.</summary>
    public sealed class DiscoveryClient : IDisposable
    {
        private readonly Uri _url;

        private DiscoveryClient(Uri url)
        {
            _url = url;
        }

        public static DiscoveryClient Create(Uri discoveryUrl, EndpointConfiguration configuration) => new DiscoveryClient(discoveryUrl);

        public Task<EndpointDescriptionCollection> GetEndpointsAsync(IList<string>? profileUris, CancellationToken ct = default)
        {
            var url = _url.OriginalString;
            return Task.FromResult(new EndpointDescriptionCollection
            {
                new EndpointDescription
                {
                    EndpointUrl = url,
                    SecurityMode = MessageSecurityMode.None,
                    SecurityPolicyUri = SecurityPolicies.None,
                    Server = new ApplicationDescription { ApplicationUri = $"urn:in-process:{url}", ApplicationType = ApplicationType.Server },
                    UserIdentityTokens = new UserTokenPolicyCollection(new[] { new UserTokenPolicy(UserTokenType.Anonymous), new UserTokenPolicy(UserTokenType.UserName) })
                }
            });
        }

        public void Dispose() { }
    }
}
