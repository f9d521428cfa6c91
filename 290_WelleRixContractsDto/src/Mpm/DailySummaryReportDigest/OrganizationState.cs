/*
 * Immutable counts of a tenant's sites and permissions by policy and compliance state, set once
 * through an eight-argument constructor.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.DailySummaryReportDigest
{
    [DataContract]
    [System.Serializable]
    public class OrganizationState
    {
        /// <summary>
        /// All eight parameters are positional ints, so a swap still compiles. Values are stored as
        /// given, with no check that the parts add up. For example, 10 total sites with 6 with
        /// policies and 3 without is kept unchanged.
        /// </summary>
        public OrganizationState(
            int totalSites,
            int sitesWithPolicies,
            int sitesWithoutPolicies,
            int sitesCompliant,
            int sitesInAudit,
            int sitesNonCompliant,
            int permissionsInAudit,
            int permissionsNonCompliant)
        {
            TotalSites = totalSites;
            SitesWithPolicies = sitesWithPolicies;
            SitesWithoutPolicies = sitesWithoutPolicies;
            SitesCompliant = sitesCompliant;
            SitesInAudit = sitesInAudit;
            SitesNonCompliant = sitesNonCompliant;
            PermissionsInAudit = permissionsInAudit;
            PermissionsNonCompliant = permissionsNonCompliant;
        }

        [DataMember]
        public int TotalSites { get; }

        [DataMember]
        public int SitesWithPolicies { get; }

        [DataMember]
        public int SitesWithoutPolicies { get; }

        [DataMember]
        public int SitesCompliant { get; }

        [DataMember]
        public int SitesInAudit { get; }

        [DataMember]
        public int SitesNonCompliant { get; }

        /// <summary>
        /// These last two count permissions, while the six before them count sites.
        /// </summary>
        [DataMember]
        public int PermissionsInAudit { get; }

        [DataMember]
        public int PermissionsNonCompliant { get; }
    }
}
