using MQTTnet;
using MQTTnet.Server;
using TalroTix.Users;
using TalroTix.Visus;
using Xunit;

namespace Calrorel.Tests.Visus;

[Collection("Visus")]
public class PanelClickTests(VisusStation station)
{
    private const string Pump =
        "DEFINE PANEL \"pump\"\n    WITH STATE PUBLISHED\n    WITH VISIBILITY PUBLIC\n" +
        "    ADD COMPONENT \"start\" WITH TYPE \"button\"\n" +
        "        WITH INTERACT FOR GROUP \"operators\"\n        WITH INTERACT_DENY NOTIFY\n" +
        "        ON CLICK DO PUBLISH VALUE \"plant/pump/cmd\" TO \"{{VALUE}}\"\n" +
        "    ADD COMPONENT \"stop\" WITH TYPE \"button\"\n" +
        "        WITH INTERACT FOR USER \"ops\"\n        WITH INTERACT_DENY NOTIFY\n" +
        "        ON CLICK DO PUBLISH VALUE \"plant/pump/cmd\" TO \"off\"\n";

    /// <summary>Hands a client's publish to the station's publish path, as the broker does.</summary>
    private static bool Publish(string user, string clientId, string topic, string payload)
    {
        var message = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(payload).Build();
        var args = new InterceptingPublishEventArgs(message, clientId, user, new Dictionary<object, object>(), CancellationToken.None);
        return VisuInteractionHandler.TryHandlePublish(args, MQTTUsers.Users.First(u => u.UserName == user));
    }

    private void DeployPump()
    {
        VisusHandler.RemoveAllVisus();
        Assert.True(VisusHandler.AddVisu(Pump).Success);
        station.Published.Clear();
    }

    [Fact]
    public void ClickByAViewerInTheGroupPublishesTheValue()
    {
        DeployPump();
        VisuInteractionHandler.RegisterPanelViewSubscription("ops-browser", "$Visu/Public/pump");

        Assert.True(Publish("ops", "ops-browser", "$Visu/Public/pump/Interact/start", "{\"action\":\"click\",\"value\":\"on\",\"session\":\"s1\"}"));

        Assert.Equal("on", station.Last("plant/pump/cmd", retained: false));
    }

    [Fact]
    public void ClickOutsideTheInteractScopeGetsTheDenyAck()
    {
        DeployPump();
        VisuInteractionHandler.RegisterPanelViewSubscription("guest-browser", "$Visu/Public/pump");
        VisuInteractionHandler.RegisterPanelViewSubscription("root-browser", "$Visu/Public/pump");

        Assert.True(Publish("guest", "guest-browser", "$Visu/Public/pump/Interact/start", "{\"action\":\"click\",\"value\":\"on\",\"session\":\"s2\"}"));
        Assert.True(Publish("root", "root-browser", "$Visu/Public/pump/Interact/stop", "{\"action\":\"click\",\"session\":\"s3\"}"));

        Assert.Contains("no_permission", station.Last("$Visu/Session/s2/Denied", retained: false));
        Assert.Contains("\"componentId\":\"stop\"", station.Last("$Visu/Session/s3/Denied", retained: false));
        Assert.Null(station.Last("plant/pump/cmd", retained: false));
    }

    [Fact]
    public void InteractScopeByUserLetsTheNamedUserClick()
    {
        DeployPump();
        VisuInteractionHandler.RegisterPanelViewSubscription("ops-browser", "$Visu/Public/pump");

        Publish("ops", "ops-browser", "$Visu/Public/pump/Interact/stop", "{\"action\":\"click\",\"session\":\"s4\"}");

        Assert.Equal("off", station.Last("plant/pump/cmd", retained: false));
    }

    [Fact]
    public void ClickFromAClientNotViewingThePanelIsDropped()
    {
        DeployPump();
        VisuInteractionHandler.RegisterPanelViewSubscription("ops-tab", "$Visu/Public/pump");
        VisuInteractionHandler.UnregisterPanelViewSubscription("ops-tab", "$Visu/Public/pump");

        Assert.True(Publish("ops", "ops-tab", "$Visu/Public/pump/Interact/start", "{\"action\":\"click\",\"value\":\"on\"}"));
        Assert.False(Publish("ops", "ops-tab", "plant/pump/cmd", "on"));

        Assert.Null(station.Last("plant/pump/cmd", retained: false));
    }
}
