/*
 * Restores one backup version's disks from a store, either into virtual disk files or straight
 * onto physical disks, as a controller whose base class drives the phases. PreOperations replaces
 * the shared result entry with a restore-specific one, loads the backup result for the requested
 * version timestamp, checks the restore location and free space, and reads override files from the
 * override folder. MainOperations then downloads each selected disk's metadata, streams its data
 * through the data transfer provider, and adds sizes and warnings to the result entry, deleting
 * created restore files if anything fails. FinaliseOperations closes the store's restore session
 * according to the outcome and logs a statistics summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Store.Contracts;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Common;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Hardware;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.WindowsAgent.Resources.Strings;
using Microsoft.Win32.SafeHandles;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;

namespace Lannoto.WindowsAgent.Providers.Controller
{
    /// <summary>
    /// State passes between phases through fields: MainOperations reads realmId and
    /// backupResultToRestore, which PreOperations sets, and DumpStatistics casts resultEntry to the
    /// RestoreResultEntry that PreOperations installs.
    /// </summary>
    public class RestoreDiskController : BaseController
    {
        protected readonly IFolderPaths folderPaths;
        protected readonly ITimeStamps timeStampsProvider;
        protected readonly IHyperOperations hyperOperations;
        protected readonly IDiskContents diskContentsProvider;

        /// <summary>
        /// Caller-supplied options: the disk indexes to restore, excluded volume names, the target
        /// location or host, the decryption key, and flags such as RestoreToPhysicalDisk,
        /// CreateFixedDisk and SkipCorrupted.
        /// </summary>
        protected readonly RestoreParameters restoreParameters;
        /// <summary>
        /// Gets one entry per disk when MainOperations starts that disk, before its transfer runs.
        /// This lets the cleanup in MainOperations' finally block delete the restore path of a disk
        /// that failed midway as well as those that finished.
        /// </summary>
        protected readonly List<DiskSpecificRestoreDetails> diskSpecificRestoreDetailsList;
        /// <summary>
        /// Set in PreOperations from the store's result file. It stays null if PreOperations fails
        /// before the lookup, which is why DumpStatistics checks it before reading it.
        /// </summary>
        protected BackupResultEntry backupResultToRestore;

        /// <summary>
        /// Holds the last processed disk whose metadata marks it as the system disk; it stays null
        /// when no selected disk is one.
        /// </summary>
        protected DiskSpecificRestoreDetails systemDiskDetails;

        private readonly RestoreHelpers restoreHelpers;

        /// <summary>
        /// True when the restore_with_warnings.txt override file exists. It makes MainOperations
        /// call AddRestoreWithWarning on the transfer provider after every disk.
        /// </summary>
        private bool restoreWithWarnings;

        /// <summary>
        /// Passes the base a default CancellationToken, which can never be cancelled. An abort is
        /// therefore seen only through isControllerAbortCalled, checked between disks in
        /// MainOperations.
        /// </summary>
        public RestoreDiskController(
            Guid jobId,
            RestoreParameters restoreParameters,
            IDataTransfer dataTransferProvider,
            IStore storeProvider,
            IHyperOperations hyperOperations,
            IDiskContents diskContentsProvider,
            ITimeStamps timeStampsProvider,
            IFolderPaths folderPaths,
            ITraceSource logger)
            : base(jobId, dataTransferProvider, storeProvider, logger, new CancellationToken())
        {
            this.folderPaths = folderPaths;
            this.hyperOperations = hyperOperations;
            this.restoreParameters = restoreParameters;
            this.timeStampsProvider = timeStampsProvider;
            this.diskContentsProvider = diskContentsProvider;

            this.diskSpecificRestoreDetailsList = new List<DiskSpecificRestoreDetails>();

            // The helper gets the same providers and logger as the controller and does the
            // disk-index, path, location and free-space work for it.
            restoreHelpers = new RestoreHelpers(hyperOperations, timeStampsProvider, folderPaths, Logger);
        }

        #region Overrides
        /// <summary>
        /// Throws a LannotoError when the restore cannot go ahead: on Windows 2008 R2, when the
        /// version is missing, or when the helper's location or space checks fail. The override
        /// checks at the end run only if every earlier step succeeded.
        /// </summary>
        protected override void PreOperations()
        {
            // Keeps the operation timestamp already on the base entry, because the entry is
            // replaced next and the new object would otherwise lose it.
            DateTime currentTimeStamp = resultEntry.OperationTimeStamp;
            resultEntry = new RestoreResultEntry
            {
                JobId = jobId,
                Result = ResultType.Running,
                MachineName = Environment.MachineName,
                OperationTimeStamp = currentTimeStamp,
                VersionTimestamp = restoreParameters.VersionTimestamp
            };

            // The cast cannot yield null here, because resultEntry was just assigned a
            // RestoreResultEntry.
            var restoreResultEntry = resultEntry as RestoreResultEntry;

            // A non-empty VM name selects a virtual machine restore. The target host is recorded
            // as this machine's name when NetworkHelpers says the host address is local; otherwise
            // the address itself is recorded.
            if (!string.IsNullOrEmpty(restoreParameters.RestoreVmName))
            {
                restoreResultEntry.RestoreType = RestoreTypes.VirtualMachine;
                restoreResultEntry.RestorePath = restoreParameters.RestoreVmName;

                if (NetworkHelpers.IsLocalMachine(restoreParameters.RestoreToHost.HostAddress))
                {
                    restoreResultEntry.RestoreHost = Environment.MachineName;
                }
                else
                {
                    restoreResultEntry.RestoreHost = restoreParameters.RestoreToHost.HostAddress;
                }
            }
            else
            {
                // Without a VM name the restore goes to this machine, and the recorded path is the
                // restore location's path.
                restoreResultEntry.RestoreHost = Environment.MachineName;
                restoreResultEntry.RestoreType = RestoreTypes.PhysicalMachine;
                restoreResultEntry.RestorePath = restoreParameters.RestoreLocation.Path;
            }

            // This check comes after the result entry is replaced, so DumpStatistics can still
            // cast it and report the restore type.
            if (OsHelpers.IsLocalWindows2008R2(folderPaths))
            {
                throw new LannotoError("RestoringFromWin2008R2NotSupported", typeof(WindowsAgentStrings));
            }

            UpdateProgress(JobCodes.RestoreGetBackup, true);

            // The store must be initialised for the entity before the realm lookup and
            // InitResultFile, which both go through it.
            storeProvider.Init(restoreParameters.Entity);

            realmId = restoreParameters.RealmId;
            // When no realm ID is supplied (Guid.Empty), the store looks it up using the
            // decryption key.
            if (realmId == Guid.Empty)
            {
                realmId = storeProvider.FindRealmId(restoreParameters.DecryptionKey, false);
            }

            bool resultDownloaded;

            // The returned result operations are stored on the provider, and GetResult below reads
            // through them.
            storeProvider.BackupResultsOperations = storeProvider.InitResultFile(realmId, out resultDownloaded, cancellationToken, restoreParameters.Entity);

            resultEntry.RealmId = realmId;

            var versionString = timeStampsProvider.GetPlainTimestampString(restoreParameters.VersionTimestamp);

            Logger.Info("Getting result for timestamp: " + versionString, this);

            backupResultToRestore = storeProvider.BackupResultsOperations.GetResult(restoreParameters.VersionTimestamp);

            // A null result means the store has no backup for that version timestamp, and the
            // error names the repository path.
            if (backupResultToRestore == null)
            {
                throw new LannotoError("BackupVersionNotFound", typeof(WindowsAgentStrings), storeProvider.RepositoryDetails.Path);
            }

            // Add Generation 2 flag to record for reporting
            resultEntry.MachineRequiresUefi = backupResultToRestore.MachineRequiresUefi;

            Logger.Info(string.Format("Got result. Number of disks to restore = {0}", backupResultToRestore.DiskResults.Count), this);

            // Only logs the selected disks. The list itself is not filtered here; MainOperations
            // repeats the same index match.
            foreach (DiskResult disk in backupResultToRestore.DiskResults)
            {
                var diskIndex = restoreHelpers.GetDiskIndexFromDiskIdentifier(disk.DiskIdentifier);

                if (restoreParameters.DiskIndexes.Contains(diskIndex))
                {
                    Logger.Info(string.Format("Disk: {0} - Size = {1}", disk.DiskIdentifier, disk.OriginalSize), this);
                }
            }

            UpdateProgress(JobCodes.RestoreCheckingSpace, true);

            // Location checks apply only to virtual disk files. A physical disk target is resolved
            // through RestorePhysicalDiskMapping in MainOperations.
            if (!restoreParameters.RestoreToPhysicalDisk)
            {
                restoreHelpers.CheckRestoreLocation(restoreParameters, backupResultToRestore.MachineName);
            }
            else
            {
                Logger.Info("Restoring to physical disk", this);
            }

            // determine if free space checks are disabled
            bool isFreeSpaceOverride = File.Exists(Path.Combine(folderPaths.OverrideFolder, "freespace_override.txt"));
            // If freespace_override.txt exists, whatever its contents, the free space check below
            // is skipped entirely.
            Logger.Info("Free space override exists: " + isFreeSpaceOverride, this);

            if (!isFreeSpaceOverride)
            {
                UpdateProgress(JobCodes.RestoreCheckingReg, true);

                // This is the number of bytes the helper's free space check must leave free on the
                // target after the restore.
                var MinimumFreeSpaceToLeaveAfterRestore = GetFreeSpaceLeeway();

                restoreHelpers.CheckFreeSpace(backupResultToRestore, realmId, restoreParameters, storeProvider, cancellationToken, MinimumFreeSpaceToLeaveAfterRestore);
            }

            // These run last so the values they set are in place before MainOperations starts
            // transferring. Each catches its own errors, so a bad override file is only logged and
            // never fails the job.
            CheckQueueTimeoutOverride();
            CheckCorruptBlockLimitOverride();
            CheckRestoreWithWarningsOverride();
        }

        /// <summary>
        /// Returns 2147483648 bytes (2 GiB) by default, or the number in restore_space_leeway.txt.
        /// If the file cannot be read or its text is not a valid ulong, for example "-5" or "2GB",
        /// the parse throws before the assignment. The exception is logged and the default is
        /// returned.
        /// </summary>
        private ulong GetFreeSpaceLeeway()
        {
            ulong freeSpaceLeeway = 2147483648;

            try
            {
                var overridePath = Path.Combine(folderPaths.OverrideFolder, "restore_space_leeway.txt");

                bool freeSpaceLeewayOverrideFileExists = File.Exists(overridePath);
                Logger.Info("Free space leeway override exists: " + freeSpaceLeewayOverrideFileExists, this);

                if (freeSpaceLeewayOverrideFileExists)
                {
                    freeSpaceLeeway = ulong.Parse(File.ReadAllText(overridePath));
                    Logger.Info("Free space leeway override: " + freeSpaceLeeway, this);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to check for a free space leeway override.", ex, this);
            }
            return freeSpaceLeeway;
        }

        /// <summary>
        /// Sets Constants.QueueTimeout, logged as seconds, from the integer in queue_timeout.txt. A
        /// missing file or text that int.Parse rejects leaves the value as it was.
        /// </summary>
        private void CheckQueueTimeoutOverride()
        {
            try
            {
                var overridePath = Path.Combine(folderPaths.OverrideFolder, "queue_timeout.txt");

                bool timeoutOverrideFileExists = File.Exists(overridePath);
                Logger.Info("Queue timeout override exists: " + timeoutOverrideFileExists, this);

                if (timeoutOverrideFileExists)
                {
                    Constants.QueueTimeout = int.Parse(File.ReadAllText(overridePath));

                    Logger.Info("Queue timeout override: " + Constants.QueueTimeout + " seconds", this);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("", ex, this);
            }
        }

        /// <summary>
        /// Works like CheckQueueTimeoutOverride but sets Constants.CorruptBlockThreshold from
        /// corrupt_block_limit.txt; a failed parse leaves the threshold unchanged.
        /// </summary>
        private void CheckCorruptBlockLimitOverride()
        {
            try
            {
                var overridePath = Path.Combine(folderPaths.OverrideFolder, "corrupt_block_limit.txt");

                bool timeoutOverrideFileExists = File.Exists(overridePath);
                Logger.Info("Corrupt block limit override exists: " + timeoutOverrideFileExists, this);

                if (timeoutOverrideFileExists)
                {
                    Constants.CorruptBlockThreshold = int.Parse(File.ReadAllText(overridePath));

                    Logger.Info("Corrupt block limit override: " + Constants.CorruptBlockThreshold, this);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to check for a corrupt block limit override.", ex, this);
            }
        }

        /// <summary>
        /// Only the file's existence matters; its contents are never read.
        /// </summary>
        private void CheckRestoreWithWarningsOverride()
        {
            try
            {
                var overridePath = Path.Combine(folderPaths.OverrideFolder, "restore_with_warnings.txt");
                bool overrideFileExists = File.Exists(overridePath);
                Logger.Info("Restore with warnings override exists: " + overrideFileExists, this);
                restoreWithWarnings = overrideFileExists;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to check for a restore with warnings override.", ex, this);
            }
        }

        /// <summary>
        /// Processes the disks in the backup result's order, skipping those whose index is not
        /// selected. Each selected disk goes through four steps: metadata download, restore
        /// details, transfer to a stream, then warning and size bookkeeping.
        /// </summary>
        protected override void MainOperations()
        {
            // Becomes true only after every disk has been processed, and the finally block uses it
            // to decide whether to delete the restore files.
            bool processingDownloadsAndTransfers = false;

            // Running totals across disks, written to the result entry only after the loop
            // finishes.
            long originalSizeBytes = 0L;
            long compressedSizeBytes = 0L;

            try
            {
                UpdateProgress(JobCodes.RestoreStartingTransfer, true);

                // Counts selected indexes, while processedDisks rises only for disks actually
                // restored. An index with no matching disk in the backup is therefore never
                // counted as processed.
                numOfDisksToProcess = restoreParameters.DiskIndexes.Count;

                // The session opened here is closed in FinaliseOperations, which decides whether
                // to use the regular store.
                storeProvider.StartRestoreSession(jobId, realmId, backupResultToRestore.VersionTimestamp, cancellationToken);

                foreach (DiskResult diskToRestore in backupResultToRestore.DiskResults)
                {
                    #region CheckAbort

                    // Checked only at the start of each disk, so a transfer already running is not
                    // interrupted here. The exception goes through the finally block below, which
                    // deletes the files created so far.
                    if (isControllerAbortCalled)
                    {
                        throw new OperationCanceledException();
                    }

                    #endregion

                    var diskIndex = restoreHelpers.GetDiskIndexFromDiskIdentifier(diskToRestore.DiskIdentifier);

                    if (!restoreParameters.DiskIndexes.Contains(diskIndex))
                    {
                        Logger.Info(string.Format("Disk {0} is not selected for restore.", diskIndex), this); 

                        continue;
                    }

                    ErrorHelper.StartRegion(Logger, "PROCESSING DISK " + diskToRestore.DiskIdentifier + "...", this);

                    Logger.Info("Getting disk metadata from mapping file for this disk...", this);

                    // The source file's size becomes the disk's stream length below, which sets
                    // the size of the virtual disk that gets opened.
                    SourceFile sourceFile = storeProvider.MappingOperations.GetSourceFileForDisk(diskToRestore.DiskMetadata);

                    var localMetadataFilePath = storeProvider.GetMetadataFilePath(realmId, diskToRestore.DiskIdentifier, backupResultToRestore.VersionTimestamp);

                    // The metadata is fetched to a local path and decrypted with the key. A false
                    // return aborts the whole restore through the same cleanup path.
                    if (!storeProvider.DownloadMetadataFile(diskToRestore.DiskIdentifier, localMetadataFilePath, restoreParameters.DecryptionKey, cancellationToken))
                    {
                        throw new Exception("Failed to download metadata file.");
                    }

                    long totalTransferSize = storeProvider.MappingOperations.GetTotalTransferSize(diskToRestore.DiskMetadata);

                    DiskSpecificRestoreDetails diskRestoreDetails = storeProvider.MetadataOperations.GetDiskRestoreDetails(localMetadataFilePath);

                    List<SavedVolumeDetails> savedVolumeDetailsList = diskRestoreDetails.VolumeDetails;

                    long diskSpecificOriginalSize = 0L;

                    // Adds the used space of each backed-up, non-excluded volume, matching names
                    // case-insensitively. For example, a volume with 100 GB capacity and 40 GB
                    // free adds 60 GB to the disk's original size.
                    foreach (SavedVolumeDetails savedVolumeDetails in savedVolumeDetailsList)
                    {
                        if (savedVolumeDetails.IsBackedUp && !restoreParameters.ExcludedVolumes.Contains(savedVolumeDetails.VolumeName, StringComparer.OrdinalIgnoreCase))
                        {
                            // Unnamed volumes still count toward the size but are not listed as
                            // operating volumes.
                            if (!string.IsNullOrEmpty(savedVolumeDetails.VolumeName))
                            {
                                var osVolume = new OperatingVolume() { VolumeName = savedVolumeDetails.VolumeName, VolumeLetter = savedVolumeDetails.DriveLetter };

                                this.resultEntry.OperatingVolumes.Add(osVolume);
                            }

                            diskSpecificOriginalSize += savedVolumeDetails.ActualVolumeCapacity - savedVolumeDetails.FreeSpace;
                        }
                    }

                    diskRestoreDetails.StreamLength = sourceFile.Size;

                    diskRestoreDetails.RestorePath = restoreHelpers.GetRestorePath(restoreParameters, diskToRestore.DiskIdentifier);

                    diskRestoreDetails.LocalVhdPath = restoreHelpers.GetLocalVhdPath(restoreParameters, diskToRestore.DiskIdentifier);

                    Logger.Info(string.Format("Stream length = {0}, sectorSize = {1}", diskRestoreDetails.StreamLength, diskRestoreDetails.SectorSize), this);
                    Logger.Info("Restore path = " + diskRestoreDetails.RestorePath, this);

                    // Added before the transfer, so a failure during this disk's transfer still
                    // gets its restore path deleted.
                    diskSpecificRestoreDetailsList.Add(diskRestoreDetails);

                    if (storeProvider.MetadataOperations.IsSystemDisk(localMetadataFilePath))
                    {
                        systemDiskDetails = diskRestoreDetails;
                        Logger.Info("System disk: " + diskToRestore.DiskIdentifier, this);
                    }

                    Logger.Info("System " + diskToRestore.DiskIdentifier, this);

                    Logger.Info("Opening virtual disk...", this);

                    Logger.Info("Starting restore transfer for physical disk " + diskToRestore.DiskIdentifier, this);

                    // Copies the saved volume details into a new list typed as the base
                    // VolumeDetails, as the transfer call expects.
                    var volumes = diskRestoreDetails.VolumeDetails.ToList<VolumeDetails>();

                    if (restoreParameters.RestoreToPhysicalDisk)
                    {
                        // First throws InvalidOperationException when the mapping has no entry for
                        // this disk identifier.
                        int physicalDiskIndex = restoreParameters.RestorePhysicalDiskMapping.First(d => d.Key.DiskIdentifier == diskToRestore.DiskIdentifier).Value;

                        using (SafeFileHandle physicalDiskHandle = diskContentsProvider.GetPhysicalDiskRestoreHandle(physicalDiskIndex))
                        {
                            // An invalid handle means the physical disk could not be opened for
                            // restore, and it fails the job with InvalidDataException.
                            if (physicalDiskHandle.IsInvalid)
                            {
                                throw new System.IO.InvalidDataException();
                            }

                            // The FileStream is disposed before the handle that wraps it, as the
                            // nested using blocks order it.
                            using (FileStream physicalDiskRestoreFs = new FileStream(physicalDiskHandle, FileAccess.ReadWrite))
                            {
                                physicalDiskRestoreFs.Position = 0;
                                try
                                {
                                    // Writes 512-byte blocks until 1048576 bytes are written, so
                                    // 2048 writes zero the first 1 MiB of the target disk,
                                    // including its existing partition table. A write failure is
                                    // only logged, and the restore continues.
                                    int counter = 0;
                                    byte[] zeroBytes = new byte[1048576];
                                    while (counter < zeroBytes.Length)
                                    {
                                        physicalDiskRestoreFs.Write(zeroBytes, 0, 512);

                                        counter += 512;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Error("Cannot overwrite partition table", ex, this);
                                }
                                finally
                                {
                                    // Rewinds the stream even after a failed write, so the
                                    // transfer always starts at offset 0.
                                    physicalDiskRestoreFs.Position = 0;
                                }


                                Logger.Info("Starting restore transfer for physical disk " + diskToRestore.DiskIdentifier, this);

                                dataTransferProvider.RestoreTransferDisk(
                                    diskToRestore.DiskIdentifier,
                                    diskToRestore.DiskMetadata,
                                    restoreParameters.DecryptionKey,
                                    totalTransferSize,
                                    restoreParameters.VersionTimestamp,
                                    physicalDiskRestoreFs,
                                    volumes,
                                    restoreParameters.ExcludedVolumes,
                                    restoreParameters.SkipCorrupted);
                            }
                        }
                    }
                    else
                    {
                        // The helper opens the virtual disk at RestorePath with the stream length,
                        // sector size and the fixed-or-dynamic choice. The using block disposes it
                        // right after the transfer.
                        using (Stream restoreToDiskStream = this.restoreHelpers.OpenVirtualDisk(diskRestoreDetails.RestorePath, diskRestoreDetails.StreamLength, 0, diskRestoreDetails.SectorSize, restoreParameters.CreateFixedDisk))
                        {
                            dataTransferProvider.RestoreTransferDisk(
                                diskToRestore.DiskIdentifier,
                                diskToRestore.DiskMetadata,
                                restoreParameters.DecryptionKey,
                                totalTransferSize,
                                restoreParameters.VersionTimestamp,
                                restoreToDiskStream,
                                volumes,
                                restoreParameters.ExcludedVolumes,
                                restoreParameters.SkipCorrupted);
                        }
                    }


                    // Called before the warnings are read, so whatever it records is part of this
                    // disk's check below.
                    if (restoreWithWarnings)
                    {
                        dataTransferProvider.AddRestoreWithWarning();
                    }

                    var restoreWarnings = dataTransferProvider.GetWarnings();

                    // Any warning or failed block marks the result RestoredWithWarnings with a
                    // JSON error text. Nothing resets this for later disks, so one affected disk
                    // marks the whole restore.
                    if (restoreWarnings.Count > 0 || dataTransferProvider.GetFailedBlocks().Any())
                    {
                        var errorInfo = new ErrorInfo("RestoreSucceededWithWarnings", typeof(WindowsAgentStrings));
                        this.resultEntry.Result = ResultType.RestoredWithWarnings;
                        this.resultEntry.DbErrorText = errorInfo.ToJsonString();
                        this.resultEntry.ExtendedErrors.AddRange(restoreWarnings);
                    }

                    var bytesReadFromSource = dataTransferProvider.GetBytesReadFromSource();
                    var bytesWrittenToDest = dataTransferProvider.GetBytesWrittenToDestination();
                    var zeroBytesWrittenToDest = dataTransferProvider.GetZeroBytesWrittenToDestination();

                    Logger.Info(string.Format("Transfer done. Bytes read from source = {0}", bytesReadFromSource), this);
                    Logger.Info(string.Format("Transfer done. Bytes written to restore location = {0}", bytesWrittenToDest), this);
                    Logger.Info(string.Format("Transfer done. Zero bytes written to restore location = {0}", zeroBytesWrittenToDest), this);

                    // Compressed size counts bytes read from the store, while original size counts
                    // the used volume space worked out above.
                    compressedSizeBytes += bytesReadFromSource;
                    originalSizeBytes += diskSpecificOriginalSize;

                    ErrorHelper.EndRegion(Logger, "END PROCESSING DISK " + diskToRestore.DiskIdentifier, this);

                    processedDisks++;
                }

                // Reached only if the loop ended without an exception, including the abort and
                // metadata failures.
                processingDownloadsAndTransfers = true;

                resultEntry.OriginalSize = originalSizeBytes;

                resultEntry.CompressedSize = compressedSizeBytes;

                Logger.Info("Restore of all disks completed.", this);
            }
            finally
            {
                // Deletes every restore path recorded so far after any failure. Each delete has
                // its own catch, so one failed delete neither stops the rest nor replaces the
                // exception that is propagating.
                if (!processingDownloadsAndTransfers)
                {
                    Logger.Info("Restore Failure. Deleting files...", this);

                    foreach (DiskSpecificRestoreDetails diskSpecificRestoreDetails in diskSpecificRestoreDetailsList)
                    {
                        try
                        {
                            Logger.Info("Deleting: " + diskSpecificRestoreDetails.RestorePath, this);

                            Lannoto.Base.IO.FileOp.SafeDelete(diskSpecificRestoreDetails.RestorePath);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Exception when deleting file", ex, this);
                        }
                    }
                }
            }
        }

        protected override void PostOperations()
        {
        }

        /// <summary>
        /// Runs after MainOperations whatever its outcome, as shown by the secondary-exception
        /// handling below.
        /// </summary>
        protected override void FinaliseOperations()
        {
            string currentFunctionName = MethodBase.GetCurrentMethod().Name;

            UpdateProgress(JobCodes.RestoreCleaningUp, true);

            try
            {
                // The regular store is used only when the result shows the data was restored,
                // either fully or with warnings.
                bool useRegularStore = (this.resultEntry.Result == ResultType.Success) || (this.resultEntry.Result == ResultType.RestoredWithWarnings);
                this.storeProvider.EndRestoreSession(useRegularStore);
            }
            catch (Exception ex)
            {
                // if something already went wrong (primary exception), report this one as a secondary exception only
                if (resultEntry.Result == ResultType.Success || resultEntry.Result == ResultType.RestoredWithWarnings)
                {
                    // If the restore had succeeded, a failure to end the session becomes the job's
                    // final result through HandleFinalResult.
                    this.HandleFinalResult(ex);
                }
                else
                {
                    Logger.Error("Secondary exception", ex, this);
                }
            }

            // Reached whether or not EndRestoreSession threw, because its exception is caught
            // above.
            DumpStatistics();
        }

        /// <summary>
        /// Logs a summary of the result entry and parameters. It must tolerate a run that failed
        /// early, such as backupResultToRestore still being null.
        /// </summary>
        private void DumpStatistics()
        {
            string currentFunctionName = MethodBase.GetCurrentMethod().Name;

            ErrorHelper.StartRegion(Logger, "RESTORE STATISTICS", this);

            Logger.Info(string.Format("Job ID: {0}", resultEntry.JobId), this);

            Logger.Info(string.Format("Operation timestamp: {0}", resultEntry.OperationTimeStamp), this);

            Logger.Info(string.Format("Backup version to restore: {0}", restoreParameters.VersionTimestamp), this);

            Logger.Info(string.Format("Result: {0}", resultEntry.Result), this);

            Logger.Info(string.Format("Duration: {0} seconds", resultEntry.Duration), this);

            Logger.Info("", this);

            if (!string.IsNullOrEmpty(resultEntry.DbErrorText))
            {
                string sol = "";
                string msg = resultEntry.DbErrorText;

                try
                {
                    // DbErrorText holds an ErrorInfo as JSON. If it cannot be parsed or resolved,
                    // the raw text is logged and no solution line is written.
                    var errorInfo = resultEntry.DbErrorText.ToErrorInfo().Resolve(null);
                    sol = errorInfo.Solution;
                    msg = errorInfo.Message;
                }
                catch (Exception)
                {
                }

                Logger.Info("Error: " + msg, this);

                if (!string.IsNullOrEmpty(sol))
                {
                    Logger.Info("Solution: " + sol, this);
                }

                Logger.Info("", this);
            }

            if (resultEntry.ExtendedErrors.Count > 0)
            {
                foreach (string extendedError in resultEntry.ExtendedErrors)
                {
                    string sol = "";
                    string msg = extendedError;

                    try
                    {
                        // Each extended error is decoded the same way, falling back to its raw
                        // string.
                        var errorInfo = extendedError.ToErrorInfo().Resolve(null);
                        sol = errorInfo.Solution;
                        msg = errorInfo.Message;
                    }
                    catch (Exception)
                    {
                    }
                    Logger.Info("Extended error: " + msg, this);

                    if (!string.IsNullOrEmpty(sol))
                    {
                        Logger.Info("Extended error solution: " + sol, this);
                    }

                    Logger.Info("", this);
                }
            }

            Logger.Info("Backup location: " + storeProvider.RepositoryDetails.Path, this);

            Logger.Info(string.Format("Backup location type: {0}", storeProvider.RepositoryDetails.LocationType), this);

            // Credentials are logged only for network share locations; the logged values are the
            // username and domain.
            if (storeProvider.RepositoryDetails.LocationType == LocationType.NetworkShare)
            {
                Logger.Info("Network username: " + storeProvider.RepositoryDetails.NetworkUsername, this);
                Logger.Info("Network domain: " + storeProvider.RepositoryDetails.NetworkDomain, this);
            }

            Logger.Info("Restore location: " + restoreParameters.RestoreLocation.Path, this);

            Logger.Info(string.Format("Restore location type: {0}", restoreParameters.RestoreLocation.LocationType), this);

            if (restoreParameters.RestoreLocation.LocationType == LocationType.NetworkShare)
            {
                Logger.Info("Network username: " + restoreParameters.RestoreLocation.NetworkUsername, this);
                Logger.Info("Network domain: " + restoreParameters.RestoreLocation.NetworkDomain, this);
            }

            // Relies on PreOperations having replaced resultEntry with a RestoreResultEntry before
            // any failure could occur.
            RestoreResultEntry restoreEntry = resultEntry as RestoreResultEntry;

            Logger.Info("", this);

            Logger.Info(String.Format("Restore type: {0}", restoreEntry.RestoreType), this);

            // Host details are logged whenever a host is supplied, even for a restore that ran as
            // a physical machine restore.
            if (restoreParameters.RestoreToHost != null)
            {
                Logger.Info("", this);
                Logger.Info("Restored to host: " + restoreParameters.RestoreToHost.HostAddress, this);
                Logger.Info("Virtual machine name: " + restoreParameters.RestoreVmName, this);
                Logger.Info(string.Format("Virtual machine memory: {0}", restoreParameters.RestoreVmMemory), this);

                if (backupResultToRestore != null)
                {
                    Logger.Info(string.Format("Generation 2 virtual machine: {0}", backupResultToRestore.MachineRequiresUefi), this);
                }
            }

            Logger.Info("", this);

            // Lists the requested indexes, including any that matched no disk in the backup.
            foreach (int diskId in restoreParameters.DiskIndexes)
            {
                Logger.Info(string.Format("Disk ID restored: {0}", diskId), this);
            }

            Logger.Info("", this);

            foreach (OperatingVolume osVolume in resultEntry.OperatingVolumes)
            {
                Logger.Info("Restored volume: " + osVolume.VolumeLetter + ", " + osVolume.VolumeName, this);
            }

            Logger.Info("", this);

            foreach (string excludedVolume in restoreParameters.ExcludedVolumes)
            {
                Logger.Info("Excluded volume: " + excludedVolume, this);
            }

            Logger.Info("", this);

            Logger.Info(string.Format("Version timestamp: {0}", resultEntry.VersionTimestamp), this);

            Logger.Info(string.Format("Realm ID: {0}", resultEntry.RealmId), this);

            Logger.Info("", this);

            // Sizes are logged both as raw bytes and in the form GetFormattedDiskSize produces.
            Logger.Info(string.Format("Original size: {0} bytes ({1})", resultEntry.OriginalSize, resultEntry.OriginalSize.GetFormattedDiskSize()), this);

            Logger.Info(string.Format("Compressed size: {0} bytes ({1})", resultEntry.CompressedSize, resultEntry.CompressedSize.GetFormattedDiskSize()), this);

            ErrorHelper.EndRegion(Logger, "RESTORE STATISTICS", this);
        }


        #endregion
    }
}
