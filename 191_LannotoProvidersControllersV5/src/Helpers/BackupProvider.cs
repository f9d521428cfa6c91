/*
 * Prepares the per-file plan and the pending history record for a new virtual machine backup.
 * GetAndPrepareBackupData loads the latest successful backup and its restore file list into
 * fields. SetUpNewBackupHistoryEntry reads those fields, so it must run afterwards. It turns each
 * source file into a BackupFile, decides for each whether it is excluded, needs a full backup or
 * has changed, picks its treatment, and totals the changed files into a BackupHistory marked
 * pending. It also records a flag when encryption treatment differs from the previous backup, and
 * provides free-space checks, backup-folder health checks and backup-folder deletion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.Hashes;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.CBT;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;

namespace Lannoto.Providers.ControllersV5.Helpers
{
    /// <summary>
    /// Holds state across calls: the previous successful entry, its file list and the
    /// treatment-change flag are set while one backup is prepared and read by later calls, so one
    /// instance serves one virtual machine and one backup location.
    /// </summary>
    public class BackupProvider : IBackupProvider
    {
        #region Local Fields

        private readonly IBackupPathProvider backupPathProvider;
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IDirectoryMappingsManager mappingsManager;
        private readonly IPathTimestampProvider pathTimestampProvider;
        private readonly IDriveProvider driveProvider;
        private readonly ILogProvider logProvider;
        private readonly VirtualMachine virtualMachine;
        private readonly BackupLocation backupLocation;
        /// <summary>
        /// Null when the backup data holds no successful backup; this is what makes a file or the
        /// whole entry count as a first backup.
        /// </summary>
        private BackupHistory previousSuccessfulBackupEntry;
        /// <summary>
        /// Files of the restore point of previousSuccessfulBackupEntry, set together with it and
        /// null when it is null; looked up by source path for each new file.
        /// </summary>
        private IEnumerable<BackupFile> previousSuccessfulBackupRestoreFileList;
        /// <summary>
        /// Set by PopulateBackupFileProperties when any file's encryption state differs from its
        /// previous version; nothing here resets it, so once true it stays true for this instance.
        /// </summary>
        private bool detectedChangeInTreatment;

        /// <summary>
        /// Writing this property changes the same field that GetAndPrepareBackupData sets, and so
        /// changes first-backup detection and the file lookup in PopulateBackupFileProperties.
        /// </summary>
        public BackupHistory PreviousSuccessfulBackupEntry
        {
            get { return previousSuccessfulBackupEntry; }
            set { previousSuccessfulBackupEntry = value; }
        }

        #endregion Local Fields

        #region Constructor

        public BackupProvider(IBackupPathProvider backupPathProvider, IDriveProvider driveProvider,
            IDirectoryMappingsManager mappingsManager, IPathTimestampProvider pathTimestampProvider,
            IProfileFolderProvider profileFolderProvider, ILogProvider logProvider, VirtualMachine virtualMachine, BackupLocation backupLocation)
        {
            // Falls back to a BlankLogProvider so the many Log calls never need a null check; the
            // other dependencies are stored as given.
            this.logProvider = logProvider ?? new BlankLogProvider();
            this.backupPathProvider = backupPathProvider;
            this.mappingsManager = mappingsManager;
            this.pathTimestampProvider = pathTimestampProvider;
            this.profileFolderProvider = profileFolderProvider;
            this.virtualMachine = virtualMachine;
            this.backupLocation = backupLocation;

            this.driveProvider = driveProvider;
        }

        #endregion Constructor

        #region Logging

        /// <summary>
        /// Log a message from a helper method
        /// </summary>
        /// <param name="methodName">The name of the method</param>
        /// <param name="message">The message to be logged</param>
        protected void Log(string methodName, string message)
        {
            // Labels each trace with the runtime type name, so a subclass logs under its own name.
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), message);
        }

        #endregion Logging

        #region Change detection

        /// <summary>
        /// Returns true when there is no previous version, or when times or sizes differ from it;
        /// originalSize always receives the size of the snapshot (VSS) copy. Times are compared
        /// with two seconds of leeway after dropping fractions of a second, and the VSS time is
        /// only checked when the live VM file time is within that leeway.
        /// </summary>
        private bool FileHasChanged(BackupFile backupFile, BackupFile previousBackupFile, out long originalSize)
        {
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Checking if file changed...");

            if (previousBackupFile == null)
            {
                originalSize = FileOp.GetFileSizeVss(backupFile.VssFilePath);
                Log(methodName, "Previous backup file is null");
                return true;
            }

            // When the source file is gone from the VM, DateTime.MinValue and a size of 0 stand
            // in, so the time and size comparisons below treat the file as changed.
            var vssModTime = FileTime.GetFileLastModTimeVss(backupFile.VssFilePath);
            var vmModTime = FileOp.Exists(backupFile.SourceFilePath)
                ? FileTime.GetFileLastModDateTime(backupFile.SourceFilePath)
                : DateTime.MinValue;
            // The previous stored copy is found by adding the previous version's timestamp
            // extension to the working path, then the delta data extension for delta file types or
            // the standard extension for the rest.
            var previousBackupPath = backupFile.TemporaryWorkingBackupFullPath +
                                     pathTimestampProvider.GetDateTimeExtension(previousBackupFile.VersionTimestamp);
            previousBackupPath = SourceFileTypes.IsFileDeltaType(backupFile.SourceFilePath)
                ? BackupFileTypes.Delta_DataFile(previousBackupPath)
                : BackupFileTypes.StandardExtension(previousBackupPath);
            var previousBackupModTime = FileTime.GetFileLastModDateTime(previousBackupPath);

            var vssSize = FileOp.GetFileSizeVss(backupFile.VssFilePath);
            var vmSize = FileOp.Exists(backupFile.SourceFilePath)
                ? FileOp.GetFileSize(backupFile.SourceFilePath, true)
                : 0;
            var previousBackupSize = previousBackupFile.OriginalSize;

            originalSize = vssSize;

            Log(methodName, "VSS Source Time = " + vssModTime);
            Log(methodName, "Source Time = " + vmModTime);
            Log(methodName, "Dest Time = " + previousBackupModTime);
            Log(methodName, "VSS Source Size = " + vssSize);
            Log(methodName, "Source Size = " + vmSize);

            //remove seconds kind of jitter
            vssModTime = new DateTime(vssModTime.Year, vssModTime.Month, vssModTime.Day, vssModTime.Hour,
                vssModTime.Minute, vssModTime.Second);
            vmModTime = new DateTime(vmModTime.Year, vmModTime.Month, vmModTime.Day, vmModTime.Hour, vmModTime.Minute,
                vmModTime.Second);
            previousBackupModTime = new DateTime(previousBackupModTime.Year, previousBackupModTime.Month,
                previousBackupModTime.Day, previousBackupModTime.Hour, previousBackupModTime.Minute,
                previousBackupModTime.Second);

            // Checks dates (allows for 2 second leeway on dates)
            var mdDifferent = false;
            var vssDifferent = false;
            var dtSourceRev = 0.0;

            // Example: previous copy 10:00:00 and VM file 10:00:03 differ by 3 seconds, so the
            // file counts as changed; at 10:00:02 the VSS time is checked the same way instead.
            if (Math.Abs(vmModTime.Subtract(previousBackupModTime).TotalSeconds) > 2)
                mdDifferent = true;
            else
            {
                dtSourceRev = Math.Abs(vssModTime.Subtract(previousBackupModTime).TotalSeconds);
                if (dtSourceRev > 2)
                    vssDifferent = true;
            }

            // Checks file sizes
            if (!mdDifferent &&
                !vssDifferent &&
                vmSize == previousBackupSize &&
                vssSize == previousBackupSize)
            {
                Log(methodName, "File has NOT changed");
                return false;
            }

            Log(methodName, "File has changed");
            return true;
        }

        #endregion

        #region Sequence Number

        /// <summary>
        /// Maps the VM's compression and encryption settings to one of four treatments, then lets
        /// the file type's default local treatment add compression or encryption on top; it never
        /// removes either. Example: both settings off but the type default is compressed gives
        /// Plaintext plus compression. If the result is encrypted, whether from settings or the
        /// type default, an empty or null password throws ALTERR_BACKUPPROVIDER_001.
        /// </summary>
        private void SetTreatmentOptions(BackupFile backupFile, string encPassword)
        {
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Setting treatment options...");

            Log(methodName, "VM compression setting = " + virtualMachine.BackupSettings.UseCompression);
            Log(methodName, "VM encryption setting = " + virtualMachine.BackupSettings.UseEncryption);
            Log(methodName,
                "Default treatment = " + DefaultTreatments.DefaultLocalTreatment(backupFile.SourceFilePath));

            if (virtualMachine.BackupSettings.UseCompression)
                backupFile.Treatment = virtualMachine.BackupSettings.UseEncryption
                    ? Treatment.TreatmentType.CompressedEncrypted
                    : Treatment.TreatmentType.CompressedPlaintext;
            else // don't compress
                backupFile.Treatment = virtualMachine.BackupSettings.UseEncryption
                    ? Treatment.TreatmentType.EncryptedUncompressed
                    : Treatment.TreatmentType.Plaintext;

            if (Treatment.IsCompressed(DefaultTreatments.DefaultLocalTreatment(backupFile.SourceFilePath)))
                backupFile.Treatment = Treatment.AddCompression(backupFile.Treatment);

            if (Treatment.IsEncrypted(DefaultTreatments.DefaultLocalTreatment(backupFile.SourceFilePath)))
                backupFile.Treatment = Treatment.AddEncryption(backupFile.Treatment);

            if (Treatment.IsEncrypted(backupFile.Treatment) && string.IsNullOrEmpty(encPassword))
                throw new Exception("ALTERR_BACKUPPROVIDER_001");

            Log(methodName, "Set treatment as: " + backupFile.Treatment);
        }

        /// <summary>
        /// Sets backupFile.SequenceNumber and returns true only when a delta-type file reaches the
        /// reverse delta reset count, which the caller records as a DeltaRollover full backup.
        /// Example: reset count 10 and a history sequence number of 10 resets to 1 and returns
        /// true; 9 keeps 9 and returns false.
        /// </summary>
        private bool CheckDeltaRollover(IBackupHistoryManager backupHistoryManager, BackupFile backupFile)
        {
            //set the sequence number
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Setting next sequence number...");

            //Check if delta rollover is disabled
            if (FileOp.Exists(Paths.Combine(profileFolderProvider.OverrideFolderParent,
                FileAndFolderNames.OverrideDisableDeltaRollover)))
            {
                Log(methodName, "-- DISABLE DELTA OVERRIDE FILE EXISTS --");
                backupFile.SequenceNumber = SourceFileTypes.IsFileDeltaType(backupFile.SourceFilePath)
                    ? backupHistoryManager.GetFileSequenceNumber(previousSuccessfulBackupEntry,
                        backupFile.SourceFilePath)
                    : 1;
                return false;
            }

            if (!SourceFileTypes.IsFileDeltaType(backupFile.SourceFilePath))
            {
                //Always set to 1 for non delta files
                backupFile.SequenceNumber = 1;
                Log(methodName, "Not a delta file");
                return false;
            }

            //Limit the number of sequences to the reverse delta reset count
            backupFile.SequenceNumber = backupHistoryManager.GetFileSequenceNumber(previousSuccessfulBackupEntry,
                backupFile.SourceFilePath);
            // A reset count of -1 means no limit, so sequence numbers are never reset in that
            // case.
            if (backupFile.SequenceNumber >= virtualMachine.BackupSettings.ReverseDeltaResetCount &&
                virtualMachine.BackupSettings.ReverseDeltaResetCount != -1)
            {
                Log(methodName,
                    "Resetting sequence number due to reverse delta count of: " +
                    virtualMachine.BackupSettings.ReverseDeltaResetCount);
                backupFile.SequenceNumber = 1;
                return true;
            }

            Log(methodName, "Set sequence number as: " + backupFile.SequenceNumber);

            return false;
        }

        #endregion

        #region Sub methods

        /// <summary>
        /// Runs for each file except the VMware config entry, which InitialiseBackupFiles fills in
        /// completely. For each file it finds the previous version by case-insensitive source path,
        /// sets the full backup reason and sequence number, chooses the treatment, translates the
        /// destination path, then marks the file excluded or modified. Unmodified files take the
        /// previous version's timestamp.
        /// </summary>
        private void PopulateBackupFileProperties(IBackupHistoryManager backupHistoryManager,
            IEnumerable<BackupFile> backupFiles, List<KeyValuePair<string, string>> additionalExclusions, string encPassword, bool isHyperV)
        {
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

            Log(methodName, "Populating backup file properties");

            foreach (var backupFile in backupFiles.Where(file => file.Key != FileAndFolderNames.ConfigPath))
            {
                // Start and end of the log region sit in try/finally, so the region is closed even
                // when a file throws, e.g. when no password is supplied for an encrypted
                // treatment.
                logProvider.StartRegion(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name),
                    "Processing: " + backupFile.SourceFilePath);
                try
                {
                    BackupFile previousBackupFile = null;

                    // Lookup is skipped when no previous successful backup exists; the restore
                    // file list is only set together with that entry.
                    if (previousSuccessfulBackupEntry != null)
                    {
                        previousBackupFile =
                            previousSuccessfulBackupRestoreFileList.FirstOrDefault(
                                file => file.SourceFilePath.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase));
                    }


                    #region First Backup

                    Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Checking first backup property and treatments...");

                    if (previousBackupFile != null)
                    {
                        Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                            "File existed in previous backup with version timestamp: " +
                            previousBackupFile.VersionTimestamp.ToLongDateString() + " " +
                            previousBackupFile.VersionTimestamp.ToLongTimeString());
                        backupFile.PreviousTimestamp = previousBackupFile.VersionTimestamp;
                        backupFile.PreviousChangeId = previousBackupFile.ChangeId;
                        // The previous size is taken from the previous version's disk capacity,
                        // not from its recorded original size.
                        backupFile.PreviousVersionFileSize = previousBackupFile.OriginalDiskCapacity;
                    }

                    // no previous file found with same source path - definitely first backup for this file.
                    if (previousBackupFile == null)
                    {
                        Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                            "Setting file full backup reason to FIRST");
                        backupFile.FullBackupReason = FullBackupReason.FirstBackup;
                        backupFile.SequenceNumber = 1;
                    }
                    else if (CheckDeltaRollover(backupHistoryManager, backupFile)) // files their second full backup due
                        // to delta count exceeded
                    {
                        Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                            "Setting file full backup reason to DELTAROLLOVER");
                        backupFile.FullBackupReason = FullBackupReason.DeltaRollover;
                    }

                    // Every processed file starts with the default CBT status here, whatever it
                    // was before.
                    backupFile.CbtStatus = BackupCbtStatus.Default;

                    #endregion

                    #region Treatment

                    SetTreatmentOptions(backupFile, encPassword);

                    // The three branches exclude each other: an encryption change only raises the
                    // instance flag and sets no reason here, even if compression changed too; a
                    // compression-only change or a previous entry labelled V4MIGRATED sets a full
                    // backup reason, replacing any DeltaRollover reason set above.
                    if (previousBackupFile != null &&
                        Treatment.IsEncrypted(backupFile.Treatment) != Treatment.IsEncrypted(previousBackupFile.Treatment))
                    {
                        Log(methodName, "Detected change in encryption treatment!");
                        detectedChangeInTreatment = true;
                    }
                    else if (previousBackupFile != null &&
                             Treatment.IsCompressed(backupFile.Treatment) != Treatment.IsCompressed(previousBackupFile.Treatment))
                    {
                        Log(methodName,
                            "Detected change in compression treatment, without change in encryption treatment!");
                        backupFile.FullBackupReason = FullBackupReason.TreatmentChangeCompressionWithoutEncryption;
                    }
                    else if (previousBackupFile != null && PreviousSuccessfulBackupEntry != null && PreviousSuccessfulBackupEntry.Label == "V4MIGRATED")
                    {
                        Log(methodName,
                            "Detected upgrade to V5 - next backup will be a full backup");
                        backupFile.FullBackupReason = FullBackupReason.PreviousBackupV4MigratedDueToUpgrade;
                    }

                    #endregion

                    #region Modified

                    backupFile.BackupFileName = Paths.GetFileName(backupFile.SourceFilePath);


                    string directoryIdentifier;
                    // The mappings manager translates the source path into the working backup path
                    // and returns the directory identifier through the out parameter.
                    backupFile.TemporaryWorkingBackupFullPath = backupPathProvider.TranslateDestination(mappingsManager,
                        backupFile.SourceFilePath, out directoryIdentifier);
                    backupFile.DirectoryIdentifier = directoryIdentifier;

                    // Order matters: both exclusion tests come before the modified decision, and
                    // excluded files have their reason set back to Unknown so they are not treated
                    // as full backups.
                    if (IsBackupFileExcluded(backupFile, isHyperV))
                    {
                        Log(methodName, "File excluded");
                        //excluded
                        backupFile.Excluded = true;
                        backupFile.FullBackupReason = FullBackupReason.Unknown; //clean up
                    }
                    else if (additionalExclusions.Any(excludedFilePair => excludedFilePair.Value.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase)))
                    {
                        Log(methodName, "File additionally excluded");
                        //excluded
                        backupFile.Excluded = true;
                        backupFile.FullBackupReason = FullBackupReason.Unknown; //clean up
                    }
                    else if (!isHyperV)
                    {
                        Log(methodName, "VMware file, marking as modified");
                        backupFile.Modified = true;
                    }
                    else if (backupFile.FullBackupReason != FullBackupReason.Unknown 
                        || (virtualMachine.BackupSettings.SkipVss) 
                        || virtualMachine.BackupSettings.CbtEnabled
                            && !CbtStealthMode.Enabled
                            && SourceFileTypes.IsFileChangeBlockTrackable(backupFile.SourceFilePath)
                            )
                    {
                        Log(methodName, "Hyper-V file, marking as modified due to first backup, skip VSS or cbt enabled (without stealth mode) for a trackable file");
                        backupFile.Modified = true;
                        // Size is taken from the snapshot copy rather than the disk capacity
                        // stored at initialisation.
                        backupFile.OriginalSize = FileOp.GetFileSizeVss(backupFile.VssFilePath);
                    }
                    else
                    {
                        long originalSize;
                        // Only here are times and sizes compared; an unchanged file keeps the
                        // previous version's original size, so totals still reflect the data it
                        // represents.
                        if (FileHasChanged(backupFile, previousBackupFile, out originalSize))
                        {
                            // if we are here it is safe to assume that this backup is not a backup reason based 0 full backup
                            Log(methodName, "File has changed");

                            //file has changed since last backup so copy it to backup folder
                            backupFile.Modified = true;
                            backupFile.OriginalSize = originalSize;
                        }
                        else if (previousBackupFile != null)
                        {
                            Log(methodName, "File has not changed");
                            backupFile.OriginalSize = previousBackupFile.OriginalSize;
                        }

                        Log(methodName, "Processing file without CBT");
                    }

                    #endregion

                    // Unchanged files take the previous version timestamp instead of the new
                    // version time, so the new entry refers to the version already stored.
                    if (!backupFile.Modified && previousBackupFile != null)
                    {
                        #region Unchanged properties

                        backupFile.VersionTimestamp = previousBackupFile.VersionTimestamp;

                        #endregion
                    }
                }
                finally
                {
                    logProvider.EndRegion(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name),
                        "Ending processing for backup file: " + backupFile.SourceFilePath);
                }
            }
        }

        /// <summary>
        /// Creates one BackupFile per source entry with the operation and version times;
        /// OriginalSize starts as the disk capacity and a null ChangeId becomes an empty string.
        /// VMware config entries get the config key, the fixed config file name, all sizes from the
        /// config file, and are marked modified and updated. Their treatment comes from the VM
        /// settings only, without the file type default or the password check in
        /// SetTreatmentOptions.
        /// </summary>
        private List<BackupFile> InitialiseBackupFiles(IEnumerable<BackupSourceFile> backupSourcePaths, DateTime operationTime, DateTime versionTime)
        {
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Initialising backup files");
            var backupFiles = new List<BackupFile>();

            foreach (var sourceFilePath in backupSourcePaths)
            {
                var backupFile = new BackupFile(pathTimestampProvider)
                {
                    SourceFilePath = sourceFilePath.SourcePath,
                    PlatformFilePath = sourceFilePath.PlatformPath,
                    VssFilePath = sourceFilePath.VssPath,
                    FullBackupReason = FullBackupReason.Unknown,
                    OperationTimestamp = operationTime,
                    VersionTimestamp = versionTime,
                    AutoRecoverFile = sourceFilePath.AutoRecoveryFile,
                    Key = sourceFilePath.Key,
                    OriginalSize = sourceFilePath.DiskCapacity,
                    OriginalDiskCapacity = sourceFilePath.DiskCapacity,
                    ChangeId = sourceFilePath.ChangeId ?? ""
                };

                if (sourceFilePath.IsVmwareConfigFile)
                {
                    backupFile.Key = FileAndFolderNames.ConfigPath;
                    backupFile.BackupFileName = FileAndFolderNames.ConfigFile;
                    backupFile.DirectoryIdentifier = sourceFilePath.VmwareConfigFile.DirectoryIdentifier;
                    backupFile.OriginalSize = sourceFilePath.VmwareConfigFile.Size;
                    backupFile.FinalSize = sourceFilePath.VmwareConfigFile.Size;
                    backupFile.DeltaSize = sourceFilePath.VmwareConfigFile.Size;
                    backupFile.TransmittedSize = sourceFilePath.VmwareConfigFile.Size;
                    // This Plaintext value is always replaced by the settings-based choice just
                    // below.
                    backupFile.Treatment = Treatment.TreatmentType.Plaintext;
                    backupFile.Modified = true;
                    backupFile.Updated = true;

                    if (virtualMachine.BackupSettings.UseCompression)
                        backupFile.Treatment = virtualMachine.BackupSettings.UseEncryption
                            ? Treatment.TreatmentType.CompressedEncrypted
                            : Treatment.TreatmentType.CompressedPlaintext;
                    else // don't compress
                        backupFile.Treatment = virtualMachine.BackupSettings.UseEncryption
                            ? Treatment.TreatmentType.EncryptedUncompressed
                            : Treatment.TreatmentType.Plaintext;
                }

                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Adding: " + backupFile.SourceFilePath);
                backupFiles.Add(backupFile);
            }
            return backupFiles;
        }

        #endregion

        #region Interface Methods

        /// <summary>
        /// Must run before SetUpNewBackupHistoryEntry, which reads the entry and file list set
        /// here; asks the history manager for at most one successful entry and keeps the first, or
        /// null.
        /// </summary>
        public void GetAndPrepareBackupData(IBackupHistoryManager backupHistoryManager, bool createIfNecessary)
        {
            backupHistoryManager.GetOrCreateBackupData(createIfNecessary);

            //try get last successful backup entry
            previousSuccessfulBackupEntry =
                backupHistoryManager.GetLatestHistoryEntries(1, BaseResult.BackupSuccessful, true).FirstOrDefault();

            if (previousSuccessfulBackupEntry != null)
            {
                Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                    "Managed to get previous successful backup: OTS = " +
                    previousSuccessfulBackupEntry.OperationTimestamp.ToLongDateString() + " " +
                    previousSuccessfulBackupEntry.OperationTimestamp.ToLongTimeString());
                Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                    "Managed to get previous successful backup: VTS = " +
                    previousSuccessfulBackupEntry.VersionTimestamp.ToLongDateString() + " " +
                    previousSuccessfulBackupEntry.VersionTimestamp.ToLongTimeString());

                //get a list of files for that restore point
                previousSuccessfulBackupRestoreFileList = backupHistoryManager.GetRestoreFileList(previousSuccessfulBackupEntry);
                Log(System.Reflection.MethodBase.GetCurrentMethod().Name,
                    "Restore file list contains: " + previousSuccessfulBackupRestoreFileList.Count() + " files");
            }
            else
            {
                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "NO PREVIOUS SUCCESSFUL BACKUPS");
                // Cleared so a list from an earlier call cannot stay paired with a null entry.
                previousSuccessfulBackupRestoreFileList = null;
            }
        }

        /// <summary>
        /// Throws when free space at the backup location is below the given byte count; the message
        /// carries the required and free sizes as size strings after the error code, separated by
        /// "|^|".
        /// </summary>
        public void CheckFreeSpace(long sizeRequired)
        {
            long totalDriveSpace;
            var freeSpace = driveProvider.GetFreeSpace(backupLocation, out totalDriveSpace);
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Basic free space checks...");
            if (freeSpace < sizeRequired)
            {
                throw new Exception("ALTERR_BACKUPPROVIDER_002|^|" + StringUtilities.ConvertToSizeString(sizeRequired) +
                                    "|^|" + StringUtilities.ConvertToSizeString(freeSpace));
            }
        }

        /// <summary>
        /// Estimates the space needed from file sizes alone when no earlier data is available, and
        /// throws ALTERR_BACKUPPROVIDER_112 with both sizes when free space is short. One treatment
        /// applies to every file: full size for plaintext, half size for any other treatment.
        /// </summary>
        public void CheckFreeSpace(List<string> backupFiles, Treatment.TreatmentType backupTreatment)
        {
            var methodName = System.Reflection.MethodBase.GetCurrentMethod().Name;

            //Also do some basic checks in case no CBT backup history entry is available for estimation
            long totalDriveSpace;
            var freeSpace = driveProvider.GetFreeSpace(backupLocation, out totalDriveSpace);
            Log(methodName, "Basic first time free space checks...");
            // 5 GiB of headroom: 5 * 1024 * 1024 fits an int, and the long operand makes the last
            // multiplication long, giving 5,368,709,120 bytes without overflow. Example: two 10
            // GiB files with a non-plaintext treatment need 5 + 5 + 5 = 15 GiB.
            long requiredSpace = 5 * 1024 * 1024 * (long)1024;
            foreach (var file in backupFiles)
            {
                if (Treatment.IsPlaintext(backupTreatment))
                    requiredSpace += FileOp.GetFileSize(file, true);
                else // we know 100% certain it's compressed the first time
                    requiredSpace += FileOp.GetFileSize(file, true)/2;
            }

            if (freeSpace < requiredSpace)
            {
                throw new Exception("ALTERR_BACKUPPROVIDER_112|^|" + StringUtilities.ConvertToSizeString(requiredSpace) +
                                    "|^|" + StringUtilities.ConvertToSizeString(freeSpace));
            }
        }

        public void CalculateBackupHistoryOriginalSize(BackupHistory historyEntry)
        {
            // Always throws NotSupportedException; this class does not compute this total.
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds the file list, fills in per-file decisions, and returns a BackupHistory marked
        /// pending with zeroed result fields. The Hyper-V path is chosen from the job's host type.
        /// FirstBackup is true only when no previous successful entry was loaded. ECHash is empty
        /// without a password, otherwise a hash of the upper-cased VM system id and the password,
        /// which CheckEcHashChange later compares.
        /// </summary>
        public BackupHistory SetUpNewBackupHistoryEntry(List<BackupSourceFile> backupSourcePaths,
            List<KeyValuePair<string, string>> additionalExclusions,
            IBackupHistoryManager backupHistoryManager, 
            Job currentJob,
            DateTime versionTime, 
            SnapshotResult snapshotResult, 
            string snapshotMetadata, 
            string encPassword,
            string hostName, 
            HostOperatingSystemType hostOperatingSystem, 
            string productVersion, 
            string virtualMachineHardwareVersion,
            string timezoneId,
            int timezoneOffset,
            VirtualMachineState? machineState = null)
        {
            Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Set new backup history entry...");

            var backupFiles = InitialiseBackupFiles(backupSourcePaths, currentJob.OperationTime, versionTime);
            PopulateBackupFileProperties(backupHistoryManager, backupFiles, additionalExclusions, encPassword, currentJob.HostType == HostType.Hyperv);

            //set up new backup entry
            var encHashService = new HashTools();
            var hist = new BackupHistory(currentJob.OperationTime, versionTime)
            {
                ClusterID = currentJob.ClusterId,
                ClusterName = "",
                HostID = currentJob.HostId,
                HostName = hostName,
                HostType = currentJob.HostType,
                VirtualMachineID = currentJob.VirtualMachineSystemId,
                VirtualMachineName = currentJob.VmName,

                //populate changes
                BackupResult = BaseResult.BackupPending,
                ManualBackup = currentJob.TriggerType == TriggerType.Forced,
                FirstBackup = PreviousSuccessfulBackupEntry == null,
                Files = backupFiles.ToList(),
                FileCount = backupFiles.Count,
                ECHash = string.IsNullOrEmpty(encPassword)
                    ? ""
                    : encHashService.HashPassword(currentJob.VirtualMachineSystemId.ToUpperInvariant(),
                        encPassword),
                VssResult = snapshotResult,
                GuestOsRestoreExtraInfo = snapshotMetadata,
                ProductVersion = productVersion,
                HostOperatingSystem = hostOperatingSystem,
                VirtualMachineHardwareVersion = virtualMachineHardwareVersion,
                BackupVersionFormat = default(BackupVersionFormat),
                TimezoneId = timezoneId,
                TimezoneOffset = timezoneOffset,

                //Placeholders
                FinalSize = 0,
                TransmittedSize = 0,
                DeltaSize = 0,
                ActiveDuration = new TimeSpan(),
                TotalDuration = new TimeSpan(),
                EndTime = DateTime.MinValue,
                Verification = BackupVerificationStatus.NotPerformed,
                Maintained = false,
                ErrorMessageEncoded = ""
            };

            // Changes counts modified files and OriginalSize sums their sizes; excluded files are
            // not marked modified above, while config entries are, so they are counted with their
            // config file size.
            foreach (var backupFile in backupFiles.Where(backupFile => backupFile.Modified == true))
            {
                hist.Changes++;
                hist.OriginalSize += backupFile.OriginalSize;
            }

            return hist;
        }

        /// <summary>
        /// An ISO is excluded when ISO backups are off or the ISO is missing. Other files follow
        /// the VM's exclusion rules, checked against the source path on Hyper-V and against the
        /// platform path otherwise.
        /// </summary>
        public bool IsBackupFileExcluded(BackupFile backupFile, bool isHyperV)
        {
            if (SourceFileTypes.IsIsoFile(backupFile.SourceFilePath) &&
                (!virtualMachine.BackupSettings.BackupIsos || !FileOp.Exists(backupFile.SourceFilePath)))
            {
                return true;
            }

            return SourceFileTypes.IsBackupFileExcluded(virtualMachine,
                isHyperV ? backupFile.SourceFilePath : backupFile.PlatformFilePath);
        }

        public bool CheckEcHashChange(string newEcHash)
        {
            // False when there is no previous successful entry, so a first backup never reports a
            // hash change; the comparison is an exact, case-sensitive string match.
            return PreviousSuccessfulBackupEntry != null && PreviousSuccessfulBackupEntry.ECHash != newEcHash;
        }

        public bool CheckTreatmentChange()
        {
            // Reflects only the files processed by earlier PopulateBackupFileProperties calls on
            // this instance.
            return detectedChangeInTreatment;
        }

        public string GetVmdkPath(string fileName)
        {
            // The name is used both as the folder and as the base file name, e.g. "disk1" combines
            // with "disk1.vmdk".
            return Paths.Combine(fileName, fileName + ".vmdk");
        }

        public bool CheckFolderHealth(string vmBackupLocation)
        {
            // A folder counts as healthy when either the backup data database file or its locked
            // variant is present.
            if (!FileOp.Exists(Paths.Combine(vmBackupLocation, backupPathProvider.BackupDataDbFileName)) &&
                !FileOp.Exists(Paths.Combine(vmBackupLocation, backupPathProvider.BackupDataDbLockedFileName)))
            {
                return false;
            }
            return true;
        }

        public void DeleteBackupFolder(string vmBackupLocation)
        {
            try
            {
                Log(System.Reflection.MethodBase.GetCurrentMethod().Name, "Deleting: " + vmBackupLocation);
                FolderOp.Delete(vmBackupLocation, null);
            }
            catch (Exception ex)
            {
                // Any failure is rethrown with the error code and the folder path, keeping the
                // original exception as the inner exception.
                throw new Exception("ALTERR_BACKUPPROVIDER_003|^|" + vmBackupLocation, ex);
            }
        }

        #endregion
    }
}
