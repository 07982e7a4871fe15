/*
 * Lists when an asset gets restarted, from never to retry-limited on failure.
 */
namespace TalroTix.Assets;

public enum RebootPolicy
{
    Never,
    Always,
    OnFailure,
    OnFailureWithMaxRetries
}
