namespace TalroTix.Routes.Persistence;

/// <summary>
/// One persisted last-good tag snapshot. <see cref="TagKey"/> is the unique key
/// (topic when mapped, or <c>{connection}::{address}</c>); a new value for the
/// same key overwrites the previous one.
/// </summary>
public sealed class SnapshotEntry
{
    public string TagKey { get; set; } = string.Empty;
    public string Payload { get; set; } = string.Empty;
    public string Quality { get; set; } = string.Empty;
    public DateTime UpdatedUtc { get; set; }
    public SnapshotSource Source { get; set; }
}
