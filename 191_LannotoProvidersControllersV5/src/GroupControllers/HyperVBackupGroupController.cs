/*
 * Takes a Hyper-V shadow copy for a whole job group before its jobs run, and releases it
 * afterwards. PreProcessing skips the snapshot when every job is cancelled or an early snapshot
 * was requested. Otherwise it shows a non-abortable marquee and delegates to
 * HyperVVssControllerCommon.PeformVss, and it records any failure as a failed snapshot on each
 * job's BackupParameters instead of rethrowing it. PostProcessing releases the shadow copy only
 * when the group holds a snapshot identifier, and it only traces release errors. Both methods
 * reset group progress to idle in their finally blocks.
 */
using Lannoto.Base.Errors;
using Lannoto.Contracts;
using Lannoto.Contracts.BackupServer;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.ControllersV5.Helpers;
using System;
using System.Linq;
using System.Reflection;
using Lannoto.Contracts.Data.Resources;

namespace Lannoto.Providers.ControllersV5.GroupControllers
{
    public class HyperVBackupGroupController : BaseGroupOperationController
    {
        /// <summary>
        /// Source string for trace messages, built once when the instance is created.
        /// </summary>
        private readonly string type = typeof(VssGroupController) + ": " + MethodBase.GetCurrentMethod().Name;



        public HyperVBackupGroupController(JobGroup jobGroup, IProviderFactory providerFactory, IBackupServerProviderFactory backupServerProviderFactory, ILogProvider logger, bool remote, string remoteInvokerAddress = "")
            : base(jobGroup, providerFactory, backupServerProviderFactory, logger, remote, remoteInvokerAddress)
        {
        }

        protected override void PreProcessing()
        {
            
            try
            {
                Logger.Trace(type, string.Format("Starting PreProcessing"));

                var atLeastOneJobNotCancelled = false;

                // The scan runs under the job list lock because job state can change on other
                // threads; an empty list counts as all cancelled, since Any returns false.
                lock (JobGroup.JobList)
                {
                    if (JobGroup.JobList.Any(job => job.Cancelled == false))
                    {
                        atLeastOneJobNotCancelled = true;
                    }
                }

                // This return is inside the try, so the finally still resets progress to idle and
                // writes the end trace.
                if (atLeastOneJobNotCancelled == false)
                {
                    Logger.Trace(type, string.Format("No need to run shadow copy for this group as it no longer valid (all its jobs have been cancelled)"));
                    return;
                }

                // With an early snapshot the shadow copy already exists before this controller
                // runs, so none is taken here.
                if (JobGroup.EarlySnapshotDetails.EarlySnapshotRequired)
                {
                    Logger.Trace(type, String.Format("An early VSS was required.  Do not take VSS now.  Snapshot should be available already."));
                    return;
                }

                #region Do Hyper V VSS
                // Start entry in operation status in LannotoExplorer
                GroupProgressOverride.CurrentSubOperationCode = "SHADOW_COPY";
                GroupProgressOverride.ShowMarquee = true;
                // Aborting is disabled while the snapshot step is shown, and the marquee shows
                // progress of unknown length.
                GroupProgressOverride.AllowAbort = false;
                ShowGroupProgress = true;

                // A non-empty identifier means a snapshot was already taken for this group; a
                // second one is treated as an error, and the catch below turns it into per-job
                // failures.
                if (!string.IsNullOrEmpty(JobGroup.EarlySnapshotDetails?.SnapshotIdentifier))
                {
                    Logger.Trace(type, string.Format("The VssBackupProvider has already been instantiated.  This means that a ShadowCopy was already taken.  Fail."));

                    throw new Exception("ALTERR_HYPERVBACKUPGROUPCONTROLLERS_003");
                }

                HyperVVssControllerCommon.PeformVss(ProviderFactory, JobGroup, Logger, this);
                #endregion
            }
            catch (Exception ex)
            {
                // Every job, cancelled or not, gets SnapshotResult.Failed and an error built from
                // the exception; the cast needs each job's OperationParameters to be
                // BackupParameters.
                lock (JobList)
                {
                    foreach (var job in JobList)
                    {
                        var operationParameters = (BackupParameters)job.OperationParameters;
                        operationParameters.SnapshotResult = SnapshotResult.Failed;
                        operationParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, ex, job.ID, ErrorMessageOperationType.Backup, ErrorMessageSeverity.Error, false);
                    }
                }
            }
            finally
            {
                // Runs on success, failure and early return, so the group display never stays on
                // the shadow copy step.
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

                // Only a group with a recorded snapshot identifier has anything to release; a null
                // EarlySnapshotDetails is handled like an empty identifier.
                if (!string.IsNullOrEmpty(JobGroup.EarlySnapshotDetails?.SnapshotIdentifier))
                {
                    //Release VSS
                    GroupProgressOverride.CurrentSubOperationCode = "RELEASINGVSS";
                    GroupProgressOverride.ShowMarquee = true;
                    GroupProgressOverride.AllowAbort = false;
                    ShowGroupProgress = true;

                    HyperVVssControllerCommon.ReleaseVss(ProviderFactory, JobGroup, Logger);
                }
                else
                {
                    Logger.Trace(type, string.Format("There is no need to release shadowcopy because the snapshot identifier is NULL"));
                }
            }
            catch (Exception ex)
            {
                // Release errors are traced and swallowed, so post-processing never throws to the
                // caller.
                Logger.Trace(MethodBase.GetCurrentMethod().Name, "Error releasing VSS", ex);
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
