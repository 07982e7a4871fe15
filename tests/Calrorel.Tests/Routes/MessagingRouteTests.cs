using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using Calrorel.Tests.Station;
using MQTTnet;
using Newtonsoft.Json.Linq;
using TalroTix.Routes;
using TalroTix.Station;
using Xunit;

namespace Calrorel.Tests.Routes;

/// <summary>
/// MQTT_TO_REST against Debian's mosquitto and a loopback HTTP peer, REST_API as client, EMAIL
/// through python3-aiosmtpd and VIDEO_OUTPUT, each added over the command topic of the started
/// station and used over MQTT.
/// </summary>
[Collection(StationCollection.Name)]
public class MessagingRouteTests
{
    private readonly StationFixture _station;

    public MessagingRouteTests(StationFixture station) => _station = station;

    private async Task<string> Command(string command) =>
        Regex.Replace(WebUtility.HtmlDecode(await _station.SendCommandAsync(command)), "<[^>]+>", " ");

    private async Task AddRoute(string route)
    {
        var reply = await Command("-addRoute " + route);
        Assert.True(reply.Contains("added successfully"), reply);
    }

    [Fact]
    public async Task MqttToRestRouteSendsTheBrokersPublishesToTheEndpoint()
    {
        using var broker = new MosquittoBroker();
        using var peer = new HttpPeer();
        await AddRoute($"""
            DEFINE ROUTE BrokerToRest WITH TYPE MQTT_TO_REST
                ADD MQTT_CONFIG
                    WITH BROKER_ADDRESS "127.0.0.1"
                    WITH BROKER_PORT {broker.Port}
                    WITH CLIENT_ID "calrorel-to-rest"
                ADD REST_API_CONFIG
                    WITH BASE_ADDRESS "{peer.BaseAddress}"
                ADD MAPPING Telemetry
                    WITH SOURCE_TOPIC "plant/+/temperature"
                    WITH DESTINATION_ENDPOINT "/telemetry"
            """);
        try
        {
            using var device = new MqttClientFactory().CreateMqttClient();
            await device.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", broker.Port).Build());
            await device.PublishStringAsync("plant/line1/temperature", "{\"value\": 21.5}");

            var request = peer.Next();
            Assert.Equal(("POST", "/telemetry", "{\"value\": 21.5}"), (request.Method, request.Path, request.Body));

            // Removing the route closes its connection to the endpoint (01: still established).
            await Command("-removeRoute BrokerToRest");
            await Task.Delay(500);
            Assert.DoesNotMatch($"0100007F:{peer.Port:X4} 0100007F:\\w+ 01 ", File.ReadAllText("/proc/net/tcp"));
        }
        finally
        {
            await Command("-removeRoute BrokerToRest");
        }
    }

    [Fact]
    public async Task MqttToRestRouteWithItsPeerDownCountsTheFailureAndTheStationGoesOn()
    {
        using var broker = new MosquittoBroker();
        await AddRoute($"""
            DEFINE ROUTE DownRest WITH TYPE MQTT_TO_REST
                ADD MQTT_CONFIG
                    WITH BROKER_ADDRESS "127.0.0.1"
                    WITH BROKER_PORT {broker.Port}
                    WITH CLIENT_ID "calrorel-to-down-rest"
                ADD REST_API_CONFIG
                    WITH BASE_ADDRESS "http://127.0.0.1:{MosquittoBroker.FreePort()}"
                ADD MAPPING Telemetry
                    WITH SOURCE_TOPIC "plant/line1/temperature"
                    WITH DESTINATION_ENDPOINT "/telemetry"
            """);
        try
        {
            using var device = new MqttClientFactory().CreateMqttClient();
            await device.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", broker.Port).Build());
            await device.PublishStringAsync("plant/line1/temperature", "{\"value\": 21.5}");

            var status = "";
            for (int i = 0; i < 50 && !Regex.IsMatch(status, "\"route\":\"DownRest\"[^}]*\"errorCount\":1"); i++)
            {
                await Task.Delay(200);
                status = await Command("-connectionStatus");
            }
            Assert.Matches("\"route\":\"DownRest\"[^}]*\"errorCount\":1", status);
        }
        finally
        {
            await Command("-removeRoute DownRest");
        }
    }

