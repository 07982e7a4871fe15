using Calrorel.Tests.Station;
using MQTTnet;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calrorel.Tests.Ot;

/// <summary>
/// OT routes added over the command topic of the running station: Modbus TCP, OMRON FINS,
/// EtherNet/IP and Allen-Bradley against peers on loopback, Siemens S7, TwinCAT ADS, OPC UA and
/// BACnet on their stand-ins. Each checks its connection with -checkRouteConnection.
/// </summary>
[Collection(StationCollection.Name)]
public class OtStationTests : IAsyncLifetime
{
    private readonly StationFixture _station;
    private readonly List<string> _routes = new();

    public OtStationTests(StationFixture station) => _station = station;

    public Task InitializeAsync() => Task.CompletedTask;

    /// <summary>Removes the test's routes, so they stop polling the peers that are gone.</summary>
    public async Task DisposeAsync()
    {
        foreach (var name in _routes)
            await _station.SendCommandAsync("-removeRoute " + name);
    }

    private async Task<IMqttClient> AddRouteAsync(string name, string route)
    {
        _routes.Add(name);
        var reply = await _station.SendCommandAsync("-addRoute " + route);
        Assert.True(reply.Contains("added successfully"), System.Text.RegularExpressions.Regex.Replace(reply, "<[^>]+>", " "));
        var check = JObject.Parse(await _station.SendCommandAsync("-checkRouteConnection " + name));
        Assert.True((bool)check["success"]!, check.ToString());
        return await _station.ConnectAsync();
    }

    private static async Task<string> NextAsync(IMqttClient client, string topic, Func<string, bool>? match = null) =>
        (await StationFixture.WaitForMessageAsync(client, topic, match == null ? null : (_, p) => match(p))).Payload;

    /// <summary>Publishes value on the tag's write topic and returns the result published on its /result topic.</summary>
    private static async Task<JObject> WriteAsync(IMqttClient client, string writeTopic, string value)
    {
        var result = await StationFixture.WaitForMessageAsync(client, writeTopic + "/result",
            afterSubscribe: () => client.PublishStringAsync(writeTopic, value));
        var json = JObject.Parse(result.Payload);
        Assert.True((bool)json["success"]!, result.Payload);
        return json;
    }

    [Fact]
    public async Task ModbusTcpRoutePublishesScaledRegistersAndWritesTheWritableTag()
    {
        using var peer = new ModbusPeer();
        peer.Registers[0] = 215;
        var bits = BitConverter.SingleToUInt32Bits(1234.5f);
        peer.Registers[2] = (ushort)bits;
        peer.Registers[3] = (ushort)(bits >> 16);
        peer.Registers[4] = 0x3412;

        var client = await AddRouteAsync("OtModbus", $"""
            DEFINE ROUTE OtModbus WITH TYPE MODBUS_TCP
                ADD MODBUS_CONFIG
                    WITH CONNECTION_TYPE "TCP"
                    WITH IP "127.0.0.1"
                    WITH PORT {peer.Port}
                    WITH SLAVE_ID 1
                ADD MAPPING Plant
                    WITH EVERY 200 MILLISECONDS
                    ADD TAG Temperature
                        WITH ADDRESS "0"
                        WITH ADDRESS_TYPE "HOLDING_REGISTER"
                        WITH DATA_TYPE "INT16"
                        WITH SCALING 0.1
                        WITH DECIMAL_PLACES 1
                        WITH SOURCE_TOPIC "ot/modbus/temperature"
                    ADD TAG Flow
                        WITH ADDRESS "2"
                        WITH ADDRESS_TYPE "HOLDING_REGISTER"
                        WITH DATA_TYPE "FLOAT"
                        WITH WORD_ORDER "LITTLE_ENDIAN"
                        WITH SOURCE_TOPIC "ot/modbus/flow"
                    ADD TAG Code
                        WITH ADDRESS "4"
                        WITH ADDRESS_TYPE "HOLDING_REGISTER"
                        WITH DATA_TYPE "UINT16"
                        WITH BYTE_ORDER "LITTLE_ENDIAN"
                        WITH SOURCE_TOPIC "ot/modbus/code"
                    ADD TAG Setpoint
                        WITH ADDRESS "10"
                        WITH ADDRESS_TYPE "HOLDING_REGISTER"
                        WITH DATA_TYPE "UINT16"
                        WITH SCALING 0.5
                        WITH WRITABLE "true"
                        WITH SOURCE_TOPIC "ot/modbus/setpoint"
                        WITH DESTINATION_TOPIC "ot/modbus/setpoint/set"
            """);

        Assert.Equal("21.5", await NextAsync(client, "ot/modbus/temperature"));
        Assert.Equal("1234.5", await NextAsync(client, "ot/modbus/flow"));
        Assert.Equal("4660", await NextAsync(client, "ot/modbus/code"));

        await WriteAsync(client, "ot/modbus/setpoint/set", "21");
        Assert.Equal(42, peer.Registers[10]);
        Assert.Equal("21", await NextAsync(client, "ot/modbus/setpoint", p => p == "21"));
    }

