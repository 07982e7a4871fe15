using System.Text;
using LiteDB;
using Newtonsoft.Json;

namespace TalroTix.Routes.Persistence;

/// <summary>
/// Standalone LiteDB store for OT route snapshots and restart fingerprints.
/// One collection per route plus a <c>_fingerprints</c> convergence collection.
/// </summary>
public sealed class RoutePersistenceStore : IDisposable
{
    private const string FingerprintCollection = "_fingerprints";
    private readonly LiteDatabase _db;
    private readonly object _gate = new();

    public RoutePersistenceStore(string dbPath, string password = null)
    {
        // An empty path is rejected here, before LiteDB would fail less clearly.
        if (string.IsNullOrWhiteSpace(dbPath))
            throw new ArgumentException("Database path is required.", nameof(dbPath));

        var directory = Path.GetDirectoryName(dbPath);
        // A bare file name has no directory part, so nothing is created and the working directory
        // is used.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        var mapper = new BsonMapper();
        // The tag key is the document id, so an upsert with the same key replaces the earlier
        // value and never adds a duplicate.
        mapper.Entity<SnapshotEntry>().Id(x => x.TagKey, autoId: false);
        // One fingerprint document per route, keyed by route name.
        mapper.Entity<FingerprintDoc>().Id(x => x.RouteName, autoId: false);

        // Store UTC ticks so reads do not depend on the serving machine's time zone.
        mapper.RegisterType(dt => dt.ToUniversalTime().Ticks,
            bson => new DateTime(bson.AsInt64, DateTimeKind.Utc));

        var cs = new StringBuilder("Filename=" + dbPath);
        // An empty password leaves the database unencrypted.
        if (!string.IsNullOrEmpty(password))
            cs.Append($";Password={password}");

        _db = new LiteDatabase(cs.ToString(), mapper);
    }

    /// <summary>Upserts a tag snapshot entry by (route, tag key).</summary>
    public void Upsert(string routeName, SnapshotEntry entry)
    {
        // Keyless entries are dropped silently, matching the writer and planner.
        if (entry == null || string.IsNullOrEmpty(entry.TagKey))
            return;
        // A single gate serializes every call on the shared database so concurrent writers and
        // readers never overlap.
        lock (_gate)
            _db.GetCollection<SnapshotEntry>(CollectionName(routeName)).Upsert(entry);
    }

    /// <summary>Loads all persisted entries for a route.</summary>
    public IReadOnlyList<SnapshotEntry> Load(string routeName)
    {
        lock (_gate)
            return _db.GetCollection<SnapshotEntry>(CollectionName(routeName)).FindAll().ToList();
    }

    /// <summary>Discards a route's log and fingerprint.</summary>
    public void Clear(string routeName)
    {
        lock (_gate)
        {
            // Dropping the whole collection removes every tag of the route at once, and the
            // fingerprint goes too, so the next restore yields to live values.
            _db.DropCollection(CollectionName(routeName));
            _db.GetCollection<FingerprintDoc>(FingerprintCollection).Delete(routeName);
        }
    }

    /// <summary>Stores the structural fingerprint for a route.</summary>
    public void StoreFingerprint(string routeName, string fingerprint)
    {
        lock (_gate)
        {
            var col = _db.GetCollection<FingerprintDoc>(FingerprintCollection);
            col.Upsert(new FingerprintDoc { RouteName = routeName, Fingerprint = fingerprint });
        }
    }

    /// <summary>Gets the stored fingerprint for a route, or null.</summary>
    public string GetFingerprint(string routeName)
    {
        lock (_gate)
            return _db.GetCollection<FingerprintDoc>(FingerprintCollection).FindById(routeName)?.Fingerprint;
    }

    public void Dispose()
    {
        lock (_gate)
            _db?.Dispose();
    }

    private static string CollectionName(string routeName)
    {
        if (string.IsNullOrEmpty(routeName))
            throw new ArgumentException("Route name is required.", nameof(routeName));

        // Every non-alphanumeric character becomes an underscore, so "line-1" and "line.1" share
        // the collection "route_line_1".
        var sb = new StringBuilder("route_");
        foreach (var ch in routeName)
            sb.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        return sb.ToString();
    }

    private sealed class FingerprintDoc
    {
        public string RouteName { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
    }
}
