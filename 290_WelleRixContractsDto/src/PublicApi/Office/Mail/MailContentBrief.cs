/*
 * Body of a mail message as a string, plus its attachments as a list of MailAttachmentBrief.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class MailContentBrief
    {
        [DataMember]
        public string Body { get; set; }

        [DataMember]
        public List<MailAttachmentBrief> Attachments { get; set; }
    }
}