    [Fact]
    public async Task FinsRouteReadsWritesAndReportsTheTagItCannotRead()
    {
        using var peer = new FinsPeer();
        peer.Words[(0x82, 100)] = 1234;
        peer.Words[(0xB0, 10)] = 1 << 5;

        var client = await AddRouteAsync("OtFins", $"""
            DEFINE ROUTE OtFins WITH TYPE FINS
                ADD FINS_CONFIG
                    WITH IP "127.0.0.1"
                    WITH PORT {peer.Port}
                    WITH PROTOCOL "TCP"
                ADD MAPPING Plant
                    WITH EVERY 200 MILLISECONDS
                    ADD TAG Level
                        WITH ADDRESS "D100"
                        WITH DATA_TYPE "INT16"
                        WITH SOURCE_TOPIC "ot/fins/level"
                    ADD TAG Running
                        WITH ADDRESS "CIO10.05"
                        WITH DATA_TYPE "BOOL"
                        WITH SOURCE_TOPIC "ot/fins/running"
                    ADD TAG Missing
                        WITH ADDRESS "T5"
                        WITH DATA_TYPE "INT16"
                        WITH PUBLISH_MODE "JSON"
                        WITH SOURCE_TOPIC "ot/fins/missing"
                    ADD TAG Speed
                        WITH ADDRESS "W3"
                        WITH DATA_TYPE "INT16"
                        WITH WRITABLE "true"
                        WITH SOURCE_TOPIC "ot/fins/speed"
                        WITH DESTINATION_TOPIC "ot/fins/speed/set"
            """);

        Assert.Equal("1234", await NextAsync(client, "ot/fins/level"));
        Assert.Equal("true", await NextAsync(client, "ot/fins/running"));
        Assert.Equal("BAD", (string)JObject.Parse(await NextAsync(client, "ot/fins/missing"))["quality"]!);
        peer.Words[(0x82, 100)] = 4321;
        Assert.Equal("4321", await NextAsync(client, "ot/fins/level", p => p == "4321"));
        await WriteAsync(client, "ot/fins/speed/set", "-7");
        Assert.Equal(unchecked((ushort)-7), peer.Words[(0xB1, 3)]);
    }

    [Fact]
    public async Task FinsRouteWritesLowWordFirstFloatTimeInSecondsAndWholeLword()
    {
        using var peer = new FinsPeer();
        var client = await AddRouteAsync("OtFinsWrites", $"""
            DEFINE ROUTE OtFinsWrites WITH TYPE FINS
                ADD FINS_CONFIG
                    WITH IP "127.0.0.1"
                    WITH PORT {peer.Port}
                    WITH PROTOCOL "TCP"
                ADD MAPPING Plant
                    WITH EVERY 200 MILLISECONDS
                    ADD TAG Flow
                        WITH ADDRESS "D200"
                        WITH DATA_TYPE "FLOAT"
                        WITH WORD_ORDER "LITTLE_ENDIAN"
                        WITH WRITABLE "true"
                        WITH DESTINATION_TOPIC "ot/finswrites/flow/set"
                    ADD TAG Delay
                        WITH ADDRESS "D210"
                        WITH DATA_TYPE "TIME"
                        WITH WRITABLE "true"
                        WITH DESTINATION_TOPIC "ot/finswrites/delay/set"
                    ADD TAG Mask
                        WITH ADDRESS "D220"
                        WITH DATA_TYPE "LWORD"
                        WITH WRITABLE "true"
                        WITH DESTINATION_TOPIC "ot/finswrites/mask/set"
            """);

        await WriteAsync(client, "ot/finswrites/flow/set", "1234.5");
        Assert.Equal((0x5000, 0x449A), (peer.Words[(0x82, 200)], peer.Words[(0x82, 201)]));
        await WriteAsync(client, "ot/finswrites/delay/set", "T#5s");
        Assert.Equal(5000, peer.Words[(0x82, 210)] << 16 | peer.Words[(0x82, 211)]);
        await WriteAsync(client, "ot/finswrites/mask/set", "16#FFFF_FFFF_FFFF_FFFE");
        Assert.Equal(0xFFFE, peer.Words[(0x82, 223)]);
    }

