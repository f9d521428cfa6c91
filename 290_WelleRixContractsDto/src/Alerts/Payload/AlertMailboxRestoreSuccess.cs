/*
 * Success alert that adds a mailbox destination payload to the members inherited from
 * AlertMailboxRestoreBaseSuccess.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Office.Operation;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertMailboxRestoreSuccess : AlertMailboxRestoreBaseSuccess
    {
        [DataMember]
        public ToMailboxRestoreDestination MailboxRestoreDestinationPayload { get; set; }
    }
}
