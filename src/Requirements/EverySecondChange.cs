/*
 * Coravel invocable that starts time-event dispatch on the thread pool and returns at once.
 */
using Coravel.Invocable;
using TalroTix.Station;
using TalroTix.Events;
using System.Threading;
using System.Threading.Tasks;

namespace TalroTix.Requirements
{
    public class EverySecondChange : IInvocable
    {
        private CancellationTokenSource source;
        public EverySecondChange()
        {


        }

        public Task Invoke()
        {
            // The task is discarded, so Invoke does not wait for dispatch, and runs can overlap
            // when one outlasts the schedule interval.
            _ = Task.Run(() => EventController.DispatchTimeEvents());
            
            return Task.CompletedTask;
        }


    }
}
