/*
 * Runs one file-level backup job for the endpoint. PreOperations rejects the job, storing a JSON
 * error, when the endpoint is unlicensed, is disabled, has no location tokens or lacks its id or
 * entity id; if all checks pass it announces the job as queued. MainOperations turns the endpoint
 * settings into FileBackupParameters and an Azure SAS location, gets a file-level backup
 * controller and store provider from the Windows agent factory, and takes that controller's result
 * as the job result. FinaliseOperations stores the result with the location, detaches the progress
 * handler and, for backup results, passes the version to delete to the result store.
 * BaseController.Run drives these steps in that order and calls OnAbort when the cancellation
 * token fires.
 */
using System;
using System.Linq;
using System.Threading;
using System.Collections.Generic;

using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;
using Lannoto.WindowsAgent.Contracts.Exceptions;
using Lannoto.WindowsAgent.Factory;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Encryption;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Mappers;
using Lannoto.EndPointBackup.Providers.Security;
using Lannoto.EndPointBackup.Providers.StorageHistory;
using Lannoto.WindowsAgent.Contracts.Data.Hardware;
using DriveTypes = Lannoto.WindowsAgent.Contracts.Data.Hardware.DriveTypes;
using Common = Lannoto.EndPointBackup.Common;
using Paths = Lannoto.EndPointBackup.Common.Paths;
using Lannoto.EndPointBackup.Resources.Strings;
using Lannoto.Common.Error;
using Lannoto.Store.Contracts;

namespace Lannoto.EndPointBackup.Controllers
{
    using Constants = Lannoto.EndPointBackup.Providers.Security.Constants;

    /// <summary>
    /// winAgentController and backupLocationDetails stay null until MainOperations reaches them,
    /// which is the case whenever PreOperations throws, yet FinaliseOperations and OnAbort read
    /// them afterwards.
    /// </summary>
    public class BackupController : BaseController
    {
        /// <summary>
        /// Only forwarded to the result store in FinaliseOperations, alongside the endpoint ids.
        /// </summary>
        private readonly bool scheduledBackup;

        private IFullEndpointSettings fullEndpointSettings;
        /// <summary>
        /// Created in MainOperations and shared with OnAbort, which runs from the cancellation
        /// callback on the thread that cancels, and with FinaliseOperations, which unsubscribes
        /// from its progress events.
        /// </summary>
        private IController winAgentController;
        /// <summary>
        /// Set at the start of MainOperations from the settings' tokens; FinaliseOperations hands
        /// it to AddResultEntry, so it is still null there if validation failed.
        /// </summary>
        private BaseLocation backupLocationDetails;


        /// <summary>
        /// The base constructor runs first, creating a BackupResultEntry for this type and
        /// registering OnAbort on the token; if the token is already cancelled, OnAbort runs at
        /// that point, while winAgentController is still null.
        /// </summary>
        public BackupController(Guid jobId, IResultStore resultStore, bool scheduledBackup, ITraceSource logger, EventHandler<JobProgress> updateProgressEvent, CancellationToken cancellationToken, IFullEndpointSettings fullEndpointSettings)
            : base(jobId, resultStore, logger, updateProgressEvent, cancellationToken, JobOperationTypes.backup)
        {
            this.scheduledBackup = scheduledBackup;
            this.fullEndpointSettings = fullEndpointSettings;

        }

