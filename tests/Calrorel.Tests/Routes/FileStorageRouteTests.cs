using System.Collections.Concurrent;
using TalroTix.Actions;
using TalroTix.LOT;
using TalroTix.Routes;
using TalroTix.Routes.Base;
using TalroTix.Routes.DB;
using TalroTix.Station;
using Xunit;

namespace Calrorel.Tests.Routes;

/// <summary>
/// FILE_STORAGE routes in a temporary folder, one per format the route offers.
/// </summary>
[Collection("Routes")]
public class FileStorageRouteTests
{
    public FileStorageRouteTests()
    {
        StationRuntime.CFBasePath ??= Directory.CreateTempSubdirectory("calrorel-routes-").FullName;
    }

    [Theory]
    [InlineData("JSON")]
    [InlineData("CSV")]
    public async Task FileRouteWritesPublishesAndPublishesWhatItReadsBack(string format)
    {
        var dir = Directory.CreateTempSubdirectory("calrorel-files-").FullName;
        // The folder comes from an ENV: setting, resolved through EnvManager.
        EnvManager.SetEnv("FILES_TEST_DIR", dir);
        var published = new ConcurrentQueue<(string Topic, string Payload)>();
        Action<string, string, string, int, bool> capture = (topic, payload, _, _, _) => published.Enqueue((topic, payload));
        StationRuntime.onUpdateTopicFromScripts += capture;
        try
        {
            var route = $$$"""
                DEFINE ROUTE Files{{{format}}} WITH TYPE FILE_STORAGE
                    ADD FILE_STORAGE_CONFIG
                        WITH STORAGE_DIR GET ENV "FILES_TEST_DIR"
                        WITH FORMAT "{{{format}}}"
                    ADD MAPPING StoreReading
                        WITH SOURCE_TOPIC "plant/+/temperature"
                        WITH QUERY "CLEAN:{table: readings, data: {payload}}"
                    ADD MAPPING LatestReadings
                        WITH EVERY 1 SECONDS
                        WITH QUERY "CLEAN:{table: readings}"
                        WITH DESTINATION_TOPIC "plant/readings/latest"
                """;
            var added = RouteHandler.AddRoute(route);
            Assert.True(added.Success, added.Message + string.Join("; ", added.Errors));

            await EventController.DispatchTopicEvent("plant/line1/temperature",
                new Dictionary<string, string> { ["plant/line1/temperature"] = "{\"line\": \"line1\", \"value\": 21.5}" });
            await new LOTGlobals("", null, "root", "").StoreDataByRouteAsync($"Files{format}", "readings", "{\"line\": \"line2\", \"value\": 19}");

            var file = Assert.Single(Directory.GetFiles(dir));
            Assert.EndsWith("readings." + format.ToLower(), file);
            Assert.Contains("line1", File.ReadAllText(file));
            Assert.Contains("line2", File.ReadAllText(file));

            await Task.Delay(2100);
            await EventController.DispatchTimeEvents();
            var latest = Assert.Single(published, p => p.Topic == "plant/readings/latest");
            // Values read back as written, with the time they were stored.
            Assert.Contains("\"line\":\"line1\"", latest.Payload);
            Assert.Contains("line2", latest.Payload);
            Assert.Contains("\"timestamp\":", latest.Payload);

            // Removed and added again on another topic, the route no longer takes the old one.
            RouteHandler.RemoveRoute($"Files{format}");
            Assert.True(RouteHandler.AddRoute(route.Replace("+/temperature", "+/pressure")).Success);
            await EventController.DispatchTopicEvent("plant/line3/temperature",
                new Dictionary<string, string> { ["plant/line3/temperature"] = "{\"line\": \"line3\"}" });
            Assert.DoesNotContain("line3", File.ReadAllText(file));
        }
        finally
        {
            StationRuntime.onUpdateTopicFromScripts -= capture;
            RouteHandler.RemoveRoute($"Files{format}");
        }
    }

    [Fact]
    public async Task TableNameWithAParentSegmentIsNotWrittenOutsideTheFolder()
    {
        var parent = Directory.CreateTempSubdirectory("calrorel-files-").FullName;
        EnvManager.SetEnv("FILES_TEST_DIR", Path.Combine(parent, "store"));
        try
        {
            var added = RouteHandler.AddRoute("""
                DEFINE ROUTE FilesFolder WITH TYPE FILE_STORAGE
                    ADD FILE_STORAGE_CONFIG
                        WITH STORAGE_DIR GET ENV "FILES_TEST_DIR"
                        WITH FORMAT "JSON"
                """);
            Assert.True(added.Success, added.Message + string.Join("; ", added.Errors));

            await Assert.ThrowsAnyAsync<Exception>(() =>
                new LOTGlobals("", null, "root", "").StoreDataByRouteAsync("FilesFolder", "../readings", "{\"value\": 19}"));
            Assert.False(File.Exists(Path.Combine(parent, "readings.json")));
        }
        finally
        {
            RouteHandler.RemoveRoute("FilesFolder");
        }
    }

    [Fact]
    public async Task AdvancedQueryFiltersSortsAndPagesByValue()
    {
        var dir = Directory.CreateTempSubdirectory("calrorel-files-").FullName;
        File.WriteAllText(Path.Combine(dir, "readings.json"),
            "[{\"line\": \"line1\", \"n\": 1, \"value\": 10}, {\"line\": \"line2\", \"n\": 2, \"value\": 2.5}, " +
            "{\"line\": \"line3\", \"n\": 3, \"value\": 1700000000000}]");
        var client = new FileStorageClient(
            new FileStorageConfig { StorageDirectory = dir, Format = FileStorageFormat.JSON, FileNamePattern = "{0}.json" }, "FilesAdvanced");

        var listed = await client.QueryJsonAdvanced("readings", "{\"filter\": {\"line\": {\"$in\": [\"line1\", \"line3\"]}}}");
        Assert.Equal(new[] { 1, 3 }, listed.Select(r => (int)r["n"]!));
        var unlisted = await client.QueryJsonAdvanced("readings", "{\"filter\": {\"line\": {\"$nin\": [\"line1\", \"line3\"]}}}");
        Assert.Equal(new[] { 2 }, unlisted.Select(r => (int)r["n"]!));
        // Whole and decimal numbers, small and large, compare as numbers.
        var above = await client.QueryJsonAdvanced("readings", "{\"filter\": {\"value\": {\"$gt\": 2}}, \"sort\": {\"value\": 1}}");
        Assert.Equal(new[] { 2, 1, 3 }, above.Select(r => (int)r["n"]!));
        // The second page of two.
        var page = await client.QueryJsonAdvanced("readings", "{\"skip\": 2, \"limit\": 2}");
        Assert.Equal(new[] { 3 }, page.Select(r => (int)r["n"]!));
        // A file that does not parse fails the store and is kept as it was.
        File.WriteAllText(Path.Combine(dir, "broken.json"), "[{broken");
        await Assert.ThrowsAnyAsync<Exception>(() => client.StoreData("broken", "{\"n\": 4}"));
        Assert.Equal("[{broken", File.ReadAllText(Path.Combine(dir, "broken.json")));
        // An event's plain JSON store query, keys quoted, stores its data.
        client.AddEvent(new DatabaseEvent { Name = "StorePlain", Query = "{\"table\": \"readings\", \"data\": {\"n\": 5}}" });
        await client.ExecuteEventAsync("StorePlain");
        Assert.Contains("\"n\": 5", File.ReadAllText(Path.Combine(dir, "readings.json")));
    }
}
