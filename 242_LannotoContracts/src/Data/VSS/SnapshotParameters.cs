/*
 * Data contract naming the VMs that must be application-consistent and the volumes that must be
 * included; both lists start null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;

namespace Lannoto.Contracts.Data.VSS
{
    [DataContract]
    public class SnapshotParameters
    {
        [DataMember]
        public List<VirtualMachine> RequiredApplicationConsistentVirtualMachines { get; set; }

        [DataMember]
        public List<string> RequiredVolumes { get; set; }
    }
}
