/*
 * Implements the controller provider contract with neutral answers and almost no work. Most
 * methods ignore their arguments, do nothing, or return null or zero. AllowOperation always
 * permits the operation. CheckAndPerformRepoRepairs refuses only a repair that is both required
 * and permitted. AccumulateBackupHistoryEntryStatistics writes a single trace line. The class
 * keeps no fields, so its calls share no state and can be made in any order.
 */
namespace Lannoto.Providers.Controllers.Common.InternalProviders
{
    using System;

    using Lannoto.Contracts.Data.BackupData;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.Controllers;
    using Lannoto.Contracts.Data.Controllers.Retention;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
    using Lannoto.Contracts.Data.HostManagement;
    using Lannoto.Contracts.Data.Jobs;
    using Lannoto.Contracts.Data.Licensing;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Interfaces;
    using Lannoto.Contracts.Interfaces.BackupData;
    using Lannoto.Contracts.Interfaces.Controllers.Helpers;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.KillList;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup.Retention;
    using Lannoto.Contracts.Interfaces.HostManagement;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.PathBuilders;
    using Lannoto.Contracts.Interfaces.PathBuilders.Providers.PathProviders;
    using Lannoto.Contracts.Deduplication;
    using Lannoto.Providers.Controllers.Common.Contracts;
    using Lannoto.Providers.Deduplication.Contracts;
    using Lannoto.Providers.Deduplication.Providers;

    /// <summary>
    /// Holds no state, so one instance can serve any number of callers in any order.
    /// </summary>
    public class BackupInterimProvider : IBackupControllerCdpProvider
    {
        /// <summary>
        /// Gives no verification result for any location; callers must be ready to receive null.
        /// </summary>
        public DataVerificationResults CreateDataVerificationResult(
            BackupLocation location)
        {
            return null;
        }

        /// <summary>
        /// Leaves the verification results unchanged and ignores every argument.
        /// </summary>
        public void SetAffectedVMs(
            IDataVerificationProvider verificationProvider,
            DataVerificationResults dataVerificationResults,
            string realmGuid,
            string realmPath,
            ILogProvider logger)
        {
        }

        /// <summary>
        /// Reports zero tracked bytes whatever repository, installation or entity type is passed.
        /// </summary>
        public long GetTrackedSize(
            RepositoryProvider repo,
            string installationId,
            EntityIdentifier.EntityTypes entityType)
        {
            return 0;
        }

        /// <summary>
        /// Adds no protected size to the operation result, which is returned to the caller
        /// unchanged.
        /// </summary>
        public void PopulateTotalProtectedVmDataSizeInResult(
            BaseOperationResult operationResult,
            IBackupHistoryManager historyManager,
            ILogProvider logger)
        {
        }

        /// <summary>
        /// Never blocks an operation: the error message is always null and the result is always
        /// true.
        /// </summary>
        public bool AllowOperation(
            Host host,
            VirtualMachine virtualMachine,
            BackupLocation primaryBackupLocation,
            BackupLocation secondaryBackupLocation,
            string vmBackupFolderPath,
            out ErrorMessage mainErrorMessage,
            out DateTime lastSuccesfulBackupForTimezone,
            AllowOperationDelegate del,
            DateTime? previousSuccessfullBackupVersion)
        {
            // C# requires both out values to be assigned before returning, so they start at null
            // and DateTime.MinValue.
            mainErrorMessage = null;
            lastSuccesfulBackupForTimezone = DateTime.MinValue;

            // The last successful time is taken from the previous backup version when one is
            // given. For example, passing 01:00 on some day returns that same value, while passing
            // null leaves DateTime.MinValue.
            if (previousSuccessfullBackupVersion != null)
            {
                lastSuccesfulBackupForTimezone = previousSuccessfullBackupVersion.Value;
            }

            return true;
        }

