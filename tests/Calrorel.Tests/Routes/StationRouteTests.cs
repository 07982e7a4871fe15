using System.Net;
using System.Text.RegularExpressions;
using Calrorel.Stubs;
using Calrorel.Tests.Station;
using MQTTnet;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calrorel.Tests.Routes;

/// <summary>
/// Route jobs as users run them: the station started from the README's start command on a
/// temporary data folder, routes added and used over MQTT.
/// </summary>
[Collection(StationCollection.Name)]
public class StationRouteTests
{
    private readonly StationFixture _station;

    public StationRouteTests(StationFixture station) => _station = station;

    private async Task<string> Command(string command) =>
        Regex.Replace(WebUtility.HtmlDecode(await _station.SendCommandAsync(command)), "<[^>]+>", " ");

    private async Task AddRoute(string route)
    {
        var reply = await Command("-addRoute " + route);
        Assert.True(reply.Contains("added successfully"), reply);
    }

    [Fact]
    public async Task TemplatesAreListedAndGivenPerType()
    {
        var templates = JObject.Parse(await _station.SendCommandAsync("-listTemplates"));
        Assert.Equal("PostgreSQL", (string)templates["POSTGRESQL"]!["metadata"]!["friendlyName"]!);
        var code = JObject.Parse(await _station.SendCommandAsync("-routeCode mqtt_bridge"));
        Assert.Contains("WITH TYPE MQTT_BRIDGE", (string)code["template"]!);
        Assert.Contains("Failed to get route template", await Command("-routeCode NO_SUCH"));
    }

    [Fact]
    public async Task EveryTemplateIsAcceptedAsGiven()
    {
        // The SQL templates take their password from this secret; without it they fail to start.
        await Command("-setSecret DB_PASSWORD=calrorel");
        var refused = new List<string>();
        foreach (var (type, _) in JObject.Parse(await _station.SendCommandAsync("-listTemplates")))
        {
            var template = (string)JObject.Parse(await _station.SendCommandAsync("-routeCode " + type))["template"]!;
            var reply = await Command("-addRoute " + template);
            if (!reply.Contains("added successfully"))
                refused.Add(type + ": " + reply);
            await Command("-removeRoute " + Regex.Match(template, @"DEFINE ROUTE (\w+)").Groups[1].Value);
        }
        await Command("-removeSecret DB_PASSWORD");
        Assert.True(refused.Count == 0, string.Join("\n", refused));
    }

    [Fact]
    public async Task ARouteMissingARequiredSettingIsRefusedWithItsMessage()
    {
        var reply = await Command("""
            -addRoute DEFINE ROUTE NoDir WITH TYPE FILE_STORAGE
                ADD FILE_STORAGE_CONFIG
                    WITH FORMAT "CSV"
            """);
        Assert.Contains("Failed to add Route", reply);
        Assert.Contains("Missing required parameter 'STORAGE_DIR' in FILE_STORAGE_CONFIG.", reply);
        Assert.DoesNotContain("NoDir", await Command("-listRoutes"));
    }

    [Fact]
    public async Task ARouteWhoseStartFailsIsRefusedWithTheError()
    {
        var dir = Directory.CreateTempSubdirectory("calrorel-station-files-").FullName;
        var reply = await Command($$$"""
            -addRoute DEFINE ROUTE NoDestination WITH TYPE FILE_STORAGE
                ADD FILE_STORAGE_CONFIG
                    WITH STORAGE_DIR "{{{dir}}}"
                ADD MAPPING LatestReadings
                    WITH EVERY 1 SECONDS
                    WITH QUERY "CLEAN:{table: readings}"
            """);
        Assert.Contains("Failed to add Route", reply);
        Assert.Contains("Scheduled event 'LatestReadings' must have a DESTINATION_TOPIC", reply);
        Assert.DoesNotContain("NoDestination", await Command("-listRoutes"));
    }

