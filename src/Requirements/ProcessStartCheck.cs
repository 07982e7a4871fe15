using Coravel.Invocable;
using TalroTix.Station;

namespace TalroTix.Requirements
{
    /// <summary>
    /// Scheduled job (see Program): restarts the assets their restart policy says to restart, then
    /// publishes the state of every asset.
    /// </summary>
    public class ProcessStartCheck : IInvocable
    {
        public Task Invoke()
        {
            StationRuntime.HandleAllAssetsPolicy();
            StationRuntime.SendInfoOfAssets();
            return Task.CompletedTask;
        }
    }
}
