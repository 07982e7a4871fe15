using TalroTix.Visus;
using Xunit;

namespace Calrorel.Tests;

public class PanelParserTests
{
    [Fact]
    public void PanelSourceParsesIntoComponentsAndBadHeaderIsRefused()
    {
        var ok = LoTVParser.Parse(
            "DEFINE PANEL \"boiler\"\n" +
            "    WITH TITLE \"Boiler room\"\n" +
            "    ADD COMPONENT \"temp\" WITH TYPE \"gauge\"\n");
        Assert.True(ok.Success, string.Join("; ", ok.Errors));
        Assert.Equal("boiler", ok.Panel!.Name);
        Assert.Equal("Boiler room", ok.Panel.Title);
        Assert.Single(ok.Panel.Components);

        var bad = LoTVParser.Parse("PANEL boiler");
        Assert.False(bad.Success);
        Assert.Contains("Source must start with DEFINE PANEL or DEFINE VISU.", bad.Errors);
    }

    [Fact]
    public void AHandlerWithoutDoKeepsItsAction()
    {
        var parsed = LoTVParser.Parse(
            "DEFINE PANEL \"pump\"\n" +
            "    ADD COMPONENT \"stop\" WITH TYPE \"button\"\n" +
            "        ON CLICK PUBLISH VALUE \"plant/pump/cmd\" TO \"off\"\n");

        var handler = Assert.Single(parsed.Panel!.Components[0].EventHandlers);
        Assert.Null(handler.EventModifier);
        Assert.Equal("plant/pump/cmd", Assert.Single(handler.Actions).Topic);
    }
}
