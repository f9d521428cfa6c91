/*
 * Identifies one mail message by tenant, mailbox and message id, with its subject, creation time,
 * display names, attachment options and an optional content identifier. The three ids and
 * CreatedOn are Required.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class MailMessageContentParameterBrief
    {
        [DataMember, Required]
        public string TenantId { get; set; }



        [DataMember, Required]
        public string MailboxId { get; set; }



        [DataMember, Required]
        public string MessageId { get; set; }



        [DataMember]
        public string Subject { get; set; }



        /// <summary>
        /// Required on a non-nullable DateTime always passes validation, so an unset value stays
        /// DateTime.MinValue.
        /// </summary>
        [DataMember, Required]
        public DateTime CreatedOn { get; set; }



        /// <summary>
        /// Defaults to false when absent. AttachmentNames is a separate optional list and may be
        /// null.
        /// </summary>
        [DataMember]
        public bool IncludeAttachments { get; set; }



        [DataMember]
        public List<string> AttachmentNames { get; set; }



        [DataMember]
        public string MailboxName { get; set; }



        [DataMember]
        public string TenantName { get; set; }



        [DataMember]
        public HSDCContentIdentifier HSDCContentIdentifier { get; set; }
    }
}
