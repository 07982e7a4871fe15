/*
 * Declares restart settings, with the policy itself exposed as a string and retry limits and tries
 * as integers.
 */
namespace TalroTix.Assets;

public interface IRestartPolicy
{
    string RebootPolicy { get; }
    int MaxRetriesReboot { get; }
    int LifeTimeReboot { get; }
    int CurrentRebootTries { get; }
}
