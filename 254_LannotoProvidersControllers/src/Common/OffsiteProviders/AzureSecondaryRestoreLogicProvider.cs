/*
 * Restores a virtual machine backup kept in Azure cloud storage by driving a cloud storage
 * provider through a fixed sequence, then handing the prepared data to the base restore logic.
 * StartRestore tests the connection, opens a restore session, downloads the backup data database
 * into a "Cloud" subfolder of the job's temporary folder, fetches a VMware config when needed and
 * prepares the data. The session id stored when the session opens is shared state that every later
 * provider call passes back. EndRestore ends the session and disposes the provider after base
 * cleanup, even when that cleanup throws.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Deduplication.Utils;
using RenvaNor.Contracts.CloudStorage.Data;
using RenvaNor.Contracts.CloudStorage.Interfaces;
using System;
using System.IO;
using System.Reflection;

namespace Lannoto.Providers.Controllers.Common.OffsiteProviders
{
    public class AzureSecondaryRestoreLogicProvider : BaseSecondaryRestoreLogicProvider
    {
        private readonly string azureConnectionString;
        public readonly ICloudStorageProvider AzureProvider;
        /// <summary>
        /// Holds Guid.Empty until StartAzureConnection stores the session id; download, config,
        /// renew and stop calls all pass it to the provider.
        /// </summary>
        public Guid AzureSessionId;
        private string localCloudCopyBackupDataPath;
        private RealmSelector realmSelector;

        /// <summary>
        /// Created in the constructor and later adopted as VmBackupFolder, so downloaded backup
        /// data lands here.
        /// </summary>
        public string CloudTempFolder;

        public AzureSecondaryRestoreLogicProvider(
            string azureConnectionString,
            Job job,
            IDedupProvider dedupProvider,
            IProfileFolderProvider profileFolderProvider,
            IBackupPathProviderV7 backupPathProviderV7,
            IEntityHistoryManagerFactory entityHistoryManagerFactory,
            IDisposableTemporaryFolderProvider temporaryFolderProvider,
            ICloudStorageProvider azureProvider,
            ILogProvider logger)
            : base(job, dedupProvider, profileFolderProvider, backupPathProviderV7, entityHistoryManagerFactory,
                temporaryFolderProvider, logger)
        {
            // Only the provider is null-checked; the connection string is stored as given and
            // first used by the connection test.
            if (azureProvider == null)
                throw new ArgumentNullException("azureProvider");

            AzureProvider = azureProvider;
            this.azureConnectionString = azureConnectionString;

            // Created eagerly so the folder exists before StartRestore writes into it.
            CloudTempFolder = Paths.Combine(temporaryFolderProvider.FolderPath, "Cloud");
            FolderOp.Create(CloudTempFolder);
        }


        public override void StartRestore()
        {
            Initialise();
            // Testing before the session starts lets an unreachable account fail with its own
            // error code rather than a session error.
            CheckBackupLocationIsAvailable();
            StartAzureConnection();
            // Needs AzureSessionId and VmBackupFolder, which StartAzureConnection sets; called
            // earlier it would pass an empty session id and an unset folder.
            DownloadBackupDataFromAzure();
            SetVmConfig();
            PrepareBackupData();
        }

        private void CheckBackupLocationIsAvailable()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Checking if azure connection is available.");
            var accountDetails = new CloudAccountDetails
            {
                ConnectionString = azureConnectionString
            };

            try
            {
                // A provider without a connection test maps to code 003 with no inner exception;
                // any other failure maps to code 002 and keeps the original as the inner
                // exception.
                AzureProvider.TestConnection(accountDetails);
            }
            catch (NotImplementedException notImplemented)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure connection test not implemented: ",
                    notImplemented);
                throw new Exception("ALTERR_AZURERESTORELOGIC_003");
            }
            catch (Exception ex)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure connection test failed: ", ex);
                throw new Exception("ALTERR_AZURERESTORELOGIC_002", ex);
            }

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure connection test is success");
        }

        private void SetVmConfig()
        {
            // Only VMware jobs fetch a config file; for other host types VmConfig is left as it
            // was.
            if (job.HostType == HostType.VMware)
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Retrieving config stream from file");
                using (var configStream = new MemoryStream())
                {
                    // The config is requested for the restore's version time under the "VMW" type
                    // tag.
                    AzureProvider.DownloadConfigFile(AzureSessionId, OffsiteRestoreParameters.VersionTime, "VMW",
                        configStream);
                    // ToArray copies only the bytes written, so VmConfig holds exactly the config.
                    configStream.Position = 0;
                    VmConfig = configStream.ToArray();
                }

                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Config stream set");
            }
        }

        private void DownloadBackupDataFromAzure()
        {
            // VmBackupFolder equals CloudTempFolder here, so a temporary folder T gives T/Cloud/
            // followed by the backup data database file name.
            localCloudCopyBackupDataPath = Paths.Combine(VmBackupFolder, backupPathProviderV7.BackupDataDbFileName);

            if (AzureProvider.ExistsBackupData(AzureSessionId))
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure BackupData Exists. Downloading.");
                // CreateNew throws if the file already exists, so a second StartRestore on the
                // same instance fails instead of overwriting; FileShare.None keeps other handles
                // out during the download.
                using (
                    var stream = new FileStream(localCloudCopyBackupDataPath, FileMode.CreateNew, FileAccess.ReadWrite,
                        FileShare.None))
                {
                    AzureProvider.DownloadBackupData(AzureSessionId, stream);
                    Logger.Trace(this, MethodBase.GetCurrentMethod(),
                        "BackupData downloaded to " + localCloudCopyBackupDataPath);
                }
            }
            else
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure BackupData not found. Unable to restore");
                // Missing backup data in the session maps to code 001.
                throw new Exception("ALTERR_AZURERESTORELOGIC_001");
            }
        }

        private void StopAzureProvider()
        {
            // The session is ended before the provider is disposed, since ending it needs a live
            // provider; after this the instance cannot talk to Azure again.
            AzureProvider.EndCloudSession(AzureSessionId);
            AzureProvider.Dispose();
        }

        private void StartAzureConnection()
        {
            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting Azure Connection");

            var accountDetails = new CloudAccountDetails
            {
                ConnectionString = azureConnectionString
            };

            // Taken from the offsite restore parameters and converted to the cloud form when the
            // session starts.
            realmSelector = OffsiteRestoreParameters.RealmSelector;

            Logger.Trace(this, MethodBase.GetCurrentMethod(), realmSelector, "Got realm selector");
            Logger.Trace(this, MethodBase.GetCurrentMethod(),
                "TargetRealmSelector EncodedSelectorString: " + realmSelector.EncodedSelectorString);


            // The cloud side identifies the VM by customer, cluster and system id from the job.
            var virtualMachine = new CloudVirtualMachineIdentifier(job.CustomerId, job.ClusterId,
                                            job.VirtualMachineSystemId);

            try
            {
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Starting azure connection");
                var startSessionResponse = AzureProvider.StartCloudSession(accountDetails,
                    CloudEnums.SessionType.Restore, realmSelector.ToCloudRealmSelector(), virtualMachine);
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure connection started");

                // Only the session id is kept; the chosen realm id is logged and dropped.
                AzureSessionId = startSessionResponse.SessionId;

                var selectedRealm = startSessionResponse.RealmId;
                Logger.Trace(this, MethodBase.GetCurrentMethod(), "Selected realm: " + selectedRealm);
            }
            catch (RenvaNor.Contracts.CloudStorage.Errors.CloudResetException resetEx)
            {
                // Reset errors are logged as warnings and rethrown with their stack intact; any
                // other exception propagates without being logged here.
                Logger.TraceWarning(this, MethodBase.GetCurrentMethod(),
                    $"Reset Error while starting cloud session: { resetEx.Reason}", resetEx);
                throw;
            }           

            // Built only after the session opens, so a failed session leaves RestoreDescriptor
            // unset.
            RestoreDescriptor = new RestoreDescriptor(OffsiteRestoreParameters.VersionTime, job.CustomerId,
                job.ClusterId, job.VirtualMachineSystemId, TargetWorkingDirectory, null, Logger);
            Logger.Trace(this, MethodBase.GetCurrentMethod(), RestoreDescriptor);

            VmBackupFolder = CloudTempFolder;

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Calculated VM backup folder as: " + VmBackupFolder);

            Logger.Trace(this, MethodBase.GetCurrentMethod(), "Azure Connection Started");
        }

        /// <summary>
        /// Lets callers extend the session during a long restore; it only works after
        /// StartAzureConnection has set AzureSessionId.
        /// </summary>
        public void RenewCloudSession()
        {
            AzureProvider.RenewCloudSession(AzureSessionId);
        }

        public override void EndRestore()
        {
            try
            {
                // The finally block stops the provider whatever base cleanup does, but an
                // exception from StopAzureProvider would replace one thrown by base cleanup.
                base.EndRestore();
            }
            finally
            {
             StopAzureProvider();
            }
        }
    }
}
