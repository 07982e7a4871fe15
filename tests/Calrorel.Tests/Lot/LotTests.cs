using System.Text;
using Newtonsoft.Json.Linq;
using TalroTix.Actions;
using TalroTix.LOT;
using TalroTix.Models;
using TalroTix.Routes;
using TalroTix.Routes.Base;
using TalroTix.Rules;
using TalroTix.Station;
using TalroTix.Users;
using Xunit;

namespace Calrorel.Tests.Lot;

/// <summary>
/// LOT actions, models and rules through the handlers as the command dispatcher and the broker
/// call them: ActionHandler and ModelHandler for -addAction/-runAction/-addModel, PermissionRules
/// for every permission check, and ScriptManager.UpdateTopicPayload for every publish.
/// </summary>
[Collection("Lot")]
public class LotTests(LotStation station)
{
    private static void Publish(string topic, string payload)
        => ScriptManager.UpdateTopicPayload(topic.AsSpan(), Encoding.UTF8.GetBytes(payload), false, "lot-tests");

    private static void Add(string actionText)
    {
        var result = ActionHandler.AddAction(actionText);
        Assert.True(result.Success, result.Message + " " + string.Join(" ", result.Errors));
    }

    [Fact]
    public void ActionOnATopicPublishesItsComputedValue()
    {
        var result = ActionHandler.AddAction("""
            DEFINE ACTION LotDoubler
                ON TOPIC "lot/doubler/in" DO
                    SET v TO PAYLOAD AS DOUBLE
                    PUBLISH TOPIC "lot/doubler/out" MESSAGE {v} * 2
            """);
        Assert.True(result.Success, string.Join(" ", result.Errors));
        Assert.Equal("LotDoubler", result.EntityName);

        Publish("lot/doubler/in", "21");

        Assert.Equal("42", station.WaitFor("lot/doubler/out"));

        // An update whose code can't be generated keeps the action as it was.
        Assert.False(ActionHandler.AddAction("DEFINE ACTION LotDoubler\n    ON TOPIC \"lot/doubler/in\" DO\n        CALL ACTION \"LotDoubler\"").Success);
        Publish("lot/doubler/in", "5");
        Assert.Equal("10", station.WaitFor("lot/doubler/out", p => p == "10"));
        Assert.DoesNotContain("CALL ACTION", File.ReadAllText(StationRuntime.ConfigPathActions));
        Assert.True(ActionHandler.RemoveAction("LotDoubler").Success);
    }

    [Fact]
    public void TimedActionFiresOnTheMillisecondTimer()
    {
        // ON EVERY n SECONDS runs on the station's every-second job: LotStationStartTests.
        Add("""
            DEFINE ACTION LotEvery200Ms
                ON EVERY 200 MS DO
                    PUBLISH TOPIC "lot/timed/ms" MESSAGE TIMESTAMP "UNIX-MS"
            """);
        try
        {
            // The first wait takes in the process's first script compile, which alone can near 5 s.
            var first = station.WaitFor("lot/timed/ms", timeoutSeconds: 20);
            Assert.NotNull(first);
            Assert.NotNull(station.WaitFor("lot/timed/ms", p => p != first));
        }
        finally
        {
            ActionHandler.RemoveAction("LotEvery200Ms");
        }
    }

    [Fact]
    public void ModelFollowsTwoTopicsAndPublishesItsJson()
    {
        var result = ModelHandler.AddModel("""
            DEFINE MODEL LotRoom WITH TOPIC "lot/rooms/r1"
                ADD DOUBLE "temperature" WITH TOPIC "lot/sensors/r1/temp"
                ADD DOUBLE "humidity" WITH TOPIC "lot/sensors/r1/hum"
                ADD STRING "status" WITH VALUE "ok"
            """);
        Assert.True(result.Success, string.Join(" ", result.Errors));

        Publish("lot/sensors/r1/temp", "21.5");
        Publish("lot/sensors/r1/hum", "40");

        var json = station.WaitFor("lot/rooms/r1", p => (double?)JObject.Parse(p)["humidity"] == 40);
        Assert.NotNull(json);
        var room = JObject.Parse(json);
        Assert.Equal(21.5, room["temperature"]!.Value<double>());
        Assert.Equal("ok", room["status"]!.Value<string>());

        var removed = ModelHandler.RemoveModel("LotRoom");
        Assert.True(removed.Success);
        Assert.Equal("LotRoom", removed.EntityName);
    }

