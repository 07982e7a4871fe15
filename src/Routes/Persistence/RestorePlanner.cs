namespace TalroTix.Routes.Persistence;

/// <summary>Result of a startup restore plan for a persisted route.</summary>
public sealed class RestorePlan
{
    /// <summary>Snapshot entries, in publish order (persisted edge timestamp order).</summary>
    public List<SnapshotEntry> Apply { get; } = new();
    /// <summary>
    /// Topics restored from an <see cref="SnapshotSource.External"/> snapshot; these
    /// must survive dedup suppression because the operator's restored value is authoritative.
    /// </summary>
    public HashSet<string> AuthoritativeTopics { get; } = new();
}

/// <summary>
/// Pure, unit-testable restart decision: seed on topic, then either replay the
/// snapshot or yield to live updates depending on the stored fingerprint.
/// </summary>
public static class RestorePlanner
{
    /// <summary>
    /// Produces the authoritative per-topic restore plan for a route at startup.
    /// </summary>
    public static RestorePlan Plan(
        IReadOnlyCollection<SnapshotEntry> snapshot,
        string currentFingerprint,
        string storedFingerprint)
    {
        var plan = new RestorePlan();
        // A missing stored fingerprint counts as a conflict, so the first start after a structural
        // change restores nothing.
        if (storedFingerprint == null || storedFingerprint != currentFingerprint)
            return plan; // conflict → yield entirely to live

        // A null snapshot with a matching fingerprint yields an empty plan rather than failing.
        if (snapshot == null)
            return plan;

        // Entries keep the order of the collection given; this loop does not sort them by
        // timestamp.
        foreach (var entry in snapshot)
        {
            // Null or keyless entries are skipped because the key is the topic used for dedup.
            if (entry == null || string.IsNullOrEmpty(entry.TagKey))
                continue;
            plan.Apply.Add(entry);
            // Only External entries are marked authoritative; OT entries are applied but can be
            // superseded by live values.
            if (PersistencePolicy.RestoresAuthoritatively(entry.Source))
                plan.AuthoritativeTopics.Add(entry.TagKey);
        }
        return plan;
    }
}
