using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.MessageToApp;
using Lannoto.Contracts.Data.Controllers.EventArgs;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.OffsiteServer;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.Streams;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.Files;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.OffsiteServer.Clients.Monitoring;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.Interfaces.Providers.Monitoring;
using Lannoto.Contracts.Library.Encryption;
using Lannoto.Contracts.MessageToHostAgent.MessageBodies;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.DataTransfer.Dedup;
using Lannoto.Resources.Strings;
using System.Reflection;

namespace Lannoto.Providers.ControllersV7.Helpers
{
    /// <summary>
    /// Builds the backup history entry for one virtual machine at one backup location. The
    /// comparison state (previous successful entry, its restore file list and the treatment-change
    /// flag) lives on the instance, so one instance serves one backup run.
    /// </summary>
    public class BackupProvider : IBackupProvider
    {
        private readonly IBackupPathProviderV7 backupPathProviderV7;
        private readonly IPathTimestampProvider pathTimestampProvider;
        private readonly IDriveProvider driveProvider;

        /// <summary>
        /// Null object pattern for log provider.
        /// 
        /// If null logProvider is given, then BlankLogProvider object is provided instead, 
        /// that does nothing when trying to log.
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// We no longer depend directly on following parameters but we still track all of this for the host for v5
        /// </summary>
        private readonly VirtualMachine virtualMachine;
        private readonly BackupLocation backupLocation;

        #region Private Fields
        /// <summary>
        /// Null when there is no earlier successful backup. SetUpNewBackupHistoryEntry reads it
        /// both for FirstBackup and for matching each file.
        /// </summary>
        private BackupHistory previousSuccessfulBackupEntry;
        /// <summary>
        /// Assigned only in GetAndPrepareBackupData, together with previousSuccessfulBackupEntry.
        /// Setting the entry through the property alone leaves this list unset, and the per-file
        /// lookup then has no list to search.
        /// </summary>
        private IEnumerable<BackupFile> previousSuccessfulBackupRestoreFileList;
        /// <summary>
        /// Only ever set to true in this class. Once one file's encryption differs from the
        /// previous backup, CheckTreatmentChange keeps reporting it for the rest of this instance's
        /// life.
        /// </summary>
        private bool detectedChangeInTreatment;
        #endregion

        #region Public Properties
        public BackupHistory PreviousSuccessfulBackupEntry
        {
            get { return previousSuccessfulBackupEntry; }
            set { previousSuccessfulBackupEntry = value; }
        }
        #endregion

        /// <summary>
        /// Implement constructor for traditional properties
        /// </summary>
        /// <param name="backupPathProviderV7"></param>
        /// <param name="driveProvider"></param>
        /// <param name="pathTimestampProvider"></param>
        /// <param name="profileFolderProvider"></param>
        /// <param name="logProvider"></param>
        /// <param name="virtualMachine"></param>
        /// <param name="backupLocation"></param>
        public BackupProvider(IBackupPathProviderV7 backupPathProviderV7, IDriveProvider driveProvider, IPathTimestampProvider pathTimestampProvider, IProfileFolderProvider profileFolderProvider, ILogProvider logProvider, VirtualMachine virtualMachine, BackupLocation backupLocation)
        {
            // Later logging calls are unconditional, so a missing log provider is swapped for one
            // that does nothing.
            this.logProvider = logProvider ?? new BlankLogProvider();
            this.backupPathProviderV7 = backupPathProviderV7;
            this.pathTimestampProvider = pathTimestampProvider;
            this.virtualMachine = virtualMachine;
            this.backupLocation = backupLocation;
            this.driveProvider = driveProvider;
        }

        #region Private Methods

