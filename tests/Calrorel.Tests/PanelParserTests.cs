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
}
