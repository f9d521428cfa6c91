/*
 * Runs one primary backup job on top of the BaseController sequence. PreOperations checks the
 * license and that a backup location is configured. MainOperations turns the current configuration
 * and the machine's disks into BackupParameters and hands them to a Windows agent controller,
 * whose result entry becomes this job's result. The encryption settings and location read at the
 * start are kept in fields, and after the run they are compared with the configuration as it
 * stands then: a change marks the result unavailable and keeps the first-backup flag set. After
 * the run, FinaliseOperations records the result and may report storage history, pending entries
 * and free space to the CMC client, persist the start-from-scratch flag and mark versions for
 * deletion by retention.
 */
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using static Lannoto.PhysicalBackup.Common.Paths;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Data.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Contracts.Mappers;
using Lannoto.PhysicalBackup.Providers.Config;
using Lannoto.PhysicalBackup.Providers.ResultStore;
using Lannoto.PhysicalBackup.Providers.StorageHistory;
using Lannoto.PhysicalBackup.Providers.Licensing;
using Lannoto.WindowsAgent.Common;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.WindowsAgent.Contracts.Data.Hardware;
using static Lannoto.WindowsAgent.Contracts.Data.Hardware.FileSystem;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Factory;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lannoto.PhysicalBackup.Providers.CmcClient;
using StartFromScratchEventHandler = System.EventHandler<Lannoto.PhysicalBackup.Contracts.Data.SfsEventArgs>;
using Lannoto.PhysicalBackup.Resources.Strings;
using Lannoto.Common.Error;
using System.IO;

namespace Lannoto.PhysicalBackup.Controllers
{
    public class BackupController : BaseController
    {
        /// <summary>
        /// Passed to the result store with the entry, to record whether the job was started by the
        /// schedule.
        /// </summary>
        private readonly bool scheduledBackup;
        /// <summary>
        /// Snapshot taken in MainOperations; FinaliseOperations compares it with the configuration
        /// read after the run to detect changes made while the backup ran.
        /// </summary>
        private bool currentEncryptPrimaryBackupsState;
        private string currentEncryptionKey;
        /// <summary>
        /// Null until MainOperations creates it, so OnAbort and FinaliseOperations check for null
        /// before using it.
        /// </summary>
        private IController winAgentController;
        /// <summary>
        /// Set in MainOperations; it stays null if the job failed before that point, which makes
        /// InsertStorageHistoryEntry and SendFreeSpaceAlert return without doing anything.
        /// </summary>
        private LocationDetails backupLocationDetails;
        /// <summary>
        /// Static, so every instance raises the handler that was passed to the most recently
        /// constructed controller.
        /// </summary>
        private static event StartFromScratchEventHandler StartFromScratchDetectedEvent;
        public BackupController(Guid jobId, IResultStore resultStore, bool scheduledBackup, ITraceSource logger, EventHandler<JobProgress> updateProgressEvent, StartFromScratchEventHandler startFromScratchDetectedEvent, CancellationToken cancellationToken)
            : base(jobId, resultStore, logger, updateProgressEvent, cancellationToken, JobOperationTypes.Backup)
        {
            this.scheduledBackup = scheduledBackup;
            StartFromScratchDetectedEvent = startFromScratchDetectedEvent;
        }

        /// <summary>
        /// Both checks store the error as JSON in DbErrorText before throwing, so the catch in Run
        /// keeps that text instead of replacing it with the exception message. The queued progress
        /// is sent only after both checks pass.
        /// </summary>
        protected override void PreOperations()
        {
            LicensingProvider licensingInstance = LicensingProvider.GetInstance();
            if (!licensingInstance.IsLicenseValid())
            {
                log.Error($"Backup job could not start. License not valid.", this);
                LannotoError error = new LannotoError("APB_ERROR_BACKUPINVALIDLICENSE", typeof(CoreServiceStrings));
                resultEntry.DbErrorText = error.ErrorInfo.ToJsonString();
                throw error;
            }
            ConfigProvider configInstance = ConfigProvider.GetInstance();
            IConfigFile configFile = configInstance.GetCurrentConfig();
            BackupSettings backupSettings = configFile.GetBackupSettings();
            if (String.IsNullOrWhiteSpace(backupSettings.BackupLocationDetails.Path))
            {
                log.Error($"Backup job could not start. Backup location not set.", this);
                LannotoError error = new LannotoError("APB_ERROR_BACKUPLOCATIONNOTSET", typeof(CoreServiceStrings));
                resultEntry.DbErrorText = error.ErrorInfo.ToJsonString();
                throw error;
            }
            SendQueuedProgress();
        }

