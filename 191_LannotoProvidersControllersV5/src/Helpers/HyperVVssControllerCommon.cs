/*
 * Takes a VSS shadow copy covering the virtual machines of a job group, and later releases it,
 * recording each job's outcome in its BackupParameters. PeformVss checks the jobs and builds the
 * VM list from the non-cancelled ones. It then makes up to three shadow copy attempts, each
 * wrapped by CbtStartSnapshot and CbtStopSnapshot. Next it registers the job IDs with the release
 * sync provider under the snapshot identifier and turns the provider's per-VM outputs into a
 * SnapshotResult and source file list per job. ReleaseVss runs afterwards: it releases the shadow
 * copy only once the sync provider reports that no job still needs it, passing each VM's success
 * flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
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
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.ControllersV5.Helpers
{
    /// <summary>
    /// Holds no state of its own; shared data lives on the JobGroup (JobList, EarlySnapshotDetails)
    /// and in the factory's providers.
    /// </summary>
    public static class HyperVVssControllerCommon
    {
        /// <summary>
        /// Outcomes are written into each job's BackupParameters rather than returned, and VSS
        /// failure is reported that way too; only failed parameter checks and exceptions from the
        /// provider calls outside the per-job try escape. Each job must carry BackupPreloadedConfig
        /// and BackupParameters, because the casts throw InvalidCastException otherwise.
        /// </summary>
        public static void PeformVss(IProviderFactory providerFactory, JobGroup jobGroup, ILogProvider logger,
            IGroupOperationController baseGroupOperationController)
        {
            // Replaced with a no-op logger so the many Trace calls below need no null checks.
            if (logger == null)
                logger = new BlankLogProvider();

            var logFunctionName = typeof (HyperVVssControllerCommon) + "." + MethodBase.GetCurrentMethod().Name;

            logger.Trace(logFunctionName, "Controller: Starting VSS Work.  JobGroupID: " + jobGroup.ID);
            #region Verification of params

            // Every job is checked before any VSS work starts, so one bad job aborts the whole
            // group with an exception and no shadow copy is taken.
            lock (jobGroup.JobList)
            {
                foreach (var job in jobGroup.JobList)
                {
                    if (job.PreloadedConfig == null)
                        throw new Exception("ALTERR_HYPERVVSSCONTROLLERCOMMON_001");

                    var backupPreloadedConfig = (BackupPreloadedConfig) job.PreloadedConfig;

                    if (backupPreloadedConfig.HostMachine == null || backupPreloadedConfig.VirtualMachine == null)
                        throw new Exception("ALTERR_HYPERVVSSCONTROLLERCOMMON_002");
                }

                // One shadow copy is taken for the whole VM list, so all jobs must share a host.
                // An empty HostId is skipped while hostId is still unset: "", "A", "A" passes, but
                // "A", "", "A" throws at the second job because "" differs from "A".
                string hostId = null;
                foreach (var job in jobGroup.JobList)
                {
                    if (String.IsNullOrEmpty(hostId))
                    {
                        hostId = job.HostId;
                    }
                    else if (job.HostId != hostId)
                    {
                        logger.Trace(logFunctionName, "Jobs with different Host IDs in the same group found");
                        throw new Exception("ALTERR_HYPERVVSSCONTROLLERCOMMON_003");
                    }
                }
            }
            logger.Trace(logFunctionName, "Controller: Doing VSS Work.  Verification Passed");

            #endregion

            #region Create VM List

            var vmList = new List<VirtualMachine>();

            lock (jobGroup.JobList)
            {
                foreach (var job in jobGroup.JobList)
                {
                    // The lock was released after verification, so the list is checked again under
                    // this lock, with a separate error code.
                    if (job.PreloadedConfig == null)
                        throw new Exception("ALTERR_HYPERVVSSCONTROLLERCOMMON_005");

                    var backupPreloadedConfig = (BackupPreloadedConfig) job.PreloadedConfig;

                    // Cancelled jobs are left out of the shadow copy but stay in JobList, so they
                    // still get a SnapshotResult and are registered with the sync provider below.
                    if (job.Cancelled)
                    {
                        logger.Trace(logFunctionName,
                            "Controller: Doing VSS Work.  Skipping VM because job was cancelled.  VmID: " +
                            backupPreloadedConfig.VirtualMachine.ID);
                    }
                    else
                    {
                        logger.Trace(logFunctionName,
                            "Controller: Doing VSS Work.  Adding VM: " + backupPreloadedConfig.VirtualMachine.ID);
                        vmList.Add(backupPreloadedConfig.VirtualMachine);
                    }

                }
            }
            logger.Trace(logFunctionName, "Controller: Doing VSS Work.  Built VM List.");

            #endregion

            #region VSS

            ErrorMessage vssErrorMessage = null;
            // The "CREATE" tag names this log; ReleaseVss asks for a "RELEASE" log instead.
            var logPath = providerFactory.GetVssLogPath("CREATE");

            logger.Trace(logFunctionName, "Vss log file to use = " + logPath);

            // These three paths under the override folder are handed to the provider on every
            // attempt; ReleaseVss passes empty strings in their place.
            var vssWriterOverrideFilePath = Paths.Combine(providerFactory.ProfileFolderProvider.OverrideFolderParent,
                FileAndFolderNames.VssWriterOverride);
            var enableVssProviders = Paths.Combine(providerFactory.ProfileFolderProvider.OverrideFolderParent,
                FileAndFolderNames.VssEnableProviders);
            var overrideVssProviders = Paths.Combine(providerFactory.ProfileFolderProvider.OverrideFolderParent,
                FileAndFolderNames.VssOverrideProviders);

            // Declared outside the loop so the results of the last attempt are still available
            // after it ends.
            string shadowId = null;
            List<VmVssDescriptor> vssVmList = null;
            List<string> vssFailedList = null;
            Dictionary<string, Exception> vssSkippedDictionary = null;
            Dictionary<string, Exception> vssFailedDictionary = null;
            Dictionary<string, string> vssMetadataDictionary = null;
            Dictionary<string, List<KeyValuePair<string, string>>> vssAdditionalExclusionsDictionary = null;
            int vssAttempts = 0;
            bool tryVss = true;
            bool cancelRetries = false;
            // Ends on the first attempt with no error message, after the third attempt, or on a
            // cancel during a wait. Example: attempt 1 fails, 300 s wait, attempt 2 fails, 300 s
            // wait, attempt 3 runs, so there are at most two five-minute waits.
            while (vssAttempts < 3 & tryVss)
            {
                vssAttempts++;

                #region Sleep if retry

                if (vssAttempts > 1)
                {
                    logger.Trace(logFunctionName,
                        "Controller: Doing VSS Work.  Previous VSS Attempt failed: Waiting 5 minutes");

                    // Puts the group's progress into retry mode before the wait begins.
                    ToggleShadowCopyRetryModeProgress(jobGroup, baseGroupOperationController, true, logger);

                    // 300 one-second sleeps make the five-minute wait, and abort or early-snapshot
                    // abort is polled after each sleep, so either one takes effect within about a
                    // second.
                    for (int sleepCount = 0; sleepCount < 300; sleepCount++)
                    {
                        System.Threading.Thread.Sleep(1000);
                        if (baseGroupOperationController.IsAborting())
                        {
                            // Clears the abort request on the controller and stops retrying
                            // instead of failing the operation outright.
                            baseGroupOperationController.CancelAbort();
                            cancelRetries = true;
                            break;
                        }
                        if (jobGroup.EarlySnapshotDetails.EarlySnapshotAbortRetryMode)
                        {
                            cancelRetries = true;
                            break;
                        }
                    }
                }

                // This exit comes before the reset below, so the previous attempt's
                // vssErrorMessage is kept and every job ends up with SnapshotResult.Error.
                if (cancelRetries)
                    break;

                #endregion

                logger.Trace(logFunctionName, "Controller: Doing VSS Work.  Attempt: " + vssAttempts);

                #region Do VSS - and reset variables so the retry mechanism is valid to retry it.

                // Cleared so no output from a failed attempt can mix with this attempt's results.
                vssErrorMessage = null;
                shadowId = null;
                vssVmList = null;
                vssFailedList = null;
                vssSkippedDictionary = null;
                vssFailedDictionary = null;
                vssMetadataDictionary = null;
                vssAdditionalExclusionsDictionary = null;

                // A fresh provider instance is created for each attempt.
                var vssBackupProvider = providerFactory.GetVssBackupProviderInstance(vmList, logger, logPath,
                    vssWriterOverrideFilePath, enableVssProviders, overrideVssProviders);
                logger.Trace(logFunctionName, "Controller: Doing VSS Work.  Got VssBackupProvider.");

                ICbtCoreProvider cbtCoreProvider = null;
                ICbtChangesetProvider cbtChangesetProvider = null;
                // Stays "<empty>" unless CbtStartSnapshot replaces it, and is passed to
                // CbtStopSnapshot either way.
                string vssCbtStartStopRefId = "<empty>";

                // CBT start and stop bracket the shadow copy; both catch and log their own
                // exceptions, so CBT trouble never stops the VSS work.
                CbtStartSnapshot(providerFactory, jobGroup, ref cbtCoreProvider, ref cbtChangesetProvider,
                    ref vssCbtStartStopRefId, logger);

                logger.Trace(logFunctionName, "Controller: Doing VSS Work.  Taking Shadow Copy ...");
                // All outputs come back through the ref parameters; a failed shadow copy shows up
                // as a non-null vssErrorMessage, while an exception thrown here leaves the method.
                vssBackupProvider.ShadowCopy(ref vssVmList, ref vssFailedList, ref vssSkippedDictionary,
                    ref vssFailedDictionary, ref vssMetadataDictionary, ref vssAdditionalExclusionsDictionary,
                    ref shadowId, ref vssErrorMessage);
                logger.Trace(logFunctionName, "Controller: Doing VSS Work.  Shadow Copy Ready");

                // Runs whether or not the shadow copy succeeded, so a CBT snapshot started above
                // is always stopped.
                CbtStopSnapshot(cbtCoreProvider, cbtChangesetProvider, vssCbtStartStopRefId, logger);

                // Only a null error message ends the retries; a partial result with some VMs
                // failed still counts as success here.
                if (vssErrorMessage == null)
                {
                    tryVss = false;
                }

                #endregion
            }

            // Only the last attempt's error is reported.
            if (vssErrorMessage != null)
            {
                logger.Trace(logFunctionName, "Controller: Doing VSS Work.  ERROR MESSAGE RETURNED BY VSS PROVIDER");

                #region ERROR: NO VSS

                lock (jobGroup.JobList)
                {
                    foreach (var job in jobGroup.JobList)
                    {
                        // Every job, including cancelled ones, gets Error and the same
                        // ErrorMessage instance.
                        var jobBackupParameter = (BackupParameters) job.OperationParameters;
                        jobBackupParameter.SnapshotResult = SnapshotResult.Error;

                        jobBackupParameter.SnapshotErrorMessage = vssErrorMessage;
                    }
                }
                return;

                #endregion
            }

            #region Got Valid VSS

            // Stored on the group so ReleaseVss can find the snapshot to release.
            jobGroup.EarlySnapshotDetails.SnapshotIdentifier = shadowId;
            var providerSnapshotId = jobGroup.EarlySnapshotDetails?.SnapshotIdentifier;
            List<string> jobIdsToAdd;
            // A failure to register is only logged, and per-job results are still written below.
            try
            {
                lock (jobGroup.JobList)
                {
                    // All job IDs are registered, cancelled ones included, and ReleaseVss later
                    // reports completion with the same list.
                    jobIdsToAdd = jobGroup.JobList.Select(job => job.ID).ToList();
                    providerFactory.VssReleaseSyncProvider.AddJobs(providerSnapshotId, jobIdsToAdd);
                }
            }
            catch (Exception e)
            {
                logger.Trace(logFunctionName,
                    "Controller: Doing VSS Work.  Could not add jobs to VSS Sync Provider. JobGroupID: " +
                    jobGroup.ID, e);
            }
            logger.Trace(logFunctionName,
                "Controller: Doing VSS Work.  Got VSS Data from Provider.  Updating Job Backup Paramaters");

            lock (jobGroup.JobList)
            {
                foreach (var job in jobGroup.JobList)
                {
                    logger.Trace(logFunctionName,
                        "Controller: Doing VSS Work.  Got VSS Data from Provider.  Updating Job Backup Paramaters.  JobID: " +
                        job.ID);

                    // Per-job try, so an exception marks only this job as Error and the loop moves
                    // on to the next job.
                    try
                    {
                        #region Set Variables depending on result

                        var jobBackupParameter = (BackupParameters) job.OperationParameters;
                        // Each job reads its own DateTime.Now, so jobs in one group can get
                        // version times a second apart.
                        jobBackupParameter.VersionTime = DateTime.Now;
                        // truncate to the whole second
                        jobBackupParameter.VersionTime = new DateTime(
                            jobBackupParameter.VersionTime.Ticks -
                            (jobBackupParameter.VersionTime.Ticks%TimeSpan.TicksPerSecond),
                            jobBackupParameter.VersionTime.Kind);

                        jobBackupParameter.SnapshotIdentifier = shadowId;
                        // If the provider left this dictionary null, ContainsKey throws and the
                        // catch below turns that into an Error result for the job.
                        jobBackupParameter.AdditionalExclusions = vssAdditionalExclusionsDictionary.ContainsKey(
                            job.VirtualMachineSystemId)
                            ? vssAdditionalExclusionsDictionary[job.VirtualMachineSystemId]
                            : new List<KeyValuePair<String, String>>();

                        jobBackupParameter.SnapshotMetadata = vssMetadataDictionary.ContainsKey(
                            job.VirtualMachineSystemId)
                            ? vssMetadataDictionary[job.VirtualMachineSystemId]
                            : "";

                        // Checks run in order: failed dictionary, skipped dictionary,
                        // vssFailedList, then a fallback; the first match decides the result.
                        if (vssFailedDictionary.ContainsKey(job.VirtualMachineSystemId))
                        {
                            // Failed jobs get no source files, because the check after this chain
                            // moves on to the next job.
                            jobBackupParameter.SnapshotResult = SnapshotResult.Failed;

                            var ex = vssFailedDictionary[job.VirtualMachineSystemId];

                            jobBackupParameter.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(
                                DateTime.Now, ex, job.ID);

                            logger.Trace(logFunctionName,
                                "Controller: Doing VSS Work.  Got VSS Data from Provider.  REMOVED VM.  JobID: " +
                                job.ID);
                        }
                        else if (vssSkippedDictionary.ContainsKey(job.VirtualMachineSystemId))
                        {
                            // A skipped VM becomes Ignored when its descriptor has SkipVss set,
                            // otherwise Crashconsistent with an Info-level message.
                            var ex = vssSkippedDictionary[job.VirtualMachineSystemId];

                            // Check if VSS was set to be skipped for this VM
                            var shouldIgnore =
                                vssVmList.Where(vssVmDescriptor => vssVmDescriptor.VmId.Equals(job.VirtualMachineSystemId,
                                    StringComparison.OrdinalIgnoreCase))
                                    .Any(vssVmDescriptor => vssVmDescriptor.VirtualMachineDetails.BackupSettings.SkipVss);

                            if (shouldIgnore)
                            {
                                jobBackupParameter.SnapshotResult = SnapshotResult.Ignored;
                            }
                            else
                            {
                                // The provider's exception is kept as the inner exception under
                                // the crash-consistent code.
                                jobBackupParameter.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(
                                    DateTime.Now,
                                    new Exception("ALTERR_CRASHCONSISTENT_002", ex),
                                    job.ID);
                                jobBackupParameter.SnapshotErrorMessage.Severity = ErrorMessageSeverity.Info;
                                jobBackupParameter.SnapshotErrorMessage.HidePopup = shouldIgnore;
                                jobBackupParameter.SnapshotResult = SnapshotResult.Crashconsistent;
                            }

                            logger.Trace(logFunctionName,
                                "Controller: Doing VSS Work.  Got VSS Data from Provider.  CRASH CONSISTENT VM.  JobID: " +
                                job.ID);
                        }
                        else if (vssFailedList.Contains(job.VirtualMachineSystemId, StringComparer.OrdinalIgnoreCase))
                        {
                            // A VM in vssFailedList, compared case-insensitively, is marked
                            // Ignored and goes on to have its source files added below, like the
                            // other Ignored results.
                            jobBackupParameter.SnapshotResult = SnapshotResult.Ignored;

                            logger.Trace(logFunctionName,
                                "Controller: Doing VSS Work.  Got VSS Data from Provider.  SUCCESSFUL VM.  JobID: " +
                                job.ID);
                        }
                        else
                        {
                            // A VM missing from all of the provider's outputs gets Error with its
                            // own code.
                            jobBackupParameter.SnapshotResult = SnapshotResult.Error;

                            var ex = new Exception("ALTERR_HYPERVVSSCONTROLLERCOMMON_004");

                            jobBackupParameter.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(
                                DateTime.Now, ex, job.ID);

                            logger.Trace(logFunctionName,
                                "Controller: Doing VSS Work.  Got VSS Data from Provider.  UNSPECIFIED ERROR.  JobID: " +
                                job.ID, ex);
                        }

                        #endregion

                        // Only Ignored and Crashconsistent jobs go on to source file collection;
                        // Failed and Error jobs keep whatever BackupSourceFiles they already had.
                        if (jobBackupParameter.SnapshotResult != SnapshotResult.Ignored &&
                            jobBackupParameter.SnapshotResult != SnapshotResult.Crashconsistent)
                            continue;

                        #region Add source files

                        // The first descriptor whose VmId matches, case-insensitively, is used and
                        // the break skips the rest; if none matches, BackupSourceFiles is left
                        // unchanged.
                        foreach (var vssVm in vssVmList)
                        {
                            if (!vssVm.VmId.Equals(job.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
                                continue;

                            // Replaced rather than appended to, so earlier contents are never
                            // mixed with this snapshot's files.
                            jobBackupParameter.BackupSourceFiles = new List<BackupSourceFile>();

                            foreach (var fileDetails in vssVm.FileLocationDetails)
                            {
                                // Each file location becomes one entry: SourcePath and
                                // PlatformPath both take the original path, VssPath points into
                                // the shadow copy, and the VMware fields are fixed to false and
                                // null.
                                jobBackupParameter.BackupSourceFiles.Add(new BackupSourceFile
                                {
                                    IsFileOnClusterSharedVolume =
                                        fileDetails.LocationType == VssLocationType.ClusterSharedVolume,
                                    IsVmwareConfigFile = false,
                                    SourcePath = fileDetails.OriginalFilePath,
                                    PlatformPath = fileDetails.OriginalFilePath,
                                    VmwareConfigFile = null,
                                    VssPath = fileDetails.VssFilePath,
                                    LocationType = fileDetails.LocationType,
                                    AddedExclusivelyByVss = fileDetails.AddedExclusivelyByVss,
                                    AutoRecoveryFile = fileDetails.AutoRecoveryFile
                                });
                            }
                            break;
                        }

                        #endregion

                        logger.Trace(logFunctionName,
                            "Controller: Doing VSS Work.  Exiting Method.  JobID: " + job.ID);
                    }
                    catch (Exception e)
                    {
                        // Mirrors the VSS-failure path, marking only this job as Error with the
                        // caught exception.
                        var jobBackupParameter = (BackupParameters) job.OperationParameters;
                        jobBackupParameter.SnapshotResult = SnapshotResult.Error;
                        jobBackupParameter.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, e,
                            job.ID);

                        logger.Trace(logFunctionName,
                            "Controller: Doing VSS Work.  Got VSS Data from Provider.  EXCEPTION.  JobID: " + job.ID, e);
                    }
                }
            }

            #endregion

            #endregion
        }

        /// <summary>
        /// Best effort: every exception is caught and logged. On failure the providers may be left
        /// null and startStopRefId may keep its incoming value, and the caller passes both on to
        /// CbtStopSnapshot unchanged. On success, each matching job's CbtChangesets maps drive IDs
        /// to the new change IDs.
        /// </summary>
        static void CbtStartSnapshot(
            IProviderFactory providerFactory,
            JobGroup jobGroup,
            ref ICbtCoreProvider cbtCoreProvider,
            ref ICbtChangesetProvider cbtChangesetProvider,
            ref string startStopRefId,
            ILogProvider logger)
        {
            var logCallerName = typeof (HyperVVssControllerCommon) + ": " + MethodBase.GetCurrentMethod().Name;

            try
            {
                logger.Trace(logCallerName, "Controller [CBT]: Checking if cbt driver installation is required...");
                // Runs on every call, so the driver check repeats on each shadow copy attempt.
                providerFactory.CbtDriverInstaller.InstallIfRequired(
                    providerFactory.ProfileFolderProvider.OverrideFolderParent, logger);
                logger.Trace(logCallerName, "Controller [CBT]: Done checking if cbt driver installation required");

                var trackingFolderPath = providerFactory.ProfileFolderProvider.CbtTrackingFolder;

                // A non-empty TempFolderOverride moves tracking into a CBT tracking folder below
                // that path instead of the profile's default.
                if (!String.IsNullOrEmpty(providerFactory.ProfileFolderProvider.TempFolderOverride))
                {
                    trackingFolderPath = Paths.Combine(providerFactory.ProfileFolderProvider.TempFolderOverride,
                        FileAndFolderNames.CbtTrackingFolder);
                    logger.Trace(logCallerName, $"Controller [CBT]: Override CBT Tracking Path path set to {trackingFolderPath}");
                }

                try
                {
                    logger.Trace(logCallerName, "Getting CBT providers...");
                    providerFactory.GetCbtProviders(trackingFolderPath, out cbtCoreProvider, out cbtChangesetProvider);
                }
                catch (Exception e)
                {
                    // Both providers are nulled, so the guard below and CbtStopSnapshot skip all
                    // CBT work for this attempt.
                    logger.Trace(logCallerName, "GetCbtProviders", e);
                    cbtChangesetProvider = null;
                    cbtCoreProvider = null;
                }

                // Both providers must exist and be unfaulted before any CBT call is made.
                if (cbtCoreProvider != null && cbtChangesetProvider != null &&
                    !cbtCoreProvider.FaultedState && !cbtChangesetProvider.FaultedState)
                {
                    Dictionary<String, List<String>> vmwIdDriveIdDictionary;
                    logger.Trace(logCallerName, "Controller [CBT]: PreprocessVirtualDisksForCbt");
                    // Fills the VM-to-drive map that StartSnapshot consumes; FaultedState is
                    // checked again afterwards because this call can leave the core provider
                    // faulted.
                    cbtCoreProvider.PreprocessVirtualDisksForCbt(jobGroup, out vmwIdDriveIdDictionary);

                    if (!cbtCoreProvider.FaultedState)
                    {
                        logger.Trace(logCallerName, "Controller [CBT]: Starting snapshot");

                        Dictionary<String, KeyValuePair<String, String>> changeIdVmwIdDriveIdDictionary = null;
                        // On success, startStopRefId holds the reference for CbtStopSnapshot, and
                        // each dictionary entry maps a change ID to a (VM ID, drive ID) pair.
                        if (cbtChangesetProvider.StartSnapshot(vmwIdDriveIdDictionary, trackingFolderPath, ref startStopRefId,
                            ref changeIdVmwIdDriveIdDictionary))
                        {
                            logger.Trace(logCallerName,
                                $"Controller [CBT]: Started snapshot reference ID: {startStopRefId}");

                            //Put the change IDs in the job parameters so that they are passed to base and job machine controllers
                            lock (jobGroup.JobList)
                            {
                                logger.Trace(logCallerName,
                                    $"[CBT] Adding CBT changesets for jobs. Total count = {changeIdVmwIdDriveIdDictionary.Count}");
                                foreach (var job in jobGroup.JobList)
                                {
                                    logger.Trace(logCallerName,
                                        $"[CBT] Processing {job.VirtualMachineSystemId} ({job.VmName})");
                                    var jobParams = (BackupParameters)job.OperationParameters;

                                    foreach (var kvp in changeIdVmwIdDriveIdDictionary)
                                    {
                                        // Entries are matched to the job by VM ID,
                                        // case-insensitively; entries for other VMs are passed
                                        // over.
                                        if (kvp.Value.Key.Equals(job.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase))
                                        {
                                            string existingChangeId;

                                            // A drive already present, for example from an earlier
                                            // attempt in the retry loop, is overwritten. Example:
                                            // attempt 1 stores D1→c1 and attempt 2 stores D1→c2,
                                            // so the last attempt's change ID wins.
                                            if (jobParams.CbtChangesets.TryGetValue(kvp.Value.Value, out existingChangeId))
                                            {
                                                logger.Trace(logCallerName,
                                                    $"[CBT] DriveId exists already (vss retry?), modifying CBT changeset from {existingChangeId} to {kvp.Key} for drive {kvp.Value.Value}");
                                                jobParams.CbtChangesets[kvp.Value.Value] = kvp.Key;
                                            }
                                            else
                                            {
                                                logger.Trace(logCallerName,
                                                    $"[CBT] Adding CBT changeset: {kvp.Key} for drive {kvp.Value.Value}");
                                                jobParams.CbtChangesets.Add(kvp.Value.Value, kvp.Key);
                                            }
                                        }
                                        logger.Trace(logCallerName,
                                            $"[CBT] Finished processing {job.VirtualMachineSystemId} ({job.VmName})");
                                    }
                                }
                            }
                        }
                        else
                        {
                            logger.Trace(logCallerName,
                                "Cannot start snapshot");
                        }
                    }
                    else
                    {
                        logger.Trace(logCallerName,
                            "One or more CBT providers is null or in a faulted state AFTER PreprocessVirtualDisksForCbt");
                    }
                }
                else
                {
                    logger.Trace(logCallerName,
                        "One or more CBT providers is null or in a faulted state");
                }
            }
            catch (Exception e)
            {
                logger.Trace(logCallerName,
                    String.Format("CBT EXCEPTION"), e);
            }
        }

        /// <summary>
        /// Stops the CBT snapshot begun by CbtStartSnapshot under the same null and fault guard,
        /// and catches and logs every exception. The dictionary returned by StopSnapshot is not
        /// used.
        /// </summary>
        static void CbtStopSnapshot(
            ICbtCoreProvider cbtCoreProvider,
            ICbtChangesetProvider cbtChangesetProvider,
            string startStopRefId,
            ILogProvider logger)
        {
            var logCallerName = typeof (HyperVVssControllerCommon) + ": " + MethodBase.GetCurrentMethod().Name;

            try
            {
                if (cbtCoreProvider != null && cbtChangesetProvider != null &&
                    !cbtCoreProvider.FaultedState && !cbtChangesetProvider.FaultedState)
                {
                    logger.Trace(logCallerName,
                        "Controller [CBT]: Waiting for cbt queue to drain");
                    // The CBT queue is drained before StopSnapshot is called with the reference ID
                    // from the start call.
                    cbtCoreProvider.WaitForCbtQueueDrain();

                    logger.Trace(logCallerName,
                        "Controller [CBT]: Stopping snapshot: " + startStopRefId);
                    Dictionary<String, KeyValuePair<String, String>> changeIdVmwIdDriveId = null;
                    if (cbtChangesetProvider.StopSnapshot(startStopRefId, out changeIdVmwIdDriveId))
                    {
                        logger.Trace(logCallerName,
                            "Controller [CBT]: Stopped snapshot: " + startStopRefId);
                    }
                    else
                    {
                        logger.Trace(logCallerName,
                            "Cannot stop snapshot");
                    }
                }
                else
                {
                    logger.Trace(logCallerName,
                        "One or more CBT providers is null or in a faulted state");
                }
            }
            catch (Exception e)
            {
                logger.Trace(logCallerName,
                    String.Format("CBT EXCEPTION"), e);
            }
        }

        /// <summary>
        /// Called with true before each retry wait. With EarlySnapshotRequired, only the group's
        /// flag is set. Otherwise the progress override changes only when the controller is the
        /// concrete BaseGroupOperationController; any other implementation is left untouched.
        /// Failures are logged and never thrown.
        /// </summary>
        static void ToggleShadowCopyRetryModeProgress(JobGroup jobGroup,
            IGroupOperationController baseGroupOperationController,
            bool retryMode, ILogProvider logger)
        {
            try
            {
                if (jobGroup.EarlySnapshotDetails.EarlySnapshotRequired)
                {
                    jobGroup.EarlySnapshotDetails.EarlySnapshotWaitForRetryMode = retryMode;
                }
                else if (baseGroupOperationController is BaseGroupOperationController)
                {
                    var baseGroupOperationControllerTyped = (BaseGroupOperationController) baseGroupOperationController;
                    // Retry mode shows the retry code and allows abort, which is what lets the
                    // one-second poll in PeformVss see an abort; normal mode disallows it.
                    if (retryMode)
                    {
                        baseGroupOperationControllerTyped.GroupProgressOverride.CurrentSubOperationCode =
                            "RETRY_SHADOW_COPY";
                        baseGroupOperationControllerTyped.GroupProgressOverride.ShowMarquee = true;
                        baseGroupOperationControllerTyped.GroupProgressOverride.AllowAbort = true;
                    }
                    else
                    {
                        baseGroupOperationControllerTyped.GroupProgressOverride.CurrentSubOperationCode = "SHADOW_COPY";
                        baseGroupOperationControllerTyped.GroupProgressOverride.ShowMarquee = true;
                        baseGroupOperationControllerTyped.GroupProgressOverride.AllowAbort = false;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Trace(MethodBase.GetCurrentMethod().Name,
                    "Controller: Doing VSS Work.  Cannot toggle VSS Retry Status.", e);
            }
        }

        /// <summary>
        /// Releases the group's shadow copy only after the sync provider reports that every job
        /// using it has finished; otherwise it returns without releasing. Cancelled jobs are
        /// included in the VM list here, unlike in PeformVss.
        /// </summary>
        public static void ReleaseVss(IProviderFactory providerFactory, JobGroup jobGroup, ILogProvider logger)
        {
            if (logger == null)
                logger = new BlankLogProvider();

            var logFunctionName = typeof (HyperVVssControllerCommon) + "." + MethodBase.GetCurrentMethod().Name;

            logger.Trace(logFunctionName, "Controller: Starting ReleaseVss Work.  JobGroupID: " + jobGroup.ID);

            // Only logs; execution still goes on to the job-completion check below.
            if (string.IsNullOrEmpty(jobGroup.EarlySnapshotDetails?.SnapshotIdentifier))
            {
                logger.Trace(logFunctionName,
                    $"There is no need to release shadowcopy because the snapshot identifier is NULL");
            }

            // Check if the snapshot is still needed, if it is skip the release
            lock (jobGroup.JobList)
            {
                var jobIds = jobGroup.JobList.Select(job => job.ID).ToList();

                bool release;
                // A false return means the check itself failed, and release == false means other
                // jobs still use the snapshot; either way nothing is released.
                if (!providerFactory.VssReleaseSyncProvider.JobsCompleted(jobIds, out release))
                {
                    logger.Trace(logFunctionName,
                        $"Shadow copy cannot be released at this stage as Jobs Completed call was not successful");
                    return;
                }

                if (!release)
                {
                    logger.Trace(logFunctionName,
                        $"Shadow copy cannot be released at this stage as there are still jobs using the snapshot id");
                    return;
                }
            }

            #region Build VM List

            var vmList = new List<VirtualMachine>();

            lock (jobGroup.JobList)
            {
                foreach (var job in jobGroup.JobList)
                {
                    if (job.PreloadedConfig == null)
                        throw new Exception("ALTERR_HYPERVVSSCONTROLLERCOMMON_006");

                    var backupPreloadedConfig = (BackupPreloadedConfig) job.PreloadedConfig;

                    logger.Trace(logFunctionName,
                        "Controller: Doing VSS Work.  Adding VM: " + backupPreloadedConfig.VirtualMachine.ID);

                    vmList.Add(backupPreloadedConfig.VirtualMachine);
                }
            }
            logger.Trace(logFunctionName, "Controller: Doing VSS Work.  Built VM List.");

            #endregion

            #region Release VSS

            var logPath = providerFactory.GetVssLogPath("RELEASE");

            logger.Trace(logFunctionName, "Vss log file to use = " + logPath);

            // Override paths are empty because only the release is performed.
            var vssBackupProvider = providerFactory.GetVssBackupProviderInstance(vmList, logger, logPath, "", "", "");

            // SortedList.Add throws ArgumentException on a duplicate key, so two jobs with the
            // same VirtualMachineSystemId stop the release before ReleaseShadow. Example: vm1
            // Success and vm2 Failed give {vm1: true, vm2: false}.
            SortedList<string, bool> vmWasConsistent = new SortedList<string, bool>();
            foreach (var job in jobGroup.JobList)
            {
                logger.Trace(logFunctionName,
                    $"Adding " + (job.OperationResult.JobResult == BaseResult.Success ? "SUCCESS" : "FAIL") +
                    " for: " + job.VirtualMachineSystemId);
                vmWasConsistent.Add(job.VirtualMachineSystemId, job.OperationResult.JobResult == BaseResult.Success);
            }

            logger.Trace(logFunctionName,
                $"Releasing Shadow Copy: " + jobGroup.EarlySnapshotDetails?.SnapshotIdentifier);

            // Filled by ReleaseShadow but never read.
            SortedList<string, bool> unusedOutputList;

            // A null EarlySnapshotDetails is passed on as an empty identifier.
            vssBackupProvider.ReleaseShadow(jobGroup.EarlySnapshotDetails == null ? "" : jobGroup.EarlySnapshotDetails.SnapshotIdentifier,
                vmWasConsistent, out unusedOutputList);

            logger.Trace(logFunctionName,
                $"Released Shadow Copy: " + jobGroup.EarlySnapshotDetails?.SnapshotIdentifier);

            #endregion
        }
    }
}
