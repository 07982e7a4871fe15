/*
 * Coravel invocable whose run awaits BrokerStatsAccumulator.UpdateDBAsync, so the scheduled task
 * completes only when that update finishes.
 */
using System;
using Coravel.Invocable;
using TalroTix.Station;
using System.Threading.Tasks;

namespace TalroTix.Requirements
{
    public class StoreBrokerStatsFile : IInvocable
    {
        private bool toSend;

        public StoreBrokerStatsFile()
        {


        }

        public async Task Invoke()
        {
            await BrokerStatsAccumulator.UpdateDBAsync();

        }


    }
}
