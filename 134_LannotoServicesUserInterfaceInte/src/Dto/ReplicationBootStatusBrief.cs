/*
 * Reports one virtual machine's boot and replication summary state, identified by machine, system
 * and cluster ids, together with the last operation error as a JobErrorNotificationBrief.
 */
using System.Runtime.Serialization;
using Lannoto.Contracts.Data.Jobs;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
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
