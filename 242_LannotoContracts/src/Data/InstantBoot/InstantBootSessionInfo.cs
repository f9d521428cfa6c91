/*
 * Holds the working state of one instant boot session: its status and host type, a provider member
 * for each platform, the backup history manager, the backup location and disks, open disk streams,
 * the restored machine and its target host, and any error. Two component wrappers for store
 * sessions sit alongside but are not data members.
 */
namespace Lannoto.Contracts.Data.InstantBoot
{
    using System.Collections.Generic;
    using System.IO;
    using Lannoto.Common.Castle;
    using Lannoto.Contracts.Interfaces.BackupData;
    using Lannoto.Contracts.Interfaces.InstantBoot;
    using Lannoto.Store.Contracts;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using Messages;
    using System.Runtime.Serialization;
    using Lannoto.Contracts.Data.Messages;

    [DataContract]
    public class InstantBootSessionInfo
    {
        [DataMember]
        public string SessionId { get; set; }

        [DataMember]
        public HostType HostType { get; set; }

        [DataMember]
        public InstantBootStatus InstantBootStatus { get; set; }

        /// <summary>
        /// There is one provider member per platform. Nothing in this class makes sure that only
        /// the one matching HostType is set.
        /// </summary>
        [DataMember]
        public IVmwareBootFromBackupProvider VmwareBootFromBackupDriveProvider { get; set; }

        [DataMember]
        public IHyperVBootFromBackupProvider HyperVBootFromBackupProvider { get; set; }

        [DataMember]
        public IProxmoxBootFromBackupOpera ProxmoxBootFromBackupOpera { get; set; }

        [DataMember]
        public IBackupHistoryManager BackupHistoryManager { get; set; }

        [DataMember]
        public string[] VmRestoreDisks { get; set; }

        [DataMember]
        public BackupLocation BackupLocation { get; set; }

        /// <summary>
        /// The constructor creates this list empty, so callers can add streams without a null
        /// check. A serializer that skips constructors, as DataContractSerializer does, leaves it
        /// null unless the data supplies it.
        /// </summary>
        [DataMember]
        public List<Stream> VirtualDiskStreams { get; set; }

        [DataMember]
        public string RestoredVirtualMachineSystemId { get; set; }

        [DataMember]
        public string RestoredVirtualMachineName { get; set; }

        [DataMember]
        public HostBase RestoreToHost { get; set; }

        [DataMember]
        public ErrorMessage ErrorMessage { get; set; }

        /// <summary>
        /// Without DataMember, these two are never serialized and exist only in the process that
        /// set them.
        /// </summary>
        public IComponentWrapper<IStoreRestoreSession> StoreRestoreSession { get; set; }
        public IComponentWrapper<ISession> StoreSession { get; set; }

        /// <summary>
        /// Only VirtualDiskStreams gets a value here. Every other member starts as null, false or
        /// its type's default.
        /// </summary>
        public InstantBootSessionInfo()
        {
            VirtualDiskStreams = new List<Stream>();
        }
    }
}
