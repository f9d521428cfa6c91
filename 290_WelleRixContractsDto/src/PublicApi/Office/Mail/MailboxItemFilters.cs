/*
 * Data-contract filter for listing mailbox items: tenant, mailbox, item cap and as-of date are
 * marked required, while folder, search term and continuation token are optional.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract()]
    public class MailboxItemFilters
    {
        [DataMember]
        [Required]
        public string TenantId { get; set; }

        [DataMember]
        [Required]
        public string MailboxId { get; set; }

        [DataMember]
        public string FolderId { get; set; }

        /// <summary>
        /// Being a short, the item cap cannot exceed 32767.
        /// </summary>
        [DataMember]
        [Required]
        public short MaxItemCount { get; set; }

        [DataMember]
        public string SearchTerm { get; set; }

        [DataMember]
        [Required]
        public DateTime AsOfDate { get; set; }

        [DataMember]
        public string ContinuationToken { get; set; }
    }
}
