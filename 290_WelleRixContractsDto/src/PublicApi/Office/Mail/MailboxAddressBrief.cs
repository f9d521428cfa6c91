/*
 * Pairs a display name with an SMTP address for one mailbox; both are plain strings.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class MailboxAddressBrief
    {
        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string SmtpAddress { get; set; }
    }
}
