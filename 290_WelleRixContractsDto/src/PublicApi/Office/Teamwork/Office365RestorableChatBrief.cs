/*
 * Describes a restorable chat by id, domain, display name, service principal type and SMTP
 * address, plus a CanRestoreTo flag. Wrapped by RestorableChatInfoBrief.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Teamwork
{
    [DataContract]
    public class Office365RestorableChatBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string DomainId { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public Office365ServicePrincipalType ServicePrincipalType { get; set; }

        [DataMember]
        public string SmtpAddress { get; set; }

        [DataMember]
        public bool CanRestoreTo { get; set; }
    }
}
