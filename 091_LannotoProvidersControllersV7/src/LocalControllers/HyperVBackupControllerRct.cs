/*
 * Runs a Hyper-V VM backup through the RCT provider and a production checkpoint, in place of a VSS
 * snapshot. PlatformSpecificPreBackupCalls checks the configuration version and destroys leftover
 * checkpoints. It then takes a new checkpoint, application-consistent with a crash-consistent
 * fallback, and rebuilds the source file list from that checkpoint's disks and config files.
 * HandleCbtLogic picks, for each disk, whether to read changed blocks, active areas or the whole
 * disk, and records the choice in backupTypeDecisions; CreateSourceDescriptor and
 * SetTotalFilesProgress later read it back. At release, a successful job turns the checkpoint into
 * a reference point, stores the new change ids and prunes old reference points, while any other
 * result destroys the checkpoint. productionCheckPointId links these stages: it is set when the
 * checkpoint succeeds and read by every later RCT query.
 */
using System;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.HyperV.Checkpoints;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Vss;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.ControllersV7.Helpers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Resources.Strings;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Lannoto.Providers.ControllersV7.LocalControllers
{
    public class HyperVBackupControllerRct : HyperVBackupController
    {
        /// <summary>
        /// Decision for each disk, keyed by source path. HandleCbtLogic writes each entry once with
        /// Add, which throws on a duplicate key. CreateSourceDescriptor reads it with the indexer,
        /// so a disk with no decision raises KeyNotFoundException there.
        /// </summary>
        private readonly SortedList<string, CbtDecision2016> backupTypeDecisions;
        /// <summary>
        /// Created once in the constructor, using the controller's logger. Every checkpoint,
        /// disk-path, change-tracking and reference-point call in this class goes through it.
        /// </summary>
        private readonly IRctUtilities rctProvider;
        /// <summary>
        /// Stays empty until a production checkpoint succeeds. While it is empty,
        /// GenerateVmConfigFilesToBackup throws and PlatformSpecificReleaseOperations returns
        /// without touching the VM. Once set, it is the reference for the disk tree query and for
        /// the RCT change queries.
        /// </summary>
        private string productionCheckPointId = "";
        /// <summary>
        /// Maps each disk's source path (key) to its platform path (value) as seen through the
        /// production checkpoint. It is filled by GetBackupSourceFilesPostSnapshot.
        /// </summary>
        private Dictionary<string, string> virtualDiskTree;

        /// <summary>
        /// Passes all arguments to the base controller. It then creates the empty decision table
        /// and the RCT provider, which every later step depends on.
        /// </summary>
        public HyperVBackupControllerRct(Job job, IProviderFactory providerFactory, ILogProvider logProvider, bool remote, string remoteInvokerAddress = "") : base(job, providerFactory, logProvider, remote, remoteInvokerAddress)
        {
            backupTypeDecisions = new SortedList<string, CbtDecision2016>();
            rctProvider = ProviderFactory.GetRctUtilities(Logger);
        }

        /// <summary>
        /// Intentionally does nothing here, because in this controller
        /// BackupParameters.SnapshotResult is set by PerformProductionCheckpoint.
        /// </summary>
        protected override void HandleVssResult()
        {
        }

        protected override void InitialiseParameters()
        {
            base.InitialiseParameters();
            // Entries that already carry a VssPath keep it. Only empty ones fall back to the
            // source path, so later reads always have a non-empty path to open.
            BackupParameters.BackupSourceFiles.ForEach(file =>
            {
                if (string.IsNullOrEmpty(file.VssPath))
                    file.VssPath = file.SourcePath; // always set this for RCT controller.
            });
        }

        /// <summary>
        /// Must run after PerformProductionCheckpoint, because the disk tree is requested for
        /// productionCheckPointId. Each disk becomes a local-volume source file whose source path
        /// and VssPath are the dictionary key and whose platform path is the value. Later per-path
        /// lists and decisions are keyed by source path, so a disk already in the list aborts the
        /// backup with ALTERR_RCTCONTROLLER_414.
        /// </summary>
        private void GetBackupSourceFilesPostSnapshot()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Getting backup source files", null);
            virtualDiskTree = rctProvider.GetVhdPathDetailsForVM(VirtualMachine.VirtualMachineSystemId, productionCheckPointId);

            foreach (var virtualDisk in virtualDiskTree)
            {
                if (BackupParameters.BackupSourceFiles.Any(f => f.SourcePath == virtualDisk.Key))
                    throw new Exception("ALTERR_RCTCONTROLLER_414");

                BackupParameters.BackupSourceFiles.Add(new BackupSourceFile
                {
                    IsFileOnClusterSharedVolume = false,
                    IsVmwareConfigFile = false,
                    SourcePath = virtualDisk.Key,
                    PlatformPath = virtualDisk.Value,
                    VmwareConfigFile = null,
                    VssPath = virtualDisk.Key,
                    LocationType = VssLocationType.LocalVolume,
                    AddedExclusivelyByVss = false,
                    AutoRecoveryFile = false
                });
            }
        }

        private void UpdateSourceFilesVssPathsAndCleanup(string exportFolder, List<string> TempFilesList)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Updating config Vss Paths...");
            var locationsToCleanup = new List<BackupSourceFile>();

            foreach (var file in BackupParameters.BackupSourceFiles)
            {
                if (SourceFileTypes.IsHyperV2016VmFile(file.SourcePath))
                {
                    var fileName = Paths.GetFileName(file.SourcePath);
                    var configFolderName = Paths.GetFileName(Paths.GetDirectoryName(file.SourcePath));

                    var expectedPath = Paths.CombineMultiple(exportFolder, configFolderName, fileName);
                    var pathLoc = TempFilesList.IndexOf(expectedPath);

                    if (pathLoc >= 0)
                    {
                        file.VssPath = TempFilesList[pathLoc];
                    }
                    else
                    {
                        Log(methodName, $"Removing file from backup list {expectedPath}");
                        locationsToCleanup.Add(file);
                    }
                }
            }
            Log(methodName, "Done updating config Vss Paths");

            locationsToCleanup.ForEach(x => BackupParameters.BackupSourceFiles.Remove(x));
            Log(methodName, $"Cleaned up {locationsToCleanup.Count} files");
        }

        /// <summary>
        /// Accepts configuration versions 8 through 253 inclusive. For example, 7 or 254 logs the
        /// value and throws ALTERR_RCTCONTROLLER_019. It runs first in the pre-backup sequence, so
        /// an unsupported VM fails before any checkpoint is touched.
        /// </summary>
        private void VerifyConfigurationVersion()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Checking configuration version...");

            var configVersion = rctProvider.GetVmConfigurationVersion(VirtualMachine.VirtualMachineSystemId);
            if (configVersion > 253 || configVersion < 8)
            {
                Log(methodName, "Configuration version is not supported: " + configVersion);
                throw new Exception("ALTERR_RCTCONTROLLER_019");
            }
            Log(methodName, "Checked configuration version: " + configVersion);
        }

        /// <summary>
        /// For each leftover snapshot the provider reports, it reads the VM's current disk paths
        /// and ids, destroys the snapshot by its Value, and waits for the resulting merge before
        /// moving to the next one. Any failure, including the inner ALTERR_RCTCONTROLLER_013 and
        /// _018 errors, is wrapped in ALTERR_RCTCONTROLLER_010 and stops the backup.
        /// </summary>
        private void PerformProductionCheckpointCleanup()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            using (Logger.TraceRegion(this, MethodBase.GetCurrentMethod(), "Checkpoint Cleanup"))
            {
                Log(methodName, "Starting checkpoint cleanup");
                try
                {
                    var snapshotsToCleanup = rctProvider.GetSnapshotsToCleanup(VirtualMachine.VirtualMachineSystemId);
                    Log(methodName, string.Format("{0} checkpoints to  cleanup", snapshotsToCleanup.Count));

                    Exception exception;
                    foreach (var snapshotInfo in snapshotsToCleanup)
                    {
                        Log(methodName, string.Format("Checkpoint cleanup {0} :: {1}", snapshotInfo.Key, snapshotInfo.Value));
                        Exception error;
                        // This is read before DestroySnapshot on purpose. These paths are the
                        // baseline that WaitForMergeToFinish compares against to see that the
                        // merge has replaced them.
                        var diskListWithIds = rctProvider.GetDiskPathsIdsForVm(VirtualMachine.VirtualMachineSystemId, out error);
                        if (error != null) throw new Exception("ALTERR_RCTCONTROLLER_013", error);

                        rctProvider.DestroySnapshot(VirtualMachine.VirtualMachineSystemId, snapshotInfo.Value, out exception);
                        Log(methodName, string.Format("Done snapshot cleanup {0} :: {1}", snapshotInfo.Key, snapshotInfo.Value));
                        if (exception != null)
                        {
                            Log(methodName, "Error occured during cleanup", exception);
                            throw new Exception("ALTERR_RCTCONTROLLER_018", exception);
                        }
                        List<string> newDiskList;
                        // The dictionary values (paths) become the baseline list and the keys
                        // (disk ids) are the ids to re-resolve. The call blocks until the merge
                        // ends and the ids map to new paths, or until the configured timeout
                        // passes.
                        WaitForMergeToFinish(diskListWithIds.Select(d => d.Value).ToList(), diskListWithIds.Select(x => x.Key).ToList(), out newDiskList);
                    }
                    Log(methodName, "Finished checkpoint cleanup");
                }
                catch (Exception ex)
                {
                    throw new Exception("ALTERR_RCTCONTROLLER_010", ex);
                }
            }
        }

        /// <summary>
        /// Chooses the consistency level and records the outcome in BackupParameters. SkipVss, or a
        /// VM state of Other, goes straight to a crash-consistent checkpoint with result Success.
        /// Any other state tries application-consistent first, and on failure retries
        /// crash-consistent with result FailedButContinueCrashConsistent plus a warning. Any other
        /// failure, including GetVMState, sets Failed and throws ControllerException. It returns
        /// the UTC creation time, which becomes VersionTime.
        /// </summary>
        private DateTime PerformProductionCheckpoint()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            try
            {
                bool attemptCrashConsistent;

                if (VirtualMachine.BackupSettings.SkipVss)
                {
                    Log(methodName, "VM has SkipVss...Performing Crash Consistent Checkpoint");
                    attemptCrashConsistent = true;
                }
                else
                {
                    Log(methodName, "Checking VM State");
                    var vmState = rctProvider.GetVMState(VirtualMachine.VirtualMachineSystemId);
                    Log(methodName, "VM State: " + vmState);

                    // Only VirtualMachineState.Other forces the crash-consistent path. Every other
                    // state attempts application consistency first.
                    attemptCrashConsistent = vmState == VirtualMachineState.Other;

                    if (attemptCrashConsistent)
                    {
                        Log(methodName, "VM is in saved state...Performing Crash Consistent Checkpoint");
                    }
                }

                if (attemptCrashConsistent)
                {
                    var snapShotVersion = PerformProductionCheckpoint(BackupConsistencyLevel.CrashConsistent);
                    BackupParameters.SnapshotResult = SnapshotResult.Success;
                    Log(methodName, "Crash Consistent Checkpoint Done");
                    return snapShotVersion;
                }

                Log(methodName, "Crash Consistent not forced");

                // This catch covers only the application-consistent attempt. If the
                // crash-consistent retry below throws, that exception reaches the outer catch and
                // fails the backup.
                try
                {
                    Log(methodName, "Performing Application Consistent Checkpoint");

                    var snapShotVersion = PerformProductionCheckpoint(BackupConsistencyLevel.ApplicationConsistent);
                    BackupParameters.SnapshotResult = SnapshotResult.Success;
                    Log(methodName, "Application Consistent Checkpoint done");
                    return snapShotVersion;
                }
                catch (Exception ex)
                {
                    Log(methodName, "Application Consistent Checkpoint Failed: " + ex.Message);
                    Log(methodName, "Application Consistent Checkpoint Failed: Trying Crash Consistent Checkpoint");

                    var snapShotVersion = PerformProductionCheckpoint(BackupConsistencyLevel.CrashConsistent);

                    // The backup continues on the crash-consistent checkpoint.
                    // ALTERR_RCTCONTROLLER_011 is added as a warning and the warning icon is
                    // raised, instead of the job failing.
                    BackupParameters.SnapshotResult = SnapshotResult.FailedButContinueCrashConsistent;
                    Log(methodName, "Crash Consistent Checkpoint done...setting warning");
                    BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                        new Exception("ALTERR_RCTCONTROLLER_011"), Job.ID,
                        ErrorMessageOperationType.Backup, ErrorMessageSeverity.Warning);
                    AddErrorMessage(BackupParameters.SnapshotErrorMessage);
                    WarningIcon = true;

                    return snapShotVersion;
                }
            }
            catch (Exception ex)
            {
                // This is reached when the crash-consistent checkpoint itself fails, when a forced
                // crash-consistent attempt fails, or when reading the VM state fails. The stored
                // SnapshotErrorMessage is also the message carried by the ControllerException.
                Log(methodName, "ERROR WHILE TAKING PRODUCTION CHECKPOINT", ex);
                BackupParameters.SnapshotResult = SnapshotResult.Failed;
                BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                    new Exception("ALTERR_RCTCONTROLLER_012", ex), Job.ID,
                    ErrorMessageOperationType.Backup, ErrorMessageSeverity.Error);
                throw new ControllerException(BaseResult.Fail, BackupParameters.SnapshotErrorMessage);
            }
        }

        /// <summary>
        /// Creates a checkpoint at the given level and throws ALTERR_RCTCONTROLLER_002 on a
        /// provider error. productionCheckPointId is assigned only after success, so a failed
        /// attempt leaves the previous value in place. ToUniversalTime treats a time of Unspecified
        /// kind as local.
        /// </summary>
        private DateTime PerformProductionCheckpoint(BackupConsistencyLevel consistencyLevel)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "PERFORMING " + consistencyLevel + " PRODUCTION CHECKPOINT...");
            string checkpointId; DateTime checkpointCreationTime;
            Exception error;
            rctProvider.CreateVmProductionCheckpoint(VirtualMachine.VirtualMachineSystemId, consistencyLevel, out checkpointId, out checkpointCreationTime, out error);

            if (error != null) throw new Exception("ALTERR_RCTCONTROLLER_002", error);

            productionCheckPointId = checkpointId;

            Log(methodName, "PERFORMED " + consistencyLevel + " PRODUCTION CHECKPOINT");
            return checkpointCreationTime.ToUniversalTime();
        }

        /// <summary>
        /// Requires a checkpoint id, otherwise it throws ALTERR_RCTCONTROLLER_014. It returns the
        /// config file paths the provider reports for that checkpoint, and wraps a provider error
        /// in ALTERR_RCTCONTROLLER_009.
        /// </summary>
        private List<string> GenerateVmConfigFilesToBackup()
        {
            if (string.IsNullOrEmpty(productionCheckPointId))
                throw new Exception("ALTERR_RCTCONTROLLER_014");

            string[] configFilesForBackup;
            Exception exception;
            rctProvider.GetVmProductionCheckpointFiles(VirtualMachine.VirtualMachineSystemId, productionCheckPointId, out configFilesForBackup, out exception);

            if (exception != null) throw new Exception("ALTERR_RCTCONTROLLER_009", exception);

            return configFilesForBackup.ToList();
        }

        /// <summary>
        /// Each checkpoint config path is added as a local-volume source file whose source,
        /// platform and VSS paths are all the same. The paths are also returned so the caller can
        /// add them to tempConfigFiles for SaveConfigFiles. An empty result adds nothing and
        /// returns an empty list.
        /// </summary>
        private List<string> GetProductionSnapshotConfigFiles()
        {
            var tempPaths = GenerateVmConfigFilesToBackup();

            if (tempPaths != null && tempPaths.Count > 0)
            {
                for (var counter = 0; counter < tempPaths.Count; counter++)
                    BackupParameters.BackupSourceFiles.Add(new BackupSourceFile
                    {
                        IsFileOnClusterSharedVolume = false,
                        IsVmwareConfigFile = false,
                        SourcePath = tempPaths[counter],
                        PlatformPath = tempPaths[counter],
                        VmwareConfigFile = null,
                        VssPath = tempPaths[counter],
                        LocationType = VssLocationType.LocalVolume,
                        AddedExclusivelyByVss = false,
                        AutoRecoveryFile = false
                    });
                return tempPaths;
            }
            return new List<string>(0);
        }

        /// <summary>
        /// Failure here is not fatal. The error is traced as a warning and the state falls back to
        /// VirtualMachineState.Other.
        /// </summary>
        private void FillVmStateForBackupData()
        {
            try
            {
                BackupParameters.VirtualMachineState = rctProvider.GetVMState(VirtualMachine.VirtualMachineSystemId);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "VM State: " + BackupParameters.VirtualMachineState);
            }
            catch (Exception ex)
            {
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Unable to GET VM State", ex);
                BackupParameters.VirtualMachineState = VirtualMachineState.Other;
            }
        }

        /// <summary>
        /// The order matters. The version check comes first, then leftover checkpoints are
        /// destroyed, then the state is read, and only then is the new checkpoint taken. Disk and
        /// config source files are gathered after it because both queries need
        /// productionCheckPointId. The run ends by refusing a version time that is not later than
        /// the last successful backup.
        /// </summary>
        protected override void PlatformSpecificPreBackupCalls()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Starting platform specific calls...");
            ProgressObject.CurrentSubOperationCode = "SHADOW_COPY";
            SetProgressObject(ProgressObject, false);

            VerifyConfigurationVersion();

            PerformProductionCheckpointCleanup();

            FillVmStateForBackupData();

            // The list is replaced, so any source files set up by the base InitialiseParameters
            // are dropped. From here on it holds only checkpoint disks and config files.
            BackupParameters.BackupSourceFiles = new List<BackupSourceFile>();
            BackupParameters.VersionTime = PerformProductionCheckpoint();

            GetBackupSourceFilesPostSnapshot();

            // tempConfigFiles is the list that SaveConfigFiles later filters and uploads.
            tempConfigFiles.AddRange(GetProductionSnapshotConfigFiles());

            foreach (var backupSourceFile in BackupParameters.BackupSourceFiles)
            {
                Log(methodName, "BackupSourceFile: path: " + backupSourceFile.SourcePath);
                Log(methodName, "BackupSourceFile: platform path: " + backupSourceFile.PlatformPath);
                Log(methodName, "BackupSourceFile: vss path: " + backupSourceFile.VssPath);
            }

            Log(methodName, "LastSuccessfulBackupForTimezoneCheck = " + LastSuccessfulBackupForTimezoneCheck.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            Log(methodName, "BackupParameters.VersionTime = " + BackupParameters.VersionTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

            // DateTime.MinValue means there is no earlier successful backup, so the check is
            // skipped. Both times are rebuilt from their components, which drops sub-second parts.
            // For example, a last backup at 10:00:05.900 and a current time of 10:00:05.100 both
            // become 10:00:05, compare as equal, and throw ALTERR_RCTCONTROLLER_016. A last time
            // of 10:00:04 passes. The last time is appended to the error after "|^|".
            if (LastSuccessfulBackupForTimezoneCheck != DateTime.MinValue)
            {
                var lastSuccessfulBackupDateForVeritification = new DateTime(LastSuccessfulBackupForTimezoneCheck.Year, LastSuccessfulBackupForTimezoneCheck.Month, LastSuccessfulBackupForTimezoneCheck.Day, LastSuccessfulBackupForTimezoneCheck.Hour, LastSuccessfulBackupForTimezoneCheck.Minute, LastSuccessfulBackupForTimezoneCheck.Second);
                var currentBackupDateForVerification = new DateTime(BackupParameters.VersionTime.Year, BackupParameters.VersionTime.Month, BackupParameters.VersionTime.Day, BackupParameters.VersionTime.Hour, BackupParameters.VersionTime.Minute, BackupParameters.VersionTime.Second);

                if (lastSuccessfulBackupDateForVeritification.CompareTo(currentBackupDateForVerification) >= 0)
                    throw new Exception("ALTERR_RCTCONTROLLER_016|^|" + LastSuccessfulBackupForTimezoneCheck.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }

            Log(methodName, "BackupParameters: version time: " + BackupParameters.VersionTime.ToLongDateString() + " " +
                            BackupParameters.VersionTime.ToLongTimeString());
            Log(methodName, "BackupParameters: snapshot result: " + BackupParameters.SnapshotResult);

            Log(methodName, "BackupParameters: backup source files count: " + BackupParameters.BackupSourceFiles.Count);
        }

        /// <summary>
        /// Writes into the shared CbtChangeLists and CbtChangeSizes, which CreateSourceDescriptor
        /// and HandleCbtLogic read by source path.
        /// </summary>
        private bool PopulateActiveAreas(BackupFile backupFile)
        {
            return PopulateActiveAreas(backupFile, CbtChangeLists, CbtChangeSizes);
        }

        /// <summary>
        /// Asks VhdUtilities for the disk's allocated areas. Each area is stored as offset to
        /// length, and the sum of the lengths is stored as the file's size under its source path.
        /// For example, areas (0, 4096) and (1048576, 2097152) give a size of 2101248. A null
        /// result returns false so the caller falls back. An empty result succeeds with size 0. Any
        /// exception, such as a source path or offset that is already a key, is logged and returns
        /// false.
        /// </summary>
        private bool PopulateActiveAreas(BackupFile backupFile,
                                         SortedList<string, SortedList<long, long>> changeLists,
                                         SortedList<string, long> changeSizes)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            try
            {
                Log(methodName, "Populating active areas for: " + backupFile.BackupFileName);
                try
                {
                    var numChanges = 0;
                    var allocatedAreas = ProviderFactory.VhdUtilities.GetAllocatedAreas(backupFile.SourceFilePath, Logger);

                    //Ensures fallback to previously reliable loop
                    if (allocatedAreas == null)
                    {
                        Log(methodName, "GetAllocatedAreas could not calculate active areas for disk");
                        return false;
                    }

                    long activeLength = 0;
                    var thisChangeList = new SortedList<long, long>();
                    Log(methodName, "Offset, Length");
                    foreach (var area in allocatedAreas)
                    {
                        numChanges++;
                        thisChangeList.Add((long)area.Item1, (long)area.Item2);
                        Log(methodName, string.Format("{0}, {1}", (long)area.Item1, (long)area.Item2));
                        activeLength += (long)area.Item2;
                    }

                    changeLists.Add(backupFile.SourceFilePath, thisChangeList);
                    changeSizes.Add(backupFile.SourceFilePath, activeLength);
                    if (numChanges == 0)
                    {
                        Log(methodName, "No active areas");
                    }
                    Log(methodName, "Completed adding: " + numChanges + " active areas for total active size: " + activeLength);
                }
                finally
                {
                    // This runs on every exit from the inner block, including the early false
                    // return and exceptions.
                    Log(methodName, "Finished Populating active areas for: " + backupFile.BackupFileName);
                }
                Log(methodName, "Returning success active areas");
                return true;
            }
            catch (Exception ex)
            {
                Log(methodName, "Cannot get changed blocks for VHD: " + backupFile.SourceFilePath, ex);
            }
            return false;
        }

        /// <summary>
        /// Queries RCT changes between the file's PreviousChangeId and the current production
        /// checkpoint. Offsets and lengths arrive as two parallel collections walked in step,
        /// stopping at the end of the shorter one. Each value is cast with checked, so one above
        /// long.MaxValue raises OverflowException. That exception, a provider error
        /// (ALTERR_RCTCONTROLLER_003) or a duplicate key is logged and returns false instead of
        /// propagating.
        /// </summary>
        private bool PopulateChangedBlocks(BackupFile backupFile)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            try
            {
                Log(methodName, "Populating changed blocks for: " + backupFile.BackupFileName + " with reference point to use = " + backupFile.PreviousChangeId);
                try
                {
                    var numChanges = 0;

                    ICollection<ulong> rctOffsetsList, rctLengthsList;
                    ulong baseUv;
                    Exception exception;
                    rctProvider.GetRctChangesForDisk(backupFile.SourceFilePath, 
                                                     backupFile.OriginalSize, 
                                                     backupFile.PreviousChangeId, 
                                                     productionCheckPointId, 
                                                     out rctOffsetsList,
                                                     out rctLengthsList, 
                                                     out baseUv, 
                                                     out exception);
                    if (exception != null) throw new Exception("ALTERR_RCTCONTROLLER_003", exception);

                    var iEnumOffsets = rctOffsetsList.GetEnumerator();
                    var iEnumLengths = rctLengthsList.GetEnumerator();

                    long totalChangedLength = 0;

                    var thisChangeList = new SortedList<long, long>();
                    Log(methodName, "Offset, Length");
                    // Offsets become keys, so the change list is ordered by offset. Pairs are
                    // matched by position, meaning the nth offset goes with the nth length.
                    while (iEnumOffsets.MoveNext() && iEnumLengths.MoveNext())
                    {
                        numChanges++;
                        thisChangeList.Add(checked((long)iEnumOffsets.Current), checked((long)iEnumLengths.Current));
                        Log(methodName, string.Format("{0}, {1}", checked((long)iEnumOffsets.Current), checked((long)iEnumLengths.Current)));
                        totalChangedLength += checked((long)iEnumLengths.Current);
                    }

                    CbtChangeLists.Add(backupFile.SourceFilePath, thisChangeList);
                    CbtChangeSizes.Add(backupFile.SourceFilePath, totalChangedLength);
                    if (numChanges == 0)
                    {
                        Log(methodName, "No changes");
                    }
                    Log(methodName, "Completed adding " + numChanges + " changes for total changes " +
                                totalChangedLength);
                }
                finally
                {
                    Log(methodName, "Finished Populating changed blocks for: " + backupFile.BackupFileName +
                                    " with reference point to use = " + backupFile.PreviousChangeId);
                }
                Log(methodName, "Returning success");
                return true;
            }
            catch (Exception ex)
            {
                Log(methodName, "Cannot get changed blocks for VHD: " + backupFile.SourceFilePath, ex);
            }
            return false;
        }

        /// <summary>
        /// Only files that are modified, not excluded and change-block-trackable are considered.
        /// With CBT off, a file gets DisabledOrNotSupported. A full-backup reason gives a Full
        /// decision, with or without active areas. A missing previous change id gives an
        /// Incremental-with-active-areas decision plus warning CBT_001. Available changed blocks
        /// give Incremental. Failed changed blocks give the active-area fallback plus warning
        /// CBT_002. Whenever active areas yield a size, that size replaces OriginalSize and the
        /// history size is recalculated.
        /// </summary>
        protected override void HandleCbtLogic()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Handling Cbt Logic");

            var recalculateBackupSize = false;

            var backupFiles = NewBackupHistoryEntry.Files.Where<BackupFile>(file => !file.Excluded && file.Modified);
            foreach (var backupFile in backupFiles)
            {
                if (!SourceFileTypes.IsFileChangeBlockTrackable(backupFile.SourceFilePath))
                    continue;

                // Cancellation is checked before each disk, so an abort takes effect between disks
                // rather than after the whole loop.
                CheckControllerAbort();

                Log(methodName, "Source Filepath: " + backupFile.SourceFilePath);
                Log(methodName, "Platform Filepath: " + backupFile.PlatformFilePath);
                Log(methodName, "BackupFileName: " + backupFile.BackupFileName);
                Log(methodName, "Previous changeID: " + (backupFile.PreviousChangeId ?? "N/A"));

                // -1 means no new size was found, and OriginalSize is then left unchanged below.
                var originalSize = -1L;
                if (VirtualMachine.BackupSettings.CbtEnabled)
                {
                    if (backupFile.FullBackupReason != FullBackupReason.None)
                    {
                        Log(methodName, "CBT 2016: Full backup");
                        if (PopulateActiveAreas(backupFile))
                        {
                            Log(methodName, "CBT 2016: Full backup: Active Areas available");
                            backupTypeDecisions.Add(backupFile.SourceFilePath, CbtDecision2016.FullUsingActiveAreas);
                            backupFile.CbtStatus = BackupCbtStatus.CbtUsed;
                            // This value is the active-area total that PopulateActiveAreas has
                            // just stored for this path.
                            originalSize = CbtChangeSizes[backupFile.SourceFilePath];
                        }
                        else
                        {
                            Log(methodName, "CBT 2016: Full backup: Active Areas not available");
                            backupTypeDecisions.Add(backupFile.SourceFilePath, CbtDecision2016.FullNotUsingActiveAreas);
                            backupFile.CbtStatus = BackupCbtStatus.CbtUsed;
                        }
                    }
                    else
                    {

                        // Both branches below mark the file FullBackupForced, whether or not
                        // active areas could be read.
                        if (string.IsNullOrEmpty(backupFile.PreviousChangeId)) // RCT cannot be used - Schedule forcing a full backup next time
                        {
                            Log(methodName, "CBT 2016: Previous changeset unavailable");
                            AddCbtWarning(new Exception("ALTERR_RCTCONTROLLER_CBT_001"));
                            if (PopulateActiveAreas(backupFile))
                            {
                                Log(methodName, "CBT 2016: Previous changeset unavailable: Active Areas available");
                                backupTypeDecisions.Add(backupFile.SourceFilePath, CbtDecision2016.IncrementalUsingActiveAreas);
                                backupFile.CbtStatus = BackupCbtStatus.FullBackupForced;
                                originalSize = CbtChangeSizes[backupFile.SourceFilePath];
                            }
                            else
                            {
                                Log(methodName, "CBT 2016: Previous changeset unavailable: Active Areas not available");
                                backupTypeDecisions.Add(backupFile.SourceFilePath, CbtDecision2016.IncrementalNotUsingActiveAreas);
                                backupFile.CbtStatus = BackupCbtStatus.FullBackupForced;
                            }
                        }
                        else
                        {
                            Log(methodName, "CBT 2016: NOT Full backup");
                            if (PopulateChangedBlocks(backupFile))
                            {
                                Log(methodName, "CBT 2016: NOT Full backup: Changed Blocks available");
                                backupTypeDecisions.Add(backupFile.SourceFilePath, CbtDecision2016.Incremental);
                                backupFile.CbtStatus = BackupCbtStatus.CbtUsedIncrementally;

                                //as full backup will not run we need to update the original size for 
                                //the backup file to fix estimated time to complete.
                                var cbtChangeLists = new SortedList<string, SortedList<long, long>>();
                                var cbtChangeSizes = new SortedList<string, long>();

                                //we override the cbtChangeSizes for the active areas here as we don't
                                //want to add the incremental changes to this list below.
                                if (PopulateActiveAreas(backupFile, cbtChangeLists, cbtChangeSizes))
                                {
                                    originalSize = cbtChangeSizes[backupFile.SourceFilePath];
                                }
                            }
                            else
                            {
                                Log(methodName, "CBT 2016: NOT Full backup: Changed Blocks not available");
                                AddCbtWarning(new Exception("ALTERR_RCTCONTROLLER_CBT_002"));
                                // This falls back to the allocated areas of the disk. The status
                                // IncrementalForced distinguishes it from the missing-change-id
                                // case, which uses FullBackupForced.
                                if (PopulateActiveAreas(backupFile))
                                {
                                    Log(methodName, "CBT 2016: NOT Full backup: Active Areas available");

                                    backupTypeDecisions.Add(backupFile.SourceFilePath, CbtDecision2016.IncrementalUsingActiveAreas);
                                    backupFile.CbtStatus = BackupCbtStatus.IncrementalForced;
                                    originalSize = CbtChangeSizes[backupFile.SourceFilePath];
                                }
                                else
                                {
                                    Log(methodName, "CBT 2016: NOT Full backup: Active Areas not available");
                                    backupTypeDecisions.Add(backupFile.SourceFilePath, CbtDecision2016.IncrementalNotUsingActiveAreas);
                                    backupFile.CbtStatus = BackupCbtStatus.IncrementalForced;
                                }
                            }
                        }
                    }

                    Log(methodName, "Updating OriginalFileSize to " + originalSize);
                    // The size is clamped to at least 1. For example, a disk with 0 active bytes
                    // gets OriginalSize 1, while -1 (no size found) leaves the old value.
                    if (originalSize >= 0)
                    {
                        backupFile.OriginalSize = Math.Max(1, originalSize);
                        recalculateBackupSize = true;
                    }
                }
                else
                {
                    Log(methodName, "Cbt is not supported or not available");
                    backupTypeDecisions.Add(backupFile.SourceFilePath, CbtDecision2016.DisabledOrNotSupported);
                    backupFile.CbtStatus = BackupCbtStatus.CbtNotUsed;
                }

                // This indexer lookup cannot fail here, because every branch above has just added
                // this path.
                Log(methodName, "FINAL DECISION FOR DISK = " + backupTypeDecisions[backupFile.SourceFilePath]);
                Log(methodName, "FINAL DECISION FOR BACKUP FILE = " + backupFile.CbtStatus);
            }

            if (recalculateBackupSize)
            {
                // This runs once after the loop and only if at least one file's OriginalSize was
                // changed.
                BackupProvider.CalculateBackupHistoryOriginalSize(NewBackupHistoryEntry);
            }
        }

        /// <summary>
        /// At most one CBT warning is recorded per controller, guarded by AddedCbtWarning. If
        /// CBT_001 is added for one disk, a later CBT_002 for another disk is dropped.
        /// </summary>
        private void AddCbtWarning(Exception ex)
        {
            if (!AddedCbtWarning)
            {
                AddedCbtWarning = true;
                AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, ex, Job.ID, ErrorMessageOperationType.Backup, ErrorMessageSeverity.Warning));
                WarningIcon = true;
            }
        }

        /// <summary>
        /// For Hyper-V disks, the changeRanges argument is ignored and ranges come from this
        /// class's decision. The two active-area decisions set allowOnlyFullBackups. Those two plus
        /// Incremental pass this path's CbtChangeLists entry, and every other decision passes null
        /// so the whole disk is read. For example, Incremental gives allowOnlyFullBackups false
        /// with the changed-block ranges, while FullNotUsingActiveAreas gives false with null.
        /// Hyper-V 2016 VM files always allow only full backups, and anything else goes to the base
        /// class.
        /// </summary>
        protected override SourceDescriptor CreateSourceDescriptor(BackupFile backupFile, SortedList<long, long> changeRanges, bool isFileOnClusterSharedVolume)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Creating Source Descriptor for: " + backupFile.SourceFilePath);

            if (SourceFileTypes.IsFileHyperVDisk(backupFile.SourceFilePath))
            {
                var decision = backupTypeDecisions[backupFile.SourceFilePath];
                var allowOnlyFullBackups = (decision == CbtDecision2016.FullUsingActiveAreas || decision == CbtDecision2016.IncrementalUsingActiveAreas);
                var sendActiveAreasOnly = decision == CbtDecision2016.FullUsingActiveAreas ||
                                          decision == CbtDecision2016.IncrementalUsingActiveAreas ||
                                          decision == CbtDecision2016.Incremental;
                var changeRangesPassed = sendActiveAreasOnly ? CbtChangeLists[backupFile.SourceFilePath] : null;


                // The stream factory passes false as its third argument only for legacy VHD paths.
                return new SourceDescriptor(backupFile, changeRangesPassed, isFileOnClusterSharedVolume, allowOnlyFullBackups, path => VirtualDiskStream.GetVirtualDiskStreamSafe(path, true, !SourceFileTypes.IsHyperVLegacyVHD(path), Logger));
            }
            else if (SourceFileTypes.IsHyperV2016VmFile(backupFile.SourceFilePath))
            {
                return new SourceDescriptor(backupFile, changeRanges, isFileOnClusterSharedVolume, true);
            }
            else
            {
                return base.CreateSourceDescriptor(backupFile, changeRanges, isFileOnClusterSharedVolume);
            }
        }

        /// <summary>
        /// A descriptor with ranges adds only the sum of its range lengths, while one without
        /// ranges adds its full SourceSize. For example, ranges {0: 4096, 8192: 1024} add 5120 to
        /// the total.
        /// </summary>
        protected override void SetTotalFilesProgress()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Setting progress total");
            ProgressObject.Total = 0;

            foreach (var sourceDescriptor in sourceDescriptors)
            {
                if (sourceDescriptor.ChangeRanges != null)
                {
                    var sizeSum = sourceDescriptor.ChangeRanges.Sum(x => x.Value);
                    ProgressObject.Total += sizeSum;
                    Log(methodName, "Adding CBT size of " + sizeSum + " for " + sourceDescriptor.SourcePath);
                }
                else
                {
                    ProgressObject.Total += sourceDescriptor.SourceSize;
                    Log(methodName, "Adding full scan size of " + sourceDescriptor.SourceSize + " for " + sourceDescriptor.SourcePath);
                }
            }

            ProgressObject.Current = 0;
            ProgressObject.ShowMarquee = false;
            SetProgressObject(ProgressObject, false);

            Log(methodName, "Set Progress Total as: " + ProgressObject.Total);
        }

        /// <summary>
        /// Opens the repository and the job's realm, and records the realm path. Each temp file
        /// recognised as a config file is then uploaded under a shortened id derived from its
        /// extension-less name, together with VersionTime and EncKey.
        /// </summary>
        protected override void SaveConfigFiles()
        {
            var repositoryProvider = new RepositoryProvider(BackupLocation, ConfigurationProvider, TemporaryFolderProvider.FolderPath, Logger, FileAndFolderNames.V7BasePath);
            repositoryProvider.Open(FileMode.Open);
            repositoryProvider.SelectRealm(RealmId, FileMode.Open);
            RealmPath = repositoryProvider.SelectedRealmPathProvider.RealmBasePath;

            // This query is lazy and is enumerated twice: once to build nameMapping and once in
            // the loop. Both passes read the same tempConfigFiles.
            var systemIdFileTuples = tempConfigFiles
                .Where(SourceFileTypes.IsConfigFile)
                .Select(path => new { Path = path, FileName = Path.GetFileNameWithoutExtension(path) });

            // Maps each original extension-less name to the id it is stored under. The loop below
            // looks up every file by its original name.
            var nameMapping = systemIdFileTuples
                .Select(x => x.FileName)
                .ShortenNamesButKeepUnique(3);

            foreach (var tuple in systemIdFileTuples)
            {
                using (var configFileStream = new CompatibleFileStream(tuple.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, Base.IO.FileOp.FileAttrib.CompressAlways))
                {
                    var systemId = nameMapping[tuple.FileName];
                    Log(MethodBase.GetCurrentMethod().Name, $"Shortened VM config ID to '{systemId}' from '{tuple.FileName}'");
                    repositoryProvider.PutVmConfigFile(null, Job.ClusterId, VirtualMachine.VirtualMachineSystemId, systemId, BackupParameters.VersionTime, configFileStream, EncKey);
                }
            }
        }

        /// <summary>
        /// Waits 5 seconds, then polls merge status every 5 seconds at most until no merge is
        /// reported or MergeVhdWaitTimeout expires. Next, using the same deadline, it re-resolves
        /// diskIds to paths until none of them is still in initialDiskList. For example, [x.avhdx]
        /// becoming [x.vhdx] counts as a change. The return value says whether a change was seen.
        /// If none was seen, updatedDiskList stays as initialDiskList.
        /// </summary>
        private bool WaitForMergeToFinish(List<string> initialDiskList, List<string> diskIds, out List<string> updatedDiskList)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Waiting for merge");
            Thread.Sleep(TimeSpan.FromSeconds(5));

            var mergeInProgress = ProviderFactory.GetHyperVLocalHostEnvironmentProvider()
                .CheckSnapshotMergeStatus(HostMachine, VirtualMachine);
            // One deadline bounds both the merge wait and the path wait, so the total time after
            // the first sleep is limited by this single timeout.
            var deadline = (Deadline)ConfigurationProvider.MergeVhdWaitTimeout;
            if (mergeInProgress)
            {
                Log(methodName, "Waiting for VHD merging");
                while (mergeInProgress && !deadline.Expired)
                {
                    deadline.SleepAtMost(TimeSpan.FromSeconds(5));
                    mergeInProgress = ProviderFactory.GetHyperVLocalHostEnvironmentProvider()
                        .CheckSnapshotMergeStatus(HostMachine, VirtualMachine);
                }
                Log(methodName, "VHD Merging complete: " + mergeInProgress);
            }

            var filesChangedDetected = false;
            updatedDiskList = initialDiskList;
            Log(methodName, "Waiting for VHD files changed");

            while (!filesChangedDetected && !deadline.Expired)
            {
                Exception ex;
                var changedDiskList = rctProvider.GetDiskPathsForDiskIds(VirtualMachine.VirtualMachineSystemId, diskIds, out ex);
                if (ex != null) throw new Exception("ALTERR_RCTCONTROLLER_015", ex);

                // An empty result list has no overlap with the baseline, so it also counts as a
                // change.
                filesChangedDetected = changedDiskList.Intersect(initialDiskList).Any() == false;
                if (filesChangedDetected)
                {
                    Log(methodName, "Files changed detected");
                    updatedDiskList = changedDiskList;
                }
                else
                {
                    deadline.SleepAtMost(TimeSpan.FromSeconds(5));
                }
            }
            Log(methodName, "VHD files changed complete: " + filesChangedDetected);
            Log(methodName, "Merge Completed");
            return filesChangedDetected;
        }

        /// <summary>
        /// listOfDisks and rctIds are matched by index. Each history file whose source path equals
        /// the ith disk, ignoring case, gets the ith id as its ChangeId. When no change was
        /// detected, every ChangeId is left as it was.
        /// </summary>
        private void UpdateFilesRCTs(bool filesChangedDetected, List<string> listOfDisks, List<string> rctIds)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            if (filesChangedDetected)
            {
                Log(methodName, "Updating rctIds");
                for (var i = 0; i < listOfDisks.Count; ++i)
                {
                    var currentDisk = listOfDisks[i];
                    var backupFilesWithDisk =
                        NewBackupHistoryEntry.Files.Where(backupFile => backupFile.SourceFilePath.Equals(currentDisk, StringComparison.InvariantCultureIgnoreCase));
                    foreach (var backupFile in backupFilesWithDisk)
                    {
                        backupFile.ChangeId = rctIds[i];
                    }
                }
                Log(methodName, "Updated rctIds");
            }
            else
            {
                Log(methodName, "Unable to update rctIds");
            }
        }

        /// <summary>
        /// Keeps the non-empty reference point ids from the four latest successful history entries,
        /// plus the one just created. The provider returns all others for this VM, and each is
        /// deleted in turn. The first deletion error throws ALTERR_RCTCONTROLLER_017 and leaves the
        /// rest in place.
        /// </summary>
        private void PerformReferencePointsCleanup(string lastReferencePointId)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Performing Reference Points cleanup");

            var referencePointsToKeep = BackupHistoryManager.GetLatestHistoryEntries(4, BaseResult.Success, true)
                .Where(nullcheck => !string.IsNullOrEmpty(nullcheck.ReferencePointId))
                .Select(entry => entry.ReferencePointId)
                .ToList();

            referencePointsToKeep.Add(lastReferencePointId);
            Log(methodName, "Got Backup History Past Entries");

            var referencePointsForCleanUp = rctProvider.GetReferencePointsToCleanup(VirtualMachine.VirtualMachineSystemId, referencePointsToKeep);
            Log(methodName, string.Format("Got reference points to clean up {0}", referencePointsForCleanUp.Count));

            Exception exception;
            if (referencePointsForCleanUp.Any())
            {
                foreach (var refPoint in referencePointsForCleanUp)
                {
                    Log(methodName, "Removing reference point: " + refPoint);
                    rctProvider.DeleteVmReferencePoint(VirtualMachine.VirtualMachineSystemId, refPoint, null, out exception);

                    if (exception != null) throw new Exception("ALTERR_RCTCONTROLLER_017", exception);

                    Log(methodName, "Reference point removed: " + refPoint);
                }
            }
            Log(methodName, "Reference Points cleanup complete");
        }

        /// <summary>
        /// Does nothing if no checkpoint was taken. On success it converts the checkpoint into a
        /// reference point and stores its id on the new history entry. It then waits for the merge,
        /// copies the returned change ids onto the backed-up disks, and prunes old reference
        /// points. On any other result, including null, it destroys the checkpoint. Every exception
        /// is downgraded to the ALTERR_RCTCONTROLLER_008 warning and is not rethrown, so release
        /// problems never change the job result.
        /// </summary>
        protected override void PlatformSpecificReleaseOperations(BaseOperationResult returnResult)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            List<string> newCheckpointConfigPaths, configIds;
            string newRefPointId;
            try
            {
                Log(methodName, "Processing platform specific release operations");

                if (string.IsNullOrEmpty(productionCheckPointId))
                {
                    Log(methodName, "Production checkpoint Id is empty - ignoring release operations");
                    return;
                }

                if (returnResult != null && returnResult.JobResult == BaseResult.Success)
                {
                    Log(methodName, "Performing success release operations");

                    Exception exception;
                    // Passing null for the ids returns all current disk paths. This is the
                    // baseline WaitForMergeToFinish uses to notice the post-conversion merge.
                    var oldDiskList = rctProvider.GetDiskPathsForDiskIds(VirtualMachine.VirtualMachineSystemId, null, out exception);
                    if (exception != null) throw new Exception("ALTERR_RCTCONTROLLER_004", exception);

                    Log(methodName, "Converting Backup Checkpoint");
                    // newRefPointId will be undefined before this call - we dont care about it
                    rctProvider.ConvertVmBackupCheckpoint(VirtualMachine.VirtualMachineSystemId, productionCheckPointId, out newRefPointId, out newCheckpointConfigPaths, out configIds, out exception);
                    if (exception != null) throw new Exception("ALTERR_RCTCONTROLLER_005", exception);
                    Log(methodName, "Converted Backup Checkpoint");

                    var updatedDiskList = rctProvider.GetDiskPathsForDiskIds(VirtualMachine.VirtualMachineSystemId, newCheckpointConfigPaths, out exception);
                    if (exception != null) throw new Exception("ALTERR_RCTCONTROLLER_006", exception);

                    Log(methodName, "Got disk list");

                    NewBackupHistoryEntry.ReferencePointId = newRefPointId;

                    List<string> newDiskAbsolutePathList;
                    // newCheckpointConfigPaths serves as the ids to re-resolve. The paths it
                    // returns are matched by index with configIds in UpdateFilesRCTs.
                    var fileChangesDetected = WaitForMergeToFinish(oldDiskList, newCheckpointConfigPaths, out newDiskAbsolutePathList);

                    UpdateFilesRCTs(fileChangesDetected, newDiskAbsolutePathList, configIds);

                    PerformReferencePointsCleanup(newRefPointId);

                    Log(methodName, "Success release operations complete");
                }
                else
                {
                    Log(methodName, string.Format("Performing {0} release operations", returnResult?.JobResult));
                    Exception exception;
                    // A failed or cancelled job leaves no checkpoint behind. If this destroy
                    // fails, the checkpoint remains and the warning below is added.
                    rctProvider.DestroySnapshot(VirtualMachine.VirtualMachineSystemId, productionCheckPointId, out exception);

                    if (exception != null) throw new Exception("ALTERR_RCTCONTROLLER_007", exception);

                    Log(methodName, string.Format("{0} release operations complete", returnResult?.JobResult));
                }
            }
            catch (Exception ex)
            {
                Log(methodName, "ADDITIONAL EXCEPTION (Backup has already " +
                             (returnResult != null && returnResult.JobResult != BaseResult.Success ? "failed" : "succeeded") +
                             "): Cannot release HyperV backup", ex);
                var msg = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RCTCONTROLLER_008", ex), Job.ID,
                    ErrorMessageOperationType.Backup, ErrorMessageSeverity.Warning);
                AddErrorMessage(msg);
                WarningIcon = true;

                // The warning is also copied onto the result the caller already holds. A null
                // result only gets the message and the icon.
                if (returnResult != null)
                {
                    returnResult.HasWarnings = WarningIcon;
                }
            }
        }

        /// <summary>
        /// Nothing follows release for this controller; all checkpoint and reference point work
        /// happens in PlatformSpecificReleaseOperations.
        /// </summary>
        protected override void PlatformSpecificFollowUpOperations(BaseOperationResult returnResult)
        {
        }
    }
}