        /// <summary>
        /// The entry returned by the agent's Run replaces the failed entry created in the base
        /// constructor, so any exception before that call leaves the result Failed.
        /// </summary>
        protected override void MainOperations()
        {
            WindowsAgent.Factory.Providers providers = GetWindowsAgentProviderFactory();
            ConfigProvider configInstance = ConfigProvider.GetInstance();
            IConfigFile configFile = configInstance.GetCurrentConfig();
            Dictionary<PhysicalDisk, List<VolumeDetails>> disksAndVolumes = providers.GetDisksAndVolumes(log);
            Tuple<List<int>, List<string>> drivesToBackupAndVolumesToExclude = GetDrivesToBackup(disksAndVolumes, configFile);
            List<int> disks = drivesToBackupAndVolumesToExclude.Item1;
            List<string> volumesToExclude = drivesToBackupAndVolumesToExclude.Item2;
            BackupSettings backupSettings = configFile.GetBackupSettings();
            backupLocationDetails = backupSettings.BackupLocationDetails;
            WindowsAgentLocation backupLocation = new WindowsAgentLocation(backupLocationDetails);
            EncryptionKey encryptionKey = null;
            // A key object is built only when encryption is turned on and a key is set; otherwise
            // the backup runs with a null key.
            if (backupSettings.EncryptPrimaryBackups && !String.IsNullOrEmpty(backupSettings.EncryptionKey))
                encryptionKey = WindowsAgent.Common.EncryptionHelpers.CreateEncryptionKey(backupSettings.EncryptionKey);

            // Stored even when encryption is off, so a key entered during the run still counts as
            // a change afterwards.
            currentEncryptionKey = backupSettings.EncryptionKey;
            currentEncryptPrimaryBackupsState = backupSettings.EncryptPrimaryBackups;
            int retentionDays = -1; // No retention
            if (backupSettings.RetentionPolicy)
                retentionDays = backupSettings.RetentionDays;

            SystemSettings systemSettings = configFile.GetSystemSettings();
            BackupParameters backupParameters = new BackupParameters()
            {
                DiskIndexes = disks,
                EncryptionKey = encryptionKey,
                ExcludedVolumes = volumesToExclude,
                RetentionDays = retentionDays,
                EnforceFullScan = false,
                EnforceFullBackup = false,
                IsFirstBackup = systemSettings.IsFirstPrimaryBackup
            };
            IStore sblStore = providers.GetSblStoreProvider(backupLocation, log);
            WindowsAgent.Factory.Providers.ControllerType controllerType = WindowsAgent.Factory.Providers.ControllerType.Backup;
            winAgentController = providers.GetController(jobId, controllerType, backupParameters, sblStore, log, cancellationToken);

            // Agent progress is forwarded through BaseController.ProgressUpdate, which also resets
            // the heartbeat; the handler is removed again in FinaliseOperations.
            winAgentController.ProgressReport += ProgressUpdate;

            // A cancellation requested before this point ran OnAbort while winAgentController was
            // still null, so the abort is repeated here on the new controller before Run.
            if (cancellationToken.IsCancellationRequested)
            {
                winAgentController.Abort();
            }

            resultEntry = winAgentController.Run();
        }

        protected override void PostOperations()
        {
            // Not implemented for backups
        }

