using Coravel.Invocable;

namespace TalroTix.Requirements
{
    /// <summary>
    /// Scheduled job (see Program). Not finished yet (the start issue): Invoke throws
    /// NotImplementedException.
    /// </summary>
    public class SendSystemInfo : IInvocable
    {
        public Task Invoke() => throw new NotImplementedException();
    }
}
