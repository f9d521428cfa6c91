/*
 * Describes enabling replication for a list of virtual machines. It gives the replication pool and
 * CDP frequency, and describes the target host by name, address, display name, type,
 * backup-settings host id and operating system type.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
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

        /// <summary>
        /// The host type and the operating system type are ints, so their values must match the
        /// codes the receiving side expects.
        /// </summary>
        [DataMember]
        public int ReplicationTargetHostType { get; set; }

        [DataMember]
        public string BackupSettingsReplicationTargetHostId { get; set; }

        [DataMember]
        public int ReplicationTargetHostOperatingSystemType { get; set; }
    }
}
