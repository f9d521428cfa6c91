/*
 * Describes the tree that an operation history notification carries: Payload holds customers, each
 * customer holds site manager rows, each of those holds host rows, and each host holds its
 * operation rows. The class names CustomerRow, HostRow and Payload also appear in sibling
 * namespaces with different members, so the namespace decides which one is meant. No constructor
 * sets the lists, so each starts null until filled.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Notifications.OperationHistory
{
    [Serializable]
    [DataContract]
    public class HostRow
    {
        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public List<OperationRow> OperationRows { get; set; }
    }
    
    [Serializable]
    [DataContract]
    public class SiteManagerRow
    {
        [DataMember]
        public string AgentId { get; set; }
        
        [DataMember]
        public string FriendlyName { get; set; }

        [DataMember]
        public bool AgentCurrentlyDisconnected { get; set; }

        [DataMember]
        public bool AgentHasSyncErrors { get; set; }

        [DataMember]
        public List<HostRow> HostRows { get; set; }
    }

    [Serializable]
    [DataContract]
    public class CustomerRow
    {
        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public string DisplayName { get; set; }
        
        [DataMember]
        public List<SiteManagerRow> SiteManagerRows { get; set; }
    }

    [Serializable]
    [DataContract]
    public class OperationRow
    {
        /// <summary>
        /// Timestamp and TimestampLabel are set separately and nothing keeps them in step. The
        /// label is a string that is not derived from Timestamp here, and Timestamp may be null.
        /// </summary>
        [DataMember]
        public DateTime? Timestamp { get; set; }
            
        [DataMember]
        public string TimestampLabel { get; set; }

        [DataMember]
        public bool HasWarnings { get; set; }

        [DataMember]
        public OperationResult OperationResult { get; set; }

        [DataMember]
        public string OperationLabel { get; set; }

        [DataMember]
        public string ClusterId { get; set; }

        /// <summary>
        /// HostId repeats the parent HostRow.HostId; the two are not checked against each other.
        /// </summary>
        [DataMember]
        public string HostId { get; set; }
                
        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public string OperationInfo { get; set; }
    }
    
    /// <summary>
    /// Extends OperationRow with EntityId, AgentId and HostLabel, which the tree otherwise carries
    /// only on parent rows, plus job fields, so one row holds its own context.
    /// </summary>
    public class OperationRowExtension : OperationRow
    {
        [DataMember]
        public string EntityId { get; set; }
        
        [DataMember]
        public string AgentId { get; set; }
        
        [DataMember]
        public string JobId { get; set; }
        
        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public int JobOperationType { get; set; }
    }
    
    [Serializable]
    [DataContract]
    public class Payload
    {
        [DataMember]
        public List<CustomerRow> CustomerRows { get; set; }
    }
}
