// Stand-in for the request and result types of the OPC UA Read, Write, Browse, BrowseNext and
// TranslateBrowsePathsToNodeIds services of Opc.Ua (OPC Foundation UA .NET Standard, not served
// here), written from their caller (src/Routes/OT/OpcUaAdapter.cs). Plain data holders.
namespace Opc.Ua
{
    public class RequestHeader { }

    public class ViewDescription { }

    public class DiagnosticInfo { }

    public class DiagnosticInfoCollection : List<DiagnosticInfo> { }

    public enum TimestampsToReturn
    {
        Source,
        Server,
        Both,
        Neither
    }

    public class ReadValueId
    {
        public NodeId? NodeId { get; set; }
        public uint AttributeId { get; set; }
    }

    public class ReadValueIdCollection : List<ReadValueId>
    {
        public ReadValueIdCollection() { }
        public ReadValueIdCollection(int capacity) : base(capacity) { }
    }

    public class DataValueCollection : List<DataValue> { }

    public class ReadResponse
    {
        public DataValueCollection Results { get; } = new();
    }

    public class WriteValue
    {
        public NodeId? NodeId { get; set; }
        public uint AttributeId { get; set; }
        public DataValue? Value { get; set; }
    }

    public class WriteValueCollection : List<WriteValue> { }

    public class StatusCodeCollection : List<StatusCode> { }

    public class WriteResponse
    {
        public StatusCodeCollection Results { get; } = new();
    }

    public class RelativePathElement
    {
        public NodeId? ReferenceTypeId { get; set; }
        public bool IsInverse { get; set; }
        public bool IncludeSubtypes { get; set; }
        public QualifiedName? TargetName { get; set; }
    }

    public class RelativePathElementCollection : List<RelativePathElement> { }

    public class RelativePath
    {
        public RelativePathElementCollection Elements { get; } = new();
    }

    public class BrowsePath
    {
        public NodeId? StartingNode { get; set; }
        public RelativePath RelativePath { get; set; } = new();
    }

    public class BrowsePathCollection : List<BrowsePath> { }

    public class BrowsePathTarget
    {
        public ExpandedNodeId? TargetId { get; set; }
    }

    public class BrowsePathTargetCollection : List<BrowsePathTarget> { }

    public class BrowsePathResult
    {
        public StatusCode StatusCode { get; set; }
        public BrowsePathTargetCollection Targets { get; } = new();
    }

    public class BrowsePathResultCollection : List<BrowsePathResult> { }

    public enum BrowseDirection
    {
        Forward,
        Inverse,
        Both
    }

    [Flags]
    public enum BrowseResultMask : uint
    {
        None = 0,
        ReferenceTypeId = 1,
        IsForward = 2,
        NodeClass = 4,
        BrowseName = 8,
        DisplayName = 16,
        TypeDefinition = 32
    }

    public class BrowseDescription
    {
        public NodeId? NodeId { get; set; }
        public BrowseDirection BrowseDirection { get; set; }
        public NodeId? ReferenceTypeId { get; set; }
        public bool IncludeSubtypes { get; set; }
        public uint NodeClassMask { get; set; }
        public uint ResultMask { get; set; }
    }

    public class BrowseDescriptionCollection : List<BrowseDescription> { }

    public class ReferenceDescription
    {
        public QualifiedName BrowseName { get; set; } = new("");
        public ExpandedNodeId? NodeId { get; set; }
    }

    public class ReferenceDescriptionCollection : List<ReferenceDescription> { }

    public class BrowseResult
    {
        public ReferenceDescriptionCollection References { get; } = new();
        public byte[]? ContinuationPoint { get; set; }
    }

    public class BrowseResultCollection : List<BrowseResult> { }

    public class ByteStringCollection : List<byte[]> { }
}