        protected override void FinaliseOperations()
        {
            // SuccessWithWarnings counts as success for every follow-up step below.
            bool isSuccess = resultEntry.Result == ResultType.Success || resultEntry.Result == ResultType.SuccessWithWarnings;
            UnavailableReason unavailableReason = UnavailableReason.Available;

            // Check if the any config was changed during backup
            ConfigProvider configInstance = ConfigProvider.GetInstance();
            IConfigFile configFile = configInstance.GetCurrentConfig();
            BackupSettings backupSettings = configFile.GetBackupSettings();
            // A failed result keeps Available; only a successful one is checked against settings
            // changed during the run.
            if (isSuccess)
            {
                unavailableReason = GetUnavailableReason(backupSettings);
            }

            resultStore.Open();
            resultStore.AddResultEntry(resultEntry, scheduledBackup, JobOperationTypes.Backup, backupLocationDetails, unavailableReason);

            if (winAgentController != null)
            {
                winAgentController.ProgressReport -= ProgressUpdate;
            }

            // The first-backup flag is cleared only when the run succeeded and the key, the
            // encryption switch and the location all match the values from the start, so after any
            // such change the next backup is again treated as the first.
            if (isSuccess
                && currentEncryptionKey == backupSettings.EncryptionKey
                && currentEncryptPrimaryBackupsState == backupSettings.EncryptPrimaryBackups
                && !LocationDetailsHelpers.IsChanged(backupLocationDetails, backupSettings.BackupLocationDetails))
            {
                configFile.GetSystemSettings().IsFirstPrimaryBackup = false;
                configInstance.UpdateSettings(configFile, true);
                log.Info("Updated IsFirstPrimaryBackup flag.", this);
            }

            // Storage history and CMC sync run only when the machine is registered; a failed
            // backup still syncs pending entries but adds no storage history entry.
            if (CmcClientProvider.IsRegistered())
            {
                if (isSuccess)
                    InsertStorageHistoryEntry();

                SendCmcUpdates();
            }

            // Start-from-scratch handling and retention apply only when the agent returned a
            // BackupResultEntry; the base call that disposes the heartbeat timer comes last.
            if (resultEntry.GetType() == typeof(BackupResultEntry))
            {
                CheckForStartFromScratch();

                FlagOldVersions();
            }
            base.FinaliseOperations();
        }

        /// <summary>
        /// The location check comes first and wins over any encryption change. The two encryption
        /// switches are ORed, so if encryption was on at the start or is on now the result is
        /// EncrpytionKeyChanged even with the same key. Example: same location, encryption off at
        /// start and now, equal key text gives Available.
        /// </summary>
        private UnavailableReason GetUnavailableReason(BackupSettings backupSettings)
        {
            if (LocationDetailsHelpers.IsChanged(backupLocationDetails, backupSettings.BackupLocationDetails))
            {
                return UnavailableReason.BackupLocationChanged;
            }

            bool encryptPrimaryBackupsState = currentEncryptPrimaryBackupsState | backupSettings.EncryptPrimaryBackups;
            if (encryptPrimaryBackupsState || (currentEncryptionKey != backupSettings.EncryptionKey))
            {
                return UnavailableReason.EncrpytionKeyChanged;
            }

            return UnavailableReason.Available;
        }

        /// <summary>
        /// Passes the versions the agent selected for deletion by retention to the result store
        /// provider.
        /// </summary>
        private void FlagOldVersions()
        {
            if (resultEntry.GetType() == typeof(BackupResultEntry))
            {
                BackupResultEntry backupResultEntry = (BackupResultEntry)resultEntry;
                ResultStoreProvider resultStoreInstance = ResultStoreProvider.GetInstance();
                resultStoreInstance.UpdateDeletedResultEntriesByRetention(backupResultEntry.VersionToDelete);
            }
        }

        /// <summary>
        /// The flag is written to the configuration after every backup that reaches this point, so
        /// a run without start-from-scratch clears a flag left by an earlier one; only a detection
        /// raises the event, marked for the primary location.
        /// </summary>
        private void CheckForStartFromScratch()
        {
            ConfigProvider configInstance = ConfigProvider.GetInstance();
            IConfigFile configFile = configInstance.GetCurrentConfig();
            SystemSettings systemSettings = configFile.GetSystemSettings();

            if ((resultEntry as BackupResultEntry).StartFromScratchDetected)
            {
                systemSettings.IsPrimaryStartFromScratchDetected = true;
                configInstance.UpdateSettings(configFile, true);
                SfsEventArgs sfsEventArgs = new SfsEventArgs()
                {
                    IsPrimaryBackupLocation = true
                };
                StartFromScratchDetectedEvent(this, sfsEventArgs);
            }
            else
            {
                systemSettings.IsPrimaryStartFromScratchDetected = false;
                configInstance.UpdateSettings(configFile, true);
            }
        }

