using System.Collections.Concurrent;
using TalroTix.Actions;
using TalroTix.LOT;
using TalroTix.Routes;
using TalroTix.Station;
using Xunit;

namespace Calrorel.Tests.Routes;

/// <summary>
/// The POSTGRESQL route against a throwaway server from Debian's postgresql package, and the
/// route commands around it.
/// </summary>
[Collection("Routes")]
public class SqlRouteTests : IClassFixture<PostgresServer>
{
    private readonly PostgresServer _pg;

    public SqlRouteTests(PostgresServer pg)
    {
        _pg = pg;
        StationRuntime.CFBasePath ??= Directory.CreateTempSubdirectory("calrorel-routes-").FullName;
    }

    [Fact]
    public Task PostgresRouteStoresPublishesAsRowsAndPublishesQueryResults() =>
        SqlRouteJob("POSTGRESQL", _pg.Port, _pg.Execute, "CREATE TABLE readings (id serial PRIMARY KEY, topic text, value text)");

    [Fact]
    public async Task MariaDbRouteFetchesTheValuesOfTheNamedColumns()
    {
        using var maria = new MariaDbServer();
        maria.Execute("CREATE TABLE readings (id int AUTO_INCREMENT PRIMARY KEY, topic text, value text)");
        maria.Execute("INSERT INTO readings (topic, value) VALUES ('plant/line1/temperature', '21.5')");
        var added = RouteHandler.AddRoute($$"""
            DEFINE ROUTE SqlMariaColumns WITH TYPE MARIADB
                ADD SQL_CONFIG
                    WITH SERVER "127.0.0.1"
                    WITH PORT {{maria.Port}}
                    WITH DATABASE "plant"
                    WITH USERNAME "calrorel"
                    WITH PASSWORD "x"
            """);
        Assert.True(added.Success, added.Message + string.Join("; ", added.Errors));
        try
        {
            var rows = await new LOTGlobals("", null, "root", "").FetchDataByRouteAsync("SqlMariaColumns", "readings", "", "topic, value");
            Assert.Equal("[{\"topic\":\"plant/line1/temperature\",\"value\":\"21.5\"}]", rows);
        }
        finally
        {
            Assert.True(RouteHandler.RemoveRoute("SqlMariaColumns ").Success);
        }
    }

    private static async Task SqlRouteJob(string type, int port, Func<string, object?> execute, string createTable)
    {
        execute(createTable);
        string name = "Sql" + type;
        var published = new ConcurrentQueue<(string Topic, string Payload)>();
        Action<string, string, string, int, bool> capture = (topic, payload, _, _, _) => published.Enqueue((topic, payload));
        StationRuntime.onUpdateTopicFromScripts += capture;
        try
        {
            var added = RouteHandler.AddRoute($$"""
                DEFINE ROUTE {{name}} WITH TYPE {{type}}
                    ADD SQL_CONFIG
                        WITH SERVER "127.0.0.1"
                        WITH PORT {{port}}
                        WITH DATABASE "plant"
                        WITH USERNAME "calrorel"
                        WITH PASSWORD "x"
                    ADD MAPPING StoreReading
                        WITH SOURCE_TOPIC "plant/+/temperature"
                        WITH QUERY "INSERT INTO readings (topic, value) VALUES ('{source_topic}', '{payload}')"
                    ADD MAPPING LatestReadings
                        WITH EVERY 1 SECONDS
                        WITH QUERY "SELECT topic, value FROM readings ORDER BY id"
                        WITH DESTINATION_TOPIC "plant/readings/latest"
                """);
            Assert.True(added.Success, added.Message + string.Join("; ", added.Errors));
            // Events wait for the connection manager's first probe of the server.
            for (int i = 0; i < 50 && !RouteHandler.GetRouteStatusJson(name).Contains("\"Connected\""); i++)
                await Task.Delay(100);

            // A publish on the mapping's topic becomes a row, with its topic and payload in the query.
            await EventController.DispatchTopicEvent("plant/line1/temperature",
                new Dictionary<string, string> { ["plant/line1/temperature"] = "21.5" });
            Assert.Equal(1L, Convert.ToInt64(execute("SELECT count(*) FROM readings WHERE topic = 'plant/line1/temperature' AND value = '21.5'")));

            // STORE and FETCH from an action go through the route (STORE through the connection manager).
            var globals = new LOTGlobals("", null, "root", "");
            await globals.StoreDataByRouteAsync(name, "readings", "{\"topic\": \"plant/line2/temperature\", \"value\": \"19\"}");
            Assert.Equal(1L, Convert.ToInt64(execute("SELECT count(*) FROM readings WHERE topic = 'plant/line2/temperature'")));
            Assert.Contains("plant/line2/temperature", await globals.FetchDataByRouteAsync(name, "readings", "value = '19'"));

            // The EVERY mapping fires from the second-by-second time dispatch.
            await Task.Delay(2100);
            await EventController.DispatchTimeEvents();
            var latest = Assert.Single(published, p => p.Topic == "plant/readings/latest");
            Assert.Contains("plant/line1/temperature", latest.Payload);

            Assert.Contains(name, RouteHandler.ListRoutes().Message);
            var check = RouteHandler.CheckRouteConnection(name);
            Assert.True(check.Success, check.Message);
            var status = RouteHandler.GetConnectionStatus().Message;
            Assert.Contains($"Route: {name}", status);
            Assert.Contains("\"connectionState\":\"Connected\"", status);
            Assert.Contains($"{name}: 2 events", RouteEventController.GetActionUsageReport().Message);
        }
        finally
        {
            StationRuntime.onUpdateTopicFromScripts -= capture;
            // -removeRoute passes the name followed by the command's positional argument.
            Assert.True(RouteHandler.RemoveRoute(name + " ").Success);
        }
        Assert.DoesNotContain(name, RouteHandler.ListRoutes().Message);
        Assert.DoesNotContain(name, RouteEventController.GetActionUsageReport().Message);
    }
}
