namespace Lannoto.RestService.Interface.POST
{
   
    using System.Runtime.Serialization;
    /// <summary>
    /// Defines the POST data needed to verify a backup.
    /// </summary>
    [DataContract]
    public class VerificationOperationData
    {
        /// The Id of the backup location we are verifying the backup from. This is the Backup Location Id.
        [DataMember]
        public string VerificationLocationId { get; set; }

        /// The version of backup we are verifying the backup of. This is a dateTime in string format, which can be retreived from <see cref="Host"/>.
        [DataMember]
        public string VerificationBackupVersion { get; set; }

        /// The Id of the hypervisor we are verifing the backup with.
        [DataMember]
        public string VerificationLannotoHostId { get; set; }

        /// The VM Hypervisor VM Uuid.
        [DataMember]
        public string HypervisorVirtualMachineUuid { get; set; }

        /// The VM name.
        [DataMember]
        public string VirtualMachineName { get; set; }

        /// Decrpytion key. Needed if the backup is encrypted, otherwise it is not needed.
        [DataMember]
        public string DecryptionKey { get; set; }

        /// The full path of the backup folder.
        [DataMember]
        public string BackupFolderPath { get; set; }
    }
}
