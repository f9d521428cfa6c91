/*
 * Backs up a virtual machine to cloud storage as a secondary target. StartBackup does one-time
 * setup on its first call, guarded by azureLogicInitialised: reset-reason check, connection test,
 * dedup details, realm selector and entity history. It then opens a new cloud session on every
 * call, downloads any existing backup data database, starts dedup and builds the in-progress entry
 * with the upload method as its callback. EndBackup hands that same upload method to the base
 * class, applies the retention policy, and always ends the session. After that, azureSessionEnded
 * makes RenewCloudSession do nothing.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Cdp;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Reset;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.DriveManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Deduplication.Utils;
using RenvaNor.Contracts.CloudStorage.Data;
using RenvaNor.Contracts.CloudStorage.Errors;
using RenvaNor.Contracts.CloudStorage.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Lannoto.Providers.Controllers.Common.OffsiteProviders
{
    public class AzureSecondaryTargetLogicProvider : SecondaryTargetLogicProvider
    {
        public readonly ICloudStorageProvider AzureProvider;
        /// <summary>
        /// Given to PrepareEntityHistoryManager during the one-time setup in StartBackup.
        /// </summary>
        private readonly BackupHistory sourceBackupHistoryEntry;
        private readonly string azureConnectionString;

        public Guid AzureSessionId;

        /// <summary>
        /// Exposes the base class's dedup configuration provider under an interface-typed name.
        /// </summary>
        public IConfigurationProvider ConfigurationProvider { get { return dedupConfigProvider; } }
        public string CloudTempFolder;
        private string localCloudCopyBackupDataPath;
        /// <summary>
        /// Sent unchanged to UpdateRetentionPolicy at the end of a backup.
        /// </summary>
        private int retentionDays;
        /// <summary>
        /// Set once the one-time setup in StartBackup completes, so a repeat StartBackup skips that
        /// setup but still opens a new session.
        /// </summary>
        private bool azureLogicInitialised;
        /// <summary>
        /// Set only by StopAzureProvider, after EndCloudSession and Dispose both return;
        /// RenewCloudSession checks it.
        /// </summary>
        private bool azureSessionEnded;

        public AzureSecondaryTargetLogicProvider(BackupLocation targetBackupLocation, Job job,
            BackupHistory sourceBackupHistoryEntry, RealmSelector partialTargetRealmSelector, ResetFlag resetFlag,
            List<ResetFlag> resetFlags, DedupService dedupServiceDetails, bool isRemote,
            string temporaryFolderPath, IDedupProvider dedupProvider, IProfileFolderProvider profileFolderProvider,
            IBackupPathProviderV7 backupPathProviderV7, IBackupLocationPoolManager backupLocationPoolManager,
            IEntityHistoryManagerFactory entityHistoryManagerFactory, IDriveProvider driveProvider,
            BackupLocationPool backupLocationPool, string azureConnectionString, IDisposableTemporaryFolderProvider temporaryFolderProvider,
              ICloudStorageProvider azureProvider, int retentionDays, ILogProvider logger) : base(
                  targetBackupLocation, job, partialTargetRealmSelector, resetFlag, resetFlags,
                dedupServiceDetails, isRemote, temporaryFolderPath, dedupProvider, profileFolderProvider,
                      backupPathProviderV7, backupLocationPoolManager, driveProvider, backupLocationPool, entityHistoryManagerFactory, logger)
        {
            // Only the cloud provider is null-checked; the other arguments go to the base
            // constructor or are stored as given.
            if (azureProvider == null)
                throw new ArgumentNullException("azureProvider");

            AzureProvider = azureProvider;
            this.retentionDays = retentionDays;
            this.sourceBackupHistoryEntry = sourceBackupHistoryEntry;
            this.azureConnectionString = azureConnectionString;

            // The folder is created up front because DownloadBackupDataFromAzure writes the backup
            // data file into it.
            CloudTempFolder = Paths.Combine(temporaryFolderProvider.FolderPath, "Cloud");
            FolderOp.Create(CloudTempFolder);
        }

        /// <summary>
        /// If a setup step throws, azureLogicInitialised stays false, so the next call repeats the
        /// whole setup.
        /// </summary>
        public override void StartBackup()
        {
            if (!azureLogicInitialised)
            {
                Initialise();
                CheckResetReason();

                CheckBackupLocationIsAvailable();
                InitialiseDedupServiceDetails();
                SetRealmSelector();

                PrepareEntityHistoryManager(sourceBackupHistoryEntry);

                azureLogicInitialised = true;
            }

            // Depends on TargetRealmSelector from SetRealmSelector and on the entity history
            // manager prepared above.
            StartAzureConnection();

            // Runs right after the session step because it needs both AzureSessionId and
            // VmBackupFolder from it.
            DownloadBackupDataFromAzure();

            StartDedupService();

            PrepareBackupData();

            GetPreviousHistoryEntry();

            // UploadBackupDataToAzure is passed as a delegate, not called here.
            BuildInProgressEntry(UploadBackupDataToAzure);

            CheckEncryptionKeyHash();
        }

        /// <summary>
        /// Acts only when reset permission is granted. If there are no corruption details, or the
        /// reason is RestorePoints, it passes. Any other reason throws NotSupportedException before
        /// a connection is tested or a session opened.
        /// </summary>
        private void CheckResetReason()
        {
            if (ResetPermissionGranted)
            {
                if (OperationParameters.ResetCorruptionDetail == null)
                {
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "No repair details");
                    return;
                }

                if (OperationParameters.ResetCorruptionDetail.Reason == ResetBackupReason.RestorePoints)
                {
                    return;
                }

                throw new NotSupportedException("Unsupported reset reason: " + OperationParameters.ResetCorruptionDetail.Reason);
            }
        }

        /// <summary>
        /// Same check as in the restore provider but with this class's own error codes. A
        /// NotImplementedException is rethrown without its inner exception.
        /// </summary>
        private void CheckBackupLocationIsAvailable()
        {
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Checking if azure connection is available.");
            var accountDetails = new CloudAccountDetails
            {
                ConnectionString = azureConnectionString
            };

            try
            {
                AzureProvider.TestConnection(accountDetails);
            }
            catch (NotImplementedException notImplemented)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure connection test not implemented: ",
                    notImplemented);
                throw new Exception("ALTERR_AZURETARGETLOGICPROVIDER_003");
            }
            catch (Exception ex)
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure connection test failed: ", ex);
                throw new Exception("ALTERR_AZURETARGETLOGICPROVIDER_001", ex);
            }

            logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure connection test is success");
        }

        /// <summary>
        /// If the cloud holds no backup data, nothing is written, and this is not an error.
        /// UploadBackupDataToAzure later skips the upload if no file exists at the path. CreateNew
        /// throws IOException if a file is already there.
        /// </summary>
        private void DownloadBackupDataFromAzure()
        {
            localCloudCopyBackupDataPath = Paths.Combine(VmBackupFolder, backupPathProviderV7.BackupDataDbFileName);

            if (AzureProvider.ExistsBackupData(AzureSessionId))
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure BackupData Exists. Downloading.");
                using (
                    var stream = new FileStream(localCloudCopyBackupDataPath, FileMode.CreateNew, FileAccess.ReadWrite,
                        FileShare.None))
                {
                    AzureProvider.DownloadBackupData(AzureSessionId, stream);
                    logger.Trace(this, MethodBase.GetCurrentMethod(),
                        "BackupData downloaded to " + localCloudCopyBackupDataPath);
                }
            }
        }

        /// <summary>
        /// The file is opened read-only with FileShare.None, so no other handle can open it while
        /// the upload streams it.
        /// </summary>
        private void UploadBackupDataToAzure()
        {
            if (FileOp.Exists(localCloudCopyBackupDataPath))
            {
                logger.Trace(this, MethodBase.GetCurrentMethod(),
                    "BackupData Exists in " + localCloudCopyBackupDataPath + ". Uploading.");
                using (
                    var stream = new FileStream(localCloudCopyBackupDataPath, FileMode.Open, FileAccess.Read,
                        FileShare.None))
                {
                    AzureProvider.UploadBackupDataDb(AzureSessionId, stream);
                    logger.Trace(this, MethodBase.GetCurrentMethod(), "BackupData upload complete.");
                }
            }
            else
            {
                logger.TraceWarning(this, MethodBase.GetCurrentMethod(),
                    "BackupData does not exists in " + localCloudCopyBackupDataPath + ". skipping upload.");
            }
        }

        /// <summary>
        /// If EndCloudSession throws, Dispose is skipped and azureSessionEnded stays false, so
        /// RenewCloudSession would still call the provider.
        /// </summary>
        private void StopAzureProvider()
        {
            AzureProvider.EndCloudSession(AzureSessionId);
            AzureProvider.Dispose();
            azureSessionEnded = true;
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure session ended");
        }

        /// <summary>
        /// Failures are logged as warnings and swallowed, so a failed retention update does not
        /// fail the backup; the "finished" trace is written either way.
        /// </summary>
        private void UpsertRetentionPolicy()
        {
            logger.Trace(this, MethodBase.GetCurrentMethod(),
                $"Updating retention days to  {retentionDays}");
            try
            {
                AzureProvider.UpdateRetentionPolicy(AzureSessionId, retentionDays);
            }
            catch (Exception ex)
            {
                logger.TraceWarning(this, MethodBase.GetCurrentMethod(),
                    "Failed while updating retention policy: ", ex);
            }
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Updating retention days finished");
        }

        /// <summary>
        /// Builds a fresh selector. The encryption algorithm, key check value and encoded partition
        /// come from the partial selector, compression comes from the dedup config, and the dedup
        /// service id and dedup set are fixed values.
        /// </summary>
        private void SetRealmSelector()
        {
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Setting realm selector");
            TargetRealmSelector = new RealmSelector
            {
                DedupServiceId = Guid.Empty.ToString(),
                Compression = dedupConfigProvider.CompressionAlgorithm,
                EncryptionAlgo = partialTargetRealmSelector.EncryptionAlgo,
                KeyCheckValue = partialTargetRealmSelector.KeyCheckValue,
                EncodedPartition = partialTargetRealmSelector.EncodedPartition
            };
            TargetRealmSelector.DedupSet = 0;

            logger.Trace(this, MethodBase.GetCurrentMethod(), TargetRealmSelector, "TargetRealmSelector");
            logger.Trace(this, MethodBase.GetCurrentMethod(),
                "TargetRealmSelector EncodedSelectorString: " + TargetRealmSelector.EncodedSelectorString);
            logger.Trace(this, MethodBase.GetCurrentMethod(),
                string.Format("CommonInstallationId: {0}", TargetRealmSelector.CommonInstallationId));
        }

        private void StartAzureConnection()
        {
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting Azure Connection");

            var accountDetails = new CloudAccountDetails
            {
                ConnectionString = azureConnectionString
            };

            var virtualMachine = new CloudVirtualMachineIdentifier(job.CustomerId, job.ClusterId,
                                                job.VirtualMachineSystemId);

            try
            {
                // True only with reset permission and corruption details present. Given
                // CheckResetReason, that means the reason is RestorePoints; permission granted
                // with null details gives false.
                bool fullScanRequested = ResetPermissionGranted && OperationParameters.ResetCorruptionDetail != null;
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting azure session");
                var response = AzureProvider.StartCloudSession(accountDetails, CloudEnums.SessionType.Backup,
                    TargetRealmSelector.ToCloudRealmSelector(), virtualMachine, FirstBackupOrPermissionGranted,
                    fullScanRequested ,job.VmName ,job.HostId, job.HostName);
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure session started");

                AzureSessionId = response.SessionId;

                RealmId = response.RealmId;
                logger.Trace(this, MethodBase.GetCurrentMethod(), "Selected realm: " + RealmId);
            }
            catch (CloudResetException resetEx)
            {
                logger.TraceWarning(this, MethodBase.GetCurrentMethod(),
                    $"Reset Error while starting cloud session: {resetEx.Reason}", resetEx);
                // The cloud reset error is turned into this code's reset exception, built with the
                // target realm selector, instead of being rethrown as is.
                throw resetEx.ToResetException(TargetRealmSelector);
            }

            // Uses RealmId from the session response and the version timestamp from the entity
            // history manager, so both the session step and PrepareEntityHistoryManager must have
            // run first.
            BackupDescriptor = new BackupDescriptor(targetBackupLocation, RealmId, entityHistoryManager.VersionTimestamp,
                job.CustomerId, job.ClusterId, job.VirtualMachineSystemId, TargetWorkingDirectory, logger: logger);
            BackupDescriptor.CdpBackupType = CdpBackupType.SpApplicationConsistent;
            logger.Trace(this, MethodBase.GetCurrentMethod(), BackupDescriptor, "BackupDescriptor:");

            // Points the backup folder at the local cloud temp folder, where the download step
            // then places the backup data file.
            VmBackupFolder = CloudTempFolder;
            logger.Trace(this, MethodBase.GetCurrentMethod(), "Set VmBackupFolder as: " + VmBackupFolder);

            logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure Connection Started");
        }


        /// <summary>
        /// Does nothing once StopAzureProvider has completed, so no renewal is sent for an ended
        /// session.
        /// </summary>
        public void RenewCloudSession()
        {
            if (!azureSessionEnded)
            {
                AzureProvider.RenewCloudSession(AzureSessionId);
            }
        }

        /// <summary>
        /// The caller's uploadDb argument is not used; UploadBackupDataToAzure is always passed
        /// instead. The retention update runs only if the base EndBackup returns normally, while
        /// the finally block ends the session even when either step throws.
        /// </summary>
        public override void EndBackup(BaseOperationResult returnResult, ErrorMessage mainErrorMessage = null, Action uploadDb = null)
        {
            try
            {
                base.EndBackup(returnResult, mainErrorMessage, UploadBackupDataToAzure);
                UpsertRetentionPolicy();
            }
            finally
            {
                StopAzureProvider();
            }
            
        }
    }
}
