/*
 * Overrides PreProcessing and PostProcessing of BaseGroupOperationController to take a shadow copy
 * for a job group and later release it. PreProcessing stops early when every job is cancelled or
 * an early snapshot was required. It refuses a second snapshot when SnapshotIdentifier is already
 * set, and otherwise calls HyperVVssControllerCommon.PeformVss. Failures are recorded on each
 * job's BackupParameters instead of being thrown. PostProcessing releases only when
 * SnapshotIdentifier is non-empty and only logs errors, and both methods reset the progress
 * override in finally.
 */
using System;
using System.Linq;
using Lannoto.Contracts;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Exceptions;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Base.Extensions;
using Lannoto.Providers.Controllers.Helpers;

namespace Lannoto.Providers.Controllers.GroupControllers
{
    public class HyperVBackupGroupController : BaseGroupOperationController 
    {
        /// <summary>
        /// Log prefix for every Trace call here; the method part comes from the field initializer,
        /// which runs inside the constructor, so it names the constructor rather than the logging
        /// method.
        /// </summary>
        private readonly string type =
            typeof(VssGroupController) + ": " + System.Reflection.MethodBase.GetCurrentMethod().Name;

        /// <summary>
        /// Passes all arguments unchanged to the base controller; remoteInvokerAddress defaults to
        /// an empty string.
        /// </summary>
        public HyperVBackupGroupController(JobGroup jobGroup, IProviderFactory providerFactory,
            IBackupServerProviderFactory backupServerProviderFactory, ILogProvider logger, bool remote,
            string remoteInvokerAddress = "") : base(
            jobGroup, providerFactory, backupServerProviderFactory, logger, remote, remoteInvokerAddress)
        {
        }

        protected override void PreProcessing()
        {
            try
            {
                Logger.Trace(type, string.Format("Starting PreProcessing"));

                // Check that the group is still valid for backups
                var jobGroupIsValid = false;
                // One job that is not cancelled keeps the group valid: three jobs with two
                // cancelled still proceed, while an empty list counts as invalid.
                lock (JobGroup.JobList)
                {
                    if (JobGroup.JobList.Any(job => !job.Cancelled))
                    {
                        jobGroupIsValid = true;
                    }
                }

                // This return skips the snapshot, but finally still resets progress to GROUPIDLE
                // and logs the end.
                if (!jobGroupIsValid)
                {
                    Logger.Trace(type,
                        string.Format(
                            "No need to run shadow copy for this group as it no longer valid (all its jobs have been cancelled)"));
                    return;
                }

                // Determine whether early snapshot was taken.  If it was, then there's nothing to do
                if (JobGroup.EarlySnapshotDetails.EarlySnapshotRequired)
                {
                    Logger.Trace(type,
                        string.Format(
                            "An early VSS was required.  Do not take VSS now.  Snapshot should be available already."));
                    return;
                }

                // Progress is shown only after both early exits; finally resets sub-operation,
                // marquee and ShowGroupProgress but leaves AllowAbort false.
                GroupProgressOverride.CurrentSubOperationCode = "SHADOW_COPY";
                GroupProgressOverride.ShowMarquee = true;
                GroupProgressOverride.AllowAbort = false;
                ShowGroupProgress = true;

                // Before taking the shadowcopy, we need to make sure that it hasn't been taken already.
                // Don't allow double-starts on group controllers
                if (!string.IsNullOrEmpty(JobGroup.SnapshotIdentifier))
                {
                    Logger.Trace(type,
                        string.Format(
                            "The VssBackupProvider has already been instantiated.  This means that a ShadowCopy was already taken.  Fail."));
                    // Caught by the catch below, so a double start ends as SnapshotResult.Fail on
                    // every job rather than as an exception to the caller.
                    throw new Exception("ALTERR_HYPERVBACKUPGROUPCONTROLLERS_003");
                }

                // Create the Shadowset
                HyperVVssControllerCommon.PeformVss(ProviderFactory, JobGroup, Logger, this);
            }
            catch(Exception ex)
            {
                lock (JobList)
                {
                    foreach (var job in JobList)
                    {
                        // Every job in JobList is marked, cancelled ones included; the cast
                        // requires OperationParameters to be BackupParameters.
                        var backupParameters = (BackupParameters) job.OperationParameters;
                        backupParameters.SnapshotResult = SnapshotResult.Fail;

                        backupParameters.SnapshotErrorMessage = Base.Errors.ErrorMessageHandler.BuildFromException(
                            DateTime.Now, ex, job.ID, ErrorMessageOperationType.Unknown, ErrorMessageSeverity.Error,
                            false);
                    }
                }
            }
            finally
            {
                GroupProgressOverride.CurrentSubOperationCode = "GROUPIDLE";
                GroupProgressOverride.ShowMarquee = false;
                ShowGroupProgress = false;

                Logger.Trace(type, string.Format("Ending PreProcessing"));
            }
        }

        protected override void PostProcessing()
        {
            try
            {
                Logger.Trace(type, string.Format("Starting PostProcessing"));

                // Release the Shadowset (VSS) that was created in the PreProcessing
                if (!string.IsNullOrEmpty(JobGroup.SnapshotIdentifier))
                {
                    // A non-empty SnapshotIdentifier is the only condition for release; null or
                    // empty goes to the log branch.
                    GroupProgressOverride.CurrentSubOperationCode = "RELEASINGVSS";
                    GroupProgressOverride.ShowMarquee = true;
                    GroupProgressOverride.AllowAbort = false;
                    ShowGroupProgress = true;

                    HyperVVssControllerCommon.ReleaseVss(ProviderFactory, JobGroup, Logger);
                }
                else
                {
                    Logger.Trace(type,
                        string.Format(
                            "There is no need to release shadowcopy because the snapshot identifier is NULL"));
                }
            }
            catch(Exception ex)
            {
                // Release errors are only logged, under the method name, so they never reach the
                // job results or the caller.
                Logger.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, "Error releasing VSS", ex);
            }
            finally
            {
                GroupProgressOverride.CurrentSubOperationCode = "GROUPIDLE";
                GroupProgressOverride.ShowMarquee = false;
                ShowGroupProgress = false;

                Logger.Trace(type, string.Format("Ending PostProcessing"));
            }
        }


    }
}
