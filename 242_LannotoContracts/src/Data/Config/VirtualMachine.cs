using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Lannoto.Contracts.DataBehaviors;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Configuration infomation stored and modified by UI for eachh VM (or physical machine).
    /// </summary>
    [DataContract]
    public class VirtualMachine : IIdentifiable
    {
        /// <summary>
        /// primary key
        /// </summary>
        [DataMember]
        public string ID { get; set; }

        /// <summary>
        /// Foreign key - The VM's system id on the hypervisor
        /// </summary>
        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        /// <summary>
        /// Machine identifier.
        /// </summary>
        [DataMember]
        public string HostId { get; set; }

        /// <summary>
        /// External license..
        /// </summary>
        /// <value>The license identifier.</value>
        [DataMember]
        public string LicenseId { get; set; }

        /// <summary>
        /// Last SubscriptionList.dat update (Sent to client in IsThereActiveLicense)
        /// </summary>
        /// <value>The license last update date.</value>
        [DataMember]
        public DateTime? LicenseLastUpdateDate { get; set; }

        /// <summary>
        /// HostLabel and VirtualMachineName are display values copied from the host, not keys.
        /// </summary>
        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public VirtualMachineType VirtualMachineType { get; set; }

        [DataMember]
        public string LastKnowNodeCache { get; set; }

        /// <summary>
        /// Per-VM encryption key setting, kept on this record alongside the backup settings.
        /// </summary>
        [DataMember]
        public string EncryptionKeyOverride { get; set; }

        /// <summary>
        /// Advanced backup settings
        /// </summary>
        [DataMember]
        public VirtualMachineBackupSettings BackupSettings { get; set; }

        /// <summary>
        /// The primary, secondary and replication repository pools are cleared together by
        /// ClearNonVmRelatedData.
        /// </summary>
        [DataMember]
        public BackupLocationPool PrimaryRepositoryPool { get; set; }

        [DataMember]
        public List<BackupLocationPool> SecondaryRepositoryPools { get; set; }

        /// <summary>
        /// Since 8.28.1, there can be only one replication repository per VM.
        /// </summary>
        [DataMember]
        public BackupLocationPool ReplicationRepositoryPool { get; set; }

        /// <summary>
        /// BackupSettings always starts non-null; the repository pools start null.
        /// </summary>
        public VirtualMachine()
        {
            BackupSettings = new VirtualMachineBackupSettings();
        }

        /// <summary>
        /// This needs to be called before removing the repositories from the VirtualMachine.
        /// That way we don't mis us anything that needs to be updated.
        /// </summary>
        public void ClearNonVmRelatedData()
        {
            PrimaryRepositoryPool = null;
            // Set to an empty list instead of null, so callers can enumerate it after clearing.
            SecondaryRepositoryPools = new List<BackupLocationPool>();
            ReplicationRepositoryPool = null;
        }
    }
}