    [Fact]
    public async Task FinsRouteOverUdpReadsAndWrites()
    {
        using var peer = new FinsPeer();
        var udpPort = peer.StartUdp();
        peer.Words[(0xB2, 20)] = 99;

        var client = await AddRouteAsync("OtFinsUdp", $"""
            DEFINE ROUTE OtFinsUdp WITH TYPE OMRON
                ADD FINS_CONFIG
                    WITH IP "127.0.0.1"
                    WITH PORT {udpPort}
                    WITH PROTOCOL "UDP"
                    WITH LOCAL_NODE 2
                    WITH REMOTE_NODE 1
                ADD MAPPING Plant
                    WITH EVERY 200 MILLISECONDS
                    ADD TAG Recipe
                        WITH ADDRESS "H20"
                        WITH DATA_TYPE "UINT16"
                        WITH WRITABLE "true"
                        WITH SOURCE_TOPIC "ot/finsudp/recipe"
                        WITH DESTINATION_TOPIC "ot/finsudp/recipe/set"
            """);

        Assert.Equal("99", await NextAsync(client, "ot/finsudp/recipe"));
        await WriteAsync(client, "ot/finsudp/recipe/set", "7");
        Assert.Equal(7, peer.Words[(0xB2, 20)]);
    }

    [Fact]
    public async Task EtherNetIpRouteReadsAndWritesAttributes()
    {
        using var peer = new EtherNetIpPeer();
        peer.Attributes["4.100.3"] = BitConverter.GetBytes(5000);

        var client = await AddRouteAsync("OtEip", $"""
            DEFINE ROUTE OtEip WITH TYPE ETHERNETIP
                ADD ETHERNETIP_CONFIG
                    WITH IP "127.0.0.1"
                    WITH PORT {peer.Port}
                ADD MAPPING Plant
                    WITH EVERY 200 MILLISECONDS
                    ADD TAG Counter
                        WITH ADDRESS "4.100.3.0"
                        WITH DATA_TYPE "DINT"
                        WITH SOURCE_TOPIC "ot/eip/counter"
                    ADD TAG Output
                        WITH ADDRESS "4.150.3.0"
                        WITH DATA_TYPE "UINT16"
                        WITH WRITABLE "true"
                        WITH DESTINATION_TOPIC "ot/eip/output/set"
            """);

        Assert.Equal("5000", await NextAsync(client, "ot/eip/counter"));
        await WriteAsync(client, "ot/eip/output/set", "513");
        Assert.Equal(new byte[] { 0x01, 0x02 }, peer.Attributes["4.150.3"]);

        peer.RefuseWrites = true;
        var refused = await StationFixture.WaitForMessageAsync(client, "ot/eip/output/set/result",
            afterSubscribe: () => client.PublishStringAsync("ot/eip/output/set", "7"));
        Assert.False((bool)JObject.Parse(refused.Payload)["success"]!, refused.Payload);
    }

    [Fact]
    public async Task EtherNetIpRouteReadsAgainAfterAReplyThatNeverCame()
    {
        using var peer = new EtherNetIpPeer();
        peer.Attributes["4.100.3"] = BitConverter.GetBytes(5000);

        var client = await AddRouteAsync("OtEipSilent", $"""
            DEFINE ROUTE OtEipSilent WITH TYPE ETHERNETIP
                ADD ETHERNETIP_CONFIG
                    WITH IP "127.0.0.1"
                    WITH PORT {peer.Port}
                    WITH READ_WRITE_TIMEOUT "500"
                ADD MAPPING Plant
                    WITH EVERY 200 MILLISECONDS
                    ADD TAG Counter
                        WITH ADDRESS "4.100.3.0"
                        WITH DATA_TYPE "DINT"
                        WITH SOURCE_TOPIC "ot/eipsilent/counter"
            """);

        Assert.Equal("5000", await NextAsync(client, "ot/eipsilent/counter"));
        peer.Silent = true;
        await Task.Delay(1000);
        peer.Attributes["4.100.3"] = BitConverter.GetBytes(6000);
        peer.Silent = false;
        Assert.Equal("6000", await NextAsync(client, "ot/eipsilent/counter", p => p == "6000"));
    }