    [Fact]
    public async Task FileRouteStoresPublishesAndTheRouteCommandsAnswer()
    {
        var dir = Directory.CreateTempSubdirectory("calrorel-station-files-").FullName;
        await AddRoute($$$"""
            DEFINE ROUTE StationFiles WITH TYPE FILE_STORAGE
                ADD FILE_STORAGE_CONFIG
                    WITH STORAGE_DIR "{{{dir}}}"
                    WITH FORMAT "JSON"
                ADD MAPPING StoreReading
                    WITH SOURCE_TOPIC "station/+/temperature"
                    WITH QUERY "CLEAN:{table: readings, data: {payload}}"
                ADD MAPPING LatestReadings
                    WITH EVERY 1 SECONDS
                    WITH QUERY "CLEAN:{table: readings}"
                    WITH DESTINATION_TOPIC "station/readings/latest"
            """);
        using var client = await _station.ConnectAsync();
        await client.PublishStringAsync("station/line1/temperature", "{\"line\": \"line1\", \"value\": 21.5}");

        var (_, latest) = await StationFixture.WaitForMessageAsync(client, "station/readings/latest", (_, p) => p.Contains("line1"));
        Assert.Contains("21.5", latest);
        Assert.Contains("line1", File.ReadAllText(Path.Combine(dir, "readings.json")));

        Assert.Contains("StationFiles", await Command("-listRoutes"));
        Assert.Contains("StationFiles", await Command("-checkRouteConnection StationFiles"));
        Assert.Matches("Route: StationFiles\\s+Route Status: [^\\n]*\"connectionState\":\"Connected\"", await Command("-connectionStatus"));

        Assert.Contains("removed successfully", await Command("-removeRoute StationFiles"));
        Assert.DoesNotContain("StationFiles", await Command("-listRoutes"));
    }

    [Fact]
    public async Task ActionUsageCountsTheEventsOfARoute()
    {
        var dir = Directory.CreateTempSubdirectory("calrorel-station-files-").FullName;
        await AddRoute($$$"""
            DEFINE ROUTE UsageFiles WITH TYPE FILE_STORAGE
                ADD FILE_STORAGE_CONFIG
                    WITH STORAGE_DIR "{{{dir}}}"
                ADD MAPPING StoreReading
                    WITH SOURCE_TOPIC "usage/+/temperature"
                    WITH QUERY "CLEAN:{table: readings, data: {payload}}"
            """);
        try
        {
            Assert.Contains("UsageFiles: 1 events", await Command("-checkActionUsage"));
        }
        finally
        {
            await Command("-removeRoute UsageFiles");
        }
    }

    [Fact]
    public async Task RemoveAllRoutesLeavesNone()
    {
        var dir = Directory.CreateTempSubdirectory("calrorel-station-files-").FullName;
        foreach (var name in new[] { "FilesA", "FilesB" })
            await AddRoute($"""
                DEFINE ROUTE {name} WITH TYPE FILE_STORAGE
                    ADD FILE_STORAGE_CONFIG
                        WITH STORAGE_DIR "{dir}"
                """);
        Assert.Contains("FilesB", await Command("-listRoutes"));

        await Command("-removeAllRoutes");

        var list = await Command("-listRoutes");
        Assert.DoesNotContain("FilesA", list);
        Assert.DoesNotContain("FilesB", list);
    }

    [Fact]
    public async Task PostgresRouteStoresStationPublishesAsRows()
    {
        using var pg = new PostgresServer();
        pg.Execute("CREATE TABLE readings (id serial PRIMARY KEY, topic text, value text)");
        await AddRoute($$"""
            DEFINE ROUTE StationPg WITH TYPE POSTGRESQL
                ADD SQL_CONFIG
                    WITH SERVER "127.0.0.1"
                    WITH PORT {{pg.Port}}
                    WITH DATABASE "plant"
                    WITH USERNAME "calrorel"
                    WITH PASSWORD "x"
                ADD MAPPING StoreReading
                    WITH SOURCE_TOPIC "pg/+/temperature"
                    WITH QUERY "INSERT INTO readings (topic, value) VALUES ('{source_topic}', '{payload}')"
            """);
        try
        {
            using var client = await _station.ConnectAsync();
            long rows = 0;
            // The route takes events once the connection manager has reached the server.
            for (int i = 0; i < 50 && rows == 0; i++)
            {
                await client.PublishStringAsync("pg/line1/temperature", "21.5");
                await Task.Delay(200);
                rows = Convert.ToInt64(pg.Execute("SELECT count(*) FROM readings WHERE topic = 'pg/line1/temperature' AND value = '21.5'"));
            }
            Assert.True(rows > 0);
        }
        finally
        {
            await Command("-removeRoute StationPg");
        }
    }

