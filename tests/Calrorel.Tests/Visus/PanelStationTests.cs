using System.Text;
using Calrorel.Tests.Station;
using MQTTnet;
using Xunit;

namespace Calrorel.Tests.Visus;

/// <summary>
/// Panels and themes on the started station, over the command topic as root and as a second user
/// ("ops", with system configuration rights, in group "operators"), and clicks published by
/// browsers viewing the panels.
/// </summary>
[Collection(StationCollection.Name)]
public class PanelStationTests(StationFixture station)
{
    private const string Ops = "ops", OpsPassword = "ops-pass", Guest = "guest", GuestPassword = "guest-pass";

    private const string TwoPanels =
        "DEFINE PANEL \"lobby\"\\n    WITH STATE PUBLISHED\\n    WITH VISIBILITY PUBLIC\\n" +
        "    ADD COMPONENT \"temp\" WITH TYPE \"gauge\"\\n\\n" +
        "DEFINE PANEL \"boiler\"\\n    WITH VISIBILITY SHARED\\n    WITH SHARE TO GROUP \"operators\"\\n" +
        "    ADD COMPONENT \"level\" WITH TYPE \"gauge\"\\n";

    private static bool _usersAdded;

    private static string PasswordOf(string user)
        => user == Ops ? OpsPassword : user == Guest ? GuestPassword : StationFixture.RootPassword;

    /// <summary>
    /// Runs a command over the command topic as the user, on a client of its own, and returns the
    /// reply as text.
    /// </summary>
    private async Task<string> Command(string user, string command)
    {
        if (!_usersAdded)
        {
            _usersAdded = true;
            await Command(StationFixture.RootUser, $"-addUser {Ops} {OpsPassword}");
            await Command(StationFixture.RootUser, $"-changeUserSettings {Ops} AllowedSystemConfiguration true");
            await Command(StationFixture.RootUser, $"-addUserToGroup {Ops} operators");
            await Command(StationFixture.RootUser, $"-addUser {Guest} {GuestPassword}");
        }

        using var client = await station.ConnectAsync(user, PasswordOf(user));
        var (_, reply) = await StationFixture.WaitForMessageAsync(client, StationFixture.ReplyTopic,
            afterSubscribe: () => client.PublishStringAsync(StationFixture.CommandTopic, command));
        return System.Net.WebUtility.HtmlDecode(System.Text.RegularExpressions.Regex.Replace(reply, "<[^>]+>", ""));
    }

    private async Task<string> Retained(string topic, string? user = null)
    {
        using var client = await station.ConnectAsync(user ?? StationFixture.RootUser, PasswordOf(user ?? StationFixture.RootUser));
        return (await StationFixture.WaitForMessageAsync(client, topic, (_, p) => p.Length > 0)).Payload;
    }

    /// <summary>The catalog the station publishes for the user when it subscribes to it.</summary>
    private async Task<string> Catalog(string user)
    {
        using var client = await station.ConnectAsync(user, PasswordOf(user));
        return (await StationFixture.WaitForMessageAsync(client, "$Visu/Catalog", (_, p) => p.Contains($"\"username\":\"{user}\""))).Payload;
    }

    private async Task AddTwoPanels(string user)
    {
        await Command(StationFixture.RootUser, "-removePanel lobby");
        await Command(StationFixture.RootUser, "-removePanel boiler");
        Assert.Contains("added successfully", await Command(user, "-addPanel " + TwoPanels));
    }

    [Theory]
    [InlineData(StationFixture.RootUser)]
    [InlineData(Ops)]
    public async Task AddPanelWithTwoPanelsRetainsTheSourcesAndThePublishedPanel(string user)
    {
        await AddTwoPanels(user);

        Assert.Contains("surfaceUpdate", await Retained("$Visu/Public/lobby", Guest));
        Assert.StartsWith("DEFINE PANEL \"boiler\"", await Retained("$SYS/Calrorel/Visus/boiler"));
    }

