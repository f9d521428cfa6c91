/*
 * Prepares the per-file plan and the new history record for one virtual machine backup.
 * GetAndPrepareBackupData must run first: it loads the latest successful history entry and its
 * restore file list into fields. SetUpNewBackupHistoryEntry then builds BackupFile objects from
 * the source paths and fills in each file's state by matching it against that previous list. That
 * state covers sequence numbers, treatment, exclusion and whether the file changed. Finally it
 * sums the modified files into an in-progress BackupHistory. Free-space checks, a folder health
 * test and folder deletion work only from the drive provider and the backup location.
 */
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Common.Backup.Event.DataProvider;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.CBT;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.OffsiteServer;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;
using System;
using System.Collections.Generic;
using Lannoto.Base.Utilities.Hashes;
using System.Linq;
using System.Reflection;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Data.HostManagement;

namespace Lannoto.Providers.Controllers.V6Helpers
{
    /// <summary>
    /// Holds per-run state, so one instance serves one virtual machine and one backup run; the
    /// previous-entry fields are filled by GetAndPrepareBackupData and read by the per-file
    /// methods.
    /// </summary>
    public class BackupProviderV6 : IBackupProvider
    {
        private readonly IBackupPathProvider backupPathProviderV6;
        private readonly IProfileFolderProvider profileFolderProvider;
        private readonly IDirectoryMappingsManager mappingsManager;
        private readonly IPathTimestampProvider pathTimestampProvider;
        private readonly IDriveProvider driveProvider;
        private readonly ILogProvider logProvider;
        private readonly VirtualMachine virtualMachine;
        private readonly BackupLocation backupLocation;
        /// <summary>
        /// Latest successful history entry, or null when none exists; its presence decides
        /// FirstBackup and whether any file can have a previous version.
        /// </summary>
        private BackupHistory previousSuccessfulBackupEntry;
        /// <summary>
        /// Files of the previous successful backup; it is set to null together with the entry when
        /// there is no previous backup, and is searched by source path for each new file.
        /// </summary>
        private IEnumerable<BackupFile> previousSuccessfulBackupRestoreFileList;
        /// <summary>
        /// Becomes true when any file's encryption setting differs from its previous version;
        /// nothing in this class sets it back to false.
        /// </summary>
        private bool detectedChangeInTreatment;

        /// <summary>
        /// Exposes the previous entry; PopulateBackupFileProperties and CheckEcHashChange read the
        /// field behind it, so changing it changes their results.
        /// </summary>
        public BackupHistory PreviousSuccessfulBackupEntry
        {
            get { return previousSuccessfulBackupEntry; }
            set { previousSuccessfulBackupEntry = value; }
        }

        public BackupProviderV6(
            IBackupPathProvider backupPathProviderV6,
            IDriveProvider driveProvider,
            IDirectoryMappingsManager mappingsManager,
            IPathTimestampProvider pathTimestampProvider,
            IProfileFolderProvider profileFolderProvider,
            ILogProvider logProvider,
            VirtualMachine virtualMachine,
            BackupLocation backupLocation)
        {
            // A null logger is replaced with BlankLogProvider, so every Log call can use
            // logProvider without a null check.
            this.logProvider = logProvider != null ? logProvider : new BlankLogProvider();
            this.backupPathProviderV6 = backupPathProviderV6;
            this.mappingsManager = mappingsManager;
            this.pathTimestampProvider = pathTimestampProvider;
            this.profileFolderProvider = profileFolderProvider;
            this.virtualMachine = virtualMachine;
            this.backupLocation = backupLocation;
            this.driveProvider = driveProvider;
        }

        /// <summary>
        /// Labels the message with the runtime type name from GetType(), so a derived class logs
        /// under its own name, plus the given method name.
        /// </summary>
        protected void Log(string methodName, string message)
        {
            var typemethod = logProvider.GetTypeMethodLabel(GetType().ToString(), methodName);
            logProvider.Trace(typemethod, message);
        }

