/*
 * Names the lifecycle and request events an asset can receive.
 */
namespace TalroTix.Assets;

public enum AssetEventType
{
    Start,
    HelpRequested,
    DefaultConfigRequested,
    Stop,
    Restart,
    SchemaRequested
}
