/*
 * Declares the helper a backup controller uses to build backup history entries, test file
 * exclusions, detect encryption hash and treatment changes, prepare backup data and check free
 * space. PreviousSuccessfulBackupEntry can be both read and set, so callers and the implementation
 * share it as state between calls.
 */
using System.Collections.Generic;
using System.Threading;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Cdp;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using static Lannoto.Vmb.SharedContracts.Data.DataTransfer.Treatment;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using HostOperatingSystemType = Lannoto.Vmb.SharedContracts.Data.HostManagement.HostOperatingSystemType;

namespace Lannoto.Contracts.Interfaces.Controllers.Helpers
{
    public interface IBackupProvider
    {
        BackupHistory PreviousSuccessfulBackupEntry { get; set; }
        void DeleteBackupFolder(string vmBackupLocation);

        /// <summary>
        /// Builds a history entry from the source files, the snapshot result and the host details.
        /// The optional trailing arguments default to null or to the Unknown enum values, so
        /// callers that omit them pass no machine state, CDP type, VSS consistency or hypervisor
        /// config version.
        /// </summary>
        BackupHistory SetUpNewBackupHistoryEntry(List<BackupSourceFile> backupSourceFiles,
            List<KeyValuePair<string, string>> AdditionalExclusions, IBackupHistoryManager backupHistoryManager,
            Job currentJob, System.DateTime versionTime, SnapshotResult snapshotResult, string snapshotMetadata,
            string encPassword, string hostName, HostOperatingSystemType hostOperatingSystem, string productVersion,
            string virtualMachineHardwareVersion, string timezoneId, int timezoneOffset, VirtualMachineState? machineState = null,
            CdpBackupHistoryType cdpBackupType = CdpBackupHistoryType.Unknown, BackupHistoryConsistencyType vssConsistencyType = BackupHistoryConsistencyType.Unknown,
            string hypervisorConfigVersion = null);

        /// <summary>
        /// The isHyperV flag tells the test which hypervisor the file belongs to.
        /// </summary>
        bool IsBackupFileExcluded(BackupFile backupFile, bool isHyperV);
        bool CheckEcHashChange(string newEcHash);
        bool CheckTreatmentChange();
        string GetVmdkPath(string fileName);
        /// <summary>
        /// Both the createIfNecessary flag and the cancellation token are supplied by the caller on
        /// every call.
        /// </summary>
        void GetAndPrepareBackupData(IBackupHistoryManager backupHistoryManager, bool createIfNecessary, CancellationToken cancellationToken);
        /// <summary>
        /// There are two overloads. This one takes a required size as a long and an optional
        /// license edition; the next takes a list of backup file paths and the treatment to apply
        /// to them.
        /// </summary>
        void CheckFreeSpace(long sizeRequired, LicenseKeyEdition? licenseKeyEdition);
        void CheckFreeSpace(List<string> backupFiles, TreatmentType backupTreatment);
        void CalculateBackupHistoryOriginalSize(BackupHistory historyEntry);
    }
}
