using Coravel.Invocable;
using TalroTix.Station;

namespace TalroTix.Requirements
{
    /// <summary>
    /// Scheduled job (see Program): saves the station data, so the process codes that
    /// BlockChainCaptainSparrow adds to Device.LastProcessChecks survive a restart.
    /// </summary>
    public class AntiCaptainSparrow : IInvocable
    {
        public Task Invoke()
        {
            StationRuntime.UpdateStationConfig();
            return Task.CompletedTask;
        }
    }
}
