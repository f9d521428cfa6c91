/*
 * Reports a tenant's grant state: two grant links, tenant, customer and domain ids, the management
 * app id, consent flags, any forbidden applications, and whether the tenant was recently deleted.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Mpm
{
    [System.Runtime.Serialization.DataContract]
    public class TenantGrantStatusBrief : BaseBrief
    {
        [System.Runtime.Serialization.DataMember]
        public string MeaGrantLink { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string DeaGrantLink { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string TenantId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string CustomerId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string DomainName { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string ManagementAppId { get; set; }
        /// <summary>
        /// Both consent flags are nullable, so an unknown value stays distinct from an explicit
        /// false.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool? HasConsentedApplications { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool? HasConsentedManagementApplication { get; set; }
        /// <summary>
        /// Each forbidden application carries an application id and a consent URI. The array may be
        /// null.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public TenantForbiddenApplication[] ForbiddenApplications { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool RecentlyDeleted { get; set; }
    }
}
