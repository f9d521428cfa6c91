/*
 * Simulates a backup without touching any data: DoWork sleeps in one-second steps, reports
 * progress through the base controller after each step, and returns a successful result with fixed
 * sizes.
 */
using System;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.ControllersV5.Deprecated
{
    public class BackupSimulationController : BaseOperationController
    {
      
        public BackupSimulationController(Job job, IProviderFactory providerFactory, ILogProvider logger, bool remote) 
            : base(job, providerFactory, logger, remote)
        {

        }

        protected override BaseOperationResult DoWork()
        {
            var startTime = DateTime.Now;

            // Fifteen one-second steps make a run last about fifteen seconds; Current goes from 0
            // to 14, so the last report is 14 of 15.
            for (var i = 0; i < 15; i++)
            {
                System.Threading.Thread.Sleep(1000);

                SetProgressObject(new BaseProgressObject()
                {
                    Current = i,
                    Total = 15
                });
            }

            var end = DateTime.Now;
            // Both durations are the same elapsed span truncated to whole seconds, so 15.4 seconds
            // becomes 15; the two sizes are constants, not measured.
            return new BaseOperationResult
            {
                TimeStarted = startTime,
                TimeEnded = end,
                ActiveDuration = (long)end.Subtract(startTime).TotalSeconds,
                TotalDuration = (long)end.Subtract(startTime).TotalSeconds,
                JobResult = BaseResult.Success,
                VssResult = SnapshotResult.Success,
                TreatedSizeProcessed = 100000000,
                OriginalSizeProcessed = 200000000
            };


        }


    }
}
