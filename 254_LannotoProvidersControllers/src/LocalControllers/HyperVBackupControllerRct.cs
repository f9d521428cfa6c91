/*
 * Runs a Hyper-V virtual machine backup through production checkpoints and change-tracking
 * queries. It checks the VM configuration version, clears leftover checkpoints, takes a new
 * checkpoint, and turns that checkpoint's disks and configuration files into backup source
 * entries. The checkpoint ID held in productionCheckPointId links the stages: the disk lookup, the
 * change queries and the configuration file query all use it, and release uses it either to
 * convert the checkpoint into a reference point or to destroy it. Per-disk decisions made in
 * HandleCbtLogic are kept in backupTypeDecisions, and CreateSourceDescriptor later reads them to
 * pick changed ranges, active areas or a full read. After a successful job, new change IDs are
 * written into the history entry once the disk merge settles, and reference points outside the
 * recent history are deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

using Lannoto.Base;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Base.VirtualDisks;
using Lannoto.Contracts;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Decryption;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Data.HyperV.Checkpoints;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Vss;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Controllers.BaseControllers;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.HyperV.LocalHost;
using Lannoto.Providers.Logging;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.Controllers.LocalControllers
{
    /// <summary>
    /// Overrides the base Hyper-V controller's hooks for pre-backup setup, change-block decisions,
    /// source descriptors, progress totals, configuration saving and release. The VSS result hook
    /// is left empty.
    /// </summary>
    public class HyperVBackupControllerRct : HyperVBackupController
    {
        /// <summary>
        /// Maps each disk's source path to the read strategy chosen in HandleCbtLogic.
        /// SortedList.Add throws on a repeated path, so each path can be decided only once per
        /// controller.
        /// </summary>
        readonly SortedList<string, CbtDecision2016> backupTypeDecisions = new SortedList<string, CbtDecision2016>();
        /// <summary>
        /// Stays empty until a production checkpoint succeeds. An empty value makes
        /// GenerateVmConfigFilesToBackup throw and makes the release step skip all of its work.
        /// </summary>
        private string productionCheckPointId = "";
        /// <summary>
        /// Created once in the constructor and used for every checkpoint, disk, change and
        /// reference-point query.
        /// </summary>
        private readonly IRctUtilities rctProvider;
        /// <summary>
        /// Holds the last disk lookup for the checkpoint. Its keys become source and VSS paths, and
        /// its values become platform paths.
        /// </summary>
        private Dictionary<string, string> virtualDiskTree;

        public HyperVBackupControllerRct(Job job, IProviderFactory providerFactory, IControllerLoggerPathBuilder controllerLoggerPathBuilder, ILogProviderFactory logProviderFactory, ILogProvider logProvider) :
            base(job, providerFactory, controllerLoggerPathBuilder, logProviderFactory, logProvider)
        {
            // Built from the inherited provider factory, using the controller's logger.
            rctProvider = ProviderFactory.GetRctUtilities(Logger);
        }

        protected override void HandleVssResult()
        {
            // Nothing to handle in RCT
        }

        protected override void InitialiseParameters()
        {
            // Runs the base setup first so the source file list is filled, then gives every entry
            // with an empty VSS path its source path, so later reads of VssPath find a value.
            base.InitialiseParameters();
            BackupParameters.BackupSourceFiles.ForEach(
                file =>
                {
                    //Set the VSS path to the source path when it has not been set.
                    if (string.IsNullOrEmpty(file.VssPath))
                        file.VssPath = file.SourcePath;
                });
        }

        /// <summary>
        /// Must run after PerformProductionCheckpoint, because the disk lookup is scoped by
        /// productionCheckPointId. It adds one local source entry per disk returned.
        /// </summary>
        private void GetBackupSourceFilesPostSnapshot()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Getting backup source files");
            virtualDiskTree = rctProvider.GetVhdPathDetailsForVM(VirtualMachine.VirtualMachineSystemId, productionCheckPointId);
            foreach (KeyValuePair<string, string> virtualDisk in virtualDiskTree)
            {
                // A disk must not already be in the backup source list
                if (BackupParameters.BackupSourceFiles.Any(f => f.SourcePath == virtualDisk.Key))
                {
                    // Throws if a returned disk path already exists as a source path, rather than
                    // adding a second entry for it.
                    throw new Exception("ALTERR_RCTCONTROLLER_414");
                }

                // The key is used for both SourcePath and VssPath, so the disk is read at the path
                // the lookup reports. The value is stored as the platform path.
                BackupParameters.BackupSourceFiles.Add(new BackupSourceFile
                {
                    IsFileOnClusterSharedVolume = false,
                    IsVmwareConfigFile = false,
                    SourcePath = virtualDisk.Key.ToString(),
                    PlatformPath = virtualDisk.Value,
                    VmwareConfigFile = null,
                    VssPath = virtualDisk.Key.ToString(),
                    LocationType = VssLocationType.Local,
                    AddedExclusivelyByVss = false,
                    AutoRecoveryFile = false
                });
            }
        }

        /// <summary>
        /// For each 2016-or-later VM file, builds the path its exported copy would have. If the
        /// temporary file list contains that path, VssPath is pointed at it; otherwise the entry is
        /// dropped from the source list.
        /// </summary>
        private void UpdateSourceFilesVssPathsAndCleanup(string exportFolder, List<string> TempFilesList)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Updating config Vss Paths...");

            var listToRemove = new List<BackupSourceFile>();

            foreach (BackupSourceFile file in BackupParameters.BackupSourceFiles)
            {
                // Only 2016-or-later VM files are checked; other entries stay as they are.
                if (SourceFileTypes.IsHyperV2016OrLaterVmFile(file.SourcePath))
                {
                    string filename = Paths.GetFileName(file.SourcePath);
                    string vmId = Paths.GetFileName(Paths.GetDirectoryName(file.SourcePath));
                    // Example: a source path ending in "vm\file.ext" maps to
                    // exportFolder\vm\file.ext. The name of the file's parent folder becomes the
                    // middle segment.
                    string oldName = Paths.CombineMultiple(exportFolder, vmId, filename);

                    // IndexOf uses default string equality, so the match is exact and
                    // case-sensitive.
                    int index = TempFilesList.IndexOf(oldName);
                    if (index >= 0)
                    {
                        // Because the match is exact, this sets VssPath to the built path itself.
                        file.VssPath = TempFilesList[index];
                    }
                    else
                    {
                        Log(methodName, $"Removing file from backup list {oldName}");
                        listToRemove.Add(file);
                    }
                }
            }

            Log(methodName, "Done updating config Vss Paths");

            // Removal waits until after the loop, because removing from a List while a foreach
            // enumerates it throws InvalidOperationException.
            listToRemove.ForEach(x => BackupParameters.BackupSourceFiles.Remove(x));
            Log(methodName, $"Cleaned up {listToRemove.Count} files");
        }

        private void VerifyConfigurationVersion()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Checking configuration version...");
            var vmConfigurationVersion = rctProvider.GetVmConfigurationVersion(VirtualMachine.VirtualMachineSystemId);
            // Accepts only versions from 8 to 253 inclusive. For example, 9.0 passes, while 5.0 or
            // 254.0 are logged and rejected.
            if (vmConfigurationVersion > 253d || vmConfigurationVersion < 8d)
            {
                Log(methodName, "Configuration version is not supported: " + vmConfigurationVersion);
                throw new Exception("ALTERR_RCTCONTROLLER_019");
            }
            Log(methodName, "Checked configuration version: " + vmConfigurationVersion);
        }

        /// <summary>
        /// Removes the checkpoints the provider reports as left to clean up, one at a time, and
        /// waits for each resulting disk merge before the next. Any failure comes out as one outer
        /// error.
        /// </summary>
        private void PerformProductionCheckpointCleanup()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            using (Logger.TraceRegion(this, MethodBase.GetCurrentMethod(), "Checkpoint Cleanup"))
            {
                Log(methodName, "Starting checkpoint cleanup");
                try
                {
                    // Cleanup the snapshots that were taken
                    // Get the snapshots that need to be cleaned up
                    Dictionary<string, string> snapshotsToCleanup = rctProvider.GetSnapshotsToCleanup(VirtualMachine.VirtualMachineSystemId);

                    Log(methodName, $"{snapshotsToCleanup.Count} checkpoints to " +
                        $" cleanup");

                    Exception destroySnapshotException = null;
                    Exception exception = null;

                    foreach (var snapshot in snapshotsToCleanup)
                    {
                        Log(methodName, $"Checkpoint cleanup {snapshot.Key} :: {snapshot.Value}");

                        // The VM's disk map is read before each destroy, so the merge wait
                        // afterwards compares against the paths that existed while this checkpoint
                        // was still present. The exception variable is shared across iterations,
                        // but any non-null value stops the loop at once.
                        Dictionary<string, string> backupCheckpointDisks = rctProvider.GetDiskPathsIdsForVm(VirtualMachine.VirtualMachineSystemId, ref exception);
                        if (exception != null)
                        {
                            // If the disks are not found, exit with this exception
                            throw new Exception("ALTERR_RCTCONTROLLER_013", exception);
                        }
                        // Destroy the existing snapshot
                        rctProvider.DestroySnapshot(VirtualMachine.VirtualMachineSystemId, snapshot.Value, out destroySnapshotException);
                        Log(methodName, $"Done snapshot cleanup {snapshot.Key} :: {snapshot.Value}");
                        // A destroy failure is logged and thrown here, then wrapped again by the
                        // outer catch.
                        if (destroySnapshotException != null)
                        {
                            Log(methodName, "Error occured during cleanup", destroySnapshotException);
                            throw new Exception("ALTERR_RCTCONTROLLER_018", destroySnapshotException);
                        }

                        // The values are passed as the starting disk paths and the keys as the
                        // disk IDs. The returned flag is discarded, so a wait that times out does
                        // not stop the cleanup.
                        WaitForMergeToFinish(backupCheckpointDisks.Select(d => d.Value).ToList(), backupCheckpointDisks.Select(x => x.Key).ToList(), out _);
                    }
                    Log(methodName, "Finished checkpoint cleanup");
                }
                catch (Exception e)
                {
                    // Every failure in the cleanup, including the specific errors thrown above,
                    // surfaces as this single wrapper, with the original as its inner exception.
                    throw new Exception("ALTERR_RCTCONTROLLER_010", e);
                }
            }
        }

        /// <summary>
        /// Picks the consistency level and records the snapshot outcome. It uses crash consistency
        /// when SkipVss is set or the VM reports Off; otherwise it tries application consistency
        /// and falls back to crash consistency. Returns the checkpoint time in UTC.
        /// </summary>
        private DateTime PerformProductionCheckpoint()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            try
            {
                bool tryCrashConsistent;

                if (VirtualMachine.BackupSettings.SkipVss)
                {
                    Log(methodName, "VM has SkipVss...Performing Crash-Consistent Checkpoint");
                    tryCrashConsistent = true;
                }
                else
                {
                    Log(methodName, "Checking VM State");
                    VirtualMachineState vmState = rctProvider.GetVMState(VirtualMachine.VirtualMachineSystemId);
                    Log(methodName, "VM State: " + vmState);

                    // Only the Off state forces crash consistency here. Every other reported state
                    // goes through the application-consistent attempt first.
                    tryCrashConsistent = vmState == VirtualMachineState.Off;

                    if (tryCrashConsistent)
                    {
                        Log(methodName, "VM is in saved state...Performing Crash-Consistent Checkpoint");
                    }
                }

                if (tryCrashConsistent)
                {
                    DateTime versionTime = PerformProductionCheckpoint(BackupConsistencyLevel.Crash);
                    BackupParameters.SnapshotResult = SnapshotResult.Success;
                    Log(methodName, "Crash-Consistent Checkpoint Done");
                    return versionTime;
                }
                else
                {
                    Log(methodName, "Crash-Consistent not forced");
                    try
                    {
                        Log(methodName, "Performing Application-Consistent Checkpoint");
                        DateTime dateTime = PerformProductionCheckpoint(BackupConsistencyLevel.Application);
                        BackupParameters.SnapshotResult = SnapshotResult.Success;
                        Log(methodName, "Application-Consistent Checkpoint done");
                        return dateTime;
                    }
                    catch (Exception ex)
                    {
                        Log(methodName, "Application-Consistent Checkpoint Failed: " + ex.Message);
                        Log(methodName, "Application-Consistent Checkpoint Failed: Trying Crash-Consistent Checkpoint");

                        // If this retry also throws, control leaves the inner catch and reaches
                        // the outer catch, which marks the snapshot as failed.
                        DateTime versionTime = PerformProductionCheckpoint(BackupConsistencyLevel.Crash);
                        BackupParameters.SnapshotResult = SnapshotResult.CrashConsistentDueToFailedApplicationConsistentCheckpoint;
                        Log(methodName, "Crash-Consistent Checkpoint done...setting warning");

                        // Add warning to job
                        BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                            new Exception("ALTERR_RCTCONTROLLER_011"),
                            Job.ID,
                            ErrorMessageOperationType.SnapshotVss,
                            ErrorMessageSeverity.Warning,false);
                        // The job continues on this path, but it carries the warning message and
                        // the warning icon.
                        AddErrorMessage(BackupParameters.SnapshotErrorMessage);
                        WarningIcon = true;

                        return versionTime;
                    }
                }

            }
            catch (Exception ex)
            {
                Log(methodName, "ERROR WHILE TAKING PRODUCTION CHECKPOINT", ex);

                // Reached when no checkpoint could be taken at any level, or when the VM state
                // query throws.
                BackupParameters.SnapshotResult = SnapshotResult.Failure;

                // Add error to job
                BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                   new Exception("ALTERR_RCTCONTROLLER_012", ex),
                   Job.ID,
                   ErrorMessageOperationType.SnapshotVss,
                   ErrorMessageSeverity.Error,
                   false);

                // The stored error message is passed to ControllerException, so the caller gets an
                // error result that carries the wrapped snapshot failure.
                throw new ControllerException(BaseResult.Error, BackupParameters.SnapshotErrorMessage);
            }
        }

        /// <summary>
        /// Creates the checkpoint at the given level. productionCheckPointId is assigned only after
        /// creation reports no exception, so a failed attempt leaves the earlier value in place.
        /// </summary>
        private DateTime PerformProductionCheckpoint(BackupConsistencyLevel consistencyLevel)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, $"PERFORMING {consistencyLevel} PRODUCTION CHECKPOINT...");

            Exception exception;
            string productionCheckpointId;

            rctProvider.CreateVmProductionCheckpoint(VirtualMachine.VirtualMachineSystemId, consistencyLevel, out productionCheckpointId, out DateTime checkpointCreationDateTime, out exception);
            if (exception != null)
            {
                throw new Exception("ALTERR_RCTCONTROLLER_002", exception);
            }
            productionCheckPointId = productionCheckpointId;

            Log(methodName, $"PERFORMED {consistencyLevel} PRODUCTION CHECKPOINT");

            // The creation time is converted to UTC before it becomes the backup version time.
            return checkpointCreationDateTime.ToUniversalTime();
        }

        /// <summary>
        /// Needs a checkpoint ID. It asks the provider for that checkpoint's configuration files
        /// and wraps any provider error.
        /// </summary>
        private List<string> GenerateVmConfigFilesToBackup()
        {
            //throw if productionCheckPointId is not set

            if (string.IsNullOrEmpty(productionCheckPointId))
            {
                throw new Exception("ALTERR_RCTCONTROLLER_014");
            }

            rctProvider.GetVmProductionCheckpointFiles(VirtualMachine.VirtualMachineSystemId, productionCheckPointId, out var configFiles, out var exception);
            if (exception != null)
            {
                throw new Exception("ALTERR_RCTCONTROLLER_009", exception);
            }

            // ToList builds a new list, so the caller can append to it and keep it apart from the
            // provider's collection.
            return configFiles.ToList();
        }

        /// <summary>
        /// Adds one local source entry per checkpoint configuration file, using the same path for
        /// source, platform and VSS. It returns those paths so the caller can track them, or an
        /// empty list when there are none.
        /// </summary>
        private List<string> GetProductionSnapshotConfigFiles()
        {
            List<string> vmConfigFiles = GenerateVmConfigFilesToBackup();

            if (vmConfigFiles != null && vmConfigFiles.Count > 0)
            {
                for (int i = 0; i < vmConfigFiles.Count; i++)
                {
                    BackupParameters.BackupSourceFiles.Add(new BackupSourceFile
                    {
                        IsFileOnClusterSharedVolume = false,
                        IsVmwareConfigFile = false,
                        SourcePath = vmConfigFiles[i],
                        PlatformPath = vmConfigFiles[i],
                        VmwareConfigFile = null,
                        VssPath = vmConfigFiles[i],
                        LocationType = VssLocationType.Local,
                        AddedExclusivelyByVss = false,
                        AutoRecoveryFile = false
                    });
                }
                return vmConfigFiles;
            }
            return new List<string>(0);
        }

        private void FillVmStateForBackupData()
        {
            try
            {
                // If the state query throws, it is logged as a warning and the stored state falls
                // back to Off, so this step never stops the backup.
                BackupParameters.VirtualMachineState = rctProvider.GetVMState(VirtualMachine.VirtualMachineSystemId);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "VM State: " + BackupParameters.VirtualMachineState);
            }
            catch (Exception ex)
            {
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(), "Unable to GET VM State", ex);
                // Do nothing afterwards, set it to off
                BackupParameters.VirtualMachineState = VirtualMachineState.Off;
            }
        }

        /// <summary>
        /// Order matters here. The version check and the leftover cleanup run before the new
        /// checkpoint, and the source list is reset just before it. The disk and configuration file
        /// lookups both need the checkpoint ID that the checkpoint step sets.
        /// </summary>
        protected override void PlatformSpecificPreBackupCalls()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Starting platform specific calls...");

            ProgressObject.CurrentSubOperationCode = "SHADOW_COPY";

            SetProgressObject(ProgressObject, false);

            VerifyConfigurationVersion();

            // Cleanup the past snapshots that were taken
            PerformProductionCheckpointCleanup();

            // Get the VM state
            FillVmStateForBackupData();

            // Create VM snapshot
            BackupParameters.BackupSourceFiles = new List<BackupSourceFile>();
            // VersionTime is the checkpoint's UTC creation time, which the check below compares
            // with the last successful backup.
            BackupParameters.VersionTime = PerformProductionCheckpoint();

            GetBackupSourceFilesPostSnapshot();

            // The configuration file paths are also kept in tempConfigFiles, which SaveConfigFiles
            // later filters and uploads.
            tempConfigFiles.AddRange(GetProductionSnapshotConfigFiles());


            foreach (var bsFile in BackupParameters.BackupSourceFiles)
            {
                Log(methodName, "BackupSourceFile: path: " + bsFile.SourcePath);
                Log(methodName, "BackupSourceFile: platform path: " + bsFile.PlatformPath);
                Log(methodName, "BackupSourceFile: vss path: " + bsFile.VssPath);
            }

            Log(methodName, "LastSuccessfulBackupForTimezoneCheck = " + LastSuccessfulBackupForTimezoneCheck.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            Log(methodName, "BackupParameters.VersionTime = " + BackupParameters.VersionTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

            // A MinValue last-backup time means there is nothing to compare against, so the check
            // is skipped.
            if (LastSuccessfulBackupForTimezoneCheck != DateTime.MinValue)
            {
                // Both times are rebuilt from their parts to drop fractions of a second before
                // they are compared. Example: a last backup at 10:00:00.700 and a new version at
                // 10:00:00.200 both become 10:00:00, compare as equal, and the backup is rejected.
                DateTime lastTime = new DateTime(LastSuccessfulBackupForTimezoneCheck.Year, LastSuccessfulBackupForTimezoneCheck.Month, LastSuccessfulBackupForTimezoneCheck.Day, LastSuccessfulBackupForTimezoneCheck.Hour, LastSuccessfulBackupForTimezoneCheck.Minute, LastSuccessfulBackupForTimezoneCheck.Second);
                DateTime newTime = new DateTime(BackupParameters.VersionTime.Year, BackupParameters.VersionTime.Month, BackupParameters.VersionTime.Day, BackupParameters.VersionTime.Hour, BackupParameters.VersionTime.Minute, BackupParameters.VersionTime.Second);

                if (lastTime.CompareTo(newTime) >= 0)
                {
                    // The last backup time is appended after the "|^|" separator in the error
                    // text, in the same invariant format as the log lines.
                    throw new Exception("ALTERR_RCTCONTROLLER_016|^|" + LastSuccessfulBackupForTimezoneCheck.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                }
            }

            Log(methodName, "BackupParameters: version time: " + BackupParameters.VersionTime.ToLongDateString() + " " + BackupParameters.VersionTime.ToLongTimeString());
            Log(methodName, "BackupParameters: snapshot result: " + BackupParameters.SnapshotResult.ToString());
            Log(methodName, "BackupParameters: backup source files count: " + BackupParameters.BackupSourceFiles.Count.ToString());
        }

        /// <summary>
        /// Writes the disk's allocated areas into the shared CbtChangeLists and CbtChangeSizes.
        /// </summary>
        private bool PopulateActiveAreas(BackupFile backupFile)
        {
            return PopulateActiveAreas(backupFile, CbtChangeLists, CbtChangeSizes);
        }

        /// <summary>
        /// Records the disk's allocated areas as offset-to-length ranges in the given lists and
        /// returns true. It returns false when the areas cannot be computed or when any step
        /// throws.
        /// </summary>
        private bool PopulateActiveAreas(BackupFile backupFile, SortedList<string, SortedList<long, long>> changeLists, SortedList<string, long> changeSizes)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            try
            {
                Log(methodName, "Populating active areas for: " + backupFile.BackupFileName);

                try
                {
                    int ranges = 0;
                    var areas = ProviderFactory.VhdUtilities.GetAllocatedAreas(backupFile.SourceFilePath, Logger);
                    // A null area list means the utility could not compute areas, and nothing is
                    // added to either list.
                    if (areas == null)
                    {
                        Log(methodName, "GetAllocatedAreas could not calculate active areas for disk");
                        return false;
                    }

                    long totalActive = 0;
                    SortedList<long, long> list = new SortedList<long, long>();
                    Log(methodName, "Offset, Length");
                    foreach (var area in areas)
                    {
                        ranges++;
                        // A repeated offset makes Add throw, and the outer catch turns that into a
                        // false result.
                        list.Add((long)area.Item1, (long)area.Item2);
                        Log(methodName, (long)area.Item1 + ", " + (long)area.Item2);
                        // Example: the areas (0, 4096) and (8192, 4096) give two ranges and a
                        // total active size of 8192.
                        totalActive += (long)area.Item2;
                    }
                    // Adding a path that is already present throws, so each path can be recorded
                    // only once in a given pair of lists. That case also returns false.
                    changeLists.Add(backupFile.SourceFilePath, list);
                    changeSizes.Add(backupFile.SourceFilePath, totalActive);

                    if (ranges == 0)
                    {
                        Log(methodName, "No active areas");
                    }
                    Log(methodName, "Completed adding: " + ranges.ToString() + " active areas for total active size: " + totalActive);

                }
                finally
                {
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
        /// Asks the provider for the disk's changes since PreviousChangeId, relative to the current
        /// checkpoint. It records them in the shared CbtChangeLists and CbtChangeSizes and returns
        /// false on any failure.
        /// </summary>
        private bool PopulateChangedBlocks(BackupFile backupFile)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            try
            {
                Log(methodName, "Populating changed blocks for: " + backupFile.BackupFileName + " with reference point to use = " + backupFile.PreviousChangeId);

                try
                {
                    int ranges = 0;
                    rctProvider.GetRctChangesForDisk(backupFile.SourceFilePath, backupFile.OriginalSize, backupFile.PreviousChangeId, productionCheckPointId, out ICollection<ulong> changeOffsets, out ICollection<ulong> changeLengths, out ulong rctSize, out Exception ex);
                    if (ex != null)
                    {
                        throw new Exception("ALTERR_RCTCONTROLLER_003", ex);
                    }

                    IEnumerator<ulong> offsetEnumerator = changeOffsets.GetEnumerator();
                    IEnumerator<ulong> lengthEnumerator = changeLengths.GetEnumerator();

                    long totalChanged = 0;
                    SortedList<long, long> list = new SortedList<long, long>();
                    Log(methodName, "Offset, Length");
                    // Offsets and lengths are read in step; if one collection is shorter, pairing
                    // stops at its end.
                    while (offsetEnumerator.MoveNext() && lengthEnumerator.MoveNext())
                    {
                        ranges++;
                        // The checked casts throw OverflowException for values above
                        // long.MaxValue, and the outer catch turns that into a false result.
                        list.Add(checked((long)offsetEnumerator.Current), checked((long)lengthEnumerator.Current));
                        Log(methodName, checked((long)offsetEnumerator.Current + ", " + (long)lengthEnumerator.Current));
                        totalChanged += checked((long)lengthEnumerator.Current);
                    }
                    // As with active areas, a path already in these lists makes Add throw, and the
                    // method returns false.
                    CbtChangeLists.Add(backupFile.SourceFilePath, list);
                    CbtChangeSizes.Add(backupFile.SourceFilePath, totalChanged);

                    if (ranges == 0)
                    {
                        Log(methodName, "No changes");
                    }
                    Log(methodName, "Completed adding " + ranges.ToString() + " changes for total changes " + totalChanged);

                }
                finally
                {
                    Log(methodName, "Finished Populating changed blocks for: " + backupFile.BackupFileName + " with reference point to use = " + backupFile.PreviousChangeId);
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
        /// For each included, modified and change-trackable file, records a read strategy and a CBT
        /// status. It may also lower OriginalSize to the amount that will actually be read.
        /// </summary>
        protected override void HandleCbtLogic()
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Handling Cbt Logic");

            bool updateRequired = false;

            foreach (BackupFile file in NewBackupHistoryEntry.Files.Where(file => !file.Excluded && file.Modified))
            {
                if (!SourceFileTypes.IsFileChangeBlockTrackable(file.SourceFilePath))
                {
                    continue;
                }

                CheckControllerAbort();

                Log(methodName, "Source Filepath: " + file.SourceFilePath);
                Log(methodName, "Platform Filepath: " + file.PlatformFilePath);
                Log(methodName, "BackupFileName: " + file.BackupFileName);
                Log(methodName, "Previous changeID: " + file.PreviousChangeId);

                long sizeToUpdate = -1;

                if (VirtualMachine.BackupSettings.CbtEnabled)
                {
                    // A file that needs a full backup reads only its allocated areas when they are
                    // available; otherwise it is scanned in full.
                    if (file.FullBackupReason != FullBackupReason.None)
                    {
                        Log(methodName, "CBT 2016: Full backup");
                        if (PopulateActiveAreas(file))
                        {
                            Log(methodName, "CBT 2016: Full backup: Active Areas available");
                            //CBT, & Active Areas
                            backupTypeDecisions.Add(file.SourceFilePath, CbtDecision2016.ActiveAreasExclusively);
                            file.CbtStatus = BackupCbtStatus.Active;
                            sizeToUpdate = CbtChangeSizes[file.SourceFilePath];
                        }
                        else
                        {
                            Log(methodName, "CBT 2016: Full backup: Active Areas not available");
                            // No CBT update
                            backupTypeDecisions.Add(file.SourceFilePath, CbtDecision2016.FullScan);
                            file.CbtStatus = BackupCbtStatus.Active;
                        }
                    }
                    else if (string.IsNullOrEmpty(file.PreviousChangeId))
                    {
                        // Without a previous change ID there is nothing to compare against. A
                        // one-time warning is added, and the file falls back to active areas or a
                        // full scan.
                        Log(methodName, "CBT 2016: Previous changeset unavailable");
                        AddCbtWarning(new Exception("ALTERR_RCTCONTROLLER_CBT_001"));
                        if (PopulateActiveAreas(file))
                        {
                            Log(methodName, "CBT 2016: Previous changeset unavailable: Active Areas available");
                            // Change over to active areas
                            backupTypeDecisions.Add(file.SourceFilePath, CbtDecision2016.ActiveAreaBackupDueToUnavailableChangedAreas);
                            file.CbtStatus = BackupCbtStatus.ActiveDueToNewChangeTracking;
                            sizeToUpdate = CbtChangeSizes[file.SourceFilePath];
                        }
                        else
                        {
                            Log(methodName, "CBT 2016: Previous changeset unavailable: Active Areas not available");
                            // Fullscans
                            backupTypeDecisions.Add(file.SourceFilePath, CbtDecision2016.DynamicDiskLimitationsCausingFullScanDueToMissingCbtChangesOrActiveAreas);
                            file.CbtStatus = BackupCbtStatus.ActiveDueToNewChangeTracking;
                        }
                    }
                    else
                    {
                        Log(methodName, "CBT 2016: NOT Full backup");
                        // With a previous change ID, the provider's changed blocks are used. If
                        // they cannot be fetched, a warning is added and the same fallback to
                        // active areas or a full scan applies.
                        if (PopulateChangedBlocks(file))
                        {
                            Log(methodName, "CBT 2016: NOT Full backup: Changed Blocks available");
                            //CBT, & ChangedAreas
                            backupTypeDecisions.Add(file.SourceFilePath, CbtDecision2016.CbtIncrementally);
                            file.CbtStatus = BackupCbtStatus.Ok;

                            // Don't override by the CBT change sizes, instead override by the Active area sizes
                            var tempActiveAreas = new SortedList<string, SortedList<long, long>>();
                            // Active areas go into throwaway lists here, so the changed ranges
                            // already stored in CbtChangeLists stay in place. Only the size is
                            // taken from them; if they fail, sizeToUpdate stays at -1.
                            var tempSizes = new SortedList<string, long>();
                            if (PopulateActiveAreas(file, tempActiveAreas, tempSizes))
                            {
                                sizeToUpdate = tempSizes[file.SourceFilePath];
                            }
                        }
                        else
                        {
                            Log(methodName, "CBT 2016: NOT Full backup: Changed Blocks not available");
                            AddCbtWarning(new Exception("ALTERR_RCTCONTROLLER_CBT_002"));
                            if (PopulateActiveAreas(file))
                            {
                                Log(methodName, "CBT 2016: NOT Full backup: Active Areas available");
                                // Change over to active areas
                                backupTypeDecisions.Add(file.SourceFilePath, CbtDecision2016.ActiveAreaBackupDueToUnavailableChangedAreas);
                                file.CbtStatus = BackupCbtStatus.ActiveDueToChangedAreasUnavailable;
                                sizeToUpdate = CbtChangeSizes[file.SourceFilePath];

                            }
                            else
                            {
                                Log(methodName, "CBT 2016: NOT Full backup: Active Areas not available");
                                // Full backups
                                backupTypeDecisions.Add(file.SourceFilePath, CbtDecision2016.DynamicDiskLimitationsCausingFullScanDueToMissingCbtChangesOrActiveAreas);
                                file.CbtStatus = BackupCbtStatus.ActiveDueToChangedAreasUnavailable;
                            }
                        }
                    }

                    Log(methodName, "Updating OriginalFileSize to " + sizeToUpdate);
                    // A value of -1 means no size was found, so OriginalSize is left alone.
                    // Otherwise it is raised to at least 1; for example, a disk with no allocated
                    // areas gets 1 rather than 0.
                    if (sizeToUpdate >= 0)
                    {
                        file.OriginalSize = Math.Max(1, sizeToUpdate);
                        updateRequired = true;
                    }
                }
                else
                {
                    Log(methodName, "Cbt is not supported or not available");
                    // With CBT disabled, the file still gets a decision entry, which
                    // CreateSourceDescriptor reads. Undetected leads to null ranges there.
                    backupTypeDecisions.Add(file.SourceFilePath, CbtDecision2016.Undetected);
                    file.CbtStatus = BackupCbtStatus.Off;
                }

                // The indexer would throw if no branch had added a decision, but every branch
                // above adds one.
                Log(methodName, "FINAL DECISION FOR DISK = " + backupTypeDecisions[file.SourceFilePath]);
                Log(methodName, "FINAL DECISION FOR BACKUP FILE = " + file.CbtStatus);
            }

            if (updateRequired)
            {
                // Sizes are recalculated once for the whole history entry, and only when at least
                // one file's OriginalSize changed.
                BackupProvider.CalculateBackupHistoryOriginalSize(NewBackupHistoryEntry);
            }
        }

        /// <summary>
        /// Adds at most one CBT warning per controller, guarded by the inherited AddedCbtWarning
        /// flag. Later calls with other errors are ignored.
        /// </summary>
        private void AddCbtWarning(Exception ex)
        {
            if (!AddedCbtWarning)
            {
                AddedCbtWarning = true;

                var message = ErrorMessageHandler.BuildFromException(DateTime.Now,
                    ex,
                    Job.ID,
                    ErrorMessageOperationType.SnapshotVss,
                    ErrorMessageSeverity.Warning,false);
                AddErrorMessage(message);
                WarningIcon = true;
            }
        }

        /// <summary>
        /// Disks use the decision from HandleCbtLogic, so that method must already have recorded
        /// every disk path passed here; otherwise the lookup throws KeyNotFoundException.
        /// </summary>
        protected override SourceDescriptor CreateSourceDescriptor(
            BackupFile backupFile,
            SortedList<long, long> changeRanges,
            bool isFileOnClusterSharedVolume)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Creating Source Descriptor for: " + backupFile.SourceFilePath);

            if (SourceFileTypes.IsFileHyperVDisk(backupFile.SourceFilePath))
            {
                var backupType = backupTypeDecisions[backupFile.SourceFilePath];

                // Ranges are passed for the active-area and incremental decisions. Full scans and
                // Undetected get null ranges.
                bool useChangeRanges = backupType == CbtDecision2016.ActiveAreasExclusively
                    || backupType == CbtDecision2016.ActiveAreaBackupDueToUnavailableChangedAreas
                    || backupType == CbtDecision2016.CbtIncrementally;
                SortedList<long, long> ranges = useChangeRanges ? CbtChangeLists[backupFile.SourceFilePath] : null;

                // The active-area flag is set only for the two active-area decisions, not for
                // incremental reads.
                var useActiveAreaBackup = backupType == CbtDecision2016.ActiveAreasExclusively
                    || backupType == CbtDecision2016.ActiveAreaBackupDueToUnavailableChangedAreas;
                // The stream factory opens each path read-only as a virtual disk, allows VHD sets,
                // and picks the legacy VHD type or the VHDX type based on the path.
                return new SourceDescriptor(backupFile, ranges, isFileOnClusterSharedVolume, useActiveAreaBackup,
                    path => new VhdStream(
                        readOnly: true,
                        path: path,
                        allowVhdSetOpen: true,
                        diskType: SourceFileTypes.IsHyperVLegacyVHD(path) ? VhdStream.DiskType.VhdUnknown : VhdStream.DiskType.VhdxUnknown
                ));
            }
            else if (SourceFileTypes.IsHyperV2016OrLaterVmFile(backupFile.SourceFilePath))
            {
                // Use CBT change ranges if supported
                return new SourceDescriptor(backupFile, changeRanges, isFileOnClusterSharedVolume, true);
            }
            else
            {
                // All other files go through the base controller's descriptor logic.
                return base.CreateSourceDescriptor(backupFile, changeRanges, isFileOnClusterSharedVolume);
            }
        }

        /// <summary>
        /// The progress total is the sum of range lengths for descriptors that have ranges, plus
        /// the full source size for the rest. Example: the ranges (0, 4096) and (8192, 1024) add
        /// 5120.
        /// </summary>
        protected override void SetTotalFilesProgress()
        {
            Log(MethodBase.GetCurrentMethod().Name, "Setting progress total");

            ProgressObject.Total = 0;
            foreach (var file in sourceDescriptors)
            {
                if (file.ChangeRanges != null)
                {
                    long narrowSize = file.ChangeRanges.Sum((x) => x.Value); // Expensive to call, but calculating once should be ok
                    ProgressObject.Total += narrowSize;
                    Log(MethodBase.GetCurrentMethod().Name, "Adding CBT size of " + narrowSize + " for " + file.SourcePath);
                }
                else
                {
                    ProgressObject.Total += file.SourceSize;
                    Log(MethodBase.GetCurrentMethod().Name, "Adding full scan size of " + file.SourceSize + " for " + file.SourcePath);
                }
            }
            // Progress restarts at zero against the new total, and marquee mode is turned off
            // before the object is published.
            ProgressObject.Current = 0;

            ProgressObject.ShowMarquee = false;

            SetProgressObject(ProgressObject, false);

            Log(MethodBase.GetCurrentMethod().Name, "Set Progress Total as: " + ProgressObject.Total);
        }

        /// <summary>
        /// Opens the existing repository and realm, then stores each configuration file kept in
        /// tempConfigFiles under a shortened ID with the backup version time.
        /// </summary>
        protected override void SaveConfigFiles()
        {
            RepositoryProvider repositoryProvider = new RepositoryProvider(BackupLocation, ConfigurationProvider, TemporaryFolderProvider.FolderPath, Logger, FileAndFolderNames.V7BasePath);

            repositoryProvider.Open(FileMode.Open);
            repositoryProvider.SelectRealm(RealmId, FileMode.Open);
            // Also records the selected realm's base path in the inherited RealmPath.
            RealmPath = repositoryProvider.SelectedRealmPathProvider.RealmBasePath;

            // Only paths that SourceFileTypes treats as configuration files are kept, and each ID
            // is the file name without its extension. The query is lazy, so it runs again in the
            // loop below.
            var unshortenedIds = tempConfigFiles
                .Where(SourceFileTypes.IsConfigFile)
                .Select(path => new { Path = path, FileName = Path.GetFileNameWithoutExtension(path) });

            //Shorten names retrying with one more character if already being used
            var shortenedIds = UniqueHelper.ShortenNamesButKeepUnique(
                unshortenedIds.Select(x => x.FileName),
                3);

            // Each file is opened for reading while others may still read and write it, and it is
            // closed after its upload.
            foreach (var x in unshortenedIds)
            {
                using (CompatibleFileStream fileStream = new CompatibleFileStream(x.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileOp.FileAttrib.CreateAlways, Logger))
                {
                    // The shortened ID is looked up by the full file name, so the map returned by
                    // ShortenNamesButKeepUnique must hold every name from the query.
                    string shortenedId = shortenedIds[x.FileName];
                    Log(MethodBase.GetCurrentMethod().Name, $"Shortened VM config ID to '{shortenedId}' from '{x.FileName}'");
                    repositoryProvider.PutVmConfigFile(null, Job.ClusterId, VirtualMachine.VirtualMachineSystemId, shortenedId, BackupParameters.VersionTime, fileStream, EncKey);
                }
            }
        }

        /// <summary>
        /// Waits in two phases under one shared deadline taken from MergeVhdWaitTimeoutDefault.
        /// First it waits while the host reports a merge in progress, then until none of the VM's
        /// current paths for the given disk IDs is in the starting list. Returns true only when
        /// that change was seen.
        /// </summary>
        private bool WaitForMergeToFinish(List<string> initialDiskList, List<string> diskIds, out List<string> updatedDiskList)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Waiting for merge");
            // Sleep first for a bit to give the VM time to merge the disks.
            Thread.Sleep(TimeSpan.FromSeconds(5));

            // Wait for the files to be merged and the files to change
            bool vhdFilesMerged = ProviderFactory.GetHyperVLocalHostEnvironmentProvider().CheckSnapshotMergeStatus(HostMachine, VirtualMachine);

            // The deadline starts here, after the first five-second sleep. Time used by the merge
            // phase is no longer available to the file-change phase.
            var mergeWaitTimeout = (Deadline)ConfigurationProvider.MergeVhdWaitTimeoutDefault;
            if (vhdFilesMerged)
            {
                Log(methodName, "Waiting for VHD merging");
                while (vhdFilesMerged && !mergeWaitTimeout.Expired)
                {
                    mergeWaitTimeout.SleepAtMost(TimeSpan.FromSeconds(5));
                    vhdFilesMerged = ProviderFactory.GetHyperVLocalHostEnvironmentProvider().CheckSnapshotMergeStatus(HostMachine, VirtualMachine);
                }
                Log(methodName, "VHD Merging complete: " + vhdFilesMerged);
            }

            bool filesChangedDetected = false;
            // If the deadline expires before any change is seen, the caller gets the starting list
            // back along with false.
            updatedDiskList = initialDiskList;
            Log(methodName, "Waiting for VHD files changed");
            while (!filesChangedDetected && !mergeWaitTimeout.Expired)
            {
                // Get the current disk list
                var currentDiskList = rctProvider.GetDiskPathsForDiskIds(VirtualMachine.VirtualMachineSystemId, diskIds, out var diskIdRequestException);
                if (diskIdRequestException != null)
                {
                    throw new Exception("ALTERR_RCTCONTROLLER_015", diskIdRequestException);
                }
                else
                {
                    // Example: a start of {A, B} and a current list of {C, D} give an empty
                    // intersection, which counts as changed. A current list of {C, B} still shares
                    // B, so the loop sleeps and polls again.
                    filesChangedDetected = !currentDiskList.Intersect(initialDiskList).Any();

                    if (filesChangedDetected)
                    {
                        Log(methodName, "Files changed detected");
                        updatedDiskList = currentDiskList;
                    }
                    else
                    {
                        mergeWaitTimeout.SleepAtMost(TimeSpan.FromSeconds(5));
                    }
                }
            }
            Log(methodName, "VHD files changed complete: " + filesChangedDetected);

            Log(methodName, "Merge Completed");

            return filesChangedDetected;
        }

        /// <summary>
        /// Pairs each disk path with the ID at the same index in rctIds and copies that ID to every
        /// history file whose source path matches, ignoring case. rctIds must therefore have at
        /// least as many entries as listOfDisks, in the same order.
        /// </summary>
        private void UpdateFilesRCTs(bool filesChangedDetected, List<string> listOfDisks, List<string> rctIds)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;
            // When no change was detected, the IDs are left untouched and only a log line is
            // written.
            if (filesChangedDetected)
            {
                Log(methodName, "Updating rctIds");
                for (int i = 0; i < listOfDisks.Count; i++)
                {
                    var currentDisk = listOfDisks[i];
                    foreach (var backupFile in NewBackupHistoryEntry.Files.Where(backupFile => backupFile.SourceFilePath.Equals(currentDisk,StringComparison.InvariantCultureIgnoreCase)))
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
        /// Keeps the non-empty reference point IDs of the four latest history entries, plus the new
        /// one. It deletes every other reference point the provider returns for the VM, and the
        /// first failed delete stops the loop with an error.
        /// </summary>
        private void PerformReferencePointsCleanup(string lastReferencePointId)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Performing Reference Points cleanup");

            var referencePointsToNotCleanUp = BackupHistoryManager
                .GetLatestHistoryEntries(4)
                .Where(nullcheck=>!String.IsNullOrEmpty(nullcheck.ReferencePointId))
                .Select(entry => entry.ReferencePointId).ToList();

            // The new reference point is added explicitly, so it is kept whatever the history
            // entries hold.
            referencePointsToNotCleanUp.Add(lastReferencePointId);

            Log(methodName, "Got Backup History Past Entries");

            var referencePointsToCleanUp = rctProvider.GetReferencePointsToCleanup(VirtualMachine.VirtualMachineSystemId, referencePointsToNotCleanUp);

            Log(methodName, $"Got reference points to clean up {referencePointsToCleanUp.Count}");

            Exception exception = null;
            if (referencePointsToCleanUp.Any())
            {
                foreach (var referencePoint in referencePointsToCleanUp)
                {
                    Log(methodName, $"Removing reference point: {referencePoint}");
                    rctProvider.DeleteVmReferencePoint(VirtualMachine.VirtualMachineSystemId, referencePoint, null,
                                                       ref exception);
                    if (exception != null) throw new Exception("ALTERR_RCTCONTROLLER_017", exception);
                    Log(methodName, $"Reference point removed: {referencePoint}");
                }
            }

            Log(methodName, "Reference Points cleanup complete");
        }

        /// <summary>
        /// Finishes the checkpoint after the backup. On success it converts the checkpoint into a
        /// reference point and records new change IDs; on any other result, or a missing one, it
        /// destroys the checkpoint. Any failure here becomes a warning and does not change the job
        /// result.
        /// </summary>
        protected override void PlatformSpecificReleaseOperations(BaseOperationResult returnResult)
        {
            var methodName = MethodBase.GetCurrentMethod().Name;

            try
            {
                Log(methodName, "Processing platform specific release operations");

                //Some things in the job may have went wrong before the initial snapshot, so nothing else to release for excample
                if (string.IsNullOrEmpty(productionCheckPointId))
                {
                    Log(methodName, "Production checkpoint Id is empty - ignoring release operations");
                    return;
                }

                if (returnResult != null && returnResult.JobResult == BaseResult.Success)
                {
                    Log(methodName, "Performing success release operations");
                    // The disk paths are read before conversion, so the merge wait can tell when
                    // they have changed. Null is passed for the disk IDs.
                    var listOfDisksPreBackupMerge = rctProvider.GetDiskPathsForDiskIds(VirtualMachine.VirtualMachineSystemId, null, out var exception);
                    if (exception != null)
                    {
                        throw new Exception("ALTERR_RCTCONTROLLER_004", exception);
                    }

                    string newRctReferencePoint = null;
                    List<string> diskIds = null;
                    List<string> rctIds = null;

                    // Convert backup checkpoint...
                    Log(methodName, "Converting Backup Checkpoint");
                    // Conversion fills in the new reference point ID, the disk IDs and the
                    // matching change IDs through the ref arguments. UpdateFilesRCTs relies on the
                    // order of rctIds.
                    rctProvider.ConvertVmBackupCheckpoint(VirtualMachine.VirtualMachineSystemId, productionCheckPointId, ref newRctReferencePoint, ref diskIds, ref rctIds, ref exception);
                    if (exception != null)
                    {
                        throw new Exception("ALTERR_RCTCONTROLLER_005", exception);
                    }
                    Log(methodName, "Converted Backup Checkpoint");

                    //Important, this should be after converting the checkpoint, because the disk snapshot path will change.
                    var listOfDisksPostBackupMerge = rctProvider.GetDiskPathsForDiskIds(VirtualMachine.VirtualMachineSystemId, diskIds, out exception);
                    if (exception != null) throw new Exception("ALTERR_RCTCONTROLLER_006", exception);
                    Log(methodName, "Got disk list");



                    // Update the reference point ID in the history file
                    NewBackupHistoryEntry.ReferencePointId = newRctReferencePoint;

                    // Wait for the merge to finish, and get new disks to update the temporary rctIds.
                    bool filesChangedDetected = WaitForMergeToFinish(listOfDisksPreBackupMerge, diskIds, out var listOfDisksPostBackupAndMergeProcess);
                    // If the wait times out, filesChangedDetected is false and the change IDs in
                    // the history entry are not updated.
                    UpdateFilesRCTs(filesChangedDetected, listOfDisksPostBackupAndMergeProcess, rctIds);

                    PerformReferencePointsCleanup(newRctReferencePoint);
                    Log(methodName, "Success release operations complete");
                }
                else
                {
                    // A null result also takes this branch, so the checkpoint is destroyed
                    // whenever success was not reported.
                    Log(methodName, $"Performing {returnResult?.JobResult} release operations");

                    //Destroy a checkpoint that wasn't converted (canceled)
                    rctProvider.DestroySnapshot(VirtualMachine.VirtualMachineSystemId, productionCheckPointId, out var exception);
                    if (exception != null) throw new Exception("ALTERR_RCTCONTROLLER_007", exception);

                    Log(methodName, $"{returnResult?.JobResult} release operations complete");
                }

            }
            catch (Exception ex)
            {
                Log(methodName, $"ADDITIONAL EXCEPTION (Backup has already {(returnResult != null && returnResult.JobResult != BaseResult.Success ? "failed" : "succeeded")}): Cannot release HyperV backup", ex);

                // Add error to additional job messages;
                var warningMessage = ErrorMessageHandler.BuildFromException(DateTime.Now,
                    new Exception("ALTERR_RCTCONTROLLER_008", ex),
                    Job.ID,
                    ErrorMessageOperationType.SnapshotVss,
                    ErrorMessageSeverity.Warning,false);
                AddErrorMessage(warningMessage);
                WarningIcon = true;

                if (returnResult != null)
                {
                    // The warning is also copied onto the result object, so callers see it even
                    // though no exception is thrown.
                    returnResult.HasWarnings = WarningIcon;
                }
            }

        }

        /// <summary>
        /// Does nothing after the release step for this controller.
        /// </summary>
        protected override void PlatformSpecificFollowUpOperations(BaseOperationResult returnResult)
        {

        }
    }
}
