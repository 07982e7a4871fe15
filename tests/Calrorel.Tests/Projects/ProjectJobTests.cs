using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Text.Json;
using Calrorel.Tests.Station;
using MQTTnet;
using TalroTix.Projects;
using Xunit;

namespace Calrorel.Tests.Projects;

/// <summary>
/// The project and Python jobs from the start: the program started on a temporary data folder,
/// commands published on the command topic as root, answers read from the reply topic. Loading a
/// project replaces every entity of the station, so these have a station of their own.
/// </summary>
[Collection(ProjectStationCollection.Name)]
public sealed class ProjectJobTests(StationFixture station) : IDisposable
{
    private const string PlantTheme = "DEFINE THEME Plant\n    SET COLOR_PRIMARY WITH \"#0A66C2\"\n";
    private const string NightTheme = "DEFINE THEME Night\n    SET COLOR_BG WITH \"#000000\"\n";
    private const string Scaler = "# Script Name: scaler\ndef double(x):\n    return x * 2\n";

    private readonly string _work = Directory.CreateTempSubdirectory("calrorel-sources-").FullName;

    private async Task<string> Command(string command) => WebUtility.HtmlDecode(await station.SendCommandAsync(command));

    private string ProjectPath(string name) => Path.Combine(station.DataPath, "projects", name);

    /// <summary>A project folder outside the station, with the given notebooks.</summary>
    private string Source(string name, params (string File, string Text)[] notebooks)
    {
        var dir = Path.Combine(_work, name);
        Directory.CreateDirectory(dir);
        foreach (var (file, text) in notebooks)
            File.WriteAllText(Path.Combine(dir, file), text);
        return dir;
    }

    /// <summary>Runs git for a test's own set-up and returns what it wrote.</summary>
    private static string Git(string directory, params string[] arguments)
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
    internal static string Notebook(params (int Kind, string Language, string Value)[] cells)
        => JsonSerializer.Serialize(cells.Select(c => new LotnbCell { Kind = c.Kind, Language = c.Language, Value = c.Value }));

