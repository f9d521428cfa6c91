/*
 * Runs an offsite copy job through the BaseController overrides. PreOperations checks the license,
 * the backup location and the AOS settings; when a check fails it writes an error text to the
 * result entry and throws. MainOperations builds the copy parameters from the current config,
 * opens the store at the backup location and hands the work to a Windows agent controller, whose
 * result replaces the result entry. FinaliseOperations records the offsite entry, updates config
 * and CMC, and raises the start-from-scratch event when needed. The server address and encryption
 * key captured in MainOperations let finalisation tell whether either setting changed while the
 * copy ran.
 */
using System;
using System.Threading;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Exceptions;
using Lannoto.PhysicalBackup.Contracts.Interfaces;
using Lannoto.PhysicalBackup.Providers.ResultStore;
using Lannoto.PhysicalBackup.Providers.StorageHistory;
using Lannoto.PhysicalBackup.Resources.Strings;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Common.Error;
using Lannoto.PhysicalBackup.Providers.Config;
using Lannoto.PhysicalBackup.Providers.Licensing;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.Common.Encryption;
using Lannoto.WindowsAgent.Common;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using Lannoto.WindowsAgent.Factory;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud;
using Lannoto.PhysicalBackup.Providers.CmcClient;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Interfaces.Repository;

namespace Lannoto.PhysicalBackup.Controllers
{
    public class OffsiteCopyController : BaseController
    {
        /// <summary>
        /// Assigned only in MainOperations and null before then, which is why OnAbort calls it with
        /// a null-conditional.
        /// </summary>
        private IController winAgentController;
        private readonly bool isScheduled;
        private readonly bool resetPermissionGranted;
        /// <summary>
        /// Full server address and username captured when the copy starts. Finalisation compares it
        /// with a fresh config read to detect a change of offsite target during the run.
        /// </summary>
        private string aosServerAddress;
        /// <summary>
        /// Raw key string from config at the start of the copy. Finalisation compares it in the
        /// same way to detect a key change during the run.
        /// </summary>
        private string currentEncryptionKey;

        /// <summary>
        /// The event which should be listened to by backup. This is called once it has been detected that Start
        /// From Scratch should be performed on the secondary target of backups and is used to notify the backup job
        /// that start from scratch should be performed in between primary backups and offsite copies at run time.
        /// </summary>
        private static event EventHandler<SfsEventArgs> StartFromScratchDetectedEvent;

        /// <summary>
        /// Constructor.
        /// </summary>
        public OffsiteCopyController(
            Guid jobId,
            bool resetPermissionGranted,
            bool isScheduled,
            IResultStore resultStore,
            ITraceSource logger,
            EventHandler<JobProgress> updateProgressEvent,
            EventHandler<SfsEventArgs> startFromScratchDetectedEvent,
            CancellationToken cancellationToken) :
            base(jobId, resultStore, logger, updateProgressEvent, cancellationToken, JobOperationTypes.OffsiteCopy)
        {
            this.isScheduled = isScheduled;
            this.resetPermissionGranted = resetPermissionGranted;
            // The event is static, so this assignment replaces the handler for every instance. All
            // controllers raise the handler of the most recently constructed one.
            StartFromScratchDetectedEvent = startFromScratchDetectedEvent;
        }