    [Fact]
    public void ModelFetchWithABackslashInItsConditionRunsAndPublishes()
    {
        Assert.True(ModelHandler.AddModel("""
            DEFINE MODEL LotFetched WITH TOPIC "lot/fetched"
                ADD DOUBLE "level" WITH TOPIC "lot/fetched/level"
                FETCH FROM "LotNoRoute" TO TABLE "levels" WHERE folder == "C:\plant"
            """).Success);
        try
        {
            Publish("lot/fetched/level", "3");
            Assert.NotNull(station.WaitFor("lot/fetched"));
        }
        finally
        {
            ModelHandler.RemoveModel("LotFetched");
        }
    }

    [Fact]
    public void DefaultRulesAllowOneUserAndDenyAnother()
    {
        var manager = new MQTTUser { UserName = "lot-manager", AllowedUserManagement = true };
        var guest = new MQTTUser { UserName = "lot-guest" };
        MQTTUsers.Users.Add(manager);
        MQTTUsers.Users.Add(guest);

        Assert.True(PermissionRules.CheckPermission(OperationType.UserManagementCreation, manager));
        Assert.False(PermissionRules.CheckPermission(OperationType.UserManagementCreation, guest));
        // By topic: the command topic takes a flag, any other $SYS topic has no rule.
        Assert.True(PermissionRules.CheckPermission(OperationType.PublishSys, manager, "$SYS/Calrorel/Command"));
        Assert.False(PermissionRules.CheckPermission(OperationType.PublishSys, guest, "$SYS/Calrorel/Command"));
        Assert.False(PermissionRules.CheckPermission(OperationType.PublishSys, manager, "$SYS/Calrorel/Other"));
        Assert.True(PermissionRules.CheckPermission(OperationType.Publish, guest, "plant/line1"));
        // No rule for the operation: deny.
        Assert.False(PermissionRules.CheckPermission(OperationType.AssetManagementRead, manager));
    }

    [Fact]
    public void ScriptWithAnErrorReportsItsLineAndColumn()
    {
        var result = ActionHandler.AddAction("""
            DEFINE ACTION LotBroken
                ON TOPIC "lot/broken" DO
                    SET a TO 1
                    PUBLISH TOPIC "lot/broken/out" "no MESSAGE"
            """);

        Assert.False(result.Success);
        var error = Assert.Single(result.Errors);
        Assert.Contains("at line 4, column 40", error);
        Assert.Contains("\n\nSuggestions:\n", error);
        Assert.Equal(4, result.ErrorLine);
        Assert.Equal(40, result.ErrorColumn);
        Assert.DoesNotContain(ActionHandler.Actions, a => a.Name == "LotBroken");
    }

    [Fact]
    public void RunActionAndStartupRunTheScriptAndReportItsFailure()
    {
        Add("""
            DEFINE ACTION LotOnStart
                ON START DO
                    PUBLISH TOPIC "lot/start" MESSAGE "started"
            """);
        Add("""
            DEFINE ACTION LotFails
                ON TOPIC "lot/fails/in" DO
                    SET roll TO RANDOM INT BETWEEN 6 AND 1
                    PUBLISH TOPIC "lot/fails/out" MESSAGE {roll}
            """);
        try
        {
            ActionHandler.RunStartupActions();
            Assert.Equal("started", station.WaitFor("lot/start"));

            var run = ActionHandler.RunAction("LotOnStart");
            Assert.True(run.Success, string.Join(" ", run.Errors));
            Assert.Equal("LotOnStart", run.EntityName);

            var failed = ActionHandler.RunAction("LotFails");
            Assert.False(failed.Success);
            Assert.Contains("minValue", Assert.Single(failed.Errors));
            Assert.Null(station.WaitFor("lot/fails/out", timeoutSeconds: 0));

            Assert.False(ActionHandler.RunAction("LotNoSuchAction").Success);
        }
        finally
        {
            ActionHandler.RemoveAction("LotOnStart");
            ActionHandler.RemoveAction("LotFails");
        }
    }

