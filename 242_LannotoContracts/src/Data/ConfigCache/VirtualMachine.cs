/*
 * Serializable record of one virtual machine. It holds its ids, owning host id and label, license
 * id, name and type, a cached node value, an encryption key override, backup settings and backup
 * location pool references.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Contracts.Data.ConfigCache
{
    [DataContract]
    public class VirtualMachine
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public string HostLabel { get; set; }
        [DataMember]
        public string LicenseId { get; set; }
        [DataMember]
        public string VirtualMachineName { get; set; }
        [DataMember]
        public VirtualMachineType VirtualMachineType { get; set; }
        [DataMember]
        public string LastKnowNodeCache { get; set; }
        [DataMember]
        public string EncryptionKeyOverride { get; set; }
        [DataMember]
        public VirtualMachineBackupSettings BackupSettings { get; set; }
        [DataMember]
        public string PrimaryBackupLocationPoolFk { get; set; }
        /// <summary>
        /// There is one primary and one replication pool string, but any number of secondary pools
        /// in this list.
        /// </summary>
        [DataMember]
        public List<string> SecondaryBackupLocationPoolFks { get; set; }
        [DataMember]
        public string ReplicationBackupLocationPoolFk { get; set; }
        /// <summary>
        /// Objects built through this constructor get a non-null BackupSettings;
        /// DataContractSerializer skips constructors, so a payload without it leaves it null.
        /// </summary>
        public VirtualMachine()
        {
            this.BackupSettings = new Vmb.SharedContracts.Data.Config.VirtualMachineBackupSettings();
        }
    }
}