        /// <summary>
        /// Any preliminary operations which should be performed.
        /// </summary>
        protected override void PreOperations()
        {
            LicensingProvider licenseManager = LicensingProvider.GetInstance();
            if (!licenseManager.IsLicenseValid())
            {
                // Each failed check stores its error as JSON in DbErrorText before throwing, so
                // the recorded result carries the reason the job did not start.
                log.Error($"Offsite copy job could not start. License not valid.", this);
                LannotoError invalidLicenseError = new LannotoError("APB_ERROR_BACKUPINVALIDLICENSE", typeof(CoreServiceStrings));
                resultEntry.DbErrorText = JsonErrorInfoMappers.ToJsonString(invalidLicenseError.ErrorInfo);
                throw invalidLicenseError;
            }
            // A license can be valid and still exclude offsite copies under freeware limits.
            if (licenseManager.IsLimitedByFreeware(JobOperationTypes.OffsiteCopy))
            {
                log.Error($"Offsite copy job could not start. Not eligible under current license.", this);
                LannotoError notEligibleError = new LannotoError("APB_ERROR_OFFSITECOPYINVALIDLICENSE", typeof(CoreServiceStrings));
                resultEntry.DbErrorText = JsonErrorInfoMappers.ToJsonString(notEligibleError.ErrorInfo);
                throw notEligibleError;
            }

            ConfigProvider configProvider = ConfigProvider.GetInstance();
            IConfigFile configFile = configProvider.GetCurrentConfig();
            BackupSettings backupSettings = configFile.GetBackupSettings();
            if (String.IsNullOrWhiteSpace(backupSettings.BackupLocationDetails.Path))
            {
                log.Error($"Offsite copy job could not start. Backup location not set.", this);
                LannotoError locationNotSetError = new LannotoError("APB_ERROR_BACKUPLOCATIONNOTSET", typeof(CoreServiceStrings));
                resultEntry.DbErrorText = JsonErrorInfoMappers.ToJsonString(locationNotSetError.ErrorInfo);
                throw locationNotSetError;
            }

            AosSettings aosSettings = backupSettings.AosSettings;
            // Both conditions are required. A disabled AOS fails here even when a server address
            // is present.
            if (!aosSettings.AosEnabled || String.IsNullOrWhiteSpace(aosSettings.AosLocationDetails.ServerAddress))
            {
                log.Error($"Offsite copy job could not start. AOS settings not set.", this);
                LannotoError offsiteNotSetError = new LannotoError("APB_ERROR_OFFSITESETTINGSNOTSET", typeof(CoreServiceStrings));
                resultEntry.DbErrorText = JsonErrorInfoMappers.ToJsonString(offsiteNotSetError.ErrorInfo);
                throw offsiteNotSetError;
            }

            // Reached only when every check above has passed.
            SendQueuedProgress();
        }

        /// <summary>
        /// Any main operations to be performed.
        /// </summary>
        protected override void MainOperations()
        {
            Lannoto.WindowsAgent.Factory.Providers winAgentFactoryClient = GetWindowsAgentProviderFactory();

            // Config is read again instead of reusing what PreOperations saw, so the copy uses the
            // settings as they are at this moment.
            ConfigProvider configProvider = ConfigProvider.GetInstance();
            IConfigFile configFile = configProvider.GetCurrentConfig();
            BackupSettings backupSettings = configFile.GetBackupSettings();
            LocationDetails backupLocation = backupSettings.BackupLocationDetails;
            AosSettings aosSettings = backupSettings.AosSettings;

            aosServerAddress = aosSettings.GetAosFullServerAddressAndUsername();

            // -1 stands for retention being off. For example, AosRetention false with
            // RetentionDays 30 still passes -1.
            int retentionDays = -1;
            if (aosSettings.AosRetention)
            {
                retentionDays = aosSettings.RetentionDays;
            }

            // Stays null when the configured key is null or empty, so the parameters then carry no
            // key object.
            EncryptionKey encryptionKey = null;
            if (!string.IsNullOrEmpty(backupSettings.EncryptionKey))
            {
                encryptionKey = EncryptionHelpers.CreateEncryptionKey(backupSettings.EncryptionKey);
            }

            // Stored even when empty, so the comparisons in finalisation also work for setups
            // without encryption.
            currentEncryptionKey = backupSettings.EncryptionKey;
            AosServerDetails aosServerDetails = new AosServerDetails
            {
                Username = aosSettings.AosLocationDetails.Username,
                Password = aosSettings.AosLocationDetails.Password,
                DataPort = aosSettings.AosLocationDetails.TransmitPort,
                ControlPort = aosSettings.AosLocationDetails.ControlPort,
                ServerAddress = aosSettings.AosLocationDetails.ServerAddress
            };

            SystemSettings systemSettings = configFile.GetSystemSettings();
            // CanCreateRealm follows IsFirstSecondaryBackup, which finalisation clears after a
            // successful copy. Saved corruption details are passed only when reset permission was
            // granted; otherwise an empty string is passed.
            OffsiteCopyParameters genericParameters = new OffsiteCopyParameters
            {
                RetentionDays = retentionDays,
                EncryptionKey = encryptionKey,
                AosServerDetails = aosServerDetails,
                ResetPermissionGranted = resetPermissionGranted,
                CanCreateRealm = systemSettings.IsFirstSecondaryBackup,
                IsPrimaryBackupEncrypted = backupSettings.EncryptPrimaryBackups,
                ResetCorruptionDetail = resetPermissionGranted ? systemSettings.SecondaryStartFromScratchDetails : ""
            };

            WindowsAgentLocation windowsAgentLocation = new WindowsAgentLocation(backupLocation);
            IStore store = winAgentFactoryClient.GetSblStoreProvider(windowsAgentLocation, log);
            store.Init(false, true);

            Lannoto.WindowsAgent.Factory.Providers.ControllerType controllerType = Lannoto.WindowsAgent.Factory.Providers.ControllerType.OffsiteCopy;
            winAgentController = winAgentFactoryClient.GetController(jobId, controllerType, genericParameters, store, log, cancellationToken);
            // Subscribed before Run so that progress raised during the copy reaches
            // ProgressUpdate.
            winAgentController.ProgressReport += ProgressUpdate;
            // Covers a cancellation that arrived during setup. Run is still called afterwards, and
            // its result is still stored.
            if (cancellationToken.IsCancellationRequested)
            {
                winAgentController.Abort();
            }

            // From here on the result entry is the agent controller's, so finalisation reads its
            // result type, sizes and corruption detail.
            resultEntry = winAgentController.Run();
        }

