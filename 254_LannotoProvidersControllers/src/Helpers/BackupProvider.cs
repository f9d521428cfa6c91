/*
 * Builds the in-progress backup history entry for one virtual machine's backup and answers
 * questions about it afterwards. GetAndPrepareBackupData must run first: it loads the latest
 * successful history entry and that backup's restore file list into fields.
 * SetUpNewBackupHistoryEntry then turns source paths into BackupFile objects and matches each
 * against the previous version. It derives compression and encryption treatment, marks exclusions
 * and reads disk sizes, then sums the modified files into the entry. Free-space checks and folder
 * deletion throw messages made of an error code followed by "|^|"-separated arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

using Lannoto.Vmb.SharedContracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Licensing;

using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.FreeSpace;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Mappers.BackupData;

using Lannoto.Contracts.Data.DataTransfer;

using Lannoto.Store.Contracts.Locations;

using Lannoto.Resources.Strings;
using Lannoto.Contracts;
using Lannoto.Base.VirtualDisks;
using System.Data.SQLite;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.String;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Contracts.Data.Database.Enums;
using Treatment = Lannoto.Vmb.SharedContracts.Data.DataTransfer.Treatment;
using FullBackupReason = Lannoto.Vmb.SharedContracts.Data.DataTransfer.FullBackupReason;
using SourceFileTypes = Lannoto.Base.Utilities.SourceFileTypes.SourceFileTypes;

namespace Lannoto.Providers.Controllers.Helpers
{
    public class BackupProvider : IBackupProvider
    {
        private readonly IFreeSpaceProvider freeSpaceProvider;
        private readonly ILogProvider logProvider;
        private readonly VirtualMachineBase virtualMachine;
        /// <summary>
        /// Null means no successful backup exists; every file is then treated as a first backup and
        /// the new entry's FirstBackup is true.
        /// </summary>
        private BackupHistory previousSuccessfulBackupEntry;
        /// <summary>
        /// Loaded together with the entry above and only read while that entry is non-null; it is
        /// set to null when no successful backup exists.
        /// </summary>
        private IEnumerable<BackupFile> previousSuccessfulBackupRestoreFileList;
        /// <summary>
        /// Set once any file's encryption differs from its previous version; nothing in this class
        /// resets it, so it holds for the instance's lifetime.
        /// </summary>
        private bool detectedChangeInTreatment;

        /// <summary>
        /// Passes this instance and the calling method to the log provider so each message carries
        /// its origin.
        /// </summary>
        protected void Log(MethodBase methodBase, string message)
        {
            logProvider.Trace(this, methodBase, message);
        }

        /// <summary>
        /// Gets and Sets the previously successful backup entry
        /// </summary>
        public BackupHistory PreviousSuccessfulBackupEntry
        {
            get { return previousSuccessfulBackupEntry; }
            set { previousSuccessfulBackupEntry = value; }
        }

        /// <summary>
        /// The virtual machine's BackupSettings drive treatment choice, ISO handling and exclusion
        /// checks throughout the class.
        /// </summary>
        public BackupProvider(
            IFreeSpaceProvider freeSpaceProvider,
            ILogProvider logProvider,
            VirtualMachineBase virtualMachine)
        {
            this.freeSpaceProvider = freeSpaceProvider;
            this.logProvider = logProvider;
            this.virtualMachine = virtualMachine;
        }

        /// <summary>
        /// Sets treatment properties based on machine backup settings
        /// </summary>
        /// <param name="backupFile">file to work on</param>
        /// <param name="encPassword">encryption password</param>
        private void SetTreatmentOptions(
            BackupFile backupFile,
            string encPassword)
        {
            MethodBase MethInfo = MethodBase.GetCurrentMethod();

            Log(MethInfo, "Setting treatment options...");

            Log(MethInfo, "VM compression setting = " + virtualMachine.BackupSettings.UseCompression);
            Log(MethInfo, "VM encryption setting = " + virtualMachine.BackupSettings.UseEncryption);
            Log(MethInfo, "Default treatment = " + DefaultTreatments.DefaultLocalTreatment(backupFile.SourceFilePath));

            // VM settings map to four treatments: compression with encryption gives
            // CompFullEncrypt, compression alone gives CompFull, encryption alone gives Encrypt,
            // and neither gives None.
            if (virtualMachine.BackupSettings.UseCompression)
            {
                backupFile.Treatment = virtualMachine.BackupSettings.UseEncryption ? Treatment.TreatmentType.CompFullEncrypt : Treatment.TreatmentType.CompFull;
            }
            else
            {
                backupFile.Treatment = virtualMachine.BackupSettings.UseEncryption ? Treatment.TreatmentType.Encrypt : Treatment.TreatmentType.None;
            }

            // The file's default local treatment can only add compression or encryption on top of
            // the VM settings, never remove them. For example, a VM with compression off still
            // gets compression added for a file whose default treatment is compressed.
            if (Treatment.IsCompressed(DefaultTreatments.DefaultLocalTreatment(backupFile.SourceFilePath)))
            {
                backupFile.Treatment = Treatment.AddCompression(backupFile.Treatment);
            }

            if (Treatment.IsEncrypted(DefaultTreatments.DefaultLocalTreatment(backupFile.SourceFilePath)))
            {
                backupFile.Treatment = Treatment.AddEncryption(backupFile.Treatment);
            }

            // The check comes after the defaults are merged, so a file that needs encryption only
            // through its default treatment also requires a non-empty password.
            if (Treatment.IsEncrypted(backupFile.Treatment) && string.IsNullOrEmpty(encPassword))
            {
                // VM encryption enabled but no encryption password captured...
                throw new Exception("ALTERR_BACKUPPROVIDER_001");
            }

            Log(MethInfo, "Set treatment as: " + backupFile.Treatment);
        }

        /// <summary>
        /// Populates backup file properties on given list of backupFile objects
        /// </summary>
        /// <param name="backupHistoryManager">reference</param>
        /// <param name="backupFiles">list of backup file objects</param>
        /// <param name="encPassword">passed in so that it can be compared to the previously successful backup file</param>
        /// <param name="isHyperV">flags if backup is hyper-v</param>
        /// <param name="machineState">Optional parameter. Only used for backups inside of hyper-v, a value of null means the machine state is not known and the logic will assume the machine is on.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1502:AvoidExcessiveComplexity")]
        private void PopulateBackupFileProperties(
            IBackupHistoryManager backupHistoryManager,
            IEnumerable<BackupFile> backupFiles,
            IList<KeyValuePair<string, string>> additionalExclusions,
            string encPassword,
            bool isHyperV,
            HostOperatingSystemType osHost,
            VirtualMachineState? machineState)
        {
            MethodBase MethInfo = MethodBase.GetCurrentMethod();

            Log(MethInfo, "Populating backup file properties");

            // The VM configuration entry, whose key InitialiseBackupFiles sets to ConfigPath, is
            // skipped here, so its treatment and sizes stay as set there.
            foreach (BackupFile backupFile in backupFiles.Where(file => file.Key != FileAndFolderNames.ConfigPath))
            {
                // Paired with EndRegion in the finally block, so the log region closes even when a
                // step for this file throws.
                logProvider.StartRegion(this.logProvider.GetTypeMethodLabel(this.GetType().Name, MethInfo.Name), "Processing: " + backupFile.SourceFilePath);

                try
                {
                    BackupFile previousFile = null;

                    if (previousSuccessfulBackupEntry != null)
                    {
                        // Matches on source path, ignoring case; if several previous entries
                        // match, the first one wins.
                        previousFile = previousSuccessfulBackupRestoreFileList.FirstOrDefault(file => file.SourceFilePath.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase));
                    }

                    Log(MethInfo, "Checking first backup property and treatments...");

                    // Carries the previous version's timestamp, change ID, disk capacity and
                    // filesystem ID forward so later stages can relate this file to its earlier
                    // copy.
                    if (previousFile != null)
                    {
                        Log(MethInfo, "File existed in previous backup with version timestamp: " + previousFile.VersionTimestamp.ToLongDateString() + " " + previousFile.VersionTimestamp.ToLongTimeString());

                        backupFile.PreviousTimestamp = previousFile.VersionTimestamp;
                        backupFile.PreviousChangeId = previousFile.ChangeId;
                        backupFile.PreviousVersionFileSize = previousFile.OriginalDiskCapacity;
                        backupFile.PreviousFileSystemId = previousFile.CurrentFileSystemId;
                    }

                    // Only new files get a sequence number here; files with a previous version
                    // keep whatever value the object already had.
                    if (previousFile == null) /* FIRST TIME */
                    {
                        Log(MethInfo, "Setting file full backup reason to FIRST");

                        backupFile.FullBackupReason = FullBackupReason.First;
                        backupFile.SequenceNumber = 1;
                    }

                    // Every processed file is marked as having changes; no change tracking is
                    // consulted at this point.
                    backupFile.CbtStatus = BackupCbtStatus.ChangesDetected;

                    SetTreatmentOptions(
                        backupFile,
                        encPassword);

                    // An encryption change takes precedence and only raises the instance flag,
                    // leaving FullBackupReason untouched. A compression change counts only when
                    // encryption is unchanged. The V4MIGRATED label is checked only when neither
                    // changed, so a file whose encryption and compression both flip gets the flag
                    // but not CompSettingsChange.
                    if (previousFile != null &&
                        Treatment.IsEncrypted(backupFile.Treatment) != Treatment.IsEncrypted(previousFile.Treatment))
                    {
                        Log(MethInfo, "Detected change in encryption treatment!");

                        detectedChangeInTreatment = true;
                    }
                    else if (previousFile != null &&
                        Treatment.IsCompressed(backupFile.Treatment) != Treatment.IsCompressed(previousFile.Treatment))
                    {
                        Log(MethInfo, "Detected change in compression treatment, without change in encryption treatment!");

                        backupFile.FullBackupReason = FullBackupReason.CompSettingsChange;
                    }
                    else if (previousFile != null &&
                        previousSuccessfulBackupEntry != null &&
                        previousSuccessfulBackupEntry.Label == "V4MIGRATED")
                    {
                        Log(MethInfo, "Detected upgrade to V5 - next backup will be a full backup");

                        backupFile.FullBackupReason = FullBackupReason.UpgradeForced;
                    }

                    backupFile.BackupFileName = Paths.GetFileName(backupFile.SourceFilePath);
                    // Cleared for ordinary files; only the config entry keeps a directory
                    // identifier.
                    backupFile.DirectoryIdentifier = null;

                    // Exclusion resets FullBackupReason to None, even for a first-time file, so an
                    // excluded file cannot force a full backup.
                    if (IsBackupFileExcluded(backupFile, isHyperV))
                    {
                        Log(MethInfo, "File excluded");

                        backupFile.Excluded = true;
                        backupFile.FullBackupReason = FullBackupReason.None;
                    }
                    else if (additionalExclusions.Any(excludedFilePair => excludedFilePair.Value.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase)))
                    {
                        Log(MethInfo, "File additionally excluded");

                        backupFile.Excluded = true;
                        backupFile.FullBackupReason = FullBackupReason.None;
                    }
                    else
                    {
                        backupFile.Modified = true;

                        // For Hyper-V, hosts from WindowsServer2012 up to, but not including,
                        // WSConnectorMin read VHD or VHDX metadata for disk files and a plain file
                        // size otherwise. Hosts outside that range use the VSS size read.
                        // Non-Hyper-V files keep the disk capacity set at initialisation and only
                        // get a sector size.
                        if (isHyperV)
                        {
                            //if backup is from hyper-v host, assume the files are vhd/vhdx
                            if (osHost >= HostOperatingSystemType.WindowsServer2012 &&
                                osHost < HostOperatingSystemType.WSConnectorMin)
                            {
                                if (SourceFileTypes.IsFileHyperVDisk(backupFile.VssFilePath))
                                {
                                    PopulateHyperv2016FileSize(backupFile, machineState);
                                }
                                else
                                {
                                    backupFile.OriginalSize = FileOp.GetFileSize(backupFile.VssFilePath, false);
                                }
                            }
                            else
                            {
                                backupFile.OriginalSize = FileOp.GetFileSizeVss(backupFile.VssFilePath);
                            }
                        }
                        else
                        {
                            // We only support host + VM backups and Hyper-V backups
                            // of Hyper-V hosts where the VHD disk is 512
                            backupFile.VHDSectorSize = 512;
                        }
                    }

                    // Files left unmodified here, such as excluded ones, keep the previous
                    // version's timestamp instead of the new version time.
                    if (!backupFile.Modified && previousFile != null)
                    {
                        backupFile.VersionTimestamp = previousFile.VersionTimestamp;
                    }
                }
                finally
                {
                    logProvider.EndRegion(this.logProvider.GetTypeMethodLabel(this.GetType().Name, MethInfo.Name), "Ending processing for backup file: " + backupFile.SourceFilePath);
                }
            }
        }

        /// <summary>
        /// Overwrites both OriginalSize and OriginalDiskCapacity with the virtual disk length,
        /// replacing the capacity set in InitialiseBackupFiles, and records block size, sector size
        /// and disk ID from the disk header.
        /// </summary>
        private void PopulateHyperv2016FileSize(BackupFile backupFile, VirtualMachineState? machineState)
        {
            MethodBase MethInfo = MethodBase.GetCurrentMethod();

            Log(MethInfo, "Getting VHD properties for file " + backupFile.VssFilePath);

            //for VHDX files, need to do it this way...
            // Vssfile path is correct & readable.
            var diskType = SourceFileTypes.IsHyperVLegacyVHD(backupFile.VssFilePath)
                    ? VhdStream.DiskType.Vhd
                    : VhdStream.DiskType.Vhdx;

            // The using block disposes the disk stream as soon as the properties have been read.
            using (var diskStream = new VhdStream(false, backupFile.VssFilePath, true, diskType))
            {
                backupFile.OriginalSize = diskStream.Length;
                backupFile.OriginalDiskCapacity = diskStream.Length;
                // Block and sector sizes are cast to int to fit the BackupFile properties.
                backupFile.VHDBlockSize = (int) diskStream.BlockSize;
                backupFile.VHDSectorSize = (int) diskStream.SectorSize;
                backupFile.VHDIdentifier = diskStream.VirtualDiskId.ToString();
            }

            Log(MethInfo, "Finished getting VHD properties for file " + backupFile.VssFilePath);
        }

        /// <summary>
        /// Initialises a list of backup file objects
        /// </summary>
        /// <param name="backupSourcePaths">list of file paths</param>
        /// <returns>returns a list of backup file objects</returns>
        private List<BackupFile> InitialiseBackupFiles(
            IEnumerable<BackupSourceFile> backupSourcePaths,
            DateTime operationTime,
            DateTime versionTime)
        {
            Log(MethodBase.GetCurrentMethod(), "Initializing backup files");

            List<BackupFile> backupFiles = new List<BackupFile>();

            foreach (BackupSourceFile sourcePaths in backupSourcePaths)
            {
                // Sizes start from the source's disk capacity, and a null change ID becomes an
                // empty string so later comparisons need no null check.
                BackupFile backupFile = new BackupFile
                {
                    SourceFilePath = sourcePaths.SourcePath,
                    PlatformFilePath = sourcePaths.PlatformPath,
                    VssFilePath = sourcePaths.VssPath,
                    FullBackupReason = FullBackupReason.None,
                    OperationTimestamp = operationTime,
                    VersionTimestamp = versionTime,
                    AutoRecoverFile = sourcePaths.AutoRecoveryFile,
                    Key = sourcePaths.Key,
                    OriginalSize = sourcePaths.DiskCapacity,
                    OriginalDiskCapacity = sourcePaths.DiskCapacity,
                    ChangeId = sourcePaths.ChangeId ?? ""
                };

                // Config entries get the ConfigPath key, so PopulateBackupFileProperties skips
                // them. All four sizes equal the config file size, and the entry is marked
                // Modified and Updated. Treatment comes from VM settings alone, with no
                // default-treatment merge and no password check.
                if (sourcePaths.IsVmConfigFile)
                {
                    backupFile.Key = FileAndFolderNames.ConfigPath;
                    backupFile.BackupFileName = FileAndFolderNames.ConfigFile;
                    backupFile.DirectoryIdentifier = sourcePaths.VmConfigFile.DirectoryIdentifier;
                    backupFile.OriginalSize = sourcePaths.VmConfigFile.Size;
                    backupFile.FinalSize = sourcePaths.VmConfigFile.Size;
                    backupFile.DeltaSize = sourcePaths.VmConfigFile.Size;
                    backupFile.TransmittedSize = sourcePaths.VmConfigFile.Size;
                    backupFile.Treatment = Treatment.TreatmentType.None;
                    backupFile.Modified = true;
                    backupFile.Updated = true;
                    if (virtualMachine.BackupSettings.UseCompression)
                    {
                        backupFile.Treatment = virtualMachine.BackupSettings.UseEncryption ? Treatment.TreatmentType.CompFullEncrypt : Treatment.TreatmentType.CompFull;
                    }
                    else
                    {
                        backupFile.Treatment = virtualMachine.BackupSettings.UseEncryption ? Treatment.TreatmentType.Encrypt : Treatment.TreatmentType.None;
                    }
                }

                Log(MethodBase.GetCurrentMethod(), "Adding: " + backupFile.SourceFilePath);

                backupFiles.Add(backupFile);
            }
            return backupFiles;
        }

        /// <summary>
        /// Must run before SetUpNewBackupHistoryEntry, CheckEcHashChange or the first-backup logic,
        /// since it loads the fields those rely on.
        /// </summary>
        public void GetAndPrepareBackupData(IBackupHistoryManager backupHistoryManager, bool createIfNecessary, CancellationToken cancellationToken)
        {
            MethodBase MethInfo = MethodBase.GetCurrentMethod();

            try
            {
                backupHistoryManager.GetOrCreateBackupData(cancellationToken, createIfNecessary, true);

                // Asks for at most one successful entry; FirstOrDefault yields null when there is
                // none.
                previousSuccessfulBackupEntry = backupHistoryManager.GetLatestHistoryEntries(1, BaseResult.Success, true).FirstOrDefault();

                if (previousSuccessfulBackupEntry != null)
                {
                    Log(MethInfo, "Managed to get previous successful backup: OTS = " + previousSuccessfulBackupEntry.OperationTimestamp.ToLongDateString() + " " + previousSuccessfulBackupEntry.OperationTimestamp.ToLongTimeString());
                    Log(MethInfo, "Managed to get previous successful backup: VTS = " + previousSuccessfulBackupEntry.VersionTimestamp.ToLongDateString() + " " + previousSuccessfulBackupEntry.VersionTimestamp.ToLongTimeString());

                    previousSuccessfulBackupRestoreFileList = backupHistoryManager.GetRestoreFileList(previousSuccessfulBackupEntry);

                    // Count() enumerates the whole restore list once, only for this log line.
                    Log(MethInfo, "Restore file list contains: " + previousSuccessfulBackupRestoreFileList.Count() + " files");
                }
                else
                {
                    Log(MethInfo, "NO PREVIOUS SUCCESSFUL BACKUPS");

                    // Clears any list left from an earlier call, so no stale files from another
                    // backup are matched.
                    previousSuccessfulBackupRestoreFileList = null;
                }
            }
            catch (Exception ex)
            {
                // Only a SQLite "not a database" error becomes the coded message; every other
                // exception is rethrown unchanged with its stack trace.
                var sqliteEx = ex as SQLiteException;
                if (sqliteEx?.ErrorCode == (int)SQLiteErrorCode.NotADb)
                {
                    throw new Exception("ALTERR_BACKUPPROVIDER_004");
                }

                throw;
            }
        }

        public void CheckFreeSpace(long sizeRequired, LicenseKeyEdition? licenseKeyEdition)
        {
            Tracer.Info("Checking free space...", this);

            long freeSpace = freeSpaceProvider.GetFreeSpace();

            // Free space equal to the requirement passes; only a strict shortfall throws.
            if (freeSpace < sizeRequired)
            {
                // A null edition also takes this branch, because null differs from both Pro and
                // MSPV8, so it gets code 002. Pro and MSPV8 get 005 instead.
                if (licenseKeyEdition != LicenseKeyEdition.Pro && licenseKeyEdition != LicenseKeyEdition.MSPV8)
                {
                    // Insufficient space to backup...
                    // Please ensure you have sufficient free space equal to or greater than {ARG} before starting backup
                    throw new Exception("ALTERR_BACKUPPROVIDER_002" + "|^|" + StringUtilities.ConvertToSizeString(sizeRequired) +
                        "|^|" + StringUtilities.ConvertToSizeString(freeSpace));
                }
                else
                {
                    // Insufficient space for encrypted backup...
                    // Please ensure you have sufficient free space equal to or greater than {ARG} before starting an encrypted backup
                    throw new Exception("ALTERR_BACKUPPROVIDER_005" + "|^|" + StringUtilities.ConvertToSizeString(sizeRequired) +
                        "|^|" + StringUtilities.ConvertToSizeString(freeSpace));
                }
            }
        }

        public void CheckFreeSpace(List<string> backupFiles, Treatment.TreatmentType backupTreatment)
        {
            Tracer.Info("Checking free space for first-time backup...", this);

            // The requirement is estimated from the file list and treatment rather than passed in,
            // and a shortfall reports code 112 with required and free sizes.
            long sizeRequired = Estimate.StorageSpaceRequired(backupFiles, backupTreatment);

            long freeSpace = freeSpaceProvider.GetFreeSpace();

            if (freeSpace < sizeRequired)
            {
                // Insufficient space to backup...
                // Please ensure you have sufficient free space equal to or greater than {ARG} before starting backup
                throw new Exception("ALTERR_BACKUPPROVIDER_112" + "|^|" + StringUtilities.ConvertToSizeString(sizeRequired) +
                    "|^|" + StringUtilities.ConvertToSizeString(freeSpace));
            }
        }

        /// <summary>
        /// Order matters: files are initialised first, then compared with the previous backup, then
        /// wrapped in the entry, and finally summed. encKeyCheckValue serves as the password, where
        /// only its emptiness matters, and as the entry's ECHash.
        /// </summary>
        public BackupHistory SetUpNewBackupHistoryEntry(
                List<BackupSourceFile> backupSourcePaths,
                List<KeyValuePair<string, string>> additionalExclusions,
                IBackupHistoryManager backupHistoryManager,
                Job currentJob,
                DateTime versionTime,
                SnapshotResult snapshotResult,
                string snapshotMetadata,
                string encKeyCheckValue,
                string hostName,
                HostOperatingSystemType hostOperatingSystem,
                string productVersion,
                string virtualMachineHardwareVersion,
                string timezoneId,
                int timezoneOffset,
                VirtualMachineState? machineState = null,
                CdpBackupHistoryType cdpBackupHistoryType = CdpBackupHistoryType.FileLevelBackup,
                BackupHistoryConsistencyType vssConsistencyType = BackupHistoryConsistencyType.Unknown,
                string configurationVersion = null
        )
        {
            MethodBase methodInfo = MethodBase.GetCurrentMethod();
            Log(methodInfo, "Set new backup history entry...");

            List<BackupFile> backupFilesV5 = InitialiseBackupFiles(backupSourcePaths, currentJob.OperationTimeUtc, versionTime);

            // Hyper-V handling is chosen from the job's host type, not from the host operating
            // system argument.
            PopulateBackupFileProperties(
                backupHistoryManager,
                backupFilesV5,
                additionalExclusions,
                encKeyCheckValue,
                currentJob.HostType == HostType.HyperV,
                hostOperatingSystem,
                machineState);

            // Now construct backup history entry object

            BackupHistory historyEntry = new BackupHistory(currentJob.OperationTimeUtc, versionTime)
            {
                ClusterID = currentJob.ClusterId,
                ClusterName = "",
                HostID = currentJob.HostId,
                HostName = hostName,
                HostType = currentJob.HostType,
                VirtualMachineID = currentJob.VirtualMachineSystemId,
                VirtualMachineName = currentJob.VmName,
                BackupResult = BaseResult.InProgress,
                ManualBackup = currentJob.TriggerType == TriggerType.Manual,
                FirstBackup = (previousSuccessfulBackupEntry == null),
                Files = backupFilesV5.ToList(),
                FileCount = backupFilesV5.Count,
                ECHash = (string.IsNullOrEmpty(encKeyCheckValue) ? "" : encKeyCheckValue),
                VssResult = snapshotResult,
                GuestOsRestoreExtraInfo = snapshotMetadata,
                ProductVersion = productVersion,
                HostOperatingSystem = hostOperatingSystem,
                VirtualMachineHardwareVersion = virtualMachineHardwareVersion,
                BackupVersionFormat = BackupVersionFormatMapper.LatestBackupVersionFormat,
                TimezoneId = timezoneId,
                TimezoneOffset = timezoneOffset,
                ConfigurationVersion = configurationVersion,
                FinalSize = 0,
                TransmittedSize = 0,
                DeltaSize = 0,
                ActiveDuration = TimeSpan.Zero,
                TotalDuration = TimeSpan.Zero,
                EndTime = Lannoto.Common.Core.Constants.MinValueUtc,
                Verification = BackupVerificationStatus.NotVerified,
                Maintained = false,
                ErrorMessageEncoded = string.Empty,
                CdpBackupHistoryType = cdpBackupHistoryType,
                ConsistencyType = vssConsistencyType,
                PreviousSetSnapshotSystemId = previousSuccessfulBackupEntry?.CurrentSetSnapshotSystemId
            };

            // Fills Changes and OriginalSize from the files just populated.
            CalculateBackupHistoryOriginalSize(historyEntry);

            return historyEntry;
        }

        /// <summary>
        /// Resets both totals, then counts only Modified files. For example, if only files of 10
        /// and 20 bytes are Modified, Changes becomes 2 and OriginalSize 30.
        /// </summary>
        public void CalculateBackupHistoryOriginalSize(BackupHistory historyEntry)
        {
            historyEntry.Changes = 0;
            historyEntry.OriginalSize = 0;

            var backupFiles = historyEntry.Files.Where(backupFile => backupFile.Modified);

            foreach (var backupFile in backupFiles)
            {
                historyEntry.Changes++;
                historyEntry.OriginalSize += backupFile.OriginalSize;
            }
        }

        /// <summary>
        /// An ISO file is excluded when ISO backup is off or the file is missing; other files, and
        /// ISOs that pass, go to the shared rules. Hyper-V checks the source path, other hosts the
        /// platform path.
        /// </summary>
        public bool IsBackupFileExcluded(BackupFile backupFile, bool isHyperV)
        {
            if (SourceFileTypes.IsIsoFile(backupFile.SourceFilePath))
            {
                if (!virtualMachine.BackupSettings.BackupIsos || !FileOp.Exists(backupFile.SourceFilePath))
                {
                    return true;
                }
            }

            return SourceFileHelpers.IsBackupFileExcluded(
                virtualMachine,
                isHyperV ? backupFile.SourceFilePath : backupFile.PlatformFilePath);
        }

        /// <summary>
        /// False when no previous successful backup exists; any difference in the stored hash,
        /// including empty versus non-empty, counts as a change.
        /// </summary>
        public bool CheckEcHashChange(string newEcHash)
        {
            return previousSuccessfulBackupEntry != null && previousSuccessfulBackupEntry.ECHash != newEcHash;
        }

        /// <summary>
        /// Reflects files processed by PopulateBackupFileProperties, so it is only meaningful after
        /// SetUpNewBackupHistoryEntry has run.
        /// </summary>
        public bool CheckTreatmentChange()
        {
            return detectedChangeInTreatment;
        }

        /// <summary>
        /// Uses the name as a folder holding a same-named .vmdk, e.g. "disk1" joined with
        /// "disk1.vmdk".
        /// </summary>
        public string GetVmdkPath(string fileName)
        {
            return Paths.Combine(fileName, fileName + ".vmdk");
        }

        public void DeleteBackupFolder(string vmBackupLocation)
        {
            try
            {
                Log(MethodBase.GetCurrentMethod(), "Deleting: " + vmBackupLocation);

                // Any failure is wrapped in code 003 with the path as its argument and the
                // original exception kept as the inner exception.
                FolderOp.Delete(vmBackupLocation, null);
            }
            catch (Exception exc)
            {
                // Unable to delete local copy of backup...
                throw new Exception("ALTERR_BACKUPPROVIDER_003" + "|^|" + vmBackupLocation, exc);
            }
        }
    }
}
