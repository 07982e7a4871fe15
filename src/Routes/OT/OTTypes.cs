/*
 * Holds shared OT settings: the tag data types, how values are published, the quality reported
 * with a value, and byte and word order.
 */
namespace TalroTix.Routes.OT;

public enum OTDataType
{
    BOOL,
    INT8,
    UINT8,
    INT16,
    UINT16,
    INT32,
    UINT32,
    INT64,
    UINT64,
    FLOAT,
    DOUBLE,
    STRING,
    CHAR,
    WCHAR,
    BCD,
    TIME,
    DATE,
    TOD,
    DATETIME,
    ARRAY,
    STRUCT,
    WORD,
    DWORD,
    LWORD,
    WSTRING,
    NUMBER,
    PACKED
}

public enum OTPublishMode
{
    VALUE_ONLY,
    JSON
}

/// <summary>
/// GOOD is listed first, so it is the enum's default value of zero.
/// </summary>
public enum OTQuality
{
    GOOD,
    BAD,
    UNCERTAIN,
    CONFIG_ERROR,
    NOT_CONNECTED,
    SENSOR_FAULT
}

/// <summary>
/// Byte order and word order are separate enums, so each can be set independently.
/// </summary>
public enum ByteOrder
{
    BigEndian,
    LittleEndian
}

public enum WordOrder
{
    BigEndian,
    LittleEndian
}
