/*
 * Restores chosen files, or whole volumes, from one file-level backup version to a restore
 * location, using per-volume NTFS file catalogues and the disk data held in the store.
 * PreOperations must run before MainOperations, because it replaces the result entry, resolves the
 * realm, loads the backup result into backupResultToRestore and reads the override files that
 * later steps depend on. In MainOperations, InitFileCatalogueList fills fileCatalogueList and
 * customFileInfo, and PerformFreeSpaceCheck then matches the requested files to disks into
 * restoreFilesPerDisk and sums their sizes. The main loop then streams each disk's backup data and
 * writes files through ntfsParser, which answers queries only for the catalogue most recently
 * loaded into it. FinaliseOperations closes the restore session and logs statistics from the
 * result entry.
 */
namespace Lannoto.WindowsAgent.Providers.Controller
{
    using Lannoto.Common.Backup;
    using Lannoto.Common.Tracing.Sources;
    using Lannoto.Common.Utils.IO;
    using LongPaths = Lannoto.WindowsAgent.Common.LongPaths;
    using Lannoto.WindowsAgent.Common;
    using Lannoto.WindowsAgent.Contracts;
    using Lannoto.WindowsAgent.Contracts.Data;
    using Lannoto.WindowsAgent.Contracts.Data.Controllers;
    using Lannoto.WindowsAgent.Contracts.Data.Hardware;
    using Lannoto.WindowsAgent.Contracts.Interfaces;
    using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
    using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
    using Microsoft.Win32.SafeHandles;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Lannoto.Base.IO;
    using Lannoto.WindowsAgent.Resources.Strings;
    using Newtonsoft.Json;
    using Lannoto.Common.Error;

    public class FlrController : BaseController
    {
        /// <summary>
        /// Holds one loaded catalogue at a time: each LoadFromFile call replaces the volume that
        /// later GetParentPath, GetFileName, GetFileSize and similar calls refer to.
        /// </summary>
        protected readonly INtfsParser ntfsParser;
        protected readonly IFolderPaths folderPaths;
        protected readonly ITimeStamps timeStampsProvider;
        protected readonly IHyperOperations hyperOperations;

        protected readonly IDiskContents diskContentsProvider;

        /// <summary>
        /// Supplies the version timestamp, decryption key, realm, restore location and the optional
        /// FileIdsToRestore list; a null list selects a full restore.
        /// </summary>
        protected readonly FileRestoreParameters restoreParameters;

        /// <summary>
        /// Filled by InitFileCatalogueList with only the catalogues that downloaded, and read by
        /// both PerformFreeSpaceCheck and MainOperations to find a volume's catalogue by name.
        /// </summary>
        protected readonly Dictionary<int, FileCatalogueInfo> fileCatalogueList;
        protected readonly List<DiskSpecificRestoreDetails> diskSpecificRestoreDetailsList;
        /// <summary>
        /// Loaded by GetBackupVersionInfo; its DiskResults drive both the free space pass and the
        /// restore loop.
        /// </summary>
        protected BackupResultEntry backupResultToRestore;
        protected DiskSpecificRestoreDetails systemDiskDetails;

        private readonly RestoreHelpers restoreHelpers;

        /// <summary>
        /// The requested files, or one entry per catalogued volume for a full restore;
        /// GetFilesToRestoreFromDisk overwrites their FileCatalogueIndex in place.
        /// </summary>
        private readonly List<UniqueFileId> filesToRestore;

        private CustomFileInfo customFileInfo;

        /// <summary>
        /// Built by PerformFreeSpaceCheck and keyed by disk identifier, holding only disks that
        /// have at least one matched file; MainOperations reads it, so it stays null until the free
        /// space check has run.
        /// </summary>
        private Dictionary<string, List<UniqueFileId>> restoreFilesPerDisk;

        /// <summary>
        /// Set only by CheckRestoreWithWarningsOverride from the presence of an override file.
        /// </summary>
        private bool restoreWithWarnings;

        /// <summary>
        /// Created lazily on the first warning, so null means no warning was collected; entries are
        /// JSON strings from ErrorInfo.ToJsonString.
        /// </summary>
        private List<string> warnings;

