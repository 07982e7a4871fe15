namespace TalroTix.LOT;

/// <summary>
/// TIMESTAMP "format": the current time as ISO or UTC text, Unix seconds or milliseconds, or a
/// custom format.
/// </summary>
public class TimestampExpression : ASTNode
{
    public enum TimestampFormat
    {
        ISO,
        UTC,
        UNIX,
        UNIX_MS,
        Custom
    }

    public TimestampFormat FormatType { get; set; }

    /// <summary>
    /// The format text as written ("ISO", "UNIX-MS", "yyyy-MM-dd" ...).
    /// </summary>
    public string Format { get; set; }
}
