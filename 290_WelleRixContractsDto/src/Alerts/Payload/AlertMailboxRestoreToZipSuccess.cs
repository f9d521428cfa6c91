/*
 * Sibling of AlertMailboxRestoreSuccess on the same base. It carries a file destination, instead
 * of a mailbox destination, under the same member name.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums;
using WelleRix.Contracts.Dto.Office.Operation;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [Serializable]
    [DataContract]
    public class AlertMailboxRestoreToZipSuccess : AlertMailboxRestoreBaseSuccess
    {
        [DataMember]
        public ToFileRestoreDestination MailboxRestoreDestinationPayload { get; set; }
    }
}
