using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using MQTTnet;
using Newtonsoft.Json.Linq;
using TalroTix.Actions;
using TalroTix.Routes;
using TalroTix.Routes.Structural;
using TalroTix.Station;
using Xunit;

namespace Calrorel.Tests.Routes;

/// <summary>
/// MQTT_TO_REST against Debian's mosquitto and a loopback HTTP peer, and REST_API as client and
/// as server.
/// </summary>
[Collection("Routes")]
public class MessagingRouteTests : IDisposable
{
    private readonly ConcurrentQueue<(string Topic, string Payload)> _published = new();
    private readonly Action<string, string, string, int, bool> _capture;

    public MessagingRouteTests()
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
    public async Task MqttToRestRouteSendsTheBrokersPublishesToTheEndpoint()
    {
        using var broker = new MosquittoBroker();
        using var peer = new HttpPeer();
        Add($"""
            DEFINE ROUTE BrokerToRest WITH TYPE MQTT_TO_REST
                ADD MQTT_CONFIG
                    WITH BROKER_ADDRESS "127.0.0.1"
                    WITH BROKER_PORT {broker.Port}
                    WITH CLIENT_ID "calrorel-to-rest"
                ADD REST_API_CONFIG
                    WITH BASE_ADDRESS "{peer.BaseAddress}"
                ADD MAPPING Telemetry
                    WITH SOURCE_TOPIC "plant/line1/temperature"
                    WITH DESTINATION_ENDPOINT "/telemetry"
            """);
        try
        {
            using var device = new MqttClientFactory().CreateMqttClient();
            await device.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", broker.Port).Build());
            await device.PublishStringAsync("plant/line1/temperature", "{\"value\": 21.5}");

            var request = peer.Next();
            Assert.Equal(("POST", "/telemetry", "{\"value\": 21.5}"), (request.Method, request.Path, request.Body));
        }
        finally
        {
            RouteHandler.RemoveRoute("BrokerToRest");
        }
    }

    [Fact]
    public async Task RestClientRouteSendsAPublishAndPublishesTheAnswer()
    {
        using var peer = new HttpPeer { Answer = "{\"stored\": 1}" };
        Add($$$"""
            DEFINE ROUTE PlantApi WITH TYPE REST_API
                ADD REST_API_CONFIG
                    WITH BASE_ADDRESS "{{{peer.BaseAddress}}}"
                    WITH ENABLE_SERVER "false"
                    WITH USE_SSL "false"
                ADD MAPPING PostReading
                    WITH SOURCE_TOPIC "plant/+/temperature"
                    WITH METHOD "POST"
                    WITH ENDPOINT "/readings"
                    WITH BODY "{payload}"
                    WITH DESTINATION_TOPIC "plant/+/stored"
            """);
        try
        {
            await EventController.DispatchTopicEvent("plant/line1/temperature",
                new Dictionary<string, string> { ["plant/line1/temperature"] = "{\"value\": 21.5}" });

            var request = peer.Next();
            Assert.Equal(("POST", "/readings"), (request.Method, request.Path));
            Assert.Equal(21.5, (double)JObject.Parse(request.Body)["value"]!);
            var answer = Assert.Single(_published, p => p.Topic == "plant/line1/stored");
            Assert.Contains("stored", answer.Payload);
        }
        finally
        {
            RouteHandler.RemoveRoute("PlantApi");
        }
    }

    [Fact]
    public async Task RestServerRoutePublishesRequestsAndAnswersWithTheReply()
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
                    WITH DESTINATION_TOPIC "plant/api/readings/{session}"
                    WITH reply_topic "plant/api/replies/{session}"
                    WITH reply_timeout "5"
            """);
        // The device side: each published request is answered on the reply topic, which the
        // broker hands to RestApiReplyRouter.
        Action<string, string, string, int, bool> device = (topic, payload, _, _, _) =>
        {
            if (topic.StartsWith("plant/api/readings/"))
                RestApiReplyRouter.TryDeliverReply("plant/api/replies/" + topic.Split('/')[^1], "{\"status_code\": 201, \"body\": {\"saved\": true}}");
        };
        StationRuntime.onUpdateTopicFromScripts += device;
        try
        {
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            var request = new HttpRequestMessage(HttpMethod.Post, "/readings") { Content = new StringContent("{\"value\": 7}") };
            request.Headers.Add("X-API-Key", "key-1");
            var response = await http.SendAsync(request);

            Assert.Equal(HttpStatusCode.Created, response.StatusCode);
            Assert.Equal("{\"saved\":true}", (await response.Content.ReadAsStringAsync()).Replace(" ", "").Replace("\n", "").Replace("\r", ""));
            Assert.Contains(_published, p => p.Topic.StartsWith("plant/api/readings/") && p.Payload == "{\"value\":7}");

            var wrongKey = new HttpRequestMessage(HttpMethod.Post, "/readings") { Content = new StringContent("{}") };
            wrongKey.Headers.Add("X-API-Key", "key-2");
            Assert.Equal(HttpStatusCode.Forbidden, (await http.SendAsync(wrongKey)).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.PostAsync("/readings", new StringContent("{}"))).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync("/nothing")).StatusCode);
        }
        finally
        {
            StationRuntime.onUpdateTopicFromScripts -= device;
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

    [Fact]
    public async Task EmailRouteMailsEachPublishWithTheMappingsSubjectAndRecipient()
    {
        using var smtp = new SmtpServer();
        Add($$"""
            DEFINE ROUTE PlantMail WITH TYPE EMAIL
                ADD SMTP_CONFIG
                    WITH HOST "127.0.0.1"
                    WITH PORT {{smtp.Port}}
                    WITH USERNAME "station@example.com"
                    WITH PASSWORD "unused"
                    WITH USE_TLS "false"
                ADD MAPPING AlarmMail
                    WITH SOURCE_TOPIC "plant/+/alarm"
                    WITH SUBJECT "Alarm: {payload}"
                    WITH RECIPIENT "operator@example.com"
            """);
        try
        {
            await EventController.DispatchTopicEvent("plant/line1/alarm",
                new Dictionary<string, string> { ["plant/line1/alarm"] = "overheat" });

            var mail = smtp.NextMail();
            Assert.Contains("Subject: Alarm: overheat", mail);
            Assert.Contains("To: operator@example.com", mail);
            Assert.Contains("From: station@example.com", mail);
        }
        finally
        {
            RouteHandler.RemoveRoute("PlantMail");
        }
    }
}