        /// <summary>
        /// Any operations which need to be performed after main operations.
        /// </summary>
        protected override void PostOperations()
        {
        }

        /// <summary>
        /// Performs the Offsite Copy specific final operations.
        /// </summary>
        protected override void FinaliseOperations()
        {
            // A result with warnings counts as success.
            bool success = resultEntry.Result == ResultType.Success || resultEntry.Result == ResultType.SuccessWithWarnings;
            UnavailableReason unavailableReason = UnavailableReason.Available;
            ConfigProvider configProvider = ConfigProvider.GetInstance();
            IConfigFile configFile = configProvider.GetCurrentConfig();
            BackupSettings backupSettings = configFile.GetBackupSettings();

            // The unavailable reason is worked out only for successful copies. Failed copies are
            // recorded as Available.
            if (success)
            {
                unavailableReason = GetUnavailableReason(backupSettings);
            }

            // The store is opened before the entry is added.
            resultStore.Open();
            resultStore.AddOffsiteEntry(resultEntry, isScheduled, JobOperationTypes.OffsiteCopy, OffsiteCopy.AOS,
                                        aosServerAddress, unavailableReason);

            // The first-secondary flag is cleared only when the copy succeeded and neither the key
            // nor the target changed. For example, if the key was edited mid-run, the flag stays
            // true and the next copy may create the realm again.
            if (success &&
                currentEncryptionKey == backupSettings.EncryptionKey &&
                aosServerAddress == backupSettings.AosSettings.GetAosFullServerAddressAndUsername())
            {
                configFile.GetSystemSettings().IsFirstSecondaryBackup = false;
                configProvider.UpdateSettings(configFile, true);
                log.Info("Updated IsFirstSecondaryBackup flag.", this);
            }

            // An exact type match; a subclass of OffsiteCopyResultEntry would skip this block.
            if (resultEntry.GetType() == typeof(OffsiteCopyResultEntry))
            {
                OffsiteCopyResultEntry offsiteCopyResultEntry = (OffsiteCopyResultEntry)resultEntry;
                // Storage history and CMC sync need a CMC registration. The start-from-scratch
                // check and version flagging run either way.
                if(CmcClientProvider.IsRegistered())
                {
                    if (success)
                    {
                        // Only successful copies add storage history, but pending entries are
                        // still sent after a failure.
                        InsertStorageHistoryEntry(offsiteCopyResultEntry.TotalTrackedSize);
                    }
                    SendCmcUpdates();
                }
                CheckForStartFromScratch();
                FlagOldVersions(offsiteCopyResultEntry);
            }

            base.FinaliseOperations();
        }

        /// <summary>
        /// Determines the reason why any current offsite copies should not be used on primary backups.
        /// </summary>
        /// <param name="backupSettings">The backup settings.</param>
        /// <returns>The unavailable reason</returns>
        private UnavailableReason GetUnavailableReason(BackupSettings backupSettings)
        {
            // The address is checked first, so when both the address and the key changed,
            // BackupLocationChanged is returned.
            if (aosServerAddress != backupSettings.AosSettings.GetAosFullServerAddressAndUsername())
            {
                return UnavailableReason.BackupLocationChanged;
            }
            if (currentEncryptionKey != backupSettings.EncryptionKey)
            {
                return UnavailableReason.EncrpytionKeyChanged;
            }

            return UnavailableReason.Available;
        }

