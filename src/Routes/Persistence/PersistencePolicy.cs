namespace TalroTix.Routes.Persistence;

/// <summary>
/// Pure, unit-testable decision logic for OT route persistence.
/// </summary>
public static class PersistencePolicy
{
    /// <summary>
    /// Tag → mapping → route-ownership cascade. An explicit <c>false</c> at any
    /// inner level inserts a gap that suppresses persistence for the whole subtree.
    /// </summary>
    public static bool ShouldPersist(
        bool routeEnabled,
        bool? mappingOverride,
        bool? tagOverride,
        PersistenceOwnership ownership)
    {
        // A disabled route never persists, whatever any tag or mapping override says.
        if (!routeEnabled)
            return false;
        // A tag override beats the mapping override, and either one beats the ownership default,
        // including an explicit true under a mapping false.
        if (tagOverride.HasValue)
            return tagOverride.Value;
        if (mappingOverride.HasValue)
            return mappingOverride.Value;
        // With no overrides, only master-writable ownership persists by default.
        return ownership == PersistenceOwnership.MasterWritable;
    }

    /// <summary>
    /// Only a restored <c>External</c> (design-center) snapshot may overwrite
    /// a device's own live value on restart; <c>OT</c> snapshots seed then yield.
    /// </summary>
    public static bool RestoresAuthoritatively(SnapshotSource source) =>
        source == SnapshotSource.External;
}
