/*
 * Lists the available license tiers.
 */
namespace TalroTix.Licensing;

public enum LicenseType
{
    Community,
    Growth,
    Enterprise,
    Trial
}
