/*
 * Result of queuing a mailbox restore, naming the source mailbox through a MailboxIdentifierBrief.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class MailboxRestoreQueuingResultData
    {
        [DataMember]
        public MailboxIdentifierBrief SourceMailboxIdentifier { get; set; }
    }
}
