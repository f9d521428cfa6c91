/*
 * Declares the VSS backup calls: get VM file lists and drives to shadow, get one VM's
 * crash-consistent file list, run or start a shadow copy, delete shadows or sets by Guid, and list
 * snapshots.
 */
using Lannoto.Contracts.Data.Messages;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Vss;
using Lannoto.Contracts.Data.VSS;
using System;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.VSS
{
    public interface IVssBackupProvider
    {
        /// <summary>
        /// The method returns void and reports an Exception through an out parameter alongside the
        /// two lists.
        /// </summary>
        void GetFileLists(List<VirtualMachineBase> virtualMachines, out List<VmVssDescriptor> pVssVmDescriptors, out List<string> drivesToShadow, out Exception exception);

        List<FileLocationDetails> GetCrashConsistentFileListForVm(string vmId);

        /// <summary>
        /// Every result comes back through out parameters. These include successful VM ids,
        /// dictionaries of crash-consistent and removed VMs with their exceptions, metadata, added
        /// exclusions, an error message, the snapshot time and the snapshot set id.
        /// </summary>
        void ShadowCopy(bool appConsistent, List<VirtualMachineBase> virtualMachines, SnapshotQueueItem snapshotQueueItem, out List<VmVssDescriptor> pVssVmDescriptors, out List<string> pSuccessfulVms, out Dictionary<string, Exception> pCrashConsistentVms, out Dictionary<string, Exception> pRemovedVms, out Dictionary<string, string> pVssMetadataCollection, out Dictionary<string, List<KeyValuePair<string, string>>> pAdditionalExclusions, out string identifier, out ErrorMessage errorMessage, out List<string> disksToShadow, out DateTime snapshotTimeStamp, out string snaphostSetId);

        Guid StartShadowCopy();

        bool DeleteShadow(Guid snapshotId);

        bool DeleteShadowSet(Guid snapshotSetId);

        Dictionary<string, int> ListVolumeSnapshots();

        List<Guid> ListSnapshotIds();
    }
}