    [Fact]
    public async Task RestClientRouteSendsAPublishAndPublishesTheAnswer()
    {
        using var peer = new HttpPeer { Answer = "{\"stored\": 1}" };
        await AddRoute($$$"""
            DEFINE ROUTE PlantApi WITH TYPE REST_API
                ADD REST_API_CONFIG
                    WITH BASE_ADDRESS "{{{peer.BaseAddress}}}"
                    WITH ENABLE_SERVER "false"
                    WITH USE_SSL "false"
                ADD MAPPING PostReading
                    WITH SOURCE_TOPIC "restclient/+/temperature"
                    WITH METHOD "POST"
                    WITH ENDPOINT "/readings"
                    WITH BODY "{payload}"
                    WITH DESTINATION_TOPIC "restclient/+/stored"
            """);
        try
        {
            using var client = await _station.ConnectAsync();
            var (_, answer) = await StationFixture.WaitForMessageAsync(client, "restclient/line1/stored",
                afterSubscribe: () => client.PublishStringAsync("restclient/line1/temperature", "{\"value\": 21.5}"));
            Assert.Contains("stored", answer);

            var request = peer.Next();
            Assert.Equal(("POST", "/readings"), (request.Method, request.Path));
            Assert.Equal(21.5, (double)JObject.Parse(request.Body)["value"]!);
        }
        finally
        {
            await Command("-removeRoute PlantApi");
        }
    }

    [Fact]
    public async Task EmailRouteMailsEachPublishWithTheMappingsSubjectRecipientAndTemplate()
    {
        using var smtp = new SmtpServer();
        var template = Path.Combine(Directory.CreateTempSubdirectory("calrorel-mail-").FullName, "alarm.html");
        File.WriteAllText(template, "<p>Alarm level {payload}</p>");
        await AddRoute($$"""
            DEFINE ROUTE PlantMail WITH TYPE EMAIL
                ADD SMTP_CONFIG
                    WITH HOST "127.0.0.1"
                    WITH PORT {{smtp.Port}}
                    WITH USERNAME "station@example.com"
                    WITH PASSWORD "unused"
                    WITH USE_TLS "false"
                ADD MAPPING AlarmMail
                    WITH SOURCE_TOPIC "mail/+/alarm"
                    WITH SUBJECT "Alarm: {payload}"
                    WITH RECIPIENT "operator@example.com"
                    WITH TEMPLATE_PATH "{{template}}"
            """);
        try
        {
            using var client = await _station.ConnectAsync();
            await client.PublishStringAsync("mail/line1/alarm", "99");

            var mail = smtp.NextMail(20);
            Assert.Contains("Subject: Alarm: 99", mail);
            Assert.Equal("<p>Alarm level 99</p>", Encoding.UTF8.GetString(Convert.FromBase64String(mail[(mail.IndexOf("\n\n") + 2)..])));
            Assert.Contains("To: operator@example.com", mail);
            Assert.Contains("From: station@example.com", mail);
        }
        finally
        {
            await Command("-removeRoute PlantMail");
        }
    }

    [Fact]
    public async Task EmailTemplateFillsAFieldNestedTwoLevelsDeep()
    {
        using var smtp = new SmtpServer();
        var template = Path.Combine(Directory.CreateTempSubdirectory("calrorel-mail-").FullName, "valve.html");
        File.WriteAllText(template, "<p>Valve {value.json.valve.state}</p>");
        await AddRoute($$"""
            DEFINE ROUTE ValveMail WITH TYPE EMAIL
                ADD SMTP_CONFIG
                    WITH HOST "127.0.0.1"
                    WITH PORT {{smtp.Port}}
                    WITH USERNAME "station@example.com"
                    WITH PASSWORD "unused"
                    WITH USE_TLS "false"
                ADD MAPPING ValveMail
                    WITH SOURCE_TOPIC "mail/+/valve"
                    WITH SUBJECT "Valve"
                    WITH RECIPIENT "operator@example.com"
                    WITH TEMPLATE_PATH "{{template}}"
            """);
        try
        {
            using var client = await _station.ConnectAsync();
            await client.PublishStringAsync("mail/line1/valve", "{\"valve\": {\"state\": \"open\"}}");

            var mail = smtp.NextMail(20);
            Assert.Equal("<p>Valve open</p>", Encoding.UTF8.GetString(Convert.FromBase64String(mail[(mail.IndexOf("\n\n") + 2)..])));
        }
        finally
        {
            await Command("-removeRoute ValveMail");
        }
    }

