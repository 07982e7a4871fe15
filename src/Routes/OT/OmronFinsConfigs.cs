/*
 * Holds the FINS data types, memory areas, transport protocols and write directions.
 */
namespace TalroTix.Routes.OT;

public enum FinsDataType
{
    BOOL,
    BYTE,
    INT,
    UINT,
    DINT,
    UDINT,
    LINT,
    ULINT,
    REAL,
    LREAL,
    ASCII,
    STRING
}

public enum FinsMemoryType
{
    CIO,
    WR,
    HR,
    AR,
    DM,
    CNT,
    TIM,
    EM
}

public enum FinsProtocol
{
    TCP,
    UDP
}

/// <summary>
/// ToAll is listed first, so it is the default when no direction is set.
/// </summary>
public enum FinsWriteDirection
{
    ToAll,
    ToMQTT,
    ToFINS
}