    [Fact]
    public async Task AllenBradleyRouteReadsAndWritesSymbols()
    {
        using var peer = new EtherNetIpPeer();
        peer.Symbols["Program:Main.Count"] = (new byte[] { 0xC4, 0 }, BitConverter.GetBytes(77));
        var text = new byte[88];
        BitConverter.GetBytes(5).CopyTo(text, 0);
        "HELLO"u8.CopyTo(text.AsSpan(4));
        peer.Symbols["Batch.Name"] = (new byte[] { 0xA0, 0x02, 0xCE, 0x0F }, text);

        var client = await AddRouteAsync("OtAb", $"""
            DEFINE ROUTE OtAb WITH TYPE ALLEN_BRADLEY
                ADD ALLEN_BRADLEY_CONFIG
                    WITH IP "127.0.0.1"
                    WITH PORT {peer.Port}
                    WITH DEVICE_FAMILY 0
                    WITH PATH "1,0"
                ADD MAPPING Plant
                    WITH EVERY 200 MILLISECONDS
                    ADD TAG Count
                        WITH ADDRESS "Program:Main.Count"
                        WITH DATA_TYPE "DINT"
                        WITH SOURCE_TOPIC "ot/ab/count"
                    ADD TAG BatchName
                        WITH ADDRESS "Batch.Name"
                        WITH DATA_TYPE "STRING"
                        WITH SOURCE_TOPIC "ot/ab/name"
                    ADD TAG Speed
                        WITH ADDRESS "Speeds[3]"
                        WITH DATA_TYPE "REAL"
                        WITH WRITABLE "true"
                        WITH SOURCE_TOPIC "ot/ab/speed"
                        WITH DESTINATION_TOPIC "ot/ab/speed/set"
            """);

        Assert.Equal("77", await NextAsync(client, "ot/ab/count"));
        Assert.Equal("HELLO", await NextAsync(client, "ot/ab/name"));
        Assert.True(peer.UnconnectedSends > 0);
        await WriteAsync(client, "ot/ab/speed/set", "2.5");
        Assert.Equal(BitConverter.GetBytes(2.5f), peer.Symbols["Speeds[3]"].Data);
        Assert.Equal("2.5", await NextAsync(client, "ot/ab/speed", p => p == "2.5"));

        // The connection test asks the PLC: with the peer gone there is no session.
        peer.Stop();
        var check = JObject.Parse(await _station.SendCommandAsync("-checkRouteConnection OtAb"));
        Assert.False((bool)check["success"]!, check.ToString());
    }

    [Fact]
    public async Task SiemensS7RouteWritesAndReadsBack()
    {
        var client = await AddRouteAsync("OtS7", """
            DEFINE ROUTE OtS7 WITH TYPE SIEMENS_S7
                ADD S7_CONFIG
                    WITH IP "s7.ot-station-test"
                    WITH CPU_TYPE "S7-1500"
                    WITH RACK 0
                    WITH SLOT 1
                ADD MAPPING Plant
                    WITH EVERY 200 MILLISECONDS
                    ADD TAG Speed
                        WITH ADDRESS "DB1.DBD4"
                        WITH DATA_TYPE "REAL"
                        WITH WRITABLE "true"
                        WITH SOURCE_TOPIC "ot/s7/speed"
                        WITH DESTINATION_TOPIC "ot/s7/speed/set"
                    ADD TAG Valve
                        WITH ADDRESS "DB1.DBX0.3"
                        WITH DATA_TYPE "BOOL"
                        WITH WRITABLE "true"
                        WITH SOURCE_TOPIC "ot/s7/valve"
                        WITH DESTINATION_TOPIC "ot/s7/valve/set"
                    ADD TAG Pump
                        WITH ADDRESS "DB1.DBX0.1"
                        WITH DATA_TYPE "BOOL"
                        WITH WRITABLE "true"
                        WITH SOURCE_TOPIC "ot/s7/pump"
                        WITH DESTINATION_TOPIC "ot/s7/pump/set"
            """);

        Assert.Equal("0", await NextAsync(client, "ot/s7/speed"));
        await WriteAsync(client, "ot/s7/speed/set", "12.25");
        await WriteAsync(client, "ot/s7/valve/set", "true");
        await WriteAsync(client, "ot/s7/pump/set", "true");
        Assert.Equal("12.25", await NextAsync(client, "ot/s7/speed", p => p == "12.25"));
        Assert.Equal("true", await NextAsync(client, "ot/s7/pump", p => p == "true"));
        Assert.Equal("true", await NextAsync(client, "ot/s7/valve"));
    }

