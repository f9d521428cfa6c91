/*
 * Data contract for a virtual machine in a seed import: cluster, host and machine identity, a
 * version timestamp, a lock flag and a source path, all under camel-case wire names.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class VirtualMachineSeedImportDetailsBrief
    {
        [DataMember(Name = "clusterId")]
        public string ClusterId { get; set; }

        [DataMember(Name = "hostId")]
        public string HostId { get; set; }

        /// <summary>
        /// A plain int rather than the HostType enum, so any integer is accepted.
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

        /// <summary>
        /// Kept as a string, so its format is whatever the sender writes; nothing here parses it.
        /// </summary>
        [DataMember(Name = "versionTimeStamp")]
        public string VersionTimeStamp { get; set; }

        [DataMember(Name = "isLocked")]
        public bool IsLocked { get; set; }

        [DataMember(Name = "sourcePath")]
        public string SourcePath { get; set; }
    }
}
