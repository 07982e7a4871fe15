using MQTTnet;

namespace TalroTix.Routes
{
    /// <summary>
    /// A message waiting in the cluster queue, with the name of the cluster route that sends it.
    /// </summary>
    public record MqttClusterQueueItem(string RouteName, MqttApplicationMessage Message);
}
