/*
 * Holds one error notification as a serializable contract. It combines identifiers for error
 * group, cluster, host, virtual machine and job with display labels, class-name strings for icon
 * and text, a read state and a list of detail items. Compared with ErrorMessageBrief, it adds the
 * display-oriented fields SummaryLabel, OperationLabel, IconClass, TextClass, HideDetails and
 * Unread.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.UI.Service.Interface.Dto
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

        /// <summary>
        /// Severity and OperationType are plain integers, and no mapping to named values is made
        /// here.
        /// </summary>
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
        /// Starts with an empty item list, so callers can append items right away.
        /// </summary>
        public ErrorNotificationBrief()
        {
            this.ErrorNotificationItems = new List<ErrorNotificationItemBrief>();
        }
    }
}
