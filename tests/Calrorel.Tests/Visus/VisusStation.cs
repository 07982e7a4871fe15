using System.Collections.Concurrent;
using System.Net;
using System.Text.RegularExpressions;
using TalroTix.Commands;
using TalroTix.Licensing;
using TalroTix.Rules;
using TalroTix.Station;
using TalroTix.Users;
using TalroTix.Visus;
using TalroTix.VoT;
using Xunit;

namespace Calrorel.Tests.Visus;

/// <summary>
/// The station's panel and theme side on a temporary data folder: the handlers started as
/// StationRuntime.Prepare starts them, commands sent through the dispatcher as the command topic
/// sends them, and every publish and reply the station makes recorded.
/// </summary>
public sealed class VisusStation : IDisposable
{
    public string DataPath { get; } = Directory.CreateTempSubdirectory("calrorel-visus-").FullName;
    public ConcurrentQueue<(string Topic, string Payload, bool Retain)> Published { get; } = new();
    public ConcurrentQueue<string> Replies { get; } = new();

    public VisusStation()
    {
        StationRuntime.CFBasePath = DataPath;
        // The tier is set before the rules load, so the defaults all load under the trial.
        LicenseManager.Initialize();
        LotCommandDispatcher.Initialize();
        PermissionRules.Initialize();
        VisusHandler.Initialize();
        ThemeHandler.Initialize();
        MQTTUsers.Users.Add(new MQTTUser { UserName = "root" });
        MQTTUsers.Users.Add(new MQTTUser { UserName = "ops", AllowedSystemConfiguration = true, Groups = ["operators"] });
        MQTTUsers.Users.Add(new MQTTUser { UserName = "guest", Groups = ["visitors"] });
        StationRuntime.onUpdateTopicFromScripts += (topic, payload, _, _, retain) => Published.Enqueue((topic, payload, retain));
        StationRuntime.onUpdateCommandCloudConsoleTopic += (feedback, _) => Replies.Enqueue(feedback);
    }

    /// <summary>Runs a command as the command topic runs it and returns the station's reply as text.</summary>
    public async Task<string> Command(string user, string command, string argument)
    {
        Replies.Clear();
        await LotCommandDispatcher.DispatchAsync(command, argument, user, "calrorel");
        return Replies.TryDequeue(out var reply) ? WebUtility.HtmlDecode(Regex.Replace(reply, "<[^>]+>", "")) : "";
    }

    /// <summary>The last payload published on the topic, or null when none was.</summary>
    public string? Last(string topic, bool retained = true)
        => Published.LastOrDefault(p => p.Topic == topic && p.Retain == retained).Payload;

    public void Dispose()
    {
        VisusHandler.RemoveAllVisus();
        ThemeHandler.RemoveAllThemes();
        try { Directory.Delete(DataPath, true); } catch (IOException) { }
    }
}

[CollectionDefinition("Visus", DisableParallelization = true)]
public class VisusCollection : ICollectionFixture<VisusStation>;
