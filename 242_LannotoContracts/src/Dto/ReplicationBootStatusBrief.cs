/*
 * Serializable per-VM replication status. The VM is identified by three string ids, and the boot
 * state and the replication summary state are plain integers. The last operation error is carried
 * as a job error notification.
 */
namespace Lannoto.Contracts.Dto
{
    using Lannoto.Contracts.Data.Jobs;
    using System.Runtime.Serialization;

    [DataContract]
    public class ReplicationBootStatusBrief
    {
        [DataMember]
        public string VirtualMachineId { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineClusterId { get; set; }

        [DataMember]
        public int BootStatus { get; set; }

        [DataMember]
        public int ReplicationSummaryStatus { get; set; }

        [DataMember]
        public JobErrorNotificationBrief LastOperationError { get; set; }
    }
}