        protected override void PreOperations()
        {
            log.Info("Endpoint Settings", fullEndpointSettings.EndpointSettings, this, nameof(PreOperations));
            
            // The checks run in a fixed order and the first failure wins; each writes the error's
            // JSON into DbErrorText before throwing, so Run's catch keeps that text instead of
            // replacing it with the exception message.
            if (!fullEndpointSettings.EndpointSettings.IsLicensed)
            {
                log.Error("Backup job could not start. This EPA is not licensed.", this, nameof(PreOperations));

                LannotoError err = new LannotoError(
                    $"{nameof(CoreServiceStrings.FailedToStartBackupLicenseError)}", typeof(CoreServiceStrings));
                resultEntry.DbErrorText = Lannoto.WindowsAgent.Contracts.JsonErrorInfoMappers.ToJsonString(err.ErrorInfo);

                throw err;
            }

            if(fullEndpointSettings.EndpointSettings.IsDisabled)
            {
                log.Error("Backup job could not start. This EPA has been disabled.", this, nameof(PreOperations));
                
                LannotoError err = new LannotoError(
                    $"{nameof(CoreServiceStrings.FailedToStartBackupDisabledError)}", typeof(CoreServiceStrings));                
                resultEntry.DbErrorText = Lannoto.WindowsAgent.Contracts.JsonErrorInfoMappers.ToJsonString(err.ErrorInfo);
                
                throw err;
            }

            // A null token collection and an empty one both count as no backup location, since
            // MainOperations builds the AzureSasLocationDetails from these tokens.
            if (this.fullEndpointSettings.Tokens == null || !this.fullEndpointSettings.Tokens.Any())
            {
                log.Error("Backup job could not start. Backup location not set.", this, nameof(PreOperations));

                LannotoError err = new LannotoError(
                    $"{nameof(CoreServiceStrings.APB_ERROR_BACKUPLOCATIONNOTSET)}", typeof(CoreServiceStrings));
                resultEntry.DbErrorText = Lannoto.WindowsAgent.Contracts.JsonErrorInfoMappers.ToJsonString(err.ErrorInfo);

                throw err;
            }

            // Both ids go into the EndPointMachineIdentifier in the backup parameters and into the
            // stored result, so an empty one stops the job here.
            if (string.IsNullOrEmpty(fullEndpointSettings.EndpointSettings.Id) || string.IsNullOrEmpty(fullEndpointSettings.EndpointSettings.EntityId))
            {
                log.Error("Invalid agent configuration. ID: " + fullEndpointSettings.EndpointSettings.Id + ", Customer ID: " + fullEndpointSettings.EndpointSettings.EntityId + ".", this, nameof(PreOperations));

                LannotoError err = new LannotoError(
                    $"{nameof(EndpointAgentStrings.InvalidAgentConfig)}", typeof(EndpointAgentStrings));
                resultEntry.DbErrorText = Lannoto.WindowsAgent.Contracts.JsonErrorInfoMappers.ToJsonString(err.ErrorInfo);

                throw err;
            }

            // Reached only when every check passed; sends a queued status with percentage -1,
            // which shows a marquee.
            SendQueuedProgress();

        }

