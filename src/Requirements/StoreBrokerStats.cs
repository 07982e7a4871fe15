using Coravel.Invocable;
using TalroTix.Station;

namespace TalroTix.Requirements
{
    /// <summary>
    /// Scheduled job (see Program): asks the broker for its client and global statistics through the
    /// StationRuntime events, which MqttService answers and feeds into BrokerStatsAccumulator.
    /// </summary>
    public class StoreBrokerStats : IInvocable
    {
        public Task Invoke()
        {
            StationRuntime.SendMQTTState();
            StationRuntime.SendMQTTGlobalStats();
            return Task.CompletedTask;
        }
    }
}
