/*
 * Identifies a mailbox by its domain, tenant, mailbox and realm ids, SMTP address, display name
 * and AadId. Returned inside MailboxRestoreQueuingResultData.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class MailboxIdentifierBrief
    {
        [DataMember]
        public string DomainId { get; set; }

        [DataMember]
        public string TenantId { get; set; }

        [DataMember]
        public string MailboxId { get; set; }

        [DataMember]
        public string SmtpAddress { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string RealmId { get; set; }

        [DataMember]
        public string AadId { get; set; }

        /// <summary>
        /// Marks an in-place archive mailbox and defaults to false when unset.
        /// </summary>
        [DataMember]
        public bool IsInPlaceArchiveMailbox { get; set; }

        /// <summary>
        /// Uses the same Office365ServicePrincipalType enum as the chat brief.
        /// </summary>
        [DataMember]
        public Office365ServicePrincipalType ServicePrincipalType { get; set; }
    }
}
