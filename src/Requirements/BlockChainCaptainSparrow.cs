/*
 * Coravel invocable that, on each scheduled run, records a newly generated random GUID as the
 * station runtime's last process code.
 */
using System;
using Coravel.Invocable;
using TalroTix.Station;
using System.Threading;
using System.Threading.Tasks;

namespace TalroTix.Requirements
{
    public class BlockChainCaptainSparrow : IInvocable
    {
        private CancellationTokenSource source;
        public BlockChainCaptainSparrow()
        {


        }

        public Task Invoke()
        {
            StationRuntime.StoreLastProcessCode(Guid.NewGuid());
            
            // Task.FromResult(true) is already complete, so the scheduler sees the run as
            // finished.
            return Task.FromResult(true);
        }


    }
}
