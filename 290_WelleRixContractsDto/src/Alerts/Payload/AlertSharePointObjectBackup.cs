/*
 * Alert payload for the backup of one SharePoint object. It carries success details (sizes,
 * duration, a warning flag) and failure details (an abort flag, error codes) in one type.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertSharePointObjectBackup : AlertPayloadBase
    {
        [DataMember] public string DisplayName { get; set; }
        
        [DataMember] public OfficeObjectType ObjectType { get; set; }

        [DataMember] public bool Aborted { get; set; }

        [DataMember] public List<string> ErrorCodes { get; set; }

        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Timestamp { get; set; }

        /// <summary>
        /// Each size appears twice, once as a raw long and once as display text, and nothing here
        /// keeps the two in step.
        /// </summary>
        [DataMember]
        public long OriginalSizeProcessed { get; set; }

        [DataMember]
        public string OriginalSizeProcessedFormatted { get; set; }

        [DataMember]
        public long TreatedSizeProcessed { get; set; }

        [DataMember]
        public string TreatedSizeProcessedFormatted { get; set; }

        [DataMember]
        public bool HasWarning { get; set; }

        [DataMember]
        public string Duration { get; set; }
    }
}
