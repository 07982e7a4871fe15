/*
 * Holds where one encrypted audit batch sits in its file.
 */
namespace TalroTix.Station;

public class AuditBlock
{
    public long Offset { get; set; }

    public int Length { get; set; }
    public string IV { get; set; } = null!;

    public int Records { get; set; }
}