    [Theory]
    [InlineData("POSTGRESQL")]
    [InlineData("SQL_DB")]
    public async Task SqlRouteWhoseServerIsDownStartsAndFailsTheConnectionCheck(string type)
    {
        await AddRoute($$"""
            DEFINE ROUTE StationDown{{type}} WITH TYPE {{type}}
                ADD SQL_CONFIG
                    WITH SERVER "127.0.0.1"
                    WITH PORT {{MosquittoBroker.FreePort()}}
                    WITH DATABASE "plant"
                    WITH USERNAME "calrorel"
                    WITH PASSWORD "x"
            """);
        try
        {
            var check = await Command("-checkRouteConnection StationDown" + type);
            Assert.Contains("Database connection failed.", check);
        }
        finally
        {
            await Command("-removeRoute StationDown" + type);
        }
    }

    [Fact]
    public async Task ModelFetchesItsValuesFromAPostgresRoute()
    {
        using var pg = new PostgresServer();
        pg.Execute("CREATE TABLE readings (line text, reading double precision); INSERT INTO readings VALUES ('line1', 21.5), ('line2', 19)");
        await AddRoute($$"""
            DEFINE ROUTE StationFetchPg WITH TYPE POSTGRESQL
                ADD SQL_CONFIG
                    WITH SERVER "127.0.0.1"
                    WITH PORT {{pg.Port}}
                    WITH DATABASE "plant"
                    WITH USERNAME "calrorel"
                    WITH PASSWORD "x"
            """);
        var model = await Command("""
            -addModel DEFINE MODEL FetchedReading WITH TOPIC "fetch/reading"
                ADD STRING "request" WITH TOPIC "fetch/request" AS TRIGGER
                ADD STRING "line"
                ADD DOUBLE "reading"
                FETCH FROM StationFetchPg TO TABLE "readings" WHEN line = "line2"
            """);
        Assert.True(model.Contains("added successfully"), model);
        try
        {
            using var client = await _station.ConnectAsync();
            var (_, reading) = await StationFixture.WaitForMessageAsync(client, "fetch/reading",
                afterSubscribe: () => client.PublishStringAsync("fetch/request", "now"));
            Assert.Contains("\"line\":\"line2\"", reading);
            Assert.Contains("\"reading\":19", reading);
        }
        finally
        {
            await _station.SendCommandAsync("-removeModel FetchedReading", StationFixture.ReloadSeconds);
            await Command("-removeRoute StationFetchPg");
        }
    }

    [Fact]
    public async Task MariaDbRouteStoresStationPublishesAsRowsAndPublishesQueryResults()
    {
        using var maria = new MariaDbServer();
        maria.Execute("CREATE TABLE readings (id int AUTO_INCREMENT PRIMARY KEY, topic text, value text)");
        await AddRoute($$"""
            DEFINE ROUTE StationMaria WITH TYPE MARIADB
                ADD SQL_CONFIG
                    WITH SERVER "127.0.0.1"
                    WITH PORT {{maria.Port}}
                    WITH DATABASE "plant"
                    WITH USERNAME "calrorel"
                    WITH PASSWORD "x"
                ADD MAPPING StoreReading
                    WITH SOURCE_TOPIC "maria/+/temperature"
                    WITH QUERY "INSERT INTO readings (topic, value) VALUES ('{source_topic}', '{payload}')"
                ADD MAPPING LatestReadings
                    WITH EVERY 1 SECONDS
                    WITH QUERY "SELECT topic, value FROM readings ORDER BY id"
                    WITH DESTINATION_TOPIC "maria/readings/latest"
            """);
        try
        {
            using var client = await _station.ConnectAsync();
            long rows = 0;
            // The route takes events once the connection manager has reached the server.
            for (int i = 0; i < 50 && rows == 0; i++)
            {
                await client.PublishStringAsync("maria/line1/temperature", "21.5");
                await Task.Delay(200);
                rows = Convert.ToInt64(maria.Execute("SELECT count(*) FROM readings WHERE topic = 'maria/line1/temperature' AND value = '21.5'"));
            }
            Assert.True(rows > 0);

            var (_, latest) = await StationFixture.WaitForMessageAsync(client, "maria/readings/latest", (_, p) => p.Contains("maria/line1/temperature"));
            Assert.Contains("21.5", latest);
        }
        finally
        {
            await Command("-removeRoute StationMaria");
        }
    }

