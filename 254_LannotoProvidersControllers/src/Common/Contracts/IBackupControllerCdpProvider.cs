using System;
using System.Threading;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Interfaces;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Vmb.SharedContracts.Data.Licensing;

namespace Lannoto.Providers.Controllers.Common.Contracts
{
    public interface IBackupControllerCdpProvider
    {
        long GetTrackedSize(Guid installationId, Inception inception);

        void PopulateTotalProtectedVmDataSizeInResult(BaseOperationResult operationResult, IBackupHistoryManager historyManager);

        /// <summary>
        /// Checks validity and consistency of backup and returns allow (true) or abort (false) operation
        /// </summary>
        /// <param name="host">The host</param>
        /// <param name="virtualMachine">The VM</param>
        /// <param name="vmEntity"> Store EntityIdentifier equivalent of VM </param>
        /// <param name="primaryBackupLocation">The primary backup location. </param>
        /// <param name="secondaryBackupLocation">The secondary backup location. </param>
        /// <param name="mainErrorMessage">Returns an error message</param>
        /// <param name="storeQueryOperation"></param>
        /// <param name="lastSuccesfulBackupForTimezone">Returns the datetime of the last backup successfully done in the specified time zone</param>
        /// <returns>(true) allow operation, (false) abort operation</returns>
        bool AllowOperation(HostBase host, VirtualMachineBase virtualMachine, VirtualMachineIdentifier vmEntity, BackupLocation primaryBackupLocation, BackupLocation secondaryBackupLocation, IStoreQueryOperation storeQueryOperation, out ErrorMessage mainErrorMessage, out DateTime lastSuccesfulBackupForTimezone, AllowOperationDelegateSbl del, DateTime? previousSuccessfullBackupVersion);

        /// <summary>
        /// Scan event log and return the number of events
        /// </summary>
        /// <param name="eventLogQueryProvider">The event log provider</param>
        /// <param name="result">The controller operation result</param>
        /// <param name="job">The job</param>
        /// <param name="operativeOptions">The operative options</param>
        /// <param name="backupHistoryManager"> </param>
        /// <param name="totalSuspiciousRecords">Returns the number of total suspicious records</param>
        /// <returns></returns>
        uint ScanEventLog(Lannoto.Contracts.Interfaces.HostManagement.IEventLogQueryProvider eventLogQueryProvider, BaseOperationResult result, Lannoto.Vmb.SharedContracts.Data.Jobs.Job job, Lannoto.Store.Contracts.OptionSupport.IOperativeOptions operativeOptions, Lannoto.Contracts.Interfaces.BackupData.IBackupHistoryManager backupHistoryManager, out long totalSuspiciousRecords);

        /// <summary>
        /// This method is used to determine if there is enough space to save at least one version 
        /// before any backup is done but after snapshot is taken. For some targets this method will do nothing
        /// </summary>
        /// <param name="sourceDescriptors"></param>
        /// <param name="freeSpaceOverride">This parameter allows space check values to be adapted (controlled by DWORD KEY (HKLM) for testing purposes</param>
        /// <param name="profileFolderProvider"></param>
        /// <param name="backupProvider"></param>
        /// <param name="licenseKeyEdition"></param>
        void CheckFreeSpace(ExtendedStoreSourceDescriptor[] sourceDescriptors, bool freeSpaceOverride, IProfileFolderProvider profileFolderProvider, Lannoto.Contracts.Interfaces.Controllers.Helpers.IBackupProvider backupProvider, LicenseKeyEdition licenseKeyEdition);

        /// <summary>
        /// Perform inline retention for the final SBL backup.
        /// </summary>
        /// <param name="entity">The entity</param>
        /// <param name="retentionSettings">The retention settings</param>
        /// <param name="storeBackupSession">The store backup session</param>
        /// <param name="backupHistoryManager">The backup history manager</param>
        /// <param name="previousSuccessfullBackupVersion">the previous successfull backup version</param>
        /// <param name="cancellationToken">Cancellation token to cancel the ongoing retention process</param>
        void PerformInlineRetentionSbl(EntityIdentifier entity, RetentionSettings retentionSettings, IStoreBackupSession storeBackupSession, IBackupHistoryManager backupHistoryManager, DateTime previousSuccessfullBackupVersion, CancellationToken cancellationToken);

        /// <summary>
        /// Accumulate the statistics in a backup history entry to the backup history manager
        /// </summary>
        /// <param name="backupHistoryEntry">The backup history entry</param>
        /// <param name="backupHistoryManager">The backup history manager</param>
        void AccumulateBackupHistoryEntryStatistics(BackupHistory backupHistoryEntry, IBackupHistoryManager backupHistoryManager);

        void CheckHostOs(Lannoto.Vmb.SharedContracts.Data.Config.HostType hostType, Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType hostOsType);

        /// <summary>
        /// Save vm details in store
        /// </summary>
        /// <param name="workingManager">WorkingManager instance</param>
        /// <param name="vmName"></param>
        /// <param name="vmClusterId"></param>
        /// <param name="vmHostId"></param>
        /// <param name="vmHostName"></param>
        void SaveVmDetails(ILocalFolderCache workingManager, string vmName, string vmClusterId, string vmHostId, string vmHostName);
    }

    public delegate bool AllowOperationDelegateSbl(HostBase host, VirtualMachineBase virtualMachine, VirtualMachineIdentifier vmEntity, BackupLocation primaryBackupLocation, BackupLocation secondaryBackupLocation, IStoreQueryOperation storeQueryOperation, out ErrorMessage mainErrorMessage, out DateTime lastSuccesfulBackupForTimezone);
}
