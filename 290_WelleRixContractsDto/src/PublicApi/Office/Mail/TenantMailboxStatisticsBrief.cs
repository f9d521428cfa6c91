/*
 * Counts a tenant's mailboxes with backup enabled and with backup disabled. The class stores no
 * total, so add the two counts when one is needed.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Office.Mail
{
    [DataContract]
    public class TenantMailboxStatisticsBrief : BaseBrief
    {
        [DataMember]
        public string TenantId { get; set; }



        [DataMember]
        public int MailboxesBackupEnabledCount { get; set; }



        [DataMember]
        public int MailboxesBackupDisabledCount { get; set; }
    }
}
