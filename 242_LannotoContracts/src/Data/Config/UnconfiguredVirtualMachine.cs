using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    /// <summary>
    /// Represents a vm we saw on the host, we didn't have configuration for on our backup server.
    /// </summary>
    [DataContract]
    public class UnconfiguredVirtualMachine
    {
        /// <summary>
        /// The cluster reference..
        /// </summary>
        [DataMember]
        public string ClusterId { get; set; }
        
        /// <summary>
        /// The machine's system id
        /// </summary>
        [DataMember]
        public string HostId { get; set; }

        /// <summary>
        /// The Hypervisor type of our machine's host
        /// </summary>
        [DataMember]
        public HostType HostType { get; set; }

        /// <summary>
        /// Our machine's FQ name.
        /// </summary>
        [DataMember]
        public string HostName { get; set; }

        /// <summary>
        /// Our machine's label - a choosen name.
        /// </summary>
        [DataMember]
        public string HostLabel { get; set; }

        /// <summary>
        /// Our machine's connection address. We can use it to connect - it could be ip or dns.
        /// </summary>
        [DataMember]
        public string HostAddress { get; set; }

        /// <summary>
        /// The Vm's system id
        /// </summary>
        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        /// <summary>
        /// The Vm's Type.
        /// </summary>
        [DataMember]
        public VirtualMachineType VirtualMachineType { get; set; }

        /// <summary>
        /// The Vm's name as exposed on the hypervisor
        /// </summary>
        [DataMember]
        public string VirtualMachineName { get; set; }

        /// <summary>
        /// Set when the host this machine was seen on is no longer present.
        /// </summary>
        [DataMember]
        public bool HostRemoved { get; set; }
    }
}
