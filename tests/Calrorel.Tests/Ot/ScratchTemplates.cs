using Calrorel.Tests.Station;
using MQTTnet;
using Newtonsoft.Json.Linq;
using Xunit;
using Xunit.Abstractions;

namespace Calrorel.Tests.Ot;

[Collection(StationCollection.Name)]
public class ScratchTemplates
{
    private readonly StationFixture _station;
    private readonly ITestOutputHelper _out;
    public ScratchTemplates(StationFixture station, ITestOutputHelper o) { _station = station; _out = o; }

    [Fact]
    public async Task OtTemplatesPublish()
    {
        using var modbus = new ModbusPeer();
        var bits = BitConverter.SingleToUInt32Bits(21.5f);
        modbus.Registers[0] = (ushort)(bits >> 16); modbus.Registers[1] = (ushort)bits;
        using var eip = new EtherNetIpPeer();
        eip.Attributes["4.100.3"] = BitConverter.GetBytes(21.5f);
        eip.Symbols["Temperature"] = (new byte[] { 0xCA, 0 }, BitConverter.GetBytes(21.5f));
        using var fins = new FinsPeer();
        var ports = new Dictionary<string, (string, string)>
        {
            ["MODBUS_TCP"] = ("WITH PORT 502", $"WITH PORT {modbus.Port}"),
            ["ETHERNETIP"] = ("WITH PORT 44818", $"WITH PORT {eip.Port}"),
            ["ALLEN_BRADLEY"] = ("WITH PORT 44818", $"WITH PORT {eip.Port}"),
            ["FINS"] = ("WITH PORT 9600", $"WITH PORT {fins.Port}"),
        };
        using var client = await _station.ConnectAsync();
        foreach (var type in new[] { "MODBUS_TCP", "SIEMENS_S7", "ETHERNETIP", "OPCUA", "ALLEN_BRADLEY", "ADS", "FINS", "BACNET" })
        {
            var template = (string)JObject.Parse(await _station.SendCommandAsync("-routeCode " + type))["template"]!;
            if (ports.TryGetValue(type, out var p)) template = template.Replace(p.Item1, p.Item2);
            var reply = await _station.SendCommandAsync("-addRoute " + template);
            string got;
            try { got = (await StationFixture.WaitForMessageAsync(client, "plant/line1/temperature", timeoutSeconds: 8)).Payload; }
            catch (Exception e) { got = "NOTHING " + e.Message; }
            _out.WriteLine($"{type}: add={reply.Contains("added successfully")} got={got}");
            var name = System.Text.RegularExpressions.Regex.Match(template, @"DEFINE ROUTE (\w+)").Groups[1].Value;
            await _station.SendCommandAsync("-removeRoute " + name);
            await Task.Delay(1500);
        }
    }
}