    [Fact]
    public async Task CrateDbRouteStoresAModelInTheDocSchema()
    {
        using var pg = new PostgresServer();
        await AddRoute($$"""
            DEFINE ROUTE StationCrate WITH TYPE CRATEDB
                ADD CRATEDB_CONFIG
                    WITH HOST "127.0.0.1"
                    WITH PORT {{pg.Port}}
                    WITH DATABASE "plant"
                    WITH USERNAME "calrorel"
                    WITH PASSWORD "x"
            """);
        var model = await Command("""
            -addModel DEFINE MODEL CrateReadings WITH TOPIC "crate/readings"
                ADD STRING "line" WITH VALUE "line1"
                ADD DOUBLE "value" WITH TOPIC "crate/line1/value" AS TRIGGER
                STORE TO StationCrate TO TABLE "Readings"
            """);
        Assert.True(model.Contains("added successfully"), model);
        try
        {
            using var client = await _station.ConnectAsync();
            object? stored = null;
            for (int i = 0; i < 50 && stored == null; i++)
            {
                await client.PublishStringAsync("crate/line1/value", "21.5");
                await Task.Delay(200);
                try { stored = pg.Execute("SELECT value FROM doc.readings WHERE line = 'line1'"); }
                catch (Npgsql.PostgresException) { }
            }
            Assert.Equal(21.5, Convert.ToDouble(stored));
            Assert.Contains("Connected", await Command("-connectionStatus"));
        }
        finally
        {
            await _station.SendCommandAsync("-removeModel CrateReadings", StationFixture.ReloadSeconds);
            await Command("-removeRoute StationCrate");
        }
    }

    [Fact]
    public async Task OpenSearchRouteIndexesStationPublishesAndPublishesSearchResults()
    {
        int port = MosquittoBroker.FreePort();
        var server = new OpenSearchServer("admin", "pw");
        server.Start(port);
        await AddRoute($$$"""
            DEFINE ROUTE StationSearch WITH TYPE OPENSEARCH
                ADD OPENSEARCH_CONFIG
                    WITH BASE_URL "http://127.0.0.1:{{{port}}}"
                    WITH USERNAME "admin"
                    WITH PASSWORD "pw"
                    WITH USE_SSL "false"
                ADD MAPPING StoreReading
                    WITH SOURCE_TOPIC "search/+/temperature"
                    WITH QUERY "CLEAN:{index: readings, body: {payload}}"
                ADD MAPPING LatestReadings
                    WITH EVERY 1 SECONDS
                    WITH QUERY "CLEAN:{size: 10}"
                    WITH DESTINATION_TOPIC "search/readings/search"
            """);
        try
        {
            using var client = await _station.ConnectAsync();
            for (int i = 0; i < 50 && !server.Indices.ContainsKey("readings"); i++)
            {
                await client.PublishStringAsync("search/line1/temperature", "{\"line\": \"line1\", \"value\": 21.5}");
                await Task.Delay(200);
            }
            Assert.True(server.Indices.ContainsKey("readings"));

            var (_, search) = await StationFixture.WaitForMessageAsync(client, "search/readings/search", (_, p) => p.Contains("line1"));
            Assert.Contains("21.5", search);
            Assert.Contains("StationSearch", await Command("-checkRouteConnection StationSearch"));
        }
        finally
        {
            await Command("-removeRoute StationSearch");
            server.Stop();
        }
    }