        /// <summary>
        /// Scans nothing.
        /// </summary>
        public uint ScanEventLog(
            IEventLogQueryProvider eventLogQueryProvider,
            BaseOperationResult result,
            Job job,
            IConfigurationProvider configurationProvider,
            IBackupHistoryManager backupHistoryManager,
            ILogProvider logger,
            out long totalSuspiciousRecords)
        {
            // Reports zero matching events and zero suspicious records on every call.
            totalSuspiciousRecords = 0;
            return (uint)0;
        }

        /// <summary>
        /// Performs no free-space test, so it never throws for low space, whatever the override
        /// flag says.
        /// </summary>
        public void CheckFreeSpace(
            SourceDescriptor[] sourceDescriptors,
            bool freeSpaceOverride,
            IProfileFolderProvider profileFolderProvider,
            IBackupProvider backupProvider,
            ILogProvider logger,
            LicenseKeyEdition licenseKeyEdition)
        {
        }

        public void CheckAndPerformRepoRepairs(
            ResetFlag resetFlag,
            BackupLocation location,
            ResetCorruptionDetail resetCorruptionDetail,
            string tempFolderPath,
            IConfigurationProvider configurationProvider,
            ILogProvider logProvider)
        {
            // Throws only when a reset is both required and granted. Required but not granted, or
            // not required at all, returns silently with no repair. For example,
            // ResetRequired=true with ResetPermissionGranted=false is a no-op.
            if (resetFlag.ResetRequired && resetFlag.ResetPermissionGranted)
            {
                throw new NotSupportedException("Interim CheckAndPerformRepoRepairs");
            }
        }

        /// <summary>
        /// Runs no VM health check, so it neither throws nor reports problems.
        /// </summary>
        public void CheckVmHealth(RepositoryProvider repo, string customerId, string clusterId, string vmId)
        {
        }

        /// <summary>
        /// Runs no entity health check.
        /// </summary>
        public void CheckEntityHealth(RepositoryProvider repo, EntityIdentifier entity)
        {
        }

        /// <summary>
        /// Removes no backup data, and ignores the kill-list and retention factories.
        /// </summary>
        public void PerformInlineRetention(
            DedupService dedupServiceDetails,
            Job jobDetails,
            Guid realmId,
            RetentionSettings retentionSettings,
            IKillListServiceFactory killListServiceFactory,
            IRetentionPolicyFactory retentionPolicyFactory,
            IWorkingFolderManager workingFolderManager,
            IRepositoryBackupContext repoBackupContext,
            IBackupHistoryManager backupHistoryManager,
            IConfigurationProvider cfg,
            IDataVerificationProvider dataVerificationProvider,
            ILogProvider logger)
        {
        }

        public void AccumulateBackupHistoryEntryStatistics(
            BackupHistory backupHistoryEntry,
            IBackupHistoryManager backupHistoryManager,
            ILogProvider logger)
        {
            // The only effect is one trace entry, so the logger must not be null.
            logger.Trace(this, System.Reflection.MethodBase.GetCurrentMethod(), "No accumulation");
        }

        /// <summary>
        /// Applies no cutoff date and adds nothing to the retention results list.
        /// </summary>
        public void PerformV6Retention(
            IProviderFactory providerFactory,
            DateTime cutoffDate,
            BackupLocation backupLocation,
            Host hostMachine,
            VirtualMachine virtualMachine,
            System.Collections.Generic.List<RetentionResults> controllerRetentionResults,
            ILogProvider logger)
        {
        }

        /// <summary>
        /// Accepts every host type and OS combination without a check.
        /// </summary>
        public void CheckHostOs(
            HostType hostType,
            HostOperatingSystemType hostOsType,
            ILogProvider logger)
        {
        }

        /// <summary>
        /// Stores no VM details in the working folder.
        /// </summary>
        public void SaveVmDetails(
            IWorkingFolderManager workingManager,
            string vmName,
            string vmClusterId,
            string vmHostId,
            string vmHostName)
        {
        }
    }
}
