/*
 * Extends the mailbox alert brief with where a restore went: a MailboxRestoreDestination value and
 * a ToMailboxRestoreDestination payload. The base class lists this type as a KnownType, so it can
 * travel where a MailboxResultAlertBrief is expected.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.Office.Operation;

namespace WelleRix.Contracts.Dto.OfficeApi.Alert
{
    [DataContract]
    [System.Serializable]
    public class MailboxRestoreResultAlertBrief : MailboxResultAlertBrief
    {

        [DataMember]
        public MailboxRestoreDestination MailboxRestoreDestination { get; set; }

        [DataMember]
        public ToMailboxRestoreDestination MailboxRestoreDestinationPayload { get; set; }
    }
}
