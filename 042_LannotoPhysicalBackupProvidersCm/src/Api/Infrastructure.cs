/*
 * Builds a summary of this server's backup state and sends it through the physical server SDK's
 * infrastructure API, and also forwards the installation status and the service version. The
 * summary draws on the current configuration, the license, the next scheduled backup and offsite
 * copy times, and the latest backup and offsite copy results read from the local result store. The
 * public SyncData gathers all of this outside any lock. It then enters a static lock, reads the
 * resync-all flag and calls the private SyncData. If that call fails without a full resync, it
 * retries once with one. The flag is saved as true when the sync fails and cleared after a
 * successful sync that used it. Every SDK call goes through the base class's InvokeSDKCall.
 */
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using Lannoto.Common.Tracing.Sources;
using Lannoto.PhysicalBackup.Common;
using Lannoto.PhysicalBackup.Contracts.Data.Cloud.Api;
using Lannoto.PhysicalBackup.Contracts.Data.Licensing;
using Lannoto.PhysicalBackup.Providers.CmcClient.Common;
using Lannoto.PhysicalBackup.Providers.CmcClient.Mappers;
using Lannoto.PhysicalBackup.Providers.Config;
using Lannoto.PhysicalBackup.Providers.ResultStore;
using WelleRix.Contracts.Dto.PhysicalServerApi;
using WelleRix.Contracts.Dto.PhysicalServerSdk;
using System;
using System.Collections.Generic;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Api
{
    public class Infrastructure : BaseApi, IInfrastructure
    {
        /// <summary>
        /// Static, so SyncData calls on different instances also run one at a time through the
        /// read, sync and save steps for the ResyncAllNeeded flag.
        /// </summary>
        private static readonly object syncDataLock = new object();

        /// <summary>
        /// Hands the trace source and SDK provider to BaseApi, which supplies the logger,
        /// physicalServerSdkProvider and InvokeSDKCall used below.
        /// </summary>
        internal Infrastructure(ITraceSource logProvider,
            IPhysicalServerSdkProvider physicalServerSdkProvider) :
            base(logProvider, physicalServerSdkProvider)
        {
        }

        /// <summary>
        /// Returns true only when the SDK result's Outcome is Success, and any other outcome gives
        /// false; resyncAll is passed straight to the SDK's SyncData.
        /// </summary>
        private bool SyncData(PhysicalServerSummary physicalServerSummary, bool resyncAll = false)
        {
            CloudReturnResult result = InvokeSDKCall(() =>
                physicalServerSdkProvider.Infrastructure.SyncData(physicalServerSummary, resyncAll));

            return (result.Outcome == Outcome.Success);
        }

        /// <summary>
        /// The SDK result is dropped, so callers get no signal if the status update fails.
        /// </summary>
        public void UpdateInstallationStatus(WelleRix.Contracts.Dto.Enums.Common.InstallationStatus installationStatus) => InvokeSDKCall(() => physicalServerSdkProvider.Infrastructure.UpdateInstallationStatus(installationStatus));

        public void UpdateInstallationDetails()
        {
            // Only the Version field is set here, taken from Utilities.GetServiceVersion.
            PhysicalServerInstallationDetails installationDetails = new PhysicalServerInstallationDetails
            {
                Version = Utilities.GetServiceVersion()
            };

            InvokeSDKCall(() => physicalServerSdkProvider.Infrastructure.UpdateInstallationDetails(installationDetails));
        }

        public bool SyncData()
        {
            logger.Info("Syncing infrastructure data...", this);
            // This config object is read here and is later changed and saved inside the lock, so
            // the summary and the flag handling work on the same instance.
            ConfigProvider configProvider = ConfigProvider.GetInstance();
            Contracts.Interfaces.IConfigFile config = configProvider.GetCurrentConfig();
            Contracts.Data.BackupSettings backupSettings = config.GetBackupSettings();
            LicenseInformation licenseInformation = config.GetLicenseInformation();

            // Configured and HasBackupLocation test the same path, so they always agree. Each time
            // is sent with the local zone id and BaseUtcOffset in minutes, which ignores daylight
            // saving: a UTC+1 zone in summer still sends 60. Convert.ToInt16 fits because offsets
            // stay within about ±840 minutes.
            PhysicalServerSummary physicalServerSummary = new PhysicalServerSummary
            {
                Configured = !string.IsNullOrEmpty(backupSettings.BackupLocationDetails.Path),
                HasOffsiteLocation = backupSettings.AosSettings.AosEnabled,
                HasBackupLocation = !string.IsNullOrEmpty(backupSettings.BackupLocationDetails.Path),
                NextBackupTimeTz = TimeZoneInfo.Local.Id,
                NextBackupTime = CmcClientProvider.UIFunctions.GetNextBackupTime(),
                NextBackupTimeOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes),
                NextOffsiteCopyTimeTz = TimeZoneInfo.Local.Id,
                NextOffsiteCopyTime = CmcClientProvider.UIFunctions.GetNextOffsiteCopyTime(),
                NextOffsiteCopyTimeOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes),
                SubscriptionLicenseValid = licenseInformation.Edition == KeyEditions.Subscription,
                LicenseKeyId = licenseInformation.UniqueId,
                SignedLicenseKey = licenseInformation.LicenseKey,
            };

            // Set more latest last attempted statistics 
            ResultStoreProvider resultStore = ResultStoreProvider.GetInstance();
            // The store must be opened before the GetLatest queries below read from it.
            resultStore.Open();

            // Get latest backup
            List<WindowsAgent.Providers.Common.Contracts.Data.ResultEntry> operationHistory =
                resultStore.GetLatestResultEntries(1, Contracts.Data.JobOperationTypes.Backup);

            // When no backup entry exists, every LastBackup and LastAttemptedBackup field keeps
            // its default value.
            if (operationHistory.Count > 0)
            {
                logger.Info("Latest backup found.", this);

                WindowsAgent.Providers.Common.Contracts.Data.ResultEntry latestBackup = operationHistory[0];
                physicalServerSummary.LastBackupJobId = latestBackup.JobId.ToString();
                physicalServerSummary.LastBackupDuration = latestBackup.Duration;
                physicalServerSummary.LastBackupResult = ResultTypeMapper.ToOperationResult(latestBackup.Result);
                physicalServerSummary.LastBackupHasWarnings = latestBackup.Result == WindowsAgent.Providers.Common.Contracts.Data.ResultType.SuccessWithWarnings;
                // ChangedBytes is sent as the original transfer size, and CompressedSize fills
                // both the processed transfer size and the total latest size.
                physicalServerSummary.LastBackupOriginalTransferSize = latestBackup.ChangedBytes;
                physicalServerSummary.LastBackupProcessedTransferSize = latestBackup.CompressedSize;
                physicalServerSummary.LastBackupTotalLatestSize = latestBackup.CompressedSize;
                physicalServerSummary.LastBackupTotalSourceSize = latestBackup.OriginalSize;
                physicalServerSummary.LastBackupTime = latestBackup.OperationTimeStamp;
                physicalServerSummary.LastBackupTimeTz = TimeZoneInfo.Local.Id;
                physicalServerSummary.LastBackupTimeOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);

                // The attempted fields come from the same latest entry, so they equal the
                // LastBackup fields whatever the result was.
                physicalServerSummary.LastAttemptedBackupDuration = latestBackup.Duration;
                physicalServerSummary.LastAttemptedBackupOriginalTransferSize = latestBackup.ChangedBytes;
                physicalServerSummary.LastAttemptedBackupProcessedTransferSize = latestBackup.CompressedSize;
                physicalServerSummary.LastAttemptedBackupTime = latestBackup.OperationTimeStamp;
                physicalServerSummary.LastAttemptedBackupTimeTz = TimeZoneInfo.Local.Id;
                physicalServerSummary.LastAttemptedBackupTimeOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);

                physicalServerSummary.LastAttemptedBackupTotalLatestSize = latestBackup.CompressedSize;
                physicalServerSummary.LastAttemptedBackupTotalSourceSize = latestBackup.OriginalSize;
                // TotalBackupSize is the latest entry's OriginalSize, not a sum over history.
                physicalServerSummary.TotalBackupSize = latestBackup.OriginalSize;
            }

            // Get latest backup schedule
            WindowsAgent.Providers.Common.Contracts.Data.BackupResultEntry latestScheduledBackup = resultStore.GetLatestScheduledBackup();
            // The scheduled-backup fields are set only when the store returns an entry, and are
            // otherwise left at their defaults.
            if (latestScheduledBackup != null)
            {
                logger.Info($"Last scheduled backup found. {latestScheduledBackup.VersionTimestamp}", this);

                physicalServerSummary.LastBackupScheduleTime = latestScheduledBackup.OperationTimeStamp;
                physicalServerSummary.LastBackupScheduleTimeTz = TimeZoneInfo.Local.Id;
                physicalServerSummary.LastBackupScheduleTimeOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
            }

            // Get latest offsite copy
            operationHistory = resultStore.GetLatestResultEntries(1, Contracts.Data.JobOperationTypes.OffsiteCopy);
            // Mirrors the backup block for offsite copies, and leaves every offsite field at its
            // default when no entry exists.
            if (operationHistory.Count > 0)
            {
                logger.Info("Latest offsite backup found.", this);

                WindowsAgent.Providers.Common.Contracts.Data.ResultEntry latestOffsiteCopy = operationHistory[0];
                physicalServerSummary.LastOffsiteCopyJobId = latestOffsiteCopy.JobId.ToString();
                physicalServerSummary.LastOffsiteCopyDuration = latestOffsiteCopy.Duration;
                physicalServerSummary.LastOffsiteCopyResult = ResultTypeMapper.ToOperationResult(latestOffsiteCopy.Result);
                physicalServerSummary.LastOffsiteCopyHasWarnings = latestOffsiteCopy.Result == WindowsAgent.Providers.Common.Contracts.Data.ResultType.SuccessWithWarnings;
                physicalServerSummary.LastOffsiteCopyOriginalTransferSize = latestOffsiteCopy.ChangedBytes;
                physicalServerSummary.LastOffsiteCopyProcessedTransferSize = latestOffsiteCopy.CompressedSize;
                physicalServerSummary.LastOffsiteCopyTotalLatestSize = latestOffsiteCopy.CompressedSize;
                // The source size goes to LastOffsiteCopyTotalVmSourceSize, unlike the backup
                // block's LastBackupTotalSourceSize.
                physicalServerSummary.LastOffsiteCopyTotalVmSourceSize = latestOffsiteCopy.OriginalSize;
                physicalServerSummary.LastOffsiteCopyTime = latestOffsiteCopy.OperationTimeStamp;
                physicalServerSummary.LastOffsiteCopyTimeTz = TimeZoneInfo.Local.Id;
                physicalServerSummary.LastOffsiteCopyTimeOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);

                physicalServerSummary.LastAttemptedOffsiteCopyDuration = latestOffsiteCopy.Duration;
                physicalServerSummary.LastAttemptedOffsiteCopyOriginalTransferSize = latestOffsiteCopy.ChangedBytes;
                physicalServerSummary.LastAttemptedOffsiteCopyProcessedTransferSize = latestOffsiteCopy.CompressedSize;
                physicalServerSummary.LastAttemptedOffsiteCopyTime = latestOffsiteCopy.OperationTimeStamp;
                physicalServerSummary.LastAttemptedOffsiteCopyTimeTz = TimeZoneInfo.Local.Id;
                physicalServerSummary.LastAttemptedOffsiteCopyTimeOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
                physicalServerSummary.LastAttemptedOffsiteCopyTotalLatestSize = latestOffsiteCopy.CompressedSize;
                physicalServerSummary.LastAttemptedOffsiteCopyTotalVmSourceSize = latestOffsiteCopy.OriginalSize;

                physicalServerSummary.TotalOffsiteCopySize = latestOffsiteCopy.OriginalSize;
            }

            // Get latest offsite copy schedule
            WindowsAgent.Providers.Common.Contracts.Data.ResultEntry latestScheduledOffsiteCopy = resultStore.GetLatestScheduledOffsiteCopy();
            // Null means no scheduled offsite copy, and the schedule fields are then left unset.
            if (latestScheduledOffsiteCopy != null)
            {
                logger.Info($"Last scheduled offsite backup found. {latestScheduledOffsiteCopy.VersionTimestamp}", this);

                physicalServerSummary.LastOffsiteCopyScheduleTime = latestScheduledOffsiteCopy.OperationTimeStamp;
                physicalServerSummary.LastOffsiteCopyScheduleTimeTz = TimeZoneInfo.Local.Id;
                physicalServerSummary.LastOffsiteCopyScheduleTimeOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes);
            }

            // Only the SDK call and the flag handling are locked; the summary built above may
            // already be a little stale by the time the lock is taken.
            lock (syncDataLock)
            {
                logger.Info("Entered SyncData lock.", this);

                // Check if we need to resync all and if so rollback the flag if the call succeeds 
                Contracts.Data.SystemSettings systemSettings = config.GetSystemSettings(); // Because we might need to reset the flag we need to pull the latest settings
                bool resyncAll = systemSettings.ResyncAllNeeded;
                // Trace: with the flag false, a failed call is retried with resyncAll true. If the
                // retry succeeds the method returns true and the flag stays false. If the flag was
                // already true, the short-circuit skips the retry and goes straight to the failure
                // path.
                if (!SyncData(physicalServerSummary, resyncAll))
                {
                    logger.Info($"Failed to sync data. ResyncAll: {resyncAll}", this);

                    // Retry with a full resync in case the sync failed but ResyncAll is false
                    if (resyncAll || !SyncData(physicalServerSummary, resyncAll: true))
                    {
                        // Logs the original flag value, not the true used by the retry.
                        logger.Info($"Failed to sync data. ResyncAll: {resyncAll}", this);
                        // Set resync all in local settings file to true
                        systemSettings.ResyncAllNeeded = true;
                        // Sets the flag on the settings and saves the config to disk, so a later
                        // SyncData starts with a full resync.
                        configProvider.UpdateSettings(config, saveToDisk: true);

                        return false;
                    }
                }

                // Once the sync succeeds, reset the flag to false
                if (resyncAll)
                {
                    // Reached only when this call began with the flag true and the sync succeeded,
                    // so a success gained through the retry alone never writes settings.
                    logger.Info("Resetting resync all flag...", this);
                    systemSettings.ResyncAllNeeded = false;
                    configProvider.UpdateSettings(config, saveToDisk: true);
                }

                logger.Info("Sync data succeeded.", this);
            }

            // Returns true when either the first call or the full-resync retry succeeded.
            return true;
        }
    }
}
