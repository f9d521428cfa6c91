/*
 * Simulates a backup job for the base operation controller without touching any data. DoWork
 * blocks for fifteen one-second steps and reports progress after each one. It then returns a
 * succeeded result with fixed processed sizes and durations taken from the wall clock. At the
 * eighth step, if hasError is set, it instead records a failure error message for the job's VM and
 * returns a failed result.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Messages;

namespace Lannoto.Providers.Controllers.Deprecated
{
    public class BackupSimulationController : BaseOperationController
    {
        /// <summary>
        /// Forwards every argument to the base controller unchanged, with an empty string as the
        /// base's final argument.
        /// </summary>
        public BackupSimulationController(Lannoto.Contracts.Data.Jobs.Job job, Lannoto.Contracts.IProviderFactory providerFactory, Lannoto.Contracts.Interfaces.Logging.ILogProvider logger, bool remote)
            : base(job, providerFactory, logger, remote, "")
        {
        }

        /// <summary>
        /// Runs synchronously and holds the calling thread for roughly fifteen seconds on a full
        /// run.
        /// </summary>
        protected override Lannoto.Contracts.Data.Controllers.BaseOperationResult DoWork()
        {
            DateTime startTime = DateTime.Now;
            Random r = new Random(DateTime.Now.Millisecond);
            r.Next(1, 4);

            bool hasError = false;

            // Progress reports Current 0 through 14 against Total 15, so the last report shows 14
            // of 15, not 15 of 15.
            for(int i = 0; i < 15; i++)
            {                
                System.Threading.Thread.Sleep(1000);
                // The check runs after the eighth sleep, about 8 seconds in, and returns before
                // that step's progress report is sent.
                if (i == 7)
                {
                    if (hasError)
                    {
                        AddErrorMessage(new ErrorMessage()
                        {
                            ErrorGroupGuid = "",
                            ErrorTime = DateTime.Now,
                            Items = new List<ErrorMessageItem>()
                            {
                                new ErrorMessageItem("ALTERR_SIMULATOR_TESTERROR_001", false, null)
                                {
                                    TopLevelItem = true
                                }
                            },
                            JobId = Job.ID,
                            OperationType = ErrorMessageOperationType.Backup,
                            Severity = ErrorMessageSeverity.Failure,
                            VmGuid = Job.VirtualMachineSystemId,
                            VmName = Job.VmName,
                            VssError = false
                        });

                        DateTime endTime1 = DateTime.Now;
                        // Durations are whole seconds with the fraction cut off, so 8.9 seconds
                        // elapsed gives 8. Active and total durations are always equal.
                        return new BaseOperationResult()
                        {
                            TimeStarted = startTime,
                            TimeEnded = endTime1,
                            ActiveDuration = (long)endTime1.Subtract(startTime).TotalSeconds,
                            TotalDuration = (long)endTime1.Subtract(startTime).TotalSeconds,
                            JobResult = BaseResult.Failed,
                            VssResult = SnapshotResult.Succeeded
                        };
                    }
                }

                SetProgressObject(new BaseProgressObject()
                {
                    Current = i,
                    Total = 15
                }, false);
            }

            DateTime endTime = DateTime.Now;
            // The sizes are constants, with the treated size being half the original size. A full
            // run of about 15.02 seconds gives 15 for both durations.
            return new BaseOperationResult()
            {
                TimeStarted = startTime,
                TimeEnded = endTime,
                ActiveDuration = (long)endTime.Subtract(startTime).TotalSeconds,
                TotalDuration = (long)endTime.Subtract(startTime).TotalSeconds,
                JobResult = BaseResult.Succeeded,
                VssResult = SnapshotResult.Succeeded,
                TreatedSizeProcessed = 100000000,
                OriginalSizeProcessed = 200000000
            };
        }

    }
}