        /// <summary>
        /// Returns true when there is no previous version, or when either source timestamp differs
        /// from the stored copy's timestamp by more than two seconds, or when either current size
        /// differs from the previous OriginalSize; originalSize always receives the size read
        /// through the VSS path.
        /// </summary>
        private bool FileHasChanged(BackupFile backupFile, BackupFile previousBackupFile, out long originalSize)
        {
            var typemethod = MethodBase.GetCurrentMethod().Name;
            Log(typemethod, "Checking if file changed...");

            if (previousBackupFile == null)
            {
                // A file with no previous version counts as changed; its size comes from the VSS
                // snapshot path.
                originalSize = FileOp.GetFileSizeVss(backupFile.VssFilePath);
                Log(typemethod, "Previous backup file is null");
                return true; //not in map file yet
            }

            //work out source times and destination times
            var vssSourceDateTime = FileTime.GetFileLastModTimeVss(backupFile.VssFilePath);

            // If the live source file is gone, its time becomes DateTime.MinValue and its size 0,
            // which makes the time delta huge and reports the file as changed.
            var sourceFileExists = FileOp.Exists(backupFile.SourceFilePath);
            var sourceDateTime = sourceFileExists ?
                FileTime.GetFileLastModDateTime(backupFile.SourceFilePath) : DateTime.MinValue;

            // The previous stored copy is located by appending the previous version's timestamp
            // extension to the working path, then the delta or standard extension chosen by the
            // source file type.
            var destinationExtension = backupFile.TemporaryWorkingBackupFullPath + pathTimestampProvider.GetDateTimeExtension(previousBackupFile.VersionTimestamp);
            destinationExtension = SourceFileTypes.IsFileDeltaType(backupFile.SourceFilePath) ?
                BackupFileTypes.Delta_DataFile(destinationExtension) : BackupFileTypes.StandardExtension(destinationExtension);

            var destinationDateTime = FileTime.GetFileLastModDateTime(destinationExtension);

            var vssSourceFileSize = FileOp.GetFileSizeVss(backupFile.VssFilePath);
            var sourceFileSize = sourceFileExists ? FileOp.GetFileSize(backupFile.SourceFilePath) : 0;
            // The size comparison uses the size recorded for the previous version, not the size of
            // the stored file on disk.
            var destFileSize = previousBackupFile.OriginalSize;
            originalSize = vssSourceFileSize;

            Log(typemethod, "VSS Source Time = " + vssSourceDateTime);
            Log(typemethod, "Source Time = " + sourceDateTime);
            Log(typemethod, "Dest Time = " + destinationDateTime);

            Log(typemethod, "VSS Source Size = " + vssSourceFileSize);
            Log(typemethod, "Source Size = " + sourceFileSize);

            // The three times are rebuilt from whole components, dropping fractions of a second.
            // Example: 10:00:03.9 against a stored 10:00:01.2 becomes 10:00:03 against 10:00:01, a
            // delta of exactly 2, which is not over the tolerance.
            vssSourceDateTime = new DateTime(vssSourceDateTime.Year, vssSourceDateTime.Month, vssSourceDateTime.Day, vssSourceDateTime.Hour, vssSourceDateTime.Minute, vssSourceDateTime.Second);
            sourceDateTime = new DateTime(sourceDateTime.Year, sourceDateTime.Month, sourceDateTime.Day, sourceDateTime.Hour, sourceDateTime.Minute, sourceDateTime.Second);
            destinationDateTime = new DateTime(destinationDateTime.Year, destinationDateTime.Month, destinationDateTime.Day, destinationDateTime.Hour, destinationDateTime.Minute, destinationDateTime.Second);

            var sourceDifferent = false;
            var vssSourceDifferent = false;

            var deltaSource = Math.Abs(sourceDateTime.Subtract(destinationDateTime).TotalSeconds);
            var deltaVss = Math.Abs(vssSourceDateTime.Subtract(destinationDateTime).TotalSeconds);


            // The VSS time is tested only when the live source time is within tolerance; either
            // flag alone is enough to report a change.
            if (deltaSource > 2)
            {
                sourceDifferent = true;
            }
            else if (deltaVss > 2)
            {
                vssSourceDifferent = true;
            }

            // Unchanged needs all four: both times within two seconds, and both the live and VSS
            // sizes equal to the previous original size.
            if (!sourceDifferent && !vssSourceDifferent && sourceFileSize == destFileSize && vssSourceFileSize == destFileSize)
            {
                Log(typemethod, "File has NOT changed");
                return false;
            }

            Log(typemethod, "File has changed");
            return true;
        }

