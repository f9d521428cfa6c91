/*
 * Points a restore at a target mailbox by identifier and SMTP address, and names the folder to
 * restore into.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class RestoreDestinationMailboxBrief
    {
        [DataMember]
        public MailboxIdentifierBrief MailboxIdentifier { get; set; }



        [DataMember]
        public string SmtpAddress { get; set; }



        [DataMember]
        public string RestoreFolderName { get; set; }
    }
}