    [Fact]
    public void OnChangeActionSkipsAPayloadEqualToThePreviousOne()
    {
        Add("""
            DEFINE ACTION LotOnChange
                ON CHANGE "lot/change/in" DO
                    PUBLISH TOPIC "lot/change/out" MESSAGE PAYLOAD + "-" + RANDOM UUID
            """);
        try
        {
            Publish("lot/change/in", "a");
            Assert.NotNull(station.WaitFor("lot/change/out", p => p.StartsWith("a-")));
            Publish("lot/change/in", "a");
            Publish("lot/change/in", "b");
            Assert.NotNull(station.WaitFor("lot/change/out", p => p.StartsWith("b-")));

            Assert.Single(station.Published, p => p.Topic == "lot/change/out" && p.Payload.StartsWith("a-"));
        }
        finally
        {
            ActionHandler.RemoveAction("LotOnChange");
        }
    }

    [Fact]
    public void ActionWaitingForItsModelRunsOnceTheModelIsAdded()
    {
        // A project loads its actions before a model they publish is there: the action waits.
        ActionHandler.ParseActions("""
            DEFINE ACTION LotPending
                ON TOPIC "lot/pending/in" DO
                    PUBLISH MODEL "LotLate" WITH
                        level = PAYLOAD
            """);
        try
        {
            Assert.Equal(1, DependencyManager.GetPendingStatus().PendingActionsCount);

            Assert.True(ModelHandler.AddModel("""
                DEFINE MODEL LotLate WITH TOPIC "lot/late"
                    ADD DOUBLE "level"
                """).Success);
            Publish("lot/pending/in", "5");

            var json = station.WaitFor("lot/late");
            Assert.NotNull(json);
            Assert.Equal(JTokenType.Float, JObject.Parse(json)["level"]!.Type);
        }
        finally
        {
            ActionHandler.RemoveAllActions();
            ModelHandler.RemoveModel("LotLate");
        }
    }

    [Fact]
    public void WaitingModelAndActionWhoseNamesWereAddedSinceAreNotAddedTwice()
    {
        // A project loads them before their model, then the same names are added without it.
        ModelHandler.ParseModels("""
            DEFINE MODEL LotTwinChild FROM LotTwinParent WITH TOPIC "lot/twin/child"
                ADD DOUBLE "size"
            """);
        ActionHandler.ParseActions("""
            DEFINE ACTION LotTwinAction
                ON TOPIC "lot/twin/in" DO
                    PUBLISH MODEL "LotTwinParent" WITH
                        size = PAYLOAD
            """);
        try
        {
            Assert.True(ModelHandler.AddModel("""
                DEFINE MODEL LotTwinChild WITH TOPIC "lot/twin/child"
                    ADD DOUBLE "size"
                """).Success);
            Add("""
                DEFINE ACTION LotTwinAction
                    ON TOPIC "lot/twin/in" DO
                        PUBLISH TOPIC "lot/twin/out" MESSAGE PAYLOAD
                """);
            Assert.True(ModelHandler.AddModel("""
                DEFINE MODEL LotTwinParent WITH TOPIC "lot/twin/parent"
                    ADD DOUBLE "size"
                """).Success);

            Assert.Single(ModelHandler.Models, m => m.Name == "LotTwinChild");
            Assert.Single(ActionHandler.Actions, a => a.Name == "LotTwinAction");
        }
        finally
        {
            DependencyManager.ClearAllPending();
            ActionHandler.RemoveAllActions();
            ModelHandler.RemoveModel("LotTwinChild");
            ModelHandler.RemoveModel("LotTwinParent");
        }
    }

    [Fact]
    public void RemovingActionsKeepsTheRouteEvents()
    {
        RouteEventController.RegisterTopicTriggeredRoute("LotRoute", "OnLevel", new DatabaseEvent { Name = "OnLevel", SourceTopic = "lot/route/level" });
        Add("""
            DEFINE ACTION LotBesideRoute
                ON TOPIC "lot/beside/in" DO
                    PUBLISH TOPIC "lot/beside/out" MESSAGE PAYLOAD
            """);
        try
        {
            Assert.True(ActionHandler.RemoveAction("LotBesideRoute").Success);
            Assert.Contains("LotRoute: 1 events", RouteEventController.GetActionUsageReport().Message);
            Assert.True(ActionHandler.RemoveAllActions().Success);
            Assert.Contains("LotRoute: 1 events", RouteEventController.GetActionUsageReport().Message);
        }
        finally
        {
            RouteEventController.UnregisterRoute("LotRoute");
        }
    }