        /// <summary>
        /// Sets the baseline treatment from the VM's compression and encryption settings. The file
        /// type's default local treatment can then add compression or encryption but never remove
        /// either.
        /// </summary>
        private void SetTreatmentOptions(BackupFile backupFile, string encPassword)
        {
            string typemethod = MethodBase.GetCurrentMethod().Name;
            Log(typemethod, "Setting treatment options...");
            Log(typemethod, "VM compression setting = " + virtualMachine.BackupSettings.UseCompression);
            Log(typemethod, "VM encryption setting = " + virtualMachine.BackupSettings.UseEncryption);
            Log(typemethod, "Default treatment = " + DefaultTreatments.DefaultLocalTreatment(backupFile.SourceFilePath));

            if (virtualMachine.BackupSettings.UseCompression && virtualMachine.BackupSettings.UseEncryption)
            {
                backupFile.Treatment = TreatmentBuilder.CompressedEncryptedPlaintext;
            }
            else if (virtualMachine.BackupSettings.UseCompression)
            {
                backupFile.Treatment = TreatmentBuilder.CompressedPlaintext;
            }
            else if (virtualMachine.BackupSettings.UseEncryption)
            {
                backupFile.Treatment = TreatmentBuilder.EncryptedPlaintext;
            }
            else
            {
                backupFile.Treatment = TreatmentBuilder.Plaintext;
            }

            //check the default treatment can handle whatever we're doing - upgrades quality of service!
            if (Treatment.IsCompressed(DefaultTreatments.DefaultLocalTreatment(backupFile.SourceFilePath)))
            {
                backupFile.Treatment = Treatment.AddCompression(backupFile.Treatment);
            }

            if (Treatment.IsEncrypted(DefaultTreatments.DefaultLocalTreatment(backupFile.SourceFilePath)))
            {
                backupFile.Treatment = Treatment.AddEncryption(backupFile.Treatment);
            }


            // The check runs after the default upgrade, so a file type whose default is encrypted
            // raises this error without a password even when the VM has encryption off.
            if (Treatment.IsEncrypted(backupFile.Treatment) && string.IsNullOrEmpty(encPassword))
            {
                throw new Exception("ALTERR_BACKUPPROVIDER_001");
            }

            Log(typemethod, "Set treatment as: " + backupFile.Treatment);
        }


        /// <summary>
        /// Sets backupFile.SequenceNumber and returns true only when a delta file's sequence has
        /// reached the VM's reverse-delta reset count and is restarted at 1.
        /// </summary>
        private bool CheckDeltaRollover(IBackupHistoryManager backupHistoryManager, BackupFile backupFile)
        {
            string typemethod = MethodBase.GetCurrentMethod().Name;
            Log(typemethod, "Setting next sequence number...");

            //check for disable delta override file
            if (FileOp.Exists(Paths.Combine(profileFolderProvider.OverrideFolderParent, FileAndFolderNames.OverrideDisableDeltaRollover)))
            {
                Log(typemethod, "-- DISABLE DELTA OVERRIDE FILE EXISTS --");
                backupFile.SequenceNumber = SourceFileTypes.IsFileDeltaType(backupFile.SourceFilePath)
                    ? backupHistoryManager.GetFileSequenceNumber(previousSuccessfulBackupEntry, backupFile.SourceFilePath)
                    : 1;
                return false;
            }

            if (!SourceFileTypes.IsFileDeltaType(backupFile.SourceFilePath))
            {
                backupFile.SequenceNumber = 1;
                Log(typemethod, "Not a delta file");
                return false;
            }

            backupFile.SequenceNumber = backupHistoryManager.GetFileSequenceNumber(previousSuccessfulBackupEntry, backupFile.SourceFilePath);
            // A reset count of -1 turns rollover off. Example: with a count of 10, a sequence
            // number of 10 resets to 1 and returns true, while 9 stays 9 and returns false.
            if (backupFile.SequenceNumber >= virtualMachine.BackupSettings.ReverseDeltaResetCount && virtualMachine.BackupSettings.ReverseDeltaResetCount != -1)
            {
                Log(typemethod, "Resetting sequence number due to reverse delta count of: " + virtualMachine.BackupSettings.ReverseDeltaResetCount);
                backupFile.SequenceNumber = 1;
                return true;
            }

            Log(typemethod, "Set sequence number as: " + backupFile.SequenceNumber);
            return false;
        }

