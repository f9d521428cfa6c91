/*
 * Counts for four external sharing levels. Each is a non-nullable int that defaults to 0 when
 * unset. MpmDomainBrief nests this type as PermissionAccessOverview.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Mpm
{
    [System.Runtime.Serialization.DataContract]
    public class TenantPermissionAccessOverviewBrief
    {
        [System.Runtime.Serialization.DataMember]
        public int ExternalSharingLevelOrganizationCount { get; set; }
        [System.Runtime.Serialization.DataMember]
        public int ExternalSharingLevelAnyoneCount { get; set; }
        [System.Runtime.Serialization.DataMember]
        public int ExternalSharingLevelExistingGuestsCount { get; set; }
        [System.Runtime.Serialization.DataMember]
        public int ExternalSharingLevelNewAndExistingGuestsCount { get; set; }
    }
}
