/*
 * Backs up one Hyper-V virtual machine from a production checkpoint, using the RCT provider for
 * both the checkpoint and per-disk change data. PlatformSpecificPreBackupCalls checks the
 * configuration version and removes leftover checkpoints. It then creates a checkpoint, trying
 * application-consistent first and falling back to crash-consistent, and rebuilds the source file
 * list from that checkpoint's disks and configuration files. HandleCbtLogic records one decision
 * per trackable disk in backupTypeDecisions (changed blocks, allocated areas or full read), and
 * CreateSourceDescriptor later reads those decisions to build each disk's descriptor.
 * PlatformSpecificReleaseOperations ends the job: on success it converts the checkpoint into a
 * reference point, waits for disk merges, stores the new change IDs and prunes old reference
 * points; otherwise it destroys the checkpoint. productionCheckPointId is set by checkpoint
 * creation and read by every later step, so that creation must come first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Lannoto.Base.Errors;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Base.VirtualDisks;
using Lannoto.Common.DataTransfer.Core;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataStructures;
using Lannoto.Contracts.Data.HyperV;
using static Lannoto.Contracts.Data.HyperV.Checkpoints;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.Interfaces.VSS.Facade;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Vss;
using FileAttrib = Lannoto.Base.IO.FileOp.FileAttrib;
using BackupFile = Lannoto.Vmb.SharedContracts.Data.BackupData.BackupFile;
using BackupHistoryConsistencyType = Lannoto.Vmb.SharedContracts.Data.BackupData.BackupHistoryConsistencyType;
using BackupCbtStatus = Lannoto.Vmb.SharedContracts.Data.BackupData.BackupCbtStatus;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    public partial class CdpHyperVBackupControllerRct : CdpHyperVBackupController
    {
        /// <summary>
        /// Allocated-area totals per source path, filled only on the incremental path of
        /// HandleCbtLogic. They are kept apart from CbtChangeSizes so the changed-block total for
        /// the same path is not replaced. CreateSourceDescriptor reads them into
        /// FreeSpaceExtraValue.
        /// </summary>
        protected readonly SortedList<string, long> RctActiveAreasSizes = new SortedList<string, long>();
        /// <summary>
        /// Decision per disk source path. HandleCbtLogic adds exactly one entry for each trackable
        /// modified file, and SortedList.Add throws if a path is added twice.
        /// CreateSourceDescriptor indexes this list directly, so every Hyper-V disk must have a
        /// decision before descriptors are built.
        /// </summary>
        private readonly SortedList<string, CbtDecision2016> backupTypeDecisions;
        private readonly IRctUtilities rctProvider;
        /// <summary>
        /// Disk paths returned for the production checkpoint: the key is used as source and VSS
        /// path, the value as platform path.
        /// </summary>
        private Dictionary<string, string> virtualDiskTree;
        /// <summary>
        /// Stays empty until PerformProductionCheckpoint stores the checkpoint ID.
        /// GenerateVmConfigFilesToBackup and PlatformSpecificReleaseOperations test for empty
        /// before using it.
        /// </summary>
        private string productionCheckPointId = "";

        /// <summary>
        /// The RCT provider is obtained once from the factory with this controller's logger and is
        /// shared by all later checkpoint, change and cleanup calls.
        /// </summary>
        public CdpHyperVBackupControllerRct(Job job, Contracts.Interfaces.IProviderFactory providerFactory, IDriveSharing driveSharing, ISnapshotHandler snapshotHandler, IReplicationDataTransmitterFactory replicationDataTransmitterFactory, ILogProvider logProvider) : base(job, providerFactory, driveSharing, snapshotHandler, replicationDataTransmitterFactory, logProvider)
        {
            backupTypeDecisions = new SortedList<string, CbtDecision2016>();
            rctProvider = ProviderFactory.GetRctUtilities(Logger);
        }

        /// <summary>
        /// The snapshot result is set by PerformProductionCheckpoint instead, so there is nothing
        /// to handle here.
        /// </summary>
        protected override void HandleVssResult()
        {
            // no vss through tavss  here
        }

        public override void UpdateXmlReferences(List<string> b)
        {
            // no vhd-iso files with cdp for now  here
        }

        /// <summary>
        /// After the base setup, any source file without a VSS path gets its source path copied in,
        /// so later steps that read VssPath always find a value for these entries.
        /// </summary>
        protected override void InitialiseParameters()
        {
            base.InitialiseParameters();
            BackupParameters.BackupSourceFiles.ForEach(file =>
            {
                if (string.IsNullOrEmpty(file.VssPath))
                {
                    file.VssPath = file.SourcePath;
                }
            });
        }

        /// <summary>
        /// Must run after PerformProductionCheckpoint, because the disk list is requested for
        /// productionCheckPointId. Each returned disk becomes one BackupSourceFile.
        /// </summary>
        private void GetBackupSourceFilesPostSnapshot()
        {
            Tracer.Info("Getting backup source files", this, "GetBackupSourceFilesPostSnapshot");
            virtualDiskTree = rctProvider.GetVhdPathDetailsForVM(VirtualMachine.VirtualMachineSystemId, productionCheckPointId);

            foreach (KeyValuePair<string, string> virtualDisk in virtualDiskTree)
            {
                // Paths are compared with string equality, which is case-sensitive. A path already
                // in the list stops the backup instead of being added a second time.
                if (BackupParameters.BackupSourceFiles.Any(f => f.SourcePath == virtualDisk.Key))
                {
                    throw new Exception("ALTERR_RCTCONTROLLER_414");
                }

                BackupParameters.BackupSourceFiles.Add(new BackupSourceFile
                {
                    IsFileOnClusterSharedVolume = false,
                    IsVmConfigFile = false,
                    SourcePath = virtualDisk.Key,
                    PlatformPath = virtualDisk.Value,
                    VmConfigFile = null,
                    VssPath = virtualDisk.Key,
                    LocationType = VssLocationType.Unknown,
                    AddedExclusivelyByVss = false,
                    AutoRecoveryFile = false
                });
            }
        }

        /// <summary>
        /// Stores the raw version string in ConfigurationVersion, then parses it as a decimal with
        /// the invariant culture, so "9.0" parses the same on every locale. Versions below 8 or
        /// above MaxSupportedVmConfigVersion stop the backup. For example, with a maximum of 10,
        /// "9.0" passes, "7.5" throws _019 and "10.1" throws _021. A string that is not a number
        /// makes Convert.ToDecimal throw before either check runs.
        /// </summary>
        private void VerifyConfigurationVersion()
        {
            MethodBase methodInfo = MethodBase.GetCurrentMethod();
            Log(methodInfo, "Checking configuration version...");

            string configVersion = rctProvider.GetVmConfigurationVersionStr(VirtualMachine.VirtualMachineSystemId);
            ConfigurationVersion = configVersion;
            decimal configurationVersion = Convert.ToDecimal(configVersion, CultureInfo.InvariantCulture);

            if (configurationVersion < 8)
            {
                Log(methodInfo, string.Format("Configuration version is not supported: {0}", configurationVersion));
                throw new Exception("ALTERR_RCTCONTROLLER_019");
            }

            if (configurationVersion > BackupControllerOptions.MaxSupportedVmConfigVersion)
            {
                Log(methodInfo, string.Format("Configuration version is not supported: {0}", configurationVersion));
                // The maximum supported version is appended to the error text after the "|^|"
                // separator.
                throw new Exception("ALTERR_RCTCONTROLLER_021" + "|^|" + BackupControllerOptions.MaxSupportedVmConfigVersion);
            }

            Log(methodInfo, string.Format("Checked configuration version: {0}", configurationVersion));
        }

        /// <summary>
        /// Destroys each leftover checkpoint the provider reports for the VM, one at a time, and
        /// waits for the merge after each one before moving on. Every failure, including the
        /// specific _013 and _018 errors, is rethrown wrapped in _010. Callers therefore find the
        /// detailed code as the inner exception.
        /// </summary>
        private void PerformProductionCheckpointCleanup()
        {
            MethodBase methodInfo = MethodBase.GetCurrentMethod();

            using (Logger.TraceRegion(this, MethodBase.GetCurrentMethod(), "Checkpoint Cleanup"))
            {

                Log(methodInfo, "Starting checkpoint cleanup");

                try
                {
                    // When the provider returns an empty dictionary, the loop is skipped and only
                    // the start and finish are logged.
                    Dictionary<string, string> checkpointsTorCleanup = rctProvider.GetSnapshotsToCleanup(VirtualMachine.VirtualMachineSystemId);
                    Log(methodInfo, string.Format("{0} checkpoints to  cleanup", checkpointsTorCleanup.Count));

                    Exception operationException;

                    if (checkpointsTorCleanup.Count != 0)
                    {

                        foreach (KeyValuePair<string, string> checkpointToCleanup in checkpointsTorCleanup)
                        {
                            Log(methodInfo, "Checkpoint cleanup " + checkpointToCleanup.Key + " :: " + checkpointToCleanup.Value);
                            Exception comErr;

                            // Disk paths and IDs are read again before every destroy, so the merge
                            // wait compares against the paths as they were just before that
                            // checkpoint went away.
                            Dictionary<string, string> diskPathsIdsForVm = rctProvider.GetDiskPathsIdsForVm(VirtualMachine.VirtualMachineSystemId, out comErr);

                            if (comErr != null)
                            {
                                throw new Exception("ALTERR_RCTCONTROLLER_013", comErr);
                            }

                            rctProvider.DestroySnapshot(VirtualMachine.VirtualMachineSystemId, checkpointToCleanup.Value, out operationException);

                            Log(methodInfo, "Done snapshot cleanup " + checkpointToCleanup.Key + " :: " + checkpointToCleanup.Value);

                            if (operationException != null)
                            {
                                Log(methodInfo, "Error occured during cleanup", operationException);
                                throw new Exception("ALTERR_RCTCONTROLLER_018", operationException);
                            }

                            List<string> updatedDiskList;
                            // The dictionary values are passed as the paths to watch and the keys
                            // as the disk IDs to look up. The returned flag and updated list are
                            // not used, so a merge that times out does not stop the cleanup loop.
                            WaitForMergeToFinish(diskPathsIdsForVm.Select(d => d.Value).ToList(), diskPathsIdsForVm.Select(x => x.Key).ToList(), out updatedDiskList);
                        }
                    }

                    Log(methodInfo, "Finished checkpoint cleanup");
                }
                catch (Exception ex)
                {
                    throw new Exception("ALTERR_RCTCONTROLLER_010", ex);
                }
            }
        }

        //// VSS path function specific to RCT  here
        private DateTime PerformProductionCheckpoint()
        {
            // Crash-consistent is chosen without trying application consistency when the job sets
            // SkipVss or the VM is in the Saved state. Otherwise an application-consistent
            // checkpoint is tried first, and any exception from it leads to one crash-consistent
            // attempt with a warning. If that second attempt also throws, the exception leaves
            // this method. The returned time is the checkpoint creation time in UTC.
            bool performCrashConsistent;

            if (VirtualMachine.BackupSettings.SkipVss)
            {
                Tracer.Info("VM has SkipVss...Performing Crash-Consistent Checkpoint", this, "PerformProductionCheckpoint");
                performCrashConsistent = true;
            }
            else
            {
                Tracer.Info("Checking VM State", this, "PerformProductionCheckpoint");
                // The VM state is queried only when VSS is not skipped, so a SkipVss job never
                // calls GetVMState here.
                VirtualMachineState vmState = rctProvider.GetVMState(VirtualMachine.VirtualMachineSystemId);
                Tracer.Info("VM State: " + vmState, this, "PerformProductionCheckpoint");
                performCrashConsistent = vmState == VirtualMachineState.Saved;
                if (performCrashConsistent)
                {
                    Tracer.Info("VM is in saved state...Performing Crash-Consistent Checkpoint", this, "PerformProductionCheckpoint");
                }
            }

            if (performCrashConsistent)
            {
                var time = PerformProductionCheckpoint(BackupConsistencyLevel.CrashConsistent);
                BackupParameters.SnapshotResult = SnapshotResult.Success;
                Tracer.Info("Crash-Consistent Checkpoint Done", this, "PerformProductionCheckpoint");
                return time;
            }

            Tracer.Info("Crash-Consistent not forced", this, "PerformProductionCheckpoint");

            try
            {
                Tracer.Info("Performing Application-Consistent Checkpoint", this, "PerformProductionCheckpoint");
                var time = PerformProductionCheckpoint(BackupConsistencyLevel.ApplicationConsistent);
                // Success is recorded only after the checkpoint call returns without throwing.
                BackupParameters.SnapshotResult = SnapshotResult.Success;
                Tracer.Info("Application-Consistent Checkpoint done", this, "PerformProductionCheckpoint");
                return time;
            }
            catch (Exception ex)
            {
                Tracer.Warn("Application-Consistent Checkpoint Failed: Trying Crash-Consistent Checkpoint", ex, this, "PerformProductionCheckpoint");
                var time = PerformProductionCheckpoint(BackupConsistencyLevel.CrashConsistent);
                // CrashConsistent as the snapshot result marks a fallback, which is different from
                // a crash-consistent checkpoint chosen from the start; that case records Success.
                BackupParameters.SnapshotResult = SnapshotResult.CrashConsistent;
                Tracer.Info("Crash-Consistent Checkpoint done...setting warning", this, "PerformProductionCheckpoint");
                // The warning is built from the fixed _011 code; the original exception reaches
                // only the trace log above.
                BackupParameters.SnapshotErrorMessage = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RCTCONTROLLER_011"), Job.ID, ErrorMessageOperationType.FileBackup, ErrorMessageSeverity.Warning, false);
                AddErrorMessage(BackupParameters.SnapshotErrorMessage);
                WarningIcon = true;
                return time;
            }
        }

        /// <summary>
        /// Creates one checkpoint at the given level and throws _002, with the provider's exception
        /// inside, if creation failed. On success it records the checkpoint ID and the matching
        /// history consistency type and returns the creation time converted to UTC.
        /// </summary>
        private DateTime PerformProductionCheckpoint(BackupConsistencyLevel consistencyLevel)
        {
            Tracer.Info(string.Format("PERFORMING {0} PRODUCTION CHECKPOINT...", consistencyLevel), this, "PerformProductionCheckpoint");

            string registrationErrorCode;
            DateTime creationTimeStamp;
            Exception exception;

            rctProvider.CreateVmProductionCheckpoint(VirtualMachine.VirtualMachineSystemId, consistencyLevel, out registrationErrorCode, out creationTimeStamp, out exception);

            if (exception != null)
            {
                throw new Exception("ALTERR_RCTCONTROLLER_002", exception);
            }

            // The string returned in the third argument is the value every later step uses as the
            // checkpoint ID.
            productionCheckPointId = registrationErrorCode;
            Tracer.Info(string.Format("PERFORMED {0} PRODUCTION CHECKPOINT", consistencyLevel), this, "PerformProductionCheckpoint");

            SnapshotConsistencyType = consistencyLevel == BackupConsistencyLevel.ApplicationConsistent ? BackupHistoryConsistencyType.ApplicationConsistent : BackupHistoryConsistencyType.CrashConsistent;
            return creationTimeStamp.ToUniversalTime();
        }

        /// <summary>
        /// Needs a checkpoint to exist, so it throws _014 when productionCheckPointId is still
        /// empty. Otherwise it returns the checkpoint's configuration file paths, or throws _009
        /// when the provider reports an error.
        /// </summary>
        private List<string> GenerateVmConfigFilesToBackup()
        {
            if (string.IsNullOrEmpty(productionCheckPointId))
            {
                throw new Exception("ALTERR_RCTCONTROLLER_014");
            }

            Exception rctProviderException;
            string[] vmProductionCheckpointFiles;

            rctProvider.GetVmProductionCheckpointFiles(VirtualMachine.VirtualMachineSystemId, productionCheckPointId, out vmProductionCheckpointFiles,
                out rctProviderException);

            if (rctProviderException != null)
            {
                throw new Exception("ALTERR_RCTCONTROLLER_009", rctProviderException);
            }

            return vmProductionCheckpointFiles.ToList();
        }

        /// <summary>
        /// Adds each checkpoint configuration file to the source list, using the same path as
        /// source, platform and VSS path. It returns the same paths so the caller can keep them in
        /// TempConfigFiles, which SaveConfigFilesSbl reads later. A null or empty result gives an
        /// empty list and adds nothing.
        /// </summary>
        private List<string> GetProductionSnapshotConfigFiles()
        {
            var returnValue = GenerateVmConfigFilesToBackup();

            if (returnValue != null && returnValue.Count > 0)
            {
                for (var counter = 0; counter < returnValue.Count; counter++)
                {
                    BackupParameters.BackupSourceFiles.Add(new BackupSourceFile
                    {
                        IsFileOnClusterSharedVolume = false,
                        IsVmConfigFile = false,
                        SourcePath = returnValue[counter],
                        PlatformPath = returnValue[counter],
                        VmConfigFile = null,
                        VssPath = returnValue[counter],
                        LocationType = VssLocationType.Unknown,
                        AddedExclusivelyByVss = false,
                        AutoRecoveryFile = false
                    });
                }

                return returnValue;
            }

            return new List<string>(0);
        }

        /// <summary>
        /// A failed state query is not fatal. The exception is traced and the state is recorded as
        /// Unknown so the backup can continue.
        /// </summary>
        private void FillVmStateForBackupData()
        {
            try
            {
                BackupParameters.VirtualMachineState = rctProvider.GetVMState(VirtualMachine.VirtualMachineSystemId);
                Tracer.Info("VM State: " + BackupParameters.VirtualMachineState, this, "FillVmStateForBackupData");
            }
            catch (Exception ex)
            {
                Tracer.Warn("Unable to GET VM State", ex, this, "FillVmStateForBackupData");
                BackupParameters.VirtualMachineState = VirtualMachineState.Unknown;
            }
        }

        protected override void PreAllowedOperationCalls()
        {
            // no version setup here
        }

        /// <summary>
        /// The order matters. The version check runs before anything changes on the host. Old
        /// checkpoints are cleaned up before a new one is made. The source list is reset before the
        /// checkpoint and filled only afterwards, because both the disks and the config files are
        /// looked up through productionCheckPointId.
        /// </summary>
        protected override void PlatformSpecificPreBackupCalls()
        {
            MethodBase methodInfo = MethodBase.GetCurrentMethod();
            Tracer.Info("Starting platform specific calls...", this, "PlatformSpecificPreBackupCalls");

			// The progress sub-operation is set to SHADOW_COPY before the checkpoint work begins.
			ProgressObject.CurrentSubOperationCode = "SHADOW_COPY";
			SetProgressObject(ProgressObject, false);

			VerifyConfigurationVersion();
            PerformProductionCheckpointCleanup();
            FillVmStateForBackupData();

            // Replaces any list prepared during InitialiseParameters, so the backup covers only
            // what the new checkpoint reports.
            BackupParameters.BackupSourceFiles = new List<BackupSourceFile>();

            BackupParameters.VersionTime = PerformProductionCheckpoint();
            // The checkpoint's UTC creation time becomes both the version time and the backup
            // descriptor timestamp.
            BackupDescriptor.BackupTimestamp = BackupParameters.VersionTime;

            GetBackupSourceFilesPostSnapshot();

            TempConfigFiles.AddRange(GetProductionSnapshotConfigFiles());

            // Runs only after both the disk entries and the configuration file entries have been
            // added.
            PostVssCheckFilesExist();

            foreach (BackupSourceFile bStream in BackupParameters.BackupSourceFiles)
            {
                Log(methodInfo, "BackupSourceFile: path: " + bStream.SourcePath);
                Log(methodInfo, "BackupSourceFile: platform path: " + bStream.PlatformPath);
                Log(methodInfo, "BackupSourceFile: vss path: " + bStream.VssPath);
            }

            PostVssTimeZoneCheck();

            Log(methodInfo, "BackupParameters: version time: " + BackupParameters.VersionTime.ToLongDateString() + " " + BackupParameters.VersionTime.ToLongTimeString());
            Log(methodInfo, "BackupParameters: snapshot result: " + BackupParameters.SnapshotResult);
            Log(methodInfo, "BackupParameters: backup source files count: " + BackupParameters.BackupSourceFiles.Count);
        }

        /// <summary>
        /// Writes into the shared CbtChangeLists and CbtChangeSizes, which CreateSourceDescriptor
        /// reads for the FullToActive decisions.
        /// </summary>
        private bool PopulateActiveAreas(BackupFile backupFile)
        {
            return PopulateActiveAreas(backupFile, CbtChangeLists, CbtChangeSizes);
        }

        /// <summary>
        /// Turns the disk's allocated areas into an offset-to-length list and a total size, stored
        /// under the source path in the given collections. For example, areas (0, 4096) and
        /// (1048576, 8192) give two entries and a total of 12288. It returns false when the areas
        /// cannot be computed or when any step throws, including Add finding the path already
        /// present. The log text is written in chunks of about 10000 characters, and the finally
        /// block always logs what was gathered.
        /// </summary>
        private bool PopulateActiveAreas(BackupFile backupFile, SortedList<string, SortedList<long, long>> changeLists, SortedList<string, long> changeSizes)
        {
            MethodBase methodInfo = MethodBase.GetCurrentMethod();
            try
            {
                Log(methodInfo, "Populating active areas for: " + backupFile.BackupFileName);

                var message = new StringBuilder();
                try
                {

                    int rangeCount = 0;
                    var vhdActiveAreas = ProviderFactory.VhdUtilities.GetAllocatedAreas(backupFile.SourceFilePath, Logger);
                    // A null result counts as failure. The finally block still logs before false
                    // is returned.
                    if (vhdActiveAreas == null)
                    {
                        message.Append("GetAllocatedAreas could not calculate active areas for disk");
                        return false;
                    }

                    long totalSize = 0;
                    var rangeList = new SortedList<long, long>();
                    message.Append("Offset, Length");
                    foreach (LannotoTuple<ulong, ulong> vhdActiveArea in vhdActiveAreas)
                    {
                        if (message.Length > 10000)
                        {
                            message.AppendLine();
                            message.Append("\t<continued>");
                            Log(methodInfo, message.ToString());
                            message.Clear();
                            message.Append("Offset, Length");
                        }

                        rangeCount++;
                        rangeList.Add((long)vhdActiveArea.Item1, (long)vhdActiveArea.Item2);

                        message.AppendLine();
                        message.Append('\t').Append(vhdActiveArea.Item1).Append(", ").Append(vhdActiveArea.Item2);
                        totalSize += (long)vhdActiveArea.Item2;
                    }

                    // Both collections are keyed by source path, so each path can be filled only
                    // once per collection. A second Add throws and is caught below, which returns
                    // false.
                    changeLists.Add(backupFile.SourceFilePath, rangeList);
                    changeSizes.Add(backupFile.SourceFilePath, totalSize);

                    // A disk with no allocated areas still succeeds, with an empty list and a
                    // total of 0.
                    if (rangeCount == 0)
                    {
                        message.AppendLine();
                        message.Append("\tNo active areas");
                    }

                    message.AppendLine();
                    message.Append("\tCompleted adding: ").Append(rangeCount).Append(" active areas for total active size: ").Append(totalSize);
                }
                finally
                {
                    message.AppendLine();
                    message.Append("\tFinished Populating active areas for: ").Append(backupFile.BackupFileName);
                    Log(methodInfo, message.ToString());
                }


                Log(methodInfo, "Returning success active areas");
                return true;
            }
            catch (Exception e)
            {
                Log(methodInfo, "Cannot get changed blocks for VHD: " + backupFile.SourceFilePath, e);
            }

            return false;
        }

        /// <summary>
        /// Asks the provider for the ranges changed since the file's PreviousChangeId, up to the
        /// current production checkpoint. It then pairs each offset with its length and adds the
        /// pair to a sorted list. On success the list and its total are stored in CbtChangeLists
        /// and CbtChangeSizes. Any failure, including a provider error or overflow, is logged and
        /// returns false, and nothing is stored for the path.
        /// </summary>
        private bool PopulateChangedBlocks(BackupFile backupFile)
        {
            MethodBase methodInfo = MethodBase.GetCurrentMethod();
            int rangeCount = 0;
            long totalSize = 0;
            var rangeList = new SortedList<long, long>();

            try
            {
                Log(methodInfo, "Populating changed blocks for: " + backupFile.BackupFileName + " with reference point to use = " + backupFile.PreviousChangeId);

                var message = new StringBuilder();
                try
                {
                    Exception comError;
                    ICollection<ulong> offsets, lengths;

                    ulong totalChangeSize;

                    rctProvider.GetRctChangesForDisk(backupFile.SourceFilePath, backupFile.OriginalSize, backupFile.PreviousChangeId, productionCheckPointId, out offsets, out lengths, out totalChangeSize, out comError);

                    if (comError != null)
                    {
                        throw new Exception("ALTERR_RCTCONTROLLER_003", comError);
                    }

                    var rangeListIterator = offsets.GetEnumerator();
                    var rangeLengthIteratior = lengths.GetEnumerator();

                    message.Append("Offset, Length");

                    // Offsets and lengths are paired by position, and the loop stops as soon as
                    // either sequence runs out.
                    while (rangeListIterator.MoveNext() && rangeLengthIteratior.MoveNext())
                    {
                        if (message.Length > 10000)
                        {
                            message.AppendLine();
                            message.Append("\t<continued>");
                            Log(methodInfo, message.ToString());
                            message.Clear();
                            message.Append("Offset, Length");
                        }

                        rangeCount++;
                        // The checked conversion makes an offset or length above long.MaxValue
                        // throw OverflowException, so the method returns false instead of storing
                        // a negative value.
                        checked
                        {
                            rangeList.Add((long)rangeListIterator.Current, (long)rangeLengthIteratior.Current);
                        }

                        message.AppendLine();
                        message.Append('\t').Append(rangeListIterator.Current).Append(", ").Append(rangeLengthIteratior.Current);
                        totalSize += checked((long)rangeLengthIteratior.Current);
                    }

                    if (rangeCount == 0)
                    {
                        message.AppendLine();
                        message.Append("\tNo changes");
                    }

                    message.AppendLine();
                    message.Append("\tCompleted adding " + rangeCount + " changes for total changes " + totalSize);
                }
                finally
                {
                    message.AppendLine();
                    message.Append("\tFinished Populating changed blocks for: " + backupFile.BackupFileName + " with reference point to use = " + backupFile.PreviousChangeId);
                    Log(methodInfo, message.ToString());
                }

                // RecoveryFileCbt may replace or extend the range list. When it returns true the
                // total is recounted from the list: for example, ranges (0, 512) and (4096, 1024)
                // give 1536.
                if (replicationSourceManager.RecoveryFileCbt(backupFile.SourceFilePath, ref rangeList, backupFile.OriginalSize))
                {
                    totalSize = rangeList.Sum(x => x.Value);
                    Log(methodInfo, string.Format("Updated total changes : {0}", totalSize));
                }

                // Entries are added only after every step above has succeeded. A path that is
                // already present makes Add throw, and the catch below turns that into false.
                CbtChangeLists.Add(backupFile.SourceFilePath, rangeList);
                CbtChangeSizes.Add(backupFile.SourceFilePath, totalSize);

                Log(methodInfo, "Returning success");
                return true;
            }
            catch (Exception e)
            {
                Log(methodInfo, "Cannot get changed blocks for VHD: " + backupFile.SourceFilePath, e);
            }

            return false;
        }

        /// <summary>
        /// Only files that are not excluded, are modified and have change-block-trackable paths are
        /// handled, and each one gets exactly one decision. With CBT off the decision is Off. A
        /// full-backup reason leads to allocated areas, or to a full read if those are unavailable.
        /// A missing previous change ID, or a recovery new file, gets a warning and the same
        /// choice. Otherwise changed blocks are tried, and on failure the file falls back to
        /// allocated areas with a warning. The backup history size is recalculated once, after the
        /// loop, if any file's OriginalSize changed.
        /// </summary>
        protected override void HandleCbtLogic()
        {
            MethodBase methodInfo = MethodBase.GetCurrentMethod();
            Log(methodInfo, "Handling Cbt Logic");
            bool backupHistoryUpdated = false;
            foreach (BackupFile backupFileT in NewBackupHistoryEntry.Files.Where(file => !file.Excluded && file.Modified))
            {
                if (!backupFileT.SourceFilePath.IsFileChangeBlockTrackable())
                {
                    continue;
                }

                //// Always While we are here
                CheckControllerAbort();

                Log(methodInfo, "Source Filepath: " + backupFileT.SourceFilePath);
                Log(methodInfo, "Platform Filepath: " + backupFileT.PlatformFilePath);
                Log(methodInfo, "BackupFileName: " + backupFileT.BackupFileName);
                Log(methodInfo, "Previous changeID: " + backupFileT.PreviousChangeId);

                // -1 means no size was found, and the file's OriginalSize is then left as it was.
                long finalSize = -1;

                if (VirtualMachine.BackupSettings.CbtEnabled)
                {
                    // Any reason other than NotApplicable means a full backup was requested for
                    // this file.
                    if (backupFileT.FullBackupReason != FullBackupReason.NotApplicable)
                    {
                        Log(methodInfo, "CBT 2016: Full backup");

                        if (PopulateActiveAreas(backupFileT))
                        {
                            Log(methodInfo, "CBT 2016: Full backup: Active Areas available");
                            backupTypeDecisions.Add(backupFileT.SourceFilePath, CbtDecision2016.FullToActive);
                            backupFileT.CbtStatus = BackupCbtStatus.UsedOnDemand;
                            finalSize = CbtChangeSizes[backupFileT.SourceFilePath];
                        }
                        else
                        {
                            Log(methodInfo, "CBT 2016: Full backup: Active Areas not available");
                            backupTypeDecisions.Add(backupFileT.SourceFilePath, CbtDecision2016.FullOnly);
                            backupFileT.CbtStatus = BackupCbtStatus.UsedOnDemand;
                        }
                    }
                    else if (string.IsNullOrEmpty(backupFileT.PreviousChangeId) || replicationSourceManager.IsRecoveryNewFile(backupFileT.SourceFilePath))
                    {
                        Log(methodInfo, "CBT 2016: Previous changeset unavailable");
                        // AddCbtWarning adds only the first CBT warning per controller, so when
                        // several disks fall back, only the first reason is reported.
                        if (replicationSourceManager.IsRecoveryNewFile(backupFileT.SourceFilePath))
                        {
                            AddCbtWarning(new Exception("ALTERR_RCTCONTROLLER_CBT_003"));
                        }
                        else
                        {
                            AddCbtWarning(new Exception("ALTERR_RCTCONTROLLER_CBT_001"));
                        }

                        if (PopulateActiveAreas(backupFileT))
                        {
                            Log(methodInfo, "CBT 2016: Previous changeset unavailable: Active Areas available");
                            backupTypeDecisions.Add(backupFileT.SourceFilePath, CbtDecision2016.FullToActive_PrevChangeIdInvalid);
                            backupFileT.CbtStatus = BackupCbtStatus.UsedAfterInvalidPrevChangeId;
                            finalSize = CbtChangeSizes[backupFileT.SourceFilePath];
                        }
                        else
                        {
                            Log(methodInfo, "CBT 2016: Previous changeset unavailable: Active Areas not available");
                            backupTypeDecisions.Add(backupFileT.SourceFilePath, CbtDecision2016.FullOnly_PrevChangeIdInvalid);
                            backupFileT.CbtStatus = BackupCbtStatus.UsedAfterInvalidPrevChangeId;
                        }
                    }
                    else
                    {
                        Log(methodInfo, "CBT 2016: NOT Full backup");

                        if (PopulateChangedBlocks(backupFileT))
                        {
                            Log(methodInfo, "CBT 2016: NOT Full backup: Changed Blocks available");
                            backupTypeDecisions.Add(backupFileT.SourceFilePath, CbtDecision2016.Incremental);
                            backupFileT.CbtStatus = BackupCbtStatus.UsedNormally;

                            // The extra allocated-area pass writes into a throwaway list so that
                            // CbtChangeLists keeps the changed blocks for this path; only the size
                            // is kept, in RctActiveAreasSizes.
                            SortedList<string, SortedList<long, long>> unusedChangeLists = new SortedList<string, SortedList<long, long>>();

                            if (PopulateActiveAreas(backupFileT, unusedChangeLists, RctActiveAreasSizes)) // also populate the size for disk images
                            {
                                // For incrementals the recorded size is the disk's allocated
                                // total, not the changed total: 10 MB changed on a disk with 40 GB
                                // allocated records 40 GB.
                                finalSize = RctActiveAreasSizes[backupFileT.SourceFilePath];
                            }
                        }
                        else
                        {
                            Log(methodInfo, "CBT 2016: NOT Full backup: Changed Blocks not available");
                            // If this is the first CBT warning, this code is the one reported and
                            // WarningIcon is set; later calls change nothing.
                            AddCbtWarning(new Exception("ALTERR_RCTCONTROLLER_CBT_002"));

                            if (PopulateActiveAreas(backupFileT))
                            {
                                Log(methodInfo, "CBT 2016: NOT Full backup: Active Areas available");
                                backupTypeDecisions.Add(backupFileT.SourceFilePath, CbtDecision2016.FullToActive_IncrementalFail);
                                backupFileT.CbtStatus = BackupCbtStatus.UsedOnSessionFail;
                                finalSize = CbtChangeSizes[backupFileT.SourceFilePath];
                            }
                            else
                            {
                                Log(methodInfo, "CBT 2016: NOT Full backup: Active Areas not available");
                                backupTypeDecisions.Add(backupFileT.SourceFilePath, CbtDecision2016.FullOnly_IncrementalFail);
                                backupFileT.CbtStatus = BackupCbtStatus.UsedOnSessionFail;
                            }
                        }
                    }

                    Log(methodInfo, "Updating OriginalFileSize to " + finalSize);
                    if (finalSize >= 0)
                    {
                        // Math.Max keeps the size at least 1, so a disk with no allocated areas
                        // records 1 rather than 0.
                        backupFileT.OriginalSize = Math.Max(1, finalSize);
                        backupHistoryUpdated = true;
                    }
                }
                else
                {
                    Log(methodInfo, "Cbt is not supported or not available");
                    backupTypeDecisions.Add(backupFileT.SourceFilePath, CbtDecision2016.Off);
                    backupFileT.CbtStatus = BackupCbtStatus.DisabledOnJob;
                }

                // Every branch above adds a decision for this path, so this lookup finds it.
                Log(methodInfo, "FINAL DECISION FOR DISK = " + backupTypeDecisions[backupFileT.SourceFilePath]);
                Log(methodInfo, "FINAL DECISION FOR BACKUP FILE = " + backupFileT.CbtStatus);
            }

            if (backupHistoryUpdated)
            {
                // The size is recalculated once for the whole history entry rather than once per
                // file.
                BackupProviderSbl.CalculateBackupHistoryOriginalSize(NewBackupHistoryEntry);
            }
        }

        /// <summary>
        /// Adds at most one CBT warning for the lifetime of the controller, using the inherited
        /// AddedCbtWarning flag, and sets WarningIcon only with that first warning.
        /// </summary>
        private void AddCbtWarning(Exception ex)
        {
            if (!AddedCbtWarning)
            {
                AddedCbtWarning = true;
                AddErrorMessage(ErrorMessageHandler.BuildFromException(DateTime.Now, ex, Job.ID, ErrorMessageOperationType.FileBackup, ErrorMessageSeverity.Warning, false));
                WarningIcon = true;
            }
        }

        /// <summary>
        /// Hyper-V disks get their ranges from the decision that HandleCbtLogic recorded.
        /// Incremental and the three FullToActive decisions pass the list from CbtChangeLists. That
        /// list holds changed blocks for Incremental and allocated areas for the FullToActive
        /// cases. Only the FullToActive decisions also mark the ranges as allocated areas. FullOnly
        /// decisions and Off pass no ranges. Other Hyper-V 2016-or-later VM files are marked the
        /// same way with the given ranges, and every other file is handled by the base controller.
        /// </summary>
        protected override ExtendedStoreSourceDescriptor CreateSourceDescriptor(BackupFile backupFile, SortedList<long, long> changeRanges, bool isFileOnClusterSharedVolume)
        {
            MethodBase methodInfo = MethodBase.GetCurrentMethod();
            Log(methodInfo, "Creating Source Descriptor for: " + backupFile.SourceFilePath);

            if (SourceFileTypes.IsFileHyperVDisk(backupFile.SourceFilePath))
            {
                CbtDecision2016 decision = backupTypeDecisions[backupFile.SourceFilePath];
                // For example, FullToActive_IncrementalFail sets both flags, Incremental sets only
                // useChangedBlocks, and FullOnly_PrevChangeIdInvalid sets neither.
                bool useChangedBlocks = decision == CbtDecision2016.Incremental || decision == CbtDecision2016.FullToActive || decision == CbtDecision2016.FullToActive_IncrementalFail || decision == CbtDecision2016.FullToActive_PrevChangeIdInvalid;
                bool useActiveArea = decision == CbtDecision2016.FullToActive || decision == CbtDecision2016.FullToActive_IncrementalFail || decision == CbtDecision2016.FullToActive_PrevChangeIdInvalid;

                SortedList<long, long> rangeList = useChangedBlocks ? CbtChangeLists[backupFile.SourceFilePath] : null;

                ExtendedStoreSourceDescriptor descriptor = new ExtendedStoreSourceDescriptor(
                    backupFile, rangeList, isFileOnClusterSharedVolume, useActiveArea,
                    path => new VhdStream(true, path, true, path.IsHyperVLegacyVHD() ? VhdStream.DiskType.Vhd : VhdStream.DiskType.Vhdx));

                long size;
                // Only descriptors that are not of allocated-range type get the active-area size. For incrementals that
                // size comes from the extra pass that was kept apart in HandleCbtLogic.
                if (descriptor.ChangeRangeType != ChangeRangeTypes.Allocated && RctActiveAreasSizes.TryGetValue(backupFile.SourceFilePath, out size))
                {
                    descriptor.FreeSpaceExtraValue = size;
                }

                return descriptor;
            }
            else if (backupFile.SourceFilePath.IsHyperV2016OrLaterVmFile())
            {
                return new ExtendedStoreSourceDescriptor(backupFile, changeRanges, isFileOnClusterSharedVolume, true);
            }
            else
            {
                return base.CreateSourceDescriptor(backupFile, changeRanges, isFileOnClusterSharedVolume);
            }
        }

        /// <summary>
        /// The total is the sum, over all descriptors, of their range lengths when ranges exist, or
        /// of the full source size when they don't. For example, one disk with ranges totalling 3
        /// MB plus one file of 10 MB with no ranges gives 13 MB. The current value is reset and the
        /// marquee turned off before the progress object is published.
        /// </summary>
        protected override void SetTotalFilesProgress()
        {
            MethodBase methodInfo = MethodBase.GetCurrentMethod();
            Log(methodInfo, "Setting progress total");
            ProgressObject.Total = 0;

            foreach (ExtendedStoreSourceDescriptor descriptor in SourceDescriptors)
            {
                if (descriptor.ChangeRanges != null)
                {
                    long cbtChangesSize = descriptor.ChangeRanges.Sum(x => x.Value);
                    ProgressObject.Total += cbtChangesSize;
                    Log(methodInfo, "Adding CBT size of " + cbtChangesSize + " for " + descriptor.SourcePath);
                }
                else
                {
                    ProgressObject.Total += descriptor.SourceSize;
                    Log(methodInfo, "Adding full scan size of " + descriptor.SourceSize + " for " + descriptor.SourcePath);
                }
            }

            ProgressObject.Current = 0;
            ProgressObject.ShowMarquee = false;
            SetProgressObject(ProgressObject, false);
            Log(methodInfo, "Set Progress Total as: " + ProgressObject.Total);
        }

        /// <summary>
        /// Saves each configuration file kept in TempConfigFiles to the backup location. Each file
        /// is saved under its extension-less name, shortened by UniqueHelper with the argument 3
        /// while keeping the names distinct from each other. Files are opened read-only with
        /// ReadWrite sharing and sequential-scan access, and each is saved with SblEncKey.
        /// </summary>
        protected override void SaveConfigFilesSbl(IStoreBackupSession storeBackupSession)
        {
            // Only paths that SourceFileTypes classifies as configuration files are kept; the
            // query runs again each time it is enumerated below.
            var lp = TempConfigFiles.Where(SourceFileTypes.IsConfigFile).Select(path => new { Path = path, FileName = Path.GetFileNameWithoutExtension(path) });

            var shortenedNames = Helpers.UniqueHelper.ShortenNamesButKeepUnique(lp.Select(x => x.FileName), 3);

            foreach (var x in lp)
            {
                using (var fileStream = new CompatibleFileStream(x.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileAttrib.SequentialScan, Logger))
                {
                    var newShortenedName = shortenedNames[x.FileName];
                    Tracer.Info("Shortened VM config ID to '" + newShortenedName + "' from '" + x.FileName + "'", this, "SaveConfigFilesSbl");
                    storeBackupSession.SaveVmConfigFileToBackupLocation(fileStream, newShortenedName, false, SblEncKey);
                }
            }
        }

        /// <summary>
        /// Waits for disks to settle in two phases that share one deadline, returning true once
        /// disk paths have changed. First, after a 5-second pause, it polls the host's merge status
        /// every 5 seconds at most. Then it re-reads the paths for the given disk IDs until none of
        /// them is still in the initial list. updatedDiskList is the new path list when that
        /// happens, and otherwise stays as the initial list. A provider error while reading paths
        /// throws _015.
        /// </summary>
        private bool WaitForMergeToFinish(List<string> initialDiskList, List<string> diskIds, out List<string> updatedDiskList)
        {
            MethodBase methodInfo = MethodBase.GetCurrentMethod();

            // Grace delay to allow IT to take a snapshot and start merging VHDs
            Log(methodInfo, "Waiting for merge");
            Thread.Sleep(TimeSpan.FromSeconds(5));

            bool isMerging = ProviderFactory.GetHyperVLocalHostEnvironmentProvider().CheckSnapshotMergeStatus(HostMachine, VirtualMachine);

            // CDP jobs use the CDP merge timeout. A CdpEnabled value that is null or false selects
            // the default timeout.
            Deadline deadline = (Deadline)(VirtualMachine.BackupSettings.CdpEnabled.HasValue && VirtualMachine.BackupSettings.CdpEnabled.Value ? BackupControllerOptions.MergeVhdWaitTimeoutCdp : BackupControllerOptions.MergeVhdWaitTimeoutDefault);

            if (isMerging)
            {
                Log(methodInfo, "Waiting for VHD merging");

                while (isMerging && !deadline.Expired)
                {
                    deadline.SleepAtMost(TimeSpan.FromSeconds(5));
                    isMerging = ProviderFactory.GetHyperVLocalHostEnvironmentProvider().CheckSnapshotMergeStatus(HostMachine, VirtualMachine);
                }

                Log(methodInfo, "VHD Merging complete: " + isMerging);
            }

            TimeSpan deltaTime = TimeSpan.FromSeconds(5);

            bool allStoppedMerging = false;
            updatedDiskList = initialDiskList;

            Log(methodInfo, "Waiting for VHD files changed");
            DateTime previousLogTime = DateTime.UtcNow;
            while (!allStoppedMerging && !deadline.Expired)
            {
                Exception comErr;

                List<string> currentDiskList = rctProvider.GetDiskPathsForDiskIds(VirtualMachine.VirtualMachineSystemId, diskIds, out comErr);

                if (comErr != null)
                {
                    throw new Exception("ALTERR_RCTCONTROLLER_015", comErr);
                }

                // The disks count as changed once no current path is among the initial ones:
                // initial {a.avhdx} and current {a.vhdx} gives true, while current {a.avhdx,
                // b.vhdx} keeps waiting.
                allStoppedMerging = !currentDiskList.Intersect(initialDiskList).Any();

                if (allStoppedMerging)
                {
                    Log(methodInfo, "Files changed detected");
                    updatedDiskList = currentDiskList;
                }
                else
                {
                    // The waiting message is logged at most once every two minutes, however short
                    // the sleeps are.
                    if (previousLogTime.AddMinutes(2) < DateTime.UtcNow)
                    {
                        Log(methodInfo, "Waiting for VHD merge to complete");
                        previousLogTime = DateTime.UtcNow;
                    }

                    deadline.SleepAtMost(deltaTime);
                    // The poll interval doubles up to a five-minute cap, giving 5, 10, 20, 40, 80
                    // and 160 seconds, then 300 seconds from then on.
                    TimeSpan tempSpan = deltaTime.Add(deltaTime);
                    deltaTime = tempSpan >= TimeSpan.FromMinutes(5) ? TimeSpan.FromMinutes(5) : tempSpan;
                }
            }

            Log(methodInfo, "VHD files changed complete: " + (allStoppedMerging ? "Merge Success" : "Merge did not finish"));
            Log(methodInfo, "Merge Wait Completed");

            return allStoppedMerging;
        }

        /// <summary>
        /// Pairs disks and change IDs by index: listOfDisks[i] gets rctIds[i], written to every
        /// history file whose source path matches it ignoring case. rctIds must therefore have at
        /// least as many entries as listOfDisks. When no change was detected, the ChangeIds are
        /// left as they were.
        /// </summary>
        private void UpdateFilesRCTs(bool filesChangedDetected, List<string> listOfDisks, List<string> rctIds)
        {
            MethodBase methodInfo = MethodBase.GetCurrentMethod();
            if (filesChangedDetected)
            {
                Log(methodInfo, "Updating rctIds");
                for (var counter = 0; counter < listOfDisks.Count; counter++)
                {
                    string currentDisk = listOfDisks[counter];
                    foreach (BackupFile backupFile in NewBackupHistoryEntry.Files.Where(backupFile => backupFile.SourceFilePath.Equals(currentDisk, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        backupFile.ChangeId = rctIds[counter];
                    }
                }
                Log(methodInfo, "Updated rctIds");
            }
            else
            {
                Log(methodInfo, "Unable to update rctIds");
            }
        }

        /// <summary>
        /// Keeps the reference points named in the four latest history entries, plus the one just
        /// created. The provider is asked which other points the VM has, and each is deleted in
        /// turn. Deletion stops with _017 at the first failure, and any points later in the list
        /// are left in place.
        /// </summary>
        private void PerformReferencePointsCleanup(string lastReferencePointId)
        {
            const int ConsiderLastXBackups = 4;

            MethodBase methodInfo = MethodBase.GetCurrentMethod();

            Log(methodInfo, "Performing Reference Points cleanup");

            // History entries with no reference point ID are skipped, so fewer than four IDs may
            // be kept.
            List<string> referencePointIdsInUse = BackupHistoryManager.GetLatestHistoryEntries(ConsiderLastXBackups) .Where(nullcheck => !string.IsNullOrEmpty(nullcheck.ReferencePointId)).Select(entry => entry.ReferencePointId) .ToList();

            referencePointIdsInUse.Add(lastReferencePointId);

            Log(methodInfo, "Got Backup History Past Entries");

            List<string> allReferencePointsToCleanup = rctProvider.GetReferencePointsToCleanup(VirtualMachine.VirtualMachineSystemId, referencePointIdsInUse);

            Log(methodInfo, string.Format("Got reference points to clean up {0}", allReferencePointsToCleanup.Count));

            if (allReferencePointsToCleanup.Any())
            {
                Exception rctException = null;
                foreach (string referencePointToDelete in allReferencePointsToCleanup)
                {
                    Log(methodInfo, "Removing reference point: " + referencePointToDelete);
                    rctProvider.DeleteVmReferencePoint(VirtualMachine.VirtualMachineSystemId, referencePointToDelete, null, out rctException);
                    if (rctException != null)
                    {
                        throw new Exception("ALTERR_RCTCONTROLLER_017", rctException);
                    }
                    Log(methodInfo, "Reference point removed: " + referencePointToDelete);
                }
            }

            Log(methodInfo, "Reference Points cleanup complete");
        }

        /// <summary>
        /// Does nothing if no checkpoint was created. After a successful job, the checkpoint
        /// becomes a reference point and the new disk change IDs are saved to the history entry.
        /// After any other result, or a null result, the checkpoint is destroyed. Any exception
        /// here becomes a warning on the result rather than failing the job.
        /// </summary>
        protected override void PlatformSpecificReleaseOperations(BaseOperationResult returnResult)
        {
            MethodBase methodInfo = MethodBase.GetCurrentMethod();

            try
            {
                Log(methodInfo, "Processing platform specific release operations");

                if (string.IsNullOrEmpty(productionCheckPointId))
                {
                    Log(methodInfo, "Production checkpoint Id is empty - ignoring release operations");
                    return;
                }

                if (returnResult != null && returnResult.JobResult == BaseResult.Success)
                {
                    Log(methodInfo, "Performing success release operations");
                    Exception rctExceptionResult;
                    // These paths, read before the conversion, are the baseline that
                    // WaitForMergeToFinish compares against to detect that the disks changed.
                    List<string> currentDiskList = rctProvider.GetDiskPathsForDiskIds(VirtualMachine.VirtualMachineSystemId, null, out rctExceptionResult);

                    if (rctExceptionResult != null)
                    {
                        throw new Exception("ALTERR_RCTCONTROLLER_004", rctExceptionResult);
                    }

                    Log(methodInfo, "Converting Backup Checkpoint");
                    List<string> newDisks;
                    List<string> newDisksRcts;
                    string referencePointId;

                    rctProvider.ConvertVmBackupCheckpoint(VirtualMachine.VirtualMachineSystemId, productionCheckPointId, out referencePointId, out newDisks, out newDisksRcts, out rctExceptionResult);

                    if (rctExceptionResult != null)
                    {
                        throw new Exception("ALTERR_RCTCONTROLLER_005", rctExceptionResult);
                    }

                    Log(methodInfo, "Converted Backup Checkpoint");

                    // Only the error from this call is checked; the returned paths are not used.
                    rctProvider.GetDiskPathsForDiskIds(VirtualMachine.VirtualMachineSystemId, newDisks, out rctExceptionResult);

                    if (rctExceptionResult != null)
                    {
                        throw new Exception("ALTERR_RCTCONTROLLER_006", rctExceptionResult);
                    }

                    Tracer.Info("Got disk list", this, "PlatformSpecificReleaseOperations");

                    // The reference point ID is stored before the merge wait, so it stays on the
                    // history entry even if a later step throws.
                    NewBackupHistoryEntry.ReferencePointId = referencePointId;

                    List<string> updatedDiskList;
                    // The new disk IDs from the conversion are looked up in the wait, while the
                    // pre-conversion paths are the ones that must disappear.
                    bool filesChangedDetected = WaitForMergeToFinish(currentDiskList, newDisks, out updatedDiskList);

                    UpdateFilesRCTs(filesChangedDetected, updatedDiskList, newDisksRcts);

                    PerformReferencePointsCleanup(referencePointId);

                    Tracer.Info("Success release operations complete", this, "PlatformSpecificReleaseOperations");
                }
                else
                {
                    Log(methodInfo, string.Format("Performing {0} release operations", returnResult?.JobResult));

                    Exception rctExceptionResult;
                    // A failed or null result destroys the checkpoint instead of converting it, so
                    // no reference point is kept for this run.
                    rctProvider.DestroySnapshot(VirtualMachine.VirtualMachineSystemId, productionCheckPointId, out rctExceptionResult);

                    if (rctExceptionResult != null)
                    {
                        throw new Exception("ALTERR_RCTCONTROLLER_007", rctExceptionResult);
                    }

                    Tracer.Info(string.Format("{0} release operations complete", returnResult?.JobResult), this, "PlatformSpecificReleaseOperations");
                }
            }
            catch (Exception ex)
            {
                // The message says whether the backup had already failed or succeeded; a null
                // result counts as succeeded.
                Tracer.Error("ADDITIONAL EXCEPTION (Backup has already " + (returnResult != null && returnResult.JobResult != BaseResult.Success ? "failed" : "succeeded") + "): Cannot release HyperV backup", ex, this, "PlatformSpecificReleaseOperations");

                ErrorMessage errMess = ErrorMessageHandler.BuildFromException(DateTime.Now, new Exception("ALTERR_RCTCONTROLLER_008", ex), Job.ID, ErrorMessageOperationType.FileBackup, ErrorMessageSeverity.Warning, false);
                AddErrorMessage(errMess);
                WarningIcon = true;
                if (returnResult != null)
                {
                    // Copies the warning state onto the result so the caller sees it even though
                    // the exception is not rethrown.
                    returnResult.HasWarnings = WarningIcon;
                }
            }
        }

        protected override void PlatformSpecificFollowUpOperations(BaseOperationResult returnResult)
        {
            // no version setup
        }
    }
}