        /// <summary>
        /// Fills previous-version data, full-backup reason, treatment, destination path, exclusion,
        /// modification and size on each non-config file. The config entries are skipped because
        /// InitialiseBackupFiles has already set them up completely.
        /// </summary>
        private void PopulateBackupFileProperties(IBackupHistoryManager backupHistoryManager, IEnumerable<BackupFile> backupFiles,
            List<KeyValuePair<string, string>> additionalExclusions, string encPassword, bool isHyperV)
        {
            var typemethod = MethodBase.GetCurrentMethod().Name;
            Log(typemethod, "Populating backup file properties");
            // Shared across the loop and passed by ref to TranslateDestination, so the value left
            // by one file is what the next file's translation starts with.
            string directoryIdentifier = null;
            foreach (var backupFile in backupFiles.Where(file => file.Key != FileAndFolderNames.ConfigPath))
            {
                logProvider.StartRegion(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Processing: " + backupFile.SourceFilePath);
                try
                {
                    BackupFile previousFile = null;
                    if (previousSuccessfulBackupEntry != null)
                    {
                        // The previous version is matched by source path ignoring case; the list
                        // is only read when a previous successful entry exists.
                        previousFile = previousSuccessfulBackupRestoreFileList.FirstOrDefault(file => file.SourceFilePath.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase));
                    }
                    Log(MethodBase.GetCurrentMethod().Name, "Checking first backup property and treatments...");
                    if (previousFile != null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "File existed in previous backup with version timestamp: " + previousFile.VersionTimestamp.ToLongDateString() + " " + previousFile.VersionTimestamp.ToLongTimeString());
                        backupFile.PreviousTimestamp = previousFile.VersionTimestamp;
                        backupFile.PreviousChangeId = previousFile.ChangeId;
                        backupFile.PreviousVersionFileSize = previousFile.OriginalDiskCapacity;
                    }

                    // No previous version means a first backup with sequence 1; otherwise
                    // CheckDeltaRollover is called, which also sets the sequence number as a side
                    // effect.
                    if (previousFile == null)
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Setting file full backup reason to FIRST");
                        backupFile.FullBackupReason = FullBackupReason.First;
                        backupFile.SequenceNumber = 1;    //will be 1 no matter what the file is
                    }
                    else if (CheckDeltaRollover(backupHistoryManager, backupFile))
                    {
                        Log(MethodBase.GetCurrentMethod().Name, "Setting file full backup reason to DELTAROLLOVER");
                        backupFile.FullBackupReason = FullBackupReason.DeltaRollover;
                    }

                    // Files set up here always start without change block tracking status.
                    backupFile.CbtStatus = BackupCbtStatus.NoCbt;

                    SetTreatmentOptions(backupFile, encPassword);


                    // Only the first matching case in this chain applies. An encryption change
                    // only raises the instance flag and leaves the file's reason alone. A
                    // compression-only change or a V4MIGRATED previous entry forces a full backup,
                    // overwriting a DeltaRollover reason set above.
                    if (previousFile != null
                        && (Treatment.IsEncrypted(backupFile.Treatment) != Treatment.IsEncrypted(previousFile.Treatment)))
                    {
                        Log(typemethod, "Detected change in encryption treatment!");
                        detectedChangeInTreatment = true;
                    }
                    else if (previousFile != null
                        && (Treatment.IsCompressed(backupFile.Treatment) != Treatment.IsCompressed(previousFile.Treatment))
                        )
                    {
                        Log(typemethod, "Detected change in compression treatment, without change in encryption treatment!");
                        //Force a full backup on this file
                        backupFile.FullBackupReason = FullBackupReason.InternalProblem;
                    }

                    else if (previousFile != null &&
                        previousSuccessfulBackupEntry.Label == "V4MIGRATED")
                    {
                        //V4 Migrated are likely to have old compression algorithms that we can't check against.
                        //Chances are almost certain that V4 migrated has been in some way compressed.
                        //Because of that, at this stage, we mark V4 migrated first V5 job, to do full backups on all files.
                        Log(typemethod, "Detected upgrade to V5 - next backup will be a full backup");
                        backupFile.FullBackupReason = FullBackupReason.V5FileUpgradeFullBackup;
                    }

                    backupFile.BackupFileName = Paths.GetFileName(backupFile.SourceFilePath);
                    // The destination path is needed before FileHasChanged, which builds the
                    // previous stored copy's path from it.
                    backupFile.TemporaryWorkingBackupFullPath = backupPathProviderV6.TranslateDestination(mappingsManager,
                        backupFile.SourceFilePath, ref directoryIdentifier);
                    backupFile.DirectoryIdentifier = directoryIdentifier;


                    // Only assigned by FileHasChanged in the last branch.
                    long vssSize;
                    // Excluded files go back to the Standard reason and are never marked modified,
                    // so they add nothing to the change count or original size.
                    if (IsBackupFileExcluded(backupFile, isHyperV))
                    {
                        Log(typemethod, "File excluded");
                        backupFile.Excluded = true;
                        backupFile.FullBackupReason = FullBackupReason.Standard;
                    }
                    else if (additionalExclusions.Any(excludedFilePair =>
                        excludedFilePair.Value.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase)))
                    {
                        Log(typemethod, "File additionally excluded");
                        backupFile.Excluded = true;
                        backupFile.FullBackupReason = FullBackupReason.Standard;
                    }
                    else if (!isHyperV)
                    {
                        Log(typemethod, "VMware file, marking as modified");
                        backupFile.Modified = true;
                    }
                    else if (backupFile.FullBackupReason != FullBackupReason.Standard ||
                             virtualMachine.BackupSettings.SkipVss
                             || ((virtualMachine.BackupSettings.CbtEnabled && !CbtStealthMode.Enabled
                                  && SourceFileTypes.IsFileChangeBlockTrackable(backupFile.SourceFilePath))))
                    {
                        Log(typemethod, "Hyper-V file, marking as modified due to first backup, skip VSS or cbt enabled (without stealth mode) for a trackable file");
                        backupFile.Modified = true;
                        backupFile.OriginalSize = FileOp.GetFileSizeVss(backupFile.VssFilePath);
                    }
                    else //standard backup, no first backup
                    {
                        // Only this branch compares against the previous version, so only here can
                        // an unchanged file keep its previous original size.
                        if (FileHasChanged(backupFile, previousFile, out vssSize))
                        {
                            //we can only know during third pass exactly what treatment will be applied
                            Log(typemethod, "File has changed");
                            backupFile.Modified = true;
                            backupFile.OriginalSize = vssSize;
                        }
                        else if (previousFile != null)
                        {
                            Log(typemethod, "File has not changed");
                            backupFile.OriginalSize = previousFile.OriginalSize;
                        }
                        Log(typemethod, "Processing file without CBT");
                    }

