/*
 * Serializable request for turning replication on for a list of virtual machines, giving the
 * replication pool, the CDP frequency and the target host's name, address, display name and ids.
 * Host type and operating system type travel as plain ints, so what each number means is decided
 * by whatever code reads or writes them.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class EnableReplicationBrief
    {
        [DataMember]
        public List<VirtualMachineBrief> VirtualMachineIdentifier { get; set; }

        [DataMember]
        public string ReplicationPoolId { get; set; }

        [DataMember]
        public int CdpFrequency { get; set; }

        [DataMember]
        public string ReplicationTargetHostName { get; set; }

        [DataMember]
        public string ReplicationTargetHostAddress { get; set; }

        [DataMember]
        public string ReplicationTargetDisplayName { get; set; }

        [DataMember]
        public int ReplicationTargetHostType { get; set; }

        [DataMember]
        public string BackupSettingsReplicationTargetHostId { get; set; }

        [DataMember]
        public int ReplicationTargetHostOperatingSystemType { get; set; }
    }
}
