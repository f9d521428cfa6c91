/*
 * Serializable record of one virtual machine, identifying it by cluster, system id, name and host,
 * plus its backup location, realm, a version timestamp and a dismissed flag.
 * BackupLocationVerificationStatus carries a list of these records.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.DataVerification
{
    [DataContract]
    public class AffectedVirtualMachine
    {
        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string BackupLocationId { get; set; }

        [DataMember]
        public string RealmId { get; set; }

        [DataMember]
        public DateTime VersionTime { get; set; }

        /// <summary>
        /// A plain flag stored with each record; the default of false means not dismissed.
        /// </summary>
        [DataMember]
        public bool Dismissed { get; set; }
    }
}