                    // An unmodified file takes its previous version timestamp, so its entry keeps
                    // pointing at the copy already stored.
                    if (!backupFile.Modified && previousFile != null)
                    {
                        backupFile.VersionTimestamp = previousFile.VersionTimestamp;
                    }
                }
                finally
                {
                    // Runs in finally so the log region is closed even when SetTreatmentOptions or
                    // a file operation throws for this file.
                    logProvider.EndRegion(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Ending processing for backup file: " + backupFile.SourceFilePath);
                }
            }
        }

        /// <summary>
        /// Creates one BackupFile per source entry with the Standard reason and the shared
        /// operation and version times. Both OriginalSize and OriginalDiskCapacity are set from
        /// DiskCapacity, and a null ChangeId becomes an empty string.
        /// </summary>
        private List<BackupFile> InitialiseBackupFiles(IEnumerable<BackupSourceFile> backupSourcePaths, DateTime operationTime, DateTime versionTime)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Initialising backup files");
            List<BackupFile> backupFiles = new List<BackupFile>();
            foreach (var sourceFilePair in backupSourcePaths)
            {
                BackupFile backupFile = new BackupFile(pathTimestampProvider)
                {
                    SourceFilePath = sourceFilePair.SourcePath,
                    PlatformFilePath = sourceFilePair.PlatformPath,
                    VssFilePath = sourceFilePair.VssPath,
                    FullBackupReason = FullBackupReason.Standard,
                    OperationTimestamp = operationTime,
                    VersionTimestamp = versionTime,
                    AutoRecoverFile = sourceFilePair.AutoRecoveryFile,
                    Key = sourceFilePair.Key,
                    OriginalSize = sourceFilePair.DiskCapacity,
                    OriginalDiskCapacity = sourceFilePair.DiskCapacity,
                    ChangeId = sourceFilePair.ChangeId ?? ""
                };

                // VMware config files are made complete here: fixed key and file name, every size
                // set to the config size, marked modified and updated. Their treatment follows
                // only the VM settings, with no default-treatment upgrade and no password check.
                if (sourceFilePair.IsVmwareConfigFile)
                {
                    backupFile.Key = FileAndFolderNames.ConfigPath;  //Must always set key as path so we can differentiate between primary and child config files.
                    backupFile.BackupFileName = FileAndFolderNames.ConfigFile;
                    backupFile.DirectoryIdentifier = sourceFilePair.VmwareConfigFile.DirectoryIdentifier;
                    backupFile.OriginalSize = sourceFilePair.VmwareConfigFile.Size;
                    backupFile.FinalSize = sourceFilePair.VmwareConfigFile.Size;
                    backupFile.DeltaSize = sourceFilePair.VmwareConfigFile.Size;
                    backupFile.TransmittedSize = sourceFilePair.VmwareConfigFile.Size;
                    // Overwritten just below by the settings chain, which sets a treatment in
                    // every case.
                    backupFile.Treatment = Treatment.TreatmentType.Plaintext;
                    backupFile.Modified = true;
                    backupFile.Updated = true;
                    //Config files will be compressed and encrypted if VM has this setting turned on
                    if (virtualMachine.BackupSettings.UseCompression && virtualMachine.BackupSettings.UseEncryption)
                    {
                        backupFile.Treatment = TreatmentBuilder.CompressedEncryptedPlaintext;
                    }
                    else if (virtualMachine.BackupSettings.UseCompression)
                    {
                        backupFile.Treatment = TreatmentBuilder.CompressedPlaintext;
                    }
                    else if (virtualMachine.BackupSettings.UseEncryption)
                    {
                        backupFile.Treatment = TreatmentBuilder.EncryptedPlaintext;
                    }
                    else
                    {
                        backupFile.Treatment = TreatmentBuilder.Plaintext;
                    }
                }
                Log(MethodBase.GetCurrentMethod().Name, "Adding: " + backupFile.SourceFilePath);
                backupFiles.Add(backupFile);
            }
            return backupFiles;
        }

        /// <summary>
        /// Opens the backup data, creating it when createIfNecessary allows, then keeps at most one
        /// latest successful entry and its restore file list for the later per-file comparisons.
        /// </summary>
        public void GetAndPrepareBackupData(IBackupHistoryManager backupHistoryManager, bool createIfNecessary)
        {
            backupHistoryManager.GetOrCreateBackupData(createIfNecessary);
            previousSuccessfulBackupEntry = backupHistoryManager.GetLatestHistoryEntries(
                1,
                BaseResult.success,
                true).FirstOrDefault();

            if (previousSuccessfulBackupEntry != null)
            {
                Log(MethodBase.GetCurrentMethod().Name, "Managed to get previous successful backup: OTS = " + previousSuccessfulBackupEntry.OperationTimestamp.ToLongDateString()
                    + " " + previousSuccessfulBackupEntry.OperationTimestamp.ToLongTimeString());
                Log(MethodBase.GetCurrentMethod().Name, "Managed to get previous successful backup: VTS = " + previousSuccessfulBackupEntry.VersionTimestamp.ToLongDateString()
                    + " " + previousSuccessfulBackupEntry.VersionTimestamp.ToLongTimeString());
                previousSuccessfulBackupRestoreFileList = backupHistoryManager.GetRestoreFileList(previousSuccessfulBackupEntry);
                // Count() enumerates the list once just to log its size.
                Log(MethodBase.GetCurrentMethod().Name, "Restore file list contains: " + previousSuccessfulBackupRestoreFileList.Count() + " files");
            }
            else
            {
                Log(MethodBase.GetCurrentMethod().Name, "NO PREVIOUS SUCCESSFUL BACKUPS");
                previousSuccessfulBackupRestoreFileList = null;
            }
        }

        /// <summary>
        /// Throws when free space at the backup location is below sizeRequired; the message joins
        /// the error code, the required size and the free size with the separator.
        /// </summary>
        public void CheckFreeSpace(long sizeRequired, LicenseKeyEdition? licenseKeyEdition)
        {
            long sizeTotal;
            var sizeFree = driveProvider.GetFreeSpace(backupLocation, out sizeTotal);

            Log(MethodBase.GetCurrentMethod().Name, "Basic free space checks...");
            if (sizeFree < sizeRequired)
            {
                throw new Exception("ALTERR_BACKUPPROVIDER_002" + "|^|" + StringUtilities.ConvertToSizeString(sizeRequired) + "|^|" + StringUtilities.ConvertToSizeString(sizeFree));
            }
        }

        /// <summary>
        /// Estimates space for a first backup as a fixed 5368709120 bytes (5 GiB) plus each file's
        /// full size for plaintext, or half of it, rounded down, for any other treatment.
        /// </summary>
        public void CheckFreeSpace(List<string> backupFiles, Treatment.TreatmentType backupTreatment)
        {
            long sizeTotal;
            var sizeFree = driveProvider.GetFreeSpace(backupLocation, out sizeTotal);
            Log(MethodBase.GetCurrentMethod().Name, "Basic first time free space checks...");
            var sizeRequired = 5368709120L;
            foreach (var backupFile in backupFiles)
            {
                if (Treatment.IsPlaintext(backupTreatment))
                {
                    sizeRequired += FileOp.GetFileSize(backupFile);
                }
                else
                {
                    // Example: two 10 GiB files with a non-plaintext treatment need 5 + 5 + 5 = 15
                    // GiB free.
                    sizeRequired += FileOp.GetFileSize(backupFile) / 2;
                }
            }
            if (sizeFree < sizeRequired)
            {
                throw new Exception("ALTERR_BACKUPPROVIDER_112" + "|^|" + StringUtilities.ConvertToSizeString(sizeRequired) + "|^|" + StringUtilities.ConvertToSizeString(sizeFree));
            }
        }

        /// <summary>
        /// This provider always throws here; callers must not rely on it to compute history sizes.
        /// </summary>
        public void CalculateBackupHistoryOriginalSize(BackupHistory historyEntry)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Builds and populates the file list, then wraps it in a new history entry marked in
        /// progress with all result sizes and durations zeroed. FirstBackup is true only when no
        /// previous successful entry was loaded.
        /// </summary>
        public BackupHistory SetUpNewBackupHistoryEntry(
            List<BackupSourceFile> backupSourcePaths,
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
            VirtualMachineState? machineState = null,
            CdpBackupHistoryType cdpBackupHistoryType = CdpBackupHistoryType.None,
            BackupHistoryConsistencyType vssConsistencyType = BackupHistoryConsistencyType.AppConsistent,
            IConfigurationProvider configProvider = null,
            string hypervisorConfigVersion = null)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Set new backup history entry...");

            List<BackupFile> backupFiles = InitialiseBackupFiles(backupSourcePaths, currentJob.OperationTime, versionTime);

            PopulateBackupFileProperties(
                backupHistoryManager, backupFiles, additionalExclusions, encPassword,
                currentJob.HostType == HostType.HyperV);

            // The encryption hash combines the upper-cased VM system id with the password, and is
            // empty when no password is given; CheckEcHashChange compares a value like this
            // against the previous entry.
            HashTools hashTools = new HashTools();

            BackupHistory backupHistory = new BackupHistory(currentJob.OperationTime, versionTime)
            {
                ClusterID = currentJob.ClusterId,
                ClusterName = "",
                HostID = currentJob.HostId,
                HostName = hostName,
                HostType = currentJob.HostType,
                VirtualMachineID = currentJob.VirtualMachineSystemId,
                VirtualMachineName = currentJob.VmName,
                BackupResult = BaseResult.inprogress,
                ManualBackup = currentJob.TriggerType == TriggerType.Manual,
                FirstBackup = previousSuccessfulBackupEntry == null,
                Files = backupFiles.ToList(),
                FileCount = backupFiles.Count,
                ECHash = string.IsNullOrEmpty(encPassword) ? "" : hashTools.HashPassword(currentJob.VirtualMachineSystemId.ToUpperInvariant(), encPassword),
                VssResult = snapshotResult,
                GuestOsRestoreExtraInfo = snapshotMetadata,
                ProductVersion = productVersion,
                HostOperatingSystem = hostOperatingSystem,
                VirtualMachineHardwareVersion = virtualMachineHardwareVersion,
                BackupVersionFormat = BackupVersionFormat.FullyTransactional,
                TimezoneId = timezoneId,
                TimezoneOffset = timezoneOffset,
                FinalSize = 0,
                TransmittedSize = 0,
                DeltaSize = 0,
                ActiveDuration = default(TimeSpan),
                TotalDuration = default(TimeSpan),
                EndTime = DateTime.MinValue,
                Verification = BackupVerificationStatus.NotTested,
                Maintained = false,
                ErrorMessageEncoded = "",
                CdpBackupHistoryType = cdpBackupHistoryType
            };

            // Only modified files count. Example: two modified files of 4 GB and 1 GB add 2 to
            // Changes and 5 GB to OriginalSize; unchanged and excluded files add nothing.
            foreach (var backupFile in backupFiles.Where(backupFile => backupFile.Modified))
            {
                backupHistory.Changes++;
                backupHistory.OriginalSize += backupFile.OriginalSize;
            }

            return backupHistory;
        }

        /// <summary>
        /// ISO images are excluded unless the VM backs up ISOs and the file still exists. All other
        /// rules are applied to the source path for Hyper-V and to the platform path otherwise.
        /// </summary>
        public bool IsBackupFileExcluded(BackupFile backupFile, bool isHyperV)
        {
            if (SourceFileTypes.IsIsoFile(backupFile.SourceFilePath))
            {
                if (!(virtualMachine.BackupSettings.BackupIsos && FileOp.Exists(backupFile.SourceFilePath)))
                {
                    return true;    //if not backup up ISOs, then ignore them completely
                }
            }
            return SourceFileHelpers.IsBackupFileExcluded(virtualMachine,
                (isHyperV) ? backupFile.SourceFilePath : backupFile.PlatformFilePath);
        }

        /// <summary>
        /// False when there is no previous successful entry, so a first backup never reports a hash
        /// change.
        /// </summary>
        public bool CheckEcHashChange(string newEcHash)
        {
            return previousSuccessfulBackupEntry != null && previousSuccessfulBackupEntry.ECHash != newEcHash;
        }

        /// <summary>
        /// Reflects only files processed by PopulateBackupFileProperties; once true it stays true
        /// for this instance.
        /// </summary>
        public bool CheckTreatmentChange()
        {
            return detectedChangeInTreatment;
        }

        /// <summary>
        /// Joins the name as a folder with the name plus ".vmdk"; for example "disk1" yields disk1
        /// combined with "disk1.vmdk".
        /// </summary>
        public string GetVmdkPath(string fileName)
        {
            return Paths.Combine(fileName, fileName + ".vmdk");
        }

        /// <summary>
        /// A folder counts as healthy when either the backup data database file or its locked
        /// variant is present in it.
        /// </summary>
        public bool CheckFolderHealth(string vmBackupLocation)
        {
            if (FileOp.Exists(Paths.Combine(vmBackupLocation, backupPathProviderV6.BackupDataDbFileName)) ||
                FileOp.Exists(Paths.Combine(vmBackupLocation, backupPathProviderV6.BackupDataDbLockedFileName)))
            {
                return true;
            }

            return false;
        }

        public void DeleteBackupFolder(string vmBackupLocation)
        {
            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "Deleting: " + vmBackupLocation);
                FolderOp.Delete(vmBackupLocation);
            }
            catch (Exception e)
            {
                // Any delete failure is rethrown with the error code and path, keeping the
                // original exception as the inner exception.
                throw new Exception("ALTERR_BACKUPPROVIDER_003" + "|^|" + vmBackupLocation, e);
            }
        }
    }
}
