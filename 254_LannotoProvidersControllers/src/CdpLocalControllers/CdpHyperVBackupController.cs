/*
 * Backs up one Hyper-V virtual machine from a VSS snapshot into a store backup session.
 * PlatformSpecificPreBackupCalls takes the snapshot and waits for it, and HandleVssResult turns
 * the snapshot's file list into BackupParameters.BackupSourceFiles and copies the configuration
 * files to the temp folder. MainBackupOperations reads both results, so it depends on that step
 * having run first. Data files go through PrimaryBackup.BackupVm as source descriptors, while the
 * configuration copies are saved separately. The release step hands the snapshot back to the
 * handler and deletes the copies. VssSnapshotResult and TempConfigFiles carry state across these
 * steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.DriveSharing;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Replication;
using Lannoto.Contracts.Interfaces.VSS.Facade;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Operations.Backup;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Vss;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer;
using Lannoto.Providers.Controllers.Helpers;
using Lannoto.Providers.Deduplication.Operations;
using FileAttrib = Lannoto.Base.IO.FileOp.FileAttrib;
using SnapshotResult = Lannoto.Contracts.Data.VSS.SnapshotResult;
using SnapshotResultStatus = Lannoto.Contracts.Data.VSS.SnapshotResultStatus;

namespace Lannoto.Providers.Controllers.CdpLocalControllers
{
    /// <summary>
    /// Backs up a Hyper-V virtual machine (hosts before 2016; CdpHyperVBackupControllerRct takes
    /// the 2016 and 2019 hosts): the VM's files are read from a VSS snapshot that the snapshot
    /// handler takes, and its configuration files are copied aside and saved with the backup. The
    /// steps that differ by host generation (snapshot, change tracking, source descriptors,
    /// progress, configuration files) are virtual, as the RCT controller replaces them.
    /// Written from CdpHyperVBackupControllerRct, the job handler's calls and the VMware controller
    /// beside it; change tracking through the CBT driver is not part of this build, so each disk is
    /// read whole.
    /// </summary>
    public class CdpHyperVBackupController : CdpBaseBackupController
    {
        /// <summary>
        /// Upper bound passed to WaitForSnapshotReady; if the snapshot is not ready within two
        /// hours, the backup fails with ALTERR_HYPERVCONTROLLER_001.
        /// </summary>
        private static readonly TimeSpan SnapshotWaitTime = TimeSpan.FromHours(2);

        /// <summary>
        /// Takes the snapshot in the pre-backup step, and the same instance releases it in the
        /// release step.
        /// </summary>
        protected readonly ISnapshotHandler SnapshotHandler;

        /// <summary>Copies of the VM's configuration files, taken from the snapshot, saved with the backup.</summary>
        protected readonly List<string> TempConfigFiles = new List<string>();

        /// <summary>
        /// Stays null until the snapshot call returns; the release step checks for null, so a job
        /// that failed earlier skips BackupCompleted.
        /// </summary>
        protected SnapshotResult VssSnapshotResult;

        public CdpHyperVBackupController(Job job, IProviderFactory providerFactory, IDriveSharing driveSharing, ISnapshotHandler snapshotHandler, IReplicationDataTransmitterFactory replicationDataTransmitterFactory, ILogProvider logProvider)
            : base(job, providerFactory, driveSharing, replicationDataTransmitterFactory, logProvider)
        {
            SnapshotHandler = snapshotHandler;
        }

        protected override HostOperatingSystemType GetHostOperatingSystemType() => ProviderFactory.GetHyperVLocalHostEnvironmentProvider().GetOperatingSystem(HostMachine);

        /// <summary>
        /// Takes the VM's VSS snapshot (application consistent unless the VM skips VSS) and waits
        /// for it; the snapshot's file list becomes the backup's source files.
        /// </summary>
        protected override void PlatformSpecificPreBackupCalls()
        {
            // The sub-operation is published before the snapshot call, so progress shows the
            // shadow copy stage while the job waits.
            ProgressObject.CurrentSubOperationCode = "SHADOW_COPY";
            SetProgressObject(ProgressObject, false);

            // Application consistency is requested unless the VM's backup settings skip VSS, and
            // the request time is taken in UTC.
            VssSnapshotResult = SnapshotHandler.GetSnapshot(Job.GroupId, HostMachine.ClusterId, Job.HostId, Job.HostOperatingSystem, Job.ID, VirtualMachine,
                !VirtualMachine.BackupSettings.SkipVss, DateTime.UtcNow, false, false);

            // Passed by ref so the handler can replace the result with the ready one; a false
            // return after two hours aborts the job.
            if (!SnapshotHandler.WaitForSnapshotReady(ref VssSnapshotResult, SnapshotWaitTime))
            {
                throw new Exception("ALTERR_HYPERVCONTROLLER_001");
            }

            // The order matters: HandleVssResult fills BackupSourceFiles, which
            // PostVssCheckFilesExist then walks.
            HandleVssResult();
            PostVssCheckFilesExist();
        }

        /// <summary>
        /// A failed snapshot stops the backup; a crash-consistent one is a warning. The VM's files
        /// in the snapshot become the source files, its configuration files are copied aside.
        /// </summary>
        protected virtual void HandleVssResult()
        {
            // Any status other than Successful fails the backup. The handler's error, when one is
            // set, is recorded first so that the job history shows the cause.
            if (VssSnapshotResult.SnapshotStatus != SnapshotResultStatus.Successful)
            {
                if (VssSnapshotResult.SnapshotError != null)
                {
                    AddErrorMessage(VssSnapshotResult.SnapshotError);
                }

                throw new Exception("ALTERR_HYPERVCONTROLLER_002");
            }

            var details = VssSnapshotResult.SnapshotDetails;
            // A VM whose system id is a key among the crash-consistent ones is still backed up but
            // flagged with a warning; a null dictionary counts as none.
            if (details.CrashConsistentVms != null && details.CrashConsistentVms.ContainsKey(VirtualMachine.VirtualMachineSystemId))
            {
                BackupParameters.SnapshotResult = Vmb.SharedContracts.Data.Controllers.SnapshotResult.CrashConsistent;
                SnapshotConsistencyType = BackupHistoryConsistencyType.CrashConsistent;
                WarningIcon = true;
            }
            else
            {
                BackupParameters.SnapshotResult = Vmb.SharedContracts.Data.Controllers.SnapshotResult.Success;
                SnapshotConsistencyType = BackupHistoryConsistencyType.ApplicationConsistent;
            }

            // Example: a timestamp of 10:00 with local kind on a UTC+2 machine becomes 08:00 UTC.
            // The same value goes to both the parameters and the descriptor, so the version marks
            // the snapshot moment rather than the job start.
            BackupParameters.VersionTime = VssSnapshotResult.SnapshotTimestamp.ToUniversalTime();
            BackupDescriptor.BackupTimestamp = BackupParameters.VersionTime;

            // VM ids are compared case-insensitively; if no descriptor matches, First throws and
            // the backup fails.
            var descriptor = details.VssVmDescriptors.First(d => string.Equals(d.VmId, VirtualMachine.VirtualMachineSystemId, StringComparison.OrdinalIgnoreCase));
            // Each snapshot file becomes a source: the original path fills SourcePath and
            // PlatformPath, reads use the snapshot path, and a CSV location marks the file as
            // being on a cluster shared volume.
            BackupParameters.BackupSourceFiles = descriptor.FileLocationDetails.Select(file => new BackupSourceFile
            {
                SourcePath = file.OriginalFilePath,
                PlatformPath = file.OriginalFilePath,
                VssPath = file.VssFilePath,
                LocationType = file.LocationType,
                AddedExclusivelyByVss = file.AddedExclusivelyByVss,
                AutoRecoveryFile = file.AutoRecoveryFile,
                IsFileOnClusterSharedVolume = file.LocationType == VssLocationType.Csv
            }).ToList();

            // Example: for job 42, a configuration file named vm.cfg is copied from its snapshot
            // path to 42_vm.cfg in the temp folder, overwriting any file already there.
            foreach (var configFile in BackupParameters.BackupSourceFiles.Where(f => SourceFileTypes.IsConfigFile(f.SourcePath)))
            {
                var copy = Path.Combine(Path.GetTempPath(), Job.ID + "_" + Path.GetFileName(configFile.SourcePath));
                File.Copy(configFile.VssPath, copy, true);
                TempConfigFiles.Add(copy);
            }

            // Called once after every copy is made, so an overriding controller gets all the copy
            // paths at once.
            UpdateXmlReferences(TempConfigFiles);
        }

        /// <summary>
        /// The configuration copies name the disks by their paths on the host, as the restore
        /// expects; nothing is rewritten for disks read from a snapshot.
        /// </summary>
        public virtual void UpdateXmlReferences(List<string> b)
        {
        }

        /// <summary>A source file missing from the snapshot stops the backup.</summary>
        protected void PostVssCheckFilesExist()
        {
            // Every source file, configuration files included, must exist at its snapshot path;
            // the first missing one fails the backup, with its original path appended after the
            // |^| separator.
            foreach (var file in BackupParameters.BackupSourceFiles)
            {
                if (!FileOp.Exists(file.VssPath))
                {
                    throw new Exception("ALTERR_HYPERVCONTROLLER_003|^|" + file.SourcePath);
                }
            }
        }

        /// <summary>Each file is read whole: no change list.</summary>
        protected virtual void HandleCbtLogic()
        {
            // A null change list means the whole file is read, and SetTotalFilesProgress counts
            // its full SourceSize. Assigning through the indexer replaces an existing entry
            // instead of throwing on a repeated key.
            foreach (var file in NewBackupHistoryEntry.Files)
            {
                CbtChangeLists[file.SourceFilePath] = null;
            }
        }

        protected virtual ExtendedStoreSourceDescriptor CreateSourceDescriptor(BackupFile backupFile, SortedList<long, long> changeRanges, bool isFileOnClusterSharedVolume)
        {
            return new ExtendedStoreSourceDescriptor(backupFile, changeRanges, isFileOnClusterSharedVolume);
        }

        protected virtual IEnumerable<ExtendedStoreSourceDescriptor> GetSourceDescriptors()
        {
            // Only included, modified, non-configuration files become descriptors; configuration
            // files are saved separately through SaveConfigFilesSbl.
            foreach (var file in NewBackupHistoryEntry.Files.Where(file => !file.Excluded && file.Modified && !SourceFileTypes.IsConfigFile(file.SourceFilePath)))
            {
                // A missing key leaves changeRanges null, which is treated the same as a
                // whole-file read.
                CbtChangeLists.TryGetValue(file.SourceFilePath, out var changeRanges);
                // Matched by case-sensitive path equality; with no match, the file is treated as
                // not being on a cluster shared volume.
                var sourceFile = BackupParameters.BackupSourceFiles.FirstOrDefault(f => f.SourcePath == file.SourceFilePath);
                yield return CreateSourceDescriptor(file, changeRanges, sourceFile != null && sourceFile.IsFileOnClusterSharedVolume);
            }
        }

        protected virtual void SetTotalFilesProgress()
        {
            // Example: one descriptor with change-range values 4096 and 1024, plus one with no
            // ranges and a size of 10000, give a total of 15120.
            ProgressObject.Total = 0;
            foreach (var descriptor in SourceDescriptors)
            {
                ProgressObject.Total += descriptor.ChangeRanges != null ? descriptor.ChangeRanges.Sum(x => x.Value) : descriptor.SourceSize;
            }

            ProgressObject.Current = 0;
            ProgressObject.ShowMarquee = false;
            ProgressObject.AllowAbort = true;
            SetProgressObject(ProgressObject, false);
        }

        protected virtual void SaveConfigFilesSbl(IStoreBackupSession storeBackupSession)
        {
            // Paths are filtered again by IsConfigFile and keyed by file name without extension,
            // the key the shortened-name lookup below uses.
            var configFiles = TempConfigFiles.Where(SourceFileTypes.IsConfigFile).Select(path => new { Path = path, FileName = Path.GetFileNameWithoutExtension(path) }).ToList();
            var shortenedNames = Helpers.UniqueHelper.ShortenNamesButKeepUnique(configFiles.Select(x => x.FileName), 3);

            foreach (var x in configFiles)
            {
                // Opened read-only with ReadWrite sharing and sequential scan, and closed after
                // each file is saved.
                using (var fileStream = new CompatibleFileStream(x.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileAttrib.SequentialScan, Logger))
                {
                    // Each copy is saved under its shortened name with SblEncKey.
                    storeBackupSession.SaveVmConfigFileToBackupLocation(fileStream, shortenedNames[x.FileName], false, SblEncKey);
                }
            }
        }

        protected override void MainBackupOperations()
        {
            // Runs first so the change lists exist when GetSourceDescriptors looks them up.
            HandleCbtLogic();

            // All over an empty sequence is true, so a run with no included modified files is
            // reported as a first backup.
            var isFirstBackupForVm = NewBackupHistoryEntry.Files.Where(file => !file.Excluded && file.Modified).All(file => file.FullBackupReason == FullBackupReason.First);
            ProgressObject.CurrentSubOperationCode = isFirstBackupForVm ? ProgressDescription.SubOperationWord.FIRST_BACKUP : ProgressDescription.SubOperationWord.UPDATING_DATA;
            SetProgressObject(ProgressObject);

            // Materialized once because the descriptors are later matched by reference against the
            // statistics; enumerating the iterator again would build new objects that never match.
            SourceDescriptors = GetSourceDescriptors().ToArray();
            CheckFreeSpace(SourceDescriptors);
            SetTotalFilesProgress();

            var backupOperation = new PrimaryBackup { Progress = ProgressObject };
            // Declared outside the try so the finally block can unsubscribe and dispose it
            // whichever step fails.
            ControlEvents controlEvents = null;
            try
            {
                controlEvents = new ControlEvents(this, BackupDescriptor.Logger);
                controlEvents.StateChange += DataTransferProgressEvent;

                var storeBackupOperationDescriptor = GetBackupOperationDescriptor(isFirstBackup: isFirstBackupForVm);
                // The session wrapper is disposed only after EndBackupSession has run, on either
                // the success path or the failure path.
                using (var sessionWrapper = inception.CreateStoreBackupSession(storeBackupOperationDescriptor))
                {
                    var storeBackupSession = sessionWrapper.Component;
                    try
                    {
                        storeBackupSession.SetupBackupSession();
                        // VM details go to the local folder cache and the configuration copies go
                        // into the session before any disk data is backed up.
                        BackupControllerCdpProvider.SaveVmDetails(LocalFolderCache, VirtualMachine.VirtualMachineName, HostMachine.ClusterId, Job.HostId, Job.HostName);
                        SaveConfigFilesSbl(storeBackupSession);

                        var statisticsReport = backupOperation.BackupVm(BackupOptions, ConcurrencyOptionsResolver.Resolve(SessionType.Backup, SblBackupLocation), TubeControllerOptions,
                            BackupDescriptor, SourceDescriptors, controlEvents, replicationSourceManager, storeBackupOperationDescriptor, storeBackupSession, blockSizeParameters, Telemetry);

                        // Warnings from the operation set the warning icon and are recorded, but
                        // they do not fail the backup.
                        foreach (var message in backupOperation.WarningMessages)
                        {
                            WarningIcon = true;
                            AddErrorMessage(message);
                        }

                        foreach (var source in SourceDescriptors)
                        {
                            // Finds this descriptor's statistics by reference; if an entry is
                            // missing, First throws and the catch below ends the session as
                            // failed.
                            var stats = statisticsReport.SourceFileStats.First(s => ReferenceEquals(s.SourceDescriptor, source));
                            // Delta size is the sum of changed blocks, final size is the whole
                            // source size, and transmitted size is what was written to the raw
                            // data file.
                            source.BackupFile.DeltaSize = stats.DeltaBlocks.Sum;
                            source.BackupFile.FinalSize = source.SourceSize;
                            source.BackupFile.TransmittedSize = stats.WrittenToRawDataFile;
                            source.BackupFile.UncompressedWrittenData = stats.UncompressedWrittenToRawDataFile;
                            source.BackupFile.Updated = true;
                        }

                        statisticsReport.AggregateFrom(storeBackupSession.FinishAllFilesBackup());
                        statisticsReport.Report();
                        UploadReplicationMapping();
                        PerformInlineRetention(storeBackupSession);
                        // Data already written does not make the session succeed: a failed inline
                        // retention ends it as Fail.
                        AffectedEntities = storeBackupSession.EndBackupSession(RetentionSuccess ? GroundLayerOperationStatus.Success : GroundLayerOperationStatus.Fail).AffectedEntities;
                    }
                    catch (Exception)
                    {
                        // Any exception ends the session as failed, keeps its affected entities,
                        // and is rethrown with its stack intact.
                        AffectedEntities = storeBackupSession.EndBackupSession(GroundLayerOperationStatus.Fail).AffectedEntities;
                        throw;
                    }
                }
            }
            finally
            {
                if (controlEvents != null)
                {
                    controlEvents.StateChange -= DataTransferProgressEvent;
                    controlEvents.Dispose();
                }
            }
        }

        /// <summary>Tells the snapshot handler this job is done with the snapshot and drops the configuration copies.</summary>
        protected override void PlatformSpecificReleaseOperations(BaseOperationResult returnResult)
        {
            if (VssSnapshotResult != null)
            {
                SnapshotHandler.BackupCompleted(Job.GroupId, Job.ID, VssSnapshotResult.SnapshotRequestId, new ClusterVmIdentifier { ClusterId = HostMachine.ClusterId, VirtualMachineSystemId = VirtualMachine.VirtualMachineSystemId }, Job.HostOperatingSystem);
            }

            // Copies that are already gone are skipped, so this step can run after a failure
            // partway through copying.
            foreach (var file in TempConfigFiles.Where(File.Exists))
            {
                File.Delete(file);
            }
        }

        protected override void PlatformSpecificFollowUpOperations(BaseOperationResult returnResult)
        {
        }
    }
}
