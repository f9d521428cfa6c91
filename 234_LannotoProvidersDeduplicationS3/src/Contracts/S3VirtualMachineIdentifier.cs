/*
 * Data contract naming a virtual machine by customer, cluster, system id and name, with all four
 * properties marked as DataMember for serialization. The constructor assigns each argument
 * directly without checks, so null values are stored as given.
 */
using System.Runtime.Serialization;

namespace Lannoto.Providers.Deduplication.S3.Contracts
{
    [DataContract]
    public class S3VirtualMachineIdentifier
    {
        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string CustomerId { get; set; }

        public S3VirtualMachineIdentifier(string customerId, string clusterId, string virtualMachineSystemId, string virtualMachineName)
        {
            ClusterId = clusterId;
            VirtualMachineSystemId = virtualMachineSystemId;
            VirtualMachineName = virtualMachineName;
            CustomerId = customerId;
        }
    }
}
