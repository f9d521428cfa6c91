/*
 * Prepares and describes one backup run for a single virtual machine. GetAndPrepareBackupData
 * opens the backup database and loads the latest successful history entry together with its
 * restore file list. SetUpNewBackupHistoryEntry then turns the source paths into BackupFile
 * objects and matches each one against that earlier list to fill in previous-version data,
 * treatment, exclusion and size. It finally wraps them in a new BackupHistory whose totals are
 * summed from the modified files. The previous entry, its file list and the treatment-change flag
 * are fields kept on the instance, so GetAndPrepareBackupData must run before
 * SetUpNewBackupHistoryEntry, and CheckEcHashChange and CheckTreatmentChange give meaningful
 * answers only after both. Free-space checks, folder health checks and folder deletion work on
 * their own, using the drive provider, the backup location and the path provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Lannoto.Base.IO;
using Lannoto.Base.Utilities.String;
using Lannoto.Base.VirtualDisks;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Pipeline;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Resources.Strings;
using System.Reflection;
using Lannoto.Base.Utilities.SourceFileTypes;

namespace Lannoto.Providers.Controllers.Helpers
{
    public class BackupProviderV7 : IBackupProvider
    {
        private readonly IBackupPathProviderV7 _backupPathProvider;
        /// <summary>
        /// Handed to every BackupFile created in InitialiseBackupFiles.
        /// </summary>
        private readonly IPathTimestampProvider pathTimestampProvider;
        private readonly IDriveProvider driveProvider;
        private readonly ILogProvider logProvider;
        /// <summary>
        /// Its BackupSettings decide compression, encryption, ISO inclusion and exclusion rules for
        /// every file.
        /// </summary>
        private readonly VirtualMachine virtualMachine;
        /// <summary>
        /// The target whose free space both CheckFreeSpace overloads query.
        /// </summary>
        private readonly BackupLocation backupLocation;

        /// <summary>
        /// Most recent successful history entry, or null when there is none; null makes every file
        /// a first backup and sets FirstBackup on the new entry.
        /// </summary>
        private BackupHistory previousSuccessfulBackupEntry;

        /// <summary>
        /// Setting this replaces only the entry; the restore file list that
        /// PopulateBackupFileProperties searches is assigned only by GetAndPrepareBackupData.
        /// </summary>
        public BackupHistory PreviousSuccessfulBackupEntry
        {
            get => previousSuccessfulBackupEntry;
            set => previousSuccessfulBackupEntry = value;
        }

        /// <summary>
        /// Files of the previous successful backup, searched by source path without regard to case;
        /// null when there is no previous entry.
        /// </summary>
        private IEnumerable<BackupFile> previousSuccessfulBackupRestoreFileList;
        /// <summary>
        /// Becomes true once any file's encryption state differs from its previous version; nothing
        /// in this class sets it back to false.
        /// </summary>
        private bool detectedChangeInTreatment;

        public BackupProviderV7(IBackupPathProviderV7 backupPathProvider,
            IDriveProvider driveProvider,
            IPathTimestampProvider pathTimestampProvider,
            IProfileFolderProvider profileFolderProvider,
            ILogProvider logProvider,
            VirtualMachine virtualMachine, BackupLocation backupLocation)
        {
            // Falling back to BlankLogProvider lets every Log and region call run without null
            // checks.
            this.logProvider = logProvider ?? new BlankLogProvider();
            _backupPathProvider = backupPathProvider;
            this.pathTimestampProvider = pathTimestampProvider;
            this.virtualMachine = virtualMachine;
            this.backupLocation = backupLocation;
            this.driveProvider = driveProvider;
        }

        protected void Log(MethodBase methodBase, string message)
        {
            logProvider.Trace(this, methodBase, message);
        }

        /// <summary>
        /// Builds the file's treatment in two stages: first from the VM settings (compression gives
        /// XZ, encryption gives AES256, both are combined with a bitwise OR), then from the default
        /// local treatment for the file's path. That second stage can only add compression or
        /// encryption, never remove it. For example, with both VM settings off but a default
        /// treatment that is encrypted, the result is Plaintext with encryption added.
        /// </summary>
        private void SetTreatmentOptions(BackupFile backupFile
            , string encPassword)
        {
            var mb = MethodBase.GetCurrentMethod();
            Log(mb, "Setting treatment options...");
            Log(mb, $"VM compression setting = {virtualMachine.BackupSettings.UseCompression}");
            Log(mb, $"VM encryption setting = {virtualMachine.BackupSettings.UseEncryption}");
            Log(mb, $"Default treatment = {DefaultTreatments.DefaultLocalTreatment(backupFile.SourceFilePath)}");
            if (virtualMachine.BackupSettings.UseCompression)
            {
                backupFile.Treatment =
                    virtualMachine.BackupSettings.UseEncryption
                    ? Treatment.TreatmentType.XZ | Treatment.TreatmentType.AES256
                    : Treatment.TreatmentType.XZ;
            }
            else
            {
                backupFile.Treatment =
                    virtualMachine.BackupSettings.UseEncryption
                    ? Treatment.TreatmentType.AES256
                    : Treatment.TreatmentType.Plaintext;
            }
            if (Treatment.IsCompressed(DefaultTreatments.DefaultLocalTreatment(backupFile.SourceFilePath)))
            {
                backupFile.Treatment = Treatment.AddCompression(backupFile.Treatment);
            }
            if (Treatment.IsEncrypted(DefaultTreatments.DefaultLocalTreatment(backupFile.SourceFilePath)))
            {
                backupFile.Treatment = Treatment.AddEncryption(backupFile.Treatment);
            }
            // Checked after both stages so that encryption coming from either the VM settings or
            // the file-type default needs a non-empty password.
            if (Treatment.IsEncrypted(backupFile.Treatment)
                && string.IsNullOrEmpty(encPassword))
            {
                throw new Exception("ALTERR_BACKUPPROVIDER_001");
            }
            Log(mb, $"Set treatment as: {backupFile.Treatment}");
        }

        /// <summary>
        /// Fills each BackupFile using the earlier restore list and the VM settings; encPassword is
        /// used only for the encryption precondition in SetTreatmentOptions.
        /// </summary>
        private void PopulateBackupFileProperties(IBackupHistoryManager backupHistoryManager,
            IEnumerable<BackupFile> backupFiles
            , List<KeyValuePair<string, string>> additionalExclusions
            , string encPassword
            , bool isHyperV
            , HostOperatingSystemType osHost
            , VirtualMachineState? machineState
            , IConfigurationProvider configProvider = null)
        {
            var mb = MethodBase.GetCurrentMethod();
            Log(mb, "Populating backup file properties");

            // The VMware config entry is skipped because InitialiseBackupFiles has already set its
            // sizes, treatment and flags.
            foreach (var backupFile in backupFiles.Where(file => file.Key != FileAndFolderNames.ConfigPath))
            {
                logProvider.StartRegion(logProvider.GetTypeMethodLabel(GetType().Name, mb.Name), $"Processing: {backupFile.SourceFilePath}");
                try
                {
                    BackupFile previousBackupFile = null;
                    // Only runs when a previous entry exists; GetAndPrepareBackupData sets the
                    // restore list at the same time, so the list is not null here.
                    if (previousSuccessfulBackupEntry != null)
                    {
                        previousBackupFile = previousSuccessfulBackupRestoreFileList.FirstOrDefault(file => file.SourceFilePath.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase));
                    }

                    Log(mb, "Checking first backup property and treatments...");
                    // Carries the previous version's timestamp, change id, capacity and
                    // file-system id so the new version can be compared against it.
                    if (previousBackupFile != null)
                    {
                        Log(mb, $"File existed in previous backup with version timestamp: {previousBackupFile.VersionTimestamp.ToLongDateString()} {previousBackupFile.VersionTimestamp.ToLongTimeString()}");
                        backupFile.PreviousTimestamp = previousBackupFile.VersionTimestamp;
                        backupFile.PreviousChangeId = previousBackupFile.ChangeId;
                        backupFile.PreviousVersionFileSize = previousBackupFile.OriginalDiskCapacity;
                        backupFile.PreviousFileSystemId = previousBackupFile.CurrentFileSystemId;
                    }
                    // A file with no match in the previous backup starts a new chain: reason First
                    // and sequence number 1.
                    if (previousBackupFile == null)
                    {
                        Log(mb, "Setting file full backup reason to FIRST");
                        backupFile.FullBackupReason = FullBackupReason.First;
                        backupFile.SequenceNumber = 1;
                    }

                    backupFile.CbtStatus = BackupCbtStatus.Unset;

                    SetTreatmentOptions(backupFile
                        , encPassword);

                    // Only one branch applies. An encryption change just raises the instance flag
                    // and leaves FullBackupReason as it is. A compression-only change marks this
                    // file CompressionChanged. Otherwise a previous entry labelled "V4MIGRATED"
                    // forces MigrationV4ToV5.
                    if (previousBackupFile != null
                        && Treatment.IsEncrypted(backupFile.Treatment) != Treatment.IsEncrypted(previousBackupFile.Treatment))
                    {
                        Log(mb, "Detected change in encryption treatment!");
                        detectedChangeInTreatment = true;
                    }
                    else if (previousBackupFile != null
                             && Treatment.IsCompressed(backupFile.Treatment) != Treatment.IsCompressed(previousBackupFile.Treatment))
                    {
                        Log(mb, "Detected change in compression treatment, without change in encryption treatment!");
                        backupFile.FullBackupReason = FullBackupReason.CompressionChanged;
                    }
                    else if (previousBackupFile != null
                             && previousSuccessfulBackupEntry != null
                             && previousSuccessfulBackupEntry.Label == "V4MIGRATED")
                    {
                        Log(mb, "Detected upgrade to V5 - next backup will be a full backup");
                        backupFile.FullBackupReason = FullBackupReason.MigrationV4ToV5;
                    }

                    //Other properties
                    backupFile.BackupFileName = Paths.GetFileName(backupFile.SourceFilePath);
                    backupFile.DirectoryIdentifier = null; // reset the directory identifier since we don't know if the files are within a directory yet or not

                    // Exclusion resets FullBackupReason to Unset, overriding First or
                    // CompressionChanged set above.
                    if (IsBackupFileExcluded(backupFile, isHyperV))
                    {
                        Log(mb, "File excluded");
                        backupFile.Excluded = true;
                        backupFile.FullBackupReason = FullBackupReason.Unset; //equivalent of not being in the list for a full backup
                    }
                    else if (additionalExclusions.Any(excludedFilePair => excludedFilePair.Value.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase)))
                    {
                        Log(mb, "File additionally excluded");
                        backupFile.Excluded = true;
                        backupFile.FullBackupReason = FullBackupReason.Unset; //equivalent of not being in the list for a full backup
                    }
                    else
                    {
                        // Only included files are marked Modified. Sizes are recalculated only for
                        // Hyper-V; other hosts keep the DiskCapacity copied in
                        // InitialiseBackupFiles.
                        backupFile.Modified = true;
                        if (isHyperV)
                        {
                            // Relies on the enum ordering: values from the Windows 10/Server 2016
                            // entry up to, but not including, the ESXi entry count as newer
                            // Hyper-V hosts.
                            if (osHost >= HostOperatingSystemType.Microsoft_Windows_10_Server_2016
                                && osHost < HostOperatingSystemType.Microsoft_VMWare_ESXi)
                            {
                                // Virtual disks are measured through their VHD headers, other
                                // files by plain file size.
                                if (SourceFileTypes.IsFileHyperVDisk(backupFile.VssFilePath))
                                {
                                    PopulateHyperv2016FileSize(backupFile, machineState, configProvider);
                                }
                                else
                                {
                                    backupFile.OriginalSize = FileOp.GetFileSize(backupFile.VssFilePath, false);
                                }
                            }
                            else
                            {
                                // Hosts outside that range read the size through the VSS-specific
                                // call.
                                backupFile.OriginalSize = FileOp.GetFileSizeVss(backupFile.VssFilePath);
                            }
                        }
                    }
                    // In this method only the included branch sets Modified to true, so this
                    // mainly reaches excluded files that had a previous version. They keep the
                    // earlier version timestamp rather than the new one.
                    if (!backupFile.Modified
                        && previousBackupFile != null)
                    {
                        backupFile.VersionTimestamp = previousBackupFile.VersionTimestamp;
                    }
                }
                finally
                {
                    // Runs in finally so that the log region is closed even when
                    // SetTreatmentOptions throws.
                    logProvider.EndRegion(logProvider.GetTypeMethodLabel(GetType().Name, mb.Name),
                        $"Ending processing for backup file: {backupFile.SourceFilePath}");
                }
            }
        }

        /// <summary>
        /// Opens the disk with VhdStream, using the 512-byte disk type for legacy VHD files and the
        /// 4K type otherwise. It copies the stream length into both OriginalSize and
        /// OriginalDiskCapacity, along with block and sector size. The disk identifier is recorded
        /// only when the VM state is known and Running; a null or any other state gives an empty
        /// identifier.
        /// </summary>
        private void PopulateHyperv2016FileSize(BackupFile backupFile, VirtualMachineState? machineState, IConfigurationProvider configProvider)
        {
            var mb = MethodBase.GetCurrentMethod();
            Log(mb, $"Getting VHD properties for file {backupFile.VssFilePath}");
            using (var vhdStream = new VhdStream(false, backupFile.VssFilePath, true,
                SourceFileTypes.IsHyperVLegacyVHD(backupFile.VssFilePath) ? VhdStream.DiskType.Disk512 : VhdStream.DiskType.Disk4K))
            {
                backupFile.OriginalSize = vhdStream.Length;
                backupFile.OriginalDiskCapacity = vhdStream.Length;
                backupFile.VHDBlockSize = (int)vhdStream.BlockSize;
                backupFile.VHDSectorSize = (int)vhdStream.SectorSize;

                if (machineState.HasValue && machineState.Value == VirtualMachineState.Running)
                {
                    backupFile.VHDIdentifier = vhdStream.VirtualDiskId.ToString();
                }
                else
                {
                    backupFile.VHDIdentifier = string.Empty;
                }
            }

            Log(mb, $"Finished getting VHD properties for file {backupFile.VssFilePath}");
        }

        /// <summary>
        /// Creates one BackupFile per source path in input order, all stamped with the same
        /// operation and version times; a null ChangeId becomes an empty string.
        /// </summary>
        private List<BackupFile> InitialiseBackupFiles(IEnumerable<BackupSourceFile> backupSourcePaths
            , DateTime operationTime
            , DateTime versionTime)
        {
            Log(MethodBase.GetCurrentMethod(), "Initialising backup files");
            var backupFiles = new List<BackupFile>();
            foreach (var backupSourcePath in backupSourcePaths)
            {
                var backupFile = new BackupFile(pathTimestampProvider)
                {
                    SourceFilePath = backupSourcePath.SourcePath,
                    PlatformFilePath = backupSourcePath.PlatformPath,
                    VssFilePath = backupSourcePath.VssPath,
                    FullBackupReason = FullBackupReason.Unset,
                    OperationTimestamp = operationTime,
                    VersionTimestamp = versionTime,
                    AutoRecoverFile = backupSourcePath.AutoRecoveryFile,
                    Key = backupSourcePath.Key,
                    OriginalSize = backupSourcePath.DiskCapacity,
                    OriginalDiskCapacity = backupSourcePath.DiskCapacity,
                    ChangeId = backupSourcePath.ChangeId ?? ""
                };

                // The VMware config file gets the ConfigPath key, which makes
                // PopulateBackupFileProperties skip it. All four sizes equal the config file size,
                // and it is marked Modified and Updated up front. Its treatment comes only from
                // the VM settings, without the file-type default or the password check.
                if (backupSourcePath.IsVmwareConfigFile)
                {
                    backupFile.Key = FileAndFolderNames.ConfigPath;
                    backupFile.BackupFileName = FileAndFolderNames.ConfigFile;
                    backupFile.DirectoryIdentifier = backupSourcePath.VmwareConfigFile.DirectoryIdentifier;

                    backupFile.OriginalSize = backupSourcePath.VmwareConfigFile.Size;
                    backupFile.FinalSize = backupSourcePath.VmwareConfigFile.Size;
                    backupFile.DeltaSize = backupSourcePath.VmwareConfigFile.Size;
                    backupFile.TransmittedSize = backupSourcePath.VmwareConfigFile.Size;

                    backupFile.Treatment = Treatment.TreatmentType.Plaintext;
                    backupFile.Modified = true;
                    backupFile.Updated = true;

                    //compression and encryption settings
                    if (virtualMachine.BackupSettings.UseCompression)
                    {
                        backupFile.Treatment =
                            virtualMachine.BackupSettings.UseEncryption
                                ? Treatment.TreatmentType.XZ | Treatment.TreatmentType.AES256
                                : Treatment.TreatmentType.XZ;
                    }
                    else
                    {
                        backupFile.Treatment =
                            virtualMachine.BackupSettings.UseEncryption
                                ? Treatment.TreatmentType.AES256
                                : Treatment.TreatmentType.Plaintext;
                    }
                }
                
                Log(MethodBase.GetCurrentMethod(),$"Adding: {backupFile.SourceFilePath}");
                backupFiles.Add(backupFile);
            }
            return backupFiles;
        }

        /// <summary>
        /// Must run before SetUpNewBackupHistoryEntry because it sets the previous entry and
        /// restore list that the file matching reads. Only a SQLite error with code 26 is turned
        /// into ALTERR_BACKUPPROVIDER_004; other exceptions pass through unchanged.
        /// </summary>
        public void GetAndPrepareBackupData(IBackupHistoryManager backupHistoryManager, 
            bool createIfNecessary)
        {
            var mb = MethodBase.GetCurrentMethod();
            try
            {
                // get (or create) the database
                backupHistoryManager.GetOrCreateBackupData(createIfNecessary);

                // Takes at most one successful entry, so FirstOrDefault yields null on an empty
                // history.
                previousSuccessfulBackupEntry =
                    backupHistoryManager.GetLatestHistoryEntries(1, BaseResult.Success, true).FirstOrDefault();

                if (previousSuccessfulBackupEntry != null)
                {
                    Log(mb, $"Managed to get previous successful backup: OTS = {previousSuccessfulBackupEntry.OperationTimestamp.ToLongDateString()} {previousSuccessfulBackupEntry.OperationTimestamp.ToLongTimeString()}");
                    Log(mb, $"Managed to get previous successful backup: VTS = {previousSuccessfulBackupEntry.VersionTimestamp.ToLongDateString()} {previousSuccessfulBackupEntry.VersionTimestamp.ToLongTimeString()}");
                    previousSuccessfulBackupRestoreFileList =
                        backupHistoryManager.GetRestoreFileList(previousSuccessfulBackupEntry);
                    Log(mb, $"Restore file list contains: {previousSuccessfulBackupRestoreFileList.Count()} files");
                }
                else
                {
                    Log(mb, $"NO PREVIOUS SUCCESSFUL BACKUPS");
                    previousSuccessfulBackupRestoreFileList = null;
                }
            }
            catch (ExternalException ex) when (ex is System.Data.SQLite.SQLiteException sqlException &&
                                               sqlException.ErrorCode == 26) // NotADatabase == 26
            {
                throw new Exception("ALTERR_BACKUPPROVIDER_004");
            }
        }

        /// <summary>
        /// Compares current free space with the caller's figure. A shortfall throws
        /// ALTERR_BACKUPPROVIDER_005 for LightWeight or Evaluation editions and
        /// ALTERR_BACKUPPROVIDER_002 for all others (including a null edition). The message carries
        /// the code, the required size and the free size, separated by "|^|".
        /// </summary>
        public void CheckFreeSpace(long sizeRequired, LicenseKeyEdition? licenseKeyEdition)
        {
            var freeSpace = driveProvider.GetFreeSpace(backupLocation, out _);
            Log(MethodBase.GetCurrentMethod(),"Basic free space checks...");

            //Check if we have sufficient free space to do the backup and throw an error if we do not
            if (freeSpace < sizeRequired)
            {
                if (licenseKeyEdition is LicenseKeyEdition.LightWeight or LicenseKeyEdition.Evaluation)
                {
                    throw new Exception($"{nameof(LannotoErrorCodes.ALTERR_BACKUPPROVIDER_005)}|^|{StringUtilities.ConvertToSizeString(sizeRequired)}|^|{StringUtilities.ConvertToSizeString(freeSpace)}");
                }

                throw new Exception($"{nameof(LannotoErrorCodes.ALTERR_BACKUPPROVIDER_002)}|^|{StringUtilities.ConvertToSizeString(sizeRequired)}|^|{StringUtilities.ConvertToSizeString(freeSpace)}");
            }
        }

        /// <summary>
        /// Estimates the space a first backup needs as a fixed overhead plus each file's size,
        /// halved when the treatment is compressed. For example, two 10 GB files with compression
        /// need 5 + 5 + 5 = 15 GB. The halving uses integer division.
        /// </summary>
        public void CheckFreeSpace(List<string> backupFiles, Treatment.TreatmentType backupTreatment)
        {
            var freeSpace = driveProvider.GetFreeSpace(backupLocation, out _);
            Log(MethodBase.GetCurrentMethod(),"Basic first time free space checks...");
            const long baseHistoryFileOverhead = 5368709120L; // 5gb

            long total = baseHistoryFileOverhead;
            foreach (string file in backupFiles)
            {
                if (!Treatment.IsCompressed(backupTreatment))
                {
                    total += FileOp.GetFileSize(file, true);
                }
                else
                {
                    total += FileOp.GetFileSize(file, true) / 2;
                }
            }

            if (freeSpace < total)
            {
                throw new Exception($"{nameof(LannotoErrorCodes.ALTERR_BACKUPPROVIDER_112)}|^|{StringUtilities.ConvertToSizeString(total)}|^|{StringUtilities.ConvertToSizeString(freeSpace)}");
            }
        }

        /// <summary>
        /// Encryption treatment is checked against encKeyCheckValue, which is passed in the
        /// password position, so an encrypted treatment needs a non-empty check value. The entry
        /// starts with BackupResult Error and zero final, transmitted and delta sizes, which later
        /// processing is expected to update. Hyper-V handling is chosen from the job's HostType.
        /// </summary>
        public BackupHistory SetUpNewBackupHistoryEntry(List<BackupSourceFile> backupSourcePaths, List<KeyValuePair<string, string>> additionalExclusions, IBackupHistoryManager backupHistoryManager, Job currentJob,
            DateTime versionTime, SnapshotResult snapshotResult, string snapshotMetadata, string encKeyCheckValue, string hostName, HostOperatingSystemType hostOperatingSystem, string productVersion, string virtualMachineHardwareVersion, string timezoneId, int timezoneOffset,
            VirtualMachineState? machineState = null,
            CdpBackupHistoryType cdpBackupHistoryType = CdpBackupHistoryType.Normal, BackupHistoryConsistencyType vssConsistencyType = BackupHistoryConsistencyType.Unknown,
            IConfigurationProvider configProvider = null, string configurationVersion = null)
        {
            Log(MethodBase.GetCurrentMethod(), "Set new backup history entry...");
            
            // File initialisation must come before population, since population works on the list
            // built here.
            var backupFiles = InitialiseBackupFiles(backupSourcePaths, currentJob.OperationTime, versionTime);

            PopulateBackupFileProperties(backupHistoryManager, backupFiles, additionalExclusions, encKeyCheckValue,
                currentJob.HostType == HostType.Hyperv, hostOperatingSystem, machineState, configProvider);

            //Finalise the new backup history entry
            var backupHistoryEntry = new BackupHistory(currentJob.OperationTime, versionTime)
            {
                ClusterID = currentJob.ClusterId,
                ClusterName = "",
                HostID = currentJob.HostId,
                HostName = hostName,
                HostType = currentJob.HostType,
                VirtualMachineID = currentJob.VirtualMachineSystemId,
                VirtualMachineName = currentJob.VmName,
                BackupResult = BaseResult.Error,
                ManualBackup = currentJob.TriggerType == TriggerType.Manual,
                FirstBackup = (previousSuccessfulBackupEntry == null),
                Files = backupFiles.ToList(),
                FileCount = backupFiles.Count,
                ECHash = string.IsNullOrEmpty(encKeyCheckValue) ? "" : encKeyCheckValue,
                VssResult = snapshotResult,
                GuestOsRestoreExtraInfo = snapshotMetadata,
                ProductVersion = productVersion,
                HostOperatingSystem = hostOperatingSystem,
                VirtualMachineHardwareVersion = virtualMachineHardwareVersion,
                BackupVersionFormat = BackupVersionFormat.Version2,
                TimezoneId = timezoneId,
                TimezoneOffset = timezoneOffset,
                ConfigurationVersion = configurationVersion,

                FinalSize = 0, // calculated during processing
                TransmittedSize = 0, // calculated during processing
                DeltaSize = 0, // calculated during processing
                ActiveDuration = new TimeSpan(),
                TotalDuration = new TimeSpan(),
                EndTime = DateTime.MinValue,
                Verification = BackupVerificationStatus.Unknown,
                Maintained = false,
                ErrorMessageEncoded = "",
                CdpBackupHistoryType = cdpBackupHistoryType,
                ConsistencyType = vssConsistencyType,

                PreviousSetSnapshotSystemId = previousSuccessfulBackupEntry?.CurrentSetSnapshotSystemId
            };
            
            // Changes and OriginalSize are computed after Files is assigned because they are
            // summed from that list.
            CalculateBackupHistoryOriginalSize(backupHistoryEntry);
            return backupHistoryEntry;
        }

        /// <summary>
        /// Resets both totals and then counts only Modified files. For example, three files where
        /// two are modified with sizes 40 and 60 give Changes 2 and OriginalSize 100. Calling it
        /// again gives the same result rather than doubling.
        /// </summary>
        public void CalculateBackupHistoryOriginalSize(BackupHistory historyEntry)
        {
            historyEntry.Changes = 0;
            historyEntry.OriginalSize = 0;
                
            foreach(var backupFile in historyEntry.Files.Where(backupFile => backupFile.Modified))
            {
                historyEntry.Changes++;
                historyEntry.OriginalSize += backupFile.OriginalSize;
            }
        }
        
        /// <summary>
        /// An ISO file is excluded when ISO backup is off or the file is missing at its source
        /// path. Otherwise the decision goes to the shared helper, which is given the source path
        /// for Hyper-V and the platform path for other hosts.
        /// </summary>
        public bool IsBackupFileExcluded(BackupFile backupFile, bool isHyperV)
        {
            if(SourceFileTypes.IsIsoFile(backupFile.SourceFilePath))
            {
                if (!virtualMachine.BackupSettings.BackupIsos || FileOp.Exists(backupFile.SourceFilePath) == false)
                {
                    return true;
                }
            }
            
            return SourceFileHelpers.IsBackupFileExcluded(virtualMachine, isHyperV ? backupFile.SourceFilePath : backupFile.PlatformFilePath );
        }

        /// <summary>
        /// Returns false when there is no previous successful backup; otherwise it does an ordinal
        /// comparison of the stored and new values, so a change in case counts as a change.
        /// </summary>
        public bool CheckEcHashChange(string newEcHash)
        {
            return (previousSuccessfulBackupEntry != null && previousSuccessfulBackupEntry.ECHash != newEcHash);
        }

        /// <summary>
        /// Reports whether PopulateBackupFileProperties saw an encryption change on any file during
        /// this instance's lifetime.
        /// </summary>
        public bool CheckTreatmentChange()
        {
            return detectedChangeInTreatment;
        }

        /// <summary>
        /// The name serves as both folder and file base: "disk1" gives Combine("disk1",
        /// "disk1.vmdk").
        /// </summary>
        public string GetVmdkPath(string fileName)
        {
            return Paths.Combine(fileName, fileName + ".vmdk");
        }

        public bool CheckFolderHealth(string vmBackupLocation)
            //Checks if the folder exists with the databases in it - if the folder exists without the db, 
            //then we're dealing with a corrupt folder, even if the files are in there
        {
            // Either the normal database file or its locked variant is enough for the folder to
            // count as healthy.
            if(FileOp.Exists(Paths.Combine(vmBackupLocation, _backupPathProvider.BackupDataDbFileName))
               || FileOp.Exists(Paths.Combine(vmBackupLocation, _backupPathProvider.BackupDataDbLockedFileName)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Any failure is rethrown as ALTERR_BACKUPPROVIDER_003 carrying the folder path, with the
        /// original exception kept as the inner exception.
        /// </summary>
        public void DeleteBackupFolder(string vmBackupLocation)
        {
            try
            {
                Log(MethodBase.GetCurrentMethod(), $"Deleting: {vmBackupLocation}");
                FolderOp.Delete(vmBackupLocation);
            }
            catch (Exception ex)
            {
                throw new Exception($"{nameof(LannotoErrorCodes.ALTERR_BACKUPPROVIDER_003)}|^|{vmBackupLocation}", ex);
            }
        }
    }
}