        /// <summary>
        /// Iterates over any VHDs involved in the offsite copy which have been backed up with a higher version of the AOS API
        /// and are now backed up to an older version. These other offsite copies need to be flagged as not available to be used
        /// for primary backups.
        /// </summary>
        /// <param name="offsiteCopyResultEntry">Offsite copy result entry from this offsite copy job.</param>
        private void FlagOldVersions(OffsiteCopyResultEntry offsiteCopyResultEntry)
        {
            // A null or empty version list leaves the stored result entries untouched.
            if (offsiteCopyResultEntry.AvailableAosVersions != null &&
                offsiteCopyResultEntry.AvailableAosVersions.Count > 0)
            {
                ResultStoreProvider resultStoreProvider = ResultStoreProvider.GetInstance();
                resultStoreProvider.UpdateDeletedOffsiteCopyResultEntries(offsiteCopyResultEntry.AvailableAosVersions);
            }
        }

        /// <summary>
        /// Checks whether Start From Scratch on secondary target has been detected and sets the corruption details
        /// for the primary backup job to use.
        /// </summary>
        private void CheckForStartFromScratch()
        {
            ConfigProvider configProvider = ConfigProvider.GetInstance();
            IConfigFile configFile = configProvider.GetCurrentConfig();
            SystemSettings systemSettings = configFile.GetSystemSettings();

            // A null detail clears the detected flag. Any non-null detail, even an empty string,
            // sets the flag and raises the event.
            if (resultEntry.ResetCorruptionDetail == null)
            {
                systemSettings.IsSecondaryStartFromScratchDetected = false;
                configProvider.UpdateSettings(configFile, true);
            }
            else
            {
                systemSettings.IsSecondaryStartFromScratchDetected = true;
                // Saved so that a later run granted reset permission can pass these details back
                // through ResetCorruptionDetail.
                systemSettings.SecondaryStartFromScratchDetails = resultEntry.ResetCorruptionDetail;
                configProvider.UpdateSettings(configFile, true);

                SfsEventArgs eventArgs = new SfsEventArgs()
                {
                    IsPrimaryBackupLocation = false
                };

                StartFromScratchDetectedEvent(this, eventArgs);
            }
        }

        /// <summary>
        /// Inserts an offsite storage history entry.
        /// </summary>
        /// <param name="totalTrackedSize">The offsite copy tracked size.</param>
        private void InsertStorageHistoryEntry(long totalTrackedSize)
        {
            // An original size of zero is taken to mean no copy was made, so no history row is
            // written.
            if (resultEntry.OriginalSize == 0)
            {
                log.Info($"Skipping storage history entry because an offsite copy was not taken.", this);
                return;
            }

            // Offsite entries are always recorded as network locations, keyed by the captured
            // server address.
            BackupLocationTypeBrief locationType = BackupLocationTypeBrief.Network;
            StorageHistoryProvider storageHistoryProvider = StorageHistoryProvider.GetInstance();
            log.Info($"Tracked size: {totalTrackedSize}, Original size: {resultEntry.OriginalSize}", this);
            storageHistoryProvider.InsertStorageEntry(
                resultEntry.OperationTimeStamp, aosServerAddress, locationType, totalTrackedSize,
                resultEntry.OriginalSize);
        }

        /// <summary>
        /// Sends pending operation history entries and storage history entries to the CMC.
        /// </summary>
        private void SendCmcUpdates()
        {
            CmcClientProvider cmc = CmcClientProvider.GetInstance();
            // Pending entries are sent only when SyncData returns true. Storage history is sent
            // before operation history.
            if (cmc.Infrastructure.SyncData())
            {
                cmc.Reporting.SendPendingStorageHistoryEntries();
                cmc.Reporting.SendPendingOperationHistoryEntries();
            }
        }

        /// <summary>
        /// Performs any necessary actions required on abort.
        /// </summary>
        protected override void OnAbort()
        {
            // Abort before MainOperations has created the agent controller does nothing here.
            winAgentController?.Abort();
        }
    }
}