    [Fact]
    public async Task MqttBridgeCarriesMessagesBothWaysUntilRemoved()
    {
        using var broker = new MosquittoBroker();
        await AddRoute($"""
            DEFINE ROUTE StationBridge WITH TYPE MQTT_BRIDGE
                ADD SOURCE_CONFIG
                    WITH BROKER "SELF"
                ADD DESTINATION_CONFIG
                    WITH BROKER_ADDRESS "127.0.0.1"
                    WITH BROKER_PORT {broker.Port}
                    WITH CLIENT_ID "station-bridge"
                ADD MAPPING Telemetry
                    WITH SOURCE_TOPIC "plant/+/out"
                    WITH DESTINATION_TOPIC "site1/plant/+/out"
                    WITH DIRECTION "Out"
                ADD MAPPING Commands
                    WITH SOURCE_TOPIC "plant/+/in"
                    WITH DESTINATION_TOPIC "site1/plant/+/in"
                    WITH DIRECTION "In"
            """);
        try
        {
            using var station = await _station.ConnectAsync();
            using var remote = new MqttClientFactory().CreateMqttClient();
            await remote.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", broker.Port).Build());

            var outbound = await StationFixture.WaitForMessageAsync(remote, "site1/plant/+/out",
                afterSubscribe: () => station.PublishStringAsync("plant/line1/out", "21.5"));
            Assert.Equal(("site1/plant/line1/out", "21.5"), outbound);

            var inbound = await StationFixture.WaitForMessageAsync(station, "plant/+/in",
                afterSubscribe: () => remote.PublishStringAsync("site1/plant/line2/in", "start"));
            Assert.Equal(("plant/line2/in", "start"), inbound);

            Assert.Contains("removed successfully", await Command("-removeRoute StationBridge"));
            await Assert.ThrowsAsync<TimeoutException>(() => StationFixture.WaitForMessageAsync(remote, "site1/plant/+/out",
                timeoutSeconds: 3, afterSubscribe: () => station.PublishStringAsync("plant/line1/out", "22.5")));
            await Assert.ThrowsAsync<TimeoutException>(() => StationFixture.WaitForMessageAsync(station, "plant/+/in",
                timeoutSeconds: 3, afterSubscribe: () => remote.PublishStringAsync("site1/plant/line2/in", "stop")));
        }
        finally
        {
            await Command("-removeRoute StationBridge");
        }
    }

    [Fact]
    public async Task RestServerRouteAnswersWithTheReplyADevicePublishes()
    {
        int port = MosquittoBroker.FreePort();
        await AddRoute($$"""
            DEFINE ROUTE StationApi WITH TYPE REST_API
                ADD REST_API_CONFIG
                    WITH ENABLE_SERVER "true"
                    WITH ENABLE_CLIENT "false"
                    WITH SERVER_PORT {{port}}
                    WITH AUTH_MODE "API_KEY"
                    WITH AUTH_SECRET "key-1"
                ADD MAPPING Readings
                    WITH METHOD "GET"
                    WITH ENDPOINT "/reading"
                    WITH DESTINATION_TOPIC "api/requests/{session}"
                    WITH reply_topic "api/replies/{session}"
                    WITH reply_timeout "10"
            """);
        try
        {
            using var device = await _station.ConnectAsync();
            device.ApplicationMessageReceivedAsync += e =>
                device.PublishStringAsync("api/replies/" + e.ApplicationMessage.Topic.Split('/')[^1], "{\"value\": 42}");
            await device.SubscribeAsync("api/requests/+");

            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            http.DefaultRequestHeaders.Add("X-API-Key", "key-1");
            var response = await http.GetAsync("/reading");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("{\"value\": 42}", await response.Content.ReadAsStringAsync());

            http.DefaultRequestHeaders.Remove("X-API-Key");
            http.DefaultRequestHeaders.Add("X-API-Key", "key-2");
            Assert.Equal(HttpStatusCode.Forbidden, (await http.GetAsync("/reading")).StatusCode);
        }
        finally
        {
            await Command("-removeRoute StationApi");
        }
    }

    [Fact]
    public async Task MqttClusterSharesPublishesBetweenTwoStations()
    {
        var other = new StationFixture();
        await other.InitializeAsync();
        try
        {
            string Cluster(string name, int port) => $"""
                -addRoute DEFINE ROUTE {name} WITH TYPE MQTT_CLUSTER
                    ADD CLUSTER_CONFIG
                        WITH BROKER_ADDRESS "127.0.0.1"
                        WITH BROKER_PORT {port}
                        WITH CLIENT_ID "{name}"
                        WITH USERNAME "{StationFixture.RootUser}"
                        WITH PASSWORD "{StationFixture.RootPassword}"
                """;
            Assert.Contains("added successfully", await _station.SendCommandAsync(Cluster("ClusterA", other.MqttPort)));
            Assert.Contains("added successfully", await other.SendCommandAsync(Cluster("ClusterB", _station.MqttPort)));
            // Cluster envelopes are $SYS publishes, which the default rules refuse.
            Assert.Contains("added successfully", await other.SendCommandAsync("""
                -addRule DEFINE RULE AllowClusterEnvelopes WITH PRIORITY 1 FOR PublishSys TO TOPIC "$SYS/Calrorel/Routes/Cluster/#"
                    IF USER IS "root" THEN
                        ALLOW
                    ELSE
                        DENY
                """));

            using var here = await _station.ConnectAsync();
            using var there = await other.ConnectAsync();
            var shared = await StationFixture.WaitForMessageAsync(there, "cluster/+/temperature",
                afterSubscribe: () => here.PublishStringAsync("cluster/line1/temperature", "21.5"));
            Assert.Equal(("cluster/line1/temperature", "21.5"), shared);
        }
        finally
        {
            await Command("-removeRoute ClusterA");
            await other.DisposeAsync();
        }
    }

