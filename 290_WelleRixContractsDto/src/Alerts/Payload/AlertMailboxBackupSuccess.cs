/*
 * Payload for a successful mailbox backup. It gives the mailbox id, name and timestamp, plus the
 * original and treated sizes, each both as a raw long and as a preformatted string. It also
 * carries the duration, a warning flag, error codes, item warnings and the service principal type.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Office.Operation;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertMailboxBackupSuccess : AlertPayloadBase
    {
        [DataMember]
        public string MailboxId { get; set; }

        [DataMember]
        public string MailboxName { get; set; }

        [DataMember]
        public string MailboxTimestamp { get; set; }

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

        /// <summary>
        /// Named OperationErrorCodes here, while the failure payloads use ErrorCodes. The
        /// serialized member names differ the same way, since DataMember takes the property name by
        /// default.
        /// </summary>
        [DataMember]
        public List<string> OperationErrorCodes { get; set; }

        [DataMember]
        public List<OfficeRestoreItemWarning> Warnings { get; set; }

        [DataMember]
        public Office365ServicePrincipalType ServicePrincipalType { get; set; }
    }
}