        protected override void MainOperations()
        {
            var winAgentProviderFactory = GetWindowsAgentProviderFactory();
            // Assigned before the try, so FinaliseOperations can store the location even if key
            // creation or the agent run throws.
            backupLocationDetails = new AzureSasLocationDetails(fullEndpointSettings.Tokens);

            EncryptionKey encryptionKey = null;
            // The finally clears the derived key on every exit from this block, including when
            // building the controller or its Run throws.
            try
            {
                if (!string.IsNullOrEmpty(fullEndpointSettings.EndpointSettings.EncryptionKey))
                {
                    // No key is created when the setting is null or empty, which leaves
                    // EncryptionKey null in the parameters.
                    encryptionKey = new CryptographyProvider().CreateEncryptionKey(fullEndpointSettings.EndpointSettings.EncryptionKey, Constants.AgentPepper);
                }

                var retentionDays = -1; // no retention policy

                // With the retention flag set, RetentionPolicyValue is cast to int and passed as
                // the day count; otherwise -1 is passed.
                if (fullEndpointSettings.EndpointSettings.RetentionPolicy)
                {
                    retentionDays = (int)fullEndpointSettings.EndpointSettings.RetentionPolicyValue;
                }

                List<FlrBackupInfo> backupInfoList = new List<FlrBackupInfo>();
                // A null directory list yields an empty FlrBackupInfoList rather than null.
                if (fullEndpointSettings.EndpointSettings.IncludedDirectoryList != null)
                {
                    foreach (var includedDirectory in fullEndpointSettings.EndpointSettings.IncludedDirectoryList)
                    {
                        backupInfoList.Add(includedDirectory.MapToBackupInfo());
                    }
                }

                // Stays 0 unless throttling is enabled, in which case the throttle value is cast
                // to int and passed as the kilobits-per-second limit.
                var maxKiloBitsPerSecond = 0;
                if (fullEndpointSettings.EndpointSettings.BandwidthThrottle)
                {
                    maxKiloBitsPerSecond = (int)fullEndpointSettings.EndpointSettings.BandwidthThrottleValue;
                }

                // A full scan and a full backup are not forced, IsFirstBackup is set and
                // concurrent writes are enabled; the three Warn flags are copied from the endpoint
                // settings.
                var fileBackupParameters = new FileBackupParameters
                {
                    EncryptionKey = encryptionKey,
                    RetentionDays = retentionDays,
                    EnforceFullScan = false,
                    EnforceFullBackup = false,
                    IsFirstBackup = true,
                    maxKiloBitsPerSecond = maxKiloBitsPerSecond,
                    RealmId = this.fullEndpointSettings.EndpointSettings.RealmId,
                    Entity = new EndPointMachineIdentifier(fullEndpointSettings.EndpointSettings.Id, fullEndpointSettings.EndpointSettings.EntityId),
                    FlrBackupInfoList = backupInfoList,
                    ConcurrentWrites = true,
                    WarnMissingDirectory = fullEndpointSettings.EndpointSettings.WarnMissingDirectory,
                    WarnSkippedCompOrEnc = fullEndpointSettings.EndpointSettings.WarnSkippedCompOrEnc,
                    WarnSkippedSparseFiles = fullEndpointSettings.EndpointSettings.WarnSkippedSparseFiles
                };

                var windowsAgentLocation = new WindowsAgentLocation(backupLocationDetails);
                // The store provider and the controller come from the same factory, which is built
                // from the current profile name.
                var remoteStore = winAgentProviderFactory.GetSblStoreProvider(windowsAgentLocation, log);
                var controllerType = Lannoto.WindowsAgent.Factory.Providers.ControllerType.FileLevelBackup;
                winAgentController = winAgentProviderFactory.GetController(jobId, controllerType, fileBackupParameters, remoteStore, log, cancellationToken);
                // Relays the agent's progress events through BaseController.ProgressUpdate, which
                // wraps them as JobProgress for this job; FinaliseOperations removes this
                // subscription.
                winAgentController.ProgressReport += ProgressUpdate;

                // A cancellation that fired before winAgentController existed reached OnAbort
                // while the field was null, so the abort is sent here before Run starts.
                if (cancellationToken.IsCancellationRequested)
                {
                    winAgentController.Abort();
                }

                // Replaces the BackupResultEntry made by the base constructor with the agent
                // controller's own result.
                resultEntry = winAgentController.Run();

            }
            finally
            {
                // Clears the key whether Run returned or threw; the null-conditional call covers
                // jobs with no encryption key.
                encryptionKey?.Clear();
            }
        }

        protected override void PostOperations()
        {
        }

        protected override void FinaliseOperations()
        {
            // Runs before the type check below, so the result is stored even if a later step
            // throws; backupLocationDetails is null here when PreOperations failed.
            this.resultStore.AddResultEntry(this.resultEntry, scheduledBackup, fullEndpointSettings.EndpointSettings.Id, fullEndpointSettings.EndpointSettings.EntityId, JobOperationTypes.backup, backupLocationDetails);

            // remove handlers
            if(winAgentController != null)
            {
                winAgentController.ProgressReport -= ProgressUpdate;

            }

            // Exact type match: a result whose type derives from BackupResultEntry does not
            // trigger retention flagging.
            if (resultEntry.GetType() == typeof(BackupResultEntry))
            {
                FlagOldVersions();
            }



            // The base implementation is empty, so this ends the backup's finalisation.
            base.FinaliseOperations();
        }

