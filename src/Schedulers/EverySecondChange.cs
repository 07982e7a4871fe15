/*
 * Coravel invocable that starts EventController.DispatchTimeEvents on the thread pool without
 * waiting for it, so Invoke returns completed before the dispatch finishes.
 */
using TalroTix.Actions;
using Coravel.Invocable;

namespace TalroTix.Schedulers
{
    // Invokables can be async
    public class EverySecondChange : IInvocable
    {
        private CancellationTokenSource source;

        public EverySecondChange()
        {
        }

        public Task Invoke()
        {
            Task.Run(() => EventController.DispatchTimeEvents());

            return Task.CompletedTask;
        }
    }
}
