/*
 * Describes the job behind an activity: which host, cluster and virtual machine it targets, what
 * kind of operation and sub-operation it runs, how it was triggered and how it ended. Only
 * properties marked DataMember are carried by the data contract.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Activity
{
    [Serializable]
    [DataContract]
    public class ActivityJob
    {
        /// <summary>
        /// Each enum except TriggerType starts at an explicit Unknown or None member, so a freshly
        /// built job reads as unknown instead of as whatever member the zero value happens to name;
        /// TriggerType keeps its zero value.
        /// </summary>
        public ActivityJob()
        {
            JobOperationType = JobOperationType.Unknown;

            JobSubOperationType = JobSubOperationType.None;

            HostType = HostType.Unknown;

            OperationResult = OperationResult.Unknown;
        }

        #region Properties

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

        [DataMember]
        public JobOperationType JobOperationType { get; set; }

        [DataMember]
        public JobSubOperationType JobSubOperationType { get; set; }

        [DataMember]
        public HostType HostType { get; set; }

        [DataMember]
        public OperationResult OperationResult { get; set; }

        [DataMember]
        public bool Cancelled { get; set; }

        [DataMember]
        public TriggerType TriggerType { get; set; }
        #endregion
    }
}
