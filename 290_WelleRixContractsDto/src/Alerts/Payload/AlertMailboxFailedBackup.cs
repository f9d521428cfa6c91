/*
 * Payload for a failed mailbox backup: the mailbox name and timestamp, an aborted flag, its error
 * codes and the Office365ServicePrincipalType value.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertMailboxFailedBackup : AlertPayloadBase
    {
        [DataMember]
        public string MailboxName { get; set; }

        [DataMember]
        public string MailboxTimestamp { get; set; }

        [DataMember]
        public bool Aborted { get; set; }

        [DataMember]
        public List<string> ErrorCodes { get; set; }

        [DataMember]
        public Office365ServicePrincipalType ServicePrincipalType { get; set; }
    }
}