        /// <summary>
        /// Called only after success. If the store cannot be initialised because of a
        /// StartFromScratchException, no entry is written; if only the size query fails, the entry
        /// is still written with size 0 next to the original size from the result.
        /// </summary>
        private void InsertStorageHistoryEntry()
        {
            if (backupLocationDetails == null)
            {
                return;
            }

            WindowsAgent.Factory.Providers providers = GetWindowsAgentProviderFactory();
            WindowsAgentLocation backupLocation = new WindowsAgentLocation(backupLocationDetails);
            IStore sblStore = providers.GetSblStoreProvider(backupLocation, log);
            try
            {
                sblStore.Init(false, true);
            }
            catch (StartFromScratchException e)
            {
                log.Error($"Backup location not found.", e);
                return;
            }

            long size = 0;
            try
            {
                size = sblStore.GetBackupLocationSize();
            }
            catch (Exception ex)
            {
                log.Error("Failed to get backup location size.", ex);
            }

            StorageHistoryProvider storageHistoryInstance = StorageHistoryProvider.GetInstance();
            BackupLocationTypeBrief locationType = BackupLocationTypeBriefMapper.ToBackupLocationTypeBrief(backupLocationDetails.LocationType);
            long originalSize = (resultEntry as BackupResultEntry).OriginalSize;
            storageHistoryInstance.InsertStorageEntry(resultEntry.OperationTimeStamp, backupLocationDetails.GetCombinedFullPath(), locationType, size, originalSize);
        }

        /// <summary>
        /// Pending storage, operation and billing entries and the free space alert are sent only
        /// when SyncData returns true.
        /// </summary>
        private void SendCmcUpdates()
        {
            CmcClientProvider cmcClientInstance = CmcClientProvider.GetInstance();
            bool dataSync = cmcClientInstance.Infrastructure.SyncData();
            if (dataSync)
            {
                cmcClientInstance.Reporting.SendPendingStorageHistoryEntries();
                cmcClientInstance.Reporting.SendPendingOperationHistoryEntries();
                cmcClientInstance.Billing.SendPendingSubscriptionUsageEntries();
                SendFreeSpaceAlert();
            }
        }

        /// <summary>
        /// Looks up the location's id in storage history and sends the free and total bytes of the
        /// drive holding the path; the path goes through LongPaths.Fix first, and nothing is sent
        /// when GetFreeSpace returns false. The unsigned byte counts are cast to long for the
        /// alert.
        /// </summary>
        public void SendFreeSpaceAlert()
        {
            if (backupLocationDetails == null)
            {
                return;
            }

            log.Info("Checking free space left on backup location...", this);

            StorageHistoryProvider storageHistoryInstance = StorageHistoryProvider.GetInstance();
            BackupLocationTypeBrief locationType = BackupLocationTypeBriefMapper.ToBackupLocationTypeBrief(backupLocationDetails.LocationType);
            Guid locationId = storageHistoryInstance.GetBackupLocationId(backupLocationDetails.Path, locationType);

            ulong freeBytesAvailable, totalNumberOfBytes, totalNumberOfFreeBytes;
            if (FreeSpaceHelpers.GetFreeSpace(LongPaths.Fix(backupLocationDetails.Path), out freeBytesAvailable, out totalNumberOfBytes, out totalNumberOfFreeBytes, log, this))
            {
                PhysicalServerFreeSpaceAlertBrief freeSpaceAlert = new PhysicalServerFreeSpaceAlertBrief()
                {
                    LocationId = locationId.ToString(),
                    LocationName = backupLocationDetails.Path,
                    FreeDriveSpace = (long)freeBytesAvailable,
                    TotalDriveSpace = (long)totalNumberOfBytes
                };

                CmcClientProvider.GetInstance().Reporting.SendFreeSpaceAlert(freeSpaceAlert);
            }
        }

        /// <summary>
        /// Runs from the cancellation registration in the base constructor, possibly before
        /// MainOperations has created the controller, hence the null-conditional call.
        /// </summary>
        protected override void OnAbort()
        {
            winAgentController?.Abort();
        }

