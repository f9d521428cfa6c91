/*
 * Names one virtual machine together with the cluster and host that hold it, as a data contract
 * for passing between components.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class ClusterVmIdentifierBrief
    {
        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public int HostType { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string HostLabel { get; set; }       

        /// <summary>
        /// The VM carries two separate ids, a system id and a database id, and each caller must use
        /// the one its lookup expects.
        /// </summary>
        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineDbId { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }
    }
}
