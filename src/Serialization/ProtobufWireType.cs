using System.Buffers.Binary;
using TalroTix.LOT;

namespace TalroTix.Serialization;

/// <summary>
/// Values match the protobuf wire numbers, which sit in the low three bits of a field key. For
/// example, key byte 0x0A gives field 1 and wire type 2.
/// </summary>
public enum ProtobufWireType
{
    Varint = 0,          // int32, int64, uint32, uint64, sint32, sint64, bool, enum
    Fixed64 = 1,         // fixed64, sfixed64, double
    LengthDelimited = 2, // string, bytes, embedded messages, packed repeated fields
    StartGroup = 3,      // DEPRECATED
    EndGroup = 4,        // DEPRECATED
    Fixed32 = 5          // fixed32, sfixed32, float
}
