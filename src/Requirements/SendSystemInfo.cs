using Coravel.Invocable;
using Newtonsoft.Json;
using TalroTix.Services;
using TalroTix.Station;

namespace TalroTix.Requirements
{
    /// <summary>
    /// Scheduled job (see Program): publishes the system information snapshot on $SYS/os.
    /// </summary>
    public class SendSystemInfo : IInvocable
    {
        public Task Invoke()
        {
            StationRuntime.SendPublishOfTopic(SystemInfoProvider.SYSTEM_INFO_TOPIC, JsonConvert.SerializeObject(SystemInfoProvider.GetSystemInfo()), nameof(SystemInfoProvider));
            return Task.CompletedTask;
        }
    }
}
