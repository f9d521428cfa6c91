/*
 * Flat, serializable job summary built by Job.ToSlim, with plain enums and a BaseResult in place
 * of the nested type and result objects. It keeps only identity, host, VM, type, result,
 * cancellation, customer name, trigger and enqueue fields.
 */
namespace Lannoto.Contracts.Data.Jobs {
    using Lannoto.Contracts.Data.Controllers;
    using Lannoto.Contracts.Data.Config;
    using System;
    using System.Runtime.Serialization;

    [DataContract]
    public class SlimJob {
        [DataMember]
        public string ID { get; set; }
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public string HostName { get; set; }
        [DataMember]
        public string HostLabel { get; set; }
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        [DataMember]
        public string VirtualMachineDbId { get; set; }
        [DataMember]
        public string VmName { get; set; }
        /// <summary>
        /// Filled from Job.TargetBackupAgent by ToSlim.
        /// </summary>
        [DataMember]
        public string RunningOnBackupAgentId { get; set; }
        [DataMember]
        public JobOperationType JobOperationType { get; set; }
        [DataMember]
        public JobSubOperationType JobSubOperationType { get; set; }
        [DataMember]
        public HostType HostType { get; set; }
        /// <summary>
        /// Only the JobResult status of the job's result, not the result object.
        /// </summary>
        [DataMember]
        public BaseResult OperationResult { get; set; }
        [DataMember]
        public bool Cancelled { get; set; }
        [DataMember]
        public string CustomerDisplayName { get; set; }
        [DataMember]
        public TriggerType TriggerType { get; set; }
        [DataMember]
        public DateTime EnqueueTime { get; set; }
        /// <summary>
        /// Job.ToSlim does not set this, so it stays null unless a caller assigns it.
        /// </summary>
        [DataMember]
        public string ReplicationTargetHostId { get; set; }

        /// <summary>
        /// Uses the same fallbacks ToSlim applies when the job's type or result is null;
        /// deserialization bypasses this constructor.
        /// </summary>
        public SlimJob() {
            JobOperationType = JobOperationType.Unknown;
            JobSubOperationType = JobSubOperationType.None;
            HostType = HostType.Unknown;
            OperationResult = BaseResult.Unknown;
        }

    }

}