        /// <summary>
        /// Passes VersionToDelete from the backup result to the store's retention update; the
        /// repeated exact type check guards the cast.
        /// </summary>
        private void FlagOldVersions()
        {
            if (resultEntry.GetType() == typeof(BackupResultEntry))
            {
                BackupResultEntry backupResultEntryDb = (BackupResultEntry)resultEntry;
                resultStore.UpdateDeletedResultEntriesByRetention(backupResultEntryDb.VersionToDelete);
            }
        }

        private void InsertStorageHistoryEntry()
        {
            if (backupLocationDetails == null)
            {
                return;
            }

            var factory = GetWindowsAgentProviderFactory();

            var windowsAgentLocation = new WindowsAgentLocation(backupLocationDetails);
            var remoteStore = factory.GetSblStoreProvider(windowsAgentLocation, log);

            try
            {
                remoteStore.Init(false, true, null);
            }
            catch (StartFromScratchException ex)
            {
                log.Error("Backup location not found.", ex, this, null);
                return;
            }

            long size = 0;
            try
            {
                size = remoteStore.GetBackupLocationSize();
            }
            catch (Exception ex)
            {
                log.Error("Failed to get backup location size.", ex, this, null);
            }

            var storageHistoryProvider = StorageHistoryProvider.GetInstance();
            var type = BackupLocationTypeBriefMapper.ToBackupLocationTypeBrief(backupLocationDetails.LocationType);
            var resultType = resultEntry;
        }


        /// <summary>
        /// Called from the cancellation token callback; before MainOperations creates the agent
        /// controller there is nothing to abort, and the cancellation check in MainOperations
        /// covers that gap.
        /// </summary>
        protected override void OnAbort()
        {
            if (winAgentController != null)
            {
                winAgentController.Abort();
            }
        }

        private Tuple<List<int>, List<string>> GetDrivesToBackup(Dictionary<PhysicalDisk, List<VolumeDetails>> disks)
        {
            List<int> volumesToBackup = new List<int>();
            List<string> excludedVolumes = new List<string>();

            foreach (var volume in disks)
            {
                bool containsVolumesToBackup = false;
                int diskIndex = Convert.ToInt32(volume.Key.Index);
                bool canBackupDisk = true;

                var backupDisk = volume.Value;
                List<string> tempExcludedVolumes = new List<string>();

                foreach (var part in backupDisk)
                {
                    var hasFileSystemSupport = part.FileSystemType == WindowsAgent.Contracts.Data.Hardware.FileSystem.FileSystemType.NTFS ||
                        part.FileSystemType == WindowsAgent.Contracts.Data.Hardware.FileSystem.FileSystemType.ReFS;

                    var canBackupVolume = part.LogicalDrive != null && part.LogicalDrive.DriveTypeId != DriveTypes.CD;

                    if (!hasFileSystemSupport)
                    {
                        string excludedVol = part.VolumeName;
                        tempExcludedVolumes.Add(excludedVol);
                        log.Warn($"Volume {part.VolumeName} {part.DriveLetter} with file " +
                            $"system {part.FileSystemType} is not supported and will be skipped for this backup.", this, nameof(GetDrivesToBackup));
                        continue;
                    }

                    if (part.IsSpannedVolume || !canBackupVolume)
                    {
                        // We can only backup disks that are fully supported otherwise we could be possibly including volumes that were not selected. 
                        canBackupDisk = false;
                        break;

                    }
                }

                if (!canBackupDisk)
                {
                    log.Warn($"Disk {diskIndex} is not supported and will be skipped for this backup.", this, nameof(GetDrivesToBackup));
                    continue;
                }



                if (backupDisk.Count(v => !tempExcludedVolumes.Contains(v.VolumeName) && v.LogicalDrive != null) > 0)
                {
                    volumesToBackup.Add(diskIndex);
                    containsVolumesToBackup = true;
                }

                if (containsVolumesToBackup)
                {
                    excludedVolumes.AddRange(tempExcludedVolumes);
                }
            }

            return Tuple.Create(volumesToBackup, excludedVolumes);
        }
    }



}
