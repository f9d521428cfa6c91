/*
 * Data contract summarising a virtual machine and where it runs: cluster, host id, type, name and
 * label, plus its system id, database id, name and source path.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class VirtualMachineBrief
    {
        /// <summary>
        /// Each Name fixes the camel-case wire name, so renaming a property does not change the
        /// serialized form.
        /// </summary>
        [DataMember(Name = "clusterId")]
        public string ClusterId { get; set; }

        [DataMember(Name = "hostId")]
        public string HostId { get; set; }

        [DataMember(Name = "hostType")]
        public HostType HostType { get; set; }

        [DataMember(Name = "hostName")]
        public string HostName { get; set; }

        [DataMember(Name = "hostLabel")]
        public string HostLabel { get; set; }

        [DataMember(Name = "virtualMachineSystemId")]
        public string VirtualMachineSystemId { get; set; }

        [DataMember(Name = "virtualMachineDbId")]
        public string VirtualMachineDbId { get; set; }

        [DataMember(Name = "virtualMachineName")]
        public string VirtualMachineName { get; set; }

        [DataMember(Name = "sourcePath")]
        public string SourcePath { get; set; }
    }
}
