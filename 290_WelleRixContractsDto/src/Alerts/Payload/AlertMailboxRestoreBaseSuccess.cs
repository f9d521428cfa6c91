/*
 * Payload for a successful mailbox restore. It carries both the original and the new mailbox name,
 * the restore version, duration, a warning flag, item warnings and the service principal type.
 * Unlike the backup success payload, size comes only as a formatted string, not a raw long.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Office.Operation;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertMailboxRestoreBaseSuccess : AlertPayloadBase
    {
        [DataMember]
        public string OriginalMailboxName { get; set; }

        [DataMember]
        public string NewMailboxName { get; set; }

        [DataMember]
        public string RestoreVersion { get; set; }

        [DataMember]
        public string RestoredSizeFormatted { get; set; }

        [DataMember]
        public string Duration { get; set; }

        [DataMember]
        public bool HasWarning { get; set; }

        [DataMember]
        public List<OfficeRestoreItemWarning> Warnings { get; set; }

        [DataMember]
        public Office365ServicePrincipalType ServicePrincipalType { get; set; }
    }
}
