/*
 * Serializable summary of one error notification for display. It holds the identifiers of the
 * cluster, host, virtual machine and job it concerns, VSS and support flags, a severity and
 * operation type as plain integers, text labels, style class names and a list of item details.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class ErrorNotificationBrief
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public string ErrorGroupId { get; set; }
        [DataMember]
        public string ClusterId { get; set; }
        [DataMember]
        public string HostId { get; set; }
        [DataMember]
        public string VirtualMachineSystemId { get; set; }
        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public bool VssError { get; set; }
        [DataMember]
        public bool VssAgentError { get; set; }
        [DataMember]
        public int Severity { get; set; }
        [DataMember]
        public string SummaryLabel { get; set; }
        [DataMember]
        public int OperationType { get; set; }
        [DataMember]
        public string OperationLabel { get; set; }
        [DataMember]
        public string VirtualMachineName { get; set; }
        [DataMember]
        public string HostName { get; set; }
        /// <summary>
        /// The error time is carried as a string, so producer and consumer must agree on its
        /// format.
        /// </summary>
        [DataMember]
        public string ErrorTime { get; set; }
        [DataMember]
        public bool TechnicalSupport { get; set; }
        [DataMember]
        public string IconClass { get; set; }
        [DataMember]
        public string TextClass { get; set; }
        [DataMember]
        public bool HideDetails { get; set; }
        [DataMember]
        public bool Unread { get; set; }
        [DataMember]
        public List<ErrorNotificationItemBrief> ErrorNotificationItems { get; set; }

        /// <summary>
        /// The empty list only exists for instances built in code. The data contract serializer
        /// does not run constructors, so a message lacking ErrorNotificationItems leaves the list
        /// null.
        /// </summary>
        public ErrorNotificationBrief()
        {
            ErrorNotificationItems = new List<ErrorNotificationItemBrief>();
        }
    }
}
