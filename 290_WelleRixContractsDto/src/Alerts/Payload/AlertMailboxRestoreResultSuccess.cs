/*
 * Success alert for a restore into a mailbox. It adds the destination details and the destination
 * kind to the inherited mailbox list and warnings.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Office.Operation;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.Alerts.Payload
{
    [DataContract]
    public class AlertMailboxRestoreResultSuccess : AlertMailboxRestoreResultBaseSuccess
    {
        /// <summary>
        /// The zip variant uses the same member name with a different type, so readers need the
        /// concrete class.
        /// </summary>
        [DataMember] public ToMailboxRestoreDestination MailboxRestoreDestinationPayload { get; set; }

        [DataMember] public MailboxRestoreDestination MailboxRestoreDestination { get; set; }
    }
}
