using Coravel.Invocable;
using TalroTix.Station;

namespace TalroTix.Requirements
{
    /// <summary>
    /// Scheduled job (see Program): sends the comms health check for each CommHealthObj. The enum
    /// lists the full views before the "New" ones, which are worked out by the full views.
    /// </summary>
    public class CheckHealthOfComms : IInvocable
    {
        public Task Invoke()
        {
            foreach (var obj in Enum.GetValues<StationRuntime.CommHealthObj>())
                StationRuntime.SendCOMMHealthCheck(obj);
            return Task.CompletedTask;
        }
    }
}