    [Fact]
    public async Task TwinCatAdsRouteWritesAndReadsBack()
    {
        var client = await AddRouteAsync("OtAds", """
            DEFINE ROUTE OtAds WITH TYPE ADS
                ADD ADS_CONFIG
                    WITH TARGET_IP "127.0.0.1"
                    WITH TARGET_NET_ID "10.0.0.1.1.1"
                    WITH TARGET_PORT 851
                    WITH LOCAL_NET_ID "10.0.0.2.1.1"
                ADD MAPPING Plant
                    WITH EVERY 200 MILLISECONDS
                    ADD TAG Speed
                        WITH ADDRESS "MAIN.Speed"
                        WITH ADDRESS_TYPE "SYMBOL"
                        WITH DATA_TYPE "DINT"
                        WITH WRITABLE "true"
                        WITH SOURCE_TOPIC "ot/ads/speed"
                        WITH DESTINATION_TOPIC "ot/ads/speed/set"
                    ADD TAG Temperature
                        WITH ADDRESS "MAIN.Temperature"
                        WITH ADDRESS_TYPE "SYMBOL"
                        WITH DATA_TYPE "REAL"
                        WITH WRITABLE "true"
                        WITH DESTINATION_TOPIC "ot/ads/temperature/set"
            """);

        await WriteAsync(client, "ot/ads/speed/set", "1500");
        await WriteAsync(client, "ot/ads/temperature/set", "21.5");
        Assert.Equal("1500", await NextAsync(client, "ot/ads/speed", p => p == "1500"));

        // A second route on the same target finds MAIN.Speed in the symbol table and polls it.
        await AddRouteAsync("OtAdsDiscovery", """
            DEFINE ROUTE OtAdsDiscovery WITH TYPE TWINCAT
                ADD ADS_CONFIG
                    WITH TARGET_IP "127.0.0.1"
                    WITH TARGET_NET_ID "10.0.0.1.1.1"
                    WITH TARGET_PORT 851
                    WITH AUTO_DISCOVERY "true"
                    WITH DISCOVERY_BASE_TOPIC "ot/ads/discovered"
                    WITH DISCOVERY_FILTER_INCLUDES "MAIN.*"
                    WITH DISCOVERY_DEFAULT_CYCLE 200
            """);
        Assert.Equal("1500", await NextAsync(client, "ot/ads/discovered/MAIN/Speed"));
        Assert.Equal("21.5", await NextAsync(client, "ot/ads/discovered/MAIN/Temperature"));
    }

    [Fact]
    public async Task RouteReloadedByRemoveAllModelsPollsOnceAndStopsWhenRemoved()
    {
        var client = await AddRouteAsync("OtReload", """
            DEFINE ROUTE OtReload WITH TYPE SIEMENS_S7
                ADD S7_CONFIG
                    WITH IP "reload.ot-station-test"
                    WITH CPU_TYPE "S7-1500"
                ADD MAPPING Plant
                    WITH EVERY 500 MILLISECONDS
                    ADD TAG Speed
                        WITH ADDRESS "DB1.DBD0"
                        WITH DATA_TYPE "REAL"
                        WITH SOURCE_TOPIC "ot/reload/speed"
            """);
        await _station.SendCommandAsync("-removeAllModels", StationFixture.ReloadSeconds);
        int polls = 0;
        client.ApplicationMessageReceivedAsync += e => { Interlocked.Increment(ref polls); return Task.CompletedTask; };
        await client.SubscribeAsync("ot/reload/speed");
        await Task.Delay(4000);
        Assert.InRange(polls, 5, 11);

        await _station.SendCommandAsync("-removeRoute OtReload");
        await Task.Delay(1000);
        var afterRemoval = polls;
        await Task.Delay(2000);
        Assert.Equal(afterRemoval, polls);
    }

