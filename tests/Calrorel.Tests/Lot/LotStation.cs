using System.Collections.Concurrent;
using TalroTix.Actions;
using TalroTix.Licensing;
using TalroTix.Models;
using TalroTix.Rules;
using TalroTix.Station;
using Xunit;

namespace Calrorel.Tests.Lot;

/// <summary>
/// The LOT side of the station on a temporary data folder: the tier set by LicenseManager and
/// the rule, model and action handlers started in the order Program and StationRuntime.Prepare
/// start them, and every publish a script makes recorded.
/// </summary>
public sealed class LotStation : IDisposable
{
    public string DataPath { get; } = Directory.CreateTempSubdirectory("calrorel-lot-").FullName;
    public ConcurrentQueue<(string Topic, string Payload)> Published { get; } = new();

    private readonly string _previousBasePath = StationRuntime.CFBasePath;

    public LotStation()
    {
        StationRuntime.CFBasePath = DataPath;
        LicenseManager.Initialize();
        PermissionRules.Initialize();
        ModelHandler.Initialize();
        ActionHandler.Initialize();
        StationRuntime.onUpdateTopicFromScripts += (topic, payload, _, _, _) => Published.Enqueue((topic, payload));
    }

    /// <summary>
    /// Waits up to <paramref name="timeoutSeconds"/> for a publish on the topic and returns its
    /// payload, or null when none came.
    /// </summary>
    public string? WaitFor(string topic, Func<string, bool>? match = null, int timeoutSeconds = 5)
    {
        var end = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        do
        {
            foreach (var (t, p) in Published)
                if (t == topic && (match == null || match(p)))
                    return p;
            Thread.Sleep(20);
        } while (DateTime.UtcNow < end);
        return null;
    }

    public void Dispose()
    {
        ActionHandler.RemoveAllActions();
        ModelHandler.RemoveAllModels();
        // The folder stays: RouteHandler keeps the routes file path it was initialized with.
        StationRuntime.CFBasePath = _previousBasePath;
    }
}

/// <summary>
/// The handlers, the base path and the timers are process-wide, so this collection runs alone,
/// after the collections that run in parallel.
/// </summary>
[CollectionDefinition("Lot", DisableParallelization = true)]
public class LotCollection : ICollectionFixture<LotStation>;
