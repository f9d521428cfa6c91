#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Jobs.PreloadedConfig;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Vss;
using Lannoto.Contracts.Interfaces.CBT;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Resources.Strings;

#endregion

namespace Lannoto.Providers.Controllers.Helpers {
    public static class HyperVVssControllerCommon {

        #region [Public 'Platform' Worker Methods]

        public static void PeformVss(IProviderFactory providerFactory, JobGroup jobGroup, ILogProvider logger, IGroupOperationController baseGroupOperationController) {

            if (logger == null)
                logger = new BlankLogProvider();

            string TRACESTRING = typeof(HyperVVssControllerCommon) + ": " + MethodBase.GetCurrentMethod().Name;

            logger.Trace(TRACESTRING, "Controller: Starting VSS Work.  JobGroupID: " + jobGroup.ID);

            #region [Verify everything is as expected]

            /* Verify everything is ok with the specified data */
            lock (jobGroup.JobList) {

                /* Check the job group is not corrupt... this should never happen, but doesn't harm to check */
                foreach (Job job in jobGroup.JobList) {
                    // A missing preloaded config or host/VM means the group cannot be processed.
                    // The whole method throws before any provider is created.
                    if (job.PreloadedConfig == null) {
                        throw new Exception(nameof(Lannoto.Resources.Strings.Exceptions.ALTERR_HYPERVVSSCONTROLLERCOMMON_001));
                    }

                    BackupPreloadedConfig bpConfig = ( BackupPreloadedConfig ) job.PreloadedConfig;
                    if (bpConfig.HostMachine == null || bpConfig.VirtualMachine == null) {
                        throw new Exception(nameof(Lannoto.Resources.Strings.Exceptions.ALTERR_HYPERVVSSCONTROLLERCOMMON_002));
                    }
                }

                /* Check all the jobs are for the same host */
                string hostId = null;
                // The first non-empty HostId becomes the reference. Jobs with a null or empty
                // HostId before it are not compared, and any later mismatch aborts the group.
                foreach (Job job in jobGroup.JobList) {
                    if (string.IsNullOrEmpty(hostId))
                        hostId = job.HostId;
                    else {
                        if (job.HostId != hostId) {
                            logger.Trace(TRACESTRING, "Jobs with different Host IDs in the same group found");
                            throw new Exception(nameof(Lannoto.Resources.Strings.Exceptions.ALTERR_HYPERVVSSCONTROLLERCOMMON_003));
                        }
                    }
                }
            }

            logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Verification Passed");

            #endregion

            #region [Build a simple VM list that is easier for the VSS Provider to work with]

            /* Build a list of VM's that we are doing jobs for */
            var vmList = new List<VirtualMachine>();
            lock (jobGroup.JobList) {

                foreach (Job job in jobGroup.JobList) {
                    if (job.PreloadedConfig == null) {
                        throw new Exception(nameof(Lannoto.Resources.Strings.Exceptions.ALTERR_HYPERVVSSCONTROLLERCOMMON_005));
                    }

                    BackupPreloadedConfig bpConfig = ( BackupPreloadedConfig ) job.PreloadedConfig;

                    // Cancelled jobs are left out of the VM list that is passed to the provider.
                    // They stay in JobList, though, and still get results later, usually the
                    // unspecified-error Failed outcome.
                    if (job.Cancelled) {
                        logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Skipping VM because job was cancelled.  VmID: " + bpConfig.VirtualMachine.ID);
                        continue;
                    }

                    logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Adding VM: " + bpConfig.VirtualMachine.ID);
                    vmList.Add(bpConfig.VirtualMachine);
                }
            }

            logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Built VM List.");

            #endregion

            #region [Call the VSS Provider, and Get the results]

            ErrorMessage globalVssError = null;

            /* Create the Vss Backup provider */
            string vssLogFile = providerFactory.GetVssLogPath("CREATE");

            logger.Trace(TRACESTRING, "Vss log file to use = " + vssLogFile);

            // All three override paths are built from OverrideFolderParent. The release path
            // passes empty strings for them instead.
            string vssWriterOverrideFile = Paths.Combine(providerFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssWriterOverride);
            string vssEnableFile = Paths.Combine(providerFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssEnableProviders);
            string vssOverrideFile = Paths.Combine(providerFactory.ProfileFolderProvider.OverrideFolderParent, FileAndFolderNames.VssOverrideProviders);

            string shadowCopyId = null;
            List<VmVssDescriptor> vssDescriptors = null;
            List<string> vmsWithVssSuccess = null;
            Dictionary<string, Exception> vmsWithAccessErrors = null;
            Dictionary<string, Exception> vmsWithRemovedDrives = null;
            Dictionary<string, string> vmsSnapshotMetadata = null;
            Dictionary<string, List<KeyValuePair<string, string>>> vmsAdditionalExclusions = null;

            /* Perform the VSS work. */
            int attemptCount = 0;
            bool rerun = true;
            bool userCancelled = false;
            // Allows at most three shadow copy attempts. A retry happens only while the provider
            // keeps returning a global error, and the last attempt's error is kept for the check
            // after the loop.
            while (attemptCount < 3 && rerun) {

                attemptCount++;

                // Only attempts two and three wait. The wait is 300 one-second sleeps, about five
                // minutes, so a cancel is noticed within a second instead of after the whole wait.
                if (attemptCount > 1) {
                    /* Sleep for 5 minutes, before retrying */

                    logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Previous VSS Attempt failed: Waiting 5 minutes");

                    // This sets the progress display to retry mode, where an abort is allowed.
                    // Nothing here sets it back to false after the wait.
                    ToggleShadowCopyRetryModeProgress(jobGroup, baseGroupOperationController, true, logger);

                    for (int count = 0; count < 300; count++) {

                        //Sleep a second
                        Thread.Sleep(1000);

                        //Check for user cancelled
                        if (baseGroupOperationController.IsAborting()) {
                            // The abort request is consumed here, so it stops only the retry wait
                            // and is not seen later as an abort of the whole group.
                            baseGroupOperationController.CancelAbort();
                            userCancelled = true;
                            break;
                        }

                        //Check for early snapshot abortion
                        if (jobGroup.EarlySnapshotDetails.EarlySnapshotAbortRetryMode) {
                            userCancelled = true;
                            break;
                        }
                    }
                }

                // When the wait is cancelled, the loop ends without another attempt.
                // globalVssError still holds the previous failure, so every job is then marked
                // Failed.
                if (userCancelled)
                    break;

                logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Attempt: " + attemptCount);

                /* Clear vars */
                globalVssError = null;
                shadowCopyId = null;
                vssDescriptors = null;
                vmsWithVssSuccess = null;
                vmsWithAccessErrors = null;
                vmsWithRemovedDrives = null;
                vmsSnapshotMetadata = null;
                vmsAdditionalExclusions = null;

                /* Get the VSS Provider */
                IVssBackupProvider vssProvider = providerFactory.GetVssBackupProviderInstance(vmList, logger, vssLogFile, vssWriterOverrideFile, vssEnableFile, vssOverrideFile);

                logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Got VssBackupProvider.");

                /* Initialize CBT snapshot tracking */
                ICbtCoreProvider cbtCoreProvider = null;
                ICbtChangesetProvider cbtChangesetProvider = null;
                string cbtStartStopRefId = "<empty>";
                // CBT tracking starts before the shadow copy and stops after it, so the tracked
                // window covers the snapshot. Any CBT failure is logged and swallowed, and the
                // backup goes on without CBT.
                CbtStartSnapshot(providerFactory, jobGroup, ref cbtCoreProvider, ref cbtChangesetProvider, ref cbtStartStopRefId, logger);

                /* Invoke the VSS Provider */
                logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Taking Shadow Copy ...");
                vssProvider.ShadowCopy(
                    ref vssDescriptors,
                    ref vmsWithVssSuccess,
                    ref vmsWithRemovedDrives,
                    ref vmsWithAccessErrors,
                    ref vmsSnapshotMetadata,
                    ref vmsAdditionalExclusions,
                    ref shadowCopyId,
                    ref globalVssError
                );

                /* Terminate CBT snapshot tracking */
                logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Shadow Copy Ready");
                // Stop runs after every attempt, including failed ones, so each start is paired
                // with a stop before a retry begins a new tracking window.
                CbtStopSnapshot(cbtCoreProvider, cbtChangesetProvider, cbtStartStopRefId, logger);

                /* Determine if we need to re-run the VSS Operation */
                if (globalVssError == null) {

                    /* No need to run again, VSS was fine */
                    rerun = false;

                }
            }

            /* Mark the job as in error if that's what the VSS Provider is saying, or the user cancelled */
            if (globalVssError != null) {

                logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  ERROR MESSAGE RETURNED BY VSS PROVIDER");

                /* Failed to shawdow copy the drives, mark all jobs in error */
                lock (jobGroup.JobList) {
                    foreach (Job job in jobGroup.JobList) {
                        var jobBackupParameters = ( BackupParameters ) job.OperationParameters;

                        jobBackupParameters.SnapshotResult = SnapshotResult.Failure;
                        jobBackupParameters.SnapshotErrorMessage = globalVssError;
                    }
                }

                /* This job group is dead!  Nowt more to do on this one. */
                return;
            }

            /* Save the VssShadowCopy Identifier into the JobGroup */
            jobGroup.SnapshotIdentifier = shadowCopyId;

            /* Transfer the Vss descriptor details into the job backup parameters now */
            logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Got VSS Data from Provider.  Updating Job Backup Paramaters");
            lock (jobGroup.JobList) {
                foreach (Job job in jobGroup.JobList) {

                    logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Got VSS Data from Provider.  Updating Job Backup Paramaters.  JobID: " + job.ID);

                    try {
                        var jobBackupParameters = ( BackupParameters ) job.OperationParameters;

                        jobBackupParameters.VersionTime = DateTime.Now;

                        /* Save the VSS Shadow ID */
                        jobBackupParameters.SnapshotIdentifier = shadowCopyId;

                        /* Save the additional exclusions */
                        jobBackupParameters.AdditionalExclusions = vmsAdditionalExclusions.ContainsKey(job.VirtualMachineSystemId) ? vmsAdditionalExclusions[job.VirtualMachineSystemId] : new List<KeyValuePair<string, string>>();

                        /* Save the snapshot metadata */
                        jobBackupParameters.SnapshotMetadata = vmsSnapshotMetadata.ContainsKey(job.VirtualMachineSystemId) ? vmsSnapshotMetadata[job.VirtualMachineSystemId] : "";

                        /* If the VM is in the access error list, remove it, job is marked as in error */
                        if (vmsWithAccessErrors.ContainsKey(job.VirtualMachineSystemId)) {

                            /* VM NO LONGER AVAILABLE FOR BACKUP! */
                            jobBackupParameters.SnapshotResult = SnapshotResult.Warning;

                            Exception removedDrivesException = vmsWithAccessErrors[job.VirtualMachineSystemId];
                            jobBackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, removedDrivesException, job.ID);

                            logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Got VSS Data from Provider.  REMOVED VM.  JobID: " + job.ID);
                        }
                        else if (vmsWithRemovedDrives.ContainsKey(job.VirtualMachineSystemId)) {
                            /* Error: We good, backup me some... oh crap, we've lost the VSS Config file on one or more drives... we CAN do a backup, but it must be an expert, crash consistent backup */
                            // Full explanation for this happening: NOTE: This is a programatic limitation of Windows.  VSS Requires a VSS config file written to every volume being part of the shadow copy.  If writing the file fails, the entire volume is removed from the shadow copy.  Because the VSS config file must be read by the VSS shadow copy saving and restoring drivers (VSP, and VSS), the VSS Shadow must remain open.  To do this, windows has internally saved the shadow copied image in a file, and opens it as a file.  The file is temporary, and exists in c:\windows\system32 called CS***.TMP.  This is a very fast copy on write file, that exists for a few milliseconds (until the shadow copy driver and volume driver gets to run, by which time it knows about the VSS Config file, and so doesnt require the handle to the write back journal file, effectivly removing it as a Shadow.)
                            Exception removedDrivesException = vmsWithRemovedDrives[job.VirtualMachineSystemId];

                            // Removed drives still allow a crash-consistent copy. When the VM's
                            // settings ask to skip VSS, that copy is the requested outcome, so it
                            // counts as full success with no warning.
                            bool skipVss = vssDescriptors.Any(vssVmDescriptor => vssVmDescriptor.VmId.Equals(job.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase) && vssVmDescriptor.VirtualMachineDetails.BackupSettings.SkipVss);

                            if (skipVss)
                                jobBackupParameters.SnapshotResult = SnapshotResult.Success;
                            else {
                                jobBackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception(nameof(Lannoto.Resources.Strings.Exceptions.ALTERR_CRASHCONSISTENT_002), removedDrivesException), job.ID);
                                jobBackupParameters.SnapshotErrorMessage.Severity = ErrorMessageSeverity.Warning;
                                // This branch runs only when skipVss is false, so HidePopup is
                                // always false here.
                                jobBackupParameters.SnapshotErrorMessage.HidePopup = skipVss;
                                jobBackupParameters.SnapshotResult = SnapshotResult.PartialFileCopyDueToInadequteVss;
                            }

                            logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Got VSS Data from Provider.  CRASH CONSISTENT VM.  JobID: " + job.ID);
                        }
                        else if (vmsWithVssSuccess.Contains(job.VirtualMachineSystemId, StringComparer.OrdinalIgnoreCase)) {
                            /* VM IS FINE, continue onwards!  Everything is good in the world! */
                            jobBackupParameters.SnapshotResult = SnapshotResult.Success;

                            logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Got VSS Data from Provider.  SUCCESSFUL VM.  JobID: " + job.ID);
                        }
                        else {
                            /* error, we shouldnt have got here */
                            jobBackupParameters.SnapshotResult = SnapshotResult.Failure;

                            Exception Ex = new Exception(nameof(Lannoto.Resources.Strings.Exceptions.ALTERR_HYPERVVSSCONTROLLERCOMMON_004));
                            jobBackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, Ex, job.ID);

                            logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Got VSS Data from Provider.  UNSPECIFIED ERROR.  JobID: " + job.ID, Ex);
                        }

                        /* If we actually managed to get a shadow copy of the drives... then store the files to backup on a per VM basis */

                        if (jobBackupParameters.SnapshotResult != SnapshotResult.Success && jobBackupParameters.SnapshotResult != SnapshotResult.PartialFileCopyDueToInadequteVss)
                            continue;

                        // Only the first descriptor whose VmId matches, ignoring case, is used. If
                        // no descriptor matches, BackupSourceFiles is left unchanged.
                        foreach (VmVssDescriptor vssVmDescriptor in vssDescriptors) {

                            if (!vssVmDescriptor.VmId.Equals(job.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
                                continue;

                            jobBackupParameters.BackupSourceFiles = new List<BackupSourceFile>();
                            foreach (FileLocationDetails ld in vssVmDescriptor.FileLocationDetails) {
                                jobBackupParameters.BackupSourceFiles.Add(new BackupSourceFile { IsFileOnClusterSharedVolume = ( ld.LocationType == VssLocationType.Csv ), IsVmwareConfigFile = false, SourcePath = ld.OriginalFilePath, PlatformPath = ld.OriginalFilePath, VmwareConfigFile = null, VssPath = ld.VssFilePath, LocationType = ld.LocationType, AddedExclusivelyByVss = ld.AddedExclusivelyByVss, AutoRecoveryFile = ld.AutoRecoveryFile });
                            }
                            break;
                        }

                        logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Exiting Method.  JobID: " + job.ID);
                    }
                    catch (Exception e) {

                        var jobBackupParameters = ( BackupParameters ) job.OperationParameters;

                        jobBackupParameters.SnapshotResult = SnapshotResult.Failure;
                        jobBackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, e, job.ID);

                        logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Got VSS Data from Provider.  EXCEPTION.  JobID: " + job.ID, e);
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// This fills the ref providers and startStopRefId for CbtStopSnapshot to use. If any step
        /// fails or a provider is faulted, jobs keep their existing changesets, and the caller
        /// still goes ahead.
        /// </summary>
        private static void CbtStartSnapshot(IProviderFactory providerFactory, JobGroup jobGroup, ref ICbtCoreProvider cbtCoreProvider, ref ICbtChangesetProvider cbtChangesetProvider, ref string startStopRefId, ILogProvider logger) {
            Dictionary<string, KeyValuePair<string, string>> snapshotResults = null;

            string TRACESTRING = typeof(HyperVVssControllerCommon) + ": " + MethodBase.GetCurrentMethod().Name;

            try {

                logger.Trace(TRACESTRING, "Controller [CBT]: Checking if cbt driver installation is required...");
                ICbtDriverInstaller cbtDriverInstaller = providerFactory.CbtDriverInstaller;
                cbtDriverInstaller.InstallIfRequired(providerFactory.ProfileFolderProvider.OverrideFolderParent, logger);
                logger.Trace(TRACESTRING, "Controller [CBT]: Done checking if cbt driver installation required");
                try {
                    logger.Trace(TRACESTRING, "Getting CBT providers...");
                    providerFactory.GetCbtProviders(providerFactory.ProfileFolderProvider.CbtTrackingFolder, out cbtCoreProvider, out cbtChangesetProvider);
                }
                catch (Exception e) {
                    logger.Trace(TRACESTRING, nameof(providerFactory.GetCbtProviders), e);
                    cbtChangesetProvider = null;
                    cbtCoreProvider = null;
                }

                // Both providers must exist and be unfaulted. PreprocessVirtualDisksForCbt can
                // fault the core provider, so it is checked again before starting.
                if ((cbtCoreProvider != null) && (cbtChangesetProvider != null) && (!cbtCoreProvider.FaultedState) && (!cbtChangesetProvider.FaultedState)) {
                    logger.Trace(TRACESTRING, "Controller [CBT]: PreprocessVirtualDisksForCbt");
                    Dictionary<string, List<string>> snapShotVdRequestInput;
                    cbtCoreProvider.PreprocessVirtualDisksForCbt(jobGroup, out snapShotVdRequestInput);
                    if (!cbtCoreProvider.FaultedState) {
                        logger.Trace(TRACESTRING, "Controller [CBT]: Starting snapshot");
                        if (cbtChangesetProvider.StartSnapshot(snapShotVdRequestInput, providerFactory.ProfileFolderProvider.CbtTrackingFolder, ref startStopRefId, ref snapshotResults)) {
                            logger.Trace(TRACESTRING, "Controller [CBT]: Started snapshot reference ID: " + startStopRefId);
                            /* Modify the job backup parameters now to include the CBT or just create a new one if this is the first time */
                            lock (jobGroup.JobList) {
                                logger.Trace(TRACESTRING, "[CBT] Adding CBT changesets for jobs. Total count = " + snapshotResults.Count);
                                foreach (Job job in jobGroup.JobList) {

                                    logger.Trace(TRACESTRING, "[CBT] Processing " + job.VirtualMachineSystemId + " (" + job.VmName + ")");
                                    BackupParameters jobBackupParameters = ( BackupParameters ) job.OperationParameters;

                                    // Each result is keyed by changeset id, and its value pairs
                                    // the VM id with the drive id. Only entries whose VM id
                                    // matches this job, ignoring case, are applied.
                                    foreach (KeyValuePair<string, KeyValuePair<string, string>> snapshotResult in snapshotResults) {
                                        KeyValuePair<string, string> kvp = snapshotResult.Value;
                                        if (kvp.Key.Equals(job.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase)) {
                                            string changesetId;
                                            // On a retry the same drive is already present, so its
                                            // changeset is overwritten with the new attempt's id
                                            // instead of Add throwing on a duplicate key.
                                            if (jobBackupParameters.CbtChangesets.TryGetValue(snapshotResult.Value.Value, out changesetId)) {
                                                logger.Trace(TRACESTRING, "[CBT] DriveId exists already (vss retry?), modifying CBT changeset from " + changesetId + " to " + snapshotResult.Key + " for drive " + snapshotResult.Value.Value);
                                                jobBackupParameters.CbtChangesets[snapshotResult.Value.Value] = snapshotResult.Key;
                                            }
                                            else {
                                                logger.Trace(TRACESTRING, "[CBT] Adding CBT changeset: " + snapshotResult.Key + " for drive " + snapshotResult.Value.Value);
                                                jobBackupParameters.CbtChangesets.Add(snapshotResult.Value.Value, snapshotResult.Key);
                                            }
                                        }
                                        logger.Trace(TRACESTRING, "[CBT] Finished processing " + job.VirtualMachineSystemId + " (" + job.VmName + ")");
                                    }
                                }
                            }
                        }
                        else {
                            logger.Trace(TRACESTRING, "Cannot start snapshot");
                            /* Failed to create snapshot - proceed without CBT for all VMs. Child tasks will check for empty changeset */
                        }
                    }
                    else {
                        logger.Trace(TRACESTRING, "One or more CBT providers is null or in a faulted state AFTER PreprocessVirtualDisksForCbt");
                    }
                }
                else {
                    logger.Trace(TRACESTRING, "One or more CBT providers is null or in a faulted state");
                }
            }
            catch (Exception e) {
                logger.Trace(TRACESTRING, "CBT EXCEPTION", e);
                /* proceed without CBT for all VMs. Child tasks will check for empty changeset */
            }
        }
        private static void CbtStopSnapshot(ICbtCoreProvider cbtCoreProvider, ICbtChangesetProvider cbtChangesetProvider, string startStopRefId, ILogProvider logger) {
            string TRACESTRING = typeof(HyperVVssControllerCommon) + ": " + MethodBase.GetCurrentMethod().Name;

            try {
                // This is the same guard as at start. If start failed partway, the providers may
                // still pass it, and StopSnapshot is then called with the reference id as it
                // stands.
                if ((cbtCoreProvider != null) && (cbtChangesetProvider != null) && (!cbtCoreProvider.FaultedState) && (!cbtChangesetProvider.FaultedState)) {
                    logger.Trace(TRACESTRING, "Controller [CBT]: Waiting for cbt queue to drain");
                    // The CBT queue is drained before stopping, so changes written during the
                    // snapshot are recorded before the window closes.
                    cbtCoreProvider.WaitForCbtQueueDrain();
                    logger.Trace(TRACESTRING, "Controller [CBT]: Stopping snapshot: " + startStopRefId);
                    Dictionary<string, KeyValuePair<string, string>> snapshotResults;
                    if (cbtChangesetProvider.StopSnapshot(startStopRefId, out snapshotResults)) {
                        logger.Trace(TRACESTRING, "Controller [CBT]: Stopped snapshot: " + startStopRefId);
                    }
                    else {
                        logger.Trace(TRACESTRING, "Cannot stop snapshot");
                    }
                }
                else {
                    logger.Trace(TRACESTRING, "One or more CBT providers is null or in a faulted state");
                }
            }
            catch (Exception e) {
                logger.Trace(TRACESTRING, "CBT EXCEPTION", e);
            }
        }

        private static void ToggleShadowCopyRetryModeProgress(JobGroup jobGroup, IGroupOperationController baseGroupOperationController, bool retryMode, ILogProvider logger) {
            try {

                // Early-snapshot groups are told through a flag, because their display is
                // separate. Standard groups have their progress override changed directly, and
                // only when the controller is a BaseGroupOperationController.
                if (jobGroup.EarlySnapshotDetails.EarlySnapshotRequired) {

                    //This is an early snapshot task, the early snapshot ui is already out there, we need to send a message to it to tell it to update its ui!
                    jobGroup.EarlySnapshotDetails.EarlySnapshotWaitForRetryMode = retryMode;

                }
                else if (baseGroupOperationController is BaseGroupOperationController) {

                    //This is a standard backup task, the standard progress ui is out there, we can push information to it directly!
                    BaseGroupOperationController basePlatformController = baseGroupOperationController as BaseGroupOperationController;

                    if (retryMode) {
                        basePlatformController.GroupProgressOverride.CurrentSubOperationCode = "RETRY_SHADOW_COPY";
                        basePlatformController.GroupProgressOverride.ShowMarquee = true;
                        basePlatformController.GroupProgressOverride.AllowAbort = true;
                    }
                    else {
                        basePlatformController.GroupProgressOverride.CurrentSubOperationCode = "SHADOW_COPY";
                        basePlatformController.GroupProgressOverride.ShowMarquee = true;
                        basePlatformController.GroupProgressOverride.AllowAbort = false;
                    }
                }
            }
            catch (Exception e) {
                //not a big deal if this fails
                logger.Trace(MethodBase.GetCurrentMethod().Name, "Controller: Doing VSS Work.  Cannot toggle VSS Retry Status.", e);
            }
        }
        #endregion

        #region [Public 'Release' Worker Methods]

        public static void ReleaseVss(IProviderFactory providerFactory, JobGroup jobGroup, ILogProvider logger) {

            if (logger == null)
                logger = new BlankLogProvider();

            string TRACESTRING = typeof(HyperVVssControllerCommon) + ": " + MethodBase.GetCurrentMethod().Name;

            /* Pre-Checks: Ensure this job is done with a shadow copy */
            logger.Trace(TRACESTRING, "Controller: Starting ReleaseVss Work.  JobGroupID: " + jobGroup.ID);
            // This only logs. Execution goes on, and ReleaseShadow is still called with the null
            // or empty identifier.
            if (string.IsNullOrEmpty(jobGroup.SnapshotIdentifier)) {
                logger.Trace(TRACESTRING, string.Format("There is no need to release shadowcopy because the snapshot identifier is NULL"));
            }

            /* Build a list of VM's that we are doing jobs for */
            var vmList = new List<VirtualMachine>();
            // Unlike the create path, cancelled jobs are not skipped here, so the release VM list
            // can include VMs that were never shadow copied.
            lock (jobGroup.JobList) {
                foreach (Job job in jobGroup.JobList) {
                    if (job.PreloadedConfig == null) {
                        throw new Exception(nameof(Lannoto.Resources.Strings.Exceptions.ALTERR_HYPERVVSSCONTROLLERCOMMON_006));
                    }

                    BackupPreloadedConfig bpConfig = ( BackupPreloadedConfig ) job.PreloadedConfig;

                    logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Adding VM: " + bpConfig.VirtualMachine.ID);
                    vmList.Add(bpConfig.VirtualMachine);
                }
            }

            logger.Trace(TRACESTRING, "Controller: Doing VSS Work.  Built VM List.");

            /* Create the Vss Backup provider */
            string vssLogFile = providerFactory.GetVssLogPath("RELEASE");
            logger.Trace(TRACESTRING, "Vss log file to use = " + vssLogFile);
            IVssBackupProvider vssProvider = providerFactory.GetVssBackupProviderInstance(vmList, logger, vssLogFile, "", "", "");

            /* Figure out the state of the job list and add it to a sorted list */
            var vmParameters = new SortedList<string, bool>();
            // SortedList.Add throws on a duplicate VirtualMachineSystemId. This loop also runs
            // without the JobList lock that the earlier loops take.
            foreach (Job job in jobGroup.JobList) {
                logger.Trace(TRACESTRING, string.Format("Adding " + (job.OperationResult.JobResult == BaseResult.Success ? "SUCCESS" : "FAIL") + " for: " + job.VirtualMachineSystemId));
                // True means the job's backup finished with Success. The value is passed to
                // ReleaseShadow for each VM.
                vmParameters.Add(job.VirtualMachineSystemId, (job.OperationResult.JobResult == BaseResult.Success));
            }

            /* Release the shadow copy */
            logger.Trace(TRACESTRING, string.Format("Releasing Shadow Copy: " + jobGroup.SnapshotIdentifier));
            SortedList<string, bool> releaseResult;
            vssProvider.ReleaseShadow(jobGroup.SnapshotIdentifier, vmParameters, out releaseResult);
            logger.Trace(TRACESTRING, string.Format("Released Shadow Copy: " + jobGroup.SnapshotIdentifier));
        }
        #endregion

    }
}
