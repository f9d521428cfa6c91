/*
 * Describes one domain of a tenant for an entity: ids and names, the nested entity brief, active
 * and regrant flags, a count of completed first scans, a permission access overview, and the
 * external sharing state.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Mpm
{
    [System.Runtime.Serialization.DataContract]
    public class MpmDomainBrief : BaseBrief
    {
        [System.Runtime.Serialization.DataMember]
        public string EntityId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string TenantId { get; set; }
        [System.Runtime.Serialization.DataMember]
        public string DomainName { get; set; }
        [System.Runtime.Serialization.DataMember]
        public Entity.EntityBrief EntityBrief { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool Active { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool RegrantRequired { get; set; }
        /// <summary>
        /// Nullable, so a missing count can be told apart from zero.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public int? FirstScansCompleted { get; set; }
        /// <summary>
        /// Nests the four sharing-level counts from TenantPermissionAccessOverviewBrief. It may be
        /// null.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public TenantPermissionAccessOverviewBrief PermissionAccessOverview { get; set; }
        [System.Runtime.Serialization.DataMember]
        public WelleRix.Contracts.Dto.Enums.ExternalSharingState ExternalSharingState { get; set; }
    }
}
