using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.DataVerification
{
    /// <summary>
    /// Identifies a VM by cluster, host and system IDs plus display names. Every field is a string,
    /// and none is checked or required here.
    /// </summary>
    [DataContract]
    public class VirtualMachineDetails
    {
        /// <summary>
        /// Cluster ID
        /// </summary>
        [DataMember]
        public string ClusterId { get; set; }

        /// <summary>
        /// VM System ID
        /// </summary>
        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        /// <summary>
        /// Host ID
        /// </summary>
        [DataMember]
        public string HostId { get; set; }

        /// <summary>
        /// Virtual Machine Name
        /// </summary>
        [DataMember]
        public string VirtualMachineName { get; set; }

        /// <summary>
        /// Host Name
        /// </summary>
        [DataMember]
        public string HostName { get; set; }
    }
}
