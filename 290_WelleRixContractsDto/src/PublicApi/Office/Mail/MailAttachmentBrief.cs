/*
 * One mail attachment: its name, a type string and its full content as a byte array, listed in
 * MailContentBrief.Attachments.
 */
using System;
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class MailAttachmentBrief
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public byte[] Content { get; set; }
    }
}
