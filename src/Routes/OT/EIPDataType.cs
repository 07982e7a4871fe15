/*
 * Lists the tag data types an EtherNet/IP route can read.
 */
namespace TalroTix.Routes.OT;

public enum EIPDataType
{
    Boolean,
    Byte,
    INT16,
    UINT16,
    INT32,
    UINT32,
    INT64,
    UINT64,
    Float32,
    Float64,
    ASCII,
    String
}
