using Microsoft.Extensions.Hosting;
using MQTTnet.Server;

namespace TalroTix.MQTT
{
    /// <summary>
    /// The broker's own service: connection checks, subscription and publish interception, and the
    /// station's publishes. Not finished yet (the start issue): the members are declared and throw
    /// NotImplementedException.
    /// </summary>
    public class MqttService : IHostedService
    {
        public MqttServer mqttServer { get; set; }

        public Task StartAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
        public Task StopAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
        public Task ValidateConnectionAsync(ValidatingConnectionEventArgs eventArgs) => throw new NotImplementedException();
        public Task InterceptSubscriptionAsync(InterceptingSubscriptionEventArgs eventArgs) => throw new NotImplementedException();
        public Task InterceptApplicationMessagePublishAsync(InterceptingPublishEventArgs eventArgs) => throw new NotImplementedException();
        public Task OnClientDisconnectedAsync(ClientDisconnectedEventArgs eventArgs) => throw new NotImplementedException();
    }
}
