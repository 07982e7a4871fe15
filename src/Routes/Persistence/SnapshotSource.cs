namespace TalroTix.Routes.Persistence;

/// <summary>Origin of a persisted snapshot.</summary>
public enum SnapshotSource
{
    /// <summary>
    /// The snapshot came from the broker itself.
    /// </summary>
    Broker = 0,
    External = 1
}
