using MQTTnet;
using MQTTnet.Protocol;
using Xunit;

namespace Calrorel.Tests.Station;

/// <summary>
/// The jobs of the started station, tried over MQTT as root (the user the first start creates).
/// </summary>
[Collection(StationCollection.Name)]
public class StationStartTests
{
    private readonly StationFixture _station;

    public StationStartTests(StationFixture station) => _station = station;

    [Fact]
    public async Task ServesMqttOverWebSocketAndHealth()
    {
        using var client = await _station.ConnectAsync(webSocket: true);
        Assert.True(client.IsConnected);

        using var http = new HttpClient();
        var health = await http.GetStringAsync($"http://127.0.0.1:{_station.WebSocketPort}/health");
        Assert.Contains("\"status\":\"healthy\"", health);
    }

    [Fact]
    public async Task AWrongPasswordIsRefused()
    {
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => _station.ConnectAsync(StationFixture.RootUser, "not-the-password"));
        Assert.Contains(nameof(MqttClientConnectResultCode.BadUserNameOrPassword), refused.Message);
    }

    [Fact]
    public async Task ASubscriberGetsAnotherClientsPublish()
    {
        using var subscriber = await _station.ConnectAsync();
        using var publisher = await _station.ConnectAsync();

        var (topic, payload) = await StationFixture.WaitForMessageAsync(subscriber, "plant/+/pressure",
            afterSubscribe: () => publisher.PublishStringAsync("plant/boiler/pressure", "4.2"));

        Assert.Equal(("plant/boiler/pressure", "4.2"), (topic, payload));
    }

    [Fact]
    public async Task CommandChannelAnswersHelp()
    {
        var reply = await _station.SendCommandAsync("-help");
        Assert.Contains("-addUser", reply);
    }

    [Fact]
    public async Task UsersAreAddedChangedGroupedAndRemoved()
    {
        Assert.Contains("added successfully", await _station.SendCommandAsync("-addUser carol first-pass"));
        Assert.Contains("changed successfully", await _station.SendCommandAsync("-changeUserPassword carol second-pass"));
        Assert.Contains("changed successfully", await _station.SendCommandAsync("-changeUserSettings carol AllowedBaseTopic plant"));
        using (var carol = await _station.ConnectAsync("carol", "second-pass"))
            Assert.True(carol.IsConnected);

        Assert.Contains("added to group 'ops'", await _station.SendCommandAsync("-addUserToGroup carol ops"));
        Assert.Equal("Groups for 'carol': ops", await _station.SendCommandAsync("-listUserGroups carol"));
        Assert.Contains("removed from group 'ops'", await _station.SendCommandAsync("-removeUserFromGroup carol ops"));
        Assert.Equal("Groups for 'carol': (none)", await _station.SendCommandAsync("-listUserGroups carol"));

        Assert.Contains("removed successfully", await _station.SendCommandAsync("-removeUser carol"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _station.ConnectAsync("carol", "second-pass"));
    }

    [Fact]
    public async Task AUserWithoutTheRightIsRefused()
    {
        await _station.SendCommandAsync("-addUser dave dave-pass");
        // dave may use the command channel (log management) but not manage users.
        await _station.SendCommandAsync("-changeUserSettings dave AllowedLogManagement true");
        using var dave = await _station.ConnectAsync("dave", "dave-pass");
        using var root = await _station.ConnectAsync();

        var (_, reply) = await StationFixture.WaitForMessageAsync(root, StationFixture.ReplyTopic,
            afterSubscribe: () => dave.PublishStringAsync(StationFixture.CommandTopic, "-addUser mallory mallory-pass"));

        Assert.Contains("Access denied", reply);
        await Assert.ThrowsAsync<InvalidOperationException>(() => _station.ConnectAsync("mallory", "mallory-pass"));
    }

    [Fact]
    public async Task ACommandLineTheParserRefusesIsAnswered()
    {
        Assert.Contains("Unrecognized option '-fooBar'", await _station.SendCommandAsync("-fooBar"));
        Assert.Contains("Missing value for option 'runAction'", await _station.SendCommandAsync("-runAction"));
    }

    [Fact]
    public async Task ADenyRuleOfHigherPriorityRefusesOneUsersPublish()
    {
        await _station.SendCommandAsync("-addUser bob bob-pass");
        await _station.SendCommandAsync("-addUser eve eve-pass");
        Assert.Contains("added successfully", await _station.SendCommandAsync(
            "-addRule DEFINE RULE DenyBobSecret WITH PRIORITY 10 FOR Publish TO TOPIC \"secret/#\"\\n    IF USER IS \"bob\" THEN DENY ELSE ALLOW"));
        try
        {
            using var bob = await _station.ConnectAsync("bob", "bob-pass");
            using var eve = await _station.ConnectAsync("eve", "eve-pass");
            Assert.Equal(MqttClientPublishReasonCode.NotAuthorized, (await bob.PublishStringAsync("secret/x", "1", MqttQualityOfServiceLevel.AtLeastOnce)).ReasonCode);
            Assert.True((await eve.PublishStringAsync("secret/x", "1", MqttQualityOfServiceLevel.AtLeastOnce)).IsSuccess);
            Assert.True((await bob.PublishStringAsync("open/x", "1", MqttQualityOfServiceLevel.AtLeastOnce)).IsSuccess);
        }
        finally
        {
            await _station.SendCommandAsync("-removeRule DenyBobSecret");
        }
    }

    [Fact]
    public async Task AUserKeptToABaseTopicPublishesAndSubscribesOnlyUnderIt()
    {
        await _station.SendCommandAsync("-addUser frank frank-pass");
        Assert.Contains("changed successfully", await _station.SendCommandAsync("-changeUserSettings frank AllowedBaseTopic plant/"));
        using var frank = await _station.ConnectAsync("frank", "frank-pass");

        Assert.True((await frank.PublishStringAsync("plant/line1", "1", MqttQualityOfServiceLevel.AtLeastOnce)).IsSuccess);
        Assert.Equal(MqttClientPublishReasonCode.NotAuthorized, (await frank.PublishStringAsync("office/line1", "1", MqttQualityOfServiceLevel.AtLeastOnce)).ReasonCode);
        Assert.Equal(MqttClientSubscribeResultCode.NotAuthorized, Assert.Single((await frank.SubscribeAsync("office/#")).Items).ResultCode);
    }

    [Fact]
    public async Task ARefusedPasswordChangeKeepsTheOldPassword()
    {
        await _station.SendCommandAsync("-addUser erin erin-pass");
        Assert.Contains("Failed", await _station.SendCommandAsync("-changeUserPassword erin"));
        Assert.Contains("Failed", await _station.SendCommandAsync("-changeUserSettings erin Password "));
        Assert.Contains("Failed", await _station.SendCommandAsync("-changeUserSettings erin"));

        using var erin = await _station.ConnectAsync("erin", "erin-pass");
        Assert.True(erin.IsConnected);
    }

    [Fact]
    public async Task AnEmptyUserNameIsAnswered()
    {
        var reply = await _station.SendCommandAsync("-addUser= some-pass");
        Assert.StartsWith("Failed to add user  please verify", reply);
    }

    [Fact]
    public async Task EnvironmentVariablesAndSecretsAreSetListedAndRemoved()
    {
        Assert.Contains("set successfully", await _station.SendCommandAsync("-setEnv PLANT_LINE=line7"));
        Assert.Contains("line7", await _station.SendCommandAsync("-listEnv"));
        Assert.Contains("removed", await _station.SendCommandAsync("-removeEnv PLANT_LINE"));
        Assert.DoesNotContain("PLANT_LINE", await _station.SendCommandAsync("-listEnv"));

        Assert.Contains("set successfully", await _station.SendCommandAsync("-setSecret DB_PASS=hunter2"));
        var secrets = await _station.SendCommandAsync("-listSecrets");
        Assert.Contains("DB_PASS", secrets);
        Assert.DoesNotContain("hunter2", secrets);
        Assert.Contains("removed", await _station.SendCommandAsync("-removeSecret DB_PASS"));
        Assert.DoesNotContain("DB_PASS", await _station.SendCommandAsync("-listSecrets"));

        Assert.Contains("set successfully", await _station.SendCommandAsync("-setEnv QUOTED=a\"b"));
        await _station.RestartAsync();
        Assert.Contains("\"QUOTED\": \"a\\\"b\"", await _station.SendCommandAsync("-listEnv"));
    }

    [Fact]
    public async Task ASecretsFileThatFailedToLoadIsNotOverwritten()
    {
        var other = new StationFixture();
        var file = Path.Combine(Directory.CreateDirectory(other.DataPath).FullName, "secrets.json");
        File.WriteAllText(file, "{ broken");
        await other.InitializeAsync();
        try
        {
            await other.SendCommandAsync("-setSecret NEW_PASS=x");
            Assert.Equal("{ broken", File.ReadAllText(file));
        }
        finally
        {
            await other.DisposeAsync();
        }
    }

    [Fact]
    public async Task TheAuditTrailRecordsLoginsAndIsReadBack()
    {
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        using (await _station.ConnectAsync()) { }

        // Records are flushed to the encrypted file every few seconds.
        string query = "";
        for (int i = 0; i < 20 && !query.Contains("\"OperationName\": \"UserLogin\""); i++)
        {
            await Task.Delay(1000);
            query = await _station.SendCommandAsync($"-auditQuery {today}|operationName=UserLogin");
        }
        Assert.Contains("\"OperationName\": \"UserLogin\"", query);
        Assert.Contains("\"Operator\": \"root\"", query);

        Assert.Contains(today, await _station.SendCommandAsync("-auditStatus"));
        Assert.Contains("\"RecordCount\"", await _station.SendCommandAsync($"-decryptAudit {today}"));
    }

    [Fact]
    public async Task TraceLogsArePublishedAndRemoved()
    {
        Assert.Contains("Added Log trace point for boiler", await _station.SendCommandAsync("-addTraceLog topic=boiler,level=Information,lifetime=120"));
        Assert.Contains("boiler", await _station.SendCommandAsync("-listTraceLogs"));

        using var client = await _station.ConnectAsync();
        var (_, line) = await StationFixture.WaitForMessageAsync(client, "$SYS/Calrorel/Log/Traces/boiler",
            afterSubscribe: () => _station.SendCommandAsync("-setEnv TRACED=1"));
        Assert.Contains("\"@t\"", line);

        Assert.Contains("Removed trace point(s) for topic boiler", await _station.SendCommandAsync("-removeTraceLog boiler"));
        Assert.Contains("All trace points have been removed", await _station.SendCommandAsync("-removeAllTraceLogs"));
        Assert.Equal("No active trace points.", await _station.SendCommandAsync("-listTraceLogs"));
    }

    [Fact]
    public async Task UpdateDataPublishesTheBrokersClients()
    {
        using var client = await _station.ConnectAsync();
        var (_, clients) = await StationFixture.WaitForMessageAsync(client, "$SYS/Calrorel/Broker/Clients",
            afterSubscribe: () => client.PublishStringAsync(StationFixture.CommandTopic, "-updateData"));
        Assert.Contains($"\"Id\":\"{client.Options.ClientId}\"", clients);
    }

    [Fact]
    public async Task RetainedMessagesSurviveARestart()
    {
        using (var client = await _station.ConnectAsync())
            await client.PublishStringAsync("plant/kept/setpoint", "72", MqttQualityOfServiceLevel.AtLeastOnce, retain: true);

        await _station.RestartAsync();

        using var after = await _station.ConnectAsync();
        var (_, payload) = await StationFixture.WaitForMessageAsync(after, "plant/kept/setpoint");
        Assert.Equal("72", payload);
    }

    [Fact]
    public async Task AnOnStartActionPublishesAfterAStart()
    {
        Assert.Contains("added successfully", await _station.SendCommandAsync("""
            -addAction DEFINE ACTION AnnounceStart
            ON START DO
                PUBLISH TOPIC "station/started" MESSAGE "online" RETAIN
            """));

        await _station.RestartAsync();

        using var client = await _station.ConnectAsync();
        // The saved routes are loaded first, and those of other tests may wait on their peers. A
        // retained message published while the broker takes the subscription can miss it, so the
        // topic is subscribed again once the retained message is there.
        var (_, payload) = await StationFixture.WaitForMessageAsync(client, "station/started", timeoutSeconds: 60,
            afterSubscribe: async () => { await Task.Delay(2000); await client.SubscribeAsync("station/started"); });
        Assert.Equal("online", payload);
    }

    [Fact]
    public async Task ARouteSavedBeforeARestartIsListedAfterIt()
    {
        Assert.Contains("added successfully", await _station.SendCommandAsync("""
            -addRoute DEFINE ROUTE KeptFiles WITH TYPE FILE_STORAGE
                ADD FILE_STORAGE_CONFIG
                    WITH STORAGE_DIR "FILES_DIR"
                    WITH FORMAT "JSON"
                ADD MAPPING StoreReading
                    WITH SOURCE_TOPIC "plant/+/temperature"
                    WITH QUERY "CLEAN:{table: readings, data: {payload}}"
            """.Replace("FILES_DIR", Path.Combine(_station.DataPath, "files"))));

        await _station.RestartAsync();

        Assert.Contains("KeptFiles (Type: FILE_STORAGE)", await _station.SendCommandAsync("-listRoutes"));
    }
}
