/*
 * Data-contract payload reporting a replicated virtual machine's boot state: its ids, a boot
 * status, the booted machine's id, the replication summary status, the last operation error, and
 * source and attached machine names.
 */
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.ReplicationSummary;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Data.Callbacks
{
    [DataContract]
    public class ReplicationBootStatusCallback
    {
        [DataMember]
        public string VirtualMachineId { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineClusterId { get; set; }

        /// <summary>
        /// Held as a plain int, so any integer passes serialization without an enum check.
        /// </summary>
        [DataMember]
        public int BootStatus { get; set; }

        [DataMember]
        public string BootedVmId { get; set; }

        [DataMember]
        public ReplicationSummaryStatus ReplicationSummaryStatus { get; set; }

        [DataMember]
        public JobErrorNotificationBrief LastOperationError { get; set; }

        [DataMember]
        public string SourceVmName { get; set; }

        [DataMember]
        public string AttachVmName { get; set; }
    }
}
