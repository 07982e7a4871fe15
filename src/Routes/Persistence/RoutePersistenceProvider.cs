/*
 * Lazily creates one RoutePersistenceStore for the process, at data/route-persistence.db under the
 * station's base path, opened with a fixed password.
 */
namespace TalroTix.Routes.Persistence;

/// <summary>
/// Process-wide access to the station's standalone persistence store.
/// </summary>
public static class RoutePersistenceProvider
{
    private const string DbPassword = "<route-persistence-db-password>";
    private static readonly object _gate = new();

    public static RoutePersistenceStore Instance
    {
        get
        {
            var existing = _instance;
            if (existing != null)
                return existing;
            lock (_gate)
            {
                // Checked again under the lock, so concurrent first callers create the store only
                // once.
                if (_instance == null)
                {
                    var dataDir = Path.Combine(Station.StationRuntime.CFBasePath, "data");
                    _instance = new RoutePersistenceStore(
                        Path.Combine(dataDir, "route-persistence.db"), DbPassword);
                }
                return _instance;
            }
        }
    }

    private static RoutePersistenceStore _instance;
}