    [Fact]
    public async Task VideoOutputRouteServesEachPublishedFrameToAnOpenViewer()
    {
        var dir = Directory.CreateTempSubdirectory("calrorel-video-").FullName;
        var ffmpeg = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ffmpeg",
            $"-loglevel error -f lavfi -i testsrc=size=160x120 -frames:v 2 {dir}/frame%d.jpg"))!;
        await ffmpeg.WaitForExitAsync();
        var frames = new[] { File.ReadAllBytes($"{dir}/frame1.jpg"), File.ReadAllBytes($"{dir}/frame2.jpg") };
        int port = MosquittoBroker.FreePort();
        await AddRoute($"""
            DEFINE ROUTE StationScreen WITH TYPE VIDEO_OUTPUT
                ADD VIDEO_OUTPUT_CONFIG
                    WITH SOURCE_TOPIC "screen/frames"
                    WITH OUTPUT_PROTOCOL "http"
                    WITH OUTPUT_PATH "{port}"
                ADD MAPPING Start
                    WITH SOURCE_TOPIC "screen/control"
                    WITH QUERY "START"
                ADD MAPPING Show
                    WITH SOURCE_TOPIC "screen/frames"
                    WITH QUERY "START"
            """);
        try
        {
            // START on the control topic opens the stream on OUTPUT_PATH for the frames topic;
            // frames also trigger START through the mapping on their topic.
            using var client = await _station.ConnectAsync();
            await client.PublishStringAsync("screen/control", "START");
            for (int i = 0; ; i++)
            {
                try { using var probe = new System.Net.Sockets.TcpClient("127.0.0.1", port); break; }
                catch (System.Net.Sockets.SocketException) when (i < 49) { await Task.Delay(200); }
            }
            await client.PublishBinaryAsync("screen/frames", frames[0]);

            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            using var response = await http.GetAsync($"http://127.0.0.1:{port}/", HttpCompletionOption.ResponseHeadersRead);
            Assert.Equal("multipart/x-mixed-replace", response.Content.Headers.ContentType!.MediaType);
            await using var stream = await response.Content.ReadAsStreamAsync();
            var head = Encoding.ASCII.GetBytes("--frame\r\nContent-Type: image/jpeg\r\n\r\n");
            for (int f = 0; f < frames.Length; f++)
            {
                if (f > 0)
                    await client.PublishBinaryAsync("screen/frames", frames[f]);
                var part = new byte[head.Length + frames[f].Length + 2];
                await stream.ReadExactlyAsync(part, new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
                Assert.Equal(head.Concat(frames[f]).Concat("\r\n"u8.ToArray()), part);
            }
        }
        finally
        {
            await Command("-removeRoute StationScreen");
        }
    }
}

/// <summary>
/// The rules the messaging jobs rest on: the bridge's topic remapping and the REST server's
/// API_KEY and JWT modes.
/// </summary>
[Collection("Routes")]
public class MessagingRuleTests : IDisposable
{
    private readonly ConcurrentQueue<(string Topic, string Payload)> _published = new();
    private readonly Action<string, string, string, int, bool> _capture;

    public MessagingRuleTests()
    {
        StationRuntime.CFBasePath ??= Directory.CreateTempSubdirectory("calrorel-routes-").FullName;
        _capture = (topic, payload, _, _, _) => _published.Enqueue((topic, payload));
        StationRuntime.onUpdateTopicFromScripts += _capture;
    }

    public void Dispose() => StationRuntime.onUpdateTopicFromScripts -= _capture;