        protected void Log(string methodName, string message)
        {
            logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), methodName), message);
        }
        /// <summary>
        /// Set the treatment options for the backup file
        /// </summary>
        /// <param name="backupFile"></param>
        /// <param name="encPassword"></param>
        private void SetTreatmentOptions(BackupFile backupFile, string encPassword)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Setting treatment options...");
            Log(methodName, "VM compression setting = " + virtualMachine.BackupSettings.UseCompression);
            Log(methodName, "VM encryption setting = " + virtualMachine.BackupSettings.UseEncryption);
            Log(methodName, "Default treatment = " + DefaultTreatments.DefaultLocalTreatment(backupFile.SourceFilePath));

            // Based on machine options
            if (virtualMachine.BackupSettings.UseCompression)
            {
                // The VM settings give the base treatment. For example, compression on and
                // encryption off gives VMCompressed.
                backupFile.Treatment = (virtualMachine.BackupSettings.UseEncryption ?
                    Treatment.TreatmentType.VMCompressedEncrypted :
                    Treatment.TreatmentType.VMCompressed);
            }
            else
            {
                backupFile.Treatment = (virtualMachine.BackupSettings.UseEncryption ?
                    Treatment.TreatmentType.VMEncrypted :
                    Treatment.TreatmentType.Plaintext);
            }

            // Add compression from default treatment
            if (Treatment.IsCompressed(DefaultTreatments.DefaultLocalTreatment(backupFile.SourceFilePath)))
            {
                backupFile.Treatment = Treatment.AddCompression(backupFile.Treatment);
            }

            // Add encryption from default treatment
            if (Treatment.IsEncrypted(DefaultTreatments.DefaultLocalTreatment(backupFile.SourceFilePath)))
            {
                backupFile.Treatment = Treatment.AddEncryption(backupFile.Treatment);
            }

            // Throw if we are encrypted but failed to get the password 
            if (Treatment.IsEncrypted(backupFile.Treatment) && string.IsNullOrEmpty(encPassword))
            {
                throw new Exception("ALTERR_BACKUPPROVIDER_001");
            }

            Log(methodName, "Set treatment as: " + backupFile.Treatment);
        }

        /// <summary>
        /// The big daddy - populate data for the backup files
        /// </summary>
        /// <param name="backupHistoryManager"></param>
        /// <param name="backupFiles"></param>
        /// <param name="additionalExclusions"></param>
        private void PopulateBackupFileProperties(IBackupHistoryManager backupHistoryManager, IEnumerable<BackupFile> backupFiles, List<KeyValuePair<string, string>> additionalExclusions, string encPassword, bool isHyperV, HostOperatingSystemType osHost, VirtualMachineState? machineState)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, "Populating backup file properties");

            // The config entry is skipped here because InitialiseBackupFiles already set its key,
            // sizes, treatment and Modified flag.
            foreach (BackupFile backupFile in backupFiles.Where(file => (file.Key != FileAndFolderNames.ConfigPath)))
            {
                logProvider.StartRegion(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Processing: " + backupFile.SourceFilePath);

                try
                {
                    BackupFile previousBackupFile = null;
                    // Get the previous version of this file
                    if (previousSuccessfulBackupEntry != null)
                    {
                        // Paths match case-insensitively, so the same file with a different letter
                        // case still counts as previously backed up.
                        previousBackupFile = previousSuccessfulBackupRestoreFileList.FirstOrDefault(file => file.SourceFilePath.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase));
                    }

                    Log(MethodBase.GetCurrentMethod().Name, "Checking first backup property and treatments...");
                    if (previousBackupFile != null)
                    {
                        // Previous timestamp, change id and capacity are carried forward so the
                        // later transfer can compare against the earlier version.
                        Log(MethodBase.GetCurrentMethod().Name, "File existed in previous backup with version timestamp: " + previousBackupFile.VersionTimestamp.ToLongDateString() + " " + previousBackupFile.VersionTimestamp.ToLongTimeString());
                        backupFile.PreviousTimestamp = previousBackupFile.VersionTimestamp;
                        backupFile.PreviousChangeId = previousBackupFile.ChangeId;
                        backupFile.PreviousVersionFileSize = previousBackupFile.OriginalDiskCapacity;
                    }

                    // Is this the first backup? (file will be full backup)
                    if (previousBackupFile == null)
                    {
                        // A file with no earlier copy starts its chain at sequence number 1 and
                        // must be sent in full.
                        Log(MethodBase.GetCurrentMethod().Name, "Setting file full backup reason to FIRST");
                        backupFile.FullBackupReason = FullBackupReason.First;
                        backupFile.SequenceNumber = 1;
                    }

                    backupFile.CbtStatus = BackupCbtStatus.NotAttempted;

                    // Evaluate the treatment of the file
                    SetTreatmentOptions(backupFile, encPassword);

                    // Has the treatment changed between full backups in encryption? (relates to backup history)
                    if (previousBackupFile != null && Treatment.IsEncrypted(backupFile.Treatment) != Treatment.IsEncrypted(previousBackupFile.Treatment))
                    {
                        Log(methodName, "Detected change in encryption treatment!");
                        detectedChangeInTreatment = true;
                    }
                    else if (previousBackupFile != null && Treatment.IsCompressed(backupFile.Treatment) != Treatment.IsCompressed(previousBackupFile.Treatment))
                    {
                        Log(methodName, "Detected change in compression treatment, without change in encryption treatment!");
                        backupFile.FullBackupReason = FullBackupReason.CompressionMismatch;
                    }
                    else if (previousBackupFile != null && previousSuccessfulBackupEntry != null && previousSuccessfulBackupEntry.Label == "V4MIGRATED")
                    {
                        Log(methodName, "Detected upgrade to V5 - next backup will be a full backup");
                        backupFile.FullBackupReason = FullBackupReason.V4MigratedUpgrade;
                    }

                    backupFile.BackupFileName = Paths.GetFileName(backupFile.SourceFilePath);
                    // The directory identifier is cleared for all non-config files; only the
                    // config entry keeps one.
                    backupFile.DirectoryIdentifier = null;

                    // Is this file excluded by type 
                    if (IsBackupFileExcluded(backupFile, isHyperV))
                    {
                        Log(methodName, "File excluded");
                        backupFile.Excluded = true;
                        backupFile.FullBackupReason = FullBackupReason.None; // no need to back this file up at all
                    }
                    // Is this file additionally excluded by machine selection override 
                    else if (additionalExclusions.Any(excludedFilePair => excludedFilePair.Value.Equals(backupFile.SourceFilePath, StringComparison.OrdinalIgnoreCase)))
                    {
                        Log(methodName, "File additionally excluded");
                        backupFile.Excluded = true;
                        backupFile.FullBackupReason = FullBackupReason.None; // no need to back this file up at all
                    }
                    // else not excluded - we must now populate the other attributes of this file that we couldn't do until we knew if the file was needing excluded or not.
                    else
                    {
                        // Assume this file is modified at this time - we will reconfirm when we're about to back it up later
                        backupFile.Modified = true;
                        // Non-Hyper-V files keep the size reported by discovery in
                        // InitialiseBackupFiles.
                        if (isHyperV)
                        {
                            // Windows2016 and newer hosts read the size from the disk header.
                            // Every other Hyper-V host measures size through the VSS path.
                            if (osHost >= HostOperatingSystemType.Windows2016)
                            {
                                if (SourceFileTypes.IsFileHyperVDisk(backupFile.VssFilePath))
                                {
                                    this.PopulateHyperv2016FileSize(backupFile, machineState);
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
                    }

                    // Only files that are not marked modified keep the previous version timestamp.
                    // Modified files keep the new version time set in InitialiseBackupFiles.
                    if (backupFile.Modified == false && previousBackupFile != null)
                    {
                        backupFile.VersionTimestamp = previousBackupFile.VersionTimestamp;
                    }

                }
                finally
                {
                    logProvider.EndRegion(logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Ending processing for backup file: " + backupFile.SourceFilePath);
                }
            }
        }

        /// <summary>
        /// Populates info for a hyper-v 2016 file. If the machine is off we get the VHDGUID as well.
        /// </summary>
        /// <param name="backupFile"></param>
        private void PopulateHyperv2016FileSize(BackupFile backupFile, VirtualMachineState? machineState)
        {
            string methodName = MethodBase.GetCurrentMethod().Name;
            Log(methodName, String.Format("Getting VHD properties for file {0}", backupFile.VssFilePath));
            long virtualHardDiskSize;
            int bockSize;
            VirtualDiskStream.VhdSectorSize sectorSize;
            Guid vhdGuid;
            // The size read from the disk header is the virtual disk size, not the file length.
            // OriginalDiskCapacity is set to the same value so the next backup sees it as
            // PreviousVersionFileSize.
            VirtualDiskStream.GetDiskProperties(backupFile.VssFilePath, out virtualHardDiskSize, out bockSize, out sectorSize, out vhdGuid, logProvider);
            backupFile.OriginalSize = virtualHardDiskSize;
            backupFile.OriginalDiskCapacity = backupFile.OriginalSize;
            backupFile.VHDBlockSize = bockSize;
            backupFile.VHDSectorSize = (int)sectorSize;
            
            // we'll get the vhd guid also if the machine is off.
            if(machineState.HasValue && machineState.Value == VirtualMachineState.Off)
            {
                backupFile.VHDIdentifier = vhdGuid.ToString();
            }
            else
            {
                backupFile.VHDIdentifier = String.Empty;
            }
            Log(methodName, String.Format("Finished getting VHD properties for file {0}", backupFile.VssFilePath));
        }

        /// <summary>
        /// Helper function to generate initial backup file details
        /// </summary>
        /// <param name="backupSourcePaths">Output of discovery</param>
        /// <param name="operationTime">Operation timestamp</param>
        /// <param name="versionTime">Version timestamp</param>
        private List<BackupFile> InitialiseBackupFiles(IEnumerable<BackupSourceFile> backupSourcePaths, DateTime operationTime, DateTime versionTime)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Initialising backup files");
            var backupFiles = new List<BackupFile>();

            foreach (BackupSourceFile sourceFile in backupSourcePaths)
            {
                // Every entry starts with FullBackupReason None and the given timestamps.
                // PopulateBackupFileProperties then decides which files need a backup.
                var backupFile = new BackupFile(pathTimestampProvider)
                {
				    SourceFilePath = sourceFile.SourcePath,
				    PlatformFilePath = sourceFile.PlatformPath,
				    VssFilePath = sourceFile.VssPath,
				    FullBackupReason = FullBackupReason.None, // Assume file does not need backup, set later
				    OperationTimestamp = operationTime,
				    VersionTimestamp = versionTime,
                    AutoRecoverFile = sourceFile.AutoRecoveryFile,
                    Key = sourceFile.Key,
                    OriginalSize = sourceFile.DiskCapacity,
                    OriginalDiskCapacity = sourceFile.DiskCapacity,
                    ChangeId = sourceFile.ChangeId ?? String.Empty
                };
			
                // The config file entry is forced to Modified and Updated so it is always counted
                // in Changes. Its original, final, delta and transmitted sizes are all the config
                // file size. For example, a 4,000-byte config file gives 4,000 for all four.
                if (sourceFile.IsVmwareConfigFile)
                {
                    backupFile.Key = FileAndFolderNames.ConfigPath;
                    backupFile.BackupFileName = FileAndFolderNames.ConfigFile;
                    backupFile.DirectoryIdentifier = sourceFile.VmwareConfigFile.DirectoryIdentifier;
                    backupFile.OriginalSize = sourceFile.VmwareConfigFile.Size;
                    backupFile.FinalSize = sourceFile.VmwareConfigFile.Size;
                    backupFile.DeltaSize = sourceFile.VmwareConfigFile.Size;
                    backupFile.TransmittedSize = sourceFile.VmwareConfigFile.Size;
                    backupFile.Treatment = Treatment.TreatmentType.Plaintext;
                    backupFile.Modified = true;
                    backupFile.Updated = true;
                    // This repeats the VM-settings part of SetTreatmentOptions because config
                    // entries never go through that method. No compression or encryption is added
                    // from the default treatment here.
                    if (virtualMachine.BackupSettings.UseCompression)
                    {
                        backupFile.Treatment = (virtualMachine.BackupSettings.UseEncryption ?
                          Treatment.TreatmentType.VMCompressedEncrypted :
                          Treatment.TreatmentType.VMCompressed);
                    }
                    else
                    {
                        backupFile.Treatment = (virtualMachine.BackupSettings.UseEncryption ?
                        Treatment.TreatmentType.VMEncrypted :
                        Treatment.TreatmentType.Plaintext);
                    }
                    
                }

                Log(MethodBase.GetCurrentMethod().Name, "Adding: " + backupFile.SourceFilePath);

                backupFiles.Add(backupFile);
            }

            return backupFiles;
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Get the latest successful backup ("History" to use same terminology as the backup history controller)
        /// and cache it. Call this once per start-up from GUI, once per VM backup invocation.
        /// </summary>
        /// <returns></returns>
        public void GetAndPrepareBackupData(IBackupHistoryManager backupHistoryManager, bool createIfNecessary)
        {
            try
            {
                backupHistoryManager.GetOrCreateBackupData(createIfNecessary);

                // Only the single newest succeeded entry is fetched. No entry means the next
                // backup is treated as a first backup.
                previousSuccessfulBackupEntry = backupHistoryManager.GetLatestHistoryEntries(1, BaseResult.Succeeded, true).FirstOrDefault();

                if (previousSuccessfulBackupEntry != null)
                {
                    Log(MethodBase.GetCurrentMethod().Name, "Managed to get previous successful backup: OTS = " + previousSuccessfulBackupEntry.OperationTimestamp.ToLongDateString() + " " + previousSuccessfulBackupEntry.OperationTimestamp.ToLongTimeString());
                    Log(MethodBase.GetCurrentMethod().Name, "Managed to get previous successful backup: VTS = " + previousSuccessfulBackupEntry.VersionTimestamp.ToLongDateString() + " " + previousSuccessfulBackupEntry.VersionTimestamp.ToLongTimeString());
                    previousSuccessfulBackupRestoreFileList = backupHistoryManager.GetRestoreFileList(previousSuccessfulBackupEntry);
                    Log(MethodBase.GetCurrentMethod().Name, "Restore file list contains: " + previousSuccessfulBackupRestoreFileList.Count() + " files");
                }
                else
                {
                    Log(MethodBase.GetCurrentMethod().Name, "NO PREVIOUS SUCCESSFUL BACKUPS");
                    previousSuccessfulBackupRestoreFileList = null;
                }
            }
            catch (Exception ex)
            {
                // "as" yields null for any other exception type, so "?." makes the comparison
                // false. Such exceptions reach the bare throw, which keeps the original stack.
                if (((System.Runtime.InteropServices.ExternalException)(ex as System.Data.SQLite.SQLiteException))?.ErrorCode == (int)System.Data.SQLite.SQLiteErrorCode.NotADb)
                {
                    // A file that is not a valid SQLite database is reported under its own error
                    // code instead of the raw SQLite error.
                    throw new Exception("ALTERR_BACKUPPROVIDER_004");
                }
                
                throw;
            }
        }

        /// <summary>
        /// Basic check of space to avoid disk full corruption
        /// </summary>
        /// <param name="sizeRequired">Size in bytes for space required</param>
        public void CheckFreeSpace(long sizeRequired)
        {
            long totalSpace;
			var freeSpace = driveProvider.GetFreeSpace(backupLocation, out totalSpace);

            Log(MethodBase.GetCurrentMethod().Name, "Basic free space checks...");

            // Free space exactly equal to the requirement passes; only a strict shortfall throws.
            if (freeSpace < sizeRequired)
            {
                // The message format is code|^|required|^|free, with both sizes as readable
                // strings.
                throw new Exception("ALTERR_BACKUPPROVIDER_002|^|" + StringUtilities.ConvertToSizeString(sizeRequired) + "|^|" + StringUtilities.ConvertToSizeString(freeSpace));
            }
        }

        /// <summary>
        /// First time dumb growth estimate ; to be deprecated once we have the online client size functionality later in the first backup itself we estimate min 50% compression. if it's encrypted we expect no compression - we typically see even higher compression but better safe than sorry.
        /// </summary>
        /// <param name="backupFiles"></param>
        public void CheckFreeSpace(List<string> backupFiles, Treatment.TreatmentType backupTreatment)
        {
            long totalSpace;
            var freeSpace = driveProvider.GetFreeSpace(backupLocation, out totalSpace);

            Log(MethodBase.GetCurrentMethod().Name, "Basic first time free space checks...");

            // 5,368,709,120 bytes is 5 × 1024³, a fixed overhead added before any file size.
            long sizeRequired = 5368709120; // 5GB overheads

            // Estimate the size we need
            foreach (string backupFile in backupFiles)
            {
                // A compressed treatment counts each file at half its size, with integer
                // division rounding down. For example, two 40 GB files under a compressed
                // treatment need 5 + 20 + 20 = 45 GB free. Uncompressed they need
                // 85 GB.
                if (!Treatment.IsCompressed(backupTreatment))
                {
                    sizeRequired += FileOp.GetFileSize(backupFile, true);
                }
                else
                {
                    sizeRequired += FileOp.GetFileSize(backupFile, true) / 2; // assume 50% compressibility
                }
            }

            if (freeSpace < sizeRequired)
            {
                throw new Exception("ALTERR_BACKUPPROVIDER_112|^|" + StringUtilities.ConvertToSizeString(sizeRequired) + "|^|" + StringUtilities.ConvertToSizeString(freeSpace));
            }
        }

        /// <summary>
        /// Perform steps for resetting backup data to prepare for a new backup. 
        /// </summary>
        /// <param name="backupSourcePaths"></param>
        /// <param name="additionalExclusions"></param>
        /// <param name="backupHistoryManager"></param>
        /// <param name="currentJob"></param>
        /// <param name="versionTime"></param>
        /// <param name="snapshotResult"></param>
        /// <param name="snapshotMetadata"></param>
        /// <param name="encKeyCheckValue"></param>
        /// <returns></returns>
        public BackupHistory SetUpNewBackupHistoryEntry(List<BackupSourceFile> backupSourcePaths, List<KeyValuePair<string, string>> additionalExclusions, IBackupHistoryManager backupHistoryManager, Job currentJob, DateTime versionTime, SnapshotResult snapshotResult, string snapshotMetadata, string encKeyCheckValue, string hostName, HostOperatingSystemType hostOperatingSystem, string productVersion, string virtualMachineHardwareVersion, string timezoneId, int timezoneOffset, VirtualMachineState? machineState=null)
        {
            Log(MethodBase.GetCurrentMethod().Name, "Set new backup history entry...");
            // Order matters here. Files must exist before their properties are populated, and the
            // history entry must hold the populated list before its original size is calculated.
            var backupFiles = InitialiseBackupFiles(backupSourcePaths, currentJob.OperationTime, versionTime);
            // The encryption key check value is what is passed as the password. When it is null or
            // empty, any file that ends up encrypted makes SetTreatmentOptions throw.
            PopulateBackupFileProperties(backupHistoryManager, backupFiles, additionalExclusions, encKeyCheckValue, currentJob.HostType == HostType.HyperV, hostOperatingSystem, machineState);
            BackupHistory backupHistoryEntry =
                new BackupHistory(currentJob.OperationTime, versionTime)
                {
                    ClusterID = currentJob.ClusterId,
                    ClusterName = "",
                    HostID = currentJob.HostId,
                    HostName = hostName,
                    HostType = currentJob.HostType,
                    VirtualMachineID = currentJob.VirtualMachineSystemId,
                    VirtualMachineName = currentJob.VmName,
                    BackupResult = BaseResult.InProgress,
                    ManualBackup = (currentJob.TriggerType == TriggerType.OnDemand),
                    FirstBackup = previousSuccessfulBackupEntry == null,
                    Files = backupFiles.ToList(),
                    FileCount = backupFiles.Count,             
                    ECHash = string.IsNullOrEmpty(encKeyCheckValue) ? "" : encKeyCheckValue,
                    VssResult = snapshotResult,
                    GuestOsRestoreExtraInfo = snapshotMetadata,
                    ProductVersion = productVersion,
                    HostOperatingSystem = hostOperatingSystem,
                    VirtualMachineHardwareVersion = virtualMachineHardwareVersion,
                    BackupVersionFormat = BackupVersionFormat.Version5,
                    TimezoneId = timezoneId,
                    TimezoneOffset = timezoneOffset,
                    FinalSize = 0,
                    TransmittedSize = 0,
                    DeltaSize = 0,
                    ActiveDuration = default(TimeSpan),
                    TotalDuration = default(TimeSpan),
                    EndTime = DateTime.MinValue,
                    Verification = BackupVerificationStatus.NotVerified,
                    Maintained = false,
                    ErrorMessageEncoded = "",
                };

            // Calculate overall original size - backup files do this themselves as they're added above
            // based on their special semantics w.r.t. 'Modified', 'Excluded' etc, we can't rely on the 
            // Files list just being the ones NOT excluded and then just doing a total count or else
            // we can't tell the difference between a backup with NO changes and a backup where that check 
            // hasn't happened yet
            CalculateBackupHistoryOriginalSize(backupHistoryEntry);

            return backupHistoryEntry;
        }

        /// <summary>
        /// Given the current files array that supports incremental status 'changes'
        /// as spoon feeding to offsites, calculate the original size and change 
        /// count for the history entry
        /// </summary>
        /// <param name="historyEntry"></param>
        public void CalculateBackupHistoryOriginalSize(BackupHistory historyEntry)
        {
            // Both totals are reset first, so calling this again after files change does not
            // double count.
            historyEntry.Changes = 0;
            historyEntry.OriginalSize = 0;

            // Only Modified files count. For example, files of 10 GB (modified), 2 GB (excluded,
            // not modified) and a modified config file of 4 KB give Changes = 2 and an
            // OriginalSize of 10 GB plus 4 KB.
            foreach (var backupFile in historyEntry.Files.Where(backupFile => backupFile.Modified))
			{
			    historyEntry.Changes++;
			    historyEntry.OriginalSize += backupFile.OriginalSize;
			}
        }

        /// <summary>
        /// Determines whether at file must be backup based on file size, treatment and prior file modification timestamp
        /// </summary>
        /// <param name="backupFile">File to check</param>
        /// <returns></returns>
        public bool IsBackupFileExcluded(BackupFile backupFile, bool isHyperV)
        {
            // Are we ISO backup crazy 
            if (SourceFileTypes.IsIsoFile(backupFile.SourceFilePath))
            {
                // ISO files are excluded when ISO backup is off or the file is missing at its
                // source path. Otherwise they still go through the general exclusion rules below.
                if (!virtualMachine.BackupSettings.BackupIsos || !FileOp.Exists(backupFile.SourceFilePath))
                {
                    return true;
                }
            }

            // Hyper-V exclusions are matched on the source path; other hosts are matched on the
            // platform path.
            return SourceFileTypes.IsBackupFileExcluded(virtualMachine, isHyperV ? backupFile.SourceFilePath : backupFile.PlatformFilePath);
        }

        /// <summary>
        /// Obtain status on the change of the encryption key for this backup
        /// </summary>
        /// <param name="newEcHash"></param>
        /// <returns></returns>
        public bool CheckEcHashChange(string newEcHash)
        {
            // Returns false when there is no previous backup. Otherwise this is an exact,
            // case-sensitive string comparison, so a null value and an empty string count as
            // different.
            return (previousSuccessfulBackupEntry != null && previousSuccessfulBackupEntry.ECHash != newEcHash);
        }

        public bool CheckTreatmentChange()
        {
            return detectedChangeInTreatment;
        }

        public string GetVmdkPath(string fileName)
        {
            // Joins the name with itself plus ".vmdk", giving a file of that name inside a folder
            // of the same name.
            return Paths.Combine(fileName, fileName + ".vmdk");
        }

        /// <summary>
        /// Checks to see if this folder has an in progress folder lock
        /// </summary>
        /// <param name="vmBackupLocation"></param>
        /// <returns></returns>
        public bool CheckFolderHealth(string vmBackupLocation)
        {
            // Returns true if either the database file or its locked variant exists in the folder.
            if (FileOp.Exists(Paths.Combine(vmBackupLocation, backupPathProviderV7.BackupDataDbFileName)) || FileOp.Exists(Paths.Combine(vmBackupLocation, backupPathProviderV7.BackupDataDbLockedFileName)))
            {
                return true;
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Deletes a backup folder alone
        /// </summary>
        /// <param name="vmBackupLocation"></param>
        /// <returns></returns>
        public void DeleteBackupFolder(string vmBackupLocation)
        {
            try
            {
                Log(MethodBase.GetCurrentMethod().Name, "Deleting: " + vmBackupLocation);
                FolderOp.Delete(vmBackupLocation);
            }
            catch (Exception ex)
            {
                // The folder path is appended to the error code, and the original exception is
                // kept as the inner exception.
                throw new Exception("ALTERR_BACKUPPROVIDER_003|^|" + vmBackupLocation, ex);
            }
        }
    }
}
