/*
 * Defines serializable data contracts for one error notification and its detail entries.
 * ErrorNotificationBrief carries the notification's identifiers, labels, flags and display
 * classes, and holds a list of ErrorNotificationItemBrief entries. Each entry gives the text for
 * one message, with an optional solution and knowledge base link. Both classes are plain property
 * bags whose only behavior is initializing that list.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
namespace Lannoto.Contracts.Data.Jobs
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

        /// <summary>
        /// Holds the nested detail entries; the constructor sets this to an empty list so a new
        /// instance can be appended to without a null check.
        /// </summary>
        [DataMember]
        public List<ErrorNotificationItemBrief> ErrorNotificationItems { get; set; }

        [DataMember]
        public bool ShareUnavailable { get; set; }

        [DataMember]
        public string BackupLocationId { get; set; }

        public ErrorNotificationBrief()
        {
            // DataContractSerializer does not run constructors when deserializing, so a received
            // instance can still have a null list if the payload omits it.
            this.ErrorNotificationItems = new List<ErrorNotificationItemBrief>();
        }
    }

    [DataContract]
    public class ErrorNotificationItemBrief
    {
        [DataMember]
        public bool Show { get; set; }

        [DataMember]
        public bool TechnicalSupport { get; set; }

        /// <summary>
        /// Each Has flag is stored apart from its text field and nothing here keeps the two in
        /// step, so producers must set both.
        /// </summary>
        [DataMember]
        public bool HasKnowledgebaseUrl { get; set; }

        [DataMember]
        public string KnowledgebaseUrl { get; set; }

        [DataMember]
        public bool HasSolution { get; set; }

        [DataMember]
        public string SolutionText { get; set; }

        [DataMember]
        public string ErrorText { get; set; }

        [DataMember]
        public bool SystemError { get; set; }
    }
}
