/*
 * Implements the CDP backup controller provider contract without doing any work. Size and
 * event-log queries report zero, the checks and the retention, save and populate methods do
 * nothing, and AllowOperation returns true. Statistics accumulation only writes a trace line.
 */
using System;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.HostManagement;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.Controllers.Common.Contracts;
using Lannoto.Providers.Deduplication.Contracts;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Operation.Genesis;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Licensing;

namespace Lannoto.Providers.Controllers.Common.InternalProviders
{
    internal class BackupControllerInterimProvider : IBackupControllerCdpProvider
    {
        public long GetTrackedSize(Guid installationId, Inception inception)
        {
            // Reports zero tracked bytes whatever the installation or inception, so callers see no
            // tracked data for this provider.
            return 0;
        }

        public void PopulateTotalProtectedVmDataSizeInResult(BaseOperationResult operationResult, IBackupHistoryManager historyManager)
        {
        }

        public bool AllowOperation(HostBase host, VirtualMachineBase virtualMachine, VirtualMachineIdentifier vmEntity, BackupLocation primaryBackupLocation, BackupLocation secondaryBackupLocation, IStoreQueryOperation storeQueryOperation, out ErrorMessage mainErrorMessage, out DateTime lastSuccesfulBackupForTimezone, AllowOperationDelegateSbl allowOperationDelegate, DateTime? previousSuccessfullBackupVersion)
        {
            // Out parameters must be set on every path; a null message tells the caller there is
            // no error to report.
            mainErrorMessage = null;
            // With no previous version the timestamp stays at DateTime.MinValue. If a value such
            // as 10:00 is given, that same 10:00 is passed back unchanged.
            lastSuccesfulBackupForTimezone = DateTime.MinValue;
            if (previousSuccessfullBackupVersion.HasValue)
            {
                lastSuccesfulBackupForTimezone = previousSuccessfullBackupVersion.Value;
            }
            // The operation is permitted for every host, machine and location; the delegate and
            // store query are never consulted.
            return true;
        }

        public uint ScanEventLog(IEventLogQueryProvider eventLogQueryProvider, BaseOperationResult result, Job job, IOperativeOptions operativeOptions, IBackupHistoryManager backupHistoryManager, out long totalSuspiciousRecords)
        {
            // No records are scanned, so the suspicious count is zero.
            totalSuspiciousRecords = 0;
            // The zero return matches the zero suspicious count.
            return 0;
        }

        public void CheckFreeSpace(ExtendedStoreSourceDescriptor[] sourceDescriptors, bool freeSpaceOverride, IProfileFolderProvider profileFolderProvider, IBackupProvider backupProvider, LicenseKeyEdition licenseKeyEdition)
        {
        }

        public void PerformInlineRetentionSbl(EntityIdentifier entityIdentifier, Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations.RetentionSettings retentionSettings, IStoreBackupSession storeBackupSession, IBackupHistoryManager backupHistoryManager, DateTime previousSuccessfullBackupVersion, CancellationToken cancellationToken)
        {
        }

        public void AccumulateBackupHistoryEntryStatistics(BackupHistory backupHistoryEntry, IBackupHistoryManager backupHistoryManager)
        {
            // Nothing is added to the history entry or manager; only this informational trace is
            // written.
            Tracer.Info("No accumulation", this, nameof(AccumulateBackupHistoryEntryStatistics));
        }

        public void CheckHostOs(HostType hostType, Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType hostOsType)
        {
        }

        public void SaveVmDetails(Lannoto.Store.Contracts.Interfaces.ILocalFolderCache workingManager, string vmName, string vmClusterId, string vmHostId, string vmHostName)
        {
        }
    }
}