        /// <summary>
        /// Returns the indexes of disks to back up and the volume names to exclude on them. A
        /// volume whose file system is neither NTFS nor ReFS is excluded before the other checks,
        /// so it never disqualifies its disk; a spanned, removable or network volume drops the
        /// whole disk. Example with BackupAllDisks: disk 0 holds C: (NTFS), a FAT32 volume and D:
        /// holding the local backup location; FAT32 and D: are excluded, C: is counted, so disk 0
        /// is added with both exclusions.
        /// </summary>
        private Tuple<List<int>, List<string>> GetDrivesToBackup(Dictionary<PhysicalDisk, List<VolumeDetails>> disks, IConfigFile configFile)
        {
            ProtectedDisks protectedDisks = configFile.GetProtectedDisks();
            List<string> diskNameProtected = protectedDisks.DisksToBackup;
            LocationDetails backupLocationDetailsConfig = configFile.GetBackupSettings().BackupLocationDetails;
            List<int> disksToBackup = new List<int>();
            List<string> volumesToExclude = new List<string>();
            foreach (KeyValuePair<PhysicalDisk, List<VolumeDetails>> disk in disks)
            {
                bool containsProtectedVolumes = false;
                int diskIndex = Convert.ToInt32(disk.Key.Index);
                List<VolumeDetails> volumes = disk.Value;
                bool isDiskSupported = true;
                List<string> tempExcludedVolumes = new List<string>();
                foreach (VolumeDetails volume in volumes)
                {
                    bool isVolumeFsTypeSupported = volume.FileSystemType == FileSystemType.NTFS ||
                        volume.FileSystemType == FileSystemType.ReFS;
                    // A volume without a logical drive is not treated as removable or network.
                    bool isRemovableOrNetwork = null != volume.LogicalDrive &&
                        volume.LogicalDrive.DriveTypeId != WindowsAgent.Contracts.Data.Hardware.DriveTypes.LocalDisk;

                    if (!isVolumeFsTypeSupported)
                    {
                        string fullVolumeName = volume.VolumeName;
                        tempExcludedVolumes.Add(fullVolumeName);
                        log.Warn($"Volume {volume.VolumeName} {volume.DriveLetter} with file " +
                            $"system {volume.FileSystemType} is not supported and will be skipped for this backup.", this);
                        continue;
                    }

                    if (volume.IsSpannedVolume || isRemovableOrNetwork)
                    {
                        isDiskSupported = false;
                        break;
                    }

                    // The volume holding the backup location is excluded; the loop then goes on, so
                    // volumes after it on the disk are still checked.
                    if (null != volume.LogicalDrive &&
                        backupLocationDetailsConfig.LocationType == WindowsAgent.Contracts.Data.LocationType.Local &&
                        volume.LogicalDrive.VolumeSerialNumber == backupLocationDetailsConfig.VolumeId)
                    {
                        string fullVolumeName = volume.VolumeName;
                        tempExcludedVolumes.Add(fullVolumeName);
                        log.Warn($"Volume {volume.LogicalDrive.Name} ({fullVolumeName}) contains the configured backup location and will be skipped for this backup.", this);
                        continue;
                    }
                }
                if (!isDiskSupported)
                {
                    log.Warn($"Disk {diskIndex} is not supported and will be skipped for this backup.", this);
                    continue;
                }

                // Only volumes that have a logical drive and are not already excluded count, so a
                // disk whose remaining volumes all lack a logical drive is not backed up.
                if (protectedDisks.BackupAllDisks)
                {
                    // Add the order index of the disk to the list of disks for the backup process to understand what to backup.
                    int legacyBackupCount = volumes.Count(v => !tempExcludedVolumes.Contains(v.VolumeName) && v.LogicalDrive != null);
                    if (legacyBackupCount > 0)
                    {
                        disksToBackup.Add(diskIndex);
                        containsProtectedVolumes = true;
                    }
                }
                else
                {
                    // A volume name listed in DisksToBackup adds its disk once; unlisted volumes
                    // are excluded only if they have a drive letter, so unlettered ones are left
                    // to the backup process.
                    foreach (VolumeDetails volume in volumes)
                    {
                        string fullVolumeName = volume.VolumeName;
                        if (tempExcludedVolumes.Contains(fullVolumeName))
                            continue;
                        if (diskNameProtected.Contains(fullVolumeName)) // User selected this volume to backup
                        {
                            if (!disksToBackup.Contains(diskIndex))
                            {
                                // Add only once the disk to the list of disks for the backup process, because
                                // the backup process can back up multiple volumes in each disk
                                disksToBackup.Add(diskIndex);
                            }
                            containsProtectedVolumes = true;
                        }
                        else
                        {
                            // Exclude only volumes that are mapped (which means it has drive letter)
                            if (!string.IsNullOrEmpty(volume.DriveLetter))
                            {
                                tempExcludedVolumes.Add(fullVolumeName);
                            }
                        }
                    }
                }

                // Exclusions found on a disk that was not selected are dropped, since nothing on
                // that disk is backed up.
                if (containsProtectedVolumes)
                {
                    // This disk contains at least one protected volume. Hence exclude all other volumes.
                    volumesToExclude.AddRange(tempExcludedVolumes);
                }
            }

            return Tuple.Create(disksToBackup, volumesToExclude);
        }
    }
}
