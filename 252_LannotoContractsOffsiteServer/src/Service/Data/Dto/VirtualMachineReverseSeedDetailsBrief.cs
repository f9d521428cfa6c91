/*
 * Data contract for a virtual machine available for reverse seeding: cluster, host and machine
 * identity, a list of version details and a lock flag, all under camel-case wire names.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class VirtualMachineReverseSeedDetailsBrief
    {
        [DataMember(Name = "clusterId")]
        public string ClusterId { get; set; }

        [DataMember(Name = "hostId")]
        public string HostId { get; set; }

        /// <summary>
        /// A plain int here, unlike the enum-typed HostType in the other briefs, so values are not
        /// checked against that enum.
        /// </summary>
        [DataMember(Name = "hostType")]
        public int HostType { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "hostLabel")]
        public string HostLabel { get; set; }

        [DataMember(Name = "virtualMachineSystemId")]
        public string VirtualMachineSystemId { get; set; }

        [DataMember(Name = "virtualMachineName")]
        public string VirtualMachineName { get; set; }

        [DataMember(Name = "versionDetails")]
        public List<VersionDetailsBrief> VersionDetails { get; set; }

        [DataMember(Name = "isLocked")]
        public bool IsLocked { get; set; }
    }
}
