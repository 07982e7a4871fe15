using System.Text.Json;
using TalroTix.VoT;
using Xunit;

namespace Calrorel.Tests.Visus;

[Collection("Visus")]
public class ThemeCommandTests(VisusStation station)
{
    private const string Themes =
        "DEFINE THEME Plant\\n    SET COLOR_PRIMARY WITH \"#0A66C2\"\\n    SET COLOR_BG WITH \"#ffffff\"\\n\\n" +
        "DEFINE THEME Night EXTENDS Plant\\n    SET COLOR_BG WITH \"#000000\"\\n" +
        "    WHEN MODE dark\\n        SET COLOR_TEXT WITH \"#eeeeee\"\\n";

    private async Task AddThemes()
    {
        ThemeHandler.RemoveAllThemes();
        station.Published.Clear();
        Assert.Contains("Theme 'Night' added successfully!", await station.Command("root", "-addTheme", Themes));
    }

    [Fact]
    public async Task AddThemeRetainsTheCompiledThemeWithItsParentAndDarkMode()
    {
        await AddThemes();

        var theme = JsonDocument.Parse(station.Last("$SYS/Calrorel/VoT/Themes/Night")!).RootElement.GetProperty("theme");
        Assert.Equal("Plant", theme.GetProperty("extends").GetString());
        Assert.Equal("#0A66C2", theme.GetProperty("jsonTokens").GetProperty("colorPrimary").GetString());
        Assert.Equal("#000000", theme.GetProperty("jsonTokens").GetProperty("colorBg").GetString());
        Assert.Equal("#eeeeee", theme.GetProperty("modeTokens").GetProperty("dark").GetProperty("json").GetProperty("colorText").GetString());
    }

    [Fact]
    public async Task ListThemesRepublishesEveryTheme()
    {
        await AddThemes();
        station.Published.Clear();

        Assert.Contains("Published 2 theme(s) and 0 variant(s).", await station.Command("ops", "-listThemes", ""));
        Assert.NotNull(station.Last("$SYS/Calrorel/VoT/Themes/Plant"));
    }

    [Fact]
    public async Task RemoveThemeAndRemoveAllThemesClearTheRetainedThemes()
    {
        await AddThemes();

        Assert.Contains("Theme 'Night' removed successfully!", await station.Command("ops", "-removeTheme", "Night"));
        Assert.Equal("", station.Last("$SYS/Calrorel/VoT/Themes/Night"));
        Assert.Contains("All themes removed successfully!", await station.Command("root", "-removeAllThemes", ""));
        Assert.Equal("", station.Last("$SYS/Calrorel/VoT/Themes/Plant"));
        Assert.Empty(ThemeHandler.ParsedThemes);
    }

    [Fact]
    public void ExtendsCycleIsCutAndBothThemesCompile()
    {
        ThemeHandler.RemoveAllThemes();
        ThemeHandler.AddTheme("DEFINE THEME Ying EXTENDS Yang\n    SET COLOR_BG WITH \"#000\"\n");
        ThemeHandler.AddTheme("DEFINE THEME Yang EXTENDS Ying\n    SET COLOR_TEXT WITH \"#fff\"\n");

        var yang = JsonDocument.Parse(station.Last("$SYS/Calrorel/VoT/Themes/Yang")!).RootElement.GetProperty("theme").GetProperty("jsonTokens");
        Assert.Equal("#000", yang.GetProperty("colorBg").GetString());
        Assert.Equal("#fff", yang.GetProperty("colorText").GetString());
    }
}
