/*
 * Identifies a teamwork item by domain, tenant, teamwork and realm ids, plus display name and
 * principal type. Used as a restore source and in queuing results.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.Enums;


namespace WelleRix.Contracts.Dto.PublicApi.Office.Teamwork
{
    [DataContract]
    public class TeamworkIdentifierBrief
    {
        [DataMember]
        public string DomainId { get; set; }

        [DataMember]
        public string TenantId { get; set; }

        [DataMember]
        public string TeamworkId { get; set; }

        /// <summary>
        /// Serialized as principalType exactly as written, since DataMember sets no Name.
        /// </summary>
        [DataMember]
        public Office365ServicePrincipalType principalType { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string RealmId { get; set; }
    }
}
