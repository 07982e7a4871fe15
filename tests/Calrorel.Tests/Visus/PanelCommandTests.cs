using System.Text;
using TalroTix.Rules;
using TalroTix.Users;
using TalroTix.Visus;
using Xunit;

namespace Calrorel.Tests.Visus;

[Collection("Visus")]
public class PanelCommandTests(VisusStation station)
{
    // Two panels in one text, with the escaped newlines a command line carries.
    private const string TwoPanels =
        "DEFINE PANEL \"lobby\"\\n    WITH STATE PUBLISHED\\n    WITH VISIBILITY PUBLIC\\n" +
        "    ADD COMPONENT \"temp\" WITH TYPE \"gauge\"\\n\\n" +
        "DEFINE PANEL \"boiler\"\\n    WITH VISIBILITY SHARED\\n    WITH SHARE TO GROUP \"operators\"\\n" +
        "    ADD COMPONENT \"level\" WITH TYPE \"gauge\"\\n";

    private async Task AddTwoPanels(string user)
    {
        VisusHandler.RemoveAllVisus();
        station.Published.Clear();
        Assert.Contains("added successfully", await station.Command(user, "-addPanel", TwoPanels));
    }

    [Theory]
    [InlineData("root")]
    [InlineData("ops")]
    public async Task AddPanelWithTwoPanelsStoresBothAndPublishesThePublishedOne(string user)
    {
        await AddTwoPanels(user);

        Assert.Contains("DEFINE PANEL \"boiler\"", station.Last("$SYS/Calrorel/Visus/boiler"));
        Assert.Contains("surfaceUpdate", station.Last("$Visu/Public/lobby"));
        Assert.DoesNotContain(station.Published, p => p.Topic.StartsWith("$Visu/") && p.Topic.EndsWith("/boiler"));
        Assert.Equal(VisuState.Draft, VisusHandler.CompiledPanels["boiler"].State);
    }

    [Fact]
    public async Task AddVisuFileDeploysTheBase64File()
    {
        VisusHandler.RemoveAllVisus();
        var file = "DEFINE PANEL \"valve\"\n    WITH TITLE \"Valve\"\n    ADD COMPONENT \"pos\" WITH TYPE \"gauge\"\n";

        var reply = await station.Command("ops", "-addVisuFile", "lot64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(file)));

        Assert.Contains("Deployed 1 panel(s): valve", reply);
        Assert.Equal("Valve", VisusHandler.CompiledPanels["valve"].Definition!.Title);
    }

    [Fact]
    public async Task ListPanelsRepublishesAndPanelCodeAnswersTheSource()
    {
        await AddTwoPanels("root");
        station.Published.Clear();

        Assert.Contains("Published 2 panel(s).", await station.Command("root", "-listPanels", ""));
        Assert.Contains("DEFINE PANEL \"lobby\"", station.Last("$SYS/Calrorel/VoT/Panels/lobby", retained: false));
        Assert.StartsWith("DEFINE PANEL \"boiler\"", await station.Command("ops", "-panelCode", "boiler"));
    }

    [Fact]
    public async Task UpdateVisuStatePublishesOnTheGroupTopicAndIsKeptAcrossARestart()
    {
        await AddTwoPanels("root");

        Assert.Contains("state updated to Published", await station.Command("root", "-updateVisuState", "boiler PUBLISHED"));
        Assert.Contains("surfaceUpdate", station.Last("$Visu/Groups/operators/boiler"));
        // The panel's access rules are on the topics it is published on.
        Assert.Contains(PermissionRules.RulesByOperation[OperationType.Subscribe], r => r.Name == "Visu_boiler_operators_View" && r.Topic == "$Visu/Groups/operators/boiler");
        Assert.Contains(PermissionRules.RulesByOperation[OperationType.Publish], r => r.Name == "Visu_boiler_operators_Interact" && r.Topic == "$Visu/Groups/operators/boiler/Interact/+");

        VisusHandler.CompiledPanels.Clear();
        VisusHandler.Initialize();
        Assert.Equal(VisuState.Published, VisusHandler.CompiledPanels["boiler"].State);

        // A state already written in the source is replaced, not repeated.
        await station.Command("ops", "-updateVisuState", "lobby ARCHIVED");
        Assert.Equal("", station.Last("$Visu/Public/lobby"));
        VisusHandler.CompiledPanels.Clear();
        VisusHandler.Initialize();
        Assert.Equal(VisuState.Archived, VisusHandler.CompiledPanels["lobby"].State);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(VisusHandler.CompiledPanels["lobby"].SourceText, "WITH STATE"));
    }

    [Fact]
    public async Task RefreshVisuRecompilesAndRepublishes()
    {
        await AddTwoPanels("ops");
        station.Published.Clear();

        Assert.Contains("Refreshed 2 panel(s), 0 skipped.", await station.Command("ops", "-refreshVisu", ""));
        Assert.Contains("surfaceUpdate", station.Last("$Visu/Public/lobby"));
    }

    [Fact]
    public async Task RemovePanelClearsItsRetainedTopics()
    {
        await AddTwoPanels("root");

        Assert.Contains("Panel 'lobby' removed successfully!", await station.Command("root", "-removePanel", "lobby"));
        Assert.Equal("", station.Last("$SYS/Calrorel/Visus/lobby"));
        Assert.Equal("", station.Last("$Visu/Public/lobby"));
        Assert.False(VisusHandler.CompiledPanels.ContainsKey("lobby"));
    }

    [Fact]
    public async Task PanelWithAMistakeIsRefusedWithTheParsersMessage()
    {
        VisusHandler.RemoveAllVisus();

        var reply = await station.Command("root", "-addPanel", "DEFINE PANEL\\n    ADD COMPONENT \"t\" WITH TYPE \"gauge\"\\n");

        Assert.Contains("Failed to add Panel", reply);
        Assert.Contains("Panel has no name after DEFINE PANEL.", reply);
        Assert.Empty(VisusHandler.CompiledPanels);
    }

    [Fact]
    public async Task UserWithoutRightsIsRefused()
    {
        VisusHandler.RemoveAllVisus();

        Assert.Contains("Permission denied", await station.Command("guest", "-addPanel", TwoPanels));
        Assert.Empty(VisusHandler.CompiledPanels);
    }

    [Fact]
    public async Task VisibilityPicksTheTopic()
    {
        VisusHandler.RemoveAllVisus();
        await station.Command("root", "-addPanel",
            "DEFINE PANEL \"desk\"\\n    WITH STATE PUBLISHED\\n    WITH VISIBILITY PRIVATE\\n" +
            "    WITH SHARE TO GROUP \"operators\"\\n    WITH SHARE TO USER \"ops\"\\n    ADD COMPONENT \"t\" WITH TYPE \"gauge\"\\n");

        // Private goes to the listed users only, and the catalog points there, whatever the case
        // of the login name.
        Assert.Contains("surfaceUpdate", station.Last("$Visu/Users/ops/desk"));
        Assert.Null(station.Last("$Visu/Groups/operators/desk"));
        var ops = MQTTUsers.Users.First(u => u.UserName == "ops");
        Assert.Contains("\"viewTopic\":\"$Visu/Users/ops/desk\"", VisusHandler.BuildCatalogJson("OPS", ops));
        Assert.DoesNotContain("desk", VisusHandler.BuildCatalogJson("guest", MQTTUsers.Users.First(u => u.UserName == "guest")));
    }
}
