namespace TalroTix.Routes.Persistence;

/// <summary>Who owns persisted data.</summary>
public enum PersistenceOwnership
{
    /// <summary>
    /// The master side can write the persisted data.
    /// </summary>
    MasterWritable = 0,
    BrokerFed = 1
}