    [Fact]
    public async Task VideoInputRoutePublishesFramesOfAFile()
    {
        var video = Path.Combine(Directory.CreateTempSubdirectory("calrorel-video-").FullName, "clip.mp4");
        var ffmpeg = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ffmpeg",
            $"-loglevel error -f lavfi -i testsrc=duration=2:size=160x120:rate=5 -pix_fmt yuv420p {video}"))!;
        await ffmpeg.WaitForExitAsync();
        await AddRoute($"""
            DEFINE ROUTE StationCamera WITH TYPE VIDEO_INPUT
                ADD VIDEO_INPUT_CONFIG
                    WITH SOURCE "{video}"
                    WITH DESTINATION_TOPIC "video/frames"
                    WITH FORMAT "JPEG"
                ADD MAPPING Snapshot
                    WITH SOURCE_TOPIC "video/capture"
                    WITH QUERY "CAPTURE 2 FRAMES"
                    WITH DESTINATION_TOPIC "video/frames"
            """);
        try
        {
            using var client = await _station.ConnectAsync();
            var (_, frame) = await StationFixture.WaitForMessageAsync(client, "video/frames",
                afterSubscribe: () => client.PublishStringAsync("video/capture", "go"));
            Assert.StartsWith("data:image/jpeg;base64,", frame);
        }
        finally
        {
            await Command("-removeRoute StationCamera");
        }
    }

    [Fact]
    public async Task BarcodeRouteDecodesAnEan13ImageAndEncodesANumber()
    {
        await AddRoute("""
            DEFINE ROUTE StationBarcode WITH TYPE BARCODE
                ADD BARCODE_CONFIG
                    WITH SUPPORTED_FORMATS "EAN_13"
                ADD MAPPING ReadCode
                    WITH SOURCE_TOPIC "barcode/image"
                    WITH MODE "DECODE"
                    WITH DESTINATION_TOPIC "barcode/code"
                ADD MAPPING MakeCode
                    WITH SOURCE_TOPIC "barcode/number"
                    WITH MODE "ENCODE"
                    WITH DESTINATION_TOPIC "barcode/made"
            """);
        try
        {
            // GDI+ on Linux, as the program's runtimeconfig switches it on.
            AppContext.SetSwitch("System.Drawing.EnableUnixSupport", true);
            using var drawn = new ZXing.BarcodeWriter<System.Drawing.Bitmap>
                { Format = ZXing.BarcodeFormat.EAN_13, Renderer = new ZXing.Windows.Compatibility.BitmapRenderer(),
                  Options = new ZXing.Common.EncodingOptions { Width = 300, Height = 120, Margin = 10 } }.Write("5901234123457");
            using var png = new MemoryStream();
            drawn.Save(png, System.Drawing.Imaging.ImageFormat.Png);

            using var client = await _station.ConnectAsync();
            var (_, made) = await StationFixture.WaitForMessageAsync(client, "barcode/made", afterSubscribe: () =>
                client.PublishStringAsync("barcode/number", "{\"text\": \"4006381333931\", \"format\": \"EAN_13\", \"height\": 120, \"margin\": 10}"));
            var images = new[] { "data:image/png;base64," + Convert.ToBase64String(png.ToArray()), (string)JObject.Parse(made)["content"]! };
            foreach (var (image, number) in images.Zip(new[] { "5901234123457", "4006381333931" }))
            {
                var (_, code) = await StationFixture.WaitForMessageAsync(client, "barcode/code",
                    afterSubscribe: () => client.PublishStringAsync("barcode/image", image));
                Assert.Equal((number, "EAN_13"), ((string)JObject.Parse(code)["text"]!, (string)JObject.Parse(code)["format"]!));
            }
        }
        finally
        {
            await Command("-removeRoute StationBarcode");
        }
    }
}
