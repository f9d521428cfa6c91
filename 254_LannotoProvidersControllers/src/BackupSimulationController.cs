/*
 * Simulates a backup run for a job: it waits through two timed progress steps, then builds a
 * result with fixed sizes and a snapshot success. The concrete result type depends on the job's
 * operation type. An odd minute in the job's operation time forces a failure: a failed result is
 * stored, an exception is thrown, and the catch turns it into a critical backup error message.
 * DoWork still returns that stored failed result.
 */
using System;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Store.Contracts;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;

namespace Lannoto.Providers.Controllers
{
    public class BackupSimulationController : BaseOperationController
    {
        private readonly IDatabaseProvider<IConfigurationUow> configurationProvider;

        public BackupSimulationController(Job job,
            Lannoto.Contracts.Interfaces.IProviderFactory providerFactory, IDatabaseProvider<IConfigurationUow> configurationProvider,
            ILogProvider logger) :
            base(job, providerFactory, logger)
        {
            // The base constructor has already run with the job, factory and logger by the time
            // this check can throw.
            if (configurationProvider == null)
            {
                throw new ArgumentNullException(nameof(configurationProvider));
            }

            this.configurationProvider = configurationProvider;
        }

        protected override BaseOperationResult DoWork()
        {
            // Stays null only if an exception happens before any branch assigns a result; the
            // forced-failure branch assigns before throwing, so its result survives the catch.
            BaseOperationResult result = null;

            try
            {
                var timeStarted = DateTime.Now;
                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Started Job ID: " + Job.ID);
                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, $"Trigger Type: {Job.TriggerType}");


                // Two passes of two seconds each, about four seconds in all; progress reports
                // Current 0 then 1 against Total 2, so it never shows 2 of 2, and it is hidden for
                // retry triggers.
                for (long i = 0; i < 2; i++)
                {
                    Thread.Sleep(2000);
                    SetProgressObject(new BaseProgressObject
                    {
                        Current = i, Total = 2, Visible = Job.TriggerType != TriggerType.Retry
                    });
                }

                var timeEnded = DateTime.Now;

                // Forced failure is decided by the scheduled minute, not by the work: minute 7
                // gives 7 % 2 = 1 and fails, while minute 8 gives 0 and continues.
                if (Job.OperationTime.Minute % 2 != 0)
                {
                    // Durations are the elapsed time truncated to whole seconds, roughly 4 here
                    // after the two sleeps.
                    result = new BackupOperationResult()
                    {
                        TimeStarted = timeStarted,
                        TimeEnded = timeEnded,
                        ActiveDuration = (long) timeEnded.Subtract(timeStarted).TotalSeconds,
                        TotalDuration = (long) timeEnded.Subtract(timeStarted).TotalSeconds,
                        JobResult = BaseResult.Failed,
                        VssResult = SnapshotResult.Success,
                        TreatedSizeProcessed = 100000000,
                        OriginalSizeProcessed = 200000000,
                        BackupType = Job.TriggerType == TriggerType.Retry ? CdpBackupType.Retry : CdpBackupType.Normal
                    };

                    // Throwing after the assignment routes control into the catch, so the caller
                    // receives both the failed result and a logged error message.
                    throw new Exception("Backup simulation controller failed");
                }

                // Replication yields a BackupOperationResult, offsite backup an
                // OffsiteCopyOperationResult, and any other type falls through to a plain
                // BaseOperationResult that carries no BackupType.
                if (Job.JobType.OperationType == JobOperationType.Replication)
                {
                    result = new BackupOperationResult()
                    {
                        TimeStarted = timeStarted,
                        TimeEnded = timeEnded,
                        ActiveDuration = (long) timeEnded.Subtract(timeStarted).TotalSeconds,
                        TotalDuration = (long) timeEnded.Subtract(timeStarted).TotalSeconds,
                        JobResult = BaseResult.Success,
                        VssResult = SnapshotResult.Success,
                        TreatedSizeProcessed = 100000000,
                        OriginalSizeProcessed = 200000000,
                        BackupType = Job.TriggerType == TriggerType.Retry ? CdpBackupType.Retry : CdpBackupType.Normal
                    };
                }
                else if (Job.JobType.OperationType == JobOperationType.OffsiteBackup)
                {
                    result = new OffsiteCopyOperationResult()
                    {
                        TimeStarted = timeStarted,
                        TimeEnded = timeEnded,
                        ActiveDuration = (long) timeEnded.Subtract(timeStarted).TotalSeconds,
                        TotalDuration = (long) timeEnded.Subtract(timeStarted).TotalSeconds,
                        JobResult = BaseResult.Success,
                        VssResult = SnapshotResult.Success,
                        TreatedSizeProcessed = 100000000,
                        OriginalSizeProcessed = 200000000,
                        BackupType = Job.TriggerType == TriggerType.Retry ? CdpBackupType.Retry : CdpBackupType.Normal
                    };
                }
                else
                {
                    result = new BaseOperationResult()
                    {
                        TimeStarted = timeStarted,
                        TimeEnded = timeEnded,
                        ActiveDuration = (long) timeEnded.Subtract(timeStarted).TotalSeconds,
                        TotalDuration = (long) timeEnded.Subtract(timeStarted).TotalSeconds,
                        JobResult = BaseResult.Success,
                        VssResult = SnapshotResult.Success,
                        TreatedSizeProcessed = 100000000,
                        OriginalSizeProcessed = 200000000
                    };
                }
            }
            catch (Exception e)
            {
                // The caught exception becomes the inner exception of a new one whose message is
                // the error code, and the timestamp is taken at catch time rather than at job
                // start.
                var errMsg =
                    ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_BASEBACKUPCONTROLLER_029", e),
                        Job.ID, ErrorMessageOperationType.BackupError, ErrorMessageSeverity.Critical,
                        false);
                AddErrorMessage(errMsg);
            }

            // Returns the branch's result, the failed result after a forced failure, or null if
            // the failure came before any assignment.
            return result;
        }
    }
}
