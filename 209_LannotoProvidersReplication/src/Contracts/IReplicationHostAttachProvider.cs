using System;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Replication.Data;
using System.Collections.Generic;

namespace Lannoto.Providers.Replication.Contracts
{
    /// <summary>
    /// Two attach overloads cover two Hyper-V generations: AttachVm2016 works from a mapping of
    /// restore paths to stored file paths, while AttachVm2012 works from the original name, a new
    /// guid, VSS metadata and a restored file list. Callers pick the overload for the host version;
    /// detach and power calls address the VM by its system id.
    /// </summary>
    public interface IReplicationHostAttachProvider
    {
        /// <summary>
        /// Attach the given replica OOS VM. Use this overload for Hyper-V 2016.
        /// </summary>
        /// <param name="mappedFilePaths">
        /// Key:   restore source file path (guid disk path, guid snapshot config path, guid avhdx path)
        /// Value: mapped file path in store (mapping path + SHA1 string in local storage)
        /// </param>
        /// <param name="mainRestorePath">Restore root path (passed to controller service)</param>
        /// <param name="details">Replication extra details</param>
        /// <param name="attachVmName">The name that the attached vm should be renamed to if the original name is over 100 characters long for Hyper-V 2016</param>
        ReplicationAttachedVmDetails AttachVm2016(SortedList<string, string> mappedFilePaths, string mainRestorePath, ReplicationExtraDetails details, string attachVmName);

        /// <summary>
        /// Attach the given replica OOS VM. Use this overload for Hyper-V 2012 and 2012 R2.
        /// </summary>
        /// <param name="originalSourceName">Original VM name saved on file list stream</param>
        /// <param name="newGuid">Changed VM guid. If the function supports Hyper-V 2016, please leave this to Guid.Empty</param>
        /// <param name="mainRestorePath">Main restore path</param>
        /// <param name="vssMetaData">VSS metadata</param>
        /// <param name="restoredFileList">Restored file list. Please use RestoreFileListReader to convert to local path to guid name.</param> 
        /// <param name="substitutions">Path substitutions</param>
        /// <param name="details">Replication extra details</param>
        ReplicationAttachedVmDetails AttachVm2012(string originalSourceName, Guid newGuid, string mainRestorePath, string vssMetaData, List<string> restoredFileList, SortedList<string, string> substitutions, ReplicationExtraDetails details);

        /// <summary>
        /// Get the auto-recover snapshot default GUID from the given VM guest OS restore extra info. Support only Hyper-V 2016
        /// </summary>
        /// <param name="guestOsRestoreExtraInfo">'vmguestosrestoreextrainfo' string</param>
        /// <param name="mainRestorePath">Main restore path</param>
        ReplicationAutorecoverSnapshotDetails GetAutorecoverSnapshotDefaultGuid(string guestOsRestoreExtraInfo, string mainRestorePath);

        /// <summary>
        /// Tries to detach the given VM.
        /// </summary>
        /// <param name="vmSystemId">System ID of the VM</param>
        /// <param name="details">Replication extra details</param>
        void DetachVm(Guid vmSystemId, ReplicationExtraDetails details);

        /// <summary>
        /// Powers on the given VM.
        /// </summary>
        /// <param name="attachedVmDetails">Details of the attached VM</param>
        /// <param name="details">Replication extra details</param>
        void TurnOnVm(ReplicationAttachedVmDetails attachedVmDetails, ReplicationExtraDetails details);

        /// <summary>
        /// Power off the given VM.
        /// </summary>
        /// <param name="vmSystemId">System ID of the VM</param>
        /// <param name="details">Replication extra details</param>
        /// <param name="force">Do forced poweroff of the VM</param>
        void SwitchOffVm(Guid vmSystemId, ReplicationExtraDetails details, bool force);
    }
}
