/*
 * Serializable grouping of error notifications under one job. It repeats the job, virtual machine,
 * host and cluster identifiers and the display flags at the job level.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class JobErrorNotificationBrief
    {
        [DataMember] public string ClusterId { get; set; }

        [DataMember] public string HostId { get; set; }

        [DataMember] public string VirtualMachineSystemId { get; set; }

        [DataMember] public string JobId { get; set; }

        [DataMember] public int OperationType { get; set; }

        [DataMember] public string OperationLabel { get; set; }

        [DataMember] public string VirtualMachineName { get; set; }

        [DataMember] public string HostName { get; set; }

        [DataMember] public string SummaryLabel { get; set; }

        [DataMember] public bool TechnicalSupport { get; set; }

        [DataMember] public bool VssError { get; set; }

        [DataMember] public bool VssAgentError { get; set; }

        [DataMember] public bool HideDetails { get; set; }

        [DataMember] public string TextClass { get; set; }

        [DataMember] public List<ErrorNotificationBrief> ErrorNotifications { get; set; }

        /// <summary>
        /// The empty list only applies to instances built in code. The data contract serializer
        /// skips constructors, so a message without ErrorNotifications leaves the list null.
        /// </summary>
        public JobErrorNotificationBrief()
        {
            this.ErrorNotifications = new List<ErrorNotificationBrief>();
        }
    }
}