    private static void Add(string code)
    {
        var added = RouteHandler.AddRoute(code);
        Assert.True(added.Success, added.Message + string.Join("; ", added.Errors));
    }

    [Fact]
    public void BridgeRemapsWildcardLevelsIntoTheOtherSidesPattern()
    {
        Assert.Equal("site1/plant/line1/out", RouteHandler.ApplyTopicMapping("plant/+/out", "site1/plant/+/out", "plant/line1/out"));
        Assert.Equal("plant/line2/in", RouteHandler.ApplyTopicMapping("site1/plant/+/in", "plant/+/in", "site1/plant/line2/in"));
        Assert.Equal("site1/plant/a/b/c", RouteHandler.ApplyTopicMapping("plant/#", "site1/plant/#", "plant/a/b/c"));
        Assert.Equal("site1/all", RouteHandler.ApplyTopicMapping("plant/+/out", "site1/all", "plant/line1/out"));
    }

    [Fact]
    public async Task RestServerApiKeyModeRefusesAMissingOrWrongKey()
    {
        int port = MosquittoBroker.FreePort();
        Add($$"""
            DEFINE ROUTE PlantServer WITH TYPE REST_API
                ADD REST_API_CONFIG
                    WITH ENABLE_SERVER "true"
                    WITH ENABLE_CLIENT "false"
                    WITH SERVER_PORT {{port}}
                    WITH AUTH_MODE "API_KEY"
                    WITH AUTH_SECRET "key-1"
                ADD MAPPING Readings
                    WITH METHOD "POST"
                    WITH ENDPOINT "/readings"
                    WITH DESTINATION_TOPIC "plant/api/readings"
            """);
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            HttpRequestMessage Post(string? key)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "/readings") { Content = new StringContent("{\"value\": 7}") };
                if (key != null) request.Headers.Add("X-API-Key", key);
                return request;
            }
            Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(Post("key-1"))).StatusCode);
            Assert.Contains(_published, p => p.Topic == "plant/api/readings");
            Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(Post("key-2"))).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(Post(null))).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/nothing")).StatusCode);
        }
        finally
        {
            RouteHandler.RemoveRoute("PlantServer");
        }
    }

    [Fact]
    public async Task RestServerJwtModeTakesTokensItsOAuthEndpointIssues()
    {
        int port = MosquittoBroker.FreePort();
        Add($$"""
            DEFINE ROUTE PlantJwt WITH TYPE REST_API
                ADD REST_API_CONFIG
                    WITH ENABLE_SERVER "true"
                    WITH ENABLE_CLIENT "false"
                    WITH SERVER_PORT {{port}}
                    WITH AUTH_MODE "JWT"
                    WITH ENABLE_OAUTH "true"
                    WITH JWT_SECRET "a-test-secret-of-at-least-32-bytes!!"
                    WITH OAUTH_CLIENTS "[{'client_id': 'line1', 'client_secret': 's3cret'}]"
                ADD MAPPING Readings
                    WITH METHOD "POST"
                    WITH ENDPOINT "/readings"
                    WITH DESTINATION_TOPIC "plant/jwt/readings"
            """);
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            var tokenResponse = await http.PostAsync("/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials", ["client_id"] = "line1", ["client_secret"] = "s3cret"
            }));
            Assert.Equal(HttpStatusCode.OK, tokenResponse.StatusCode);
            var token = (string)JObject.Parse(await tokenResponse.Content.ReadAsStringAsync())["access_token"]!;

            var request = new HttpRequestMessage(HttpMethod.Post, "/readings") { Content = new StringContent("{\"value\": 3}") };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            Assert.Equal(HttpStatusCode.OK, (await http.SendAsync(request)).StatusCode);
            Assert.Contains(_published, p => p.Topic == "plant/jwt/readings");

            var forged = new HttpRequestMessage(HttpMethod.Post, "/readings") { Content = new StringContent("{}") };
            forged.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token[..^4] + "AAAA");
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.SendAsync(forged)).StatusCode);
        }
        finally
        {
            RouteHandler.RemoveRoute("PlantJwt");
        }
    }
}
