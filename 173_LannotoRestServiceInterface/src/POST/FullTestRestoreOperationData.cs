using System.Runtime.Serialization;

namespace Lannoto.RestService.Interface.POST
{
    /// <summary>
    /// POST data for a full test restore. It has the same members as RestoreOperationData except
    /// RestoredVirtualMachineName, so the caller cannot choose the name of the restored machine.
    /// DecryptionKey only needs a value when the backup is encrypted.
    /// </summary>
    [DataContract]
    public class FullTestRestoreOperationData
    {
        /// The Id of the backup location we are restoring from. This is the Backup Location Id.
        [DataMember]
        public string RestoreFromLocationId { get; set; }

        /// The version of backup we are restoring from. This is a dateTime in string format, which can be retreived from <see cref="Host"/>.
        [DataMember]
        public string RestoreBackupVersion { get; set; }

        /// The name of the original VM we want to restore.
        [DataMember]
        public string OriginalVirtualMachineName { get; set; }

        /// If true, the network interfaces of the restored VM will be disabled
        [DataMember]
        public bool DisableNicOnRestoredVirtualMachine { get; set; }

        /// The Id of the hypervisor we are restoring to.
        [DataMember]
        public string RestoreToLannotoHostId { get; set; }

        /// The Datastore to which to restore the VM.
        [DataMember]
        public string RestoreToLocation { get; set; }

        /// The full path of the backup folder.
        [DataMember]
        public string BackupFolderPath { get; set; }

        /// The VM Hypervisor VM Uuid (GUID).
        [DataMember]
        public string HypervisorVirtualMachineUuid { get; set; }

        /// The Decryption Key to use for restoring from encrypted VM backup
        [DataMember]
        public string DecryptionKey { get; set; }
    }
}
