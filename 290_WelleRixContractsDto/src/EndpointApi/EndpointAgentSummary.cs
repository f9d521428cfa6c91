/*
 * Data contract summarizing one endpoint agent: its identity, timezone, version, latest and next
 * backup, policy, location, group label, and connection and disabled state. Every property is a
 * DataMember, so renaming one also changes its serialized name.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.EndpointApi
{
    [DataContract]
    public class EndpointAgentSummary
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string TimezoneId { get; set; }

        /// <summary>
        /// Stored as a short, so any offset sent here must fit in -32768 to 32767.
        /// </summary>
        [DataMember]
        public short TimezoneOffset { get; set; }

        [DataMember]
        public string Version { get; set; }

        /// <summary>
        /// Null when no time is sent. LatestBackupResult is likewise nullable, but
        /// LatestBackupHasWarnings is a plain bool that reads false when omitted.
        /// </summary>
        [DataMember]
        public DateTime? LatestBackupTime { get; set; }

        [DataMember]
        public OperationResult? LatestBackupResult { get; set; }

        [DataMember]
        public bool LatestBackupHasWarnings { get; set; }

        [DataMember]
        public DateTime? NextBackupTime { get; set; }

        [DataMember]
        public string GroupLabelDescription { get; set; }

        [DataMember]
        public string BackupPolicyId { get; set; }

        [DataMember]
        public string BackupPolicyDescription { get; set; }

        [DataMember]
        public string BackupLocationId { get; set; }

        [DataMember] 
        public EndpointAgentBackupPolicyStatus BackupPolicyStatus { get; set; }

        [DataMember]
        public EndpointAgentConnectionStatus ConnectionStatus { get; set; }

        [DataMember]
        public bool Stale { get; set; }

        /// <summary>
        /// Nullable and set separately from ConnectionStatus; this type does not link the two
        /// values.
        /// </summary>
        [DataMember]
        public DateTime? DisconnectedOn { get; set; }
        
        [DataMember]
        public bool Disabled { get; set; }
    }
}
