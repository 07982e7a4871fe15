using System.Collections.Concurrent;
using TalroTix.Actions;
using TalroTix.LOT;
using TalroTix.Routes;
using TalroTix.Station;
using Xunit;

namespace Calrorel.Tests.Routes;

/// <summary>
/// POSTGRESQL and CRATEDB routes against a throwaway PostgreSQL cluster (Debian's postgresql).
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
    public async Task PostgresRouteStoresPublishesAsRowsAndPublishesQueryResults()
    {
        _pg.Execute("CREATE TABLE readings (id serial PRIMARY KEY, topic text, value text)");
        var published = new ConcurrentQueue<(string Topic, string Payload)>();
        Action<string, string, string, int, bool> capture = (topic, payload, _, _, _) => published.Enqueue((topic, payload));
        StationRuntime.onUpdateTopicFromScripts += capture;
        try
        {
            var added = RouteHandler.AddRoute($$"""
                DEFINE ROUTE PgPlant WITH TYPE POSTGRESQL
                    ADD SQL_CONFIG
                        WITH SERVER "127.0.0.1"
                        WITH PORT {{PostgresServer.Port}}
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

            await EventController.DispatchTopicEvent("plant/line1/temperature",
                new Dictionary<string, string> { ["plant/line1/temperature"] = "21.5" });
            Assert.Equal(1L, _pg.Execute("SELECT count(*) FROM readings WHERE topic = 'plant/line1/temperature' AND value = '21.5'"));

            // STORE from an action goes through the connection manager to the same table.
            await new LOTGlobals("", null, "root", "").StoreDataByRouteAsync("PgPlant", "readings", "{\"topic\": \"plant/line2/temperature\", \"value\": \"19\"}");
            Assert.Equal(1L, _pg.Execute("SELECT count(*) FROM readings WHERE topic = 'plant/line2/temperature'"));
            Assert.Contains("plant/line2/temperature", await new LOTGlobals("", null, "root", "").FetchDataByRouteAsync("PgPlant", "readings", "value = '19'"));

            // The EVERY mapping fires from the second-by-second time dispatch.
            await Task.Delay(2100);
            await EventController.DispatchTimeEvents();
            var latest = Assert.Single(published, p => p.Topic == "plant/readings/latest");
            Assert.Contains("plant/line1/temperature", latest.Payload);
            Assert.Contains("Connected", RouteHandler.GetRouteStatusJson("PgPlant"));
        }
        finally
        {
            StationRuntime.onUpdateTopicFromScripts -= capture;
            RouteHandler.RemoveRoute("PgPlant");
        }
    }
}