        /// <summary>
        /// Stores the providers and builds filesToRestore from the requested ids; a null
        /// FileIdsToRestore leaves the list empty until PopulateFullRestoreFiles fills it.
        /// </summary>
        public FlrController(Guid jobId,
            FileRestoreParameters restoreParameters,
            IDataTransfer dataTransferProvider,
            IStore storeProvider,
            IHyperOperations hyperOperations,
            IDiskContents diskContentsProvider,
            ITimeStamps timeStampsProvider,
            IFolderPaths folderPaths,
            INtfsParser ntfsParser,
            ITraceSource logger,
            CancellationToken cancellationToken)
            : base(jobId, dataTransferProvider, storeProvider, logger, cancellationToken)
        {
            this.ntfsParser = ntfsParser;
            this.folderPaths = folderPaths;
            this.hyperOperations = hyperOperations;
            this.restoreParameters = restoreParameters;
            this.timeStampsProvider = timeStampsProvider;
            this.diskContentsProvider = diskContentsProvider;
            this.filesToRestore = new List<UniqueFileId>();
            this.fileCatalogueList = new Dictionary<int, FileCatalogueInfo>();
            this.diskSpecificRestoreDetailsList = new List<DiskSpecificRestoreDetails>();
            this.restoreHelpers = new RestoreHelpers(hyperOperations, timeStampsProvider, folderPaths, this.Logger);
            if (restoreParameters.FileIdsToRestore != null)
            {
                foreach (var uniqueFile in restoreParameters.FileIdsToRestore)
                {
                    var restoreFile = new UniqueFileId(uniqueFile);
                    // An id is kept only when it can be matched later, by catalogue index or by
                    // volume name; for example, an id with index 0 and an empty volume name is
                    // dropped with no error.
                    if (restoreFile.FileCatalogueIndex != 0 || !string.IsNullOrEmpty(restoreFile.VolumeName))
                    {
                        this.filesToRestore.Add(restoreFile);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the job: it builds the result entry, rejects an empty selection, resolves realm
        /// and backup version, checks the restore location and applies the override files.
        /// </summary>
        protected override void PreOperations()
        {
            // The timestamp is read from the entry created earlier, because the entry is replaced
            // by an FlrResultEntry on the next line.
            var restoreTimeStamp = this.resultEntry.OperationTimeStamp;

            this.resultEntry = new FlrResultEntry
            {
                JobId = this.jobId,
                Result = ResultType.Running,
                MachineName = Environment.MachineName,
                OperationTimeStamp = restoreTimeStamp,
                VersionTimestamp = this.restoreParameters.VersionTimestamp,
                RestoreHost = Environment.MachineName,
                RestoreType = this.restoreParameters.FileIdsToRestore == null ? RestoreTypes.Full : RestoreTypes.Selective,
                RestorePath = this.restoreParameters.RestoreLocation.Path,
                RealmId = this.restoreParameters.RealmId
            };

            this.UpdateProgress(JobCodes.PreflightChecks, true);

            // Only a non-null but empty list is rejected; a null list means a full restore. A list
            // whose ids were all dropped by the constructor's filter passes this check, and no
            // disk then gets any files.
            if (this.restoreParameters.FileIdsToRestore != null && this.restoreParameters.FileIdsToRestore.Count == 0)
            {
                throw new LannotoError("FileLevelRestoreErrorNoRecordsToRestore", typeof(WindowsAgentStrings));
            }

            // The store must be initialised for the entity before the realm lookup and result-file
            // access that follow.
            this.storeProvider.Init(this.restoreParameters.Entity);

            this.CheckCancellationToken();
            this.SetRealmId();
            this.LogRestoreTimestamp();
            // Depends on SetRealmId having set storeProvider.BackupResultsOperations.
            this.GetBackupVersionInfo();

            this.UpdateProgress(JobCodes.VerifyLocation, true);
            // Uses the machine name from the backup result, so it must follow
            // GetBackupVersionInfo.
            this.restoreHelpers.CheckRestoreLocation(this.restoreParameters, this.backupResultToRestore.MachineName);
            this.CheckCancellationToken();

            this.CheckQueueTimeoutOverride();
            this.CheckCorruptChunksLimitOverride();
            this.CheckRestoreWithWarningsOverride();
        }

        /// <summary>
        /// Downloads the CustomFileInfo JSON, then one catalogue file per listed volume. Missing
        /// catalogues become warnings and are skipped; the job fails only when none downloads. For
        /// example, with three volumes where the second is missing, fileCatalogueList gets keys 1
        /// and 3 and one warning naming the second volume's drive letter.
        /// </summary>
        private void InitFileCatalogueList()
        {
            var customFileInfoDownloadPath = this.storeProvider.GetCustomFileInfoPath();
            if (!this.storeProvider.DownloadFile(
                    @"CustomFileInfo.altj",
                    customFileInfoDownloadPath,
                    this.restoreParameters.DecryptionKey)
            )
            {
                throw new LannotoError("FailedToDownloadFile", typeof(WindowsAgentStrings));
            }
            // The file is read after the download succeeds, so a failed download throws before any
            // parsing.
            var jsonString = File.ReadAllText(customFileInfoDownloadPath);
            this.customFileInfo = JsonConvert.DeserializeObject<CustomFileInfo>(jsonString);
            var index = 0;
            var numberOfDownloadedCatalogues = 0;
            foreach (var fileCatalogueInfo in this.customFileInfo.FileCatalogues)
            {
                index++;
                var volume = fileCatalogueInfo.VolumeInfo;
                // The normalised name serves both as the name of the catalogue in the store and as
                // the basis of its local path.
                var volumeName = OsHelpers.NormaliseFileName(volume.VolumeName);
                var localFilePath = this.storeProvider.GetCatalogueFilePath(volumeName, this.restoreParameters.VersionTimestamp);
                if (!this.storeProvider.DownloadFile(volumeName, localFilePath, this.restoreParameters.DecryptionKey))
                {
                    this.Logger.Warn($"File catalogue {volumeName} not found.");
                    if (this.warnings == null)
                    {
                        this.warnings = new List<string>();
                    }
                    var error = new ErrorInfo("SkippedRestoreOfVolumeWarning", typeof(WindowsAgentStrings), volume.DriveLetter);
                    this.warnings.Add(error.ToJsonString());
                    continue;
                }
                else
                {
                    numberOfDownloadedCatalogues++;
                }
                fileCatalogueInfo.LocalFilePath = localFilePath;
                // Keys start at 1, not 0, and follow each catalogue's position, so a skipped
                // volume leaves a gap. A UniqueFileId whose FileCatalogueIndex is 0
                // therefore never matches by index and has to be matched by volume name.
                this.fileCatalogueList[index] = fileCatalogueInfo;
            }
            // Reached only after every volume was tried, so partial catalogue loss still lets the
            // restore go on for the volumes that did download.
            if (numberOfDownloadedCatalogues == 0)
            {
                throw new LannotoError("FailedToDownloadFile", typeof(WindowsAgentStrings));
            }
        }

        /// <summary>
        /// Returns the requested files whose catalogue belongs to the given disk. A file matches a
        /// catalogue by key or by volume name, and the first match wins.
        /// </summary>
        private List<UniqueFileId> GetFilesToRestoreFromDisk(string diskIndentifier)
        {
            var diskCatalogues = new List<KeyValuePair<int, FileCatalogueInfo>>();
            foreach (var fileCatalogueInfo in this.fileCatalogueList)
            {
                if (fileCatalogueInfo.Value.DiskIdentifier == diskIndentifier)
                {
                    diskCatalogues.Add(fileCatalogueInfo);
                }
            }
            var files = new List<UniqueFileId>();
            foreach (var file in this.filesToRestore)
            {
                foreach (var diskCatalogue in diskCatalogues)
                {
                    // Matching by name covers ids that arrive with index 0, such as those made by
                    // PopulateFullRestoreFiles.
                    if (diskCatalogue.Key == file.FileCatalogueIndex || diskCatalogue.Value.VolumeInfo.VolumeName == file.VolumeName)
                    {
                        // Writes the matched key back into the shared id, so later filters in
                        // PerformFreeSpaceCheck and MainOperations can select by index alone.
                        file.FileCatalogueIndex = diskCatalogue.Key;
                        files.Add(file);
                        break;
                    }
                }
            }
            return files;
        }

        /// <summary>
        /// Used for a full restore. It needs customFileInfo, so it must run after
        /// InitFileCatalogueList.
        /// </summary>
        private void PopulateFullRestoreFiles()
        {
            foreach (var fileCatalogueInfo in this.customFileInfo.FileCatalogues)
            {
                // Only the volume name is set, so these ids match in GetFilesToRestoreFromDisk by
                // name, and only for volumes that have an entry in fileCatalogueList.
                var uniqueFileId = new UniqueFileId(fileCatalogueInfo.VolumeInfo.VolumeName);
                this.filesToRestore.Add(uniqueFileId);
            }
        }

        /// <summary>
        /// Runs the restore inside a restore session. Files are written disk by disk and volume by
        /// volume, warnings are gathered into the result, and if anything throws, the finally block
        /// deletes the recorded restore paths before the exception propagates.
        /// </summary>
        protected override void MainOperations()
        {
            var operationSuccessful = false;
            var e = (FlrResultEntry)this.resultEntry;
            // Sums the bytes written for every processed disk; the total becomes OriginalSize.
            long totalBytesTransferred = 0;

            try
            {
                this.storeProvider.StartRestoreSession(this.jobId, this.realmId, this.backupResultToRestore.VersionTimestamp, this.cancellationToken);
                this.CheckCancellationToken();

                this.UpdateProgress(JobCodes.GetCatalogues, true);
                // The catalogues must be loaded before the full-restore list is built and before
                // the free space check matches files to them.
                this.InitFileCatalogueList();
                if (this.restoreParameters.FileIdsToRestore == null)
                {
                    e.RestoreType = RestoreTypes.Full;
                    this.PopulateFullRestoreFiles();
                }

                this.CheckCancellationToken();
                // Besides checking space, this builds restoreFilesPerDisk, which the loop below
                // relies on.
                this.PerformFreeSpaceCheck();

                var restoreWarningsSet = false;
                foreach (var diskToRestore in this.backupResultToRestore.DiskResults)
                {
                    this.CheckAbortCallAndLogInfo(diskToRestore);

                    var filesOnDisk = new List<UniqueFileId>();
                    // TryGetValue sets the out value to null when the disk has no entry, which is
                    // why the next check tests for null.
                    this.restoreFilesPerDisk.TryGetValue(diskToRestore.DiskIdentifier, out filesOnDisk);
                    if (filesOnDisk == null || filesOnDisk.Count == 0)
                    {
                        this.Logger.Info($"No files found to restore in {diskToRestore.DiskIdentifier}.");
                    }
                    else
                    {
                        e.DiskResults.Add(diskToRestore);
                        var sourceFile = this.storeProvider.MappingOperations.GetSourceFileForDisk(diskToRestore.DiskMetadata);
                        // One stream is opened per disk and shared by every file written from that
                        // disk.
                        using (var backupLocationStream = this.storeProvider.CreateOnePassStream(sourceFile, this.restoreParameters.DecryptionKey))
                        {
                            var diskMetaDataLocalFilePath = this.GetMetaDataFilePath(diskToRestore);

                            var savedDiskDetails = this.storeProvider.MetadataOperations.GetDiskRestoreDetails(diskMetaDataLocalFilePath);

                            foreach (var volume in savedDiskDetails.VolumeDetails)
                            {
                                this.CheckCancellationToken();
                                this.Logger.Info("Check files that need to be restored from volume " + volume.VolumeName);
                                // FirstOrDefault on the dictionary yields a default pair with a
                                // null Value when no downloaded catalogue has this volume name,
                                // for example a volume whose catalogue download failed.
                                var fileCatalogueInfo = this.fileCatalogueList.FirstOrDefault(
                                    x => x.Value.VolumeInfo.VolumeName == volume.VolumeName);
                                if (fileCatalogueInfo.Value == null)
                                {
                                    continue;
                                }
                                // Selects by the key that GetFilesToRestoreFromDisk wrote into
                                // each id.
                                var filesToRestoreFromCurrentVolume = filesOnDisk.Where(x => x.FileCatalogueIndex == fileCatalogueInfo.Key).ToList();
                                if (filesToRestoreFromCurrentVolume == null || filesToRestoreFromCurrentVolume.Count <= 0)
                                {
                                    this.Logger.Info("No files found to recover for volume " + volume.VolumeName);
                                    continue;
                                }

                                this.Logger.Info($"Found {filesToRestoreFromCurrentVolume.Count} files to recover");

                                var osVolume = new OperatingVolume
                                {
                                    VolumeName = volume.VolumeName,
                                    VolumeLetter = volume.DriveLetter
                                };
                                e.OperatingVolumes.Add(osVolume);

                                // The colon is trimmed from the drive letter, so a volume at "C:"
                                // is restored under a "C" folder inside the restore location.
                                var restoreDirectory = Path.Combine(this.restoreParameters.RestoreLocation.Path,
                                    volume.DriveLetter.Trim(new char[] { ':' }));

                                // Loading resets the parser to this volume, so every later query
                                // inside this volume's loop refers to it. The volume's starting
                                // offset is passed along with the catalogue file.
                                if (!this.ntfsParser.LoadFromFile(fileCatalogueInfo.Value.LocalFilePath, volume.StartingOffset))
                                {
                                    throw new Exception("Failed to load file catalogue for volume " + volume.VolumeName + ".");
                                }

                                foreach (var file in filesToRestoreFromCurrentVolume)
                                {
                                    this.CheckCancellationToken();
                                    // Expands the requested reference into the list of references
                                    // to write, and each one is then written as a directory or a
                                    // file.
                                    var files = this.ntfsParser.GetAllFilesToRestore(file.FileReferenceNumber);
                                    foreach (var fileFrn in files)
                                    {
                                        this.WriteFilesInFolder(backupLocationStream, restoreDirectory, fileFrn);
                                    }
                                }
                            }

                            // Closed explicitly before the using block disposes the stream.
                            backupLocationStream.Close();
                        }

                        if (this.restoreWithWarnings)
                        {
                            this.dataTransferProvider.AddRestoreWithWarning();
                        }
                        // Data transfer warnings mark the result SuccessfulWithWarnings.
                        // restoreWarningsSet stops the later catalogue and chunk warnings from
                        // overwriting that status text.
                        var warnings = this.dataTransferProvider.GetWarnings();
                        if (warnings.Any())
                        {
                            restoreWarningsSet = true;
                            var infoFiles = new ErrorInfo("RestoreSucceededWithWarnings", typeof(WindowsAgentStrings));
                            this.resultEntry.Result = ResultType.SuccessfulWithWarnings;
                            this.resultEntry.DbErrorText = infoFiles.ToJsonString();
                            this.resultEntry.ExtendedErrors.AddRange(warnings);
                        }

                        var numBytesTransferred = this.dataTransferProvider.GetBytesWrittenToDestination();
                        this.Logger.Info($"Transfer done. Bytes written = {numBytesTransferred}");
                        // numBytesTransferred comes from the data transfer provider after each
                        // disk and is added to the job total.
                        totalBytesTransferred += numBytesTransferred;

                        ErrorHelper.EndRegion(this.Logger, "END PROCESSING DISK " + diskToRestore.DiskIdentifier, this);
                        this.processedDisks++;
                    }
                }
                // Any failed block adds one corrupted-chunks warning, however many blocks failed;
                // the count is only logged.
                var failedBlocks = this.dataTransferProvider.GetFailedBlocks();
                if (failedBlocks.Any())
                {
                    this.Logger.Info($"Number of chunks that failed to restore : {failedBlocks.Count}");
                    if (this.warnings == null)
                    {
                        this.warnings = new List<string>();
                    }
                    var warning = new ErrorInfo("RestoreWarningCorruptedChunks", typeof(WindowsAgentStrings));
                    this.warnings.Add(warning.ToJsonString());
                }
                // Catalogue and chunk warnings set the status text only when no data transfer
                // warning already did, but they are always appended to ExtendedErrors.
                if (this.warnings != null && this.warnings.Any())
                {
                    if (!restoreWarningsSet)
                    {
                        var infoFiles = new ErrorInfo("RestoreSucceededWithWarnings", typeof(WindowsAgentStrings));
                        this.resultEntry.Result = ResultType.SuccessfulWithWarnings;
                        this.resultEntry.DbErrorText = infoFiles.ToJsonString();
                    }
                    this.resultEntry.ExtendedErrors.AddRange(this.warnings);
                }
                // Set only after every disk was processed, so any exception above leaves it false
                // and triggers the cleanup in finally.
                operationSuccessful = true;
                this.resultEntry.OriginalSize = totalBytesTransferred;
                this.Logger.Info("Restore of all disks completed.");
            }
            finally
            {
                // Deletion errors are logged and swallowed one path at a time, so one failed
                // delete does not stop the others or hide the original exception.
                if (!operationSuccessful)
                {
                    this.Logger.Info("Restore Failure. Deleting files...");
                    foreach (var detail in this.diskSpecificRestoreDetailsList)
                    {
                        try
                        {
                            this.Logger.Info("Deleting: " + detail.RestorePath);
                            FileOp.SafeDelete(detail.RestorePath);
                        }
                        catch (Exception ex)
                        {
                            this.Logger.Error("Exception when deleting file", ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ends the restore session, telling the store whether the result so far counts as success,
        /// then logs statistics whether or not ending the session worked.
        /// </summary>
        protected override void FinaliseOperations()
        {
            this.UpdateProgress(JobCodes.EndRestoreSession, true);

            try
            {
                var restoreSucceeded = this.resultEntry.Result == ResultType.Successful || this.resultEntry.Result == ResultType.SuccessfulWithWarnings;
                this.storeProvider.EndRestoreSession(restoreSucceeded);
            }
            catch (Exception exception)
            {
                // A failure to end the session is made the job's outcome only when the job had
                // succeeded so far; an earlier failure keeps its own result.
                if (this.resultEntry.Result == ResultType.Successful || this.resultEntry.Result == ResultType.SuccessfulWithWarnings)
                {
                    this.HandleFinalResult(exception);
                }
                else
                {
                    // If something had already failed, eat this exception.
                    this.Logger.Error("Secondary exception", exception);
                }
            }

            this.DumpStatistics();
        }

        protected override void PostOperations()
        {
        }

        /// <summary>
        /// Uses the realm from the parameters, or when it is Guid.Empty, asks the store to find one
        /// with the decryption key. It then opens the result file that GetBackupVersionInfo reads.
        /// </summary>
        private void SetRealmId()
        {
            this.realmId = this.restoreParameters.RealmId;
            if (this.realmId == Guid.Empty)
            {
                this.realmId = this.storeProvider.FindRealmId(this.restoreParameters.DecryptionKey, false);
            }

            bool isNewRealm;
            this.storeProvider.BackupResultsOperations = this.storeProvider.InitResultFile(this.realmId, out isNewRealm, this.cancellationToken, this.restoreParameters.Entity);
            this.resultEntry.RealmId = this.realmId;
        }

        /// <summary>
        /// Writes every data stream of one file under its parent path in the restore directory. The
        /// stream index selects both the output file name and the data copied into it.
        /// </summary>
        private void CreateFile(Stream inputStream, ulong fileFrn, string restoreDirectory)
        {
            string parentPath = this.ntfsParser.GetParentPath(fileFrn);
            string pathToRestore = Path.Combine(restoreDirectory, parentPath);
            // The parent folder is created first, because the native CreateFile below does not
            // create missing folders.
            if (!Directory.Exists(LongPaths.Fix(pathToRestore)))
            {
                Directory.CreateDirectory(LongPaths.Fix(pathToRestore));
            }

            ulong numberOfDataStreams = this.ntfsParser.GetDataStreamCount(fileFrn);
            for (ulong i = 0; i < numberOfDataStreams; i++)
            {
                this.CheckCancellationToken();
                var fileAttributes = this.ntfsParser.GetFileAttributes(fileFrn);
                string fileName = this.ntfsParser.GetFileName(fileFrn, i);
                string pathToRestoreFile = LongPaths.Fix(Path.Combine(pathToRestore, fileName));

                // The catalogue's file attributes are passed as the creation flags, so the new
                // file gets them when it is created.
                using (var safeFileHandle = NativeMethods.CreateFile(pathToRestoreFile, NativeMethods.GENERIC_WRITE, (uint)fileAttributes))
                {
                    // A file that cannot be opened is logged and skipped for this stream only; the
                    // restore goes on.
                    if (safeFileHandle.IsInvalid)
                    {
                        this.Logger.Warn($"Failed to create file stream for {pathToRestoreFile}.");
                        continue;
                    }

                    using (var outputStream = new FileStream(safeFileHandle, FileAccess.Write))
                    {
                        this.dataTransferProvider.RestoreTransferFile(fileFrn, i, this.ntfsParser, inputStream, outputStream);
                        outputStream.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Restores one catalogue entry. A directory is created, or reused if it exists, and gets
        /// its attributes; anything else is written through CreateFile. The matching counter in the
        /// result entry grows by one per call.
        /// </summary>
        private void WriteFilesInFolder(Stream backupLocationStream, string restoreDirectory, ulong fileFrn)
        {
            var e = (FlrResultEntry)this.resultEntry;
            if (this.ntfsParser.IsDirectory(fileFrn))
            {
                string folderName = this.ntfsParser.GetFileName(fileFrn, 0);
                string parentPath = this.ntfsParser.GetParentPath(fileFrn);
                // The directory's own name is appended to its parent path, while CreateFile
                // combines only the parent path, because the file name comes per stream.
                string pathToCreate = Path.Combine(restoreDirectory, parentPath, folderName);

                DirectoryInfo direcetoryInfo;
                if (!Directory.Exists(LongPaths.Fix(pathToCreate)))
                {
                    direcetoryInfo = Directory.CreateDirectory(LongPaths.Fix(pathToCreate));
                }
                else
                {
                    direcetoryInfo = new DirectoryInfo(LongPaths.Fix(pathToCreate));
                }

                this.SetAttributes(fileFrn, pathToCreate, direcetoryInfo);
                e.RestoredDirectories++;
            }
            else
            {
                this.CreateFile(backupLocationStream, fileFrn, restoreDirectory);
                e.RestoredFiles++;
            }
        }

        /// <summary>
        /// Applies catalogue attributes to a directory when one is given; otherwise to an existing
        /// file at the path, or logs a warning when the file is absent.
        /// </summary>
        private void SetAttributes(ulong fileFrn, string path, DirectoryInfo directoryInfo = null)
        {
            var fileAttributes = this.ntfsParser.GetFileAttributes(fileFrn);
            if (directoryInfo != null)
            {
                directoryInfo.Attributes = fileAttributes;
            }
            else if (File.Exists(LongPaths.Fix(path)))
            {
                File.SetAttributes(LongPaths.Fix(path), fileAttributes);
            }
            else
            {
                this.Logger.Warn("Could not set attributes for file " + path);
            }
        }

        private void LogRestoreTimestamp()
        {
            // Converts the version timestamp into readable text for the log only.
            var displayVersion = this.timeStampsProvider.GetPlainTimestampString(this.restoreParameters.VersionTimestamp);

            this.Logger.Info("Getting result for timestamp: " + displayVersion);
        }

        /// <summary>
        /// Loads the result entry of the requested version; a missing version fails the job with
        /// the repository path in the error.
        /// </summary>
        private void GetBackupVersionInfo()
        {
            this.backupResultToRestore = (BackupResultEntry)this.storeProvider.BackupResultsOperations.GetResult(this.restoreParameters.VersionTimestamp);
            if (this.backupResultToRestore == null)
            {
                throw new LannotoError("BackupVersionNotFound", typeof(WindowsAgentStrings), this.storeProvider.RepositoryDetails.Path);
            }
            // Copied into the current result so it carries the backup's UEFI requirement.
            this.resultEntry.MachineRequiresUefi = this.backupResultToRestore.MachineRequiresUefi;

            this.Logger.Info($"Got result. Number of disks to restore = {this.backupResultToRestore.DiskResults.Count}");

            foreach (var diskResult in this.backupResultToRestore.DiskResults)
            {
                this.restoreHelpers.GetDiskIndexFromDiskIdentifier(diskResult.DiskIdentifier);
                this.Logger.Info($"Disk: {diskResult.DiskIdentifier} - Size = {diskResult.OriginalSize}");
            }
        }

        /// <summary>
        /// Builds restoreFilesPerDisk and adds the size of every data stream of every file to
        /// restore to flrTotalBytes. It then checks free space with the leeway, unless a
        /// freespace_override.txt file exists. For example, 5 GB of files with the default 2 GiB
        /// leeway are checked against the restore location by CheckFreeSpaceFlr.
        /// </summary>
        private void PerformFreeSpaceCheck()
        {
            this.UpdateProgress(JobCodes.FreeSpaceCheck, true);

            // Read before the size pass, so an override file's value, or the default, is fixed for
            // this check.
            var diskRestoreLeeWay = this.GetFreeSpaceLeeway();

            this.restoreFilesPerDisk = new Dictionary<string, List<UniqueFileId>>();

            foreach (var diskToRestore in this.backupResultToRestore.DiskResults)
            {
                var filesOnDisk = this.GetFilesToRestoreFromDisk(diskToRestore.DiskIdentifier);
                if (filesOnDisk.Count == 0)
                {
                    this.Logger.Info($"No files found to restore in {diskToRestore.DiskIdentifier}.");
                }
                else
                {
                    // Only disks with matched files get an entry, and MainOperations treats a
                    // missing entry as nothing to restore.
                    this.restoreFilesPerDisk.Add(diskToRestore.DiskIdentifier, filesOnDisk);

                    var diskMetaDataLocalFilePath = this.GetMetaDataFilePath(diskToRestore);

                    var savedDiskDetails = this.storeProvider.MetadataOperations.GetDiskRestoreDetails(diskMetaDataLocalFilePath);

                    foreach (var volume in savedDiskDetails.VolumeDetails)
                    {
                        this.Logger.Info("check files that need to be restored from volume " + volume.VolumeName);

                        var fileCatalogueInfo = this.fileCatalogueList.FirstOrDefault(
                            x => x.Value.VolumeInfo.VolumeName == volume.VolumeName);

                        if (fileCatalogueInfo.Value == null)
                        {
                            continue;
                        }
                        var filesToRestoreFromCurrentVolume = filesOnDisk.Where(
                            x => x.FileCatalogueIndex == fileCatalogueInfo.Key).ToList();

                        if (filesToRestoreFromCurrentVolume != null && filesToRestoreFromCurrentVolume.Count > 0)
                        {
                            this.Logger.Info($"found {filesToRestoreFromCurrentVolume.Count} files to recover");
                        }

                        // The catalogue is loaded even when no file on this volume was selected;
                        // the loop below then simply runs zero times.
                        if (!this.ntfsParser.LoadFromFile(fileCatalogueInfo.Value.LocalFilePath, volume.StartingOffset))
                        {
                            throw new Exception("Failed to load file catalogue for volume " + volume.VolumeName + ".");
                        }

                        foreach (var file in filesToRestoreFromCurrentVolume)
                        {
                            var allFilesToRestore = this.ntfsParser.GetAllFilesToRestore(file.FileReferenceNumber);
                            foreach (var fileFrn in allFilesToRestore)
                            {
                                var dataStreams = this.ntfsParser.GetDataStreamCount(fileFrn);
                                for (ulong dataStream = 0; dataStream < dataStreams; dataStream++)
                                {
                                    var fileSize = this.ntfsParser.GetFileSize(fileFrn, dataStream);
                                    this.flrTotalBytes += fileSize;
                                }
                            }
                        }
                    }
                }
            }

            // Only the presence of the override file matters; its content is not read.
            var overrideExists = File.Exists(Path.Combine(this.folderPaths.OverrideFolder, "freespace_override.txt"));
            this.Logger.Info($"Free space override exists: {overrideExists}");

            if (!overrideExists)
            {
                this.restoreHelpers.CheckFreeSpaceFlr(this.flrTotalBytes, this.restoreParameters, diskRestoreLeeWay);
            }
        }

        /// <summary>
        /// Checks for cancellation and opens the log region that MainOperations closes after a disk
        /// with files has been processed.
        /// </summary>
        private void CheckAbortCallAndLogInfo(DiskResult diskToRestore)
        {
            this.CheckCancellationToken();

            ErrorHelper.StartRegion(this.Logger, "PROCESSING DISK " + diskToRestore.DiskIdentifier + "...", this);
            this.Logger.Info("Getting disk metadata from mapping file for this disk...");
        }

        /// <summary>
        /// Replaces Constants.QueueTimeout with the number in queue_timeout.txt, which the log
        /// reports as seconds. A missing file changes nothing, and a read or parse error is logged
        /// while the old value is kept.
        /// </summary>
        private void CheckQueueTimeoutOverride()
        {
            try
            {
                var overridePath = Path.Combine(this.folderPaths.OverrideFolder, "queue_timeout.txt");
                var overrideExists = File.Exists(overridePath);
                this.Logger.Info($"Queue timeout override exists: {overrideExists}");

                if (overrideExists)
                {
                    Constants.QueueTimeout = int.Parse(File.ReadAllText(overridePath));

                    this.Logger.Info($"Queue timeout override: {Constants.QueueTimeout} seconds");
                }
            }
            catch (Exception e)
            {
                this.Logger.Error("", e);
            }
        }

        /// <summary>
        /// Same pattern as the queue timeout: an integer in corrupt_chunks_limit.txt replaces
        /// Constants.CorruptedChunksTreshold, and errors are only logged.
        /// </summary>
        private void CheckCorruptChunksLimitOverride()
        {
            try
            {
                var overridePath = Path.Combine(this.folderPaths.OverrideFolder, "corrupt_chunks_limit.txt");
                var overrideExists = File.Exists(overridePath);
                this.Logger.Info($"Corrupt chunks limit override exists: {overrideExists}");

                if (overrideExists)
                {
                    Constants.CorruptedChunksTreshold = int.Parse(File.ReadAllText(overridePath));

                    this.Logger.Info($"Corrupt chunks limit override: {Constants.CorruptedChunksTreshold}");
                }
            }
            catch (Exception e)
            {
                this.Logger.Error("Failed to check for a corrupt chunk limit override.", e);
            }
        }

        /// <summary>
        /// The file's presence alone enables restore-with-warnings; its content is ignored.
        /// </summary>
        private void CheckRestoreWithWarningsOverride()
        {
            try
            {
                var overridePath = Path.Combine(this.folderPaths.OverrideFolder, "restore_with_warnings.txt");
                var hasOverride = File.Exists(overridePath);
                this.Logger.Info($"Restore with warnings override exists: {hasOverride}");
                this.restoreWithWarnings = hasOverride;
            }
            catch (Exception e)
            {
                this.Logger.Error("Failed to check for a restore with warnings override.", e);
            }
        }

        /// <summary>
        /// Returns the free space margin in bytes. The default is 2147483648, which is 2^31 bytes,
        /// or 2 GiB. The value in restore_space_leeway.txt replaces it only when it parses as a
        /// UInt64, so text such as "-1" or "2GB" throws, is logged, and leaves the default.
        /// </summary>
        private UInt64 GetFreeSpaceLeeway()
        {
            UInt64 leeway = 2147483648; // Default to 2GB.

            try
            {
                var overridePath = Path.Combine(this.folderPaths.OverrideFolder, "restore_space_leeway.txt");
                var overrideExists = File.Exists(overridePath);
                this.Logger.Info($"Free space leeway override exists: {overrideExists}");

                if (overrideExists)
                {
                    leeway = UInt64.Parse(File.ReadAllText(overridePath));
                    this.Logger.Info($"Free space leeway override: {leeway}");
                }
            }
            catch (Exception e)
            {
                this.Logger.Error("Failed to check for a free space leeway override.", e);
            }

            return leeway;
        }

        /// <summary>
        /// Downloads one disk's metadata file for this realm and version and returns its local
        /// path; both the free space pass and the restore loop call this for each disk they handle.
        /// </summary>
        private string GetMetaDataFilePath(DiskResult diskToRestore)
        {
            var diskMetaDataLocalFilePath = this.storeProvider.GetMetadataFilePath(this.realmId, diskToRestore.DiskIdentifier, this.backupResultToRestore.VersionTimestamp);
            if (!this.storeProvider.DownloadMetadataFile(diskToRestore.DiskIdentifier, diskMetaDataLocalFilePath, this.restoreParameters.DecryptionKey, this.cancellationToken))
            {
                throw new Exception("Failed to download metadata file.");
            }
            return diskMetaDataLocalFilePath;
        }

        /// <summary>
        /// Logs a summary of the job from the result entry and the parameters. Repository and
        /// restore paths, and any network credentials shown, go through masking helpers before they
        /// are logged.
        /// </summary>
        private void DumpStatistics()
        {
            ErrorHelper.StartRegion(this.Logger, "RESTORE STATISTICS", this);

            this.Logger.Info($"Job ID: {this.resultEntry.JobId}");
            this.Logger.Info($"Operation timestamp: {this.resultEntry.OperationTimeStamp}");
            this.Logger.Info($"Backup version to restore: {this.restoreParameters.VersionTimestamp}");
            this.Logger.Info($"Result: {this.resultEntry.Result}");
            this.Logger.Info($"Duration: {this.resultEntry.Duration} seconds");

            this.Logger.Info("");
            // The stored error text is JSON from ErrorInfo; if it cannot be resolved, the raw text
            // is logged instead and no solution is shown.
            if (!string.IsNullOrEmpty(this.resultEntry.DbErrorText))
            {
                string solution = "";
                string message = this.resultEntry.DbErrorText;
                try
                {
                    var resolvedErrorInfo = this.resultEntry.DbErrorText.ToErrorInfo().Resolve();
                    solution = resolvedErrorInfo.Solution;
                    message = resolvedErrorInfo.Message;
                }
                catch (Exception)
                {
                }
                this.Logger.Info("Error: " + message);
                if (!string.IsNullOrEmpty(solution))
                {
                    this.Logger.Info("Solution: " + solution);
                }
                this.Logger.Info("");
            }

            if (this.resultEntry.ExtendedErrors.Count > 0)
            {
                // Each extended error is resolved the same way, falling back to the raw string
                // when resolution throws.
                foreach (var warning in this.resultEntry.ExtendedErrors)
                {
                    string solution = "";
                    string message = warning;
                    try
                    {
                        var resolvedErrorInfo = warning.ToErrorInfo().Resolve();
                        solution = resolvedErrorInfo.Solution;
                        message = resolvedErrorInfo.Message;
                    }
                    catch (Exception)
                    {
                    }
                    this.Logger.Info("Extended error: " + message);
                    if (!string.IsNullOrEmpty(solution))
                    {
                        this.Logger.Info("Extended error solution: " + solution);
                    }
                    this.Logger.Info("");
                }
            }
            if (!string.IsNullOrEmpty(this.storeProvider.RepositoryDetails.Path))
            {
                this.Logger.Info("Backup location: " + this.storeProvider.RepositoryDetails.Path.MaskFilePaths());
            }
            this.Logger.Info($"Backup location type: {this.storeProvider.RepositoryDetails.LocationType}");
            // Network username and domain are logged only for remote locations, and are masked
            // before logging.
            if (this.storeProvider.RepositoryDetails.LocationType == LocationType.Remote)
            {
                this.Logger.Info("Network username: " + this.storeProvider.RepositoryDetails.NetworkUsername.MaskEveryTwoCharacters());
                this.Logger.Info("Network domain: " + this.storeProvider.RepositoryDetails.NetworkDomain.MaskEveryTwoCharacters());
            }
            this.Logger.Info("Restore location: " + this.restoreParameters.RestoreLocation.Path.MaskFilePaths());
            this.Logger.Info($"Restore location type: {this.restoreParameters.RestoreLocation.LocationType}");
            if (this.restoreParameters.RestoreLocation.LocationType == LocationType.Remote)
            {
                this.Logger.Info("Network username: " + this.restoreParameters.RestoreLocation.NetworkUsername.MaskEveryTwoCharacters());
                this.Logger.Info("Network domain: " + this.restoreParameters.RestoreLocation.NetworkDomain.MaskEveryTwoCharacters());
            }

            var e = (FlrResultEntry)this.resultEntry;

            this.Logger.Info("");
            this.Logger.Info($"Restore type: {e.RestoreType}");
            this.Logger.Info("");

            // Lists only disks that had files to restore, as added in MainOperations.
            foreach (var diskRestore in e.DiskResults)
            {
                this.Logger.Info("Disk ID restored: " + diskRestore.DiskIdentifier);
            }

            this.Logger.Info("");

            foreach (var volume in this.resultEntry.OperatingVolumes)
            {
                this.Logger.Info("Restored volume: " + volume.VolumeLetter + ", " + volume.VolumeName);
            }

            this.Logger.Info("");
            this.Logger.Info($"Restored files: {e.RestoredFiles}");
            this.Logger.Info($"Restored directories: {e.RestoredDirectories}");

            this.Logger.Info("");
            this.Logger.Info($"Version timestamp: {this.resultEntry.VersionTimestamp}");
            this.Logger.Info($"Realm ID: {this.resultEntry.RealmId}");

            this.Logger.Info("");
            this.Logger.Info($"Original size: {this.resultEntry.OriginalSize} bytes ({this.resultEntry.OriginalSize.GetFormattedDiskSize()})");

            ErrorHelper.EndRegion(this.Logger, "RESTORE STATISTICS", this);
        }
    }
}