    [Fact]
    public async Task OpcUaRouteWritesAndReadsBack()
    {
        var client = await AddRouteAsync("OtOpcUa", """
            DEFINE ROUTE OtOpcUa WITH TYPE OPCUA
                ADD OPCUA_CONFIG
                    WITH ENDPOINT_URL "opc.tcp://opcua.ot-station-test:4840"
                    WITH AUTH_MODE 0
                    WITH USE_SECURITY "false"
                ADD MAPPING Plant
                    WITH EVERY 200 MILLISECONDS
                    ADD TAG Level
                        WITH ADDRESS "ns=2;s=Tank.Level"
                        WITH DATA_TYPE "DOUBLE"
                        WITH WRITABLE "true"
                        WITH SOURCE_TOPIC "ot/opcua/level"
                        WITH DESTINATION_TOPIC "ot/opcua/level/set"
            """);

        await WriteAsync(client, "ot/opcua/level/set", "3.75");
        Assert.Equal("3.75", await NextAsync(client, "ot/opcua/level", p => p == "3.75"));
    }

    [Fact]
    public async Task BacnetRoutePublishesCovAndAnAlarmItAcknowledges()
    {
        var client = await AddRouteAsync("OtBacnet", """
            DEFINE ROUTE OtBacnet WITH TYPE BACNET
                ADD BACNET_CONFIG
                    WITH TRANSPORT "IP"
                    WITH IP "127.0.0.1"
                    WITH PORT 47999
                    WITH DEVICE_ID 2001
                    WITH ALARMS "true"
                    WITH ALARM_TOPIC "ot/bacnet/alarms"
                ADD MAPPING Plant
                    WITH EVERY 200 MILLISECONDS
                    ADD TAG Temperature
                        WITH ADDRESS "analog-value:1"
                        WITH DATA_TYPE "REAL"
                        WITH COV "true"
                        WITH WRITABLE "true"
                        WITH SOURCE_TOPIC "ot/bacnet/temperature"
                        WITH DESTINATION_TOPIC "ot/bacnet/temperature/set"
                    ADD TAG HighLimit
                        WITH ADDRESS "AV:1"
                        WITH ADDRESS_TYPE "HIGH_LIMIT"
                        WITH DATA_TYPE "REAL"
                        WITH WRITABLE "true"
                        WITH SOURCE_TOPIC "ot/bacnet/highlimit"
                        WITH DESTINATION_TOPIC "ot/bacnet/highlimit/set"
                ADD MAPPING Commands
                    WITH QUERY "{payload}"
                    WITH SOURCE_TOPIC "ot/bacnet/command"
                    WITH DESTINATION_TOPIC "ot/bacnet/command/result"
            """);

        Assert.Equal("0", await NextAsync(client, "ot/bacnet/temperature"));
        await WriteAsync(client, "ot/bacnet/highlimit/set", "30");
        var alarm = await StationFixture.WaitForMessageAsync(client, "ot/bacnet/alarms", (_, p) => p.Contains("NOTIFY_ALARM"),
            afterSubscribe: () => client.PublishStringAsync("ot/bacnet/temperature/set", "31.5"));
        Assert.Equal("EVENT_STATE_HIGH_LIMIT", (string)JObject.Parse(alarm.Payload)["toState"]!);
        Assert.Equal("31.5", await NextAsync(client, "ot/bacnet/temperature", p => p == "31.5"));

        var refused = await StationFixture.WaitForMessageAsync(client, "ot/bacnet/command/result",
            afterSubscribe: () => client.PublishStringAsync("ot/bacnet/command", "ACK:ANALOG_VALUE:1:LOW_LIMIT:wrong state"));
        Assert.False((bool)JObject.Parse(refused.Payload)["success"]!, refused.Payload);
        var ack = await StationFixture.WaitForMessageAsync(client, "ot/bacnet/alarms", (_, p) => p.Contains("NOTIFY_ACK_NOTIFICATION"),
            afterSubscribe: () => client.PublishStringAsync("ot/bacnet/command", "ACK:ANALOG_VALUE:1:HIGH_LIMIT:seen"));
        Assert.Equal("EVENT_STATE_HIGH_LIMIT", (string)JObject.Parse(ack.Payload)["toState"]!);
    }
}
