using Calrorel.Stubs;
using Calrorel.Tests.Station;
using MQTTnet;
using Xunit;

namespace Calrorel.Tests.Routes;

/// <summary>
/// The MONGODB route as users run it: added over the command topic of the station started from
/// the start, storing publishes in the MongoDB stand-in of stubs/.
/// </summary>
[Collection(StationCollection.Name)]
public class MongoRouteTests
{
    private readonly StationFixture _station;

    public MongoRouteTests(StationFixture station) => _station = station;

    [Fact]
    public async Task MongoRouteStoresStationPublishesAsDocuments()
    {
        int port = MosquittoBroker.FreePort();
        var server = new MongoServer();
        server.Start(port);
        var reply = await _station.SendCommandAsync($$$"""
            -addRoute DEFINE ROUTE StationMongo WITH TYPE MONGODB
                ADD MONGODB_CONFIG
                    WITH CONNECTION_STRING "mongodb://127.0.0.1:{{{port}}}/?directConnection=true"
                    WITH DATABASE "plant"
                ADD MAPPING StoreReading
                    WITH SOURCE_TOPIC "mongo/+/temperature"
                    WITH QUERY "CLEAN:{collection: readings, document: {payload}}"
                ADD MAPPING LatestReadings
                    WITH EVERY 1 SECONDS
                    WITH QUERY "CLEAN:{collection: readings}"
                    WITH DESTINATION_TOPIC "mongo/readings/latest"
            """);
        Assert.Contains("added successfully", reply);
        try
        {
            using var client = await _station.ConnectAsync();
            await client.PublishStringAsync("mongo/line1/temperature", "{\"line\": \"line1\", \"value\": 21.5}");
            for (int i = 0; i < 50 && !server.Collections.ContainsKey("plant.readings"); i++)
                await Task.Delay(200);

            var document = Assert.Single(server.Collections["plant.readings"]);
            Assert.Equal("line1", document["line"].AsString);
            Assert.Equal(21.5, document["value"].AsDouble);
            Assert.True(document.Contains("timestamp"));

            // The query event publishes the stored documents.
            var (_, latest) = await StationFixture.WaitForMessageAsync(client, "mongo/readings/latest", (_, p) => p.Contains("line1"));
            Assert.Contains("21.5", latest);

            // A server that answers each request after 4.5 seconds outlasts the check's 10 seconds.
            server.Stop();
            server.ReplyDelay = TimeSpan.FromSeconds(4.5);
            server.Start(port);
            await Task.Delay(1500);
            Assert.Contains("\"success\": false", await _station.SendCommandAsync("-checkRouteConnection StationMongo"));
        }
        finally
        {
            await _station.SendCommandAsync("-removeRoute StationMongo");
            server.Stop();
        }
    }
}
