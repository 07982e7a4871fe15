using System.Collections.Concurrent;
using System.Diagnostics;
using TalroTix.Commands;
using TalroTix.Models;
using TalroTix.Actions;
using TalroTix.Projects;
using TalroTix.Python;
using TalroTix.Rules;
using TalroTix.Station;
using TalroTix.Users;
using TalroTix.VoT;
using Xunit;

namespace Calrorel.Tests.Projects;

/// <summary>
/// The station's project and Python side on a temporary data folder: the handlers started as
/// StationRuntime.Prepare starts them, commands sent as root through the dispatcher as the command
/// topic sends them, and the replies and publishes recorded. Git commits need an author, so one is
/// given through git's own environment variables.
/// </summary>
public sealed class ProjectStation : IDisposable
{
    public string DataPath { get; } = Directory.CreateTempSubdirectory("calrorel-projects-").FullName;
    public string WorkPath { get; } = Directory.CreateTempSubdirectory("calrorel-sources-").FullName;
    public ConcurrentQueue<(string Topic, string Payload)> Published { get; } = new();
    public ConcurrentQueue<string> Replies { get; } = new();

    public ProjectStation()
    {
        foreach (var name in new[] { "GIT_AUTHOR_NAME", "GIT_COMMITTER_NAME" })
            Environment.SetEnvironmentVariable(name, "Calrorel Tests");
        foreach (var name in new[] { "GIT_AUTHOR_EMAIL", "GIT_COMMITTER_EMAIL" })
            Environment.SetEnvironmentVariable(name, "tests@calrorel.invalid");

        StationRuntime.CFBasePath = DataPath;
        LotCommandDispatcher.Initialize();
        PermissionRules.Initialize();
        ModelHandler.Initialize();
        PythonExecutor.Initialize();
        ActionHandler.Initialize();
        ThemeHandler.Initialize();
        ProjectManager.Initialize();
        if (!MQTTUsers.Users.Any(u => u.UserName == "root"))
            MQTTUsers.Users.Add(new MQTTUser { UserName = "root" });
        StationRuntime.onUpdateLogTraceTopic += (payload, topic) => Published.Enqueue((topic, payload));
        StationRuntime.onUpdateTopicFromScripts += (topic, payload, _, _, _) => Published.Enqueue((topic, payload));
        StationRuntime.onUpdateCommandCloudConsoleTopic += (feedback, _) => Replies.Enqueue(feedback);
    }

    /// <summary>Runs a command as root as the command topic runs it and returns the station's reply.</summary>
    public async Task<string> Command(string command, string argument)
    {
        Replies.Clear();
        await LotCommandDispatcher.DispatchAsync(command, argument, "root", "calrorel");
        return Replies.TryDequeue(out var reply) ? reply : "";
    }

    /// <summary>The last payload published on the topic, or null when none was.</summary>
    public string? Last(string topic) => Published.LastOrDefault(p => p.Topic == topic).Payload;

    public string ProjectPath(string name) => Path.Combine(DataPath, "projects", name);

    /// <summary>Runs git for a test's own set-up and returns what it wrote.</summary>
    public static string Git(string directory, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("git") { WorkingDirectory = directory, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"git {string.Join(' ', arguments)}: {error}");
        return output.Result;
    }

    /// <summary>A .lotnb notebook text from (kind, language, value) cells.</summary>
    public static string Notebook(params (int Kind, string Language, string Value)[] cells)
        => System.Text.Json.JsonSerializer.Serialize(cells.Select(c => new LotnbCell { Kind = c.Kind, Language = c.Language, Value = c.Value }));

    public void Dispose()
    {
        ProjectManager.UnloadProject();
        PythonExecutor.RemoveAllPythonScripts();
        ThemeHandler.RemoveAllThemes();
        foreach (var path in new[] { DataPath, WorkPath })
            try { Directory.Delete(path, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

[CollectionDefinition("Projects", DisableParallelization = true)]
public class ProjectsCollection : ICollectionFixture<ProjectStation>;
