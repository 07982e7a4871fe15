using System.Collections.Concurrent;
using Calrorel.Stubs;
using TalroTix.Actions;
using TalroTix.LOT;
using TalroTix.Routes;
using TalroTix.Station;
using Xunit;

namespace Calrorel.Tests.Routes;

/// <summary>
/// OPENSEARCH and MONGODB routes against the in-memory stand-ins in stubs/.
/// </summary>
[Collection("Routes")]
public class DocumentRouteTests : IDisposable
{
    private readonly ConcurrentQueue<(string Topic, string Payload)> _published = new();
    private readonly Action<string, string, string, int, bool> _capture;

    public DocumentRouteTests()
    {
        StationRuntime.CFBasePath ??= Directory.CreateTempSubdirectory("calrorel-routes-").FullName;
        _capture = (topic, payload, _, _, _) => _published.Enqueue((topic, payload));
        StationRuntime.onUpdateTopicFromScripts += _capture;
    }

    public void Dispose() => StationRuntime.onUpdateTopicFromScripts -= _capture;

    [Fact]
    public async Task OpenSearchRouteIndexesPublishesAndPublishesSearchResults()
    {
        int port = MosquittoBroker.FreePort();
        var server = new OpenSearchServer("admin", "pw");
        server.Start(port);
        var added = RouteHandler.AddRoute($$$"""
            DEFINE ROUTE PlantSearch WITH TYPE OPENSEARCH
                ADD OPENSEARCH_CONFIG
                    WITH BASE_URL "http://127.0.0.1:{{{port}}}"
                    WITH USERNAME "admin"
                    WITH PASSWORD "pw"
                    WITH USE_SSL "false"
                ADD MAPPING StoreReading
                    WITH SOURCE_TOPIC "plant/+/temperature"
                    WITH QUERY "CLEAN:{index: readings, body: {payload}}"
                ADD MAPPING LatestReadings
                    WITH EVERY 1 SECONDS
                    WITH QUERY "CLEAN:{size: 10}"
                    WITH DESTINATION_TOPIC "plant/readings/search"
            """);
        Assert.True(added.Success, added.Message + string.Join("; ", added.Errors));
        try
        {
            await EventController.DispatchTopicEvent("plant/line1/temperature",
                new Dictionary<string, string> { ["plant/line1/temperature"] = "{\"line\": \"line1\", \"value\": 21.5}" });
            var globals = new LOTGlobals("", null, "root", "");
            await globals.StoreDataByRouteAsync("PlantSearch", "Readings", "{\"line\": \"line2\", \"value\": 19}");

            Assert.Equal(2, server.Indices["readings"].Count);
            Assert.Contains("line2", await globals.FetchDataByRouteAsync("PlantSearch", "readings", limit: "10"));

            await Task.Delay(2100);
            await EventController.DispatchTimeEvents();
            var search = Assert.Single(_published, p => p.Topic == "plant/readings/search");
            Assert.Contains("line1", search.Payload);
            Assert.True(RouteHandler.CheckRouteConnection("PlantSearch").Success);
        }
        finally
        {
            RouteHandler.RemoveRoute("PlantSearch");
            server.Stop();
        }
    }
}
