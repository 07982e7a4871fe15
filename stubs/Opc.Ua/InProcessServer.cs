// Part of the stand-in for the OPC UA client of Opc.Ua / Opc.Ua.Client (OPC Foundation UA .NET
// Standard, not served here). The OPC UA server and its protocol stack are not rebuilt: each
// endpoint URL gets one in-process server that keeps the node values it is given, so a session
// reads back what the project wrote. A node that was never written reads as BadNodeIdUnknown. The
// server has no address space to browse: a browse path names the node whose string identifier is
// the path's names joined with '/', in the namespace of the path's names.
using System.Collections.Concurrent;

namespace Opc.Ua
{
    internal sealed class InProcessServer
    {
        private static readonly ConcurrentDictionary<string, InProcessServer> Servers = new(StringComparer.OrdinalIgnoreCase);

        private readonly ConcurrentDictionary<NodeId, object?> _values = new();

        public NamespaceTable NamespaceUris { get; }

        private InProcessServer(string endpointUrl)
        {
            NamespaceUris = new NamespaceTable(new[] { "http://opcfoundation.org/UA/", $"urn:in-process:{endpointUrl}" });
        }

        public static InProcessServer For(string endpointUrl) => Servers.GetOrAdd(endpointUrl, url => new InProcessServer(url));

        public DataValue Read(NodeId nodeId) =>
            _values.TryGetValue(nodeId, out var value)
                ? new DataValue(new Variant(value))
                : new DataValue(new Variant(null), StatusCodes.BadNodeIdUnknown);

        public StatusCode Write(NodeId nodeId, DataValue value)
        {
            _values[nodeId] = value.Value;
            return StatusCodes.Good;
        }

        public BrowsePathResult Translate(BrowsePath browsePath)
        {
            var result = new BrowsePathResult { StatusCode = StatusCodes.Good };
            var names = browsePath.RelativePath.Elements.Select(e => e.TargetName!).ToList();
            if (names.Count == 0)
            {
                result.StatusCode = StatusCodes.BadNothingToDo;
                return result;
            }
            var path = string.Join("/", names.Select(n => n.Name));
            result.Targets.Add(new BrowsePathTarget { TargetId = new ExpandedNodeId(new NodeId(path, names[^1].NamespaceIndex)) });
            return result;
        }
    }
}
