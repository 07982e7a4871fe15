using Coravel.Invocable;

namespace TalroTix.Requirements
{
    /// <summary>
    /// Scheduled job (see Program): runs a full garbage collection and the finalizers it queues.
    /// </summary>
    public class GarbageCollectorCleanup : IInvocable
    {
        public Task Invoke()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return Task.CompletedTask;
        }
    }
}
