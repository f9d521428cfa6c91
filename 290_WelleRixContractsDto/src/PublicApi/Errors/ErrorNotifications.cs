/*
 * Three data contracts describe error reports as a tree. A job-level record holds a list of error
 * notifications, and each notification holds a list of detail items. Both list-holding classes
 * create an empty list in their constructor, so new objects can be appended to straight away. A
 * caller or deserializer can still set those lists to null or replace them. Times, severities and
 * operation codes travel as preformatted strings or bare ints rather than typed values. The job
 * and notification levels repeat cluster, host, machine, job and operation fields, and nothing
 * here keeps the copies in step.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Errors
{
    [DataContract]
    public class ErrorNotificationBrief
    {
        /// <summary>
        /// Starts the detail list empty so producers can call Add without a null check.
        /// </summary>
        public ErrorNotificationBrief()
        {
            ErrorNotificationItems = new List<ErrorNotificationItemBrief>();
        }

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
        /// Plain int with no enum or range check, so its meaning rests entirely on the producer.
        /// </summary>
        [DataMember]
        public int Severity { get; set; }

        [DataMember]
        public string SummaryLabel { get; set; }

        /// <summary>
        /// Numeric code whose display text travels separately in OperationLabel, so the producer
        /// must keep the two consistent.
        /// </summary>
        [DataMember]
        public int OperationType { get; set; }

        [DataMember]
        public string OperationLabel { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public string HostName { get; set; }

        /// <summary>
        /// Held as already formatted text rather than a DateTime, so a consumer has to parse it
        /// before sorting or comparing.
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
        public bool Unread{ get; set; }

        /// <summary>
        /// Empty after construction, but settable, so a consumer should still allow for null.
        /// </summary>
        [DataMember]
        public List<ErrorNotificationItemBrief> ErrorNotificationItems { get; set; }

    }

    [DataContract]
    public class ErrorNotificationItemBrief
    {
        [DataMember]
        public bool Show { get; set; }
        [DataMember]
        public bool TechnicalSupport { get; set; }

        /// <summary>
        /// Separate flag not derived from KnowledgebaseUrl; nothing here stops it claiming a URL
        /// that is empty.
        /// </summary>
        [DataMember]
        public bool HasKnowledgebaseUrl { get; set; }

        [DataMember]
        public string KnowledgebaseUrl { get; set; }

        /// <summary>
        /// Same pattern as the knowledge base pair: the flag and SolutionText are set
        /// independently.
        /// </summary>
        [DataMember]
        public bool HasSolution { get; set; }

        [DataMember]
        public string SolutionText { get; set; }

        [DataMember]
        public string ErrorText { get; set; }

        [DataMember]
        public string ErrorCode { get; set; }

        [DataMember]
        public bool SystemError { get; set; }
    }

    /// <summary>
    /// Of the three classes here, only this one also carries the Serializable attribute alongside
    /// DataContract.
    /// </summary>
    [System.Serializable]
    [DataContract]
    public class JobErrorNotificationBrief
    {
        /// <summary>
        /// Starts the notification list empty so a job record can collect notifications as they are
        /// built.
        /// </summary>
        public JobErrorNotificationBrief()
        {
            ErrorNotifications = new List<ErrorNotificationBrief>();
        }

        [DataMember]
        public string ClusterId { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public int OperationType { get; set; }

        [DataMember]
        public string OperationLabel { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public string SummaryLabel { get; set; }

        [DataMember]
        public bool TechnicalSupport { get; set; }

        [DataMember]
        public bool VssError { get; set; }

        [DataMember]
        public bool VssAgentError { get; set; }

        [DataMember]
        public bool HideDetails { get; set; }

        [DataMember]
        public string TextClass { get; set; }

        /// <summary>
        /// Each entry repeats much of this job's identity, such as cluster, host and job id, in its
        /// own fields.
        /// </summary>
        [DataMember]
        public List<ErrorNotificationBrief> ErrorNotifications { get; set; }

        /// <summary>
        /// Nullable, so a job record can leave the agent type unset rather than picking a default
        /// enum value.
        /// </summary>
        [DataMember]
        public AgentType? AgentType { get; set; }

        [DataMember]
        public string AgentName { get; set; }
    }
}
