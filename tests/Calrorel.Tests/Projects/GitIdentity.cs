using System.Runtime.CompilerServices;

namespace Calrorel.Tests.Projects;

/// <summary>
/// Git refuses to commit without an author. The project commands commit (the first commit of an
/// added project, entity write-back), so when this machine names no author the tests give one
/// through git's own environment variables, before any station is started; the station's git
/// inherits them.
/// </summary>
internal static class GitIdentity
{
    [ModuleInitializer]
    internal static void Set()
    {
        foreach (var (name, value) in new[] { ("GIT_AUTHOR_NAME", "Calrorel Tests"), ("GIT_COMMITTER_NAME", "Calrorel Tests"),
                                               ("GIT_AUTHOR_EMAIL", "tests@calrorel.invalid"), ("GIT_COMMITTER_EMAIL", "tests@calrorel.invalid") })
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(name)))
                Environment.SetEnvironmentVariable(name, value);
    }
}
