/*
 * Data contract recording one endpoint job run. It holds the customer, manager, agent and group
 * label the job ran for, the operation and sub-operation types, the source and destination
 * locations and agent names, the result, sizes, error codes and timing. Each timestamp is a
 * nullable DateTime with a companion Tz string and a nullable int offset.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.EndpointApi
{
    [DataContract]
    public class EndpointManagerOperationHistory
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string CustomerEntityId { get; set; }

        [DataMember]
        public string EndpointManagerId { get; set; }

        [DataMember]
        public string EndpointAgentId { get; set; }

        [DataMember]
        public string GroupLabel { get; set; }
        
        [DataMember]
        public string JobId { get; set; }

        [DataMember]
        public EndpointOperationType JobOperationType { get; set; }
        
        [DataMember]
        public EndpointSubOperationType JobSubOperationType { get; set; }
        
        [DataMember]
        public BackupLocationType SourceBackupLocationType { get; set; }
        
        [DataMember]
        public BackupLocationType DestinationBackupLocationType { get; set; }
        
        [DataMember]
        public string SourceEndpointAgentName { get; set; }
        
        [DataMember]
        public string DestinationEndpointAgentName { get; set; }

        /// <summary>
        /// VersionTime, VersionTimeTz and VersionTimeOffset belong together as one group. The same
        /// three-field pattern repeats for TimeStarted and TimeEnded, and this type does not keep
        /// the three values consistent with each other.
        /// </summary>
        [DataMember]
        public DateTime? VersionTime { get; set; }

        [DataMember]
        public string VersionTimeTz { get; set; }
        [DataMember]
        public int? VersionTimeOffset { get; set; }

        /// <summary>
        /// Non-nullable, so an omitted result deserializes as the enum's zero value rather than as
        /// unknown.
        /// </summary>
        [DataMember]
        public OperationResult OperationResult { get; set; }

        /// <summary>
        /// All five size fields are non-nullable longs, so an absent size reads as 0 and cannot be
        /// told apart from a real zero.
        /// </summary>
        [DataMember]
        public long TotalBackupSize { get; set; }

        [DataMember]
        public long TotalEndpointSourceSize { get; set; }

        [DataMember]
        public long OriginalSizeProcessed { get; set; }

        [DataMember]
        public long TreatedSizeProcessed { get; set; }

        [DataMember]
        public long TotalLatestSize { get; set; }

        [DataMember]
        public bool HasWarnings { get; set; }

        /// <summary>
        /// Null unless assigned, so readers must handle null as well as an empty list.
        /// </summary>
        [DataMember]
        public List<string> ErrorMessageCodes { get; set; }

        [DataMember]
        public DateTime? TimeStarted { get; set; }
        
        [DataMember]
        public string TimeStartedTz { get; set; }

        [DataMember]
        public int? TimeStartedOffset { get; set; }

        [DataMember]
        public DateTime? TimeEnded { get; set; }

        [DataMember]
        public string TimeEndedTz { get; set; }

        [DataMember]
        public int? TimeEndedOffset { get; set; }
        
        
        /// <summary>
        /// Nullable and set on its own; this type does not derive it from TimeStarted and
        /// TimeEnded.
        /// </summary>
        [DataMember]
        public long? TotalDuration { get; set; }
    }
}
