/*
 * Extends the shared metadata brief with a mail message's senders, To and Cc recipients, subject,
 * folder, times and raw size. Attachments appear twice: once as plain names and once as name-hash
 * pairs.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class MailMetadataBrief : BaseMetadataBrief
    {
        [DataMember]
        public MailboxAddressBrief[] Froms { get; set; }



        [DataMember]
        public MailboxAddressBrief[] Recipients { get; set; }



        [DataMember]
        public MailboxAddressBrief[] CcRecipients { get; set; }



        [DataMember]
        public string Subject { get; set; }



        [DataMember]
        public string FolderId { get; set; }



        /// <summary>
        /// Nullable, so a missing receive time serializes as null. The property name is also the
        /// serialized member name, so it keeps its spelling.
        /// </summary>
        [DataMember]
        public DateTime? RecievedOn { get; set; }



        [DataMember]
        public DateTime? SentOn { get; set; }



        [DataMember]
        public long RawSize { get; set; }



        [DataMember]
        public List<string> AttachmentNames { get; set; }


        [DataMember]
        public List<MailMetadataAttachmentBrief> Attachments { get; set; }
    }
}
