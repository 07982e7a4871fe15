using TalroTix.Python;
using Xunit;

namespace Calrorel.Tests.Projects;

[Collection("Projects")]
public class PythonCommandTests(ProjectStation station)
{
    private const string Scaler = "# Script Name: scaler\ndef double(x):\n    return x * 2\n\ndef label(name):\n    return 'tag-' + name\n";

    [Fact]
    public async Task AddPythonWithHeaderRunsTheScriptThroughTheSystemLibrary()
    {
        Assert.True(PythonExecutor.IsPythonAvailable(), "Python did not start: libpython3 of this system was not found");

        Assert.Contains("Python script 'scaler' added successfully!", await station.Command("-addPython", Scaler));

        Assert.Equal(new[] { "double", "label" }, PythonExecutor.GetScriptFunctions("scaler"));
        Assert.Equal("tag-pump", PythonExecutor.CallFunction("scaler", "label", "pump").ToString());
    }

    [Fact]
    public async Task ScriptWithoutHeaderIsRefused()
    {
        var reply = await station.Command("-addPython", "def orphan():\n    return 1\n");

        Assert.Contains("Script name comment not found", reply);
        Assert.DoesNotContain("orphan", PythonExecutor.GetRegisteredScripts());
    }

    [Fact]
    public async Task RemovePythonAndRemoveAllPythonScriptsDropTheScripts()
    {
        await station.Command("-addPython", Scaler);
        await station.Command("-addPython", "# Script Name: second\ndef one():\n    return 1\n");

        Assert.Contains("scaler", await station.Command("-removePython", "scaler"));
        Assert.DoesNotContain("scaler", PythonExecutor.GetRegisteredScripts());
        Assert.Contains("not found", await station.Command("-removePython", "scaler"));

        await station.Command("-removeAllPythonScripts", "");
        Assert.Empty(PythonExecutor.GetRegisteredScripts());
    }

    [Fact]
    public async Task ListPythonPackagesAnswersPipsList()
    {
        var reply = await station.Command("-listPythonPackages", "");

        Assert.Matches(@"(?im)^pip==\d", reply);
    }
}