    [Fact]
    public async Task AddVisuFileListPanelsAndPanelCode()
    {
        await Command(StationFixture.RootUser, "-removePanel lobby");
        await Command(StationFixture.RootUser, "-removePanel boiler");
        var file = "DEFINE PANEL \"valve\"\n    WITH TITLE \"Valve\"\n    ADD COMPONENT \"pos\" WITH TYPE \"gauge\"\n";

        Assert.Contains("Deployed 1 panel(s): valve", await Command(Ops, "-addVisuFile lot64:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(file))));
        Assert.Contains("panel(s).", await Command(StationFixture.RootUser, "-listPanels"));
        Assert.StartsWith("DEFINE PANEL \"valve\"", await Command(Ops, "-panelCode valve"));
        Assert.Contains("removed successfully", await Command(Ops, "-removePanel valve"));
    }

    [Fact]
    public async Task UpdateVisuStatePublishesOnTheGroupTopicAndIsKeptAcrossARestart()
    {
        await AddTwoPanels(StationFixture.RootUser);

        Assert.Contains("state updated to Published", await Command(Ops, "-updateVisuState boiler PUBLISHED"));
        Assert.Contains("surfaceUpdate", await Retained("$Visu/Groups/operators/boiler", Ops));

        await station.RestartAsync();

        Assert.Contains("WITH STATE PUBLISHED", await Command(StationFixture.RootUser, "-panelCode boiler"));
        Assert.Contains("\"viewTopic\":\"$Visu/Groups/operators/boiler\"", await Catalog(Ops));
    }

    [Fact]
    public async Task AUsersCatalogGoesToThatUserOnly()
    {
        await AddTwoPanels(StationFixture.RootUser);

        using var guest = await station.ConnectAsync(Guest, GuestPassword);
        await Assert.ThrowsAsync<TimeoutException>(() => StationFixture.WaitForMessageAsync(guest, "$Visu/Catalog",
            (_, p) => p.Contains($"\"username\":\"{Ops}\""), timeoutSeconds: 3, afterSubscribe: () => Catalog(Ops)));
    }

    [Fact]
    public async Task ASharedPanelsRuleKeepsANonMemberOffItsTopic()
    {
        await AddTwoPanels(StationFixture.RootUser);
        // Publishing "boiler" keeps the rules of "boiler_room", whose rule names start alike.
        await Command(StationFixture.RootUser, "-addPanel DEFINE PANEL \"boiler_room\"\\n    WITH STATE PUBLISHED\\n    WITH VISIBILITY SHARED\\n    WITH SHARE TO GROUP \"operators\"\\n");
        await Command(StationFixture.RootUser, "-updateVisuState boiler PUBLISHED");

        using var guest = await station.ConnectAsync(Guest, GuestPassword);
        using var ops = await station.ConnectAsync(Ops, OpsPassword);
        Assert.Equal(MqttClientSubscribeResultCode.NotAuthorized, Assert.Single((await guest.SubscribeAsync("$Visu/Groups/operators/boiler")).Items).ResultCode);
        Assert.Equal(MqttClientSubscribeResultCode.GrantedQoS0, Assert.Single((await ops.SubscribeAsync("$Visu/Groups/operators/boiler")).Items).ResultCode);
        Assert.Equal(MqttClientSubscribeResultCode.NotAuthorized, Assert.Single((await guest.SubscribeAsync("$Visu/Groups/operators/boiler_room")).Items).ResultCode);
        await Command(StationFixture.RootUser, "-removePanel boiler_room");
    }

    [Fact]
    public async Task VisibilityPicksTheTopic()
    {
        Assert.Contains("added successfully", await Command(StationFixture.RootUser, "-addPanel DEFINE PANEL \"desk\"\\n" +
            "    WITH STATE PUBLISHED\\n    WITH VISIBILITY PRIVATE\\n    WITH SHARE TO GROUP \"operators\"\\n" +
            "    WITH SHARE TO USER \"ops\"\\n    ADD COMPONENT \"t\" WITH TYPE \"gauge\"\\n"));

        // A private panel goes to its users only, and the catalog sends them there.
        Assert.Contains("surfaceUpdate", await Retained("$Visu/Users/ops/desk", Ops));
        Assert.Contains("\"viewTopic\":\"$Visu/Users/ops/desk\"", await Catalog(Ops));
        using var client = await station.ConnectAsync(Ops, OpsPassword);
        await Assert.ThrowsAsync<TimeoutException>(() => StationFixture.WaitForMessageAsync(client, "$Visu/Groups/operators/desk", timeoutSeconds: 3));
        await Command(StationFixture.RootUser, "-removePanel desk");
    }

    [Fact]
    public async Task RefreshVisuAndRemovePanel()
    {
        await AddTwoPanels(Ops);

        Assert.EndsWith("panel(s), 0 skipped.", await Command(StationFixture.RootUser, "-refreshVisu"));
        using var viewer = await station.ConnectAsync(Guest, PasswordOf(Guest));
        await StationFixture.WaitForMessageAsync(viewer, "$Visu/Public/lobby", (_, p) => p.Length > 0);

        Assert.Contains("Panel 'lobby' removed successfully!", await Command(Ops, "-removePanel lobby"));
        using var later = await station.ConnectAsync(Guest, PasswordOf(Guest));
        await Assert.ThrowsAsync<TimeoutException>(() => StationFixture.WaitForMessageAsync(later, "$Visu/Public/lobby", timeoutSeconds: 3));
    }

    [Fact]
    public async Task PanelWithAMistakeIsRefusedWithTheParsersMessage()
    {
        var reply = await Command(Ops, "-addPanel DEFINE PANEL \"broken\"\\n    ADD COMPONENT\\n");

        Assert.Contains("Failed to add Panel", reply);
        Assert.Contains("ADD COMPONENT missing identifier.", reply);
        Assert.Contains("Failed to get panel code", await Command(Ops, "-panelCode broken"));
    }

    [Fact]
    public async Task PanelsAndThemesInTheFilesAtStartArePublished()
    {
        await Command(StationFixture.RootUser, "-removePanel lobby");
        await Command(StationFixture.RootUser, "-removePanel boiler");
        File.AppendAllText(Path.Combine(station.DataPath, "bin", "Iran.Costa"),
            "\n\nDEFINE PANEL \"hall\"\n    WITH STATE PUBLISHED\n    WITH VISIBILITY PUBLIC\n    ADD COMPONENT \"t\" WITH TYPE \"gauge\"\n");
        File.AppendAllText(Path.Combine(station.DataPath, "bin", "Vot.Themes"), "\n\nDEFINE THEME Dawn\n    SET COLOR_BG WITH \"#fff\"\n");

        await station.RestartAsync();

        Assert.Contains("surfaceUpdate", await Retained("$Visu/Public/hall", Guest));
        Assert.Contains("\"name\":\"Dawn\"", await Retained("$SYS/Calrorel/VoT/Themes/Dawn"));
        await Command(StationFixture.RootUser, "-removePanel hall");
        await Command(StationFixture.RootUser, "-removeTheme Dawn");
    }

    // ── Clicks ─────────────────────────────────────────────────────────────

    private const string Pump =
        "DEFINE PANEL \"pump\"\\n    WITH STATE PUBLISHED\\n    WITH VISIBILITY PUBLIC\\n" +
        "    ADD COMPONENT \"start\" WITH TYPE \"button\"\\n" +
        "        WITH INTERACT FOR GROUP \"operators\"\\n        WITH INTERACT_DENY NOTIFY\\n" +
        "        ON CLICK DO PUBLISH VALUE \"plant/pump/cmd\" TO \"{{VALUE}}\"\\n" +
        "    ADD COMPONENT \"stop\" WITH TYPE \"button\"\\n" +
        "        WITH INTERACT FOR USER \"ops\"\\n        WITH INTERACT_DENY NOTIFY\\n" +
        "        ON CLICK DO PUBLISH VALUE \"plant/pump/cmd\" TO \"off\"\\n" +
        "    ADD COMPONENT \"blink\" WITH TYPE \"button\"\\n" +
        "        ON CLICK DO INVOKE LOT Blink\\n" +
        "    ADD COMPONENT \"speed\" WITH TYPE \"slider\"\\n" +
        "        ON CHANGE DO SET MODEL Pump.speed TO \"{{VALUE}}\"\\n" +
        "    ADD COMPONENT \"store\" WITH TYPE \"button\"\\n" +
        "        ON CLICK DO TRIGGER ROUTE Store EVENT Latest\\n";

    /// <summary>Opens the pump panel as the user, clicks the component and returns the first message on the watched topic.</summary>
    private async Task<string> Click(string user, string component, string payload, string watch)
    {
        Assert.Contains("added successfully", await Command(StationFixture.RootUser, "-addPanel " + Pump));
        using var browser = await station.ConnectAsync(user, PasswordOf(user));
        await StationFixture.WaitForMessageAsync(browser, "$Visu/Public/pump", (_, p) => p.Length > 0);
        return (await StationFixture.WaitForMessageAsync(browser, watch, afterSubscribe: () =>
            browser.PublishStringAsync($"$Visu/Public/pump/Interact/{component}", payload))).Payload;
    }

    [Fact]
    public async Task ClickPublishValueByAUserInTheInteractGroup()
    {
        Assert.Equal("on", await Click(Ops, "start", "{\"action\":\"click\",\"value\":\"on\",\"session\":\"s1\"}", "plant/pump/cmd"));
    }

    [Fact]
    public async Task ClickByAUserOutsideTheInteractScopeGetsTheDenyAck()
    {
        Assert.Contains("no_permission", await Click(Guest, "start", "{\"action\":\"click\",\"value\":\"on\",\"session\":\"s2\"}", "$Visu/Session/s2/Denied"));
    }

    [Fact]
    public async Task InteractScopeByUserLetsOnlyThatUserClick()
    {
        Assert.Equal("off", await Click(Ops, "stop", "{\"action\":\"click\",\"session\":\"s3\"}", "plant/pump/cmd"));
        Assert.Contains("\"componentId\":\"stop\"", await Click(StationFixture.RootUser, "stop", "{\"action\":\"click\",\"session\":\"s4\"}", "$Visu/Session/s4/Denied"));
    }

    [Fact]
    public async Task ClickInvokeLotRunsTheAction()
    {
        Assert.Contains("added successfully", await Command(StationFixture.RootUser,
            "-addAction DEFINE ACTION \"Blink\"\\n    ON TOPIC \"plant/blink/go\" DO\\n        PUBLISH TOPIC \"plant/blink/done\" MESSAGE \"blinked\"\\n"));

        Assert.Equal("blinked", await Click(Guest, "blink", "{\"action\":\"click\"}", "plant/blink/done"));
    }

    [Fact]
    public async Task ClickSetModelWritesTheModelField()
    {
        Assert.Contains("added successfully", await Command(StationFixture.RootUser,
            "-addModel DEFINE MODEL \"Pump\" WITH TOPIC \"plant/pump\"\\n    ADD DOUBLE \"speed\" WITH VALUE 0\\n"));

        Assert.Equal("42", await Click(Guest, "speed", "{\"action\":\"change\",\"value\":42}", "plant/pump/speed"));
    }

    /// <summary>A file route whose hourly mapping publishes what it reads, so only a trigger runs it now.</summary>
    private async Task AddStoreRoute()
    {
        await Command(StationFixture.RootUser, "-removeRoute Store");
        var reply = await Command(StationFixture.RootUser,
            "-addRoute DEFINE ROUTE Store WITH TYPE FILE_STORAGE\n    ADD FILE_STORAGE_CONFIG\n" +
            $"        WITH STORAGE_DIR \"{Path.Combine(station.DataPath, "files")}\"\n        WITH FORMAT \"JSON\"\n" +
            "    ADD MAPPING Latest\n        WITH EVERY 1 HOURS\n        WITH QUERY \"CLEAN:{table: readings}\"\n" +
            "        WITH DESTINATION_TOPIC \"plant/readings/latest\"\n");
        Assert.True(reply.Contains("Route 'Store' added successfully!"), reply);
    }

    [Fact]
    public async Task ClickTriggerRouteRunsTheRouteEvent()
    {
        await AddStoreRoute();

        Assert.NotNull(await Click(Guest, "store", "{\"action\":\"click\"}", "plant/readings/latest"));
    }

    [Fact]
    public async Task RouteMailSlotTriggersTheRouteEvent()
    {
        await AddStoreRoute();
        using var client = await station.ConnectAsync();

        var (topic, _) = await StationFixture.WaitForMessageAsync(client, "plant/readings/latest",
            afterSubscribe: () => client.PublishStringAsync("$SYS/Calrorel/Routes/Store/Events/Latest/Trigger", "{}"));

        Assert.Equal("plant/readings/latest", topic);
    }

    [Fact]
    public async Task ActionMailSlotRunsTheAction()
    {
        Assert.Contains("added successfully", await Command(StationFixture.RootUser,
            "-addAction DEFINE ACTION \"Ping\"\\n    ON TOPIC \"plant/ping/go\" DO\\n        PUBLISH TOPIC \"plant/ping/done\" MESSAGE \"pong\"\\n"));
        using var client = await station.ConnectAsync();

        var (_, payload) = await StationFixture.WaitForMessageAsync(client, "plant/ping/done",
            afterSubscribe: () => client.PublishStringAsync("$SYS/Calrorel/Actions/Ping/Run", "{}"));

        Assert.Equal("pong", payload);
    }

    // ── Themes ─────────────────────────────────────────────────────────────

    private const string Themes =
        "DEFINE THEME Plant\\n    SET COLOR_PRIMARY WITH \"#0A66C2\"\\n    SET COLOR_BG WITH \"#ffffff\"\\n\\n" +
        "DEFINE THEME Night EXTENDS Plant\\n    SET COLOR_BG WITH \"#000000\"\\n" +
        "    WHEN MODE dark\\n        SET COLOR_TEXT WITH \"#eeeeee\"\\n";

    [Theory]
    [InlineData(StationFixture.RootUser)]
    [InlineData(Ops)]
    public async Task ThemesAreAddedListedAndRemoved(string user)
    {
        Assert.Contains("Theme 'Night' added successfully!", await Command(user, "-addTheme " + Themes));
        var night = await Retained("$SYS/Calrorel/VoT/Themes/Night");
        Assert.Contains("\"colorPrimary\":\"#0A66C2\"", night);
        Assert.Contains("\"dark\":{\"json\":{\"colorText\":\"#eeeeee\"}", night);

        Assert.Contains("theme(s)", await Command(user, "-listThemes"));
        Assert.Contains("Theme 'Night' removed successfully!", await Command(user, "-removeTheme Night"));
        Assert.Contains("All themes removed successfully!", await Command(user, "-removeAllThemes"));
    }

    [Fact]
    public async Task RemovingAThemeInOtherLetterCaseClearsItsRetainedTheme()
    {
        Assert.Contains("added successfully", await Command(Ops, "-addTheme DEFINE THEME Dusk\\n    SET COLOR_BG WITH \"#111\"\\n"));
        Assert.Contains("\"name\":\"Dusk\"", await Retained("$SYS/Calrorel/VoT/Themes/Dusk"));

        await Command(Ops, "-removeTheme dusk");
        using var client = await station.ConnectAsync(StationFixture.RootUser, StationFixture.RootPassword);
        await Assert.ThrowsAsync<TimeoutException>(() => StationFixture.WaitForMessageAsync(client, "$SYS/Calrorel/VoT/Themes/Dusk", (_, p) => p.Length > 0, timeoutSeconds: 3));
    }

    [Fact]
    public async Task ThemeExtendsCycleIsCut()
    {
        Assert.Contains("added successfully", await Command(Ops, "-addTheme DEFINE THEME Ying EXTENDS Yang\\n    SET COLOR_BG WITH \"#000\"\\n\\n" +
            "DEFINE THEME Yang EXTENDS Ying\\n    SET COLOR_TEXT WITH \"#fff\"\\n"));

        var yang = await Retained("$SYS/Calrorel/VoT/Themes/Yang");
        Assert.Contains("\"colorBg\":\"#000\"", yang);
        Assert.Contains("\"colorText\":\"#fff\"", yang);
        Assert.Contains("Published", await Command(Ops, "-listThemes"));
        await Command(Ops, "-removeAllThemes");
    }
}
