/*
 * Identifies the VMs an operation targets by customer, cluster and VM ID. A new instance has
 * CustomerId set to the AllCustomers sentinel and the other two IDs null. LogTo is virtual so
 * subclasses can add lines.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System.Runtime.Serialization;
using System.Text;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations {
    [DataContract]
    public class VmSelector : ILoggable
    {
        [DataMember]
        public string CustomerId { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string VmId { get; set; }

        public static readonly string AllCustomers = string.Empty;

        public VmSelector() : base() {
            CustomerId = AllCustomers;
        }

        public virtual void LogTo(StringBuilder builder) {
            builder.AppendLine("\tCustomerId:                     " + CustomerId);
            builder.AppendLine("\tClusterId:                      " + ClusterId);
            builder.AppendLine("\tVmId:                           " + VmId);
        }
    }
}
