/*
 * Declares the VMware side of a backup. It covers VSS preparation and freeze, snapshot handling,
 * reading the machine configuration and its disks, and streaming disk data. It also covers changed
 * block tracking (CBT) control and queries. Most per-disk queries take a virtual disk key string,
 * and the incremental ones also take a previous change id.
 */
using System.Collections.Generic;
using static Lannoto.Contracts.Data.HostManagement.Vss;
using Lannoto.Contracts.Data.Vmware;
using static Lannoto.Contracts.Data.Vmware.GuestHelper;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Lannoto.Vmb.SharedContracts.Data.Jobs;

namespace Lannoto.Contracts.Interfaces.Controllers.Helpers
{
    public interface IVmwareBackupProvider
    {
        bool CheckVssBackupComponentsDocument(string backupComponentDocument, string tempFolderPath, out WritersPresent writersPresent, out List<KeyValuePair<string, bool>> writerResults, out List<KeyValuePair<string, string>> writerNames);
        /// <summary>
        /// Returns a success flag along with many out values: whether VSS succeeded, the reason
        /// when it is not supported, writer presence, per-writer results and names, and the VSS
        /// documents. The quiesced argument defaults to true.
        /// </summary>
        bool PrepareBackup(string tempFolderPath, out bool vssSuccess, out NotSupportedReason notSupportedReason, out WritersPresent writersPresent, out List<KeyValuePair<string, bool>> writerResults, out List<KeyValuePair<string, string>> writerNames, out IEnumerable<string> vssDocuments, bool quiesced = true);
        bool VssFreezeSnapshot(string tempFolderPath);
        void CompleteFreezeSnapshot();
        void DeleteSnapshotIfPresent();
        System.IO.MemoryStream GetVirtualMachineConfigStream();
        string GetVirtualMachineConfigString();
        IEnumerable<Vmdk> GetVirtualDisksAndConvertToVmdks(bool useSnapshot);
        /// <summary>
        /// The utc argument defaults to false.
        /// </summary>
        System.DateTime GetSnapshotCreateTime(bool utc = false);
        bool IsVirtualMachineCbtEnabled();
        System.IO.Stream GetBackupStream(string uuid, HostOperatingSystemType hostOS, VmwareManagedProcessData managedProcessData);
        System.DateTime GetServerTime();
        /// <summary>
        /// Callers that omit the argument pass true for disposeSession.
        /// </summary>
        void ReleaseBackup(bool disposeSession = true);
        /// <summary>
        /// The enableIfDisabled argument defaults to false.
        /// </summary>
        void ReenableCbt(bool enableIfDisabled = false);
        void EnableCbt();
        void DisableCbt();
        bool IsCbtSupported(string virtualDiskKey);
        bool IsCbtEnabled(string virtualDiskKey);
        bool IsActiveDiskAreasSupported(string virtualDiskKey);
        bool IsCbtResetRequired(string virtualDiskKey, string previousChangeSet);
        long GetCbtSizeRequired(string virtualDiskKey, string previousChangeId);
        long GetDiskCapacity(string virtualDiskKey);
        /// <summary>
        /// The alignToBlockSize argument defaults to 128 * 1024, which is 131072.
        /// </summary>
        IEnumerable<ChangedBlock> GetChangedBlocks(string virtualDiskKey, string previousChangeId, long alignToBlockSize = 128L * 1024L);
    }
}