    [Fact]
    public void LexerGivesIndentationBlocksAndTheFoldsTheParserReads()
    {
        var tokens = new Lexer().Tokenize("DEFINE ACTION \"Lot\"\n    ON TOPIC \"a\" DO\n        SET x TO GET JSON \"k\" IN PAYLOAD\n\n    // comment\n        PUBLISH TOPIC \"b\" MESSAGE {x}\n");
        var types = tokens.Select(t => t.Type).ToList();

        Assert.Equal(TokenType.WHEN, types[0]);
        Assert.Equal((TokenType.IDENTIFIER, "Lot"), (tokens[2].Type, tokens[2].Value));
        Assert.Equal(2, types.Count(t => t == TokenType.INDENT));
        Assert.Equal(2, types.Count(t => t == TokenType.DEDENT));
        Assert.Equal(TokenType.DEDENT, types[^1]);
        Assert.Equal(TokenType.DEDENT, types[^2]);
        // IN folds into TO; the blank and comment lines open and close nothing.
        var json = types.IndexOf(TokenType.JSON);
        Assert.Equal(new[] { TokenType.JSON, TokenType.STRING, TokenType.TO, TokenType.PAYLOAD, TokenType.PUBLISH }, types.Skip(json).Take(5));
        var publish = tokens.First(t => t.Type == TokenType.PUBLISH);
        Assert.Equal((6, 9), (publish.Line, publish.Column));
    }

    [Fact]
    public void ExpressionsFollowOperatorPrecedence()
    {
        Add("""
            DEFINE ACTION LotPrecedence
                ON START DO
                    PUBLISH TOPIC "lot/precedence/mul" MESSAGE 2 + 3 * 4
                    PUBLISH TOPIC "lot/precedence/paren" MESSAGE (2 + 3) * 4
                    PUBLISH TOPIC "lot/precedence/sub" MESSAGE 10 - 4 - 3
                    PUBLISH TOPIC "lot/precedence/mod" MESSAGE 7 + 10 % 4
                    IF 1 == 1 OR 1 == 2 AND 1 == 2 THEN
                        PUBLISH TOPIC "lot/precedence/logic" MESSAGE "and-first"
                    ELSE
                        PUBLISH TOPIC "lot/precedence/logic" MESSAGE "or-first"
            """);
        try
        {
            Assert.True(ActionHandler.RunAction("LotPrecedence").Success);

            Assert.Equal("14", station.WaitFor("lot/precedence/mul"));
            Assert.Equal("20", station.WaitFor("lot/precedence/paren"));
            Assert.Equal("3", station.WaitFor("lot/precedence/sub"));
            Assert.Equal("9", station.WaitFor("lot/precedence/mod"));
            Assert.Equal("and-first", station.WaitFor("lot/precedence/logic"));
        }
        finally
        {
            ActionHandler.RemoveAction("LotPrecedence");
        }
    }

    [Fact]
    public void WildcardTopicTriggersMatchTheirLevels()
    {
        Add("""
            DEFINE ACTION LotWildPlus
                ON TOPIC "lot/wild/+/temp" DO
                    PUBLISH TOPIC "lot/wild-out/" + TOPIC POSITION 3 MESSAGE PAYLOAD
            """);
        Add("""
            DEFINE ACTION LotWildHash
                ON TOPIC "lot/deep/#" DO
                    PUBLISH TOPIC "lot/deep-out" MESSAGE PAYLOAD
            """);
        try
        {
            Publish("lot/wild/dev1/hum", "no");
            Publish("lot/wild/dev1/x/temp", "no");
            Publish("lot/wild/dev1/temp", "7");
            Publish("lot/deep/a/b/c", "deep");

            Assert.Equal("7", station.WaitFor("lot/wild-out/dev1"));
            Assert.Equal("deep", station.WaitFor("lot/deep-out"));
            Assert.DoesNotContain(station.Published, p => p.Topic.StartsWith("lot/wild-out/") && p.Payload == "no");
        }
        finally
        {
            ActionHandler.RemoveAction("LotWildPlus");
            ActionHandler.RemoveAction("LotWildHash");
        }
    }

    [Fact]
    public void OneTimeDateActionThatRanIsNotDueAgainWestOfUtc()
    {
        var zone = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "America/New_York");
        TimeZoneInfo.ClearCachedData();
        try
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var ran = new ActionNode { Name = "LotOnce", Trigger = triggerType.DATE_TIME, TriggerCondition = "01-01-2020 08:00:00" };
            Assert.True(EventController.CalculateNextExecutionTimestamp(ran, now) > now);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }
}