    private static List<LotnbCell> Cells(string file)
        => JsonSerializer.Deserialize<List<LotnbCell>>(File.ReadAllText(file), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

    private static string Zip64(params (string Entry, string Text)[] entries)
    {
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (entry, text) in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                    writer.Write(text);
        return Convert.ToBase64String(ms.ToArray());
    }

    [Fact]
    public async Task AddProjectWithoutArgumentAnswersItsUsage()
    {
        Assert.Contains("Usage: -addProject <git-url|local-path|path.zip|zip64:...>", await Command("-addProject"));
    }

    [Fact]
    public async Task AddListDuplicateAndRemoveALocalProject()
    {
        var source = Source("boiler", ("plant.lotnb", Notebook((2, "lot", PlantTheme))));

        Assert.Contains("Project 'boiler' added successfully!", await Command("-addProject " + source));
        Assert.Contains("Initial commit", Git(ProjectPath("boiler"), "log", "--oneline"));

        var listed = JsonDocument.Parse(await Command("-listProjects")).RootElement.EnumerateArray()
            .Single(p => p.GetProperty("name").GetString() == "boiler");
        Assert.True(listed.GetProperty("gitRepo").GetBoolean());
        Assert.Equal(1, listed.GetProperty("lotnbFiles").GetInt32());

        Assert.Contains("Duplicated 'boiler' as 'boiler2'.", await Command("-duplicateProject boiler boiler2"));
        Assert.True(File.Exists(Path.Combine(ProjectPath("boiler2"), "plant.lotnb")));

        Assert.Contains("Project 'boiler2' removed successfully!", await Command("-removeProject boiler2"));
        Assert.False(Directory.Exists(ProjectPath("boiler2")));
    }

    [Fact]
    public async Task AddProjectFromZip64AndGetItBack()
    {
        Assert.Contains("Project 'kiln' added successfully!", await Command("-addProject zip64:" + Zip64(("kiln/themes.lotnb", Notebook((2, "lot", NightTheme))))));
        Assert.True(File.Exists(Path.Combine(ProjectPath("kiln"), "themes.lotnb")));

        using var client = await station.ConnectAsync();
        string reply = "";
        var (_, payload) = await StationFixture.WaitForMessageAsync(client, "$SYS/Calrorel/Projects/kiln/download",
            afterSubscribe: async () => reply = await Command("-getProject kiln"));
        Assert.Contains("zip64 payload published on $SYS/Calrorel/Projects/kiln/download", reply);
        using var back = new ZipArchive(new MemoryStream(Convert.FromBase64String(payload["zip64:".Length..])));
        Assert.Equal(new[] { "kiln/themes.lotnb" }, back.Entries.Select(e => e.FullName));
    }

    [Fact]
    public async Task Zip64PayloadWithoutPaddingKeepsTheFolderNameAfterIt()
    {
        var unpadded = Enumerable.Range(1, 3).Select(n => Zip64(($"furnace/{new string('a', n)}.lotnb", "[]"))).First(b => !b.EndsWith('='));
        Assert.Contains("Project 'bake' added successfully!", await Command($"-addProject zip64:{unpadded} bake"));
        Assert.True(Directory.Exists(ProjectPath("bake")));
    }

    [Fact]
    public async Task GitProjectIsClonedPulledCheckedOutAndReported()
    {
        var work = Source("mill-work", ("mill.lotnb", Notebook((2, "lot", PlantTheme))));
        var bare = Path.Combine(_work, "mill.git");
        Git(_work, "init", "--bare", "-b", "main", bare);
        Git(work, "init", "-b", "main");
        Git(work, "add", "-A");
        Git(work, "commit", "-m", "first");
        Git(work, "remote", "add", "origin", bare);
        Git(work, "push", "origin", "main");

        Assert.Contains("Project 'mill' added successfully!", await Command("-addProject file://" + bare));
        Assert.True(File.Exists(Path.Combine(ProjectPath("mill"), "mill.lotnb")));

        File.WriteAllText(Path.Combine(work, "night.lotnb"), Notebook((2, "lot", NightTheme)));
        Git(work, "add", "-A");
        Git(work, "commit", "-m", "night theme");
        Git(work, "push", "origin", "main", "main:release");

        Assert.Contains("Pulled latest for project 'mill'.", await Command("-projectPull mill"));
        Assert.True(File.Exists(Path.Combine(ProjectPath("mill"), "night.lotnb")));
        Assert.Contains("Checked out 'release' in project 'mill'.", await Command("-projectCheckout mill release"));
        var status = JsonDocument.Parse(await Command("-projectStatus mill")).RootElement;
        Assert.Equal("release", status.GetProperty("branch").GetString());
        Assert.Contains("night theme", status.GetProperty("recentCommits").GetString());
    }

    [Fact]
    public async Task LoadedProjectBringsInItsEntitiesAndTakesBackWhatIsAdded()
    {
        var files = Path.Combine(_work, "dryer-files");
        var source = Source("dryer",
            ("look.lotnb", Notebook((1, "markdown", "# Dryer"), (2, "lot", PlantTheme),
                (2, "lot", "DEFINE PANEL \"dryerPanel\"\n    WITH TITLE \"Dryer\"\n    ADD COMPONENT \"t\" WITH TYPE \"gauge\"\n"))),
            ("logic.lotnb", Notebook(
                (2, "lot", "DEFINE MODEL \"Dryer\" WITH TOPIC \"dryer/state\"\n    ADD DOUBLE \"temperature\" WITH TOPIC \"dryer/temp\" AS TRIGGER\n"),
                (2, "lot", "DEFINE ACTION \"DryerEcho\"\n    ON TOPIC \"dryer/in\" DO\n        PUBLISH TOPIC \"dryer/out\" MESSAGE \"dry\"\n"),
                (2, "lot", $"DEFINE ROUTE DryerFiles WITH TYPE FILE_STORAGE\n    ADD FILE_STORAGE_CONFIG\n        WITH STORAGE_DIR \"{files}\"\n        WITH FORMAT \"JSON\"\n"))),
            ("code.lotnb", Notebook((2, "python", Scaler))));
        await Command("-addProject " + source);

        Assert.Contains("Project 'dryer' loaded: 6 entities loaded successfully.", await Command("-loadProject dryer"));
        using var client = await station.ConnectAsync();
        var (_, echoed) = await StationFixture.WaitForMessageAsync(client, "dryer/out",
            afterSubscribe: () => client.PublishStringAsync("dryer/in", "go"));
        Assert.Equal("dry", echoed);
        var (_, state) = await StationFixture.WaitForMessageAsync(client, "dryer/state",
            afterSubscribe: () => client.PublishStringAsync("dryer/temp", "55.5"));
        Assert.Contains("55.5", state);
        Assert.Contains("Python script 'scaler' removed successfully!", await Command("-removePython scaler"));
        Assert.Contains("Remove python: scaler", Git(ProjectPath("dryer"), "log", "-n", "1", "--oneline"));

        Assert.Contains("Theme 'Dawn' added successfully!", await Command("-addTheme DEFINE THEME Dawn\n    SET COLOR_BG WITH \"#ffeedd\"\n"));
        Assert.Contains("Update theme: Dawn", Git(ProjectPath("dryer"), "log", "-n", "1", "--oneline"));
        Assert.Contains("Dawn", File.ReadAllText(Path.Combine(ProjectPath("dryer"), "themes.lotnb")));

        Assert.Contains("Project 'dryer' unloaded.", await Command("-unloadProject"));
    }

    [Fact]
    public async Task ProjectRuleIsAddedNextToTheStationRules()
    {
        await Command("-addProject " + Source("oven", ("rules.lotnb", Notebook((2, "lot",
            "DEFINE RULE OvenSys WITH PRIORITY 1 FOR PublishSys TO TOPIC \"$SYS/Calrorel/Oven/#\"\n    IF USER IS \"root\" THEN\n        ALLOW\n    ELSE\n        DENY\n")))));

        Assert.Contains("Project 'oven' loaded: 1 entities loaded successfully.", await Command("-loadProject oven"));
        // Root's commands still pass the station's rules.
        Assert.Contains("Project 'oven' unloaded.", await Command("-unloadProject"));
    }

    [Fact]
    public async Task ProjectLoadedAfterOneWithRulesTakesTheirRulesAway()
    {
        await Command("-addProject " + Source("grill", ("rules.lotnb", Notebook((2, "lot",
            "DEFINE RULE GrillSys WITH PRIORITY 1 FOR PublishSys TO TOPIC \"$SYS/Calrorel/Grill/#\"\n    IF USER IS \"root\" THEN\n        ALLOW\n    ELSE\n        DENY\n")))));
        await Command("-addProject " + Source("toaster", ("look.lotnb", Notebook((2, "lot", NightTheme)))));

        Assert.Contains("Project 'grill' loaded: 1 entities loaded successfully.", await Command("-loadProject grill"));
        Assert.Contains("Project 'toaster' loaded: 1 entities loaded successfully.", await Command("-loadProject toaster"));

        Assert.Contains("Rule 'GrillSys' not found.", await Command("-removeRule GrillSys"));
        await Command("-unloadProject");
    }

    [Fact]
    public async Task PythonScriptIsAddedCalledByAnActionListedAndRemoved()
    {
        Assert.Contains("Script name comment not found", await Command("-addPython def orphan():\n    return 1\n"));
        Assert.Contains("Python script 'scaler' added successfully!", await Command("-addPython " + Scaler));
        Assert.Contains("added successfully", await Command("-addAction DEFINE ACTION \"Doubler\"\n    ON TOPIC \"plant/in\" DO\n" +
            "        SET v TO GET TOPIC \"plant/in\" AS DOUBLE\n" +
            "        CALL PYTHON \"scaler.double\" WITH ({v}) RETURN AS {r}\n" +
            "        PUBLISH TOPIC \"plant/out\" MESSAGE {r}\n"));

        using var client = await station.ConnectAsync();
        var (_, doubled) = await StationFixture.WaitForMessageAsync(client, "plant/out",
            afterSubscribe: () => client.PublishStringAsync("plant/in", "21"));
        Assert.Equal("42", doubled);

        Assert.Matches(@"(?im)^pip==\d", await Command("-listPythonPackages"));
        Assert.Contains("Python script 'scaler' removed successfully!", await Command("-removePython scaler"));
        await Command("-addPython " + Scaler);
        Assert.Contains("All Python scripts removed successfully!", await Command("-removeAllPythonScripts"));
        Assert.Contains("Script 'scaler' was not found", await Command("-removePython scaler"));
        await Command("-removeAction Doubler");
    }

    [Fact]
    public async Task PythonScriptWithABlankLineKeepsItsWholeCodeOverARestart()
    {
        Assert.Contains("Python script 'steps' added successfully!", await Command(
            "-addPython # Script Name: steps\ndef double(x):\n    return x * 2\n\ndef triple(x):\n    return x * 3\n"));
        await station.RestartAsync();
        Assert.Contains("added successfully", await Command("-addAction DEFINE ACTION \"Tripler\"\n    ON TOPIC \"steps/in\" DO\n" +
            "        SET v TO GET TOPIC \"steps/in\" AS DOUBLE\n" +
            "        CALL PYTHON \"steps.triple\" WITH ({v}) RETURN AS {r}\n" +
            "        PUBLISH TOPIC \"steps/out\" MESSAGE {r}\n"));

        using var client = await station.ConnectAsync();
        var (_, tripled) = await StationFixture.WaitForMessageAsync(client, "steps/out",
            afterSubscribe: () => client.PublishStringAsync("steps/in", "21"));
        Assert.Equal("63", tripled);

        await Command("-removeAction Tripler");
        await Command("-removePython steps");
    }

    [Fact]
    public async Task Zip64PayloadThatIsNotACompleteSafeZipIsRefused()
    {
        Assert.Contains("does not look like a ZIP file", await Command("-addProject zip64:" + Convert.ToBase64String("hello world"u8.ToArray())));

        var whole = Convert.FromBase64String(Zip64(("cut/a.lotnb", "[]")));
        Assert.Contains("the ZIP is incomplete", await Command("-addProject zip64:" + Convert.ToBase64String(whole[..(whole.Length - 30)])));

        Assert.Contains("Zip entry path is not allowed", await Command("-addProject zip64:" + Zip64(("evil/../../escape.lotnb", "[]"))));
        Assert.False(Directory.Exists(ProjectPath("evil")));
        Assert.False(File.Exists(Path.Combine(station.DataPath, "escape.lotnb")));
    }

    [Fact]
    public async Task BrokenCellIsReportedAndTheRestIsLoaded()
    {
        await Command("-addProject " + Source("press",
            ("a.lotnb", Notebook((2, "lot", PlantTheme), (2, "lot", "SET nothing TO 1"))),
            ("b.lotnb", Notebook((2, "lot", NightTheme)))));

        var reply = await Command("-loadProject press");

        Assert.Contains("Project 'press' loaded: 2 entities loaded successfully. 1 error(s) occurred.", reply);
        await Command("-unloadProject");
    }

    [Fact]
    public async Task ChangedEntityIsWrittenIntoTheCellThatHoldsIt()
    {
        await Command("-addProject " + Source("cooler",
            ("a.lotnb", Notebook((2, "lot", NightTheme))),
            ("b.lotnb", Notebook((1, "markdown", "notes"), (2, "lot", PlantTheme)))));
        await Command("-loadProject cooler");
        var changed = PlantTheme.Replace("#0A66C2", "#FF0000");

        Assert.Contains("Theme 'Plant' added successfully!", await Command("-addTheme " + changed));

        Assert.Equal(changed.TrimEnd(), Cells(Path.Combine(ProjectPath("cooler"), "b.lotnb"))[1].Value.TrimEnd());
        Assert.Single(Cells(Path.Combine(ProjectPath("cooler"), "a.lotnb")));
        Assert.False(File.Exists(Path.Combine(ProjectPath("cooler"), "themes.lotnb")));
        Assert.Equal("", Git(ProjectPath("cooler"), "status", "--short"));
        await Command("-unloadProject");
    }

    public void Dispose()
    {
        try { Directory.Delete(_work, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}

[CollectionDefinition(Name)]
public class ProjectStationCollection : ICollectionFixture<StationFixture>
{
    public const string Name = "Project station";
}
