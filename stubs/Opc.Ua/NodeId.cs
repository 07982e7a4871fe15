// Stand-in for NodeId, ExpandedNodeId, QualifiedName, NamespaceTable and the well-known node ids of
// Opc.Ua (OPC Foundation UA .NET Standard, not served here), written from their caller
// (src/Routes/OT/OpcUaAdapter.cs). The OPC UA stack is not rebuilt: these are plain values.
namespace Opc.Ua
{
    /// <summary>
    /// A node id: a namespace index and a numeric (i=), string (s=), GUID (g=) or opaque (b=)
    /// identifier, written as "ns=2;s=Line1.Speed" (the "ns=0;" part is left out).
    /// </summary>
    public class NodeId
    {
        public ushort NamespaceIndex { get; }
        public object Identifier { get; }
        private readonly char _kind;

        public static readonly NodeId Null = new(0u);

        public NodeId(uint value, ushort namespaceIndex = 0) : this('i', value, namespaceIndex) { }

        public NodeId(string value, ushort namespaceIndex) : this('s', value, namespaceIndex) { }

        private NodeId(char kind, object identifier, ushort namespaceIndex)
        {
            _kind = kind;
            Identifier = identifier;
            NamespaceIndex = namespaceIndex;
        }

        /// <summary>Parses the text form; throws ArgumentException when the text is not a node id.</summary>
        public static NodeId Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                throw new ArgumentException("A node id must not be empty.", nameof(text));
            var rest = text.Trim();
            ushort ns = 0;
            if (rest.StartsWith("ns=", StringComparison.Ordinal))
            {
                var semicolon = rest.IndexOf(';');
                if (semicolon < 0 || !ushort.TryParse(rest[3..semicolon], out ns))
                    throw new ArgumentException($"Invalid namespace in node id '{text}'.", nameof(text));
                rest = rest[(semicolon + 1)..];
            }
            if (rest.Length < 2 || rest[1] != '=')
                throw new ArgumentException($"Invalid node id '{text}'.", nameof(text));
            var value = rest[2..];
            return rest[0] switch
            {
                'i' when uint.TryParse(value, out var number) => new NodeId(number, ns),
                's' => new NodeId(value, ns),
                'g' when Guid.TryParse(value, out var guid) => new NodeId('g', guid, ns),
                'b' => new NodeId('b', Convert.FromBase64String(value), ns),
                _ => throw new ArgumentException($"Invalid node id '{text}'.", nameof(text))
            };
        }

        public override string ToString()
        {
            var identifier = Identifier is byte[] bytes ? Convert.ToBase64String(bytes) : Identifier.ToString();
            return NamespaceIndex == 0 ? $"{_kind}={identifier}" : $"ns={NamespaceIndex};{_kind}={identifier}";
        }

        public override bool Equals(object? obj) => obj is NodeId other && other.ToString() == ToString();

        public override int GetHashCode() => ToString().GetHashCode();
    }

    /// <summary>A node id as a server returns it in references and browse path targets.</summary>
    public class ExpandedNodeId
    {
        private readonly NodeId _nodeId;

        public ExpandedNodeId(NodeId nodeId)
        {
            _nodeId = nodeId;
        }

        public static NodeId ToNodeId(ExpandedNodeId nodeId, NamespaceTable namespaceTable) => nodeId._nodeId;

        public override string ToString() => _nodeId.ToString();
    }

    public class QualifiedName
    {
        public string Name { get; }
        public ushort NamespaceIndex { get; }

        public QualifiedName(string name, ushort namespaceIndex = 0)
        {
            Name = name;
            NamespaceIndex = namespaceIndex;
        }

        public override string ToString() => NamespaceIndex == 0 ? Name : $"{NamespaceIndex}:{Name}";
    }

    /// <summary>The namespace URIs of a server; a node id's namespace index points into it.</summary>
    public class NamespaceTable
    {
        private readonly List<string> _uris;

        public NamespaceTable(IEnumerable<string> uris)
        {
            _uris = uris.ToList();
        }

        public int Count => _uris.Count;
    }

    public static class ObjectIds
    {
        public static readonly NodeId ObjectsFolder = new NodeId(85);
    }

    public static class ReferenceTypeIds
    {
        public static readonly NodeId HierarchicalReferences = new NodeId(33);
    }

    public static class Attributes
    {
        public const uint Value = 13;
    }
}
